using Org.BouncyCastle.X509;

namespace RenvoDex.Cards
{
	/// <summary>
	/// Holds one card's certificates and flags. Each instance opens its own UserSCardPCSCRaw for
	/// the given slot description when it is constructed.
	/// </summary>
	public class Card
	{
		///<summary>
		/// The signature certificate of the card
		///</summary>
		public X509Certificate? sigCert;

		///<summary>
		/// The encryption certificate of the card
		///</summary>
		public X509Certificate? encCert;


		/// <summary>
		/// Which application on the card shall be addressed
		/// </summary>
		public enum CARD_APPL { SIG, ENC, INFOBOX };

		/// <summary>
		/// Different types of supported tokens
		/// </summary>
		public enum CARD_TYPE
		{
			/// <summary>
			/// The explicit numbers fix each member's value. Because unknown is -1,
			/// default(CARD_TYPE) is 0, which is Starcos, so _cardType must be set to unknown
			/// explicitly.
			/// </summary>
			unknown = -1,
			Starcos = 0,
			Cardos = 1,
			ACOS = 2,
			JKU = 3,
			ECard = 4,
			Mobile = 5,
			Cardos53 = 6,
			ACOSID = 7
		};

		///<summary>
		/// The type of the card
		///</summary>
		public CARD_TYPE cardType => _cardType;
		/* different privte/protected members because of allowance to change default card during runtime*/
		protected CARD_TYPE _cardType = CARD_TYPE.unknown;
		/// <summary>
		/// Created in the constructor from slotDescription. Every call on this card goes through
		/// this one object.
		/// </summary>
		protected UserSCardPCSCRaw pcsc;

		///<summary>
		/// The slot number of the connected reader
		///</summary>
		public int slot { get; set; }

		///<summary>
		/// The slot description
		///</summary>
		public string? slotDescription { get; set; }

		///<summary>
		/// The KeypairIdentifier for the encryption keypair which is also called CVCSERNUM (on Starcos or Cardos) or C_IDENTIFIER (on JKU or ACOS)
		///</summary>
		public string? CinCsn { get; set; }

		///<summary>
		/// The cardholder name (only available after infobox is read, otherwise null)
		///</summary>
		public string? Cardholder { get; set; }

		///<summary>
		/// The string-represenation of the cardType. If no string is available, then null.
		///</summary>
		public string? CardtypeStr { get; set; }

		/// <summary>
		/// Check if card does need to enter encryption PIN after first connection
		/// </summary>
		public bool unlockEncPin { get; set; }

		///<summary>
		/// Access infobox (true: infobox access is supported, false infobox access should not be attempted)
		///</summary>
		public bool hasInfobox { get; set; }

		///<summary>
		/// Certificate update (true: certificate update is supported, false certificate update should not be attempted)
		///</summary>
		public bool certUpdate { get; set; }
		/// <summary>
		/// Check if card is a test card
		/// </summary>
		/// <returns></returns>
		public virtual bool isTestCard()
		{
			// The base class always answers false, so the " (TEST)" suffix only appears when a
			// subclass overrides this.
			return false;
		}



		/// <summary>
		/// The card model for Card-class
		/// </summary>
		/// <param name="slot">Reference to actual slot</param>
		/// <param name="slotDescription">The description of the slot</param>
		/// <param name="Cardtype">The type of the card transmitted as string representation</param>
		/// <param name="sigCert">The signature certificate of the card</param>
		/// <param name="encCert">The encryption certificate of the card</param>
		public Card(int slot, string? slotDescription, string? CinCsn, string? Cardholder, string? Cardtype, X509Certificate? sigCert, X509Certificate? encCert, bool unlockEncPin, bool hasInfobox, bool certUpdate)
		{
			// init
			pcsc = new UserSCardPCSCRaw(slotDescription, "UserSCardPCSCRaw");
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

			// This is a virtual call from the constructor, so an override runs before the derived
			// constructor body. It must not depend on fields that body sets. If CardtypeStr is
			// null, the result is just " (TEST)".
			if (isTestCard())
			{
				// append "TEST" to Cardtype
				CardtypeStr += " (TEST)";
			}
		}

		/// <summary>
		/// Run ATR on the Card
		/// </summary>
		public void doATR()
		{
			byte[] atr;
			pcsc.runATR(out atr);
		}

	}
}
