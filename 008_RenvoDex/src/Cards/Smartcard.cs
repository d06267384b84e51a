/*
 * Wraps one PKCS#11 slot at a time and uses it to list cards, read and cache certificates, sign
 * with an ECDSA key and send raw APDUs. The selection lives in `currentSlot` and in a matching
 * `UserSCardPCSCRaw` channel `pcsc`. `selectSlot` and `ReadAllCards` set them, and `deselectSlot`
 * clears them. Every change of selection also empties the two certificate caches. The static
 * `P11Helper` is shared by all instances, so `Init` refreshes it for every `Smartcard`. Most
 * public methods log, catch exceptions and report success as a bool with out parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolviDor.Logging;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using RenvoDex.Data;
using Org.BouncyCastle.Asn1.X509;

namespace RenvoDex.Cards
{

    public class Smartcard
    {
        /// <summary>
        /// Base64 ENC certificate cached by `getCertificate` after its first successful read. Empty
        /// means nothing is cached, and any slot change resets it so one card's certificate is
        /// never returned for another.
        /// </summary>
        private string encCertB64 = "";

        private string sigCertB64 = "";

        /// <summary>
        /// Static, so all `Smartcard` instances share one helper and one refreshed slot list.
        /// </summary>
        private static P11Helper p11 = new P11Helper();

        /// <summary>
        /// Set together with `currentSlot` in `selectSlot` and `ReadAllCards` and cleared in
        /// `deselectSlot`. `resetCard` tests this field rather than `IsSelected`.
        /// </summary>
        private UserSCardPCSCRaw pcsc;

        private ISlot currentSlot;

        public Smartcard()
        {
        }

        public void Init()
        {
            p11.refresh();
        }

        /// <summary>
        /// Finds the slot whose id equals `slotId` among slots that `LoadSlotList(true)` returns.
        /// If none matches, `FirstOrDefault` gives null and the overload below returns false.
        /// </summary>
        public bool selectSlot(int slotId)
        {
            ISlot slot = p11.LoadSlotList(true)
                .Where(s => (long)s.SlotId == slotId).FirstOrDefault();
            return selectSlot(slot);
        }

        public bool selectSlot(ISlot slot)
        {
            currentSlot = slot;
            // Clears both certificate caches before the new slot is taken, even when `slot` is
            // null.
            encCertB64 = (sigCertB64 = "");
            // On null, `currentSlot` ends up null but `pcsc` keeps whatever channel it held
            // before.
            if (currentSlot != null)
            {
                var info = currentSlot.GetSlotInfo();
                pcsc = new UserSCardPCSCRaw(info.SlotDescription);
                return true;
            }
            else
            {
                return false;
            }
        }


        public bool IsSelected { get { return currentSlot != null; } }

        public void deselectSlot()
        {
            currentSlot = null;
            pcsc = null;
            encCertB64 = (sigCertB64 = "");
        }


        /// <summary>
        /// Returns one `CardSlot` for each slot whose token serial is exactly 16 decimal digits.
        /// Each entry's chip id is read through a fresh `UserSCardPCSCRaw` for that slot's reader.
        /// </summary>
        public List<CardSlot> ReadAllCards()
        {
            // Starting from a cleared selection means the call leaves no slot selected unless the
            // single-card rule below picks one.
            deselectSlot();
            var cardList = new List<CardSlot>();
            try
            {
                var slots = p11.LoadSlotList(true);

                var readerSlots = slots.Select(slot => {
                    var info = slot.GetSlotInfo();
                    var tokenInfo = slot.GetTokenInfo();
                    return (info, tokenInfo);
                })
                .Where(pair => !string.IsNullOrWhiteSpace(pair.tokenInfo.SerialNumber) &&
                               pair.tokenInfo.SerialNumber.Length == 16 &&
                               pair.tokenInfo.SerialNumber.All(char.IsDigit)).ToList();

                foreach (var (info, tokenInfo) in readerSlots)
                {
                    int slotId = (int)info.SlotId;
                    string label = tokenInfo.Label;
                    string serial = tokenInfo.SerialNumber;
                    var userReader = new UserSCardPCSCRaw(info.SlotDescription);
                    string chipId = userReader.GetChipId();
                    cardList.Add(new CardSlot { slotId = slotId, label = label, serial = serial, chipId = chipId });
                }

                // Auto-selects only when exactly one listed card has a serial other than all
                // zeros. For example, two listed cards where one has serial 0000000000000000 make
                // the other one current. Two cards with other serials leave nothing selected.
                var cardSlots = readerSlots.Where(st => st.tokenInfo.SerialNumber != "0000000000000000");
                if (cardSlots.Count() == 1)
                {
                    var info = cardSlots.First().info;
                    // Re-finds the `ISlot` object in the loaded list by id, because `readerSlots`
                    // holds only the info pairs.
                    currentSlot = slots.Where(x => x.SlotId == info.SlotId).First();
                    pcsc = new UserSCardPCSCRaw(info.SlotDescription);
                }
            }
            catch (Exception)
            {
            }
            // Any exception, from enumeration or from one chip-id read, stops the scan silently.
            // The cards already added are still returned.
            return cardList;
        }

        /// <summary>
        /// Fills dialog entries for slots with a 16-digit serial. The common name comes from the
        /// ENC certificate, then from the SIG certificate, and is empty if neither is found. Each
        /// slot has its own try, so one failing slot is logged and skipped while the others are
        /// still listed.
        /// </summary>
        public void GetSelectDlgInfo(out List<CardSelectInfo> cardList)
        {
            deselectSlot();
            cardList = new List<CardSelectInfo>();
            try
            {
                foreach (ISlot item in p11.LoadSlotList(true))
                {
                    MetaLogging.Instance().LogDebug($"Reading slot {item.SlotId}");
                    try
                    {
                        var info = item.GetSlotInfo();
                        var tokenInfo = item.GetTokenInfo();
                        // A null `tokenInfo` is excluded before the serial is examined. A null
                        // serial throws and is logged as a slot error.
                        if (tokenInfo != null && tokenInfo.SerialNumber.All((char c) => Char.IsDigit(c)) && tokenInfo.SerialNumber.Length == 16)
                        {
                            int slotId = (int)item.SlotId;
                            string cin = tokenInfo.SerialNumber;
                            var pcsc = new UserSCardPCSC(info.SlotDescription);
                            string chipId = pcsc.GetChipId();
                            X509Certificate cert = null;
                            string certB64 = "";
                            if (p11.GetCertificateForSlot(item, P11Helper.CERT_TYPE.ENC, out certB64))
                            {
                                cert = new X509Certificate(Convert.FromBase64String(certB64));
                            }
                            else if (p11.GetCertificateForSlot(item, P11Helper.CERT_TYPE.SIG, out certB64))
                            {
                                cert = new X509Certificate(Convert.FromBase64String(certB64));
                            }
                            string commonName = "";
                            if (cert != null)
                            {
                                // Takes the first CN value of the subject, or "" when the subject
                                // has no CN.
                                commonName = cert.SubjectDN.GetValueList(X509Name.CN).Cast<string>().FirstOrDefault() ?? "";
                            }
                            cardList.Add(new CardSelectInfo
                            {
                                slot = item,
                                cinCsn = cin,
                                commonName = commonName
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        MetaLogging.Instance().LogError("Error reading slot", e);
                    }
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("Exception reading cards",ex);
            }
        }


        /// <summary>
        /// Needs a selected slot. Exceptions are swallowed, so the result is true only when a
        /// non-blank chip id came back from `pcsc`.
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
                if (currentSlot != null)
                {
                    currentSlot.GetSlotInfo();
                    chipId = pcsc.GetChipId();
                }
            }
            catch (Exception)
            {
            }
            return !string.IsNullOrWhiteSpace(chipId);
        }
        /// <summary>
        /// Maps the token model to a chip type, but only for tokens with a 16-digit serial. A model
        /// starting with "CardOS 5.3" gives `CARDOS_53`. Any other model keeps `UNSUPPORTED`, and
        /// the method returns false.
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
                ITokenInfo tokenInfo = currentSlot.GetTokenInfo();
                if (tokenInfo != null && tokenInfo.SerialNumber.All((char c) => Char.IsDigit(c)) && tokenInfo.SerialNumber.Length == 16)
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
            catch (Exception)
            {
            }
            return chipType != BKU_CHIP_TYPE.UNSUPPORTED;
        }

        /// <summary>
        /// Runs whenever a reader channel exists, even if `currentSlot` was since set to null. The
        /// ATR bytes are returned as a hex string, and any exception yields false with `atr` empty.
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
                byte[] rawAtr;
                pcsc.runATR(out rawAtr);
                atr = Util.bytesToHexString(rawAtr);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Serves ENC and SIG certificates from the per-slot caches, reading through PKCS#11 only
        /// on a miss. A failed read caches nothing, so the next call tries again. Any other key
        /// type leaves the output empty and returns false.
        /// </summary>
        public bool getCertificate(BKU_KEYID keyType, out string certDataB64)
        {
            MetaLogging.Instance().LogMessage($"Get certificate for key type: {keyType}");
            certDataB64 = "";
            if (currentSlot == null)
            {
                MetaLogging.Instance().LogError("No slot found");
                return false;
            }
            try
            {
                if (keyType == BKU_KEYID.ENC)
                {
                    if (!string.IsNullOrWhiteSpace(encCertB64))
                    {
                        certDataB64 = encCertB64;
                    } else if (p11.GetCertificateForSlot(currentSlot, P11Helper.CERT_TYPE.ENC, out certDataB64))
                    {
                        encCertB64 = certDataB64;
                    }
                }
                else if (keyType == BKU_KEYID.SIG)
                {
                    if (!string.IsNullOrWhiteSpace(sigCertB64))
                    {
                        certDataB64 = sigCertB64;
                    } else if (p11.GetCertificateForSlot(currentSlot, P11Helper.CERT_TYPE.SIG, out certDataB64))
                    {
                        sigCertB64 = certDataB64;
                    }
                }
            }
            catch (Exception exception)
            {
                MetaLogging.Instance().LogError($"Exception getting certificate for key type: {keyType}", exception);
            }
            return !string.IsNullOrWhiteSpace(certDataB64);
        }

        /// <summary>
        /// Decodes the Base64 input and signs it with the private key labelled SK.CH.SIG. The
        /// mechanism is `CKM_ECDSA`, which by PKCS#11 does no hashing, so the bytes are signed
        /// exactly as given. Invalid Base64 throws inside the try and ends as false.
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
                CKM sigMech = CKM.CKM_ECDSA;
                string keyLabel = "SK.CH.SIG";
                IMechanism mech = new Pkcs11InteropFactories().MechanismFactory.Create(sigMech);
                byte[] toBeSigned = Convert.FromBase64String(toBeSignedB64);
                byte[] sig = null;
                if (!signData(keyLabel, toBeSigned, mech, out sig))
                {
                    return false;
                }
                sigB64 = Convert.ToBase64String(sig);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Opens a read-only session and looks up private keys by class and label. It requires
        /// exactly one match, so zero or several keys give false. Every return statement closes the
        /// session first.
        /// </summary>
        private bool signData(string keyLabel, byte[] data, IMechanism mech, out byte[] sig)
        {
            sig = null;
            ISession session = currentSlot.OpenSession(SessionType.ReadOnly);
            List<IObjectAttribute> objAttrs = new List<IObjectAttribute>();
            objAttrs.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
            objAttrs.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keyLabel));
            List<IObjectHandle> keys = session.FindAllObjects(objAttrs);
            if (keys.Count != 1)
            {
                MetaLogging.Instance().LogDebug("private key not found");
                session.CloseSession();
                return false;
            }
            IObjectHandle privKey = keys[0];
            List<CKA> attrs = new List<CKA>
            {
                CKA.CKA_LABEL,
                CKA.CKA_KEY_TYPE
            };
            List<IObjectAttribute> privKeyAttrs = session.GetAttributeValue(privKey, attrs);
            MetaLogging.Instance().LogDebug($"Slot: {currentSlot.SlotId}");
            // Index 0 holds the label because `CKA_LABEL` comes first in `attrs`.
            MetaLogging.Instance().LogDebug("Key label: " + privKeyAttrs[0].GetValueAsString());
            try
            {
                sig = session.Sign(mech, privKey, data);
            }
            catch (Exception exception)
            {
                MetaLogging.Instance().LogError("sign failed",exception);
                session.CloseSession();
                return false;
            }
            session.CloseSession();
            return true;
        }

        /// <summary>
        /// Sends a hex APDU over `pcsc`. A non-blank `expectedSW` must decode to exactly two bytes,
        /// for example "9000" gives 0x90 and 0x00, or the call fails. A blank `expectedSW` accepts
        /// any response that carries a status word. `sw` is filled even when the expectation fails,
        /// while `rc` becomes 0 only on success and stays -1 otherwise.
        /// </summary>
        public bool runApdu(string apduHex, string expectedSW, out string result, out string sw, out int rc)
        {
            MetaLogging.Instance().LogMessage("Run APDU: " + apduHex);
            result = (sw = "");
            rc = -1;
            bool expectedResp = false;
            if (!IsSelected)
            {
                MetaLogging.Instance().LogError("No card selected");
                return false;
            }
            try
            {
                ApduResp apduResp;
                pcsc.runAPDU(apduHex, out apduResp);
                sw = Util.bytesToHexString(apduResp.responseCode);
                MetaLogging.Instance().LogMessage("Return code: " + sw);
                if (!string.IsNullOrWhiteSpace(expectedSW))
                {
                    byte[] expectedBytes = Util.HexStr2BinData(expectedSW);
                    if (expectedBytes == null || expectedBytes.Length != 2)
                    {
                        MetaLogging.Instance().LogError("Expected bytes incorrect length");
                        return false;
                    }
                    expectedResp = apduResp.isExpectedResponse(expectedBytes[0], expectedBytes[1]);
                    if (!expectedResp)
                    {
                        MetaLogging.Instance().LogError($"Unexpected response: {Util.bytesToHexString(apduResp.responseCode)} (expected: {expectedSW})");
                    }
                }
                else
                {
                    // Without an expected status word, success just means a status word was
                    // returned.
                    expectedResp = apduResp.responseCode != null;
                }
                if (expectedResp)
                {
                    if (apduResp.data != null)
                    {
                        result = Util.bytesToHexString(apduResp.data);
                        MetaLogging.Instance().LogMessage("Return data: " + result);
                    }
                    rc = 0;
                    return true;
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("Exception",ex);
            }
            return false;
        }

        public bool activatePIN()
        {
            MetaLogging.Instance().LogMessage("Activate PIN");
            // Unlike most methods, this one does no selection check and passes `currentSlot`
            // through as it is, possibly null. `getIdLink` below does the same.
            return p11.initSigPIN(currentSlot);
        }

        public bool getIdLink(out string idLink)
        {
            MetaLogging.Instance().LogMessage("Get IdLink");
            return p11.getIdLink(currentSlot, out idLink);
        }
    }

}
