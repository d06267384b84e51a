/*
 * Runs one side of a smart-card secure-messaging session using BouncyCastle AES, AES-CMAC and
 * SHA-256. The full constructor picks a master-key pair by MK and derives static keys kEnc and
 * kMac from the card serial number. getSmAuthData builds the outgoing authentication cryptogram,
 * and getSmKeys checks the card's reply and derives session keys ksEnc and ksMac plus the 16-byte
 * counter ssc; setSmKeys installs session keys directly instead. getSmApdu and
 * getApduFromSmResponse then wrap commands and check responses. Both read the shared ssc for the
 * IV and MAC input but never advance it, so the caller moves it on with incrementSSC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Math;
using SolviDor.Logging;

namespace ASignClientAvalonia.Classes
{
    /// <summary>
    /// Holds the state of a single session: the exchanged random and serial numbers, the static
    /// keys for the authentication exchange, the session keys, and the counter that ties each
    /// wrapped message to its position in the session.
    /// </summary>
    public class SecureMessaging
    {
        // For initializing New eID cards, not Necessary for SKIDs
        public static byte[] MK_KEY_ADMIN_MF_ENC  = Util.HexStr2BinData("AC01AC01AC01AC01AC01AC01AC01AC01AC01AC01AC01AC01AC01AC01AC01AC01");
        public static byte[] MK_KEY_ADMIN_MF_MAC  = Util.HexStr2BinData("AC02AC02AC02AC02AC02AC02AC02AC02AC02AC02AC02AC02AC02AC02AC02AC02");
        public static byte[] MK_KEY_ADMIN_ENC     = Util.HexStr2BinData("AC03AC03AC03AC03AC03AC03AC03AC03AC03AC03AC03AC03AC03AC03AC03AC03");
        public static byte[] MK_KEY_ADMIN_MAC     = Util.HexStr2BinData("AC04AC04AC04AC04AC04AC04AC04AC04AC04AC04AC04AC04AC04AC04AC04AC04");
        public static byte[] MK_KEY_CGA_ENC       = Util.HexStr2BinData("AC05AC05AC05AC05AC05AC05AC05AC05AC05AC05AC05AC05AC05AC05AC05AC05");
        public static byte[] MK_KEY_CGA_MAC       = Util.HexStr2BinData("AC06AC06AC06AC06AC06AC06AC06AC06AC06AC06AC06AC06AC06AC06AC06AC06");
        public static byte[] MK_KEY_ADMIN_GS_ENC  = Util.HexStr2BinData("AC07AC07AC07AC07AC07AC07AC07AC07AC07AC07AC07AC07AC07AC07AC07AC07");
        public static byte[] MK_KEY_ADMIN_GS_MAC  = Util.HexStr2BinData("AC08AC08AC08AC08AC08AC08AC08AC08AC08AC08AC08AC08AC08AC08AC08AC08");
        public static byte[] MK_KEY_ADMIN_InfB_ENC = Util.HexStr2BinData("AC09AC09AC09AC09AC09AC09AC09AC09AC09AC09AC09AC09AC09AC09AC09AC09");
        public static byte[] MK_KEY_ADMIN_InfB_MAC = Util.HexStr2BinData("AC0AAC0AAC0AAC0AAC0AAC0AAC0AAC0AAC0AAC0AAC0AAC0AAC0AAC0AAC0AAC0A");
        public static byte[] MK_KEY_ADMIN_MPP_ENC  = Util.HexStr2BinData("AC0BAC0BAC0BAC0BAC0BAC0BAC0BAC0BAC0BAC0BAC0BAC0BAC0BAC0BAC0BAC0B");
        public static byte[] MK_KEY_ADMIN_MPP_MAC  = Util.HexStr2BinData("AC0CAC0CAC0CAC0CAC0CAC0CAC0CAC0CAC0CAC0CAC0CAC0CAC0CAC0CAC0CAC0C");
        public static byte[] MK_KEY_ADMIN_MW_ENC  = Util.HexStr2BinData("AC0DAC0DAC0DAC0DAC0DAC0DAC0DAC0DAC0DAC0DAC0DAC0DAC0DAC0DAC0DAC0D");
        public static byte[] MK_KEY_ADMIN_MW_MAC  = Util.HexStr2BinData("AC0EAC0EAC0EAC0EAC0EAC0EAC0EAC0EAC0EAC0EAC0EAC0EAC0EAC0EAC0EAC0E");
        public static byte[] MK_KEY_ADMIN_EID_ENC = Util.HexStr2BinData("AC0FAC0FAC0FAC0FAC0FAC0FAC0FAC0FAC0FAC0FAC0FAC0FAC0FAC0FAC0FAC0F");
        public static byte[] MK_KEY_ADMIN_EID_MAC = Util.HexStr2BinData("AC00AC00AC00AC00AC00AC00AC00AC00AC00AC00AC00AC00AC00AC00AC00AC00");

        // For SM Establishment for general operations on SKIDs. Necessary constants
        public static byte[] MK_CAN = Util.HexStr2BinData("ACAC0101ACAC0101ACAC0101ACAC0101ACAC0101ACAC0101ACAC0101ACAC0101");
        /// <summary>
        /// Byte lengths used to check and split the authentication data: 32-byte AES-256 keys,
        /// 16-byte blocks, random numbers and CMAC values, and 8-byte serial numbers.
        /// </summary>
        private static int AES_KEY_LEN   = 32;
        private static int AES_BLOCK_SIZE = 16;
        private static int RND_LEN       = 16;
        private static int SN_LEN        = 8;
        private static int MAC_LEN       = 16;
        /// <summary>
        /// rndIfd and snIfd are the values this side puts into its cryptogram; getSmKeys requires
        /// the card's reply to echo them exactly.
        /// </summary>
        private byte[] rndIfd;
        private byte[] snIfd;

        //These values are from the received KICC
        private byte[] rndIcc;
        private byte[] snIcc;

        // KEys
        private byte[] kIfd;
        /// <summary>
        /// Static keys derived in getKeys from the chosen master-key pair and snIcc. They protect
        /// only the authentication cryptograms, never the wrapped APDUs.
        /// </summary>
        private byte[] kEnc;
        private byte[] kMac;
        private byte[] kIcc;

        // SM Keys
        private byte[] ssc;
        /// <summary>
        /// Session keys set by getSmKeys or setSmKeys. Together with ssc they are used by every
        /// wrap, unwrap and IV computation.
        /// </summary>
        private byte[] ksEnc;
        private byte[] ksMac;

        /// <summary>
        /// NoPadding needs input in whole 16-byte blocks, which every key-derivation and
        /// authentication input here has. The padded transformation is used only for APDU payloads,
        /// whose length varies.
        /// </summary>
        private string cipherStrNoPadding   = "AES/CBC/NoPadding";
        private string cipherStrZeroPadding = "AES/CBC/ISO9797_1PADDING";
        private string macStr               = "AESCMAC";

        private byte[] iv = new byte[AES_BLOCK_SIZE]; // Initialization vector

        /// <summary>
        /// Leaves kEnc and kMac null. Only the setSmKeys path works from here; getSmAuthData would
        /// throw "Bad kEnc".
        /// </summary>
        public SecureMessaging() { }

        /// <summary>
        /// Derives kEnc and kMac at once, so MK.NONE or an unlisted MK value throws here. snIcc
        /// must be non-null at this point, but its length is checked only later, in getEncData.
        /// </summary>
        public SecureMessaging(MK key, byte[] rndIfd, byte[] snIfd, byte[] rndIcc, byte[] snIcc, byte[] kIfd)
        {
            this.rndIfd = rndIfd;
            this.snIfd  = snIfd;

            this.snIcc  = snIcc;
            this.rndIcc = rndIcc;
            this.snIcc  = snIcc;

            this.kIfd   = kIfd;

            getKeys(key, snIcc, out this.kEnc, out this.kMac);
        }

        /// <summary>
        /// Builds a 32-byte diversification input from the card serial number and encrypts it under
        /// both halves of the selected master-key pair. kEnc and kMac are therefore specific to one
        /// card.
        /// </summary>
        private void getKeys(MK key, byte[] snIcc, out byte[] kEnc, out byte[] kMac)
        {
            byte[] MK_ENC = null;
            byte[] MK_MAC = null;
            kEnc          = null;
            kMac          = null;

            switch (key)
            {
                case MK.ADMIN:     { MK_ENC = MK_KEY_ADMIN_ENC;     MK_MAC = MK_KEY_ADMIN_MAC; } break;
                case MK.ADMIN_EID: { MK_ENC = MK_KEY_ADMIN_EID_ENC; MK_MAC = MK_KEY_ADMIN_EID_MAC; } break;
                case MK.ADMIN_GS:  { MK_ENC = MK_KEY_ADMIN_GS_ENC;  MK_MAC = MK_KEY_ADMIN_GS_MAC; } break;
                case MK.ADMIN_InfB:{ MK_ENC = MK_KEY_ADMIN_InfB_ENC;MK_MAC = MK_KEY_ADMIN_InfB_MAC; } break;
                case MK.ADMIN_MF:  { MK_ENC = MK_KEY_ADMIN_MF_ENC;  MK_MAC = MK_KEY_ADMIN_MF_MAC; } break;
                case MK.ADMIN_MPP: { MK_ENC = MK_KEY_ADMIN_MPP_ENC; MK_MAC = MK_KEY_ADMIN_MPP_MAC; } break;
                case MK.ADMIN_MW:  { MK_ENC = MK_KEY_ADMIN_MW_ENC;  MK_MAC = MK_KEY_ADMIN_MW_MAC; } break;
                case MK.CGA:       { MK_ENC = MK_KEY_CGA_ENC;       MK_MAC = MK_KEY_CGA_MAC; } break;
                default:
                    throw new Exception("Unknown key type");
            }

            // Each serial byte is inverted bit by bit; for example, 0x12 becomes 0xED.
            List<byte> sn_negated = new List<byte>();
            foreach (byte b in snIcc)
            {
                sn_negated.Add((byte)(b ^ 0xFF));
            }

            // An 8-byte serial gives 8+8+8+8 = 32 bytes, which is two AES blocks as NoPadding
            // requires. The resulting 32-byte ciphertexts serve as AES-256 keys.
            byte[] data = snIcc.Concat(sn_negated).Concat(snIcc).Concat(sn_negated).ToArray();

            // No IV is passed, so the CBC cipher runs with its default IV.
            kEnc        = encrypt(data, MK_ENC);
            kMac        = encrypt(data, MK_MAC);
        }

        /// <summary>
        /// Encrypts and then MACs. The plaintext is
        /// rndIfd(16)||snIfd(8)||rndIcc(16)||snIcc(8)||kIfd(32), which is 80 bytes. Adding the full
        /// 16-byte CMAC over the ciphertext gives a 96-byte cryptogram.
        /// </summary>
        public byte[] getSmAuthData()
        {
            // Concat the snIfd and rndIfd and encrypt with MK
            byte[] encData = getEncData(kEnc, rndIfd, snIfd, rndIcc, snIcc, kIfd);

            // Get the MAC of data using MK_MAC
            byte[] MAC = getMAC(encData, kMac);

            // Combine to get the cryptogram
            return encData.Concat(MAC).ToArray();
        }

        /// <summary>
        /// Decrypts with the IV derived from the current ssc and logs the plaintext. The result
        /// depends on ssc being at the same value as when the data was encrypted.
        /// </summary>
        public void testDecrypt(byte[] encData)
        {
            byte[] decData = decryptWithIV(encData, this.ksEnc);
            MetaLogging.Instance().LogDevelop("decrypted   (IV):   " + Util.bytesToHexString(decData, false));
        }

        /// <summary>
        /// Needs the full constructor so that kEnc, kMac, the random numbers and serials are set,
        /// and kIfd must be 32 bytes long for the XOR loop. The last 16 bytes of the cryptogram are
        /// its CMAC, and the rest is ciphertext under kEnc.
        /// </summary>
        public void getSmKeys(byte[] cryptogram)
        {
            byte[] kIcc = null;

            byte[] encData;
            byte[] MAC;
            // Split the cryptogram into encrypted data and MAC
            Util.Split(cryptogram, cryptogram.Length - MAC_LEN, out encData, out MAC);

            // Verify the MAC from SKID
            byte[] decData = decrypt(encData, this.kEnc);

            // Derive the MAC
            byte[] calculatedMAC = getMAC(encData, this.kMac);

            // Check if the MAC from the response is same as what we have expected
            if (!MAC.SequenceEqual(calculatedMAC))
            {
                throw new Exception("Invalid MAC in response");
            }

            // Split the data in to rndICC, snIcc, rndIfd, snIfd, kIcc
            byte[] lRndIcc;
            // The card's plaintext reverses the order of the two parties' values: rndIcc(16),
            // snIcc(8), rndIfd(16), snIfd(8), and whatever remains is kIcc. An 80-byte plaintext
            // therefore leaves exactly 32 bytes for kIcc.
            Util.Split(decData, RND_LEN, out lRndIcc, out decData);

            byte[] lSnIcc;
            Util.Split(decData, SN_LEN, out lSnIcc, out decData);

            byte[] lRndIfd;
            Util.Split(decData, RND_LEN, out lRndIfd, out decData);

            byte[] lSnIfd;
            Util.Split(decData, SN_LEN, out lSnIfd, out kIcc);

            // Check if all input and output sn and rnd are valid
            if (!rndIcc.SequenceEqual(lRndIcc))
            {
                throw new Exception("Invalid rndIcc in response");
            }

            if (!snIcc.SequenceEqual(lSnIcc))
            {
                throw new Exception("Invalid snIcc in response");
            }

            if (!rndIfd.SequenceEqual(lRndIfd))
            {
                throw new Exception("Invalid rndIfd in response");
            }

            if (!snIfd.SequenceEqual(lSnIfd))
            {
                throw new Exception("Invalid snIfd in response");
            }

            // Requiring exactly 32 bytes keeps the XOR loop below within both arrays.
            if(kIcc==null || kIcc.Length!=AES_KEY_LEN)
            {
                throw new Exception("Bad kIcc");
            }

            MetaLogging.Instance().LogDevelop("    rndIcc: " + Util.bytesToHexString(this.rndIcc, false));
            MetaLogging.Instance().LogDevelop("    snIcc:  " + Util.bytesToHexString(this.snIcc, false));
            MetaLogging.Instance().LogDevelop("    rndIfd: " + Util.bytesToHexString(this.rndIfd, false));
            MetaLogging.Instance().LogDevelop("    snIfd:  " + Util.bytesToHexString(this.snIfd, false));

            List<byte> sbXor   = new List<byte>();

            // Get the SecureMessaging keys
            for (int i = 0; i < AES_KEY_LEN; ++i)
            {
                // kSeed combines both sides' 32-byte key contributions byte by byte.
                sbXor.Add((byte)(kIfd[i] ^ kIcc[i]));
            }

            byte[] kSeed = sbXor.ToArray();
            // Different counters make ksEnc and ksMac distinct: each is SHA-256(kSeed||counter),
            // 32 bytes long.
            byte[] ctr = Util.HexStr2BinData("00000001");
            this.ksEnc  = kdf(kSeed, ctr);

            ctr = Util.HexStr2BinData("00000002");
            this.ksMac  = kdf(kSeed, ctr);

            // ssc = last 8 bytes of rndIcc || last 8 bytes of rndIfd
            this.ssc = new byte[AES_BLOCK_SIZE];

            // ssc is bytes 8 to 15 of rndIcc followed by bytes 8 to 15 of rndIfd, which fills one
            // 16-byte block. It is then incremented once before the first wrapped command.
            var rnd_icc_tail = rndIcc.Skip(8).Take(8);
            var rnd_ifd_tail = rndIfd.Skip(8).Take(8);
            this.ssc = rnd_icc_tail.Concat(rnd_ifd_tail).ToArray();
            MetaLogging.Instance().LogDevelop("  ssc init: " + Util.bytesToHexString(this.ssc, false));
            // 2.3. Increment everytime when you receive/transmit an APDU command
            incrementSSC();
        }

        /// <summary>
        /// Skips the authentication exchange entirely. ssc starts at sixteen zero bytes and becomes
        /// 00…01 after the increment, so the first IV and MAC use the value 1.
        /// </summary>
        public void setSmKeys(byte[] ksEnc, byte[] ksMac)
        {
            this.ksEnc = ksEnc;
            this.ksMac = ksMac;
            ssc        = new byte[AES_BLOCK_SIZE];
            // 2.3. Increment everytime when you receive/transmit an APDU command
            incrementSSC();
        }

        /// <summary>
        /// Treats ssc as an unsigned big-endian 128-bit number and adds one, then forces the result
        /// back to exactly 16 bytes. The maximum value FF…FF becomes 2^128, whose 17-byte form 01
        /// 00…00 is trimmed to sixteen zeros, so the counter wraps to zero.
        /// </summary>
        public void incrementSSC()
        {
            BigInteger sscValue       = new BigInteger(1, this.ssc);
            this.ssc                  = sscValue.Add(BigInteger.One).ToByteArray();

            // Pad with 0 if length of SSC is shorter than the AES_BLOCK_SIZE
            if (this.ssc.Length < AES_BLOCK_SIZE)
            {
                // pad with 000s upfront
                byte[] newSSC          = new byte[AES_BLOCK_SIZE];
                // For example, 00…01 plus one gives the single byte 02; it is copied to index 15
                // after fifteen leading zeros.
                int startPos           = newSSC.Length - this.ssc.Length;
                Array.Copy(this.ssc, 0, newSSC, startPos, this.ssc.Length );
                this.ssc               = newSSC;
            }
            else if (this.ssc.Length > AES_BLOCK_SIZE)
            {
                // BouncyCastle makes the BigNum have a 0 at its beginning
                // Ignore the 0
                this.ssc               = this.ssc.Skip(this.ssc.Length - AES_BLOCK_SIZE).ToArray();
            }
            MetaLogging.Instance().LogDevelop("    ssc incremented to:   " + Util.bytesToHexString(ssc, false));

        }

        /// <summary>
        /// Wraps a plain command. The header goes out unencrypted but is covered by the MAC, the
        /// payload is encrypted under ksEnc with an ssc-derived IV, and the body becomes DO'87' (if
        /// there is data), DO'97' (if there is le) and DO'8E', in that order.
        /// </summary>
        public ApduCmd getSmApdu(ApduCmd apdu)
        {
            ApduCmd   smApdu   = new ApduCmd();
            // Adding 0x0C marks the class byte as secure messaging, for example 0x00 becomes 0x0C
            // and 0x80 becomes 0x8C. The byte cast keeps only the low eight bits.
            int      new_cla  = apdu.cla + 12;
            smApdu.cla        = (byte)new_cla;
            smApdu.ins        = apdu.ins;
            smApdu.p1         = apdu.p1;
            smApdu.p2         = apdu.p2;
            smApdu.le         = apdu.le;

            // When apdu.data is null, encData is null too, and the command carries no DO'87'.
            byte[] encData    = encryptWithIv(apdu.data, this.ksEnc);
            // The MAC is computed over the new class byte, so the MAC input and the transmitted
            // header agree.
            byte[] dataToMAC  = getDataToMac(new byte[] { smApdu.cla, smApdu.ins, smApdu.p1, smApdu.p2 }, encData, smApdu.le);

            byte[] checkSum   = getMAC8(dataToMAC, this.ksMac);

            byte[] data       = null;
            if (encData != null)
            {
                // The 0x01 before the ciphertext marks padded content. getApduFromSmResponse
                // expects the same byte in responses.
                byte[] len    = ApduCmd.arrayWithLen(new byte[] { 0x01 }.Concat(encData).ToArray(), false);
                data          = new byte[] { 0x87 }.Concat(len).ToArray();
            }
            if (apdu.le != null)
            {
                if (data != null)
                {
                    // DO'97' carries le with a single length byte. This limits it to le arrays
                    // shorter than 256 bytes.
                    data = data.Concat(new byte[] { 0x97, (byte)apdu.le.Length }).Concat(apdu.le).ToArray();
                }
                else
                {
                    data = new byte[] { 0x97, (byte)apdu.le.Length }.Concat(apdu.le).ToArray();
                }
            }
            if (data != null)
            {
                // DO'8E' always comes last, holding the first 8 bytes of the CMAC.
                data = data.Concat(new byte[]{0x8E, 0x08}).Concat(checkSum).ToArray();
            }
            else
            {
                data = new byte[] { 0x8E, 0x08 }.Concat(checkSum).ToArray();
            }

            smApdu.setData(data);
            if ((apdu.data==null) && (apdu.le!=null))
            {
                smApdu.lc     = apdu.le.Concat(smApdu.lc).ToArray();
            }
            return smApdu;
        }

        /// <summary>
        /// Expects the body as optional DO'87', then further bytes that end in the two-byte status
        /// word, then DO'8E' with an 8-byte MAC. It decrypts any payload and checks the MAC over
        /// everything before DO'8E'. Throws on a MAC mismatch, a missing 0x01 indicator or a
        /// long-form length.
        /// </summary>
        public ApduResp getApduFromSmResponse(ApduResp smResp)
        {
            ApduResp resp = new ApduResp();

            // Split CC and SW
            byte[] cryptogram;
            byte[] CC;
            // minus 2 bytes off CC and SW + 8 bytes from DO'8E'
            Util.Split(smResp.data, smResp.data.Length - 10, out cryptogram, out CC);
            CC = CC.Skip(2).ToArray();

            // if there is still data in the cryptogram, parse the data from DO'87'
            if (smResp.data[0] == 0x87)
            {
                int encDataLen  = 0;
                int dataOffset  = 3;
                // Only a short length byte below 0x80 is handled. For example, 87 11 01 followed
                // by 16 ciphertext bytes gives encDataLen 0x11 - 1 = 16, read from offset 3.
                if (smResp.data[1]<0x80)
                {
                    encDataLen  = smResp.data[1] - 1;
                    if (smResp.data[2]!=0x01)
                    {
                        throw new Exception("Unexpected format in SM APDU Response (missing 0x01)");
                    }
                }
                else
                {
                    throw new Exception("TODO: handle multiple length bytes");
                }
                byte[] encData = smResp.data.Skip(dataOffset).Take(encDataLen).ToArray();
                // decrypt data
                resp.data      = decryptWithIV(encData, ksEnc);
            }
            // The status word is taken from the two bytes just before DO'8E'.
            resp.responseCode  = cryptogram.Skip(cryptogram.Length - 2).ToArray();

            // verify CC
            byte[] dataToMac   = ssc.Concat(cryptogram).Concat(new byte[] { 0x80 }).ToArray();
            int    dataToMacLen= dataToMac.Length;

            // For example, ssc(16) plus a 4-byte cryptogram such as 99 02 90 00 plus 0x80 is 21
            // bytes; 11 zero bytes bring it to 32.
            int    paddedLength= AES_BLOCK_SIZE - (dataToMacLen % AES_BLOCK_SIZE);
            if (paddedLength>0)
            {
                byte[] paddingDigits  = new byte[paddedLength];
                dataToMac             = dataToMac.Concat(paddingDigits).ToArray();
            }
            byte[] calculatedMAC      = getMAC8(dataToMac, ksMac);

            // Compares against the truncated 8-byte MAC, the same length getSmApdu sends.
            if (!CC.SequenceEqual(calculatedMAC))
            {
                MetaLogging.Instance().LogDevelop("data to MAC: " + Util.bytesToHexString(dataToMac, false));
                MetaLogging.Instance().LogDevelop("calculated MAC: " + Util.bytesToHexString(calculatedMAC, false));
                MetaLogging.Instance().LogDevelop("expected MAC: " + Util.bytesToHexString(CC.ToArray(), false));
                throw new Exception("MACs do not agree in response");
            }

            return resp;
        }

        // Data to MAC : SSC || cmd || metaData(SM_status|lc|data|le || padding)
        private byte[] getDataToMac(byte[] cmd, byte[] data, byte[] le = null)
        {
            // Command with padding
            byte[] CmdWithPadding = ssc.Concat(cmd).ToArray();

            // getSMStatus
            if ( (data != null) || (le != null))
            {
                // ssc(16) plus the 4 header bytes is 20 bytes. 0x80 and 11 zeros pad this to 32,
                // so the header block ends on a block boundary before the data objects start.
                byte[] SM_Header              = Util.HexStr2BinData("800000000000000000000000");
                // Add byte0x80 padding
                CmdWithPadding                = CmdWithPadding.Concat(SM_Header).ToArray();
                if (data != null)
                {
                    byte[] lenCmdData         = ApduCmd.arrayWithLen((new byte[] { 0x01 }).Concat(data).ToArray(), false);
                    CmdWithPadding            = CmdWithPadding.Concat(new byte[] { 0x87 }).Concat(lenCmdData).ToArray();// tag; DO
                }
                if (le != null)
                {
                    CmdWithPadding            = CmdWithPadding.Concat(new byte[] { 0x97 }).Concat(ApduCmd.arrayWithLen(le, false)).ToArray();// tag; DO
                }
            }

            // Add byte0x80 padding
            CmdWithPadding                    = CmdWithPadding.Concat(new byte[] { 0x80 }).ToArray();

            // Without data or le, ssc(16)+header(4)+0x80 is 21 bytes and 11 zeros follow, giving
            // 32. In every case the result is a whole number of 16-byte blocks for the CMAC.
            int dataToMacLen                  = CmdWithPadding.Length;

            int remaingLen = AES_BLOCK_SIZE - (dataToMacLen % AES_BLOCK_SIZE);

            if (remaingLen > 0)
            {
                byte[] paddingDigits      = new byte[remaingLen];
                CmdWithPadding            = CmdWithPadding.Concat(paddingDigits).ToArray();
            }
            return CmdWithPadding;
        }

        // Encrypt rndIfd | snIfd | rndIcc | snIcc | Kifd
        private byte[] getEncData(byte[] kEnc, byte[] rndIfd, byte[] snIfd, byte[] rndIcc, byte[] snIcc, byte[] kIfd)
        {
            // Assert check for all  lengths and null of all parameters
            if (kEnc == null || kEnc.Length != AES_KEY_LEN)
            {
                throw new Exception("Bad kEnc");
            }

            if (rndIfd == null || rndIfd.Length != RND_LEN)
            {
                throw new Exception("Bad rndIfd");
            }

            if (snIfd == null || snIfd.Length != SN_LEN)
            {
                throw new Exception("Bad snIfd");
            }

            if (rndIcc == null || rndIcc.Length != RND_LEN)
            {
                throw new Exception("Bad rndIcc");
            }

            if (snIcc == null || snIcc.Length != SN_LEN)
            {
                throw new Exception("Bad snIcc");
            }

            if (kIfd == null || kIfd.Length != AES_KEY_LEN)
            {
                throw new Exception("Bad kIfd");
            }

            // 16+8+16+8+32 = 80 bytes, which is five whole blocks, so the unpadded CBC
            // transformation accepts it.
            byte[] data = rndIfd.Concat(snIfd).Concat(rndIcc).Concat(snIcc).Concat(kIfd).ToArray();

          // Encrypt using ENC key for now
           return encrypt(data, kEnc);
        }

        // DO8E = MAC(K1, Data to MAC)[ 8 first bytes }
        // DO87 = IV || E(K2, Data)

        // Get symp=metric cipher for encryption and decryption
        private IBufferedCipher getEncCipher(byte[] keyBytes, byte[] iv = null, bool zeroPadding = false)
        {
            // The zeroPadding flag chooses the padded or unpadded CBC transformation. Without an
            // IV, the cipher is initialised with the key alone.
            var keyParam = ParameterUtilities.CreateKeyParameter("AES", keyBytes);
            IBufferedCipher cipher = null;
            // Decide which padding to pass
            if (zeroPadding)
            {
                cipher = CipherUtilities.GetCipher(cipherStrZeroPadding);
            }
            else
            {
                cipher = CipherUtilities.GetCipher(cipherStrNoPadding);
            }

            if (iv != null)
            {
                cipher.Init(true, new ParametersWithIV(keyParam, iv));
            }
            else
            {
                cipher.Init(true, keyParam);
            }

            return cipher;
        }

        /// <summary>
        /// Mirrors getEncCipher but initialises for decryption. Callers must pass the same key, IV
        /// and padding choice that were used for encryption.
        /// </summary>
        private IBufferedCipher getDecCipher(byte[] keyBytes, byte[] iv = null, bool zeroPadding = false)
        {
            var keyParam = ParameterUtilities.CreateKeyParameter("AES", keyBytes);
            IBufferedCipher cipher = null;
            // Decide which padding to pass
            if (zeroPadding)
            {
                cipher = CipherUtilities.GetCipher(cipherStrZeroPadding);
            }
            else
            {
                cipher = CipherUtilities.GetCipher(cipherStrNoPadding);
            }

            if (iv != null)
            {
                cipher.Init(false, new ParametersWithIV(keyParam, iv));
            }
            else
            {
                cipher.Init(false, keyParam);
            }

            return cipher;
        }

        /// <summary>
        /// Returns an AES-CMAC engine keyed with keyBytes. Its output is one AES block, 16 bytes,
        /// which matches MAC_LEN.
        /// </summary>
        public IMac getMacCipher(byte[] keyBytes)
        {
            var keyParam = new KeyParameter(keyBytes);
            IMac iCipher = MacUtilities.GetMac(macStr);
            iCipher.Init(keyParam);
            return iCipher;
        }

        /// <summary>
        /// Plain SHA-256 of data, returning 32 bytes.
        /// </summary>
        private byte[] sha256(byte[] data)
        {
            var digest = new Org.BouncyCastle.Crypto.Digests.Sha256Digest();
            digest.BlockUpdate(data, 0, data.Length);
            byte[] result = new byte[digest.GetDigestSize()];
            digest.DoFinal(result, 0);
            return result;
        }

        /// <summary>
        /// Hashes data followed by a 4-byte counter with SHA-256. The 32-byte result fits
        /// AES_KEY_LEN directly.
        /// </summary>
        private byte[] kdf(byte[] data, byte[] ctr)
        {
            if (ctr == null || ctr.Length != 4)
            {
                throw new Exception("Counter invalid");
            }
            var digest = new Org.BouncyCastle.Crypto.Digests.Sha256Digest();
            digest.BlockUpdate(data, 0, data.Length);
            digest.BlockUpdate(ctr, 0, ctr.Length);
            byte[] result = new byte[digest.GetDigestSize()];
            digest.DoFinal(result, 0);
            return result;
        }

        /// <summary>
        /// The IV is the current ssc encrypted in ECB mode under the given key, so each counter
        /// value yields a fresh IV. ssc must be exactly one 16-byte block for the unpadded ECB
        /// call.
        /// </summary>
        public byte[] getIV(byte[] enckey)
        {
            var keyParam = ParameterUtilities.CreateKeyParameter("AES", enckey);
            IBufferedCipher cipher = CipherUtilities.GetCipher("AES/ECB/NoPadding");
            cipher.Init(true, keyParam);
            byte[] data = cipher.DoFinal(ssc);
            return data;
        }

        /// <summary>
        /// Unpadded CBC encryption without an IV. It returns null when data or key is null, and
        /// input must be a whole number of blocks.
        /// </summary>
        private byte[] encrypt(byte[] data, byte[] encKey)
        {
            byte[] cipherText      = null;
            if ((data!=null) && (encKey!=null))
            {
                IBufferedCipher iEnc = getEncCipher(encKey);
                cipherText           = iEnc.DoFinal(data);
            }
            return cipherText;
        }

        /// <summary>
        /// Padded CBC encryption with an IV derived from ssc. It returns null for null data, which
        /// is how getSmApdu detects a command without payload.
        /// </summary>
        private byte[] encryptWithIv(byte[] data, byte[] encKey)
        {
            byte[] cipherText   = null;
            if ((data != null) && (encKey != null))
            {
                byte[] iv       = getIV(encKey);
                IBufferedCipher iEnc = getEncCipher(encKey, iv, true);
                cipherText = iEnc.DoFinal(data);
            }
            return cipherText;
        }

        /// <summary>
        /// Counterpart of encryptWithIv. It only succeeds when ssc holds the same value that the
        /// sender used.
        /// </summary>
        public byte[] decryptWithIV(byte[] data, byte[] encKey)
        {
            byte[] plainText    = null;
            if ((data != null) && (encKey != null))
            {
                byte[] iv       = getIV(encKey);
                IBufferedCipher iEnc = getDecCipher(encKey, iv, true);
                plainText = iEnc.DoFinal(data);
            }
            return plainText;
        }

        /// <summary>
        /// Unpadded CBC decryption without an IV. It returns null when data or key is null.
        /// </summary>
        public byte[] decrypt(byte[] data, byte[] encKey)
        {
            byte[] plainText = null;
            if ((data != null) && (encKey != null))
            {
                IBufferedCipher iEnc = getDecCipher(encKey);
                plainText = iEnc.DoFinal(data);
            }
            return plainText;
        }

        /// <summary>
        /// Builds a 16-byte block of eight zero bytes followed by ssc as 8 bytes. On a
        /// little-endian platform, reversing the BitConverter output makes those 8 bytes
        /// big-endian, so 5 gives fifteen zeros then 05.
        /// </summary>
        private static byte[] getSscBlock(uint ssc)
        {
            var bytes = Enumerable.Reverse(BitConverter.GetBytes((ulong)ssc));
            var block = new List<byte>();

            block.AddRange(new byte[8]);
            block.AddRange(bytes);

            return block.ToArray();
        }

        /// <summary>
        /// Full 16-byte AES-CMAC of data, or null if data or key is null.
        /// </summary>
        private byte[] getMAC(byte[] data, byte[] MACKey)
        {
            byte[] signature   = null;
            if ((data != null) && (MACKey != null))
            {
                IMac       iCipher = getMacCipher(MACKey);

                List<byte> bytes = new List<byte>();
                bytes.AddRange(data);
                iCipher.BlockUpdate(bytes.ToArray(), 0, bytes.Count);

                signature       = MacUtilities.DoFinal(iCipher);
            }
            return signature;
        }

        /// <summary>
        /// Truncates the CMAC to its first 8 bytes, the length carried in DO'8E'.
        /// </summary>
        private byte[] getMAC8(byte[] data, byte[] MACKey)
        {
            return getMAC(data, MACKey).Take(8).ToArray();
        }

        /// <summary>
        /// Selects the master-key pair in getKeys. NONE has no case there and makes it throw.
        /// </summary>
        public enum MK
        {
            NONE,
            ADMIN_MF,
            ADMIN,
            CGA,
            ADMIN_GS,
            ADMIN_InfB,
            ADMIN_MPP,
            ADMIN_MW,
            ADMIN_EID
        };
    }
}
