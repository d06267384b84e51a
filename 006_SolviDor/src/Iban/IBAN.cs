/*
 * Validates an IBAN. Spaces are removed, the shape and a length of 5–34 are checked, and Austrian
 * IBANs must be exactly 20 characters. It then applies the mod-97 check: the country code and "00"
 * move behind the rest, letters become numbers (A=10 … Z=35), and 98 minus the remainder must
 * equal the two check digits. No other country has a length rule here.
 */
using System;
using System.Text.RegularExpressions;

namespace SolviDor.Iban
{
    public static class IBAN
    {
        private const string sRegexIBAN = @"^[a-zA-Z]{2,2}[0-9]{2,2}[a-zA-Z0-9]{1,30}$";

        private static readonly Regex regexIBAN = new Regex(sRegexIBAN, RegexOptions.IgnoreCase, System.TimeSpan.FromSeconds(2));

        public static bool Check(string iban)
        {
            var temp = iban.Replace(" ", "");

            if (!regexIBAN.Match(temp).Success) return false;
            // Five is the shortest string the pattern allows: two letters, two digits and one more
            // character.
            if (temp.Length > 34 || temp.Length < 5) return false;

            var LandKZ = temp.Substring(0, 2).ToUpper();
            var PuefZahl = temp.Substring(2, 2).ToUpper();
            var KtoBLZ = temp.Substring(4).ToUpper();

            // Pruefung auf oesterreichische IBAN
            if (string.Compare(LandKZ, "AT") == 0 && 20 != temp.Length) return false;

            // Pruefung, ob PZ eine gueltige Zahl ist
            bool res = double.TryParse(PuefZahl, out var dPZ);
            // The regex already guarantees two digits here, so this parse succeeds for any input
            // that reached it.
            if (!res) return false;

            // Sonderzeichen und Buchstaben ersetzen
            string sPruef = KtoBLZ + LandKZ + "00";
            // After ToUpper only capital letters remain, so for example "AT" plus "00" becomes
            // "102900".
            sPruef = IBANCleaner(sPruef);
            try
            {
                // Any parse error while reducing the digits returns false instead of throwing.
                if (98 - Modulo(sPruef, 97) != int.Parse(PuefZahl))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces each letter in turn with its two-digit value, so a string like "B1" becomes
        /// "111".
        /// </summary>
        private static string IBANCleaner(string sIBAN)
        {
            for (var i = ((int)'A'); i <= ((int)'Z'); i++)
            {
                var iVal = (i - ((int)'A') + 10);
                var sOld = ((char)i).ToString();
                sIBAN = sIBAN.Replace(sOld, iVal.ToString());
            }
            return sIBAN;
        }

        /// <summary>
        /// Performs long division on a decimal string so that numbers too large for int still work.
        /// Digits are read until the chunk reaches the divisor, the chunk is reduced to its
        /// remainder, and that remainder prefixes the next chunk. Example "1234" mod 97: 123 leaves
        /// 26, then 264 leaves 70, giving 70.
        /// </summary>
        private static int Modulo(string sModulus, int iTeiler)
        {
            int iRo, iQuotient, iStart, iPosi;
            string sModul = "";
            string MyResult = "";

            //Initialisierung
            iStart = 0;
            iPosi = 0;

            while (iPosi <= sModulus.Length - 1)
            {
                iRo = int.Parse(sModul + sModulus.Substring(iStart, iPosi - iStart + 1));
                if (iRo >= iTeiler)
                {
                    //Eingelesener Betrag wird korrigiert und uebertraegt
                    iQuotient = iRo / iTeiler;
                    iRo = iRo - (iQuotient * iTeiler);
                    sModul = iRo.ToString();

                    MyResult = MyResult + iQuotient;
                    iStart = iPosi + 1;
                    iPosi = iStart;
                }
                else
                {
                    //Eingelesener Betrag ist kleiner als der Teiler: wenn bereits ein Zwischenergebnis 
                    // vorliegt naechste Position einlesen, sonst Zwischenergebnis auf 0 setzen

                    if (MyResult != "") MyResult = MyResult + "0";
                    iPosi++;
                }
            }

            // Appends any trailing digits that never reached the divisor. When iStart equals the
            // length, nothing is added and the last remainder stands.
            if (iStart <= sModulus.Length)
            {
                //Letzten Wert an Rest anhaengen
                sModul = sModul + sModulus.Substring(iStart);
            }

            //Rest als Ergebnis der Funktion uebergeben
            return int.Parse(sModul);
        }
    }
}
