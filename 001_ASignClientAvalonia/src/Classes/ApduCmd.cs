/*
 * Models an ISO 7816-4 command APDU as header bytes plus optional encoded Lc, data and Le fields,
 * and converts between that form and raw bytes or hex. fromBytes and fromHexString split a raw
 * command into these fields. setData fills data and derives a matching Lc. ToString joins the
 * fields back in wire order as uppercase hex, and log and assertEqual both use that string. Lc and
 * Le are stored in encoded form (one byte for short, or extended with a leading zero), lcInt and
 * leInt turn them back into counts, and the static helpers build APDU and DER-style length
 * prefixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;

namespace ASignClientAvalonia.Classes
{
    public class ApduCmd
    {
        /*
         * +-----+-----+-----+-----+-----+---------+--------+
         * | CLA | INS | P1  | P2  | Lc  |  Data   |   Le   |
         * +-----+-----+-----+-----+-----+---------+--------+
         * |       Header       |  Body  |
         * --------------------------------
         */
        public byte cla;
        public byte ins;
        public byte p1;
        public byte p2;
        /// <summary>
        /// lc holds the encoded Lc bytes, not a count: one byte in short form or three bytes 00 HH
        /// LL in extended form; lcInt decodes it.
        /// </summary>
        public byte[] lc; //optional
        /// <summary>
        /// le holds the encoded Le bytes as parsed or built: one byte (00 meaning 256), two bytes,
        /// or three bytes led by 00; leInt decodes it.
        /// </summary>
        public byte[] le; //optional
        /// <summary>
        /// setData copies the bytes in, so later changes to the caller's array do not reach the
        /// command.
        /// </summary>
        public byte[] data; // optional

        public ApduCmd() { }

        public void log()
        {
            try
            {
                // A failure while formatting or logging is caught and written as an error instead
                // of propagating to the caller.
                SolviDor.Logging.MetaLogging.Instance().LogDebug("APDU: " + this.ToString());
            }
            catch (Exception ex)
            {
                SolviDor.Logging.MetaLogging.Instance().LogError("Error logging APDU: " + ex.Message);
            }
        }

        // verifies the APDU is as expected. throws exception if not!
        public void assertEqual(string expected)
        {
            string actual = this.ToString();
            // ToString already yields uppercase hex without separators, so only expected is
            // uppercased; e.g. "00a4000c023f00" matches a command built from 00 A4 00 0C, lc {02}
            // and data 3F 00.
            if (actual != expected.ToUpper())
            {
                throw new Exception("Expected: " + expected + "\r\nActual: " + actual);
            }
        }

        /// <summary>
        /// A non-zero first byte is a short Lc and is returned directly; the three-byte extended
        /// form 00 HH LL is read as a big-endian 16-bit count, e.g. 00 01 2C gives 300.
        /// </summary>
        public int lcInt()
        {
            if (lc == null)
                return 0;
            if (lc[0] != 0x00)
                return lc[0];
            if (lc.Length == 1)
                return 255;
            if (lc.Length == 2)
                return 65535;
            // Padding to four bytes and reversing on little-endian hosts lets BitConverter.ToInt32
            // read HH LL as an unsigned big-endian number.
            byte[] b = new byte[] { 0x00, 0x00, lc[1], lc[2] };
            if (BitConverter.IsLittleEndian) Array.Reverse(b);
            return System.BitConverter.ToInt32(b, 0);
        }

        /// <summary>
        /// Decodes Le into the number of response bytes requested: a single 00 means 256; two
        /// bytes, or three bytes led by 00, are read big-endian, with all zeros meaning 65536, e.g.
        /// 01 00 gives 256. Any other shape throws.
        /// </summary>
        public int leInt()
        {
            if (le == null)
                return 0;
            if (le.Length == 1)
            {
                if (le[0] == 0x00)
                    return 256;
                return le[0];
            }

            if (le.Length == 2)
            {
                if (le[0] == 0 && le[1] == 0)
                    return 65536;
                byte[] b = new byte[] { 0x00, 0x00, le[0], le[1] };
                if (BitConverter.IsLittleEndian) Array.Reverse(b);
                return System.BitConverter.ToInt32(b, 0);
            }

            if (le.Length == 3 && le[0] == 0)
            {
                if (le[1] == 0 && le[2] == 0)
                    return 65536;
                byte[] b = new byte[] { 0x00, 0x00, le[1], le[2] };
                if (BitConverter.IsLittleEndian) Array.Reverse(b);
                return System.BitConverter.ToInt32(b, 0);
            }

            throw new Exception("Bad APDU: Le");
        }

        /// <summary>
        /// Joins header, Lc, data and Le in wire order, skipping null fields, and renders them as
        /// uppercase hex without dashes; e.g. header 00 B2 01 DC with le {00} gives "00B201DC00".
        /// </summary>
        public override String ToString()
        {
            Byte[] byteCmd = new Byte[] { cla, ins, p1, p2 };
            if (lc != null) byteCmd = byteCmd.Concat(lc).ToArray();
            if (data != null) byteCmd = byteCmd.Concat(data).ToArray();
            if (le != null) byteCmd = byteCmd.Concat(le).ToArray();
            return BitConverter.ToString(byteCmd).Replace("-", "");
        }


        /// <summary>
        /// Hex convenience overload that converts the string with Util.HexStr2BinData and passes
        /// forceLengthByte through.
        /// </summary>
        public static byte[] arrayWithLen(string hexData, bool forceLengthByte = false)
        {
            return arrayWithLen(Util.HexStr2BinData(hexData), forceLengthByte);
        }


        // Creates a length-value field of the data with length in als ASN-1 tag-length-value structure
        public static byte[] arrayWithLen(byte[] data, bool forceLengthByte = false)
        {
            // A DER OCTET STRING encodes as tag 04, the DER length, then the data, so dropping the
            // tag leaves length plus value; e.g. 3 bytes give 03 followed by them, and 200 bytes
            // give 81 C8 followed by them.
            return new DerOctetString(data).GetEncoded().Skip(1).ToArray(); // to delete first tag byte
        }

        private static byte[] asn1Len(byte[] data, bool forceLengthByte = false)
        {

            byte[] len = null;
            if (data.Length < 128 && !forceLengthByte)
            {
                len = new byte[] { (byte)data.Length };
            }
            else if (data.Length < 256)
            {
                len = new byte[] { 0x81, (byte)data.Length };
            }
            else if (data.Length < 65536)
            {
                Byte[] arrLen = BitConverter.GetBytes(data.Length);
                if (BitConverter.IsLittleEndian) Array.Reverse(arrLen);
                len = new byte[] { 0x82, arrLen[2], arrLen[3] };
            }
            else if (data.Length < 16777216)
            {
                Byte[] arrLen = BitConverter.GetBytes(data.Length);
                if (BitConverter.IsLittleEndian) Array.Reverse(arrLen);
                len = new byte[] { 0x83, arrLen[1], arrLen[2], arrLen[3] };
            }
            else
            {
                Byte[] arrLen = BitConverter.GetBytes(data.Length);
                if (BitConverter.IsLittleEndian) Array.Reverse(arrLen);
                len = new byte[] { 0x84, arrLen[0], arrLen[1], arrLen[2], arrLen[3] };
            }

            return len;
        }


        // "long form" for length.
        // "short form" returns variable length with only ONE byte
        public static Byte[] arrLen(byte[] data, bool leLen = false)
        {
            // Builds an APDU length field: one byte below 256; with leLen, exactly 256 becomes 00
            // and exactly 65536 becomes 00 00, the wrap-around Le values; everything else uses 00
            // HH LL, e.g. 300 gives 00 01 2C and, without leLen, 256 gives 00 01 00.
            Byte[] len = null;
            if (data.Length < 256)
            {
                len = new Byte[] { (byte)data.Length };
            }
            // edge case: 256 == 0x0
            else if (leLen && data.Length == 256)
            {
                len = new Byte[] { 0x00 };
            }
            else if (leLen && data.Length == 65536)
            {
                len = new Byte[] { 0x00, 0x00 };
            }
            else
            {

                // Only the low two bytes of the big-endian length are written, so this form covers
                // lengths up to 65535.
                Byte[] dataLength = BitConverter.GetBytes(data.Length);
                if (BitConverter.IsLittleEndian) Array.Reverse(dataLength);
                len = new Byte[] { 0x00, dataLength[2], dataLength[3] };
            }


            return len;
        }


        // this func is not used. long/short forms are set in setData()
        private int getLenAsInt(Byte[] len)
        {
            if (len == null)
                return 0;
            if (len[0] != 0x00)
                return len[0];
            if (len.Length == 1)
                return 255;
            if (len.Length == 2)
                return 65535;
            byte[] b = new byte[] { 0x00, 0x00, len[1], len[2] };
            if (BitConverter.IsLittleEndian) Array.Reverse(b);
            return System.BitConverter.ToInt32(b, 0);
        }



        public void setData(String hexData)
        {
            byte[] data = Util.HexStr2BinData(hexData);
            this.setData(data);
        }

        public void setData(byte[] byteData)
        {
            // set lc to "null", since this might be called several times
            lc = null;

            // On null or empty input the method returns with lc left null, so the command is
            // serialised without an Lc field.
            if (byteData == null || byteData.Length == 0)
            {
                return;
            }

            // The bytes are copied so the command keeps its own data.
            this.data = new Byte[byteData.Length];
            byteData.CopyTo(this.data, 0);

            // set lc as long or short form
            this.lc = arrLen(this.data, false);
        }


        /// <summary>
        /// Parses a hex command string via fromBytes; e.g. "0084000008" gives header 00 84 00 00
        /// and le {08}.
        /// </summary>
        public static ApduCmd fromHexString(string apduHex)
        {
            return fromBytes(Util.HexStr2BinData(apduHex));
        }

        /// <summary>
        /// The total length and the byte after the header decide the case: 4 bytes is header only,
        /// 5 bytes makes that byte a short Le, and 6 bytes 00 00 or 7 bytes led by 00 are an
        /// extended Le alone. Otherwise a non-zero fifth byte is a short Lc and a zero starts an
        /// extended Lc 00 HH LL; Lc data bytes follow, and anything left over becomes Le.
        /// </summary>
        public static ApduCmd fromBytes(byte[] apduBytes)
        {
            ApduCmd cmd = new ApduCmd();

            // check 
            if (apduBytes.Length < 4)
                throw new Exception("Bad apdu length");

            // header
            cmd.cla = apduBytes[0];
            cmd.ins = apduBytes[1];
            cmd.p1 = apduBytes[2];
            cmd.p2 = apduBytes[3];

            if (apduBytes.Length == 4) // no lc, no data, no le
                return cmd;

            if (apduBytes.Length == 5)
            {
                // no lc, no data, le (short length apdu, 0 = 256)
                cmd.le = new byte[1] { apduBytes[4] };
                return cmd;
            }

            if (apduBytes.Length == 6 && apduBytes[4] == 0 && apduBytes[5] == 0)
            {
                // no lc, no data, le= 0 0 (long length apdu)
                cmd.le = new byte[2];
                return cmd;
            }

            if (apduBytes.Length == 7 && apduBytes[4] == 0)
            {
                // no lc, no data, le = 0 XX XX (long length apdu)
                cmd.le = apduBytes.Skip(4).ToArray();
                return cmd;
            }

            // from here: lc is present or no data

            // get lc
            int lcValue = 0;
            int dataIndex = 0;
            // Example: 00 82 00 81 08, then 8 data bytes, then 00, gives lc {08}, dataIndex 5,
            // eight data bytes and le {00}.
            if (apduBytes[4] != 0)
            {
                cmd.lc = new byte[1] { apduBytes[4] };
                lcValue = apduBytes[4];
                dataIndex = 5;
            }
            else
            {
                cmd.lc = new byte[3] { apduBytes[4], apduBytes[5], apduBytes[6] };

                // Extended Lc: bytes 5 and 6 hold the count big-endian, e.g. 00 01 00 means 256
                // data bytes starting at index 7.
                byte[] b = new byte[4] { 0x00, 0x00, apduBytes[5], apduBytes[6] };
                if (BitConverter.IsLittleEndian) Array.Reverse(b);
                lcValue = System.BitConverter.ToInt32(b, 0);
                dataIndex = 7;
            }


            // extract data
            cmd.data = apduBytes.Skip(dataIndex).Take(lcValue).ToArray();
            if (apduBytes.Length == (dataIndex + lcValue))
                return cmd; // no le

            // see if le
            int leIndex = dataIndex + lcValue;
            if (apduBytes.Length == leIndex) // no le
                return cmd;

            // Whatever follows the data is kept as Le exactly as received, in short or extended
            // form.
            cmd.le = apduBytes.Skip(leIndex).ToArray();

            if (cmd.le == null || cmd.le.Length == 0)
                cmd.le = new byte[1];

            return cmd;
        }
    }
}
