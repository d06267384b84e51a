/*
 * A card subclass that passes every constructor argument unchanged to DefaultCard, then sets only
 * the inherited _cardType to ACOSID.
 */
using Org.BouncyCastle.X509;

namespace ASignClientAvalonia.Classes
{
    // an ACOS-ID card: reads its ATR as any card does
    public class AcosIdCard : DefaultCard
    {
        public AcosIdCard(int slot, string slotDescription, string CinCsn, string Cardholder, string Cardtype, X509Certificate sigCert, X509Certificate encCert, bool unlockEncPin, bool hasInfobox, bool certUpdate) : base(slot, slotDescription, CinCsn, Cardholder, Cardtype, sigCert, encCert, unlockEncPin, hasInfobox, certUpdate)
        {
            _cardType = CARD_TYPE.ACOSID;
        }
    }
}
