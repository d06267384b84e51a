/*
 * Creates version-7 style GUIDs from 16 random bytes by writing a 48-bit Unix-millisecond
 * timestamp and setting the version and variant bits. ExtractTimestamp and GetVersion read the
 * same byte positions back.
 */
using SolviDor.Crypto;
using SolviDor.Randomizer;
using System;
using System.Security.Cryptography;

namespace SolviDor.ID
{
    public static class Uuid7
    {
        public static Guid Create()
        {
            return Create(DateTime.UtcNow);
        }
        public static Guid Create(DateTime dt)
        {
            byte[] guidBytes = Randomizer.Randomizer.RandomBytes(16);
            // A dt of kind Local or Unspecified is treated as local time by the DateTimeOffset
            // conversion, so callers should pass UTC-kind values to store the intended instant.
            long timestamp = new DateTimeOffset(dt).ToUnixTimeMilliseconds();
            // Guid's byte array stores its first two fields little-endian, so writing bytes
            // 3,2,1,0 and then 5,4 makes the GUID's text show the timestamp most significant
            // first.
            guidBytes[3] = (byte)((timestamp >> 40) & 0xFF);
            guidBytes[2] = (byte)((timestamp >> 32) & 0xFF);
            guidBytes[1] = (byte)((timestamp >> 24) & 0xFF);
            guidBytes[0] = (byte)((timestamp >> 16) & 0xFF);
            guidBytes[5] = (byte)((timestamp >> 8) & 0xFF);
            guidBytes[4] = (byte)(timestamp & 0xFF);

            // Set version (7)
            guidBytes[7] = (byte)((guidBytes[7] & 0x0F) | 0x70);

            // Set variant (RFC 4122)
            guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);

            // Byte 7 is the high byte of the third field in this layout, so its top nibble becomes
            // the version digit in the text form. The top bits of byte 8 carry the variant.
            return new Guid(guidBytes);
        }

        public static DateTime ExtractTimestamp(Guid guid)
        {
            return ExtractTimestamp(guid.ToByteArray());
        }
        public static DateTime ExtractTimestamp(byte[] guid)
        {
            // The version nibble is checked first, so a GUID that is not version 7 throws instead
            // of returning a meaningless time.
            int version = (guid[7] >> 4) & 0x0F;
            if (version != 7)
                throw new InvalidOperationException($"GUID is not version 7 (found version {version}).");

            long timestamp = ((long)guid[3] << 40) | ((long)guid[2] << 32) | ((long)guid[1] << 24) | ((long)guid[0] << 16) | ((long)guid[5] << 8) | guid[4];
            DateTimeOffset dt = DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
            return dt.UtcDateTime;
        }

        public static int GetVersion(byte[] guid) 
        {
            int version = (guid[7] >> 4) & 0x0F;
            return version;
        }
        public static int GetVersion(Guid guid)
        {
            int version = GetVersion(guid.ToByteArray());
            return version;
        }
    }
}
