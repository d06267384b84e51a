/*
 * Holds plain data classes for XCCP contract, signatory, image and server settings, and a static
 * SimpleXccp helper that sends an XCCP string and checks the reply. The Send overloads all funnel
 * into one Send method. It logs the request, builds an XCCP object for the server and port, and
 * picks unsigned, officer-signed or fully signed sending. It then trims anything before the first
 * '<' of the reply and logs it. The CheckResponse methods load that reply into a SafeXmlDocument
 * and read the Status element's Statuscode and Statustext attributes, each overload applying its
 * own rule for which codes count as success.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using SolviDor.Xml;
using SolviDor.Logging;


namespace SolviDor.Xccp
{
    /// <summary>
    /// Request data for a contract. RACode, RaBranch, BillingFlag and IdCountry start with preset
    /// values, the other strings start null and the ints start at zero. Company and PUKWarranty are
    /// nullable, so an unset value can be told apart from zero.
    /// </summary>
    public sealed class ContractData
    {
        public  string RACode { get; set; } = "10301";

        public  string RaBranch { get; set; } = "1";

        public int AutoReplaceFlag { get; set; }

        public int EmailFlag { get; set; }

        public string EmailAddress { get; set; }

        public int CertificateAccess { get; set; }

        public int WarrantyFlag { get; set; }

        public int? Company { get; set; }

        public int ProdId { get; set; }
        public eBillingFlag BillingFlag { get; set; } = eBillingFlag.Erst_o_Zusatzbestellung;
        public int DateOfBirthFlag { get; set; }

        public string IdType { get; set; }
        public string IdNumber { get; set; }
        public string IdAuthority { get; set; }
        public string IdIssueDate { get; set; }
        public string IdCountry { get; set; } = "AT";

        public string EngravureLine1 { get; set; }
        public string EngravureLine2 { get; set; }

        public string Pseudonym { get; set; }

        public string Custom { get; set; }

        public string Reference { get; set; }

        public string BIC { get; set; }

        public string IBAN { get; set; }

        public string AccountInformation { get; set; }

        public eCardFee CardFee { get; set; }

        public eAnnualFee AnnualFee { get; set; }

        public int? PUKWarranty { get; set; }
    }

    /// <summary>
    /// One numbered extension value; the parameterless constructor leaves Nr at 1 and Value null.
    /// </summary>
    public sealed class ContractExtension
    {
        public int Nr { get; set; } = 1;
        public string Value { get; set; }

        public ContractExtension()
        {
        }

        public ContractExtension(int nr, string val)
        {
            this.Nr = nr;
            this.Value = val;
        }
    }

    public sealed class ImageData
    {
        public string Type { get; set; }
        public string Format { get; set; }
        public string Data { get; set; }
    }

    public sealed class SignatoryData
    {
        public string SurName { get; set; }
        public string GivenName { get; set; }
        public string Title { get; set; }
        public string ContactEMailAddr { get; set; }
        public string DateOfBirth { get; set; }
        public string PlaceOfBirth { get; set; }
        public int SexCode { get; set; }        
        public string MailAddress1 { get; set; }
        public string MailAddress2 { get; set; }
        public string MailAddress3 { get; set; }
        public string MailAddress4 { get; set; }
        public string MailZIP { get; set; }
        public string MailCountry { get; set; }
        public string Password { get; set; }
        public int ReuseEncKey { get; set; }        
        public string Phone { get; set; }
    }

    public sealed class ServerConf
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string OfficerSerial { get; set; }
    }

    /// <summary>
    /// The Obsolete attribute is given true, so any code that references this class fails to
    /// compile rather than just getting a warning.
    /// </summary>
    [System.Obsolete("Deprecated: use LibXccpCertManager.XccpMessaging instead", true)]
    public sealed class SimpleXccp
    {
        public static bool SendUnsigned(string xccp, out string response, ServerConf serverConf)
        {
            response = ""; 
            return Send(xccp, out response, serverConf.Server, serverConf.Port, serverConf.OfficerSerial, false, false);
        }
        public static bool SendSigned(string xccp, out string response, ServerConf serverConf)
        {
            response = "";
            return Send(xccp, out response, serverConf.Server, serverConf.Port, serverConf.OfficerSerial, true, false);
        }

        /// <summary>
        /// Same as SendSigned, but passes b64Body as true, which Send copies to the XCCP object's
        /// base64body before sending.
        /// </summary>
        public static bool SendSignedB64(string xccp, out string response, ServerConf serverConf)
        {
            response = "";
            return Send(xccp, out response, serverConf.Server, serverConf.Port, serverConf.OfficerSerial, true, false, true);
        }

        /// <summary>
        /// signed chooses signing with the officer serial; signed together with isSigned selects
        /// the branch in Send that passes no serial.
        /// </summary>
        public static bool Send(string xccp, out string response, bool signed, bool isSigned, ServerConf serverConf)
        {
            response = "";
            return Send(xccp, out response, serverConf.Server, serverConf.Port, serverConf.OfficerSerial, signed, isSigned);
        }

        public static bool Send(string xccp, out string response, bool signed, ServerConf serverConf)
        {
            response = "";
            return Send(xccp, out response, serverConf.Server, serverConf.Port, serverConf.OfficerSerial, signed, false);
        }


        /// <summary>
        /// Returns true only when sending did not throw and the reply was non-empty; response is
        /// then the reply with any characters before the first '&lt;' removed. If sending throws,
        /// response stays "" and false is returned; a null or empty reply also gives false. b64Body
        /// and RemoveNullValues are copied onto the XCCP object before any send.
        /// </summary>
        static public bool Send(string xccp, out string response, string server, int port, string officerSerial, bool signed, bool isSigned, bool b64Body = false, bool RemoveNullValues = true)
        {
            response = "";

            MetaLogging.Instance().LogMessage("XCCP-Request:" + xccp);

            try
            {
                XCCP xccpProtocol = new XCCP(server, port);

                xccpProtocol.base64body = b64Body;
                xccpProtocol.RemoveNullValues = RemoveNullValues;

                // With both flags set, the officer serial is ignored and SendSigned gets a null
                // certificate and true. With only signed set, the officer serial is passed. With
                // neither set, SendUnsigned is used. The single & gives the same result as && here
                // because both operands are plain bools.
                if (signed & isSigned) // all XCCP Messages SignedCall
                {
                    response = xccpProtocol.SendSigned(xccp, (X509Certificate2)null, true);
                }
                else if (signed)
                {
                    response = xccpProtocol.SendSigned(xccp, officerSerial);
                }
                else
                {
                    response = xccpProtocol.SendUnsigned(xccp);
                }
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("error sending xccp=", e);
                return false;
            }
            try
            {
                /* normally we just have the signed+base64 encoded message part */
                if (response == null || response.Length <= 0)
                {
                    MetaLogging.Instance().LogError("xccp no response data");
                    return false;
                }

                /* strip off first charaters if starting not with < */
                int startpos = response.IndexOf("<");
                // A '<' at position 0 leaves the reply unchanged, and a reply with no '<' (IndexOf
                // gives -1) is also kept whole. For example, a reply starting with two line-break
                // characters and then '<' gives startpos 2, and the reply is cut to begin at that
                // '<'.
                if (startpos > 0)
                {
                    response = response.Substring(startpos);
                }

            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("error prepare response", e);
                return false;
            }

            MetaLogging.Instance().LogMessage("XCCP-Response:" + response);


            return true;
        }


        /// <summary>
        /// Stricter than CheckResponse: a parsed reply whose status code begins with '-' is logged
        /// and reported as false. Codes such as "0" or "12" pass and "-3" fails. StartsWith runs
        /// only after a successful parse because of the &amp;&amp; short-circuit.
        /// </summary>
        static public bool CheckResponseCMS(string response, out SolviDor.Xml.SafeXmlDocument doc, out string StatusCode, out string StatusText)
        {
            bool returnValue = CheckResponse(response, out doc, out StatusCode, out StatusText);
            if (returnValue && StatusCode.StartsWith("-"))
            {
                MetaLogging.Instance().LogError("CheckResponseCMS detected error response, status=" + StatusCode + ", statustext=" + StatusText);
                returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// Returns true whenever the reply parses and its first Status element has both a
        /// Statuscode and a Statustext attribute, even if the code is not "0"; a non-zero code is
        /// only logged. A missing Status element or attribute yields null, and the resulting
        /// NullReferenceException is turned into false by the catch. doc is assigned before
        /// LoadXml, so after a failure it is still a non-null document rather than null.
        /// </summary>
        static public bool CheckResponse(string response, out SolviDor.Xml.SafeXmlDocument doc, out string StatusCode, out string StatusText)
        {
            StatusCode = "";
            StatusText = "";
            doc = null;

            try
            {
                doc = new SafeXmlDocument();
                doc.LoadXml(response);

                // <xccp:Status Statuscode="0" Statustext="This is a simple test certificate, operation successful."/>
                XmlNode StatusNode = doc.GetElementsByTagName("Status")[0];
                StatusCode = StatusNode.Attributes.GetNamedItem("Statuscode").Value;
                StatusText = StatusNode.Attributes.GetNamedItem("Statustext").Value;
                if (!StatusCode.Equals("0"))
                {
                    MetaLogging.Instance().LogError("xccp response status error, status=" + StatusCode + ", statustext=" + StatusText);
                }
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("error parsing response" + e.Message);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Succeeds only for status "0". When parsing fails, StatusCode stays "", which is not "0",
        /// so the result is false either way.
        /// </summary>
        static public bool CheckResponse(string response, out SolviDor.Xml.SafeXmlDocument doc)
        {
            string StatusCode;
            string StatusText;
            bool returnValue = CheckResponse(response, out doc, out StatusCode, out StatusText);
            if (!StatusCode.Equals("0"))
            {
                return false;
            }
            return returnValue;
        }

    }
}
