/*
 * Character tests limited to ASCII letters and the digits '0' to '9', plus a digit-to-value
 * conversion and an all-digits check on strings. The single-character methods are marked for
 * aggressive inlining.
 */
using System.Runtime.CompilerServices;

namespace SolviDor
{
    public static class CharHelper
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsAsciiChar(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsAsciiCharOrNumber(char c)
        {
            return IsAsciiChar(c) || IsDigit(c);
        }
        /// <summary>
        /// Subtracts the code of '0', so '7' gives 7. For a non-digit the result is only the code
        /// difference, so 'A' gives 17.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int CharToInt(char c)
        {
            return c - '0';
        }

        /// <summary>
        /// Returns true for an empty string, because no character can fail the test. A null string
        /// throws on ToCharArray.
        /// </summary>
        public static bool IsDigit(string s)
        {
            foreach (char cc in s.ToCharArray())
            {
                if (!IsDigit(cc))
                    return false;
            }
            return true;
        }


    }
}
