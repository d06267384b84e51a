/*
 * Drives a CardOS 5.3 card through numbered steps over a raw PC/SC connection, with the caller
 * supplying host-side authentication data and personalisation scripts between steps. Steps 0, 4
 * and 7 request the ATR, select files and fetch an 8-byte challenge. Steps 1, 5 and 8 answer it
 * with EXTERNAL AUTHENTICATE (INS 82), steps 2 and 9 forward a ready-made APDU, and steps 3 and 6
 * run APDU lists produced by PersoDataParser. Apart from the certificate-file selects, whose
 * status words are returned rather than checked, every step returns false at the first status
 * other than 9000. All steps share one lazily created reader connection.
 */
using ASignClientAvalonia.Classes;
using SolviDor.Logging;
using IxlaVan;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;



namespace ASignClientAvalonia.Classes
{
    public class CardOsCard : Card
    {
        /// <summary>
        /// Filled by getRndIfd with 8 fresh random bytes on each call.
        /// </summary>
        private byte[] rndIfdBytes;
        /// <summary>
        /// idIccBytes and idIcc are refreshed by CardStep0 from the file read after selecting 2F02;
        /// CardStep0 clears idIcc first, so a run that fails before that read leaves it empty.
        /// </summary>
        private byte[] idIccBytes;
        private UserSCardPCSCRaw _pcsc;
        public string idIcc;

        /// <summary>
        /// Creates the connection on first access for the reader named by slotDescription and
        /// reuses it afterwards.
        /// </summary>
        protected UserSCardPCSCRaw pcsc
        {
            get
            {
                if(_pcsc == null)
                {
                    _pcsc = new UserSCardPCSCRaw(slotDescription, "UserSCardPCSCRaw");
                }
                return _pcsc;
            }
        }

        public CardOsCard(int slot, string slotDescription, string CinCsn, string Cardholder, string Cardtype, X509Certificate sigCert, X509Certificate encCert, bool unlockEncPin, bool hasInfobox, bool certUpdate) : base(slot, slotDescription, CinCsn, Cardholder, Cardtype, sigCert, encCert, unlockEncPin, hasInfobox, certUpdate)
        {
            _cardType = CARD_TYPE.Cardos53;
        }



        /// <summary>
        /// Returns the new random bytes as hex for the host side of the authentication; each call
        /// replaces the stored value.
        /// </summary>
        public string getRndIfd()
        {             
            rndIfdBytes = Util.getRandomBytes(8);
            return Util.bytesToHexString(rndIfdBytes, false);
        }

        /// <summary>
        /// Outputs are reset to empty strings first, so on false only the values read before the
        /// failing command are set.
        /// </summary>
        public bool CardStep0(out string efVersion, out string ccSigCert, out string ccSigCaCert, out string rndIcc)
        {
            efVersion = ccSigCert = ccSigCaCert = rndIcc = idIcc = "";

            if (pcsc == null) return false;

            byte[] atr;
            // The ATR is requested before any file is selected; its value is discarded here.
            doATR(out atr);

            // Select the MF. (Command: 00A4000C023F00).

            Byte[] apduSelect3F00 = Util.HexStr2BinData("00A4000C023F00");

            ApduResp resp;
            pcsc.runAPDU(apduSelect3F00, out resp);

            if (!resp.isOK())
                return false;

            // Send READ RECORD APDU 0x00B201DC (Le 0x00) to receive the data of the EF 0xDC.
            Byte[] apduGetDataVersion = Util.HexStr2BinData("00B201DC00");
            // Le 00 in a short APDU asks for up to 256 bytes of the record.
            pcsc.runAPDU(apduGetDataVersion, out resp);

            if (!resp.isOK())
                return false;


            // The whole record is copied and returned as hex in efVersion.
            byte[] arrResponse = new byte[resp.data.Length];
            System.Array.Copy(resp.data, arrResponse, resp.data.Length);
            efVersion = Util.bytesToHexString(arrResponse, false);

            // Select the DF 0x2F02. (Command: 00A4000C022F02).
            Byte[] apduSelect2F02 = Util.HexStr2BinData("00A4000C022F02");

            pcsc.runAPDU(apduSelect2F02, out resp);
            if (!resp.isOK())
                return false;

            // read the file IdIcc
            Byte[] apduReadIdIcc = Util.HexStr2BinData("00B0000000");
            // READ BINARY from offset 0 with Le 00 returns up to 256 bytes of the selected file,
            // which become idIccBytes and idIcc.
            pcsc.runAPDU(apduReadIdIcc, out resp);
            if (!resp.isOK())
                return false;

            idIccBytes = new byte[resp.data.Length];
            System.Array.Copy(resp.data, 0, idIccBytes, 0, resp.data.Length);
            idIcc = Util.bytesToHexString(idIccBytes, false);

            // CC-Signatur Zertifikat auslesen
            Byte[] apduSelectEfDF01 = Util.HexStr2BinData("00A4000C02DF01");
            pcsc.runAPDU(apduSelectEfDF01, out resp);
            if (!resp.isOK())
                return false;

            Byte[] apduSelectEFC000 = Util.HexStr2BinData("00A4000C02C000");
            // Only the status word of this select is reported, not checked: ccSigCert is e.g. 9000
            // when the file can be selected and the card's error code otherwise, and the step
            // carries on either way.
            pcsc.runAPDU(apduSelectEFC000, out resp);
            ccSigCert = Util.bytesToHexString(resp.responseCode, false);

            Byte[] apduSelectEFC608 = Util.HexStr2BinData("00A4000C02C608");
            pcsc.runAPDU(apduSelectEFC608, out resp);
            // Likewise, the select status of the CA certificate file, not its content, becomes
            // ccSigCaCert.
            ccSigCaCert = Util.bytesToHexString(resp.responseCode, false);

            // Send GET CHALLENGE APDU 0084000008 to get nonce
            Byte[] apduGetChallenge = Util.HexStr2BinData("0084000008");
            // Le 08 asks for an 8-byte challenge, which is returned as hex in rndIcc.
            pcsc.runAPDU(apduGetChallenge, out resp);

            if (!resp.isOK())
                return false;

            byte[] challenge = new byte[resp.data.Length];
            System.Array.Copy(resp.data, challenge, resp.data.Length);
            rndIcc = Util.bytesToHexString(challenge, false);

            return true;
        }

        public bool CardStep1(string authIfd, out string authIcc)
        {
            // Same exchange as CardStep5 and CardStep8; see getAuthIcc.
            return getAuthIcc(authIfd, out authIcc);
        }

        public bool CardStep2(string macRequest, out string smPubKeySS)
        {
            smPubKeySS = "";
            if (pcsc == null) return false;

            // macRequest is a complete command APDU in hex and is sent unchanged.
            if (string.IsNullOrEmpty(macRequest)) return false; // invalid parameters

            Byte[] apdu = Util.HexStr2BinData(macRequest);
            ApduResp resp;
            pcsc.runAPDU(apdu, out resp);

            if (!resp.isOK())
                return false;

            byte[] arrResponse = new byte[resp.data.Length];
            System.Array.Copy(resp.data, arrResponse, resp.data.Length);
            // The response data of that APDU is returned as hex in smPubKeySS.
            smPubKeySS = Util.bytesToHexString(arrResponse, false);

            return true;

        }

        public bool CardStep3(string persDataCert)
        {
            // Runs one personalisation script and returns false if it is empty, unparsable, or any
            // of its APDUs fails.
            return runPersoStep(persDataCert);

        }

        /// <summary>
        /// Follows the CardStep0 pattern for the DF02 branch: the status words of the two
        /// certificate selects are reported, then a fresh challenge is read.
        /// </summary>
        public bool CardStep4(out string ccEncCert, out string ccEncCaCert, out string rndIcc)
        {
            ccEncCert = ccEncCaCert = rndIcc = "";

            if (pcsc == null) return false;

            byte[] atr;
            doATR(out atr);

            // Select the MF. (Command: 00A4000C023F00).
            Byte[] apduSelect3F00 = Util.HexStr2BinData("00A4000C023F00");
            ApduResp resp;
            pcsc.runAPDU(apduSelect3F00, out resp);

            if (!resp.isOK())
                return false;

            // Select the DF 0xDF02. (Command: 00A4000C02DF02).
            Byte[] apduSelectDF02 = Util.HexStr2BinData("00A4000C02DF02");

            pcsc.runAPDU(apduSelectDF02, out resp);
            if (!resp.isOK())
                return false;

            // verschluesselung Zertifikat auslesen
            Byte[] apduSelectEf2F01 = Util.HexStr2BinData("00A4000C022F01");
            pcsc.runAPDU(apduSelectEf2F01, out resp);
            // As in CardStep0, only the select status is returned, and a failing status does not
            // stop the step.
            ccEncCert = Util.bytesToHexString(resp.responseCode, false);

            Byte[] apduSelectEFC008 = Util.HexStr2BinData("00A4000C02C008");
            pcsc.runAPDU(apduSelectEFC008, out resp);
            ccEncCaCert = Util.bytesToHexString(resp.responseCode, false);

            // Send GET CHALLENGE APDU 0084000008 to get nonce
            Byte[] apduGetChallenge = Util.HexStr2BinData("0084000008");
            pcsc.runAPDU(apduGetChallenge, out resp);

            if (!resp.isOK())
                return false;

            byte[] challenge = new byte[resp.data.Length];
            System.Array.Copy(resp.data, challenge, resp.data.Length);
            rndIcc = Util.bytesToHexString(challenge, false);

            return true;
        }

        public bool CardStep5(string authIfd, out string authIcc)
        {
            return getAuthIcc(authIfd, out authIcc);
        }

        public bool CardStep6(string persDataCert, string persDataKey)
        {

            // The key script runs only if the certificate script succeeded.
            if (!runPersoStep(persDataCert))
                return false;

            return runPersoStep(persDataKey);
        }

        /// <summary>
        /// Parses the script, turns it into a list of APDUs and sends them in order, stopping at
        /// the first failure so later APDUs are not sent; an empty list returns true.
        /// </summary>
        private bool runPersoStep(string persData)
        {
            if (pcsc == null) return false;
            if (string.IsNullOrEmpty(persData))
                return false;

            PersoDataParser parser = new PersoDataParser();

            if (!parser.Parse(persData))
                return false;

            List<SMResponse> apdus = parser.GenerateApduList();

            foreach (SMResponse smResponse in apdus)
            {
                Byte[] apdu = Util.HexStr2BinData(smResponse.apdu);

                ApduResp resp;
                pcsc.runAPDU(apdu, out resp);

                // For APDUs marked as signed, the response signature is checked before the status
                // word, so a mismatch is reported even when the card answered 9000.
                if (smResponse.isSmSig && !resp.checkSmSig(smResponse.expectedSmSig))
                        return false;

                if (!resp.isOK())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the short APDU 00 82 00 81, then Lc, then authIfd, then Le 00, and returns the
        /// response data as hex. Lc is authIfd's byte count as two hex digits, e.g. 128 hex
        /// characters give 64 bytes and Lc 40, so authIfd must be even-length hex of at most 255
        /// bytes for Lc to fit one byte.
        /// </summary>
        private bool getAuthIcc(string authIfd, out string authIcc)
        {
            authIcc = "";
            if (pcsc == null) return false;
            string hexLen = (authIfd.Length / 2).ToString("X2");
            Byte[] apdu = Util.HexStr2BinData("00820081" + hexLen + authIfd + "00");

            ApduResp resp;
            pcsc.runAPDU(apdu, out resp);

            if (!resp.isOK())
                return false;

            byte[] arrResponse = new byte[resp.data.Length];
            System.Array.Copy(resp.data, arrResponse, resp.data.Length);
            authIcc = Util.bytesToHexString(arrResponse, false);

            return true;
        }

        public bool CardStep7(out string rndIcc) // Challenge-Response-Authentifizierung (Schritt 7)
        {
            // Unlike CardStep0 and CardStep4, this step only selects the MF before reading a fresh
            // 8-byte challenge.
            rndIcc = "";
            if (pcsc == null) return false;

            byte[] atr;
            doATR(out atr);

            // Select the MF. (Command: 00A4000C023F00).
            Byte[] apduSelect3F00 = Util.HexStr2BinData("00A4000C023F00");
            ApduResp resp;
            pcsc.runAPDU(apduSelect3F00, out resp);

            if (!resp.isOK())
                return false;

            // Send GET CHALLENGE APDU 0084000008 to get nonce
            Byte[] apduGetChallenge = Util.HexStr2BinData("0084000008");
            pcsc.runAPDU(apduGetChallenge, out resp);

            if (!resp.isOK())
                return false;

            byte[] challenge = new byte[resp.data.Length];
            System.Array.Copy(resp.data, challenge, resp.data.Length);
            rndIcc = Util.bytesToHexString(challenge, false);

            return true;
        }

        


        public bool CardStep8(string authIfd, out string authIcc)
        {
            return getAuthIcc(authIfd, out authIcc);
        }

        public bool CardStep9(string macRequest)
        {
            // Unlike CardStep2, only the status word matters here; the response data is dropped.
            if (pcsc == null) return false;

            if (string.IsNullOrEmpty(macRequest)) return false; // invalid parameters

            Byte[] apdu = Util.HexStr2BinData(macRequest);
            ApduResp resp;
            pcsc.runAPDU(apdu, out resp);

            if (!resp.isOK())
                return false;

            return true;
        }



        /// <summary>
        /// Leaves atr null when no connection is available; otherwise the reader connection fills
        /// it.
        /// </summary>
        public override void doATR(out byte[] atr)
        {
            atr = null;
            if (pcsc == null) return;

            pcsc.runATR(out atr);
        }


    }
}
