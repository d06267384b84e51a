/*
 * Lists the PKCS#11 tokens found by the P11Helper as Card objects and runs signing, verification,
 * PIN and infobox operations against whichever card is currently selected. refresh reloads the
 * slots and rebuilds Cards, choosing a Card subclass from each slot's token type. Methods that
 * take an index store it in cardIndex. The other operations then resolve that index through
 * getActiveCard and getActiveSlot to a live slot, matched by slot id. Signing and verification
 * hash the UTF-8 text with BouncyCastle, find the key object by a fixed label from pubKeyDic or
 * privKeyDic, and open a session only for the duration of one call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using ASignClientAvalonia.Classes;
using SolviDor.Logging;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using ReactiveUI;


namespace ASignClientAvalonia.ViewModels;

public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Selected card shared by every slot-based operation; getSigCert, getEncCert, changePin and
    /// unblockPin overwrite it, while the sign, verify and infobox methods read whatever value was
    /// last stored (0 until then). A negative value means "the only card" and is accepted only when
    /// exactly one card is present.
    /// </summary>
    public int cardIndex;
    private P11Helper p11;
    
    /// <summary>
    /// Each read builds a new collection from _sigMech, so items added to or removed from the
    /// returned collection never reach the underlying list.
    /// </summary>
    public ObservableCollection<SigningMechanism> SignMech
    {
        get
        {
            return new ObservableCollection<SigningMechanism>(_sigMech);
        }
    }

    /// <summary>
    /// Built the same way as SignMech, from _hashMech, on every read.
    /// </summary>
    public ObservableCollection<HashMechanism> HashMech
    {
        get
        {
            return new ObservableCollection<HashMechanism>(_hashMech);
        }
    }

    /// <summary>
    /// Filled by setTitle from p11.version(); stays null if the version lookup throws first.
    /// </summary>
    public string p11Version { get; private set; }

    private List<Card> _cards = new List<Card>();
    public ObservableCollection<Card> Cards { get; } = new ObservableCollection<Card>();
    private List<HashMechanism> _hashMech = new List<HashMechanism>();
    private List<SigningMechanism> _sigMech = new List<SigningMechanism>();

    /// <summary>
    /// Maps each card application to the exact CKA_LABEL of its public key object; privKeyDic does
    /// the same for private keys, and both are used as search attributes in FindAllObjects.
    /// </summary>
    private Dictionary<Card.CARD_APPL, string> pubKeyDic = new Dictionary<Card.CARD_APPL, string>();
    private Dictionary<Card.CARD_APPL, string> privKeyDic = new Dictionary<Card.CARD_APPL, string>();

    public MainViewModel()
    {
        // Dictionary.Add throws on a duplicate key, so the clear keeps the three fixed entries
        // unique.
        pubKeyDic.Clear();
        pubKeyDic.Add(Card.CARD_APPL.SIG, "PK.CH.SIG");
        pubKeyDic.Add(Card.CARD_APPL.ENC, "PK.CH.EKEY");
        pubKeyDic.Add(Card.CARD_APPL.INFOBOX, "PK.CH.INFOBOX");

        privKeyDic.Clear();
        privKeyDic.Add(Card.CARD_APPL.SIG, "SK.CH.SIG");
        privKeyDic.Add(Card.CARD_APPL.ENC, "SK.CH.EKEY");
        privKeyDic.Add(Card.CARD_APPL.INFOBOX, "SK.CH.INFOBOX");

        // The helper must exist before setTitle runs, because setTitle queries the PKCS#11 version
        // through it.
        p11 = new P11Helper();
        setTitle();
        
    } // constructor

    private string? _title;
    public string? Title
    {
        get => _title;
        // RaiseAndSetIfChanged raises the change notification only when the new value differs from
        // the stored one.
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    /// <summary>
    /// Writes _title directly instead of through Title, so no change notification is raised; it is
    /// called only from the constructor, before any binding can subscribe.
    /// </summary>
    private void setTitle()
    {
        try
        {
            // GetEntryAssembly can return null and the attribute can be missing; either case
            // throws here and lands in the catch, which falls back to the plain localized title.
            string? assemblyVersion =  Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            p11Version = p11.version();
            MetaLogging.Instance().LogMessage("CardManagement: " + assemblyVersion);
            MetaLogging.Instance().LogMessage("PKCS#11: " + p11Version);
            _title = $"{ASignClientAvalonia.Localization.Assets.Resources.MainTitle} {assemblyVersion}" +
                     $"          PKCS#11: {p11Version}";
        }
        catch (Exception e)
        {
            MetaLogging.Instance().LogError("Exception loading version info", e);
            _title = ASignClientAvalonia.Localization.Assets.Resources.MainTitle ?? "";
        }
    }
    
    
    public void refresh()
    {
        try
        {
            // The helper reloads first, so the slot list read next reflects the readers and tokens
            // present now.
            p11.refresh();
            List<SlotDataEx> slotList = p11.GetSlotExList();
            // Cards is cleared only after the slot list was obtained, so a failure in refresh or
            // GetSlotExList leaves the previous cards in place; a successful refresh can shift
            // card positions, which invalidates any stored cardIndex.
            Cards.Clear();

            foreach (SlotDataEx data in slotList)
            {
                string cn = "";
                // The common name comes from the signature certificate, or from the encryption
                // certificate if there is none, e.g. subject "CN=Alice, O=Org" gives "Alice"; with
                // no certificate or no CN it stays empty.
                if (data.sigCert != null)
                {
                    cn = data.sigCert.SubjectDN.GetValueList(X509Name.CN).Cast<string>().FirstOrDefault() ?? "";
                }
                else if (data.encCert != null)
                {
                    cn = data.encCert.SubjectDN.GetValueList(X509Name.CN).Cast<string>().FirstOrDefault() ?? "";
                }

                string label = data.label;

                // All three subclasses receive identical arguments; only the token type decides
                // which one is created, and any unrecognized type becomes a DefaultCard.
                switch (data.tokenType)
                {
                    case SlotDataEx.TokenType.CARDOS53:
                        Cards.Add(new CardOsCard(data.slotid, data.slotDescription, data.serialnumber, 
                            cn, label, data.sigCert, data.encCert, data.unlockEncPin,
                            data.hasInfobox, data.certUpdate));
                        break;
                    case SlotDataEx.TokenType.ACOSID:
                        Cards.Add(new AcosIdCard(data.slotid, data.slotDescription, data.serialnumber, 
                            cn, label, data.sigCert, data.encCert, data.unlockEncPin,
                            data.hasInfobox, data.certUpdate));
                        break;
                    default:
                        Cards.Add(new DefaultCard(data.slotid, data.slotDescription, data.serialnumber, 
                            cn, label, data.sigCert, data.encCert, data.unlockEncPin,
                            data.hasInfobox, data.certUpdate));
                        break;
                }
            }
            // Runs only after every slot was turned into a card, since an exception in the loop
            // skips it.
            setSignMech();
        }
        catch (Exception e)
        {
            MetaLogging.Instance().LogError("Error in refresh", e);
        }
    }

    /// <summary>
    /// Returns the count of cards built by the last refresh.
    /// </summary>
    public int numCards()
    {
        if (Cards == null)
        {
            return 0;
        }

        return Cards.Count;
    }

    /// <summary>
    /// Resets the list to a single CKM_RSA_PKCS entry, so a repeated refresh never accumulates
    /// duplicates.
    /// </summary>
    public void setSignMech()
    {
        _sigMech.Clear();
        
        // default is RSA_PKCS
        _sigMech.Add(new SigningMechanism()
        {
            Name = "RSA_PKCS", Mechanism = CKM.CKM_RSA_PKCS
        });
    }
    /// <summary>
    /// Converts the selected card's BouncyCastle signature certificate to an X509Certificate2
    /// through its DER encoding. The index rule works like this: with one card, index -1 selects
    /// card 0; with two cards, -1 returns false. The raw index is stored in cardIndex before any
    /// check. An index past the end throws from the indexer, which the catch turns into false with
    /// msCert null.
    /// </summary>
    public bool getSigCert(int index, out X509Certificate2? msCert)
    {
        msCert = null;
        try
        {
            cardIndex = index;
            if (Cards.Count == 0 || (index < 0 && Cards.Count > 1))
            {
                return false;
            }

            if (index < 0)
            {
                index = 0;
            }

            if (Cards[index].sigCert == null)
            {
                return false;
            }
            
            byte[] certData = Cards[index].sigCert.GetEncoded();
            msCert = new X509Certificate2(certData);
        }
        catch
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same selection rule and conversion as getSigCert, applied to the encryption certificate.
    /// </summary>
    public bool getEncCert(int index, out X509Certificate2? msCert)
    {
        msCert = null;
        try
        {
            cardIndex = index;
            if (Cards.Count == 0 || (index < 0 && Cards.Count > 1))
            {
                return false;
            }

            if (index < 0)
            {
                index = 0;
            }

            if (Cards[index].encCert == null)
            {
                return false;
            }

            byte[] certData = Cards[index].encCert.GetEncoded();
            msCert = new X509Certificate2(certData);
        }
        catch
        {
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Applies the same rule as getSigCert to the stored cardIndex and normalizes a negative value
    /// to 0 when exactly one card exists; a positive index past the end throws from the indexer,
    /// since nothing here catches it.
    /// </summary>
    public Card? getActiveCard() 
    {
        if (Cards.Count == 0 || (cardIndex < 0 && Cards.Count > 1))
        {
            return null;
        }

        if (cardIndex < 0)
        {
            cardIndex = 0;
        }
        
        return Cards[cardIndex];
    }
    
    
    /// <summary>
    /// The card stores only a slot id, so the slot is looked up again in a freshly loaded slot
    /// list; if the token was removed since refresh, no id matches and the result is null.
    /// </summary>
    private ISlot? getActiveSlot()
    {
        Card? card = getActiveCard();
        if (card == null)
        {
            return null;
        }

        int slotid = card.slot;
        return p11.LoadSlotList(false).Where(x => (long)x.SlotId == slotid).FirstOrDefault();
    }

    
    /// <summary>
    /// Only SHA-256, SHA-384 and SHA-512 are supported, giving 32, 48 and 64 bytes; any other
    /// mechanism returns false with hash left null.
    /// </summary>
    private bool getHash(byte[] toBeSignedBytes, CKM hashMech, out byte[] hash)
    {
        hash = null;
        IDigest dig;
        switch (hashMech)
        {
            case CKM.CKM_SHA256:
                dig = new Sha256Digest();
                break;
            case CKM.CKM_SHA384:
                dig = new Sha384Digest();
                break;
            case CKM.CKM_SHA512:
                dig = new Sha512Digest();
                break;
            default:
                return false;
        }
        
        dig.BlockUpdate(toBeSignedBytes, 0, toBeSignedBytes.Length);
        hash = new byte[dig.GetDigestSize()];
        dig.DoFinal(hash, 0);
        return true;
    }

    /// <summary>
    /// Always signs with CKM_ECDSA, which signs a value that is already hashed, so the token
    /// receives the digest rather than the text. For example, SHA-256 produces a 32-byte digest
    /// that is passed to signData. The signature is returned as Base64, and sigB64 is empty on any
    /// failure.
    /// </summary>
    public bool signSig(string toBeSigned, CKM hashMech, out string sigB64)
    {
        CKM signMech = CKM.CKM_ECDSA;
        
        MetaLogging.Instance().LogMessage("Sign with SIG key");
        MetaLogging.Instance().LogDebug($"Hash mech: {hashMech}, signMech: {signMech}");
        sigB64 = "";
        
        ISlot? slot = getActiveSlot();
        if (slot == null)
        {
            return false;
        }
        
        string keyLabel = privKeyDic[Card.CARD_APPL.SIG];

        Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
        IMechanism mech = factories.MechanismFactory.Create(signMech);

        byte[] toBeSignedBytes = Encoding.UTF8.GetBytes(toBeSigned);
        
        if (!getHash(toBeSignedBytes, hashMech, out byte[] hash))
        {
            return false;
        }

        
        byte[]? sig = null;
        if (!signData(slot, keyLabel, hash, mech, out sig))
        {
            return false;
        }

        sigB64 = Convert.ToBase64String(sig);
        return true;
    }

    
    /// <summary>
    /// Opens a read-only session, requires exactly one private key with the given label and signs
    /// data with it. No login is performed here. The session is closed on each return path, and a
    /// signing exception is logged and reported as false.
    /// </summary>
    private bool signData(ISlot slot, string keyLabel, byte[] data, IMechanism mech, out byte[]? sig)
    {
        sig = null;
        
        ISession session = slot.OpenSession(SessionType.ReadOnly);
        
        // Specify search criteria for the object search operation
        var searchPrivKeyAttrs = new List<IObjectAttribute>
        {
            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keyLabel)
        };

        // Search for private keys
        var privateKeyObjects = session.FindAllObjects(searchPrivKeyAttrs);
        // Zero matches and duplicate labels are both rejected, so the key used is never ambiguous.
        if (privateKeyObjects.Count != 1)
        {
            MetaLogging.Instance().LogDebug("private key not found");
            session.CloseSession();
            return false;
        }
        

        IObjectHandle privKey = privateKeyObjects[0];
        
        var privKeyAttrValue = new List<CKA>
        {
            CKA.CKA_LABEL,
            CKA.CKA_KEY_TYPE
        };
        // Results come back in request order, so element 0 is the CKA_LABEL value that is logged
        // below.
        var privKeyAttrResults = session.GetAttributeValue(privKey, privKeyAttrValue);
        MetaLogging.Instance().LogDebug($"Slot: {slot.SlotId}");
        MetaLogging.Instance().LogDebug("Key label: " + privKeyAttrResults[0].GetValueAsString());
        
        try
        {
            sig = session.Sign(mech, privKey, data);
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
    /// Unlike signSig, the caller chooses the signing mechanism. The hash is always computed first,
    /// so an unsupported hashMech fails even when the digest would not be used. Raw RSA mechanisms
    /// receive the digest. Any other mechanism receives the original UTF-8 bytes and is expected to
    /// hash them on the token, e.g. CKM_SHA256_RSA_PKCS.
    /// </summary>
    public bool signEnc(string toBeSigned, CKM hashMech, CKM signMech, out string sigB64)
    {
        
        MetaLogging.Instance().LogMessage("Sign with ENC key");
        MetaLogging.Instance().LogDebug($"Hash mech: {hashMech}, signMech: {signMech}");
        sigB64 = "";
        
        ISlot? slot = getActiveSlot();
        if (slot == null)
        {
            return false;
        }
        
        Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
        IMechanism mech = factories.MechanismFactory.Create(signMech);

        byte[] toBeSignedBytes = Encoding.UTF8.GetBytes(toBeSigned);
        
        if (!getHash(toBeSignedBytes, hashMech, out byte[] hash))
        {
            return false;
        }

        string keyLabel = privKeyDic[Card.CARD_APPL.ENC];

        byte[]? sig = null;
        // sign the hash if CKM_RSA_PKCS or CKM_RSA_PKCS_PSS
        if (signMech == CKM.CKM_RSA_PKCS || signMech == CKM.CKM_RSA_PKCS_PSS)
        {
            if (!signData(slot, keyLabel, hash, mech, out sig))
            {
                return false;
            }            
        }
        else // otherwise sign the byte array
        {
            if (!signData(slot, keyLabel, toBeSignedBytes, mech, out sig))
            {
                return false;
            }            
        }

        sigB64 = Convert.ToBase64String(sig);
        return true;
    }


    /// <summary>
    /// Verifies against the public key labelled for the ENC application; the card comes from the
    /// stored cardIndex.
    /// </summary>
    public bool verifyEnc(string toBeSigned, CKM hashMech, CKM signMech, byte[] sig)
    {
        MetaLogging.Instance().LogMessage("Verify with ENC key");
        string keyLabel = pubKeyDic[Card.CARD_APPL.ENC];
        return verifyData(toBeSigned, keyLabel, hashMech, signMech, sig);
    }

    /// <summary>
    /// Verifies against the public key labelled for the SIG application.
    /// </summary>
    public bool verifySig(string toBeSigned, CKM hashMech, CKM signMech, byte[] sig)
    {
        MetaLogging.Instance().LogMessage("Verify with SIG key");
        string keyLabel = pubKeyDic[Card.CARD_APPL.SIG];
        return verifyData(toBeSigned, keyLabel, hashMech, signMech, sig);
    }
    
    /// <summary>
    /// Steps run as slot lookup, hashing, session, key search, then verify; every failure,
    /// including any exception from Verify, ends as false with the session closed.
    /// </summary>
    private bool verifyData(string toBeSigned, string keyLabel, CKM hashMech, CKM signMech, byte[] sig)
    {
        ISlot? slot = getActiveSlot();
        if (slot == null)
        {
            return false;
        }
        
        Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
        IMechanism mech = factories.MechanismFactory.Create(signMech);

        byte[] toBeSignedBytes = Encoding.UTF8.GetBytes(toBeSigned);
        if (!getHash(toBeSignedBytes, hashMech, out byte[] hash))
        {
            return false;
        }

        
        ISession session = slot.OpenSession(SessionType.ReadOnly);
        
        // Specify search criteria for the object search operation
        var searchPubKeyAttrs = new List<IObjectAttribute>
        {
            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keyLabel)
        };

        // Search for public keys
        var publicKeyObjects = session.FindAllObjects(searchPubKeyAttrs);
        if (publicKeyObjects.Count != 1)
        {
            MetaLogging.Instance().LogDebug("public key not found");
            session.CloseSession();
            return false;
        }
        

        IObjectHandle pubKey = publicKeyObjects[0];
        
        var pubKeyAttrValue = new List<CKA>
        {
            CKA.CKA_LABEL,
            CKA.CKA_KEY_TYPE
        };
        var pubKeyAttrResults = session.GetAttributeValue(pubKey, pubKeyAttrValue);

        MetaLogging.Instance().LogDebug($"Hash mech: {hashMech}, signMech: {signMech}");
        MetaLogging.Instance().LogDebug($"Slot: {slot.SlotId}");
        MetaLogging.Instance().LogDebug("Key label: " + pubKeyAttrResults[0].GetValueAsString());

        try
        {
            // the raw mechanisms verify the hash, as signSig and signEnc sign it; the others hash the data themselves
            byte[] signedBytes = signMech == CKM.CKM_RSA_PKCS || signMech == CKM.CKM_RSA_PKCS_PSS || signMech == CKM.CKM_ECDSA ? hash : toBeSignedBytes;
            // The Pkcs11Interop Verify overload reports a mismatched signature through
            // verifyResult rather than by throwing.
            session.Verify(mech, pubKey, signedBytes, sig, out bool verifyResult);
            if (verifyResult)
            {
                MetaLogging.Instance().LogDebug("Verify returns true");
            }
            else
            {
                MetaLogging.Instance().LogError($"Verify returns false.");
            }
            // Closed here because this return path skips the close after the catch.
            session.CloseSession();
            return verifyResult;
        }
        catch(Exception)
        {
        }
        
        session.CloseSession();
        
        return false;
    }

    /// <summary>
    /// Stores the index, applies the same card rule as getSigCert, then writes CKA_SECONDARY_AUTH =
    /// false on the application's private key; an unknown application value throws
    /// KeyNotFoundException from the dictionary.
    /// </summary>
    public bool changePin(int index, Card.CARD_APPL cardAppl)
    {
        cardIndex = index;
        if (Cards.Count == 0 || (index < 0 && Cards.Count > 1))
        {
            return false;
        }
        
        string keyLabel = privKeyDic[cardAppl];
        return pinCommand(keyLabel, CKA.CKA_SECONDARY_AUTH);
    }
    
    /// <summary>
    /// Same selection and lookup as changePin, but writes CKA_AUTH_PIN_FLAGS = false on the private
    /// key instead.
    /// </summary>
    public bool unblockPin(int index, Card.CARD_APPL cardAppl)
    {
        cardIndex = index;
        if (Cards.Count == 0 || (index < 0 && Cards.Count > 1))
        {
            return false;
        }

        string keyLabel = privKeyDic[cardAppl];
        return pinCommand(keyLabel, CKA.CKA_AUTH_PIN_FLAGS);
    }

    /// <summary>
    /// Opens a read-write session because the operation modifies an attribute of the key object. A
    /// single private key must match the label. Any exception during search or write is swallowed
    /// and reported as false after the session is closed.
    /// </summary>
    private bool pinCommand(string keyLabel, CKA cmdType)
    {
        ISlot? slot = getActiveSlot();
        if (slot == null)
        {
            return false;
        }
        
        ISession session = slot.OpenSession(SessionType.ReadWrite);
        
        try
        {
            var searchPrivKeyAttrs = new List<IObjectAttribute>
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keyLabel)
            };

            // Search for private keys
            var privateKeyObjects = session.FindAllObjects(searchPrivKeyAttrs);
            if (privateKeyObjects.Count != 1)
            {
                MetaLogging.Instance().LogDebug("private key not found");
                session.CloseSession();
                return false;
            }

            IObjectHandle privKey = privateKeyObjects[0];
            var attr = new List<IObjectAttribute>
            {
                session.Factories.ObjectAttributeFactory.Create(cmdType, false)
            };

            // Writing this attribute is the whole command; the value written is always false, and
            // only the attribute type differs between callers.
            session.SetAttributeValue(privKey, attr);
            session.CloseSession();
            return true;
        }
        catch (Exception)
        {
        }
        session.CloseSession();
        return false;
    }
    
    /// <summary>
    /// The new parser is replaced by whatever LoadInfobox returns through its out parameter; the
    /// slot may be null if no card is active, and it is passed on unchanged.
    /// </summary>
    public bool getInfobox(out InfoboxParser parser)
    {
        parser = new InfoboxParser();
        ISlot? slot = getActiveSlot();
        return p11.LoadInfobox(slot, out parser);
    }
    
    /// <summary>
    /// The tag is prefixed with "0x" before being handed to the helper, e.g. "1F" becomes "0x1F".
    /// </summary>
    public bool decryptInfoboxTag(string tag, out byte[] data)
    {
        ISlot? slot = getActiveSlot();
        return p11.DecryptInfoboxTag(slot, "0x" + tag, out data);
    }
    
    /// <summary>
    /// Uses the same "0x" tag prefix as decryptInfoboxTag; encrypt is passed through to the helper
    /// unchanged.
    /// </summary>
    public bool saveInfobox(string tag, Boolean encrypt)
    {
        ISlot? slot = getActiveSlot();
        return p11.SaveInfobox(slot, "0x" + tag, encrypt);
    }
    
}
