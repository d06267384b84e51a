/*
 * Models smart card command and response APDUs, plus plain records for cards and reader slots.
 * ApduCmd holds header bytes, the encoded Lc, the body and the encoded Le. fromBytes parses raw
 * bytes into that model and ToString writes them back in the same order, while lcInt and leInt
 * turn the length fields into counts. ApduResp carries the status word and response body and
 * answers status and secure-messaging checks. Card ties a reader slot description to its own raw
 * PC/SC channel and card metadata; CardSelectInfo and SlotDataEx only hold data for slot selection
 * and token listings.
 */
using SolviDor.Logging;
using Org.BouncyCastle.X509;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Asn1; 
using System.Text;
using PCSC;


namespace RenvoDex.Cards
{
    /// <summary>
    /// lc and le keep the exact length bytes of the command, not counts, so a well-formed command
    /// read by fromBytes comes back byte for byte from ToString.
    /// </summary>
    public class ApduCmd
    {
        public byte cla;
        public byte ins;
        public byte p1;
        public byte p2;
        /// <summary>
        /// Either one nonzero byte (short form) or three bytes 00 hi lo (extended form); null when
        /// the command has no body.
        /// </summary>
        public byte[] lc;
        public byte[] le;
        public byte[] data;
        
        public void log()
        {
        }
        /// <summary>
        /// ToString yields uppercase hex with no separators, so expected may be in either case but
        /// must not contain spaces or dashes.
        /// </summary>
        public void assertEqual(string expected)
        {
            string converted = this.ToString();
            if (converted != expected.ToUpper())
            {
                throw new Exception("Expected: " + expected + "\r\nActual: " + converted);
            }

        }
        public int lcInt()
        {
            if (lc == null) return 0;
            // A nonzero first byte is the short form and is the length itself, e.g. {0x20} gives
            // 32.
            if (lc[0] != 0) return lc[0];

            if (lc.Length == 1) return 255;
            if (lc.Length == 2) return 65535;

            // Extended form 00 hi lo: the two length bytes go to the low end of a big-endian int,
            // reversed on little-endian hosts so BitConverter reads them right; {00, 01, 2C} gives
            // 300.
            byte[] lcPadded = new byte[] {0, 0, lc[1], lc[2]};
            if (BitConverter.IsLittleEndian) Array.Reverse(lcPadded);
            return BitConverter.ToInt32(lcPadded, 0);

        }
        /// <summary>
        /// Decodes the expected response length. A zero value stands for the largest count of its
        /// form, and any other shape of Le, including an empty array, throws.
        /// </summary>
        public int leInt()
        {
            if (le == null) return 0;
            if ((le.Length == 1))
            {
                // In short form 00 means 256 bytes.
                if (le[0] == 0)
                {
                    return 256;
                }
                else
                {
                    return le[0];
                }
            }

            else if ((le.Length == 2))
            {
                if ((le[0] == 0) && (le[1] == 0))
                {
                    return 65536;
                }
                else
                {
                    // Two-byte form, which follows an extended Lc: read big-endian, e.g. {01, 00}
                    // gives 256.
                    byte[] lePadded = new byte[] {0, 0, le[0], le[1]};
                    if (BitConverter.IsLittleEndian) Array.Reverse(lePadded);
                    return BitConverter.ToInt32(lePadded, 0);
                }
            }

            else if (((le.Length == 3) && (le[0] == 0)))
            {
                if ((le[1] == 0) && (le[2] == 0))
                {
                    return 65536;
                }
                else
                {
                    byte[] lePadded = new byte[] {0, 0, le[1], le[2]};
                    if (BitConverter.IsLittleEndian) Array.Reverse(lePadded);
                    return BitConverter.ToInt32(lePadded, 0);
                }
            }
            else
            {
                throw new Exception("Bad APDU: Le");
            }
        }

        /// <summary>
        /// Writes the parts in wire order (header, Lc, body, Le) and skips null parts; e.g. 00 A4
        /// 04 00 with lc {02} and data {3F, 00} gives "00A40400023F00".
        /// </summary>
        public override string ToString()
        {
            byte[] apduData = new byte[] 
            { 
                cla,
                ins,
                p1,
                p2
            };
            if (lc != null) apduData = apduData.Concat(lc).ToArray();
            if (data != null) apduData = apduData.Concat(data).ToArray();
            if (le != null) apduData = apduData.Concat(le).ToArray();

            return BitConverter.ToString(apduData).Replace("-", "");
        }


        public static byte[] arrayWithLen(string hexData, bool forceLengthByte = false)
        {
            return arrayWithLen(Util.HexStr2BinData(hexData), forceLengthByte);
        }
        /// <summary>
        /// Returns the BER length prefix followed by the data. The DER OCTET STRING encoding is
        /// built and its one tag byte dropped: AA BB CC encodes as 04 03 AA BB CC and yields 03 AA
        /// BB CC, while 200 bytes yield 81 C8 and then the data.
        /// </summary>
        public static byte[] arrayWithLen(byte[] data, bool forceLengthByte = false)
        {
            DerOctetString derOctetString = new DerOctetString(data);
            return derOctetString.GetEncoded().Skip(1).ToArray();
        }
        /// <summary>
        /// Builds only a DER length prefix. Below 128 it is one byte unless forceLengthByte is set;
        /// otherwise it is 0x81 to 0x84 followed by that many big-endian length bytes, so 300 gives
        /// {82, 01, 2C}.
        /// </summary>
        private static byte[] asn1Len(byte[] data, bool forceLengthByte = false)
        {
            byte[] result = null;
            if (data.Length < 128 && !forceLengthByte)
            {
                result = new byte[] { (byte)(data.Length) };
            }
            else if (data.Length < 256)
            {
                result = new byte[] { 0x81, (byte)(data.Length) };
            }
            else if (data.Length < 65536) //0xFFFF
            {
                byte[] data_length = BitConverter.GetBytes(data.Length);
                if (BitConverter.IsLittleEndian) Array.Reverse(data_length);
                result = new byte[] { 0x82, data_length[2], data_length[3] };
            }
            else if (data.Length < 16777216) //0xFFFFFF
            {
                byte[] data_length = BitConverter.GetBytes(data.Length);
                if (BitConverter.IsLittleEndian) Array.Reverse(data_length);
                result = new byte[] { 0x83, data_length[1], data_length[2], data_length[3] };
            }
            else
            {
                byte[] data_length = BitConverter.GetBytes(data.Length);
                if (BitConverter.IsLittleEndian) Array.Reverse(data_length);
                result = new byte[] { 0x84, data_length[0], data_length[1], data_length[2], data_length[3] };
            }
            return result;
        }

        /// <summary>
        /// Encodes a count as an APDU length field: one byte below 256, else the extended form 00
        /// hi lo, e.g. 300 gives {00, 01, 2C}. With leLen the largest counts map to their zero
        /// encodings, 256 to {00} and 65536 to {00, 00}; without it, 256 becomes {00, 01, 00}. Only
        /// the low two bytes of larger counts are kept.
        /// </summary>
        public static byte[] arrLen(byte[] data, bool leLen = false)
        {
            byte[] result = null;

            if (data.Length < 256)
            {
                result = new byte[] { (byte)(data.Length) };
            }
            else if (leLen && (data.Length == 256))
            {
                result = new byte[] { 0x00 };
            }
            else if (leLen && (data.Length == 65536))
            {
                result = new byte[] { 0x00, 0x00 };
            }
            else
            {
                byte[] data_length = BitConverter.GetBytes(data.Length);
                if (BitConverter.IsLittleEndian) Array.Reverse(data_length);
                result = new byte[] { 0x00, data_length[2], data_length[3] };
            }
            return result;
        }

        private int getLenAsInt(byte[] len)
        {
            if (len == null) return 0;
            if (len[0] != 0x00) return len[0];

            if (len.Length == 1) return 255;
            if (len.Length == 2) return 65535;

            byte[] apduLenPad = new byte[] { 0, 0, len[1], len[2] };
            if (BitConverter.IsLittleEndian) Array.Reverse(apduLenPad);
            return BitConverter.ToInt32(apduLenPad, 0);
        }


        public void setData(string hexData)
        {
            byte[] byteData = Util.HexStr2BinData(hexData);
            setData(byteData);
        }

        /// <summary>
        /// lc is cleared first, so a null or empty input produces no Lc field. The bytes are
        /// copied, so later changes to the caller's array leave the command alone, and lc is
        /// rebuilt from the copy by arrLen in short or extended form.
        /// </summary>
        public void setData(byte[] byteData)
        {
            lc = null;
            if (byteData == null || byteData.Length == 0) return;
            data = new byte[byteData.Length];
            byteData.CopyTo(data, 0);
            lc = arrLen(data);
        }

        public static ApduCmd fromHexString(string apduHex)
        {
            byte[] apduBytes = Util.HexStr2BinData(apduHex);
            return fromBytes(apduBytes);
        }

        /// <summary>
        /// Parses a raw command by APDU case. Fewer than 4 bytes throw, exactly 4 is a bare header,
        /// 5 adds a short Le, and 6 bytes ending in 00 00 are an extended Le of 65536. Otherwise
        /// byte 4 starts Lc.
        /// </summary>
        public static ApduCmd fromBytes(byte[] apduBytes)
        {
            ApduCmd apduResult = new ApduCmd();

            if (apduBytes.Length < 4)
            {
                throw new Exception("Bad apdu length");
            }
            apduResult.cla = apduBytes[0];
            apduResult.ins = apduBytes[1];
            apduResult.p1 = apduBytes[2];
            apduResult.p2 = apduBytes[3];
            
            if (apduBytes.Length == 4) return apduResult;
            if (apduBytes.Length == 5)
            {
                apduResult.le = new byte[] { apduBytes[4] };
                return apduResult;
            }
            if ((apduBytes.Length == 6) && (apduBytes[4] == 0x00) && (apduBytes[5] == 0x00))
            {
                apduResult.le = new byte[] { 0x00, 0x00 };
                return apduResult;
            }

            int dataLen = 0;
            int dataStart = 0;
            // A nonzero byte 4 is a short Lc and the body starts at offset 5. A zero byte 4 starts
            // the extended form: the next two bytes are a big-endian length and the body starts at
            // offset 7.
            if (apduBytes[4] != 0x00)
            {
                apduResult.lc = new byte[] { apduBytes[4] };
                dataLen = apduBytes[4];
                dataStart = 5;
            }
            else
            {
                apduResult.lc = new byte[] { apduBytes[4], apduBytes[5], apduBytes[6] };
                byte[] dataLenBytes = new byte[] { 0x00, 0x00, apduBytes[5], apduBytes[6] };
                if (BitConverter.IsLittleEndian) Array.Reverse(dataLenBytes);
                dataLen = BitConverter.ToInt32(dataLenBytes, 0);
                dataStart = 7;
            }

            // Whatever follows the body becomes Le. For example, 00 A4 04 00 02 3F 00 00 gives lc
            // {02}, data {3F, 00} and le {00}, which leInt reads as 256.
            apduResult.data = apduBytes.Skip(dataStart).Take(dataLen).ToArray();

            if (apduBytes.Length == dataStart + dataLen) return apduResult;

            int offSetLe = dataStart + dataLen;

            if (apduBytes.Length == offSetLe) return apduResult;
            apduResult.le = apduBytes.Skip(offSetLe).ToArray();

            if ((apduResult.le == null) || (apduResult.le.Length == 0)) apduResult.le = new byte[] { 0x00 };

            return apduResult;
        }
        public ApduCmd()
        {

        }

    }


    /// <summary>
    /// responseCode is expected to hold the two status bytes; a null value or any other length
    /// fails every status check.
    /// </summary>
    public class ApduResp
    {
        public byte[] responseCode;
        public byte[] data;

        public bool isOK()
        {
            return isExpectedResponse(0x90, 0x00);
        }
        /// <summary>
        /// Takes the hex of exactly two bytes, such as "6A82". Null, empty, unparsable or
        /// wrong-length input returns false rather than throwing.
        /// </summary>
        public bool isExpectedResponse(string expectedResp)
        {
            if (string.IsNullOrEmpty(expectedResp)) return false;
            try
            {
                byte[] expectedRespBytes = Util.HexStr2BinData(expectedResp);
                if (expectedRespBytes == null || expectedRespBytes.Length != 2) return false;
                return isExpectedResponse(expectedRespBytes[0], expectedRespBytes[1]);
            }
            catch (Exception) { }
            return false;
        }
        public bool isExpectedResponse(byte b1, byte b2)
        {
            if (responseCode == null) return false;
            if (responseCode.Length != 2) return false;
            if (responseCode[0] != b1 || responseCode[1] != b2) return false;

            return true;
        }

        /// <summary>
        /// The hex of data must begin with a fixed prefix and end with the expected 16-hex-digit
        /// (8-byte) value. Null data, or an expected value of any other length, returns false.
        /// </summary>
        public bool checkSmSig(string expectedSmSig)
        {
            if (data == null) return false;
            string data_as_HexString = Util.bytesToHexString(data, false);
            if (!data_as_HexString.StartsWith("990290008E08")) return false;

            //Validate expectedSmSig
            if (expectedSmSig == null || expectedSmSig.Length != 16) return false; //must be 16 hex chars

            if (!data_as_HexString.EndsWith(expectedSmSig)) return false;

            return true;
        }

        public void log()
        {
            try
            {
                string dataStr = "NULL";
                if (data != null) dataStr = "0x" + BitConverter.ToString(data).Replace("-", string.Empty);
                string responseCodeStr = "NULL";
                if (responseCode != null) responseCodeStr = "0x" + BitConverter.ToString(responseCode).Replace("-", string.Empty);
            }
            catch (Exception) { }
        }
    }
    public class Card
    {
        public enum CARD_TYPE
        {
            unknown = -1,
            Starcos = 0,
            Cardos = 1,
            ACOS = 2,
            JKU = 3,
            ECard = 4,
            Mobile = 5,
            Cardos53 = 6,
            ACOSID = 7
        }
        public enum CARD_APPL
        {
            SIG = 0,
            ENC = 1,
            INFOBOX = 2
        }
        public int slot { get; set; }
        public string slotDescription { get; set; }
        public string CinCsn { get; set; }
        public string Cardholder { get; set; }
        public string CardtypeStr { get; set; }
        public X509Certificate sigCert;
        public X509Certificate encCert;
        public bool unlockEncPin { get; set; }
        public bool hasInfobox { get; set; }
        public bool certUpdate { get; set; }
        protected UserSCardPCSCRaw pcsc;
        public CARD_TYPE cardType
        {
            get { return _cardType;}
        }
        protected CARD_TYPE _cardType = CARD_TYPE.unknown;

        /// <summary>
        /// Each instance builds its own raw PC/SC wrapper from the slot description, so two Card
        /// objects for one slot do not share a channel object.
        /// </summary>
        public Card(int slot,
            string slotDescription, 
            string CinCsn, 
            string Cardholder, 
            string Cardtype, 
            X509Certificate sigCert, 
            X509Certificate encCert,
            bool unlockEncPin,
            bool hasInfobox,
            bool certUpdate)
        {

            this.pcsc = new UserSCardPCSCRaw(slotDescription, "UserSCardPCSCRaw");

            this.slot = slot;
            this.slotDescription = slotDescription;
            this.CinCsn = CinCsn;
            this.Cardholder = Cardholder;
            this.CardtypeStr = Cardtype;
            this.sigCert = sigCert;
            this.encCert = encCert;
            this.unlockEncPin = unlockEncPin;
            this.hasInfobox = hasInfobox;
            this.certUpdate = certUpdate;

            // isTestCard is virtual and called from the constructor, so a derived override runs
            // before the derived constructor body and can only use the state set above. The base
            // version returns false and leaves the label unchanged.
            if (isTestCard()) CardtypeStr += " (TEST)";
        }

        /// <summary>
        /// Sends the reset through this card's pcsc channel and throws away the returned ATR.
        /// </summary>
        public void doATR()
        {
            //send ATR command
            pcsc.runATR(out _); 
        }

        public virtual bool isTestCard() { return false; }
    }

    /// <summary>
    /// displayText simply mirrors cinCsn. A new instance starts with no slot and empty strings, so
    /// it shows empty text rather than null.
    /// </summary>
    public class CardSelectInfo
    {
        public ISlot? slot { get; set; }
        public string cinCsn { get; set; }
        public string commonName { get; set; }
        public string displayText { get { return cinCsn; } }
        public CardSelectInfo()
        {
            this.slot = null;
            this.cinCsn = this.commonName = "";
        }
    }

    /// <summary>
    /// Token listing record. Unlike Card, it holds certificates as System.Security.Cryptography
    /// types, and tokenType stays UNKNOWN until set.
    /// </summary>
    public class SlotDataEx
    {
        public enum TokenType
        {
            ACOS03 = 0,
            ACOS04 = 1,
            ACOS05 = 2,
            ECARDG02 = 3,
            ECARDG03A = 4,
            ECARDG03B = 5,
            ECARDG04 = 6,
            CARDOS53 = 7,
            ACOSID = 8,
            UNKNOWN = 99
        }
        public string label;
        public string serialnumber;
        public string model;
        public int slotid;
        public string slotDescription;
        public TokenType tokenType = TokenType.UNKNOWN;
        public System.Security.Cryptography.X509Certificates.X509Certificate sigCert;
        public System.Security.Cryptography.X509Certificates.X509Certificate encCert;
        public bool unlockEncPin;
        public bool hasInfobox;
        public bool certUpdate;
    }
}
