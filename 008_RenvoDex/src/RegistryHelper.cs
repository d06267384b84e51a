/*
 * Reads and writes proxy settings kept under a fixed HKLM software branch. Writers go through
 * SetASignClientRegVal, which stores each value in the native branch and, on a 64-bit OS, also in
 * the WOW6432Node branch; readers open only the native Proxy branch. Boolean flags are written as
 * bool objects, which RegistryKey.SetValue stores as the strings "True" or "False", and
 * GetBoolStringRegVal lowercases them when reading. Server, port and credentials pass through
 * AesEncryptDecrypt before writing and after reading. Every public method catches its own
 * exceptions, so a failure shows up as a default or an unchanged value.
 */
using System;
using Microsoft.Win32;

namespace RenvoDex
{
    internal class RegistryHelper
    {
        private static string asignClientRegBranch = @"Software\SolviDor GmbH\a.sign Client";
        /// <summary>
        /// Equals the base branch plus "\Proxy", the same path the setters build by passing "Proxy"
        /// as the subbranch, so getters read what setters wrote.
        /// </summary>
        private static string asignClientProxyRegBranch = @"Software\SolviDor GmbH\a.sign Client\Proxy";
        /// <summary>
        /// WOW6432Node counterpart of the base branch; it is written only when the OS is 64-bit.
        /// </summary>
        private static string asignClient32RegBranch = @"Software\WOW6432Node\SolviDor GmbH\a.sign Client";

        /// <summary>
        /// Sets a registry value in both the 64bit and the 32bit location, if possible
        /// </summary>
        private static void SetASignClientRegVal(string key, object val, string subbranch = "")
        {
            try
            {
                string regBranch = asignClientRegBranch;
                string reg32Branch = asignClient32RegBranch;
                if (!string.IsNullOrEmpty(subbranch))
                {
                    regBranch = regBranch + "\\" + subbranch;
                    reg32Branch = reg32Branch + "\\" + subbranch;
                }

                // CreateSubKey opens or creates the branch and needs write access to HKLM. If it
                // throws, the catch below also skips the 32-bit write, so neither copy changes.
                using (RegistryKey key64 = Registry.LocalMachine.CreateSubKey(regBranch))
                {
                    key64.SetValue(key, val);
                }

                if (Environment.Is64BitOperatingSystem)
                {
                    using (RegistryKey key32 = Registry.LocalMachine.CreateSubKey(reg32Branch))
                    {
                        key32.SetValue(key, val);
                    }
                }
            }
            catch { }
        }


        public static bool NoProxy()
        {
            // Returns true when the value is missing, not a string, or not one of the recognised
            // words.
            return GetBoolStringRegVal("NoProxy", asignClientProxyRegBranch, true);
        }

        public static void SetNoProxy(bool noProxy = true)
        {
            // The bool is stored as the string "True" or "False", which GetBoolStringRegVal
            // accepts after lowercasing.
            SetASignClientRegVal("NoProxy", noProxy, "Proxy");
        }

        public static bool UseWindowsProxy()
        {
            return GetBoolStringRegVal("UseWindowsProxy", asignClientProxyRegBranch, true);
        }

        public static void SetUseWindowsProxy(bool useWindowsProxy = true)
        {
            SetASignClientRegVal("UseWindowsProxy", useWindowsProxy, "Proxy");
        }

        public static bool UseDefaultCredentials()
        {
            return GetBoolStringRegVal("UseDefaultCredentials", asignClientProxyRegBranch, true);
        }

        public static void SetUseDefaultCredentials(bool useDefaultCredentials = true)
        {
            SetASignClientRegVal("UseDefaultCredentials", useDefaultCredentials, "Proxy");
        }

        public static void SetManualProxy(string server, int port, string username, string password)
        {
            try
            {
                // Each part is written only when supplied. An empty string or a port of 0 or less
                // leaves any earlier stored value in place, so these calls cannot clear a setting.
                if (!(string.IsNullOrEmpty(server)))
                {
                    SetASignClientRegVal("Server", AesEncryptDecrypt.Encrypt(server), "Proxy");
                }

                if (port > 0)
                {
                    SetASignClientRegVal("Port", AesEncryptDecrypt.Encrypt(port.ToString()), "Proxy");
                }

                if (!(string.IsNullOrEmpty(username)))
                {
                    SetASignClientRegVal("Username", AesEncryptDecrypt.Encrypt(username), "Proxy");
                }

                if (!(string.IsNullOrEmpty(password)))
                {
                    SetASignClientRegVal("Password", AesEncryptDecrypt.Encrypt(password), "Proxy");
                }
            }
            catch { }
        }

        public static void GetManualProxy(out string server, out int port, out string username, out string password)
        {
            // Defaults reported for any field that is absent, whitespace, or not reached because
            // an earlier step threw.
            server = username = password = "";
            port = -1;
            try
            {
                if (GetRegStringValue("HKLM", asignClientProxyRegBranch, "Server", out string encrypted) && !(string.IsNullOrWhiteSpace(encrypted)))
                {
                    server = AesEncryptDecrypt.Decrypt(encrypted);
                }

                if (GetRegStringValue("HKLM", asignClientProxyRegBranch, "Port", out encrypted) && !(string.IsNullOrWhiteSpace(encrypted)))
                {
                    // If the decrypted text is not an integer, int.Parse throws and the catch ends
                    // the method. Port stays -1, and username and password stay "", because they
                    // are read after it.
                    port = int.Parse(AesEncryptDecrypt.Decrypt(encrypted));
                }

                if (GetRegStringValue("HKLM", asignClientProxyRegBranch, "Username", out encrypted) && !(string.IsNullOrWhiteSpace(encrypted)))
                {
                    username = AesEncryptDecrypt.Decrypt(encrypted);
                }

                if (GetRegStringValue("HKLM", asignClientProxyRegBranch, "Password", out encrypted) && !(string.IsNullOrWhiteSpace(encrypted)))
                {
                    password = AesEncryptDecrypt.Decrypt(encrypted);
                }
            }
            catch { }
        }

        public static bool GetBoolStringRegVal(string key, string regBranch, bool defaultVal)
        {
            try
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(regBranch))
                {
                    if (registryKey != null)
                    {
                        if (registryKey.GetValue(key) is object registryValue)
                        {
                            // The cast throws for non-string kinds. For example, a DWORD value of
                            // 1 lands in the catch and returns defaultVal rather than true.
                            string val = ((string)registryValue).ToLower();
                            if (val == "0" ||
                                val == "false" ||
                                val == "no")
                            {
                                return false;
                            }
                            else if (val == "1" ||
                                val == "true" ||
                                val == "yes")
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return defaultVal;
        }

        private static RegistryKey GetRootKey(string rootName)
        {
            // Matching is case-insensitive, so "hklm" works. An unknown name gives null, and a
            // null name throws, which GetRegStringValue catches and reports as false.
            return rootName.ToUpper() switch
            {
                "HKLM" => Registry.LocalMachine,
                "HKCU" => Registry.CurrentUser,
                "HKCR" => Registry.ClassesRoot,
                "HKU" => Registry.Users,
                "HKCC" => Registry.CurrentConfig,
                _ => null,
            };
        }

        public static bool GetRegStringValue(string rootName,
            string path,
            string key,
            out string value)
        {
            bool success = false;
            value = "";
            try
            {
                if (GetRootKey(rootName) is RegistryKey root)
                {
                    using (RegistryKey registryKey = root.OpenSubKey(path))
                    {
                        // GetValueKind throws when the value does not exist, and the catch turns
                        // that into false. Only REG_SZ counts, so REG_EXPAND_SZ and other kinds
                        // are rejected and value stays "".
                        if (registryKey != null && registryKey.GetValueKind(key) == RegistryValueKind.String)
                        {
                            value = (string)registryKey.GetValue(key);
                            success = true;
                        }
                    }
                }
            }
            catch
            {
            }
            return success;
        }
    }
}
