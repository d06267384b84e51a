/*
 * Reads and writes the client's settings in the Windows registry: trace logging, minidriver
 * logging, card reader lists, proxy settings and plain flags. Nearly all settings live under HKLM,
 * and each write through SetASignClientRegVal goes to the main branch and, on a 64-bit OS, also to
 * the WOW6432Node branch so both views hold the same values. Readers are stored as numbered
 * ReaderN subkeys, and every reader update first deletes all of them and then writes the new list
 * from index 0. Most members swallow exceptions and fall back to a default, so callers get a value
 * and never an error. GetRegistryTreeAsString renders any key tree as indented text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using Microsoft.Win32;
using System.Linq;
using SolviDor.Logging;

namespace ASignClientAvalonia.Classes
{
    internal class RegistryHelper
    {
        static string asignClientRegBranch = @"Software\SolviDor GmbH\a.sign Client";
        static string asignClientLogRegBranch = @"Software\SolviDor GmbH\a.sign Client\Trace";
        static string asignClientProxyRegBranch = @"Software\SolviDor GmbH\a.sign Client\Proxy";
        static string minidriverRegBranch = @"SOFTWARE\SolviDor GmbH\ASignMiniDriver";
        /// <summary>
        /// Mirror of the main branch in the 32-bit registry view, written only when the OS is
        /// 64-bit.
        /// </summary>
        static string asignClient32RegBranch = @"Software\WOW6432Node\SolviDor GmbH\a.sign Client";

        /// <summary>
        /// Writes the trace settings to HKCU. An empty logDir falls back to a folder under the
        /// user's AppData, and the fixed log subfolder is appended unless the path already ends
        /// with it. For example, "C:\Logs" gets that subfolder appended and the file becomes
        /// asignp11.log inside it. Any failure, including directory creation, is ignored.
        /// </summary>
        public static void SetLoggingEnabled(bool isLoggingEnabled, string logDir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(logDir))
                {
                    logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"SolviDor GmbH\a.sign Client\Trace");
                }
                if (!logDir.EndsWith("SolviDorLogs"))
                {
                    logDir = Path.Combine(logDir, "SolviDorLogs");
                }
                // CreateDirectory does nothing if the folder already exists, so repeated calls are
                // harmless.
                Directory.CreateDirectory(logDir); // ensure directory exists

                // we always set the logfile, even when logging is deactivated. This is important for proper logging during setup.

                string logName = Path.Combine(logDir, "asignp11.log");
                using (var rk = Registry.CurrentUser.CreateSubKey(asignClientLogRegBranch))
                {
                    rk.SetValue("Filename", logName); // REG_SZ
                    // Enabled writes level 0x80 and mode 2; disabled writes 0 for both. The reader
                    // below treats any LogLevel above 0 as on.
                    if (isLoggingEnabled)
                    {
                        rk.SetValue("LogLevel", 0x80); // REG_DWORD
                        rk.SetValue("LogMode", 0x2); // REG_DWORD
                    }
                    else
                    {
                        rk.SetValue("LogLevel", 0); // REG_DWORD
                        rk.SetValue("LogMode", 0); // REG_DWORD
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Writes to HKLM, which normally needs elevated rights; a refused write lands in the empty
        /// catch and leaves the old value.
        /// </summary>
        public static void SetMinidriverLoggingEnabled(bool isLoggingEnabled)
        {
            try
            {
                using (var rk = Registry.LocalMachine.CreateSubKey(minidriverRegBranch))
                {
                    if (isLoggingEnabled)
                    {
                        rk.SetValue("EnableLogging", 1); // REG_DWORD
                    }
                    else
                    {
                        rk.SetValue("EnableLogging", 0); // REG_DWORD
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Returns true only for an integer EnableLogging above 0. A missing key or value gives
        /// false, and a value of another type fails the cast and also gives false.
        /// </summary>
        public static bool IsMinidriverLoggingEnabled()
        {
            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey(minidriverRegBranch))
                {
                    if (rk != null)
                    {
                        var isLoggingEnabled = rk.GetValue("EnableLogging");
                        if (isLoggingEnabled != null && (int)isLoggingEnabled > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            { }
            return false;
        }

        // Trace
        public static bool IsLoggingEnabled(out string logDir)
        {
            // HKCU wins whenever the key exists, even if its values say logging is off. Only when
            // HKCU has no trace key is HKLM consulted, and the result is then copied into HKCU, so
            // later calls stop at the first branch. If neither key exists, isEnabled stays false
            // and logDir stays "", so SetLoggingEnabled writes the default AppData path with
            // logging disabled.
            logDir = "";
            // first check HKCU as it is the default for new installs >=3.4.1
            using (var rk = Registry.CurrentUser.OpenSubKey(asignClientLogRegBranch))
            {
                if (rk != null)
                {
                    return IsLoggingEnabled(rk, out logDir);
                }
            }
            // then check for config in HKLM
            var isEnabled = false;
            using (var rk = Registry.LocalMachine.OpenSubKey(asignClientLogRegBranch))
            {
                if (rk != null)
                {
                    isEnabled = IsLoggingEnabled(rk, out logDir);
                }
            }
            // due to bug in ClientSetup <= 3.5.0 we update the filename and the logging config in HKCU
            SetLoggingEnabled(isEnabled, logDir);
            return isEnabled;
        }

        /// <summary>
        /// Reads only LogLevel and Filename; LogMode is fetched but plays no part in the result.
        /// logDir is the directory part of Filename. Because SetLoggingEnabled stores a file inside
        /// the fixed subfolder, passing this logDir back to it does not nest the subfolder a second
        /// time.
        /// </summary>
        private static bool IsLoggingEnabled(RegistryKey regKey, out string logDir)
        {
            logDir = "";
            bool isLoggingEnabled = false;
            try
            {
                if (regKey != null)
                {
                    var fileValue = regKey.GetValue("Filename");
                    var levelValue = regKey.GetValue("LogLevel");
                    var modeValue = regKey.GetValue("LogMode");
                    if (levelValue != null && (int)levelValue > 0)
                    {
                        isLoggingEnabled = true;
                    }
                    if (fileValue != null)
                    {
                        var logFile = (string)fileValue;
                        logDir = Path.GetDirectoryName(logFile);
                    }
                }
            }
            catch
            { }
            return isLoggingEnabled;
        }

        /// <summary>
        /// Values go to HKLM under the main branch, or under main\subbranch when a subbranch is
        /// given. The registry chooses the value kind from the object: an int is stored as
        /// REG_DWORD, a string as REG_SZ, and other types such as bool are stored as their ToString
        /// text, e.g. "True".
        /// </summary>
        static void SetASignClientRegVal(string key, object val, string subbranch = "")
        {
            try
            {
                var branch = RegistryHelper.asignClientRegBranch;
                var branch32 = RegistryHelper.asignClient32RegBranch;
                if (!string.IsNullOrEmpty(subbranch))
                {
                    branch = branch + "\\" + subbranch;
                    branch32 = branch32 + "\\" + subbranch;

                }
                using (var rk = Registry.LocalMachine.CreateSubKey(branch))
                {
                    rk.SetValue(key, val);
                }
                // The same value is written a second time to the WOW6432Node branch so both
                // registry views match.
                if (Environment.Is64BitOperatingSystem)
                {
                    using (var rk = Registry.LocalMachine.CreateSubKey(branch32))
                    {
                        rk.SetValue(key, val);
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Deletes every direct subkey whose name is "reader" followed by one or more digits, in
        /// any case, e.g. "Reader0" or "READER12", but not "Reader" or "Reader1a". The key is
        /// opened writable because deletion needs it. A failure on one subkey is logged and the
        /// loop moves on to the next.
        /// </summary>
        static void DeleteReaders(string branch)
        {
            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey(branch, true))
                {
                    if (rk != null)
                    {
                        var rxReader = new Regex(@"^reader\d+$", RegexOptions.IgnoreCase);

                        var subkeys = rk.GetSubKeyNames();
                        foreach (var subkey in subkeys)
                        {
                            if (rxReader.IsMatch(subkey))
                            {
                                try
                                {
                                    rk.DeleteSubKeyTree(subkey);
                                }
                                catch (Exception ex)
                                {
                                    MetaLogging.Instance().LogError($"Failed to delete {subkey}: {ex.Message}");
                                }
                            }
                        }
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Clears reader subkeys from both the main and the 32-bit branch, matching where setReader
        /// writes them.
        /// </summary>
        static void DeleteReaders6432()
        {
            DeleteReaders(RegistryHelper.asignClientRegBranch);
            if (Environment.Is64BitOperatingSystem)
            {
                DeleteReaders(RegistryHelper.asignClient32RegBranch);
            }
        }

        /// <summary>
        /// Reads only the main HKLM branch, never the 32-bit mirror. Names come back in the order
        /// GetSubKeyNames returns them. An exception on one subkey is logged and that reader is
        /// skipped, and an empty list means no key or no matching subkeys.
        /// </summary>
        public static List<string> GetConfiguredReaders()
        {
            var readers = new List<string>();

            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey(asignClientRegBranch))
                {
                    if (rk != null)
                    {
                        var rxReader = new Regex(@"^reader\d+$", RegexOptions.IgnoreCase);

                        var subkeys = rk.GetSubKeyNames();
                        foreach (var subkey in subkeys)
                        {
                            if (rxReader.IsMatch(subkey))
                            {
                                try
                                {
                                    using (var sk = rk.OpenSubKey(subkey))
                                    {
                                        readers.Add((string)sk.GetValue("ReaderName"));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    MetaLogging.Instance().LogError($"Missing ReaderName in {subkey}: {ex.Message}");
                                }
                            }
                        }
                    }
                }
            }
            catch
            { }

            return readers;
        }

        /// <summary>
        /// Replaces the whole reader list with a single Reader0 whose name is the wildcard "*".
        /// </summary>
        public static void SetUseAllReaders()
        {
            try
            {
                // remove all readerX branches (6432)
                DeleteReaders6432();

                setReader(0, "*");
            }
            catch
            { }
        }

        //
        // Proxy Server configuration
        //
        public static bool NoProxy()
        {
            // Proxy flags default to true when the value is missing or is not one of the
            // recognised words.
            return GetBoolStringRegVal("NoProxy", RegistryHelper.asignClientProxyRegBranch, true);
        }
        public static void SetNoProxy(bool noProxy = true)
        {
            // A bool is stored as the text "True" or "False", which GetBoolStringRegVal lowercases
            // and matches, so these setters and getters round-trip.
            SetASignClientRegVal("NoProxy", noProxy, "Proxy");
        }
        public static bool UseWindowsProxy()
        {
            return GetBoolStringRegVal("UseWindowsProxy", RegistryHelper.asignClientProxyRegBranch, true);
        }
        public static void SetUseWindowsProxy(bool useWindowsProxy = true)
        {
            SetASignClientRegVal("UseWindowsProxy", useWindowsProxy, "Proxy");
        }
        public static bool UseDefaultCredentials()
        {
            return GetBoolStringRegVal("UseDefaultCredentials", RegistryHelper.asignClientProxyRegBranch, true);
        }
        public static void SetUseDefaultCredentials(bool useDefaultCredentials = true)
        {
            SetASignClientRegVal("UseDefaultCredentials", useDefaultCredentials, "Proxy");
        }

        /// <summary>
        /// Each argument is written only when it is set: a non-empty string, or a port above 0. A
        /// skipped field keeps whatever value was stored before. The port is written as text and
        /// passed through AesEncryptDecrypt.Encrypt just like the strings.
        /// </summary>
        public static void SetManualProxy(string server, int port, string username, string password)
        {
            try
            {
                if (!string.IsNullOrEmpty(server))
                {
                    SetASignClientRegVal("Server", AesEncryptDecrypt.Encrypt(server), "Proxy");
                }
                if (port > 0)
                {
                    SetASignClientRegVal("Port", AesEncryptDecrypt.Encrypt($"{port}"), "Proxy");
                }
                if (!string.IsNullOrEmpty(username))
                {
                    SetASignClientRegVal("Username", AesEncryptDecrypt.Encrypt(username), "Proxy");
                }
                if (!string.IsNullOrEmpty(password))
                {
                    SetASignClientRegVal("Password", AesEncryptDecrypt.Encrypt(password), "Proxy");
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Defaults are "" for the strings and -1 for the port. Each field is read only when it is
        /// a non-blank REG_SZ. If decrypting or parsing fails, the catch ends the method, so any
        /// fields after the failing one keep their defaults.
        /// </summary>
        public static void GetManualProxy(out string server, out int port, out string username, out string password)
        {
            server = username = password = "";
            port = -1;
            try
            {
                if (GetRegStringValue("HKLM", RegistryHelper.asignClientProxyRegBranch, "Server", out var serverVal) && !string.IsNullOrWhiteSpace(serverVal))
                {
                    server = AesEncryptDecrypt.Decrypt(serverVal);
                }
                if (GetRegStringValue("HKLM", RegistryHelper.asignClientProxyRegBranch, "Port", out var portVal) && !string.IsNullOrWhiteSpace(portVal))
                {
                    // The stored port text is decrypted and then parsed back to an int, reversing
                    // the format written in SetManualProxy.
                    port = int.Parse(AesEncryptDecrypt.Decrypt(portVal));
                }
                if (GetRegStringValue("HKLM", RegistryHelper.asignClientProxyRegBranch, "Username", out var usernameVal) && !string.IsNullOrWhiteSpace(usernameVal))
                {
                    username = AesEncryptDecrypt.Decrypt(usernameVal);
                }
                if (GetRegStringValue("HKLM", RegistryHelper.asignClientProxyRegBranch, "Password", out var passwordVal) && !string.IsNullOrWhiteSpace(passwordVal))
                {
                    password = AesEncryptDecrypt.Decrypt(passwordVal);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Deletes the old ReaderN keys first so that a shorter list leaves no stale entries.
        /// Readers are numbered from 0 in list order, so ["A","B"] becomes Reader0=A and Reader1=B.
        /// A null list throws inside the try and is ignored.
        /// </summary>
        public static void SetUseSelectedReaders(List<string> readers)
        {
            try
            {
                // remove all readerX branches (6432)

                DeleteReaders6432();

                // set readers
                for (int i = 0; i < readers.Count; i++)
                {
                    setReader(i, readers[i]);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes six values into ReaderN, in both registry views via SetASignClientRegVal. Only
        /// ReaderName differs between readers; the other five are fixed, with UserMessage set to an
        /// empty string.
        /// </summary>
        private static void setReader(int readerNum, string readerName)
        {
            string readerKey = $"Reader{readerNum}";

            SetASignClientRegVal("IsSecure", "Yes", readerKey); // this is enforced for the signing reader

            SetASignClientRegVal("Reader", "PCSC Reader", readerKey);

            SetASignClientRegVal("ReaderName", readerName, readerKey);

            SetASignClientRegVal("UseBeep", "Yes", readerKey);

            SetASignClientRegVal("UseGUI", "Yes", readerKey);

            SetASignClientRegVal("UserMessage", "", readerKey);
        }

        static public void SetASignClientStringRegVal(string key, string val)
        {
            SetASignClientRegVal(key, val);
        }

        /// <summary>
        /// Stored as DWORD 1 or 0, which is the format GetBoolRegVal reads. GetBoolStringRegVal
        /// cannot read it, because the string cast fails and its default is returned.
        /// </summary>
        static public void SetASignClientBoolRegVal(string key, bool val)
        {
            var v = val ? 1 : 0;
            SetASignClientRegVal(key, v);
        }

        static public void SetASignClientIntRegVal(string key, int val)
        {
            SetASignClientRegVal(key, val);
        }

        /// <summary>
        /// True only for an integer value above 0 under the main branch. Missing values,
        /// non-integer values and any exception all give false.
        /// </summary>
        static public bool GetBoolRegVal(string key)
        {
            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey(asignClientRegBranch))
                {
                    if (rk != null)
                    {
                        var val = rk.GetValue(key);
                        if (val != null && (int)val > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            { }
            return false;
        }

        /// <summary>
        /// Matching ignores case, so "0", "false" and "no" mean false, and "1", "true" and "yes"
        /// mean true. Any other text, a missing value, a missing key or a non-string value (whose
        /// cast throws) returns defaultVal.
        /// </summary>
        static public bool GetBoolStringRegVal(string key, string regBranch, bool defaultVal)
        {
            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey(regBranch))
                {
                    if (rk != null)
                    {
                        var strVal = rk.GetValue(key);
                        if (strVal != null)
                        {
                            var strValLower = ((string)strVal).ToLower();
                            if (strValLower == "0" || strValLower == "false" || strValLower == "no")
                            {
                                return false;
                            }
                            if (strValLower == "1" || strValLower == "true" || strValLower == "yes")
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            { }
            return defaultVal;
        }

        /// <summary>
        /// Returns the stored integer. A missing value gives defaultVal, and so does a non-integer
        /// value, because the failed cast is caught.
        /// </summary>
        static public int GetIntRegVal(string key, int defaultVal = -1)
        {
            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey(asignClientRegBranch))
                {
                    if (rk != null)
                    {
                        var val = rk.GetValue(key);
                        if (val != null)
                        {
                            return (int)val;
                        }
                    }
                }
            }
            catch
            { }
            return defaultVal;
        }

        /// <summary>
        /// The path must start with a short hive name followed by a backslash, e.g.
        /// "HKLM\Software\X", which splits into "HKLM" and "Software\X". A bare "HKLM" yields one
        /// part and is reported as invalid. Errors are returned as a text line rather than thrown.
        /// </summary>
        public static string GetRegistryTreeAsString(string fullPath)
        {
            var sb = new StringBuilder();

            var parts = fullPath.Split('\\', 2);
            RegistryKey rootKey = GetRootKey(parts[0]);

            if (rootKey == null || parts.Length < 2)
            {
                sb.AppendLine($"{fullPath} : Invalid registry path.");
                return sb.ToString();
            }

            using (var key = rootKey.OpenSubKey(parts[1]))
            {
                if (key == null)
                {
                    sb.AppendLine($"{fullPath} : Key not found");
                    return sb.ToString();
                }

                Recurse(key, parts[0], parts[1], 0, sb);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Writes a depth-first dump. The key's header comes first, then its values indented two
        /// extra spaces, then each subkey, one level deeper per nesting step (two spaces per
        /// level). Binary data is shown as spaced hex bytes, e.g. "0A 1B", multi-strings are joined
        /// with ", ", and other values use their ToString. Every value line ends with its kind in
        /// parentheses. A subkey that cannot be opened is skipped.
        /// </summary>
        private static void Recurse(RegistryKey key, string prefix, string path, int indent, StringBuilder sb)
        {
            // Build indent prefix
            string indentStr = new string(' ', indent * 2);

            // Add registry path as section header
            sb.AppendLine($"{indentStr}[{prefix}\\{path}]");

            // Dump values
            foreach (var valueName in key.GetValueNames())
            {
                var value = key.GetValue(valueName);
                var kind = key.GetValueKind(valueName);
                // The unnamed default value has an empty name, so it is labelled "(Default)".
                string displayName = string.IsNullOrEmpty(valueName) ? "(Default)" : valueName;

                if (kind == RegistryValueKind.Binary)
                {
                    string binaryDisplay = BitConverter.ToString(value as byte[]).Replace("-", " ");
                    sb.AppendLine($"{indentStr}  {displayName} = {binaryDisplay} ({kind})");
                }
                else if (kind == RegistryValueKind.MultiString)
                {
                    string[] arr = value as string[];
                    string s = string.Join(", ", arr);
                    sb.AppendLine($"{indentStr}  {displayName} = {s} ({kind})");
                }
                else
                {
                    sb.AppendLine($"{indentStr}  {displayName} = {value} ({kind})");
                }
            }

            // Recurse into subkeys
            foreach (var subKeyName in key.GetSubKeyNames())
            {
                using (var subKey = key.OpenSubKey(subKeyName))
                {
                    if (subKey != null)
                        Recurse(subKey, prefix, $"{path}\\{subKeyName}", indent + 1, sb);
                }
            }
        }

        /// <summary>
        /// Only the short hive names are recognised, in any case; full names such as
        /// "HKEY_LOCAL_MACHINE" return null.
        /// </summary>
        private static RegistryKey GetRootKey(string rootName)
        {
            switch (rootName.ToUpper())
            {
                case "HKLM": return Registry.LocalMachine;
                case "HKCU": return Registry.CurrentUser;
                case "HKCR": return Registry.ClassesRoot;
                case "HKU": return Registry.Users;
                case "HKCC": return Registry.CurrentConfig;
                default: return null;
            }
        }

        /// <summary>
        /// Returns "" when InstallDir is missing or not a REG_SZ.
        /// </summary>
        public static string GetInstallPath()
        {
            if (GetRegStringValue("HKLM", RegistryHelper.asignClientRegBranch, "InstallDir", out var val))
            {
                return val;
            }
            return "";
        }

        /// <summary>
        /// Returns true only when the value exists and is REG_SZ, and in that case value holds it.
        /// GetValueKind throws for a missing value; the catch turns that into false with value left
        /// as "". An unknown root name also gives false.
        /// </summary>
        public static bool GetRegStringValue(string rootName, string path, string key, out string value)
        {
            var ret = false;
            value = "";

            try
            {
                var rootKey = GetRootKey(rootName);

                if (rootKey != null)
                {
                    using (RegistryKey rk = rootKey.OpenSubKey(path))
                    {
                        if (rk != null && rk.GetValueKind(key) == RegistryValueKind.String)
                        {
                            value = (string)rk.GetValue(key);
                            ret = true;
                        }
                    }
                }
            }
            catch
            { }

            return ret;
        }

    }
}
