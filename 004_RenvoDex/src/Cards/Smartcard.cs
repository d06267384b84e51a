/*
 * Wraps one smartcard behind a single current selection, which pairs a PKCS#11 slot with a raw
 * PC/SC reader handle opened from that slot's description. A slot is chosen by id, by slot object,
 * or automatically when ReadAllCards finds exactly one qualifying card. Later calls for chip id,
 * card type, ATR, certificates, signing, raw APDUs, PIN and IdLink work on that selection. All
 * PKCS#11 work goes through one static helper shared by every instance, and ATR and APDU traffic
 * goes through the reader handle. Certificates are cached per instance as Base64 and dropped
 * whenever the selection changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SolviDor.Logging;
using RenvoDex.Data;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace RenvoDex.Cards
{

    public class Smartcard
    {
        /// <summary>
        /// Static, so every Smartcard instance uses the same helper object, and a refresh through
        /// one instance affects all of them.
        /// </summary>
        private static P11Helper p11 = new P11Helper();

        public Smartcard()
        {
        }

        private ISlot currentSlot;
        /// <summary>
        /// Raw reader handle for the selected slot, used for chip id, ATR and APDU calls, while
        /// PKCS#11 calls use currentSlot.
        /// </summary>
        private UserSCardPCSCRaw pcsc;
        /// <summary>
        /// Base64 certificate caches for the current selection; an empty string means not read yet,
        /// and getCertificate fills them on its first successful lookup.
        /// </summary>
        private String encCertB64 = "";
        private String sigCertB64 = "";

        /// <summary>
        /// Refreshes the shared helper; because it is static, every instance sees the result.
        /// </summary>
        public void Init()
        {
            p11.refresh();
        }

        public bool selectSlot(int slotId)
        {
            // Compares each listed slot's id with slotId; if nothing matches, FirstOrDefault
            // yields null and the overload below clears the current slot and returns false.
            var slot = p11.LoadSlotList(true).Where(s => (long)s.SlotId == slotId).FirstOrDefault();
            return selectSlot(slot);
        }

        public bool selectSlot(ISlot slot)
        {
            currentSlot = slot;
            // The cached certificates belong to the previous card, so they are cleared before the
            // null check, even when no slot is given.
            encCertB64 = sigCertB64 = "";
            if (currentSlot != null)
            {
                var slotInfo = currentSlot.GetSlotInfo();
                // A new reader handle is opened from the slot description for every selection; the
                // previous handle is simply replaced.
                pcsc = new UserSCardPCSCRaw(slotInfo.SlotDescription, "UserSCardPCSCRaw");
                return true;
            }

            return false;
        }

        public bool IsSelected => currentSlot != null;

        public void deselectSlot()
        {
            currentSlot = null;
            pcsc = null;
            encCertB64 = sigCertB64 = "";
        }

        /// <summary>
        /// Returns one entry per slot whose token serial is exactly 16 digits, each with its chip
        /// id. If exactly one of those serials differs from sixteen zeros, that slot also becomes
        /// the current selection. Any exception ends the scan quietly and returns the entries
        /// gathered so far.
        /// </summary>
        public List<CardSlot> ReadAllCards()
        {
            // Starts from no selection, so an ambiguous or failed scan leaves nothing selected.
            deselectSlot();
            var cards = new List<CardSlot>();
            try
            {
                UserSCardPCSCRaw p = null;
                var allSlots = p11.LoadSlotList(true);

                // Slot and token info are fetched once per slot and filtered. For example,
                // '1234567890123456' passes, while '12345' or 'A234567890123456' is dropped.
                var allSlotInfos = allSlots.Select(slot => (SlotInfo: slot.GetSlotInfo(), TokenInfo: slot.GetTokenInfo()))
                    .Where(pair =>
                        !string.IsNullOrWhiteSpace(pair.TokenInfo.SerialNumber) &&
                        pair.TokenInfo.SerialNumber.Length == 16 &&
                        pair.TokenInfo.SerialNumber.All(char.IsDigit)
                    ).ToList();

                foreach (var pair in allSlotInfos)
                {
                    var (slotInfo, tokenInfo) = pair;

                    var aktSlotId = (int)slotInfo.SlotId;
                    var aktLabel = tokenInfo.Label;
                    var aktCinCsn = tokenInfo.SerialNumber;
                    // A separate raw reader handle is opened for each card to read its chip id; p
                    // is overwritten on each pass.
                    p = new UserSCardPCSCRaw(slotInfo.SlotDescription, "UserSCardPCSCRaw");
                    var aktChipId = p.GetChipId();

                    cards.Add(new CardSlot() {slotId = aktSlotId, label = aktLabel, serial = aktCinCsn, chipId = aktChipId});
                }

                // Serials of sixteen zeros remain in the returned list but are not counted here.
                // So with two cards, one of them all zeros, the other card is still auto-selected.
                var slotsWithRealCards = allSlotInfos.Where(st => st.TokenInfo.SerialNumber != "0000000000000000");
                if (slotsWithRealCards.Count() == 1)
                {
                    var (singleSlotInfo, singleTokenInfo) = slotsWithRealCards.First();
                    // Maps the chosen info back to its ISlot by id, because currentSlot must hold
                    // the slot object rather than its info.
                    currentSlot = allSlots.Where(x => x.SlotId == singleSlotInfo.SlotId).First();
                    pcsc = new UserSCardPCSCRaw(singleSlotInfo.SlotDescription, "UserSCardPCSCRaw");
                }
            }
            catch (Exception e)
            {
            }

            return cards;
        }



        /// <summary>
        /// Fills cardList with one entry per slot whose token serial is 16 digits. Each entry pairs
        /// the slot and serial with a common name taken from the card's ENC certificate, or from
        /// its SIG certificate when no ENC certificate is found. The name is empty when neither
        /// certificate is found.
        /// </summary>
        public void GetSelectDlgInfo(out List<CardSelectInfo> cardList)
        {
            // Clears any selection first, so the dialog starts from an unselected state.
            deselectSlot();
            cardList = new List<CardSelectInfo>();
            try
            {
                UserSCardPCSC pcsc = null;
                var allSlots = p11.LoadSlotList(true);
                foreach (var slot in allSlots)
                {
                    MetaLogging.Instance().LogDebug($"Reading slot {slot.SlotId}");
                    
                    var info = slot.GetSlotInfo();
                    // active only
                    var tokenInfo = slot.GetTokenInfo();
                    if (tokenInfo != null)
                    {
                        // The digit test runs before the length test, so an empty serial passes
                        // All and is then rejected by the length check.
                        if (tokenInfo.SerialNumber.All(c => char.IsDigit(c)))
                        {
                            if (tokenInfo.SerialNumber.Length == 16)
                            {
                                var aktSlotId = (int)slot.SlotId;
                                var aktCinCsn = tokenInfo.SerialNumber;
                                pcsc = new UserSCardPCSC(info.SlotDescription, "UserSCardPCSC");
                                var aktChipId = pcsc.GetChipId();
                                X509Certificate aktCert = null;
                                var aktCertB64 = "";
                                // ENC is tried first and SIG only as a fallback, so at most one
                                // certificate per card supplies the displayed name.
                                if (p11.GetCertificateForSlot(slot, P11Helper.CERT_TYPE.ENC, out aktCertB64))
                                {
                                    aktCert = new X509Certificate(Convert.FromBase64String(aktCertB64));
                                    encCertB64 = aktCertB64;
                                }
                                else if (p11.GetCertificateForSlot(slot, P11Helper.CERT_TYPE.SIG, out aktCertB64))
                                {
                                    aktCert = new X509Certificate(Convert.FromBase64String(aktCertB64));
                                    sigCertB64 = aktCertB64;
                                }

                                var cn = "";
                                if (aktCert != null)
                                {
                                    // The subject string is parsed into a distinguished name, and
                                    // its encoded bytes are formatted on a single line
                                    // (Format(false)) to give commonName.
                                    var dn = new X500DistinguishedName(aktCert.Subject);
                                    var aktAsnSubject = new AsnEncodedData("CN", dn.RawData);
                                    cn = aktAsnSubject.Format(false);
                                }

                                cardList.Add(new CardSelectInfo()
                                {
                                    slot = slot,
                                    cinCsn = aktCinCsn,
                                    commonName = cn,
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the whole scan, but entries already added stay in cardList.
                MetaLogging.Instance().LogError("Exception reading cards", e);
            }
        }

        /// <summary>
        /// True only when a slot is selected and the reader handle returns a non-blank chip id. An
        /// exception leaves chipId empty, which yields false.
        /// </summary>
        public bool GetChipId(out string chipId)
        {
            MetaLogging.Instance().LogMessage("Get chip ID");
            chipId = "";
            if (!IsSelected)
            {
                return false;
            }

            try
            {
                var slotInfo = currentSlot.GetSlotInfo();
                chipId = pcsc.GetChipId();
            }
            catch (Exception e)
            {
            }

            return (!String.IsNullOrWhiteSpace(chipId));
        }

        /// <summary>
        /// Maps the selected token's model prefix to a chip type; for example, a model starting
        /// 'CardOS 5.3' gives CARDOS_53. Serials that are not 16 digits, and unknown models, stay
        /// UNSUPPORTED and return false.
        /// </summary>
        public bool GetCardType(out BKU_CHIP_TYPE chipType)
        {
            chipType = BKU_CHIP_TYPE.UNSUPPORTED;
            if (!IsSelected)
            {
                return false;
            }

            try
            {
                var tokenInfo = currentSlot.GetTokenInfo();
                if (tokenInfo != null)
                {
                    if (tokenInfo.SerialNumber.All(c => char.IsDigit(c)))
                    {
                        if (tokenInfo.SerialNumber.Length == 16)
                        {
                            if (tokenInfo.Model.StartsWith("ACOS-ID"))
                            {
                                chipType = BKU_CHIP_TYPE.ACOSID;
                            }
                            else if (tokenInfo.Model.StartsWith("CardOS 5.3"))
                            {
                                chipType = BKU_CHIP_TYPE.CARDOS_53;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }

            return (chipType != BKU_CHIP_TYPE.UNSUPPORTED);
        }


        /// <summary>
        /// Needs only the reader handle, not IsSelected. It returns the current ATR as hex, or
        /// false with an empty atr when there is no handle or the read throws.
        /// </summary>
        public bool resetCard(out string atr)
        {
            MetaLogging.Instance().LogMessage("Reset card");
            atr = "";
            if (pcsc == null)
            { 
                return false;
            }

            try
            {
                pcsc.runATR(out var bytes);
                atr = Util.bytesToHexString(bytes);
            }
            catch (Exception e)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the cached Base64 certificate for ENC or SIG when present. Otherwise it asks the
        /// helper for the current slot's certificate and caches it only on success. For example, a
        /// second ENC call returns the cache until the selection changes. Other key types return
        /// false.
        /// </summary>
        public bool getCertificate(BKU_KEYID keyType, out String certDataB64)
        {
            MetaLogging.Instance().LogMessage($"Get certificate for key type: {keyType}");
            certDataB64 = "";
            try
            {
                if (keyType == BKU_KEYID.ENC)
                {
                    if (!string.IsNullOrWhiteSpace(encCertB64))
                    {
                        certDataB64 = encCertB64;
                    }
                    else
                    {
                        if (p11.GetCertificateForSlot(currentSlot, P11Helper.CERT_TYPE.ENC, out certDataB64))
                        {
                            encCertB64 = certDataB64;
                        }
                    }
                }
                else if (keyType == BKU_KEYID.SIG)
                {
                    if (!String.IsNullOrWhiteSpace(sigCertB64))
                    {
                        certDataB64 = sigCertB64;
                    }
                    else
                    {
                        if (p11.GetCertificateForSlot(currentSlot, P11Helper.CERT_TYPE.SIG, out certDataB64))
                        {
                            sigCertB64 = certDataB64;
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }

            return !String.IsNullOrWhiteSpace(certDataB64);
        }

        /// <summary>
        /// Decodes the Base64 input and signs it with CKM_ECDSA using the private key labelled
        /// SK.CH.SIG, then returns the signature as Base64. Under this mechanism the input bytes
        /// are signed as given, with no hashing here. Malformed Base64 and other exceptions end in
        /// false.
        /// </summary>
        public bool signSig(string toBeSignedB64, out string sigB64)
        {
            MetaLogging.Instance().LogMessage("Sign with SIG key");
            sigB64 = "";
            if (currentSlot == null)
            {
                return false;
            }

            try
            {
                var ecdsaMech = CKM.CKM_ECDSA;
                var keyLabel = "SK.CH.SIG";
                var factories = new Pkcs11InteropFactories();
                var parameters = factories.MechanismFactory.Create(ecdsaMech);

                var tbsbytes = Convert.FromBase64String(toBeSignedB64);
                byte[] signature = null;
                if (!signData(keyLabel, tbsbytes, parameters, out signature))
                {
                    return false;
                }

                sigB64 = Convert.ToBase64String(signature);
                return true;
            }
            catch (Exception e)
            {
            }

            return false;
        }

        /// <summary>
        /// sign data using the smartcard's private key identified by its label and the given mechanism
        /// </summary>
        /// <param name="keyLabel">
        /// is the label of the private key
        /// </param>
        /// <param name="data">
        /// is the data to sign
        /// </param>
        /// <param name="mech">
        /// is the signing mechanism
        /// </param>
        /// <param name="sig">
        /// will contain the signature value
        /// </param>
        /// <returns>
        /// is true on successfull signing the data
        /// </returns>
        private bool signData(string keyLabel, byte[] data, IMechanism mech, out byte[] sig)
        {
            sig = null;
            // Every return path below closes this session before leaving.
            var session = currentSlot.OpenSession(SessionType.ReadOnly);
            var objectAttributes = new List<IObjectAttribute>();
            objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
            objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keyLabel));
            var objects = session.FindAllObjects(objectAttributes);

            // Exactly one key with this label must exist; finding none or several both fail,
            // rather than one key being picked.
            if (objects.Count != 1)
            {
                MetaLogging.Instance().LogDebug("private key not found");
                session.CloseSession();
                return false;
            }

            var firstKeyObj = objects[0];
            // Reads back attributes of the found key so its label can be written to the debug log.
            var attributes = session.GetAttributeValue(firstKeyObj, new List<CKA> { CKA.CKA_LABEL, CKA.CKA_KEY_TYPE });
            MetaLogging.Instance().LogDebug("Slot: " + currentSlot.SlotId);
            MetaLogging.Instance().LogDebug("Key label: " + attributes[0].GetValueAsString());
            try
            {
                sig = session.Sign(mech, firstKeyObj, data);
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("sign failed", e);
                session.CloseSession();
                return false;
            }

            session.CloseSession();

            return true;
        }

        /// <summary>
        /// Sends the hex APDU over the reader handle and returns its status word as hex in sw. If
        /// expectedSW is given, it must decode to exactly two bytes that match the response; for
        /// example '9000' is compared, while '90' fails. Response data and rc 0 are set only on
        /// success, and rc stays -1 on every failure.
        /// </summary>
        public bool runApdu(string apduHex, string expectedSW, out string result, out string sw, out int rc)
        {
            MetaLogging.Instance().LogMessage("Run APDU: " + apduHex);
            result = sw = "";
            rc = -1;
            bool ok = false;

            if (!IsSelected)
            {
                MetaLogging.Instance().LogError("No card selected");
                return false;
            }

            try
            {
                pcsc.runAPDU(apduHex, out var resp);
                sw = Util.bytesToHexString(resp.responseCode);

                MetaLogging.Instance().LogMessage("Return code: " + sw);

                if (!String.IsNullOrWhiteSpace(expectedSW))
                {
                    byte[] expectedBytes = Util.HexStr2BinData(expectedSW);
                    if (expectedBytes == null || expectedBytes.Length != 2)
                    {
                        MetaLogging.Instance().LogError("Expected bytes incorrect length");
                        return false;
                    }

                    ok = resp.isExpectedResponse(expectedBytes[0], expectedBytes[1]);
                    if (!ok)
                    {
                        MetaLogging.Instance().LogError("Unexpected response: " + Util.bytesToHexString(resp.responseCode) + " (expected: " + expectedSW + ")");
                    }
                }
                else
                {
                    ok = true;
                }

                if (ok)
                {
                    if (resp.data != null)
                    {
                        result = Util.bytesToHexString(resp.data);
                        MetaLogging.Instance().LogMessage("Return data: " + result);
                    }

                    rc = 0;
                    return true;
                }
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("Exception", e);
            }
            
            return false;
        }

        public bool activatePIN()
        {
            MetaLogging.Instance().LogMessage("Activate PIN");
            // Hands the current slot to the shared helper's SIG PIN initialisation and returns its
            // result.
            return p11.initSigPIN(currentSlot);
        }


        public bool getIdLink(out string idLink)
        {
            MetaLogging.Instance().LogMessage("Get IdLink");
            // Delegates to the shared helper for the current slot; idLink is set by the helper.
            return p11.getIdLink(currentSlot, out idLink);
        }
    }
}
