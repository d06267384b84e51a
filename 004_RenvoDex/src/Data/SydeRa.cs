/*
 * Defines the JSON messages exchanged with the session server and the commands it can send.
 * Responses derive from BaseResp, whose type and id identify the answer, and one BkuResp per round
 * collects them with a status code and message. BkuCmdConverter turns each incoming command into a
 * BaseCmd subclass chosen by its type, and the controller calls run on each with the shared
 * Smartcard and the main window. A run either appends its response and returns true, or sets
 * statusCode and errorMsg and returns false; final commands end the session.
 */
using SolviDor.Logging;
using RenvoDex.Cards;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.Icao;
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Headers;
using System.Reflection.Metadata;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Policy;

namespace RenvoDex.Data
{
    /// <summary>
    /// One reply per round. Each failing command overwrites statusCode and errorMsg, so a later
    /// failure in the same round replaces an earlier message.
    /// </summary>
    [DataContract]
    public class BkuResp
    {
        [DataMember]
        public List<BaseResp> responses { get; set; } = new List<BaseResp>();
        [DataMember]
        public int statusCode;
        [DataMember]
        public string errorMsg;
        [DataMember]
        public string sessionId;
    }

    [DataContract]
    public class BaseResp
    {
        /// <summary>
        /// Holds the BKU_CMD value as an int, matching the type field the converter reads from
        /// commands.
        /// </summary>
        [DataMember(Name = "type")]
        public int Type { get; set; }
        [DataMember(Name = "id")]
        public int Id { get; set; }

        public BaseResp()
        {
        }

        /// <summary>
        /// Casting the enum gives the numeric code the server sees in "type".
        /// </summary>
        public BaseResp(BKU_CMD type, int id)
        {
            Type = (int)type;
            Id = id;
        }
    }

    [DataContract]
    public class BkuRespApdu : BaseResp
    {
        /// <summary>
        /// One entry per APDU that ran, including the one that failed.
        /// </summary>
        [DataMember]
        public List<ApduResult> results = new List<ApduResult>();

        public BkuRespApdu(int id = 0) : base(BKU_CMD.APDU_COMMAND, id)
        {
        }
    }

    [DataContract]
    public class ApduResult
    {
        [DataMember]
        public string result;
        [DataMember]
        public string sw;
        [DataMember]
        public int rc;
    }

    [DataContract]
    public class BkuRespDeselectSlot : BaseResp
    {
        public BkuRespDeselectSlot(int id = 0) : base(BKU_CMD.DESELECT_SLOT, id)
        {
        }
    }

    [DataContract]
    public class BkuRespNop : BaseResp
    {
        public BkuRespNop(int id = 0) : base(BKU_CMD.NULL_OPERATION, id)
        {
        }
    }
    [DataContract]
    public class BkuRespReadAllCards : BaseResp
    {
        [DataMember]
        public List<CardSlot> slots = new List<CardSlot>();

        public BkuRespReadAllCards(int id = 0) : base(BKU_CMD.READ_ALL_CARDS, id)
        {
        }
    }

    [DataContract]
    public class SlotData
    {
        [DataMember]
        public int slotId;
        [DataMember]
        public string label;
        [DataMember]
        public string serial;
        [DataMember]
        public string chipId;
    }

    [DataContract]
    public class BkuRespReadCertificate : BaseResp
    {
        [DataMember]
        public string? certificate { get; set; }

        public BkuRespReadCertificate(int id = 0) : base(BKU_CMD.READ_CERTIFICATE, id)
        {
        }
    }

    public class BkuRespActivatePin : BaseResp
    {
        public BkuRespActivatePin(int id = 0) : base(BKU_CMD.ACTIVATE_PIN, id)
        {
        }
    }

    [DataContract]
    public class BkuRespReadChipId : BaseResp
    {
        public BkuRespReadChipId(int id = 0) : base(BKU_CMD.READ_CHIP_ID, id)
        {
        }

        [DataMember(Name = "chipId")]
        public string chipId { get; set; }
        [DataMember(Name = "chipType")]
        public int? chipType { get; set; }
    }
    
    [DataContract]
    public class BkuRespReadIdLink : BaseResp
    {
        [DataMember]
        public string? idLink { get; set; }

        public BkuRespReadIdLink(int id = 0) : base(BKU_CMD.READ_ID_LINK, id)
        {
        }
    }

    [DataContract]
    public class CardSlot
    {
        [DataMember]
        public int slotId { get; set; }
        [DataMember]
        public string label { get; set; }
        [DataMember]
        public string serial { get; set; }
        [DataMember]
        public string chipId { get; set; }
    }
    [DataContract]
    public class CardSlotExt : CardSlot
    {
        public CardSlotExt()
	    {
            // -1 marks a card type that has not been set.
            cardType = -1;
	    }
        [DataMember]
        public int cardType {get;set;}
        [DataMember]
        public System.Security.Cryptography.X509Certificates.X509Certificate encCert {get;set;}
        [DataMember]
        public System.Security.Cryptography.X509Certificates.X509Certificate sigCert {get;set;}
    }

    public class BkuRespResetCard : BaseResp
    {
        public BkuRespResetCard(int id = 0) : base(BKU_CMD.RESET_CARD, id)
        {
            atr = "";
        }
        [DataMember]
        public string atr { get; set; }
    }

    [DataContract]
    public class BkuRespSelectSlot : BaseResp
    {
        public BkuRespSelectSlot(int id = 0) : base(BKU_CMD.SELECT_SLOT, id)
        {
        }
    }

    [DataContract]
    public class BkuRespSign : BaseResp
    {
        [DataMember(Name = "signatureB64")]
        public List<string> SignatureB64 { get; set; }
        [DataMember(Name = "signingCert")]
        public string SigningCert { get; set; }

        public BkuRespSign(int id = 0) : base(BKU_CMD.SIGN, id)
        {
        }
    }

    [DataContract]
    public class BkuRespStart : BaseResp
    {
        /// <summary>
        /// Sent in the first post of every session, so the server learns the client identity and
        /// protocol version.
        /// </summary>
        [DataMember]
        public string client = "asignSecurityLayer";
        [DataMember]
        public string version = "2.0.0.0";
        [DataMember]
        public int protocolVersion = 1;

        public BkuRespStart(int id = 0) : base(BKU_CMD.START, id)
        {
        }
    }

    public class BkuCmdSelectSlot : BaseCmd
    {
        [DataMember]
        public int slotId { get; set; }
 
        /// <summary>
        /// On failure no response entry is added; only the ERR_SEL_SLOT status is set.
        /// </summary>
        public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
        {
            BkuRespSelectSlot brss = new BkuRespSelectSlot();
            if (sc.selectSlot(slotId))
            {
                resp.responses.Add(brss);
            }
            else
            {
                resp.statusCode = (int)BKU_ERR.ERR_SEL_SLOT;
                resp.errorMsg = "Error selecting slot";
                return false;
            }
            return true;
        }
    }

    [DataContract]
    public class BkuCmdSign : BaseCmd
    {
        [DataMember(Name = "keyId")]
        public int KeyId { get; set; }
        [DataMember(Name = "toBeSignedB64")]
        public List<string> ToBeSignedB64 { get; set; }
        [DataMember(Name = "hashAlg")]
        public string HashAlg { get; set; } = "sha256";
        [DataMember(Name = "refUrl")]
        public List<string> RefUrl { get; set; }
        [DataMember(Name = "format")]//PKCS1 or PKCS7
        public string Format { get; set; } = "pkcs1";
        //RefUrl whitelist (also the hosts a session's cmdurl may have)
        public static readonly List<string> refUrlWhitelist = new List<string> { "www.certvendor.example", "www.mobilesig.example", "test1.certvendor.example", "hs-abnahme.certvendor.example", "service.certvendor.example", "api.certvendor.example", "ca1.certvendor.example" };

        /// <summary>
        /// Passes three gates: a card must be selected (asking the user if needed), every refUrl
        /// host must pass the host check, and the viewer must report a signature. Only when all
        /// pass does a BkuRespSign reach the response.
        /// </summary>
        public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
        {
            BkuRespSign brs = new BkuRespSign() { SignatureB64 = new List<string>() };

            //open selectCardDlg
            if (!sc.IsSelected)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SelectCardsDlg selectCardsDlg = new SelectCardsDlg(sc);
                    selectCardsDlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    selectCardsDlg.Topmost = true;
                    return App.ShowDialog(selectCardsDlg, owner);
                });
                if (!sc.IsSelected)
                {
                    resp.statusCode = (int)BKU_ERR.ERR_SIGN_DATA;
                    resp.errorMsg = "Signer card not found";
                    return false;
                }
            }

            // A null RefUrl or a malformed URL throws and ends in the catch below with
            // ERR_SIGN_DATA, not ERR_BAD_REF_URL.
            try
            {
                //RefUrl whitelist
                if (RefUrl.Count == 0)
                {
                    resp.statusCode = (int)BKU_ERR.ERR_BAD_REF_URL;
                    resp.errorMsg = "RefURL not allowed";
                    return false;
                }
                foreach (string url in RefUrl)
                {
                    // Hosts are compared in lower case. A host passes if it is listed, or if it
                    // ends with the suffix including its leading dot, so a host that only ends in
                    // the same letters without the dot fails.
                    string refHost = new Uri(url).Host.ToLower();
                    bool isValid = false;
                    if (refUrlWhitelist.Contains(refHost) || refHost.EndsWith(".certvendor.example")) isValid = true;
                    if (!isValid)
                    {
                        resp.statusCode = (int)BKU_ERR.ERR_BAD_REF_URL;
                        resp.errorMsg = "RefURL not allowed";
                        return false;
                    }
                }

                //RunBrowserViewer
                var (sigResponse, certResponse, formResult) = await RunBrowserViewer(this, sc, owner);
                if (formResult)
                {
                    brs.SignatureB64.AddRange(sigResponse);
                    brs.SigningCert = certResponse;
                    resp.responses.Add(brs);
                    return true;
                }
                else
                {
                    resp.statusCode = (int)BKU_ERR.ERR_SIGN_DATA;
                    resp.errorMsg = "Sign failed";
                }
            }
            catch (Exception)
            {
                resp.statusCode = (int)BKU_ERR.ERR_SIGN_DATA;
                resp.errorMsg = "Error signing data";
            }
            return false;
        }
        /// <summary>
        /// Builds and shows the viewer on the UI thread, then reads its signed flag, signature list
        /// and certificate after the awaited UI call returns. Any exception is logged and yields an
        /// empty list, an empty certificate and false.
        /// </summary>
        public async Task<(List<string> sigB64, string certB64, bool result)> RunBrowserViewer(BkuCmdSign cmd, Smartcard smartcard, Window owner)
        {
            bool result = false;
            List<string> sigB64 = new List<string>();
            string certB64 = "";
            try
            {
                BrowserViewer browserViewer = null;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    browserViewer = new BrowserViewer(cmd, smartcard);
                    browserViewer.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    browserViewer.Topmost = true;

                    return App.ShowDialog(browserViewer, owner);
                });
                result = browserViewer.signed;
                sigB64 = browserViewer.sigList;
                certB64 = browserViewer.signingCertB64;
            }
            catch (Exception ex)
            {
                SolviDor.Logging.MetaLogging.Instance().LogError("Exception showing browser viewer", ex);
            }
            return (sigB64, certB64, result);
        }
    }

    /// <summary>
    /// Final command that does no card work; receiving it ends the session loop.
    /// </summary>
    public class BkuCmdStop : BaseCmdFinal
    { 
        public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
        {
            return true;
        }
    }
    public class BkuCmdRedirect : BaseCmdFinal
    {
        /// <summary>
        /// Read from the redirectUrl JSON field and handed out as the URL the controller redirects
        /// the browser to.
        /// </summary>
        [DataMember(Name = "redirectUrl")]
        public string? url { get; set; }

        public override string? redirectUrl
        {
            get { return url; }
        }

        public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
        {
            return true;
        }
    }

    public class BkuCmdResetCard : BaseCmd
    {
        public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
        {
            BkuRespResetCard brrc = new BkuRespResetCard();
            if (sc.resetCard(out string atr))
            {
                brrc.atr = atr;
                resp.responses.Add(brrc);
            }
            else
            {
                // Status 6 is the same literal code the controller sends for an unexpected error.
                resp.statusCode = 6;
                resp.errorMsg = "Error resetting card";
                return false;
            }
            return true;
        }
    }

    [DataContract]
    public class ApduCommand
    {
        [DataMember]
        public string apdu;
        [DataMember]
        public string expectedSW;
    }

    public class BkuCmdApdu : BaseCmd
    {
        [DataMember]
        public List<ApduCommand> apdus { get; set; } = new List<ApduCommand>();

        public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
        {
            // The response is added before the loop, so results gathered up to a failure still
            // reach the server.
            BkuRespApdu bra = new BkuRespApdu();
            resp.responses.Add(bra);
            foreach (ApduCommand apdu in apdus)
            {
                // Stops at the first APDU whose run fails, after recording its result; later APDUs
                // are not sent.
                bool ok = sc.runApdu(apdu.apdu, apdu.expectedSW, out string result, out string sw, out int rc);
                bra.results.Add(new ApduResult() { result = result, sw = sw, rc = rc });
                if (!ok)
                {
                    resp.statusCode = 6;
                    resp.errorMsg = "Error running APDU";
                    return false;
                }
            }
            return true;
        }
    }

    public class BkuCmdReadCertificate : BaseCmd
    {
        [DataMember]
        public int keyId { get; set; }

        public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
        {
            BkuRespReadCertificate brrc = new BkuRespReadCertificate();
            // keyId is cast to BKU_KEYID without a range check, and getCertificate's result
            // decides success.
            if (sc.getCertificate((BKU_KEYID)keyId, out string certificate))
            {
                brrc.certificate = certificate;
                resp.responses.Add(brrc);
            }
            else
            {
                resp.statusCode = 6;
                resp.errorMsg = "Error reading certificate";
                return false;
            }
            return true;
        }
    }

    public class BkuCmdReadIdLink : BaseCmd
    {
        public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
        {
            BkuRespReadIdLink brril = new BkuRespReadIdLink();
            if (sc.getIdLink(out string idLink))
            {
                brril.idLink = idLink;
                resp.responses.Add(brril);
            }
            else
            {
                resp.statusCode = 6;
                resp.errorMsg = "Error reading id link";
                return false;
            }
            return true;
        }
    }

    public class BkuCmdNop : BaseCmd
    {
        public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
        {
            // Acknowledges without touching the card.
            resp.responses.Add(new BkuRespNop());
            return true;
        }
    }

    public class BkuCmdReadChipId : BaseCmd
    {
        public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
        {
            BkuRespReadChipId brrci = new BkuRespReadChipId();
            if (sc.GetChipId(out string chipId))
            {
                brrci.chipId = chipId;
                // The chip type is optional: if it cannot be read, chipType stays null and the
                // chip id is still returned.
                if (sc.GetCardType(out BKU_CHIP_TYPE chipType))
                {
                    brrci.chipType = (int)chipType;
                }
                resp.responses.Add(brrci);
            }
            else
            {
                resp.statusCode = 6;
                resp.errorMsg = "Error reading chip id";
                return false;
            }
            return true;
        }
    }

    public class BkuCmdReadAllCards : BaseCmd
    {
        public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
        {
            BkuRespReadAllCards brrac = new BkuRespReadAllCards();
            // Always reports success and uses whatever list ReadAllCards returns.
            brrac.slots = sc.ReadAllCards();
            resp.responses.Add(brrac);
            return true;
        }
    }

    public class BkuCmdDeselectSlot : BaseCmd
    {
        public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
        {
            // Deselection always reports success.
            sc.deselectSlot();
            resp.responses.Add(new BkuRespDeselectSlot());
            return true;
        }
    }

    /// <summary>
    /// The JSON "type" of each command gives its command class
    /// </summary>
    public class BkuCmdConverter : JsonConverter
    {
        /// <summary>
        /// Only the declared BaseCmd type is claimed. The converter therefore handles each element
        /// of a BaseCmd list, and Populate on the concrete subclass does not re-enter it.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(BaseCmd);
        }

        /// <summary>
        /// With CanWrite false, serializing commands uses the default handling and WriteJson is not
        /// reached.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            // The whole object is buffered into a JObject so type can be read before the instance
            // exists; a missing type throws at the int cast.
            JObject jo = JObject.Load(reader);
            BaseCmd cmd = (BKU_CMD)(int)jo["type"] switch
            {
                BKU_CMD.STOP => new BkuCmdStop(),
                BKU_CMD.REDIRECT => new BkuCmdRedirect(),
                BKU_CMD.RESET_CARD => new BkuCmdResetCard(),
                BKU_CMD.APDU_COMMAND => new BkuCmdApdu(),
                BKU_CMD.SIGN => new BkuCmdSign(),
                BKU_CMD.READ_CERTIFICATE => new BkuCmdReadCertificate(),
                BKU_CMD.READ_ID_LINK => new BkuCmdReadIdLink(),
                BKU_CMD.NULL_OPERATION => new BkuCmdNop(),
                BKU_CMD.READ_CHIP_ID => new BkuCmdReadChipId(),
                BKU_CMD.READ_ALL_CARDS => new BkuCmdReadAllCards(),
                BKU_CMD.SELECT_SLOT => new BkuCmdSelectSlot(),
                BKU_CMD.DESELECT_SLOT => new BkuCmdDeselectSlot(),
                BKU_CMD.ACTIVATE_PIN => new BkuCmdActivatePin(),
                _ => throw new JsonSerializationException($"Unknown command type: {jo["type"]}")
            };
            // Copies the remaining JSON fields onto the chosen instance.
            serializer.Populate(jo.CreateReader(), cmd);
            return cmd;
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
    /// <summary>
    /// Binding model for the start parameters; BindRequired makes model binding fail when either
    /// value is missing.
    /// </summary>
    public class Start
    {
        [BindRequired]
        public string sessionid { get; set; }
        [BindRequired]
        public string cmdurl { get; set; }        
    }
    /// <summary>
    /// Serialized by the controller's Version action as the client identity.
    /// </summary>
    public class Version
    {
        public string client = "SolviDor Client";
        public string version = "1.0.0.0";
    }
}
