/*
 * Compares person names tolerantly and shortens names to fit a length limit for X.509 subject
 * fields. CompareName escalates in three steps: a culture-aware comparison ignoring case and
 * accents, the same comparison after removing apostrophe-like and control characters, and finally
 * word-by-word matching. The shortening methods drop trailing space-separated words until the text
 * fits max. The common-name variants try given plus family name, then the family name alone, and
 * only then an optional hard cut.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SolviDor;
using SolviDor.SolviDorUtils;

namespace SolviDor
{
    public static class NameHelper
    {
        /// <summary>
        /// Apostrophe-like marks plus tab, carriage return and line feed. They are removed from
        /// both names before the second comparison pass.
        /// </summary>
        private static readonly char[] badCharsRemove = { '\'', '’', '´', '`', '\r', '\n', '\t' };
        /// <summary>
        /// Both arguments must be non-null, because they are trimmed directly. Word matching splits
        /// on single spaces, so the word counts must be equal and every pair of words must match.
        /// With onlyFirstName a match of the first words is enough, so "Anna Maria" and "Anna
        /// Louise" match only in that mode.
        /// </summary>
        public static bool CompareName(string requestName, string databaseName, bool onlyFirstName = false)
        {
            string t1 = requestName.Trim();
            string t2 = databaseName.Trim();
            if (CompareSingleName(t1, t2))
                return true;
            t1 = StringUtils.RemoveAll(t1, badCharsRemove);
            t2 = StringUtils.RemoveAll(t2, badCharsRemove);
            if (CompareSingleName(t1, t2))
                return true;

            if (t1.Contains(' ') || t2.Contains(' '))
            {
                string[] arr1 = SplitName(t1);
                string[] arr2 = SplitName(t2);

                bool succ = arr1.Length == arr2.Length;
                int mi = Math.Min(arr1.Length, arr2.Length);
                for (int i = 0; i < mi; i++)
                {
                    if (!CompareSingleName(arr1[i], arr2[i]))
                        succ = false;
                }
                if (succ)
                    return true;
                if (onlyFirstName && CompareSingleName(arr1[0], arr2[0]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// IgnoreNonSpace makes combining accents irrelevant, so "José" equals "jose". The result
        /// depends on the current thread culture.
        /// </summary>
        private static bool CompareSingleName(string lh, string rh)
        {
            return string.Compare(lh, rh, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0;
        }

        private static string[] SplitName(string name)
        {
            if (name == null)
                return null;
            string[] arr = name.Split(' ');
            if (arr == null)
            {
                return new string[] { name };
            }
            return arr;
        }

        /// <summary>
        /// Tries to reduce name to size of max.
        /// I.e, remove last name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="max"></param>
        public static bool TryShortenNameForX509(ref string name, int max = 64)
        {
            if (name == null)
                return true;
            name = name.Trim();
            if (name.Length <= max)
                return true;

            // Drops words from the end one at a time, so "Anna Maria Schmidt" with max 10 becomes
            // "Anna Maria". If even the first word alone is too long, false is returned and name
            // is left trimmed but not shortened.
            var arr = name.Split(' ');
            if (arr == null)
                return false;
            var len = arr.Length;
            StringBuilder sb = new StringBuilder();
            while (len > 1)
            {
                len--;
                JoinToStringBuilder(sb, arr, len);
                if (sb.Length <= max)
                {
                    name = sb.ToString();
                    return true;
                }
            }
            return false;
        }

        private static void JoinToStringBuilder(StringBuilder sb, string[] parts, int partlen)
        {
            sb.Clear();
            for (int i = 0; i < partlen; i++)
            {
                if (i > 0)
                    sb.Append(' ');
                sb.Append(parts[i]);
            }
        }


        /// <summary>
        /// Tries to reduce name to size of max.
        /// I.e, remove last names and hard cut string if needed
        /// </summary>
        /// <param name="name"></param>
        /// <param name="max"></param>
        public static string ShortenNameForX509(string name, int max = 64)
        {
            string outname = name;
            if (outname == null)
                return outname;
            outname = outname.Trim();
            if (outname.Length <= max)
                return outname;

            if (TryShortenNameForX509(ref outname, max))
                return outname;

            // Reached only when even the first word exceeds max. The trimmed name is then longer
            // than max, so the cut is in range.
            return outname.Substring(0, max);
        }

        /// <summary>
        /// Returns false with commonname null when no step fits, because the hard cut is disabled
        /// in this variant.
        /// </summary>
        public static bool TryShortenCommonNameForX509(string givenname, string familyname, out string commonname, int max = 64)
        {
            return ShortenCommonNameForX509(givenname, familyname, out commonname, max, false);
        }

        /// <summary>
        /// Uses the hard cut as a last resort, so the result fits max. It returns null only when
        /// both names are null.
        /// </summary>
        public static string ShortenCommonNameForX509(string givenname, string familyname, int max = 64)
        {
            ShortenCommonNameForX509(givenname, familyname, out string outname, max, true);
            return outname;
        }
        /// <summary>
        /// Tries to reduce name to size of max.
        /// I.e, remove last name
        /// Order of removing:
        /// 1. Givenname
        /// 2. Familyname
        /// 
        /// Returns len of null if no error occured and both strings were null/empty/white 
        /// </summary>
        /// <param name="givenname"></param>
        /// <param name="familyname"></param>
        /// <param name="max"></param>
        private static bool ShortenCommonNameForX509(string givenName, string familyName, out string commonName, int max = 64, bool force = false)
        {
            // commonName stays null on every false return. Both inputs being null also leaves it
            // null but counts as success.
            commonName = null;
            if (givenName == null && familyName == null)
                return true;

            string outGivenName = givenName;
            string outFamilyName = familyName;

            // Whitespace-only parts count as absent. They are left untrimmed, but GetCNLen and
            // BuildCN ignore them, so two whitespace-only names produce an empty common name.
            bool bGiven = !string.IsNullOrWhiteSpace(givenName);
            bool bFamil = !string.IsNullOrWhiteSpace(familyName);

            if (bGiven)
                outGivenName = outGivenName.Trim();
            if (bFamil)
                outFamilyName = outFamilyName.Trim();

            int cnLen = GetCNLen(outGivenName, outFamilyName);
            if (cnLen <= max)
            {
                commonName = BuildCN(outGivenName, outFamilyName);
                return true;
            }

            StringBuilder sb = new StringBuilder();
            // first try without last name but with given name splitted until it works
            if (bGiven && !string.IsNullOrEmpty(outGivenName))
            {
                var gn_arr = outGivenName.Split(' ');
                if (gn_arr != null)
                {
                    var len = gn_arr.Length;
                    // Keeps the full family name and removes given-name words from the end, but
                    // always keeps at least the first one. For example, given "Anna Maria Luise"
                    // and family "Schmidt" with max 18, the full name measures 24; "Anna Maria
                    // Schmidt" then measures 18 and is accepted.
                    while (len > 1)
                    {
                        len--;
                        JoinToStringBuilder(sb, gn_arr, len);
                        cnLen = GetCNLen(sb.ToString(), outFamilyName);
                        if (cnLen <= max)
                        {
                            commonName = BuildCN(sb.ToString(), outFamilyName);
                            return true;
                        }
                    }
                }
            }

            // now try full family name if not empty but accepted len
            if (bFamil)
            {
                if (outFamilyName.Length <= max)
                {
                    commonName = outFamilyName;
                    return true;
                }
                // try to reduce family name
                if (!string.IsNullOrEmpty(outFamilyName))
                {
                    var fn_arr = outFamilyName.Split(' ');
                    if (fn_arr != null)
                    {
                        var len = fn_arr.Length;
                        while (len > 1)
                        {
                            len--;
                            JoinToStringBuilder(sb, fn_arr, len);
                            // Only the family name is measured here, because the given name has
                            // already been dropped.
                            cnLen = sb.Length;
                            if (cnLen <= max)
                            {
                                commonName = sb.ToString();
                                return true;
                            }
                        }
                    }
                }
            }
            // now force, means try cut of familyname first if familyname exists
            // if set in parameter, cut substring to max
            if (force)
            {
                // At this point the chosen part is known to exceed max, since any shorter value
                // returned earlier. Substring(0, max) therefore stays in range.
                if (bFamil)
                {
                    commonName = outFamilyName.Substring(0, max);
                    return true;
                }
                else if (bGiven)
                {
                    commonName = outGivenName.Substring(0, max);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the length of the string BuildCN would produce, counting the joining space only
        /// when both parts are non-blank. The two methods must agree so that the length check
        /// matches the built string.
        /// </summary>
        private static int GetCNLen(string givenname, string familyname)
        {
            if (givenname == null && familyname == null)
                return 0;

            bool bGiven = !string.IsNullOrWhiteSpace(givenname);
            bool bFamil = !string.IsNullOrWhiteSpace(familyname);

            if (!bGiven && !bFamil)
                return 0;
            if (bGiven && !bFamil)
                return givenname.Length;
            if (!bGiven && bFamil)
                return familyname.Length;
            return givenname.Length + familyname.Length + 1;
        }

        // not meant as extern function, all called must be done first
        private static string BuildCN(string givenname, string familyname)
        {
            if (givenname == null && familyname == null)
                return null;

            bool bGiven = !string.IsNullOrWhiteSpace(givenname);
            bool bFamil = !string.IsNullOrWhiteSpace(familyname);

            if (!bGiven && !bFamil)
                return "";
            if (bGiven && !bFamil)
                return givenname;
            if (!bGiven && bFamil)
                return familyname;
            return givenname + " " + familyname;
        }
    }
}
