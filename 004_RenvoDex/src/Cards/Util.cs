/*
 * Static helpers for the card code. They draw random values from the cryptographic generator,
 * convert between hex strings and bytes, split arrays, and build a tag-length-value block from a
 * DER octet string encoding.
 */
using Org.BouncyCastle.Asn1;
using System;
using System.Linq;
using System.Reflection.Metadata;
using System.Security.Cryptography;

namespace RenvoDex.Cards
{
    public class Util
    {
        public static Random random = new Random();

        public static int getRandomInt()
        {
            // The result lies from 0 to int.MaxValue - 1, because the upper bound is exclusive.
            return RandomNumberGenerator.GetInt32(int.MaxValue);
        }

        public static byte[] getRandomBytes(int len)
        {
            byte[] output = new byte[len];
            RandomNumberGenerator.Fill(output);
            return output;
        }

        /// <summary>
        /// Convert hex string into byte array
        /// </summary>
        public static byte[] HexStr2BinData(string command)
        {
            var newCmd = command;
            // Check if string length is odd and add 0, if needed
            if ((command.Length % 2) == 1)
            {
                // A trailing 0 pads the last nibble: "ABC" becomes "ABC0", giving bytes AB C0. Any
                // non-hex character makes Convert.ToInt32 throw.
                newCmd = newCmd + "0";
            }
            int length = newCmd.Length / 2;
            byte[] res = new byte[length];
            for (int i = 0; i < newCmd.Length; i += 2)
            {
                var hex = hex2int(newCmd.Substring(i, 2));
                res[i / 2] = (byte)hex;
            }

            return res;
        }

        private static int hex2int(String hex)
        {
            return Convert.ToInt32(hex, 16);
        }

        /// <summary>
        /// Split a byte array into first n-bytes, and the rest.
        /// </summary>
        public static void Split<T>(T[] array, int index, out T[] first, out T[] second)
        {
            // An index past the end gives the whole array as first and an empty array as second.
            first = array.Take(index).ToArray();
            second = array.Skip(index).ToArray();
        }
        
        public static string bytesToHexString(byte[]? data, bool bShow0x = false)
        {
            if (data == null) return "NULL";
            // For example, bytes 0A FF give "0AFF", or "0x0AFF" when bShow0x is set.
            string res = BitConverter.ToString(data).Replace("-", string.Empty).ToUpper();
            if (bShow0x) res = "0x" + res;
            return res;
        }

        public static byte[] getTaggedArray(byte tag, byte[] data)
        {
            DerOctetString derOctetString = new DerOctetString(data);
            // The DER octet string is 04, length, data. Skipping the first byte keeps the length
            // and data, so tag 80 with data 01 02 yields 80 02 01 02.
            byte[] derEncoded = derOctetString.GetDerEncoded().Skip(1).ToArray();
            return new byte[] { tag }.Concat(derEncoded).ToArray();
        }
    }
}
