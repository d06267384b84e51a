/*
 * Checks BIC format only. Spaces are removed, then the text must match the 8- or 11-character
 * pattern, case-insensitively. A null input throws at Replace, and a regex running past two
 * seconds throws a timeout.
 */
using System.Text.RegularExpressions;

namespace SolviDor.Iban
{
    public static class BIC
    {
        private const string sRegexBIC = @"^[A-Z]{6,6}[A-Z2-9][A-NP-Z0-9]([A-Z0-9]{3,3}){0,1}$";

        private static readonly Regex regexBIC = new Regex(sRegexBIC, RegexOptions.IgnoreCase, System.TimeSpan.FromSeconds(2));

        public static bool Check(string bic)
        {
            var temp = bic.Replace(" ", "");

            if (!regexBIC.Match(temp).Success)
                return false;

            if (temp.Length > 11 || temp.Length < 8)
                return false;

            return true;
        }
    }
}
