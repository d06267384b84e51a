/*
 * Maps integer codes and case-insensitive names to KeyType values, falling back to KeyType.Unknown
 * for anything it does not recognise.
 */
using System;

namespace SolviDor.Certificate
{
    public static class KeyTypeEx
    {
        /// <summary>
        /// 0 gives RSA and 1 gives ECDSA; every other value, negatives included, gives Unknown.
        /// </summary>
        public static KeyType FromInt(int value)
        {
            KeyType res = KeyType.Unknown;
            switch(value)
            {
                case 0: res = KeyType.RSA; break;
                case 1: res = KeyType.ECDSA; break;
                default: res = KeyType.Unknown; break;
            }
            return res;
        }

        /// <summary>
        /// The comparison ignores case, so "rsa" or "Ec" match. "ECDSA", "ECC" and "EC" all map to
        /// ECDSA. A null value compares unequal to every name and gives Unknown.
        /// </summary>
        public static KeyType FromString(string value)
        {
            KeyType res = KeyType.Unknown;

            if (0==String.Compare("RSA", value, true))
                res = KeyType.RSA;
            else if (0 == String.Compare("ECDSA", value, true))
                res = KeyType.ECDSA;
            else if (0 == String.Compare("ECC", value, true))
                res = KeyType.ECDSA;
            else if (0 == String.Compare("EC", value, true))
                res = KeyType.ECDSA;

            return res;
        }
    }
}
