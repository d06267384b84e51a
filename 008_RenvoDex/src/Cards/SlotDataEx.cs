using Org.BouncyCastle.X509;
using System.Security.Cryptography.X509Certificates;

namespace RenvoDex.Cards
{


	/// <summary>
	/// Slot Data Extended
	/// </summary>
	public class SlotDataEx
	{
		///<summary>
		/// The label of the token
		///</summary>
		public string? label;
		///<summary>
		/// The serial number of the card
		///</summary>
		public string? serialnumber;
		///<summary>
		/// The type of the card
		///</summary>
		public string? model;
		///<summary>
		/// The id of the slot
		///</summary>
		public int slotid;
		///<summary>
		/// The description of the slot
		///</summary>
		public string? slotDescription;
		///<summary>
		/// The signature certificate of the card
		///</summary>
		public System.Security.Cryptography.X509Certificates.X509Certificate? sigCert;
		///<summary>
		/// The encryption certificate of the card
		///</summary>
		public System.Security.Cryptography.X509Certificates.X509Certificate? encCert;

		///<summary>
		/// Check if card does need to enter encryption PIN after first connection
		///</summary>
		public bool unlockEncPin;

		///<summary>
		/// Access infobox (true: infobox access is supported, false infobox access should not be attempted)
		///</summary>
		public bool hasInfobox;

		///<summary>
		/// Certificate update (true: certificate update is supported, false certificate update should not be attempted)
		///</summary>
		public bool certUpdate;
		///<summary>
		/// The type of the card
		///</summary>
		public TokenType tokenType = TokenType.UNKNOWN;

        /// <summary>
        /// Supported token types
        /// </summary>
        public enum TokenType
		{
			/// <summary>
			/// These members are numbered implicitly from 0. Inserting or reordering them changes
			/// their values.
			/// </summary>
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
			/// Fixed at 99 so that adding types does not move it. The field initializer must set
			/// it, because a zero value would read as ACOS03.
			/// </summary>
			UNKNOWN = 99
		}

	}
}
