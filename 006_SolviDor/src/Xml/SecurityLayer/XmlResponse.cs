/*
 * Wraps one Security-Layer response document and reads data out of it. LoadFromString parses the
 * text and sets the response type from the root element's local name. The Parse methods must be
 * called after it, since each returns false unless the stored type matches the one it handles and
 * the document has a root. Error responses give a code and info text, card management responses
 * give PIN flags, and infobox read responses give either card channel results or a key-value
 * entry.
 */
using System;
using System.Collections.Generic;
using SolviDor.Logging;
using System.Xml;
using SolviDor.Xml;

namespace SolviDor.Xml.SecurityLayer
{
    /// <summary>
    /// Security-Layer response.
    /// 
    /// Usage: 
    /// 1) new XmlResponse()
    /// 2) LoadFromString()
    /// 3) parse
    /// 
    /// </summary>
    public class XmlResponse
    {
        /// <summary>
        /// Null until LoadFromString runs; replaced on every load.
        /// </summary>
        SafeXmlDocument RespDoc;

        XmlResponseType m_type;
        public XmlResponseType Type
        {
            get { return m_type; }
        }

        public string sessionid;


        public XmlResponse()
        {
            sessionid = "";
            RespDoc = null;
            m_type = XmlResponseType.Error;
        }


        /// <summary>
        /// Returns false when the text is not well-formed XML or has no root. An unrecognised root
        /// name still returns true but leaves m_type unchanged, which is Error after construction
        /// or the type from the previous load. RespDoc is replaced before parsing, so a failed load
        /// leaves no earlier document behind.
        /// </summary>
        public bool LoadFromString(string request)
        {
            RespDoc = new SolviDor.Xml.SafeXmlDocument();
            try
            {
                RespDoc.LoadXml(request);
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("xmlrequest load exception", ex);
                return false;
            }

            XmlElement root = RespDoc.DocumentElement;
            if (root == null)
            {
                MetaLogging.Instance().LogError("root element missing");
                return false;
            }

            // Only the local name is compared, case-sensitively, so any prefix or namespace on the
            // root is ignored here.
            if (String.Compare(root.LocalName, "ErrorResponse") == 0)
            {
                m_type = XmlResponseType.Error;
            }
            else if (String.Compare(root.LocalName, "NullOperationResponse") == 0)
            {
                m_type = XmlResponseType.NullOperation;
            }
            else if (String.Compare(root.LocalName, "CreateXMLSignatureResponse") == 0)
            {
                m_type = XmlResponseType.CreateXMLSignature;
            }
            else if (String.Compare(root.LocalName, "InfoboxUpdateResponse") == 0)
            {
                m_type = XmlResponseType.InfoboxUpdate;
            }
            else if (String.Compare(root.LocalName, "InfoboxReadResponse") == 0)
            {
                m_type = XmlResponseType.InfoboxRead;
            }
            else if (String.Compare(root.LocalName, "GetStatusResponse") == 0)
            {
                m_type = XmlResponseType.GetStatus;
            }
            else if (String.Compare(root.LocalName, "GetPropertiesResponse") == 0)
            {
                m_type = XmlResponseType.GetProperties;
            }
            else if (String.Compare(root.LocalName, "InfoboxDeleteResponse") == 0)
            {
                m_type = XmlResponseType.InfoboxDelete;
            }
            else if (String.Compare(root.LocalName, "InfoboxCreateResponse") == 0)
            {
                m_type = XmlResponseType.InfoboxCreate;
            }
            else if (String.Compare(root.LocalName, "InfoboxAvailableResponse") == 0)
            {
                m_type = XmlResponseType.InfoboxAvailable;
            }
            else if (String.Compare(root.LocalName, "CardManagementResponse") == 0)
            {
                m_type = XmlResponseType.CardManagement;
            }
            return true;
        }


#region ParseErrors

        /// <summary>
        /// Reads only direct child elements. An ErrorCode element with text 1002 and an Info
        /// element with text x give 1002 and "x". A non-numeric code returns false, and a missing
        /// ErrorCode element leaves -1 while still returning true. Children are read in order, so a
        /// later ErrorCode or Info overrides an earlier one.
        /// </summary>
        public bool ParseError(out int ErrorCode, out string info)
        {
            ErrorCode = -1;
            info = "";

            if (XmlResponseType.Error != m_type)
            {
                return false;
            }
            if (RespDoc == null)
            {
                return false;
            }

            XmlElement root = RespDoc.DocumentElement;
            if (root == null)
            {
                return false;
            }

            for (int c = 0; c < root.ChildNodes.Count; c++)
            {
                if (XmlNodeType.Element == root.ChildNodes[c].NodeType)
                {
                    XmlElement el = (XmlElement)root.ChildNodes[c];
                    if (String.Compare(el.LocalName, "ErrorCode") == 0)
                    {
                        if (!Int32.TryParse(el.InnerText, out ErrorCode))
                        {
                            return false;
                        }
                    }
                    else if (String.Compare(el.LocalName, "Info") == 0)
                    {
                        info = el.InnerText;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Null before any document is loaded; otherwise the whole document as XML text.
        /// </summary>
        public override string ToString()
        {
            if (RespDoc == null)
            {
                return null;
            }
            return RespDoc.OuterXml;
        }
#endregion ParseErrors


#region ParseCardManagementResponse
        /// <summary>
        /// Returns true whenever the CardManagementResponse element is found, even if neither flag
        /// gets set. Each child element whose Result is "OK", compared ignoring case, sets SigPin
        /// for ApplicationIdentifier SecureSignatureApplication and EncPin for
        /// CertifiedApplication. Children with any other Result are passed over.
        /// </summary>
        public bool ParseCardManagementResponse(out bool SigPin, out bool EncPin)
        {
            SigPin = false;
            EncPin = false;

            if (XmlResponseType.CardManagement != m_type)
            {
                return false;
            }
            if (RespDoc == null)
            {
                return false;
            }

            XmlElement root = RespDoc.DocumentElement;
            if (root == null)
            {
                return false;
            }

            // Unlike the type check in LoadFromString, this lookup also requires the namespace, so
            // a CardManagementResponse root in another namespace passes the type check but fails
            // here.
            XmlNodeList nodes = RespDoc.GetElementsByTagName("CardManagementResponse", "http://www.solvidor.at/namespace/securitylayer/extension/1.1#");
            if (nodes.Count <= 0 || nodes[0] == null)
            {
                MetaLogging.Instance().LogError("no Result Element");
                return false;
            }
            XmlElement response = (XmlElement)nodes[0];
            foreach (XmlNode n in response.ChildNodes)
            {
                if (XmlNodeType.Element == n.NodeType)
                {
                    XmlElement el = (XmlElement)n;
                    string result = el.GetAttribute("Result");
                    string aid = el.GetAttribute("ApplicationIdentifier");
                    if (String.Compare(result, "OK", true) == 0)
                    {
                        if (String.Compare(aid, "SecureSignatureApplication", true) == 0)
                        {
                            SigPin = true;
                        }
                        if (String.Compare(aid, "CertifiedApplication", true) == 0)
                        {
                            EncPin = true;
                        }
                    }
                }
            }
            return true;
        }
        
#endregion ParseCardManagementResponse

        /// <summary>
        /// Needs an InfoboxRead response. The path BinaryFileData, XMLContent, Result uses the
        /// root's namespace for the first two names and no namespace for Result. The element found
        /// is handed to CardChannelScript.ParseCardChannelResult, whose result and outputs are
        /// returned.
        /// </summary>
        public bool ParseCardChannelResponse(out string atr, out List<ResponseAPDU> ResponseApdu, out bool ErrorInExpectedSW)
        {

            ErrorInExpectedSW = false;
            atr = "";
            ResponseApdu = null;

            if (XmlResponseType.InfoboxRead != m_type)
            {
                return false;
            }
            if (RespDoc == null)
            {
                return false;
            }

            XmlElement root = RespDoc.DocumentElement;
            if (root == null)
            {
                return false;
            }

            SafeXmlDocument.PathData[] path = new SafeXmlDocument.PathData[3];
            path[0].NodeName = "BinaryFileData";
            path[0].ns = root.NamespaceURI;
            path[1].NodeName = "XMLContent";
            path[1].ns = root.NamespaceURI;
            path[2].NodeName = "Result";
            path[2].ns = "";
            XmlElement rdata = SafeXmlDocument.GetElement(RespDoc, path);

            if (rdata == null)
            {
                MetaLogging.Instance().LogError("no Result Element");
                return false;
            }

            return CardChannelScript.ParseCardChannelResult(rdata, out atr, out ResponseApdu, out ErrorInExpectedSW);
        }

        /* temp access to key-value pair data */
        public bool ParseReadResponseKeyValue(string key, out string value)
        {
            // Returns the raw text of the first Base64Content under the first Pair whose Key
            // matches ignoring case; the text is not decoded here. A Pair whose Key matches but
            // has no content is skipped and the search goes on. When nothing matches, the result
            // is false with value "".
            value = "";

            if (XmlResponseType.InfoboxRead != m_type)
            {
                return false;
            }
            if (RespDoc == null)
            {
                return false;
            }

            XmlElement root = RespDoc.DocumentElement;
            if (root == null)
            {
                return false;
            }

            SafeXmlDocument.PathData[] path = new SafeXmlDocument.PathData[1];
            path[0].NodeName = "AssocArrayData";
            path[0].ns = root.NamespaceURI;
            XmlElement rdata = SafeXmlDocument.GetElement(RespDoc, path);

            if (rdata == null)
            {
                MetaLogging.Instance().LogError("no AssocArrayData Element");
                return false;
            }
            // GetElementsByTagName searches all descendants of AssocArrayData, not only its direct
            // children.
            XmlNodeList pairs = rdata.GetElementsByTagName("Pair", root.NamespaceURI);
            if (pairs == null)
            {
                MetaLogging.Instance().LogError("no Pair Elements");
                return false;
            }
            foreach (XmlNode node in pairs)
            {
                XmlElement e = (XmlElement)node;
                if (e.HasAttribute("Key") && String.Compare(key, e.GetAttribute("Key"), true) == 0)
                {
                    XmlNodeList contents = e.GetElementsByTagName("Base64Content", root.NamespaceURI);
                    if (contents != null && contents.Count > 0 && contents[0].FirstChild != null)
                    {
                        value = contents[0].FirstChild.Value;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
