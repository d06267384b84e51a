/*
 * Parses version text with Version.TryParse first, then falls back to a lenient scanner that reads
 * up to four numeric groups separated by any non-digit characters.
 */
using System;

namespace SolviDor
{
    public static class VersionHelper
    {
        public static Version ParseVersionString(string versString)
        {
            // A null argument throws here, outside the try block.
            string versStringTrimmed = versString.Trim();
            Version result;
            if (Version.TryParse(versString, out result) && result != null)
            {
                return result;
            }
            // Any exception from CreateVersion, such as the Version constructor rejecting a value,
            // results in null.
            try
            {
                return CreateVersion(versStringTrimmed.AsSpan());
            }
            catch
            { 
            }
            return null;
        }

        private static Version CreateVersion(ReadOnlySpan<char> versString)
        {
            if (versString.IsEmpty)
                return new Version(0, 0);

            Span<int> vers = stackalloc int[4];
            int versCnt = 0;
            int val = 0;
            // Every non-digit closes the current group, including repeated or trailing separators,
            // and at most four groups are kept. For "1.2.3-rc", the separators store 1, 2 and 3,
            // then 'r' stores 0 and scanning stops, giving 1.2.3.0.
            for (int i = 0; i < versString.Length; i++)
            {
                char c = versString[i];
                if (c >= '0' && c <= '9')
                {
                    val = val * 10 + (c - '0');
                }
                else
                {
                    vers[versCnt++] = val;
                    val = 0;
                    if (versCnt >= 4)
                        break;
                }
            }
            if (versCnt < 4)
                vers[versCnt++] = val;

            if (versCnt >= 4)
                return new Version(vers[0], vers[1], vers[2], vers[3]);
            else if (versCnt == 3)
                return new Version(vers[0], vers[1], vers[2]);
            else
                return new Version(vers[0], vers[1]);
        }
    }
}
