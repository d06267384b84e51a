using Org.BouncyCastle.X509;

namespace ASignClientAvalonia.Classes
{
    public class AcosIdCard : Card
    {
        public AcosIdCard(int slot, string slotDescription, string CinCsn, string Cardholder, string Cardtype, X509Certificate sigCert, X509Certificate encCert, bool unlockEncPin, bool hasInfobox, bool certUpdate) : base(slot, slotDescription, CinCsn, Cardholder, Cardtype, sigCert, encCert, unlockEncPin, hasInfobox, certUpdate)
        {
            _cardType = CARD_TYPE.ACOSID;
        }

        public override void doATR(out byte[] atr)
        {
            atr = null;
            try
            {
                using (UserSCardPCSCIso scardIso = new UserSCardPCSCIso(slotDescription, "UserSCardPCSC"))
                {
                    scardIso.runATR(out atr);
                }
            }
            catch
            {}
        }
    }
}
