/*
 * Pairs a hex APDU string with its expected secure-messaging signature or, for file selects, the
 * expected status word.
 */
namespace ASignClientAvalonia.Classes
{
	public class SMResponse
     {
		public string apdu;
		public string expectedSmSig;
		public string? expectedResponseCode;

		public bool isSmSig;
		public SMResponse(
			string apdu,
			string smSig 
			)
		{
			this.apdu = apdu;
			this.expectedSmSig = smSig;
			this.isSmSig = true;
		}

		public SMResponse( byte[] ef)
		{
			// ISO 7816 SELECT by a two-byte file identifier, for example ef {0x12, 0x34} gives
			// "00A4000C021234".
			this.apdu = string.Format("00A4000C02{0:X2}{1:X2}", ef[0], ef[1]);
			this.expectedSmSig = "";
			this.isSmSig = false;
			this.expectedResponseCode = "9000";
		}
	}
}
