using Net.Pkcs11Interop.HighLevelAPI;

namespace RenvoDex.Cards
{
	/// <summary>
	/// Stores the information of the slots, cinCsns and cardholders ordered.
	/// </summary>
	public class CardSelectInfo
	{
		/// <summary>
		/// Creates an instance of CardSelectInfo
		/// </summary>
		public CardSelectInfo()
		{
			// Both strings start empty rather than null. slot stays null until a card is chosen.
			slot = null;
			cinCsn = commonName = "";
		}

		///<summary>
		/// Get or set the slots
		///</summary>
		public ISlot? slot { get; set; }
		///<summary>
		/// Get or set the cinCsns
		///</summary>
		public string? cinCsn { get; set; }
		///<summary>
		/// Get or set the commonName
		///</summary>
		public string? commonName { get; set; }
	}

}
