/*
 * Talks to remote services with SOAP-style XML. AuthenticationData posts a SAML artifact to a
 * given URI and reads person identity and signer certificate fields from the reply. ReadMoaIdSite
 * downloads an HTML page and cuts hidden form values out of a marked div with plain string search.
 * SignatureVerification wraps a signed document in a verification request, sends it over a raw
 * socket with a hand-built HTTP/1.0 header, and fills a SignatureStatus from the returned codes.
 * SignatureStatus starts with every flag true and every code at -1, so CheckOk passes only after a
 * reply sets all three codes to 0.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using SolviDor.Logging;
using SolviDor.Xml;

namespace SolviDor.Moa
{
    /// <summary>
    /// Holds the result of one artifact exchange. ParseResponse fills the fields during DoRequest,
    /// and they stay null until then. A false return can still leave some of them set from a partly
    /// parsed reply.
    /// </summary>
    public class AuthenticationData
    {
        /// <summary>
        /// Taken from the value child of the person's identification element. The type companion
        /// below comes from that element's type child.
        /// </summary>
        private string m_wbpk;
        private string m_wbpktype;
        /// <summary>
        /// FamilyName is the familyname element's text. FamilyNamePrimary is the value of that
        /// element's first attribute, cleared to empty when it reads "undefined".
        /// </summary>
        private string m_FamilyName;
        private string m_FamilyNamePrimary;
        private string m_GivenName;
        /// <summary>
        /// Parsed from a hyphen-separated year-month-day string. It stays at default(DateTime)
        /// until a parse reaches the date step.
        /// </summary>
        private DateTime m_DateOfBirth;

        /// <summary>
        /// These four come from the first matching dsig or etsi element anywhere in the reply, not
        /// only inside the person element.
        /// </summary>
        private string m_X509Certificate;
        private string m_X509IssuerName;
        private string m_X509SerialNumber;
        private string m_SigningTime;

        /// <summary>
        /// Raw reply text. It is stored before parsing, so it is available even when DoRequest
        /// returns false.
        /// </summary>
        private string m_AuthenticationResponse;

        public AuthenticationData()
        {
        }

        /// <summary>
        /// Builds a SOAP envelope that carries a SAML 1.0 Request; the artifact is its only
        /// variable part. The issue instant and request id are fixed literals.
        /// SecurityElement.Escape replaces &amp;, &lt;, &gt;, quotes and apostrophes, so an
        /// artifact containing them cannot break the markup.
        /// </summary>
        private string PrepareXmlDoc(string SAMLArtifact)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<?xml version='1.0' encoding='UTF-8'?>\r\n"
                + "<soapenv:Envelope xmlns:soapenv='http://schemas.xmlsoap.org/soap/envelope/'>\r\n"
                + "<soapenv:Body>\r\n"
                + "<samlp:Request IssueInstant='2003-01-01T00:00:00+02:00' MajorVersion='1' MinorVersion='0' RequestID='1234567890' xmlns:samlp='urn:oasis:names:tc:SAML:1.0:protocol'>\r\n"
                + "<samlp:AssertionArtifact>");
            sb.Append(SecurityElement.Escape(SAMLArtifact));
            sb.Append("</samlp:AssertionArtifact>\r\n</samlp:Request>\r\n"
                + "</soapenv:Body>\r\n"
                + "</soapenv:Envelope>");
            return sb.ToString();
        }

        /// <summary>
        /// Posts the envelope to uri, stores the reply text, then parses it. Returns true only when
        /// parsing succeeded and the given name, family name and both identification values are
        /// non-empty. Errors from GetRequestStream or GetResponse are not caught here and reach the
        /// caller. This includes a non-success HTTP status, which GetResponse raises as a
        /// WebException.
        /// </summary>
        public bool DoRequest(string SAMLArtifact, string uri)
        {
            string xml = PrepareXmlDoc(SAMLArtifact);

            HttpWebRequest hwr = (HttpWebRequest) WebRequest.Create(uri);
            // An empty quoted SOAPAction header, since SOAP 1.1 over HTTP expects the header to be
            // present even without a specific action.
            hwr.Headers.Add("SOAPAction", "\"\"");
            hwr.ContentType = "text/xml;charset=\"utf-8\"";
            hwr.Accept = "text/xml";
            hwr.Method = "POST";

            // The whole body is written and the stream closed before GetResponse, which is the
            // call that completes the exchange.
            Stream s = hwr.GetRequestStream();
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(xml);
            s.Write(bytes, 0, bytes.Length);
            s.Close();

            WebResponse webres = hwr.GetResponse();// webException

            s = webres.GetResponseStream();
            StreamReader sr = new StreamReader(s);
            string response = sr.ReadToEnd();
            sr.Close();
            s.Close();


            m_AuthenticationResponse = response;

            // Any exception thrown while parsing becomes a false return instead of propagating,
            // for example a matched element with no text child or a malformed date.
            try
            {
                if (!ParseResponse(response))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }

            if (m_GivenName.Length > 0
                && m_FamilyName.Length > 0
                && m_wbpk.Length > 0
                && m_wbpktype.Length > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Loads the reply, finds the first pr:Person element by qualified tag name, and scans its
        /// direct child elements by case-insensitive local name. Identification and name are then
        /// read from their own children, and both are required. Signer certificate details come
        /// from document-wide searches afterwards. Several malformed inputs throw instead of
        /// returning false, and DoRequest catches them.
        /// </summary>
        private bool ParseResponse(string input)
        {
            string dob = "";
            XmlNode idnode = null;
            XmlNode namenode = null;

            SafeXmlDocument doc = new SolviDor.Xml.SafeXmlDocument();
            try
            {
                // Trim removes leading whitespace; an XML declaration that is not at the very
                // start of the text fails to load.
                doc.LoadXml(input.Trim());
            }
            catch (Exception)
            {
                return false;
            }
            if (doc == null)
                return false;

            // Matching uses the qualified name including the pr prefix. Indexing an empty node
            // list gives null rather than throwing, which the next check relies on.
            XmlNode person = doc.GetElementsByTagName("pr:Person")[0];
            if (person == null)
                return false;

            // When a child element name repeats, the last occurrence wins for identification, name
            // and date of birth alike.
            foreach (XmlNode node in person.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    string name = node.LocalName;
                    if (name.Equals("identification", StringComparison.CurrentCultureIgnoreCase) == true)
                    {
                        idnode = node;
                    }
                    else if (name.Equals("name", StringComparison.CurrentCultureIgnoreCase) == true)
                    {
                        namenode = node;
                    }
                    else if (name.Equals("dateofbirth", StringComparison.CurrentCultureIgnoreCase) == true)
                    {
                        dob = node.ChildNodes[0].Value;
                    }
                }
            }

            if (idnode == null)
                return false;

            foreach (XmlNode node in idnode.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    string name = node.LocalName;
                    if (name.Equals("value", StringComparison.CurrentCultureIgnoreCase) == true)
                    {
                        m_wbpk = node.ChildNodes[0].Value;
                    }
                    else if (name.Equals("type", StringComparison.CurrentCultureIgnoreCase) == true)
                    {
                        m_wbpktype = node.ChildNodes[0].Value;
                    }
                }
            }

            if (namenode == null)
                return false;
            foreach (XmlNode node in namenode.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    string name = node.LocalName;
                    if (name.Equals("givenname", StringComparison.CurrentCultureIgnoreCase) == true)
                    {
                        m_GivenName = node.ChildNodes[0].Value;
                    }
                    else if (name.Equals("familyname", StringComparison.CurrentCultureIgnoreCase) == true)
                    {
                        m_FamilyName = node.ChildNodes[0].Value;
                        // Attributes[0] is whichever attribute comes first on familyname; it is
                        // not looked up by name.
                        m_FamilyNamePrimary = node.Attributes[0].Value;
                    }
                }
            }
            // An "undefined" marker becomes an empty string, so callers get either a real value or
            // empty.
            if (m_FamilyNamePrimary.Equals("undefined", StringComparison.CurrentCultureIgnoreCase) == true)
                m_FamilyNamePrimary = "";

            // Expects year-month-day separated by hyphens, so "1975-03-09" gives 1975, 3 and 9.
            // Without a dateofbirth element, dob stays empty, Convert.ToInt32 on the empty piece
            // throws, and DoRequest reports false.
            string[] dobstring1 = dob.Split('-');
            m_DateOfBirth = new DateTime(Convert.ToInt32(dobstring1[0]), Convert.ToInt32(dobstring1[1]), Convert.ToInt32(dobstring1[2]));

            //---------------------------------------------

            idnode = doc.GetElementsByTagName("dsig:X509Certificate")[0];
            // The identification node is no longer needed, so the variable is reused for each
            // document-wide lookup, taking the first match in document order. A missing
            // certificate, issuer name or serial number fails the parse.
            if (idnode == null)
                return false;
            m_X509Certificate = idnode.ChildNodes[0].Value;

            idnode = doc.GetElementsByTagName("dsig:X509IssuerName")[0];
            if (idnode == null)
                return false;
            m_X509IssuerName = idnode.ChildNodes[0].Value;

            idnode = doc.GetElementsByTagName("dsig:X509SerialNumber")[0];
            if (idnode == null)
                return false;
            m_X509SerialNumber = idnode.ChildNodes[0].Value;

            idnode = doc.GetElementsByTagName("etsi:SigningTime")[0];//SigningTime is optional
            // Absence is recorded as an empty string rather than null, so callers can test Length.
            if (idnode == null)
                m_SigningTime = "";
            else
                m_SigningTime = idnode.ChildNodes[0].Value;

            //---------------------------------------------

            return true;
        }

        public string WBPK { get { return m_wbpk; } }
        public string WBPKType { get { return m_wbpktype; } }
        public string GivenName { get { return m_GivenName; } }
        public string FamilyName { get { return m_FamilyName; } }
        /// <summary>
        /// Returns an empty string when the reply marked the primary family name as undefined.
        /// </summary>
        public string GetFamilyNamePrimary() { return this.m_FamilyNamePrimary; }
        /// <summary>
        /// DateTime.MinValue until a parse reaches the date step.
        /// </summary>
        public DateTime DateOfBirth { get { return m_DateOfBirth; } }
        public string X509Certificate { get { return m_X509Certificate; } }
        public string X509IssuerName { get { return m_X509IssuerName; } }
        public string X509SerialNumber { get { return m_X509SerialNumber; } }
        public string SigningTime { get { return m_SigningTime; } }
        public string AuthenticationResponse { get { return m_AuthenticationResponse; } }


    }

    /// <summary>
    /// Downloads a page and extracts three hidden form field values from inside a marked div. The
    /// action target is set in the constructor. errorstr carries the reason for the last failure.
    /// </summary>
    public class ReadMoaIdSite
    {
        /// <summary>
        /// Set once in the constructor to a loopback HTTPS endpoint; nothing else in this class
        /// changes it.
        /// </summary>
        public String action;
        public String XmlRequest;
        public String DataUrl;
        public String PushInfobox;
        /// <summary>
        /// Empty after construction. LoadWebSite overwrites it on exceptions and ParseWebSite on
        /// missing values, but a later success does not clear it.
        /// </summary>
        public String errorstr;

        public ReadMoaIdSite()
        {
            action = "https://127.0.0.1:3496/https-security-layer-request";
            errorstr = "";
        }

        /// <summary>
        /// Pages of five characters or fewer are rejected before parsing. This includes the empty
        /// string LoadWebSite returns on any error, in which case errorstr already holds the
        /// exception text.
        /// </summary>
        public bool LoadFromUrl(string url)
        {
            string web = LoadWebSite(url);
            if (web.Length <= 5)
                return false;

            return ParseWebSite(web);
        }

        private string LoadWebSite(string url)
        {
            StreamReader sr;
            string web = "";
            try
            {
                WebRequest myRequest = WebRequest.Create(url);
                // DefaultCredentials supplies the current security context's identity to servers
                // that ask for integrated authentication.
                myRequest.Credentials = CredentialCache.DefaultCredentials;

                WebResponse myResponse = myRequest.GetResponse();
                Stream istream = myResponse.GetResponseStream();
                sr = new StreamReader(istream, Encoding.ASCII);

                web = sr.ReadToEnd();
                sr.Close();
            }
            catch (Exception e)
            {
                // The message and stack trace are joined into errorstr, and the empty return then
                // makes LoadFromUrl fail.
                this.errorstr = e.Message + " " + e.StackTrace;
                web = "";
            }
            return web;
        }

        /// <summary>
        /// Returns the text between the first occurrence of before and the next occurrence of
        /// after, or empty when either marker is missing. Example: input "a[xy]b" with before "["
        /// and after "]" gives pos1 = 1 + 1 = 2 and pos2 = 4, so Substring(2, 2) is "xy".
        /// IndexOf(string) compares using the current culture.
        /// </summary>
        private string ReadValue(string input, string before, string after)
        {
            int pos1;
            int pos2;
            string res;

            pos1 = input.IndexOf(before);
            if (pos1 < 0)
                return "";
            pos1 = pos1 + before.Length;

            pos2 = input.IndexOf(after, pos1);
            if (pos2 < 0)
                return "";

            res = input.Substring(pos1, (pos2 - pos1));
            return res;
        }

        private bool ParseWebSite(string input)
        {
            // The hidden inputs are searched only inside the first matching div, up to its first
            // closing div tag, so a nested div cuts the section short. Without the div the section
            // is empty, every value below becomes empty, and the length check fails.
            string section = ReadValue(input, "<div align=\"specialaction\">", "</div>");
            // Each value runs from the opening quote to the next double quote, so the attribute
            // text is taken verbatim without decoding HTML entities.
            this.XmlRequest = ReadValue(section, "<input type=\"hidden\" name=\"XMLRequest\" value=\"", "\"");
            this.DataUrl = ReadValue(section, "<input type=\"hidden\" name=\"DataURL\" value=\"", "\"");
            this.PushInfobox = ReadValue(section, "<input type=\"hidden\" name=\"PushInfobox\" value=\"", "\"");

            // PushInfobox may be empty; only XmlRequest and DataUrl must have content.
            if (this.XmlRequest.Length <= 0 || this.DataUrl.Length <= 0)
            {
                this.errorstr = "Länge von XmlRequest oder DataUrl passt nicht";
                return false;
            }

            return true;
        }

    }

    /// <summary>
    /// Result record for one verification call. The three booleans start true, and the stage that
    /// fails clears its flag. The three codes start at -1, meaning not reported, and are set from
    /// the reply's Code elements. The matching txt_ fields hold a description of each code.
    /// </summary>
    public class SignatureStatus
    {
        public bool XmlOK;
        public bool ConnectionOk;
        public bool XmlResponseOK;
        public int SignatureCheck;
        public int SignatureManifestCheck;
        public int CertificateCheck;
        public string txt_SignatureCheck;
        public string txt_SignatureManifestCheck;
        public string txt_CertificateCheck;
        /// <summary>
        /// Filled only when the reply contains a SOAP Fault, and set to empty strings when it does
        /// not. They stay null if the call stopped before the reply was parsed, or if a fault lacks
        /// the element.
        /// </summary>
        public string faultstring;
        public string faultinfo;

        public SignatureStatus()
        {
            XmlOK = true;
            ConnectionOk = true;
            XmlResponseOK = true;
            SignatureCheck = -1;
            SignatureManifestCheck = -1;
            CertificateCheck = -1;
        }

        /// <summary>
        /// Passes only when every stage succeeded and all three codes are exactly 0. A -1 from a
        /// missing check fails too, as does 99 for a skipped check. Example: SignatureCheck 0,
        /// CertificateCheck 3 and manifest 0 give false.
        /// </summary>
        public bool CheckOk()
        {
            if (XmlOK == false)
                return false;
            if (ConnectionOk == false)
                return false;
            if (XmlResponseOK == false)
                return false;
            if (SignatureCheck != 0)
                return false;
            if (CertificateCheck != 0)
                return false;
            if (SignatureManifestCheck != 0)
                return false;
            return true;
        }
    }

    /// <summary>
    /// Sends verification requests to a host, port and path fixed at construction. responsexml
    /// keeps the last reply body handed to CheckResponse for this instance.
    /// </summary>
    public class SignatureVerification
    {
        /// <summary>
        /// Resolved once in the constructor and reused for every request.
        /// </summary>
        readonly System.Net.IPAddress ipaddress;
        readonly int port;
        readonly string path;
        string responsexml;

        public SignatureVerification(string _name, int _port, string _path)
        {
            // this constructor requires three parameters 
            // used to set the network IPAddress, port number and the XML request path
            System.Net.IPHostEntry hostInfo = System.Net.Dns.GetHostEntry(_name);
            // The first resolved address is used, whatever its address family. Parsing the name as
            // a literal is the fallback when resolution returns no addresses. A name that cannot
            // be resolved makes GetHostEntry throw out of the constructor.
            if (hostInfo.AddressList.Length != 0)
                ipaddress = hostInfo.AddressList[0];
            else
                ipaddress = IPAddress.Parse(_name);

            port = _port;
            path = _path;
        }

        /// <summary>
        /// Each shorter overload supplies a default for one more argument: first the trust profile,
        /// then the signature location. The four-argument form builds the request.
        /// </summary>
        public static string SignatureResponse2VerificationRequest(string input)
        {
            return SignatureResponse2VerificationRequest(input, "SecureSignature+Test");
        }

        public static string SignatureResponse2VerificationRequest(string input, string ProfilID)
        {
            return SignatureResponse2VerificationRequest(input, ProfilID, "//dsig:Signature");
        }

        /// <summary>
        /// Derives the verification time from the input by text search: it takes what follows the
        /// first "SigningTime&gt;" up to the next "&lt;". For "...SigningTime&gt;abc&lt;/..." it
        /// tries to parse "abc". When the marker is absent or sits at position 0, the whole input
        /// is kept and cut at its first "&lt;". Anything DateTime.TryParse rejects becomes
        /// DateTime.MinValue.
        /// </summary>
        public static string SignatureResponse2VerificationRequest(string input, string ProfilID, string SignatureLocation)
        {
            string SigningTime;

            SigningTime = input;
            int pos = SigningTime.IndexOf("SigningTime>");
            if (pos > 0)
            {
                SigningTime = input.Substring(pos + 12);
            }
            pos = SigningTime.IndexOf("<");
            if (pos > 0)
            {
                SigningTime = SigningTime.Substring(0, pos);
            }

            DateTime dt = DateTime.MinValue;

            if (!DateTime.TryParse(SigningTime, out dt))
            { dt = DateTime.MinValue; }

            return SignatureResponse2VerificationRequest(input, ProfilID, SignatureLocation, dt);
        }

        /// <summary>
        /// Removes a leading XML declaration so the signed document can be embedded as element
        /// content. Then assembles a VerifyXMLSignatureRequest containing the verification time,
        /// the document inside XMLContent, the signature location and the trust profile id. The
        /// document is embedded as raw markup, so it must itself be well-formed for the request to
        /// parse.
        /// </summary>
        public static string SignatureResponse2VerificationRequest(string inputxml, string ProfilID,
                                                         string SignatureLocation, DateTime VerificationDate)
        {
            string xml = inputxml;
            // Only a declaration at the very start is removed; leading whitespace keeps StartsWith
            // from matching.
            if (xml.StartsWith("<?xml"))
            {
                int pos = xml.IndexOf("?>");
                if (pos > 0)
                {
                    pos += 2;
                    xml = xml.Substring(pos);
                }
            }

            string DateTimeNow;
            DateTimeNow = "";

            if (VerificationDate <= System.DateTime.MinValue)
            { VerificationDate = System.DateTime.MinValue; }

            // The "s" format gives a sortable time without a time-zone offset. The MinValue
            // fallback is written as the first instant of year 1 rather than omitted.
            DateTimeNow = string.Format("{0:s}", VerificationDate); // 2002-10-10T12:00:00

            StringBuilder sb = new StringBuilder();
            // Child elements added below without a prefix inherit this default namespace.
            sb.Append("<VerifyXMLSignatureRequest xmlns='http://reference.e-government.gv.at/namespace/moa/20020822#'>");
            sb.Append("<DateTime>");
            if (DateTimeNow.Length >= 0)
                sb.Append(DateTimeNow);

            sb.Append("</DateTime>");

            sb.Append("<VerifySignatureInfo>");
            sb.Append("<VerifySignatureEnvironment>");
            sb.Append("<XMLContent>");
            sb.Append(xml);
            sb.Append("</XMLContent>");
            sb.Append("</VerifySignatureEnvironment>");

            // The dsig prefix is declared on this element so an expression such as
            // //dsig:Signature resolves inside it.
            sb.Append("<VerifySignatureLocation xmlns:dsig='http://www.w3.org/2000/09/xmldsig#'>");
            sb.Append(SignatureLocation);
            sb.Append("</VerifySignatureLocation>");
            sb.Append("</VerifySignatureInfo>");
            sb.Append("<TrustProfileID>");
            sb.Append(ProfilID);
            sb.Append("</TrustProfileID>");
            sb.Append("</VerifyXMLSignatureRequest>");

            return sb.ToString();
        }

        /// <summary>
        /// Returns null until a call reaches CheckResponse; calls that fail at the connection stage
        /// leave it unchanged.
        /// </summary>
        public string GetResponseXML()
        {
            return responsexml;
        }

        /// <summary>
        /// Parses the reply body and walks Envelope, Body and VerifyXMLSignatureResponse by local
        /// name only, ignoring namespaces. If any level is missing, it sets XmlResponseOK false and
        /// returns false. Fault details are collected before that walk. Each check element is
        /// optional, and its Code child maps to a numeric code and description, with unknown values
        /// mapping to -1. VerifySignatureExt ignores the return value, so results travel only
        /// through status.
        /// </summary>
        private bool CheckResponse(string response, SignatureStatus status)
        {
            responsexml = response;

            SafeXmlDocument doc = null;
            try
            {
                doc = new SolviDor.Xml.SafeXmlDocument();
                doc.LoadXml(response);
            }
            catch
            {
                doc = null;
            }

            if (doc == null)
            {
                status.XmlResponseOK = false;
                return false;
            }
            status.XmlResponseOK = true;

            XmlNodeList list;
            // A fault is detected by its namespace-qualified name, but faultstring and Info are
            // then looked up by plain tag name anywhere in the document.
            list = doc.GetElementsByTagName("Fault", "http://schemas.xmlsoap.org/soap/envelope/");
            if (list.Count > 0)
            {
                XmlNodeList faultlist = doc.GetElementsByTagName("faultstring");
                if (faultlist.Count > 0)
                {
                    status.faultstring = faultlist[0].ChildNodes[0].Value;
                }
                XmlNodeList infolist = doc.GetElementsByTagName("Info");
                if (infolist.Count > 0)
                {
                    status.faultinfo = infolist[0].ChildNodes[0].Value;
                }
            }
            else
            {
                status.faultinfo = "";
                status.faultstring = "";
            }

            XmlNode nEnvelope;
            XmlNode nBody;
            XmlNode nVerifyXMLSignatureResponse;
            XmlNode nSignatureCheck;
            XmlNode nSignatureManifestCheck;
            XmlNode nCertificateCheck;
            nEnvelope = null;
            nBody = null;
            nVerifyXMLSignatureResponse = null;
            nSignatureCheck = null;
            nSignatureManifestCheck = null;
            nCertificateCheck = null;

            // Only the document's top-level nodes are checked, so the envelope must be the root
            // element, whatever its prefix.
            foreach (XmlNode node in doc.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    if (((XmlElement)node).LocalName == "Envelope")
                    {
                        nEnvelope = node;
                    }
                }
            }
            if (nEnvelope == null)
            {
                status.XmlResponseOK = false;
                return false;
            }

            // If Body appears more than once, the last one is kept; the same holds for the
            // response element below.
            foreach (XmlNode node in nEnvelope.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    if (((XmlElement)node).LocalName == "Body")
                    {
                        nBody = node;
                    }
                }
            }
            if (nBody == null)
            {
                status.XmlResponseOK = false;
                return false;
            }

            foreach (XmlNode node in nBody.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    if (((XmlElement)node).LocalName == "VerifyXMLSignatureResponse")
                    {
                        nVerifyXMLSignatureResponse = node;
                    }
                }
            }
            if (nVerifyXMLSignatureResponse == null)
            {
                status.XmlResponseOK = false;
                return false;
            }


            // A check element that appears more than once is kept at its last occurrence.
            foreach (XmlNode node in nVerifyXMLSignatureResponse.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    string name = ((XmlElement)node).LocalName;
                    if (name == "SignatureCheck")
                    {
                        nSignatureCheck = node;
                    }
                    else if (name == "SignatureManifestCheck")
                    {
                        nSignatureManifestCheck = node;
                    }
                    else if (name == "CertificateCheck")
                    {
                        nCertificateCheck = node;
                    }
                }
            }

            if (nSignatureCheck != null)
            {
                // If a check element has several Code children, the last one processed decides the
                // field.
                foreach (XmlNode node in nSignatureCheck.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        if (((XmlElement)node).LocalName == "Code")
                        {
                            // The code text is compared as an exact string, so a value with
                            // surrounding spaces such as " 0" falls to the default case.
                            string val = node.FirstChild.Value;
                            switch (val)
                            {
                                case "0":
                                    status.SignatureCheck = 0;
                                    status.txt_SignatureCheck = "Die Überprüfung der Hash-Werte und des Werts der Signatur konnte erfolgreich durchgeführt werden.";
                                    break;
                                case "1":
                                    status.SignatureCheck = 1;
                                    status.txt_SignatureCheck = "Bei der Überprüfung des Hash-Werts zumindest einer dsig:Reference der Signatur ist ein Fehler aufgetreten. Der Wert der Signatur (dsig:SignatureValue) wurde nicht überprüft.";
                                    break;
                                case "2":
                                    status.SignatureCheck = 2;
                                    status.txt_SignatureCheck = "Die Überprüfung der Hash-Werte konnte erfolgreich durchgeführt werden. Beim Überprüfen des Werts der Signatur (dsig:SignatureValue) ist jedoch ein Fehler aufgetreten.";
                                    break;
                                default:
                                    // Unknown codes reset the field to -1, which CheckOk treats as
                                    // a failure.
                                    status.SignatureCheck = -1;
                                    status.txt_SignatureCheck = "Wert nicht vorhanden";
                                    break;
                            }
                        }
                    }
                }
            }

            if (nSignatureManifestCheck != null)
            {
                foreach (XmlNode node in nSignatureManifestCheck.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        if (((XmlElement)node).LocalName == "Code")
                        {
                            string val = node.FirstChild.Value;
                            switch (val)
                            {
                                case "0":
                                    status.SignatureManifestCheck = 0;
                                    status.txt_SignatureManifestCheck = "Überprüfung Erfolgreich! .)Für diese Signatur ist kein Signaturmanifest notwendig. .)Die Signatur enthält eine Referenz auf das notwendige Signaturmanifest. Das Signaturmanifest entspricht vom Umfang her den Anforderungen dieser Spezifikation. Für jede dsig:Reference des Signaturmanifests konnte der Hash-Wert erfolgreich überprüft werden.";
                                    break;
                                case "1":
                                    status.SignatureManifestCheck = 1;
                                    status.txt_SignatureManifestCheck = "Die Signatur enthält keine Referenz auf das notwendige Signaturmanifest.";
                                    break;
                                case "2":
                                    status.SignatureManifestCheck = 2;
                                    status.txt_SignatureManifestCheck = "Die Signatur enthält zwar eine Referenz auf das Signaturmanifest, dieses entspricht vom Umfang her jedoch nicht den Anforderungen dieser Spezifikation. Die Hash-Werte der im Signaturmanifest vorhandenen dsig:Reference-Elemente wurden nicht überprüft.";
                                    break;
                                case "3":
                                    status.SignatureManifestCheck = 3;
                                    status.txt_SignatureManifestCheck = "Die Signatur enthält eine Referenz auf das Signaturmanifest. Das Signaturmanifest entspricht vom Umfang her den Anforderungen dieser Spezifikation. Bei der Überprüfung des Hash-Werts zumindest einer dsig:Reference des Signaturmanifests ist jedoch ein Fehler aufgetreten.";
                                    break;
                                // 99 marks a manifest check skipped after a failed signature
                                // check. It is kept distinct from -1 so callers can tell a skipped
                                // check from an unknown one.
                                case "99":
                                    status.SignatureManifestCheck = 99;
                                    status.txt_SignatureManifestCheck = "Die Prüfung des Signaturmanifests wurde nicht durchgeführt, da bei der Prüfung der Gültigkeit der Signatur ein Fehler aufgetreten ist.";
                                    break;
                                default:
                                    status.SignatureManifestCheck = -1;
                                    status.txt_SignatureManifestCheck = "Wert nicht vorhanden";
                                    break;
                            }
                        }
                    }
                }
            }


            if (nCertificateCheck != null)
            {
                foreach (XmlNode node in nCertificateCheck.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        if (((XmlElement)node).LocalName == "Code")
                        {
                            // Codes 0 through 5 and 99 are recognised; only 0 satisfies CheckOk.
                            switch (node.FirstChild.Value)
                            {
                                case "0":
                                    status.CertificateCheck = 0;
                                    status.txt_CertificateCheck = "Eine formal korrekte Zertifikatskette vom Signatorzertifikat zu einem vertrauenswürdigen Wurzelzertifikat konnte konstruiert werden. Jedes Zertifikat dieser Kette ist zum in der Anfrage angegebenen Prüfzeitpunkt gültig.";
                                    break;
                                case "1":
                                    status.CertificateCheck = 1;
                                    status.txt_CertificateCheck = "Es konnte keine formal korrekte Zertifikatskette vom Signatorzertifikat zu einem vertrauenswürdigen Wurzelzertifikat konstruiert werden.";
                                    break;
                                case "2":
                                    status.CertificateCheck = 2;
                                    status.txt_CertificateCheck = "Eine formal korrekte Zertifikatskette vom Signatorzertifikat zu einem vertrauenswürdigen Wurzelzertifikat konnte konstruiert werden. Für zumindest ein Zertifikat dieser Kette fällt der Prüfzeitpunkt nicht in das Gültigkeitsintervall.";
                                    break;
                                case "3":
                                    status.CertificateCheck = 3;
                                    status.txt_CertificateCheck = "Eine formal korrekte Zertifikatskette vom Signatorzertifikat zu einem vertrauenswürdigen Wurzelzertifikat konnte konstruiert werden. Für alle Zertifikate dieser Kette fällt der Prüfzeitpunkt in das jeweilige Gültigkeitsintervall. Für zumindest ein Zertifikat konnte der Zertifikatstatus nicht festgestellt werden.";
                                    break;
                                case "4":
                                    status.CertificateCheck = 4;
                                    status.txt_CertificateCheck = "Eine formal korrekte Zertifikatskette vom Signatorzertifikat zu einem vertrauenswürdigen Wurzelzertifikat konnte konstruiert werden. Für alle Zertifikate dieser Kette fällt der Prüfzeitpunkt in das jeweilige Gültigkeitsintervall. Zumindest ein Zertifikat ist zum Prüfzeitpunkt widerrufen.";
                                    break;
                                case "5":
                                    status.CertificateCheck = 5;
                                    status.txt_CertificateCheck = "Eine formal korrekte Zertifikatskette vom Signatorzertifikat zu einem vertrauenswürdigen Wurzelzertifikat konnte konstruiert werden. Für alle Zertifikate dieser Kette fällt der Prüfzeitpunkt in das jeweilige Gültigkeitsintervall. Kein Zertifikat dieser Kette ist zum Prüfzeitpunkt widerrufen. Zumindest ein Zertifikat ist zum Prüfzeitpunkt gesperrt.";
                                    break;
                                case "99":
                                    status.CertificateCheck = 99;
                                    status.txt_CertificateCheck = "Die Prüfung der Signaturprüfdaten wurde nicht durchgeführt, da bei der Prüfung der Gültigkeit der Signatur ein Fehler aufgetreten ist.";
                                    break;
                                default:
                                    status.CertificateCheck = -1;
                                    status.txt_CertificateCheck = "Wert nicht vorhanden";
                                    break;
                            }
                        }
                    }
                }
            }

            // True means the reply had the expected structure, not that verification passed.
            return true;
        }

        /// <summary>
        /// Wraps the request body in a SOAP 1.1 envelope and appends a blank line. The trailing
        /// CRLFs are part of the string whose byte count becomes Content-Length.
        /// </summary>
        private string PrepareXmlDoc(string xml)
        {
            string response = string.Format("<?xml version='1.0' encoding='UTF-8'?><soapenv:Envelope xmlns:soapenv='http://schemas.xmlsoap.org/soap/envelope/'><soapenv:Body>{0}</soapenv:Body></soapenv:Envelope>{1}", xml, "\r\n\r\n");
            return response;
        }

        /// <summary>
        /// Expects xml to be a complete request body, such as the output of
        /// SignatureResponse2VerificationRequest. Builds an HTTP/1.0 POST by hand, sends it over a
        /// plain TCP socket, and reads until the server closes the connection. It then drops the
        /// headers at the first blank line and hands the body to CheckResponse. A failure at any
        /// stage is reported in the returned status instead of thrown.
        /// </summary>
        public SignatureStatus VerifySignatureExt(string xml)
        {
            SignatureStatus status = new SignatureStatus();

            string request = PrepareXmlDoc(xml);
            // Content-Length counts UTF-8 bytes, not characters, because the body is sent UTF-8
            // encoded: "ä" is one character but two bytes.
            int clen = System.Text.Encoding.UTF8.GetByteCount(request);
            if (clen <= 1)
            {
                status.XmlOK = false;
                return status;
            }
            status.XmlOK = true;

            // HTTP POST Header
            string header = string.Format("POST {0} HTTP/1.0\r\nContent-Type: text/xml; charset=utf-8\r\nCache-Control: no-cache\r\nSOAPAction: \"\"\r\nContent-Length: {1}\r\n\r\n{2}", path, clen, request);

            // HTTP/1.0 does not keep the connection open by default, so the server closing after
            // its reply is what ends the receive loop below.
            string strResponse = "";
            try
            {
                // connect to the middleware
                System.Net.Sockets.Socket sock = new System.Net.Sockets.Socket(ipaddress.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.IP);
                // Connect, send and receive errors all land in the catch and mark ConnectionOk
                // false.
                sock.Connect(ipaddress, port);
                if (sock.Connected)
                {
                    // send the request
                    byte[] byteSend = System.Text.Encoding.UTF8.GetBytes(header);
                    sock.Send(byteSend);

                    // receive the response, until the server closes the connection
                    Byte[] byteRecv = new Byte[clen * 2];
                    MemoryStream recv = new MemoryStream();
                    int received;
                    // Receive returns 0 once the peer shuts down, which ends the loop. The buffer
                    // size only sets the chunk size, since the MemoryStream collects every chunk.
                    while ((received = sock.Receive(byteRecv)) > 0)
                        recv.Write(byteRecv, 0, received);
                    // Decoding only after all bytes are collected keeps a multi-byte UTF-8
                    // character intact when it is split across two chunks.
                    strResponse = System.Text.Encoding.UTF8.GetString(recv.ToArray());
                    sock.Disconnect(true);
                }
                // process the responses
                int bodyIndex = strResponse.IndexOf("\r\n\r\n"); //find the first occurence
                // With an empty response, as when the socket did not report connected, IndexOf
                // gives -1, Substring(3) throws, and the catch records a connection failure.
                strResponse = strResponse.Substring(bodyIndex + 4);
                strResponse = strResponse.TrimStart(' '); //remove any whitespaces from the beginning and end of the string
                strResponse = strResponse.Trim();
            }
            catch (Exception)
            {
                status.ConnectionOk = false;
                return status;
            }
            status.ConnectionOk = true;

            // Problems with the parsed reply appear in status.XmlResponseOK and the code fields;
            // the bool result is not used.
            CheckResponse(strResponse, status);
            return status;
        }

        /// <summary>
        /// For callers that only need pass or fail. VerifySignatureExt shows which stage or code
        /// caused a failure.
        /// </summary>
        public bool VerifySignature(string xml)
        {
            SignatureStatus status = VerifySignatureExt(xml);
            return status.CheckOk();
        }
    }//END CLASS
}
