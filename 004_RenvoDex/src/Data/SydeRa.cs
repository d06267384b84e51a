using SolviDor.Logging;
using RenvoDex.Cards;
using RenvoDex.Forms;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.Icao;
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Headers;
using System.Reflection.Metadata;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Policy;

namespace RenvoDex.Data
{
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
        [DataMember(Name = "type")]
        public int Type { get; set; }
        [DataMember(Name = "id")]
        public int Id { get; set; }

        public BaseResp()
        {
        }

        public BaseResp(BKU_CMD type, int id)
        {
            Type = (int)type;
            Id = id;
        }
    }

    [DataContract]
    public class BkuRespApdu : BaseResp
    {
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
        public List<SlotData> slots = new List<SlotData>();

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
 
        public override bool run(Smartcard sc, BkuResp resp)
        {
            BkuRespSelectSlot brsz = new BkuRespSelectSlot();
            if (sc.selectSlot(slotId))
            {
                resp.responses.Add(brsz);
            }
            else
            {
                resp.statusCode = 6;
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
        public string Format { get; } = "pkcs1";

        public override bool run(Smartcard sc, BkuResp resp)
        {
            BkuRespSign brs = new BkuRespSign() { SignatureB64 = new List<string>() };

            //open selectCardDlg
            if (!sc.IsSelected)
            {
                SelectCardsDlg selectCardsDlg = new SelectCardsDlg(sc);
                selectCardsDlg.StartPosition = FormStartPosition.CenterScreen;
                selectCardsDlg.TopMost = true;
                if (selectCardsDlg.ShowDialog() != DialogResult.OK)
                {
                    resp.statusCode = 4;
                    resp.errorMsg = "Signer card not found";
                    return false;
                }
            }

            string sigResponse = null;
            string certResponse = null;
            DialogResult formResult = DialogResult.Cancel;
            try
            {
                //RefUrl whitelist
                List<string> refUrlWhitelist = new List<string> { "www.certvendor.example", "www.mobilesig.example", "test1.certvendor.example", "hs-abnahme.certvendor.example", "service.certvendor.example", "api.certvendor.example", "ca1.certvendor.example" };
                foreach (string url in RefUrl)
                {
                    string refUrl = new Uri(url).Host.ToLower();
                    bool isValid = false;
                    if (refUrlWhitelist.Contains(refUrl) || refUrl.EndsWith(".certvendor.example")) isValid = true;
                    if (!isValid)
                    {
                        resp.statusCode = 5;
                        resp.errorMsg = "RefURL not allowed";
                        return false;
                    }
                }

                //RunBrowserViewer
                RunBrowserViewer(this, sc, out sigResponse, out certResponse , out formResult);
                if (formResult == DialogResult.OK)
                {
                    brs.SignatureB64.Add(sigResponse);
                    brs.SigningCert = certResponse;
                    resp.responses.Add(brs);
                    return true;
                }
                else
                {
                    resp.statusCode = 4;
                    resp.errorMsg = "Sign failed";
                }
            }
            catch (Exception)
            {
                resp.statusCode = 4;
                resp.errorMsg = "Error signing data";
            }
            return false;
        }
        public void RunBrowserViewer(BkuCmdSign cmd, Smartcard smartcard , out string sigB64, out string certB64, out DialogResult result)
        {
            result = DialogResult.None;
            sigB64 = "";
            certB64 = "";
            try
            {
                BrowserViewer browserViewer = new BrowserViewer(cmd, smartcard);
                browserViewer.StartPosition = FormStartPosition.CenterScreen;
                browserViewer.TopMost = true;

                result = browserViewer.ShowDialog();
                sigB64 = browserViewer.sigList[0];
                certB64 = browserViewer.signingCertB64;
            }
            catch (Exception ex)
            {
                SolviDor.Logging.MetaLogging.Instance().LogError("Exception showing browser viewer", ex);
            }
        }
    }

    public class BkuCmdStop : BaseCmdFinal
    { 
        public override bool run(Smartcard sc, BkuResp resp)
        {
            return true;
        }
    }
    public class Start
    {
        [BindRequired]
        public string sessionid { get; set; }
        [BindRequired]
        public string cmdurl { get; set; }        
    }
    public class Version
    {
        public string client = "SolviDor Client";
        public string version = "1.0.0.0";
    }
}
