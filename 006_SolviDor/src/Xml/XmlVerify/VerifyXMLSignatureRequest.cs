using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace SolviDor.Xml.XmlVerify
{
	/// <summary>
	/// Kapselung der Eingabedaten für XMLVerify-Dienst.
	/// </summary>
	public class VerifyXMLSignatureRequest
	{

		/// <summary>
		/// Zeitpunkt bei dem die Gültigkeit des Zertifikates überprüft werden soll oder null wenn
		/// der aktuelle Zeitpunkt gellten soll.
		/// </summary>
		public DateTime VerifyDateTime { get; set; }

		/// <summary>
		/// Platzierung der zu überprüfenden Signatur im Dokument.
		/// </summary>
		public string SignatureLocation { get; set; }

		/// <summary>
		/// Profil des zu verwendenden Trustmodells.
		/// </summary>
		public string ProfilId { get; set; }

		/// <summary>
		/// Zu verwendende Namespaces bei der Bestimmung der zu verwendenden Signatur.
		/// </summary>
		public Dictionary<string, string> SignatureLocationNamespaces { get; set; }

		/// <summary>
		/// Zu überprüfendes Dokument.
		/// </summary>
		public string XmlSignature { get; set; }

		/// <summary>
		/// Initialisiert das Objekte mit default-Werten.
		/// </summary>
		public VerifyXMLSignatureRequest()
		{
			// MinValue means no check time; GetRequest then leaves out the DateTime element.
			this.VerifyDateTime = DateTime.MinValue;
			// Matches the first element with local name Signature in any namespace, so no prefix
			// mapping is needed.
			this.SignatureLocation = "//*[local-name() = 'Signature']";
			this.ProfilId = "";
			this.SignatureLocationNamespaces = new Dictionary<string, string>();
			this.XmlSignature = "";
		}

		/// <summary>
		/// Erstellt einen Request anhand der gesetzten Eigenschaften.
		/// </summary>
		/// <returns>
		/// Request, anhand der Eigenschaften ausgefüllt.
		/// </returns>
		public string GetRequest()
		{
            // Must run first: it may replace XmlSignature before the signature is encoded. It also
            // changes the property for later calls.
            RemoveCreateXMLSignatureResponse();
			StringBuilder ret = new StringBuilder();

			ret.Append("<moa:VerifyXMLSignatureRequest xmlns:moa='http://reference.e-government.gv.at/namespace/moa/20020822#'>");
			if (this.VerifyDateTime > DateTime.MinValue)
			{
				ret.Append("<moa:DateTime>");
				// The "s" format writes yyyy-MM-ddTHH:mm:ss without any time zone.
				ret.AppendFormat("{0:s}", this.VerifyDateTime);
				ret.Append("</moa:DateTime>");
			}
			ret.Append("<moa:VerifySignatureInfo>");
			ret.Append("<moa:VerifySignatureEnvironment>");
			ret.Append("<moa:Base64Content>");
			// The document is sent as Base64 of its UTF-8 bytes, so it needs no XML escaping.
			byte[] byteXml = System.Text.Encoding.UTF8.GetBytes(XmlSignature);
			string base64xml = System.Convert.ToBase64String(byteXml);
			ret.Append(base64xml);
			ret.Append("</moa:Base64Content>");
			ret.Append("</moa:VerifySignatureEnvironment>");
			ret.Append("<moa:VerifySignatureLocation");

			// Prefixes, URIs, SignatureLocation and ProfilId are inserted verbatim. A single quote
			// in a URI, or '<' or '&' in any of these values, breaks the request.
			foreach (String prefix in this.SignatureLocationNamespaces.Keys)
			{
				ret.AppendFormat(" xmlns:{0}='{1}'", prefix, this.SignatureLocationNamespaces[prefix]);
			}
				
			ret.Append(">");
			ret.Append(this.SignatureLocation);
			ret.Append("</moa:VerifySignatureLocation>");
			ret.Append("</moa:VerifySignatureInfo>");

			ret.Append("<moa:TrustProfileID>");
			ret.Append(this.ProfilId);
			ret.Append("</moa:TrustProfileID>");
			ret.Append("</moa:VerifyXMLSignatureRequest>");
			return ret.ToString();
		}

        private void RemoveCreateXMLSignatureResponse()
        {
            string sig = XmlSignature;
            // "> 0" is enough because a document with this element always has at least '<' before
            // the name.
            if (sig.IndexOf("CreateXMLSignatureResponse") > 0)
            {
                try
                {
                    SafeXmlDocument signDoc = new SafeXmlDocument();
                    signDoc.LoadXml(sig);
                    XmlNode sigNode = signDoc.SelectSingleNode("//*[local-name()='CreateXMLSignatureResponse']");
                    if (sigNode != null)
                    {
                        // Keeps only the content of the first CreateXMLSignatureResponse element,
                        // trimmed. If parsing fails, XmlSignature is left unchanged.
                        this.XmlSignature = sigNode.InnerXml.Trim(new char[] {' ', '\n', '\r', '\t'});
                    }
                }
                catch (Exception) { }
            }
        }
	}
}
