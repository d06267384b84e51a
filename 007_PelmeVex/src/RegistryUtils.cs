/*
 * Reads a registry value as text from the 64-bit or the 32-bit registry view, returning null when
 * the key or value is missing or the read fails.
 */
using Microsoft.Win32;

namespace PelmeVex
{
    //-------------------------------------------------------------------------------------
    internal class RegistryUtils
    {
        public static string GetRegistryValueBothViews(RegistryHive hive, string subKey, string valueName)
        {
            // Tries the 64-bit view first and the 32-bit view only when that gives null, so a
            // value present in both views is taken from the 64-bit view.
            string value = ReadRegistryValue(hive, subKey, valueName, RegistryView.Registry64);
            if (value != null)
            {
                return value;
            }

            return ReadRegistryValue(hive, subKey, valueName, RegistryView.Registry32);
        }

        public static string ReadRegistryValue(RegistryHive hive, string subKey, string valueName, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(subKey))
                {
                    // Non-string values are converted to text with ToString.
                    return key?.GetValue(valueName)?.ToString();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
