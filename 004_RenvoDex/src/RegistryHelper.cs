/*
 * Reads and writes proxy settings for the a.sign Client under HKLM. Manual server, port, user and
 * password are stored as AES-GCM strings from AesEncryptDecrypt, and the flags as string values.
 * Writes go through SetASignClientRegVal, which fills the native branch and, on 64-bit Windows,
 * the WOW6432Node branch too. Reads use only the native Proxy branch. Registry and decryption
 * errors are swallowed, so callers get defaults instead of exceptions.
 */
using System;
using Microsoft.Win32;

namespace RenvoDex
{
    internal class RegistryHelper
    {
        static string asignClientRegBranch = @"Software\SolviDor GmbH\a.sign Client";
        static string asignClientProxyRegBranch = @"Software\SolviDor GmbH\a.sign Client\Proxy";
        static string asignClient32RegBranch = @"Software\WOW6432Node\SolviDor GmbH\a.sign Client";

        /// <summary>
        /// Appends the optional subbranch to both paths, and CreateSubKey creates any missing keys.
        /// Writing HKLM normally needs administrator rights. A failure is ignored, so readers fall
        /// back to their defaults.
        /// </summary>
        private static void SetASignClientRegVal(string key, object val, string subbranch = "") //subbranch e.g. "Proxy"
        {
            try
            {
                string tmpAsignClientRegBranch = asignClientRegBranch;
                string tmpAsignClient32RegBranch = asignClient32RegBranch;
                if (!string.IsNullOrEmpty(subbranch))
                {
                    tmpAsignClientRegBranch = tmpAsignClientRegBranch + "\\" + subbranch;
                    tmpAsignClient32RegBranch = tmpAsignClient32RegBranch + "\\" + subbranch;
                }
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(tmpAsignClientRegBranch))
                {
                    regKey.SetValue(key, val);
                }
                // On 64-bit Windows the same value is also written under the WOW6432Node path.
                if (Environment.Is64BitOperatingSystem)
                {
                    using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(tmpAsignClient32RegBranch))
                    {
                        regKey.SetValue(key, val);
                    }
                }
            }
            catch (Exception e)
            {
                // fail silently, will be default value
            }
        }

        public static bool UseWindowsProxy()
        {
            return GetBoolStringRegVal("UseWindowsProxy", asignClientProxyRegBranch, true); // default true
        }

        /// <summary>
        /// A bool is stored through ToString as the string "True" or "False", which
        /// GetBoolStringRegVal reads back after lowercasing.
        /// </summary>
        public static void SetUseWindowsProxy(bool useWindowsProxy = true)
        {
            SetASignClientRegVal("UseWindowsProxy", useWindowsProxy, "Proxy");
        }

        public static bool UseDefaultCredentials()
        {
            return GetBoolStringRegVal("UseDefaultCredentials", asignClientProxyRegBranch, true); // default true
        }

        public static void SetUseDefaultCredentials(bool useDefaultCredentials = true)
        {
            SetASignClientRegVal("UseDefaultCredentials", useDefaultCredentials, "Proxy");
        }

        /// <summary>
        /// Each value is encrypted separately with its own random nonce, so the same server written
        /// twice gives different strings. Empty strings and ports of zero or less are skipped,
        /// which leaves any earlier stored value in place.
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
                    SetASignClientRegVal("Port", AesEncryptDecrypt.Encrypt(port.ToString()), "Proxy");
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
            catch (Exception e)
            {
                // fail silent, use default if not found
            }
        }


        /// <summary>
        /// Outputs start empty and port starts at -1, so a missing or non-string value keeps its
        /// default. All four reads share one try. If one read fails, for example on a tag mismatch
        /// or a non-numeric port, the reads after it are skipped too: when Port fails, username and
        /// password stay empty even if they are stored.
        /// </summary>
        public static void GetManualProxy(out string server, out int port, out string username, out string password)
        {
            server = username = password = "";
            port = -1;
            try
            {
                if (GetRegStringValue("HKLM", asignClientProxyRegBranch, "Server", out var serverEnc) && !string.IsNullOrWhiteSpace(serverEnc))
                {
                    server = AesEncryptDecrypt.Decrypt(serverEnc);
                }

                if (GetRegStringValue("HKLM", asignClientProxyRegBranch, "Port", out var portEnc) && !string.IsNullOrWhiteSpace(portEnc))
                {
                    port = int.Parse(AesEncryptDecrypt.Decrypt(portEnc));
                }

                if (GetRegStringValue("HKLM", asignClientProxyRegBranch, "Username", out var userEnc) && !string.IsNullOrWhiteSpace(userEnc))
                {
                    username = AesEncryptDecrypt.Decrypt(userEnc);
                }

                if (GetRegStringValue("HKLM", asignClientProxyRegBranch, "Password", out var passEnc) && !string.IsNullOrWhiteSpace(passEnc))
                {
                    password = AesEncryptDecrypt.Decrypt(passEnc);
                }
            }
            catch (Exception e)
            {
                // fail silent, use default if not found
            }
        }

        #region helper

        /// <summary>
        /// Matches 0/false/no and 1/true/yes in any case. A stored "Yes" becomes "yes" and returns
        /// true. Other text, a missing key or value, or a non-string value returns defaultVal; a
        /// non-string value returns it because the cast throws and the catch falls through.
        /// </summary>
        public static bool GetBoolStringRegVal(string key, string regBranch, bool defaultVal)
        {
            try
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(regBranch))
                {
                    if (subKey != null) //this application has got some settings
                    {
                        object o = subKey.GetValue(key);
                        if (o != null)
                        {
                            string val = ((string)o).ToLower();
                            if (val.Equals("0") || val.Equals("false") || val.Equals("no"))
                            {
                                return false;
                            }
                            else if (val.Equals("1") || val.Equals("true") || val.Equals("yes"))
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

        /// <summary>
        /// Maps short hive names, in any case, to the predefined root keys. Unknown names give
        /// null, which GetRegStringValue treats as not found.
        /// </summary>
        private static RegistryKey? GetRootKey(string rootName)
        {
            RegistryKey? rootKey = rootName.ToUpper() switch
            {
                "HKLM" => Registry.LocalMachine,
                "HKCU" => Registry.CurrentUser,
                "HKCR" => Registry.ClassesRoot,
                "HKU" => Registry.Users,
                "HKCC" => Registry.CurrentConfig,
                _ => null,
            };

            return rootKey;
        }

        /// <summary>
        /// Returns true with the value only when the key exists and the value's kind is String.
        /// GetValueKind throws for a missing value, and the catch turns that into false with value
        /// left empty.
        /// </summary>
        public static bool GetRegStringValue(string rootName, string path, string key, out string value)
        {
            bool result = false;
            value = "";

            try
            {
                RegistryKey rootKey = GetRootKey(rootName);
                if (rootKey != null)
                {
                    using (RegistryKey regKey = rootKey.OpenSubKey(path))
                    {
                        if (regKey != null && regKey.GetValueKind(key) == RegistryValueKind.String)
                        {
                            value = (string)regKey.GetValue(key);
                            result = true;
                        }
                    }
                }
            }
            catch { }

            return result;
        }
        #endregion
    }
}
