/*
 * Holds a card's answer to a command APDU, split into a two-byte status word and optional data.
 * isOK and the isExpectedResponse overloads compare the status word, checkSmSig tests a
 * secure-messaging signature at the end of the data, and log writes both parts. Each check returns
 * false rather than throwing when parts are missing or malformed.
 */
using SolviDor.Logging;
using System;

namespace ASignClientAvalonia.Classes
{
    public class ApduResp
    {
        public byte[] responseCode;
        public byte[] data;

        public bool isOK()
        {
            return isExpectedResponse(0x90, 0x00);
        }

        /// <summary>
        /// Takes the status word as four hex digits such as "6982"; a null, empty or unparsable
        /// string, or one that is not exactly two bytes, gives false.
        /// </summary>
        public bool isExpectedResponse(String expectedResp)
        {
            if (String.IsNullOrEmpty(expectedResp)) return false;
            try
            {
                byte[] expByteResp = Util.HexStr2BinData(expectedResp);
                if (expByteResp == null || expByteResp.Length != 2) return false;
                return isExpectedResponse(expByteResp[0], expByteResp[1]);

            }
            catch (Exception) { /* do nothing */}
            return false;
        }


        /// <summary>
        /// Returns false unless responseCode is present, exactly two bytes long, and equal to b1
        /// followed by b2.
        /// </summary>
        public bool isExpectedResponse(byte b1, byte b2)
        {
            if (responseCode == null) return false;
            if (responseCode.Length != 2) return false;

            if (responseCode[0] != b1 || responseCode[1] != b2) return false;

            return true;
        }


        /// <summary>
        /// The data, as hex, must begin with the fixed prefix 990290008E08 and end with
        /// expectedSmSig, which must be 16 hex characters (8 bytes). The comparison is done on
        /// strings, so expectedSmSig must use the same letter case as Util.bytesToHexString. Each
        /// failure is logged with its own message.
        /// </summary>
        public bool checkSmSig(String expectedSmSig)
        {
            if (data == null)
            {
                MetaLogging.Instance().LogError("APDU SM signature is empty");
                return false;
            }

            string dataStr = Util.bytesToHexString(this.data, false);


            if (!dataStr.StartsWith("990290008E08"))
            {
                MetaLogging.Instance().LogError("APDU response does not have valid TLV structure");
                return false;
            }

            if (expectedSmSig == null || expectedSmSig.Length != 16)
            {
                MetaLogging.Instance().LogError("Expected APDU response has invalid length");
                return false;
            }

            if (!dataStr.EndsWith(expectedSmSig))
            {
                MetaLogging.Instance().LogError("APDU mac verify error");
                return false;
            }

            return true;
        }

        public void log()
        {
            try
            {
                String strData = "NULL";
                // Missing parts are printed as NULL, so the log line always carries both fields.
                if (data != null) strData = "0x" + BitConverter.ToString(data).Replace("-", string.Empty);
                String strResp = "NULL";
                if (responseCode != null) strResp = "0x" + BitConverter.ToString(responseCode).Replace("-", string.Empty);
                MetaLogging.Instance().LogDebug("APDU Response Code: " + strResp + ", Data: " + strData);
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("Error logging APDU Response: " + ex.Message);
            }

        }
    }
}
