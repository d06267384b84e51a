/*
 * Describes one token slot: identity strings, slot number and reader description, signature and
 * encryption certificates parsed with BouncyCastle, feature flags and the detected card type.
 */
using Org.BouncyCastle.X509;



namespace ASignClientAvalonia.Classes
{
	public class SlotDataEx
	{
        public enum TokenType
        {
            ACOS03,
            ACOS04,
            ACOS05,
            ECARDG02,
            ECARDG03A,
            ECARDG03B,
            ECARDG04,
            CARDOS53,
            ACOSID,
            /// <summary>
            /// The earlier members take 0 to 8 implicitly, so 99 stays clear of them.
            /// </summary>
            UNKNOWN = 99
        }

        public string label;

        public string serialnumber;

        public string model;

        public int slotid;

        public string slotDescription;

        public X509Certificate? sigCert;

        public X509Certificate? encCert;

        public bool unlockEncPin = false;
        public bool hasInfobox = false;

        public bool certUpdate = false;

        public  SlotDataEx.TokenType tokenType = SlotDataEx.TokenType.UNKNOWN;
    }
}
