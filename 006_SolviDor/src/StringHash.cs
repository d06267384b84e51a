/*
 * Polynomial rolling hash: each character is mapped relative to 'a', weighted by successive powers
 * of 53, and reduced modulo 1000000009.
 */
namespace SolviDor
{
    public static class StringHash
    {
        private const long p = 53;
        private const long m = 1000000009;

        public static ulong ComputeUnsigned(string s)
        {
            return (ulong)Compute(s);
        }

        /// <summary>
        /// Null gives -1, which ComputeUnsigned turns into ulong.MaxValue. For "ab" the hash is 1·1
        /// + 2·53 = 107. Characters below 'a' get a negative weight and C# % keeps the sign, so "A"
        /// gives -31.
        /// </summary>
        public static long Compute(string s)
        {
            if (s == null)
                return -1;
            long hashValue = 0;
            long pPow = 1;
            int l = s.Length;
            for (int i = 0; i < l; i++)
            {
                char c = s[i];
                int cVal = c - 'a' + 1;
                hashValue = (hashValue + cVal * pPow) % m;
                pPow = (pPow * p) % m;
            }
            return hashValue;
        }
    }
}
