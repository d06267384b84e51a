/*
 * Abstract base for a smart card found in a reader slot. It holds what the constructor is given:
 * the slot number and description, card identifier, holder, type text, signature and encryption
 * certificates, and feature flags. Subclasses fix the CARD_TYPE by assigning _cardType in their
 * constructors and implement doATR to read the answer-to-reset from the reader. The class also
 * keeps known ATR byte sequences as public static arrays.
 */
using SolviDor.Logging;
using IxlaVan;
using Org.BouncyCastle.X509;
using ASignClientAvalonia.Classes;
using System;
using System.Linq;


namespace ASignClientAvalonia.Classes
{
    public abstract class Card
    {
        // some constants
        public enum CARD_APPL // CardApplication
        {
            SIG, ENC, INFOBOX
        }

        /// <summary>
        /// The numeric values are explicit, so reordering members does not change them; unknown
        /// (-1) is the default until a subclass sets its type.
        /// </summary>
        public enum CARD_TYPE
        {
            unknown = -1,
            Starcos = 0,
            Cardos = 1,
            ACOS = 2,
            JKU = 3,
            ECard = 4,
            Mobile = 5,
            Cardos53 = 6,
            ACOSID= 7,

        }

        // Card types
        public static byte[] ACOS_04_ATR = { 0x3B, 0xBF, 0x13, 0x00, 0x81, 0x31, 0xFE, 0x45, 0x45, 0x50, 0x41 };
        /// <summary>
        /// Reference answer-to-reset byte sequences, one per card model and variant; the ACOS-ID
        /// entries cover cold and warm reset forms and several versions.
        /// </summary>
        public static byte[] ECARD_G4_ATR = { 0x3B, 0xDF, 0x18, 0x00, 0x81, 0x31, 0xFE, 0x58, 0x80, 0x31, 0xB0, 0x52, 0x02, 0x04, 0x64, 0x05, 0xC9, 0x03, 0xAC, 0x73, 0xB7, 0xB1, 0xD4, 0x22 };
        public static byte[] CARDOS_53_ATR = { 0x3B, 0xDF, 0x18, 0x00, 0x81, 0x31, 0xFE, 0x58, 0x80, 0x31, 0x90, 0x52, 0x41, 0x01, 0x64, 0x05, 0xC9, 0x03, 0xAC, 0x73, 0xB7, 0xB1, 0xD4, 0x44 };
        public static byte[] ACOSID_ATR_V2_COLD = { 0x3B, 0xDF, 0x96, 0xFF, 0x91, 0x01, 0x31, 0xFE, 0x46, 0x80, 0x31, 0x90, 0x52, 0x41, 0x02, 0x64, 0x05, 0x02, 0x00, 0xAC, 0x73, 0xD6, 0x22, 0xC0, 0x17 };
        public static byte[] ACOSID_ATR_V2_WARM = { 0x3B, 0xDF, 0x18, 0xFF, 0x91, 0x01, 0x31, 0xFE, 0x46, 0x80, 0x31, 0x90, 0x52, 0x41, 0x02, 0x64, 0x05, 0x02, 0x00, 0xAC, 0x73, 0xD6, 0x22, 0xC0, 0x99 };
        public static byte[] ACOSID_ATR_V3 = { 0x3B, 0xDF, 0x97, 0x00, 0x81, 0x31, 0xFE, 0x46, 0x80, 0x31, 0x90, 0x52, 0x41, 0x03, 0x64, 0x05, 0x02, 0x01, 0xAC, 0x73, 0xD6, 0x22, 0xC0, 0xF8 };
        public static byte[] ACOSID_ATR_V41 = { 0x3B, 0xDF, 0x97, 0x00, 0x81, 0x31, 0xFE, 0x46, 0x80, 0x31, 0x90, 0x52, 0x41, 0x04, 0x64, 0x05, 0x04, 0x01, 0xAC, 0x73, 0xD6, 0x22, 0xC0, 0xF9 };
        public static byte[] ACOSID_ATR_V3A = { 0x3B, 0xDF, 0x96, 0x00, 0x81, 0x31, 0xFE, 0x46, 0x80, 0x31, 0x90, 0x52, 0x41, 0x03, 0x64, 0x05, 0x02, 0x01, 0xAC, 0x73, 0xD6, 0x22, 0xC0, 0xF9 };
        public static byte[] ACOSID_ATR_V41A = { 0x3B, 0xDF, 0x96, 0x00, 0x81, 0x31, 0xFE, 0x46, 0x80, 0x31, 0x90, 0x52, 0x41, 0x04, 0x64, 0x05, 0x04, 0x01, 0xAC, 0x73, 0xD6, 0x22, 0xC0, 0xF8 };

        ///////////////////////////////////////////////////////////
        // card struct from initApp

        public int slot { get; set; } //slot number[0], starts with 0
        public String slotDescription { get; set; } // slot description[1]
        public String CinCsn { get; set; } // cin number[2]
        public String Cardholder { get; set; } //cardholder[3]
        public String CardtypeStr { get; set; } //cardtype[4]
        /// <summary>
        /// The BouncyCastle certificates are public fields rather than properties and are stored
        /// exactly as passed to the constructor.
        /// </summary>
        public Org.BouncyCastle.X509.X509Certificate sigCert; //currentSignatureCardCertificate[5]
        public Org.BouncyCastle.X509.X509Certificate encCert; //currentEncryptionCardCertificate[6]
        public bool unlockEncPin { get; set; } //isEnctyptionPINUnlocked[9]
        public bool hasInfobox { get; set; } //hasInfobox[10]
        public bool certUpdate { get; set; } //certUpdate[11]
        /// <summary>
        /// Read-only view of _cardType for callers.
        /// </summary>
        public CARD_TYPE cardType => this._cardType;

        /// <summary>
        /// Stays unknown unless a subclass constructor assigns it, which happens only after this
        /// base constructor has run and logged.
        /// </summary>
        protected CARD_TYPE _cardType = CARD_TYPE.unknown;

        /// <summary>
        /// Stores every argument unchanged and logs the type string, slot and CinCsn; the log uses
        /// CardtypeStr because the subclass has not yet set _cardType at this point.
        /// </summary>
        public Card(int slot, String slotDescription, String CinCsn, String Cardholder, String Cardtype, X509Certificate sigCert, X509Certificate encCert, bool unlockEncPin, bool hasInfobox, bool certUpdate)
        {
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

            MetaLogging.Instance().LogMessage($"{this.CardtypeStr} in slot {slot}, CINCSN: {this.CinCsn}");
        }


        /// <summary>
        /// The base answer is false; subclasses can override it to mark test cards.
        /// </summary>
        public virtual bool isTestCard()
        {
            return false;
        }

        //////////////////////////

        public abstract void doATR(out byte[] atr);

    }
}
