/*
 * String helpers: truncation, CRC and hash shortcuts that forward to Crypto.CRC32 and StringHash,
 * and a lenient boolean parser that accepts English and German words.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using SolviDor.Crypto;

namespace SolviDor.Extensions
{
    public static class StringExt
    {
        /// <summary>
        /// Null and empty strings pass through unchanged. A maxLength at or above the length
        /// returns the whole string, and a negative maxLength makes Substring throw.
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.Substring(0, Math.Min(value.Length, maxLength));
        }
        
        public static byte[] CRC32(this string value)
        {
            return Crypto.CRC32.Compute(value);
        }
        public static string CRC32String(this string value)
        {
            return Crypto.CRC32.ComputeToString(value);
        }
        public static long Hash(this string value)
        {
            return StringHash.Compute(value);
        }
        /// <summary>
        /// Both sets compare ordinal and case-insensitive. Note that "x" counts as false.
        /// </summary>
        private static readonly HashSet<string> TrueValues = new(StringComparer.OrdinalIgnoreCase) { "true", "yes", "ja", "1", "y", "j", "t", "on", "enabled", "enable", "active", "ok", "+", "wahr" };
        private static readonly HashSet<string> FalseValues = new(StringComparer.OrdinalIgnoreCase) { "false", "no", "nein", "0", "n", "f", "off", "disabled", "disable", "inactive", "-", "x", "falsch" };
        /// <summary>
        /// Checks run in this order: blank returns the default, then the trimmed text goes to
        /// bool.TryParse, then to the word sets, and otherwise the default is returned. For
        /// example, " Ja " trims to "Ja" and yields true, while "maybe" yields defaultValue.
        /// </summary>
        public static bool ToBool(this string value, bool defaultValue = false)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            value = value.Trim();

            if (bool.TryParse(value, out bool result))
                return result;

            if (TrueValues.Contains(value))
                return true;

            if (FalseValues.Contains(value))
                return false;

            return defaultValue;
        }
    }
}
