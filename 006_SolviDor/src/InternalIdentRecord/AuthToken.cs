using System;
using System.Xml;
using System.Collections.Generic;
using SolviDor.Xml;
using SolviDor.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolviDor.InternalIdentRecord
{
    ///<summary>
    /// a structure to hold all data we need for AuthToken
    ///</summary>
    public class AuthToken
    {

        ///<summary>
        ///a unique distinct token
        ///</summary>
        ///<remarks>
        ///AUTHENTICATE and TRANSMIT
        ///This distinct identification is GENERATED FROM SOLVIDOR at INIT-Call
        ///</remarks>
        public string DbToken { get; set; }


        ///<summary>
        ///legacy binding value.
        ///</summary>
        ///<remarks>
        ///AUTHENTICATE ONLY, individual elemenst for each type are obsolete, use 'Binding_Value' instead.
        ///
        ///ACOS (only approved till 30.12.2019): 
        ///This phone number has to be exactly the same you have used sending the first request to our Mobile Webservice.
        ///It is not allowed to setup a session without signing tusing the whole proccess with the same phone number.
        ///
        ///ACTIVEID:
        ///This number is private individual card identificiation string. Can be found on SolviDor smartcard documenation.
        ///
        ///CMSPCA (only approved till 30.12.2019): 
        ///Card sequence number (CSN,CSS,CSD).
        ///
        ///GEMEINDEAPP: 
        ///Private individual external card identificiation string. Can be found on SolviDor smartcard documenation.
        ///
        ///ONLYSIGN:
        ///Private individual external card identificiation string. Can be found on SolviDor smartcard documenation.
        ///If you have only a serial number write it as eSign-A.serialnumber instead of eSign-A only for this authentication.
        ///Example: eSign-A.a6g31d
        ///You can find the number between the brackets on the card.
        ///Example: eSign-A (a6g31d).
        ///
        ///WORDPRESS : 
        ///This string has to be exactly the same customer has received within the request e-mail sended by wordpress-webservice.
        ///It is the identificationnumberstring for this specific acrivation process.
        ///</remarks>
        [System.Obsolete("Use ProcessName")]
        public string BindTo { get; set; }

        ///<summary>
        ///Signer mobile number for ACOS process.
        ///</summary>
        ///<remarks>
        ///Format similar to a non-roaming international format, which can be dialed from abroad.
        ///
        ///Includes:
        ///- The international country code without prefix +
        ///  e.g.: 43 (Austria), 43 (Italy), 49 (Germany), 4370 (Liechtenstein), ‚Ä¶
        ///- The national prefix without leading 0
        ///  e.g. Austria: 664 (mobile communication), 1 (fixed network), ‚Ä¶
        ///- A representative digit block from the so-called "caller's own number"
        ///  with any necessary separator characters "space", "-" or "/" depending on the length of the number in
        ///  hand.
        ///</remarks>
        [System.Obsolete("Use BindingValue instead")]
        public string Binding_MobileNumber { get; set; }

        ///<summary>
        ///CINCSN for ACTIVEID process.
        ///</summary>
        ///<remarks>
        ///CINCSN - CIN(8) + CSN(2) do not include a - or space char.
        ///
        ///CIN is CardIssueNumber typically 8-digit after SolviDor smartcard.
        ///
        ///CSN is CardSequenceNumber typically 2-digit after SolviDor smartcard.
        ///</remarks>
        [System.Obsolete("Use BindingValue instead")]
        public string Binding_CINCSN { get; set; }

        ///<summary>
        ///CSN for CMSPCA (legacy) process.
        ///</summary>
        ///<remarks>
        ///CardSequenceNumber typically 2-digit after SolviDor smartcard.
        ///</remarks>
        [System.Obsolete("Use BindingValue instead")]
        public string Binding_CardSequenceNumber { get; set; }

        ///<summary>
        ///ExtCardNumber for ACOS process.
        ///</summary>
        ///<remarks>
        ///format: [A-Z][0-9][A-Z][0-9][A-Z][0-9]
        ///</remarks>
        [System.Obsolete("Use BindingValue instead")]
        public string Binding_AcosExtCardNumber { get; set; }

        ///<summary>
        ///ExtCardNumber for GEMEINDEAPP process.
        ///</summary>
        ///<remarks>
        ///external card number needed for GEMEINEAPP and ONLY-SIGN process.
        ///
        ///typically printed on the card
        ///</remarks>
        [System.Obsolete("Use BindingValue instead")]
        public string Binding_ExtCardNumber { get; set; }

        ///<summary>
        ///Ordernumber for WORDPRESS process.
        ///</summary>
        ///<remarks>
        ///format: A-nnnnnnnn must be typed including the leading "A-" prefix.
        ///
        ///received by email
        ///</remarks>
        [System.Obsolete("Use BindingValue instead")]
        public string Binding_Bestellnummer { get; set; }

        ///<summary>
        ///a distinct value of the server software/process (all)
        ///
        ///aka ReturnUrlSuccess
        ///</summary>
        ///<remarks>
        ///AUTHENTICATE ONLY
        ///The server would like to identify itself to us. We just return this value.
        ///This way it is possible to support several server processes (servers) by 1 client process.
        ///</remarks>
        [System.Obsolete("Use ResponseUrlSuccess")]
        public string ServerToken { get; set; }

        ///<summary>
        ///Complete URL to response data (server).
        ///</summary>
        ///<remarks>
        ///AUTHENTICATE and TRANSMIT
        ///URL to which we have to respond if the authentication of the signer was successful.
        ///We include a distinct token, which the server generated inside the initial init-call.
        ///
        ///aka ReturnUrlSuccess
        ///</remarks>
        [System.Obsolete("Use ResponseUrlSuccess")]
        public string ResponseUrl { get; set; }

        ///<summary>
        /// process name  (only SolviDor) // was
        ///
        ///which process the client wants to bind to i.e. ONLYSIGN
        /// a misleading process name for url creation.
        /// <c>
        /// EG: URL:
        ///        http://localhost:43344/api/AssignResult/ONLYSIGN/0f89345c2e64e4bf0f4b9176b5e46d5f
        ///</c>
        ///</summary>
        ///<remarks>
        ///AUTHENTICATE and TRANSMIT
        ///</remarks>
        [System.Obsolete("Use ResponseUrlSuccess")]
        public string ServerIdentification { get; set; }

        ///<summary>
        ///optional operator mailaddress.
        ///</summary>
        ///<remarks>
        ///AUTHENTICATE and TRANSMIT
        ///
        ///optional, will be empty in most cases
        ///
        ///Will be send with email after activation is done for operator tracking.
        ///
        ///Format should be like a normal e-mail address
        ///</remarks>
        public string EMailAddress { get; set; }


        ///<summary>
        ///optional signer metadata.
        ///</summary>
        ///<remarks>
        ///AUTHENTICATE ONLY
        ///</remarks>
        public Dictionary<string, string> Custom { get; set; } = new Dictionary<string, string>();

        ///<summary>
        /// AUTHENTICATE and TRANSMIT, used to open success/error process for signer- and operator process combinations task-driven
        ///</summary>
        ///<remarks>
        ///AUTHENTICATE and TRANSMIT
        ///</remarks>
        public string ResponseUrlSuccess { get; set; }

        ///<summary>
        /// AUTHENTICATE and TRANSMIT, used to open success/error process for signer- and operator process combinations task-driven
        ///</summary>
        ///<remarks>
        ///AUTHENTICATE and TRANSMIT
        ///</remarks>
        public string ResponseUrlError { get; set; }

        ///<summary>
        /// TRUE = signer will get processed over test CA, otherwise normal
        ///</summary>
        ///<remarks>
        ///AUTHENTICATE and TRANSMIT
        ///
        ///We switch from TEST-CA to PRODUCTIVE-CA: we remove this attribute.
        ///
        ///We support ONLY SMSG v1.2 and not the obsolete ZDA-Identification v1.3 or even lower.
        ///
        ///Lots of customers still using outdated test-system-certificates for their tests.
        ///As the ident-Service is using it's own test-server-certificates it can only work with one type (TEST or PROD).
        ///
        ///Per default TEST-CA is disabled (FALSE).
        ///</remarks>
        public bool TestCa { get; set; }

        ///<summary>
        /// Provides an optional suggestion for the signer UI language e.g. "de-at"
        ///</summary>
        ///<remarks>
        /// This feature is not supported by wordpress connecting to SolviDor services.
        ///
        /// AUTHENTICATE and TRANSMIT
        ///
        /// If the value is empty or null, the server will automatically decide the user's UI language based on the a) HTTP request header (user browser setting), and b) the locale of the end user terminal if applicable.
        /// If the value is not empty, the server will display the specified UI language to the signer. Unless the specified language code is completely wrong (invalid/non-existent), in which case the server will fall back to the regular language determination based on (a) and (b) above.
        ///
        ///Has to match the official ISO format which SolviDor Language or Design still supports (ISO 639-1 alpha-2, lowercase e.g. "de-at")
        ///</remarks>
        public string Language { get; set; }

        ///<summary>
        /// Provides a mechanism to define HTML and CSS attributes for the signer UI.
        ///</summary>
        ///<remarks>
        /// This feature is not supported by wordpress connecting to SolviDor services.
        ///
        /// AUTHENTICATE and TRANSMIT
        ///
        /// If the value is empty or null, the server will render the default UI (as used by MSIDINIT)
        /// If the value is not empty, the server will fetch the corresponding Design.XML file from its relative storage path (eID/Shared/Images/$XMLDESIGN/Design.XML) and use it to create and render the HTML and CSS for the signer UI. If the server cannot find the Design.XML file, it will render the default UI (as used by MSIDINIT)
        ///
        /// Name of corresponding Design file
        /// </remarks>
        public string Design { get; set; }

        ///<summary>
        /// name of our process tha client wants to open
        ///</summary>
        ///<remarks>
        ///AUTHENTICATE and TRANSMIT
        ///
        ///The client will provide a process name and a process number that should help us to identify what process the client needs.
        ///
        ///Backward compatibility to decide between signer/operator process.
        ///
        ///If you use the userCode itself, you don't need to use this property.
        ///
        ///Value = available process number from signer/operator process list.
        ///</remarks>
        public string ProcessName { get; set; }


        ///<summary>
        /// value of binding. All related SolviDor Identify binding types.
        ///</summary>
        ///<remarks>
        ///AUTHENTICATE ONLY,
        ///
        ///ACOS (only approved till 30.12.2019):
        ///This phone number has to be exactly the same you have used sending the first request to our Mobile Webservice.
        ///It is not allowed to setup a session without signing tusing the whole proccess with the same phone number.
        ///
        ///ACTIVEID:
        ///This number is private individual card identificiation string. Can be found on SolviDor smartcard documenation.
        ///
        ///CMSPCA (only approved till 30.12.2019):
        ///Card sequence number (CSN,CSS,CSD).
        ///
        ///GEMEINDEAPP:
        ///Private individual external card identificiation string. Can be found on SolviDor smartcard documenation.
        ///
        ///ONLYSIGN:
        ///Private individual external card identificiation string. Can be found on SolviDor smartcard documenation.
        ///If you have only a serial number write it as eSign-A.serialnumber instead of eSign-A only for this authentication.
        ///Example: eSign-A.a6g31d
        ///You can find the number between the brackets on the card.
        ///Example: eSign-A (a6g31d).
        ///
        ///WORDPRESS :
        ///This string has to be exactly the same customer has received within the request e-mail sended by wordpress-webservice.
        ///It is the identificationnumberstring for this specific acrivation process.
        /// </remarks>
        public string BindingValue { get {
                // An explicit value wins only when it holds non-whitespace text. Otherwise the
                // first non-blank legacy field is returned in this fixed order, and "" when all
                // are blank. Example: with no explicit value, Binding_CINCSN "1234567801" and
                // Binding_Bestellnummer "A-00000001", the result is "1234567801". Both serializers
                // write this derived value, so after a round trip it becomes the explicit value.
                if (!string.IsNullOrWhiteSpace(m_BindingValue))
                {
                    return m_BindingValue;
                }
                if (!string.IsNullOrWhiteSpace(Binding_MobileNumber))
                {
                    return Binding_MobileNumber;
                }
                else if (!string.IsNullOrWhiteSpace(Binding_CINCSN))
                {
                    return Binding_CINCSN;
                }
                else if (!string.IsNullOrWhiteSpace(Binding_CardSequenceNumber))
                {
                    return Binding_CardSequenceNumber;
                }
                else if (!string.IsNullOrWhiteSpace(Binding_AcosExtCardNumber))
                {
                    return Binding_AcosExtCardNumber;
                }
                else if (!string.IsNullOrWhiteSpace(Binding_ExtCardNumber))
                {
                    return Binding_ExtCardNumber;
                }
                else if (!string.IsNullOrWhiteSpace(Binding_Bestellnummer))
                {
                    return Binding_Bestellnummer;
                }
                return "";
        } set  {
                m_BindingValue = value;
        } }
        /// <summary>
        /// Unknown stands for "not set" and is what makes BindingType derive its value.
        /// </summary>
        private eBindingType m_BindingType = eBindingType.Unknown;
        private string m_BindingValue;

        ///<summary>
        ///Explicit name of the SolviDor Identify process.
        ///
        ///Get retrieved by pV2/qV2 calls.
        ///
        ///Used in cooperation with Ident-API v1.2.0 PLUS
        ///</summary>
        [System.Obsolete("Use Process")]
        public Binding Binding { get {
                // Only Acos and Unknown map to a Binding of their own; every other process reports
                // Mobile.
                if(Process == eProcess.Acos)
                {
                    return Binding.Acos;
                }else if(Process == eProcess.Unknown)
                {
                    return Binding.Unknown;
                }
                return Binding.Mobile;

        }  }

        ///<summary>
        ///Explicit name of the SolviDor Identify process.
        ///
        ///Get retrieved by pV2/qV2 calls.
        ///
        ///Used in cooperation with Ident-API v1.2.0 PLUS
        ///</summary>
        public eProcess Process { get {
                // Not stored: it is recomputed on every read from ProcessName and BindTo, so
                // changing either one changes Process and the obsolete Binding together.
                return InternalHelper.NameToType(ProcessName,BindTo);

        }  }

        ///<summary>
        ///Specific binding type connected to a authtoken
        ///Get retrieved by pV2/qV2 calls.
        ///
        ///Used in cooperation with Ident-API v1.2.0 PLUS
        ///</summary>
        public eBindingType BindingType { get {
                // A stored type wins unless it is Unknown, so assigning Unknown brings back the
                // derivation from the legacy fields. Both the ACOS and the GEMEINDEAPP card number
                // fields map to ExtCardNumber.
                if (eBindingType.Unknown != m_BindingType)
                {
                    return m_BindingType;//as user set it
                }
                if (!string.IsNullOrWhiteSpace(Binding_MobileNumber))
                {
                    return eBindingType.MobilePhoneNumber;
                } else if (!string.IsNullOrWhiteSpace(Binding_CINCSN))
                {
                    return eBindingType.CINCSN;
                } else if (!string.IsNullOrWhiteSpace(Binding_AcosExtCardNumber))
                {
                    return eBindingType.ExtCardNumber;
                }
                else if (!string.IsNullOrWhiteSpace(Binding_ExtCardNumber))
                {
                    return eBindingType.ExtCardNumber;
                }
                else if (!string.IsNullOrWhiteSpace(Binding_Bestellnummer))
                {
                    return eBindingType.ActivationCode;
                }
                return eBindingType.Unknown;
        } set {
                m_BindingType = value;
        } }




        ///<summary>
        ///Outdated - standard ctor.
        ///</summary>
        public AuthToken()
        {
            // The legacy binding fields start as "" so the BindingValue and BindingType fallbacks
            // see blanks. Design, ProcessName and the two response URLs stay null.
            BindTo = "";
            Binding_MobileNumber="";
            Binding_CINCSN="";
            Binding_CardSequenceNumber="";
            Binding_AcosExtCardNumber="";
            Binding_ExtCardNumber="";
            Binding_Bestellnummer="";
            ServerToken="";
            ResponseUrl="";
            ServerIdentification="";
            EMailAddress = "";
            Custom = new Dictionary<string, string>();
            DbToken = "";
            TestCa = false;
            Language = "";
        }


        ///<summary>
        /// create XML-Serialization of current instance data
        ///</summary>
        [System.Obsolete("use ToString")]
        public string ToXml()
        {
            return ToString();
        }

        ///<summary>
        /// create XML-Serialization of current instance data
        ///</summary>
        public override string ToString()
        {
            // Produces the full XML form with every field, DbToken included, so formatting or
            // logging a token emits all of it.
            AuthTokenXmlSerializer ser = new AuthTokenXmlSerializer(this);
            return ser.ToXml();
        }

        ///<summary>
        /// parse an AuthToken instance as XML (or JSON)
        ///</summary>
        public bool Parse(string record)
        {

            // The format is chosen by the first non-whitespace character. A '<' means XML;
            // anything else, including an empty string, goes to the JSON path, which fails and
            // returns false. A null record throws here instead of returning false. Both paths
            // return false without changing this instance; on success they overwrite its fields in
            // place.
            if (record.Trim().StartsWith("<"))
            {
                AuthTokenXmlSerializer ser1 = new AuthTokenXmlSerializer(this);
                return ser1.Parse(record);
            }
            AuthTokenJsonSerializer ser = new AuthTokenJsonSerializer(this);
            return ser.Parse(record);
        }

        /// <summary>
        /// Handles JSON serialization and deserialization of the authorization token.
        /// </summary>
        internal class AuthTokenJsonSerializer
        {
            private readonly AuthToken m_token;

            public AuthTokenJsonSerializer(AuthToken token)
            {
                m_token = token;
            }

            /// <summary>
            /// Shared by writing and reading. Nulls are left out when writing, so a token built by
            /// the default constructor omits Design, ProcessName and both response URLs.
            /// BindingValue is still written because its getter returns "" rather than null.
            /// </summary>
            private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
            {
                WriteIndented = false,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            public string ToJson()
            {
                var model = new AuthTokenModel
                {
                    DbToken = m_token.DbToken,
                    TestCa = m_token.TestCa,
                    EMailAddress = m_token.EMailAddress,
                    Language = m_token.Language,
                    Design = m_token.Design,
                    BindingValue = m_token.BindingValue,
                    ProcessName = m_token.ProcessName,
                    ResponseUrlSuccess = m_token.ResponseUrlSuccess,
                    ResponseUrlError = m_token.ResponseUrlError
                };

                model.Custom.Clear();
                // Entries are copied so the model does not share the token's dictionary.
                foreach (var kvp in m_token.Custom)
                {
                    model.Custom[kvp.Key] = kvp.Value;
                }

                return JsonSerializer.Serialize(model, Options);
            }

            public bool Parse(string json)
            {
                try
                {
                    // With these options property names match case-sensitively, so a key such as
                    // "dbToken" does not bind and the DbToken check below rejects the record.
                    // Strings that are missing stay null here, unlike the XML path, which yields
                    // "".
                    var model = JsonSerializer.Deserialize<AuthTokenModel>(json, Options);
                    // An empty DbToken is rejected here, while the XML path accepts an empty
                    // DbToken element as long as the element exists.
                    if (model == null || string.IsNullOrEmpty(model.DbToken))
                    {
                        return false;
                    }

                    // JSON carries only the newer fields. The obsolete Binding_* fields, BindTo,
                    // ServerToken, ResponseUrl and ServerIdentification keep whatever this
                    // instance already held.
                    m_token.DbToken = model.DbToken;
                    m_token.TestCa = model.TestCa;
                    m_token.EMailAddress = model.EMailAddress;
                    m_token.Language = model.Language;
                    m_token.Design = model.Design;
                    m_token.BindingValue = model.BindingValue;
                    m_token.ProcessName = model.ProcessName;
                    m_token.ResponseUrlSuccess = model.ResponseUrlSuccess;
                    m_token.ResponseUrlError = model.ResponseUrlError;

                    // Replaces rather than merges, so keys left over from earlier state do not
                    // survive a parse.
                    m_token.Custom.Clear();
                    foreach (var kvp in model.Custom)
                    {
                        m_token.Custom[kvp.Key] = kvp.Value;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError("Exception", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Handles XML serialization and deserialization of the authorization token.
        /// </summary>
        internal class AuthTokenXmlSerializer
        {

            private AuthToken m_token;

            public AuthTokenXmlSerializer(AuthToken token)
            {
                m_token = token;
            }

            ///<summary>
            /// serialize instance data to xml
            ///</summary>
            public string ToXml()
            {
                SafeXmlDocument doc = new SafeXmlDocument();

                // Every field is written even when it is empty, because AppendNode turns null into
                // an empty element. A reader therefore always finds the tag and gets "" rather
                // than null.
                XmlElement ss = doc.CreateElement("AuthToken");
                doc.AppendChild(ss);

                AppendNode(doc, m_token.DbToken, "DbToken");

                AppendNode(doc, m_token.BindTo, "BindTo");
                AppendNode(doc, m_token.Binding_MobileNumber, "Binding_MobileNumber");
                AppendNode(doc, m_token.Binding_CINCSN, "Binding_CINCSN");
                AppendNode(doc, m_token.Binding_CardSequenceNumber, "Binding_CardSequenceNumber");
                AppendNode(doc, m_token.Binding_AcosExtCardNumber, "Binding_AcosExtCardNumber");
                AppendNode(doc, m_token.Binding_ExtCardNumber, "Binding_ExtCardNumber");
                AppendNode(doc, m_token.Binding_Bestellnummer, "Binding_Bestellnummer");

                AppendNode(doc, m_token.ServerToken, "ServerToken");
                AppendNode(doc, m_token.ResponseUrl, "ResponseUrl");
                AppendNode(doc, m_token.ServerIdentification, "ServerIdentification");

                // Written as "True" or "False". On reading, Boolean.TryParse accepts either case,
                // and any other text falls back to false.
                AppendNode(doc, m_token.TestCa.ToString(), "TestCa");
                AppendNode(doc, m_token.EMailAddress, "EMailAddress");
                AppendNode(doc, m_token.Language, "Language");
                AppendNode(doc, m_token.Design, "Design");
                AppendNode(doc, m_token.ResponseUrlSuccess, "ResponseUrlSuccess");
                AppendNode(doc, m_token.ResponseUrlError, "ResponseUrlError");
                AppendNode(doc, m_token.BindingValue, "BindingValue");
                AppendNode(doc, m_token.ProcessName, "ProcessName");
                // The custom element is written only when there are entries. Each entry becomes a
                // value element with its key in the Name attribute.
                if (m_token.Custom.Count > 0)
                {
                    XmlElement cus = doc.CreateElement("custom");
                    ss.AppendChild(cus);
                    foreach (string k in m_token.Custom.Keys)
                    {
                        XmlElement val = AppendNode(doc, cus, m_token.Custom[k], "value");
                        if (val != null)
                        {
                            XmlAttribute xa = doc.CreateAttribute("Name");
                            xa.Value = k;
                            val.Attributes.Append(xa);
                        }
                    }
                }

                return doc.OuterXml;
            }

            ///<summary>
            /// append a simple xml node to document root
            ///</summary>
            private XmlElement AppendNode(XmlDocument doc, string value, string name)
            {
                return AppendNode(doc, doc.DocumentElement, value, name);
            }

            ///<summary>
            /// append a simple xml node
            ///</summary>
            private XmlElement AppendNode(XmlDocument doc, XmlElement parent, string value, string name)
            {
                XmlElement xe = null;
                if (value == null)
                    value = "";
                xe = doc.CreateElement(name);
                XmlText xt = doc.CreateTextNode(value);
                xe.AppendChild(xt);

                parent.AppendChild(xe);
                return xe;
            }


            ///<summary>
            /// parse an AuthToken instance as XML
            ///</summary>
            public bool Parse(string record)
            {


                SafeXmlDocument doc = new SafeXmlDocument();
                try
                {
                    // A malformed document is logged and reported as false, with the token left
                    // unchanged.
                    doc.LoadXml(record);
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError("Exception", ex);
                    return false;
                }

                bool par = Parse(doc);
                doc = null;//free memory

                return par;
            }

            ///<summary>
            /// parse a service ident as XML document
            ///</summary>
            private bool Parse(XmlDocument doc)
            {
                XmlElement root = doc.DocumentElement;
                if (root == null)
                {
                    return false;
                }

                // Compared by local name and case-sensitively, so a prefixed root still passes but
                // "authtoken" does not.
                if (string.Compare(root.LocalName, "AuthToken") != 0)
                {
                    return false;
                }

                string val;

                // An element that is present but empty still counts as found and gives DbToken "".
                // A missing element stops the parse before any field is changed.
                if (GetRequ(root, "DbToken", out val))
                {
                    m_token.DbToken = val;
                }
                else
                {
                    MetaLogging.Instance().LogError("missing DbToken");
                    return false;
                }

                m_token.BindTo = GetOpt(root, "BindTo");
                m_token.Binding_MobileNumber = GetOpt(root, "Binding_MobileNumber");
                m_token.Binding_CINCSN = GetOpt(root, "Binding_CINCSN");
                m_token.Binding_CardSequenceNumber = GetOpt(root, "Binding_CardSequenceNumber");
                m_token.Binding_AcosExtCardNumber = GetOpt(root, "Binding_AcosExtCardNumber");
                m_token.Binding_ExtCardNumber = GetOpt(root, "Binding_ExtCardNumber");
                m_token.Binding_Bestellnummer = GetOpt(root, "Binding_Bestellnummer");

                m_token.ServerToken = GetOpt(root, "ServerToken");
                m_token.ResponseUrl = GetOpt(root, "ResponseUrl");
                m_token.ServerIdentification = GetOpt(root, "ServerIdentification");

                string tmp = GetOpt(root, "TestCa");
                bool test_ca;
                // A missing TestCa element gives "", which fails TryParse and yields false.
                if (Boolean.TryParse(tmp, out test_ca))
                {
                    m_token.TestCa = test_ca;
                }
                else
                {
                    m_token.TestCa = false;
                }

                m_token.EMailAddress = GetOpt(root, "EMailAddress");
                m_token.Language = GetOpt(root, "Language");
                m_token.Design = GetOpt(root, "Design");
                m_token.ResponseUrlSuccess = GetOpt(root, "ResponseUrlSuccess");
                m_token.ResponseUrlError = GetOpt(root, "ResponseUrlError");
                m_token.BindingValue = GetOpt(root, "BindingValue");
                m_token.ProcessName = GetOpt(root, "ProcessName");

                // Cleared first, so a document without a custom element leaves Custom empty.
                m_token.Custom.Clear();
                // GetElementsByTagName searches all descendants, so the first custom element at
                // any depth is used. Any child element counts, not only value. A missing Name
                // attribute gives the key "", and a repeated name keeps the last value.
                XmlNodeList fileNodes = root.GetElementsByTagName("custom");
                if (fileNodes != null && fileNodes.Count >= 1 && fileNodes[0] != null)
                {
                    XmlElement cname = (XmlElement)fileNodes[0];
                    foreach (XmlNode n in cname.ChildNodes)
                    {
                        if (n.NodeType == XmlNodeType.Element)
                        {
                            XmlElement xe = (XmlElement)n;
                            string key = xe.GetAttribute("Name");
                            string str_val = "";
                            // Only the first child node's value is taken; an element with no
                            // content gives "".
                            if (xe.FirstChild != null)
                            {
                                str_val = xe.FirstChild.Value;
                            }
                            if (!m_token.Custom.ContainsKey(key))
                                m_token.Custom.Add(key, str_val);
                            else
                                m_token.Custom[key] = str_val;
                        }
                    }
                }
                return true;
            }
            ///<summary>
            /// get an option value from an xml node
            ///</summary>
            private bool GetRequ(XmlElement ident, string name, out string val)
            {
                val = "";
                // Matches descendants at any depth and takes the first in document order;
                // InnerText joins all nested text.
                XmlNodeList fileNodes = ident.GetElementsByTagName(name);
                if (fileNodes == null || fileNodes.Count < 1)
                {
                    return false;
                }

                val = fileNodes[0].InnerText;

                return true;
            }

            ///<summary>
            /// get an option value from an xml node
            ///</summary>
            private string GetOpt(XmlElement ident, string name)
            {
                string val = "";
                // Same lookup as GetRequ, but absence is not an error and gives "".
                XmlNodeList fileNodes = ident.GetElementsByTagName(name);
                if (fileNodes != null && fileNodes.Count >= 1)
                {
                    val = fileNodes[0].InnerText;
                }

                return val;
            }
        }
    }

    /// <summary>
    /// The JSON form. It has no legacy binding fields; BindingValue carries whatever the AuthToken
    /// getter derived.
    /// </summary>
    internal class AuthTokenModel
    {
        public string DbToken { get; set; }
        public bool TestCa { get; set; }
        public string EMailAddress { get; set; }
        public string Language { get; set; }
        public string Design { get; set; }
        public string BindingValue { get; set; }
        public string ProcessName { get; set; }
        public string ResponseUrlSuccess { get; set; }
        public string ResponseUrlError { get; set; }
        /// <summary>
        /// Custom has no setter; Populate lets the deserializer fill the existing dictionary
        /// instead of skipping the property.
        /// </summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public Dictionary<string, string> Custom { get; } = new Dictionary<string, string>();
    }
    /// <summary>
    /// Legacy class for XML auth token model
    /// </summary>
    [Obsolete("Use AuthToken instead.")]
    public sealed class AuthTokenXml : AuthToken
    {

    }
}
