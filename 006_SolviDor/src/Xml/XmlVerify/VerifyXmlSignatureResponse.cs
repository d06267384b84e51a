/*
 * Turns a signature-verification service response into three integer result codes plus SOAP fault
 * text. Parse loads the string through SafeXmlDocument and records any fault first. It then reads
 * the Code element below SignatureCheck, CertificateCheck and SignatureManifestCheck in the
 * security-layer namespace, in that order, stopping at the first one that is missing or
 * non-numeric. Valid combines the three codes, and the text properties map each code to a German
 * description. Codes start at -1, so values that were never read fail Valid and map to the default
 * text.
 */
using System;
using System.Xml;
using SolviDor.Logging;

namespace SolviDor.Xml.XmlVerify
{
	/// <summary>
	/// Enthält die Antwort des XmlVerify-Service.
	/// </summary>
	public class VerifyXmlSignatureResponse
	{
		/// <summary>
		/// Ergebniscode der Signaturprüfung.
		/// </summary>
		public int SignatureCheck { get; protected set; }

		/// <summary>
		/// Ergebniscode der SignatureManifesto-Prüfung.
		/// </summary>
		public int SignatureManifestCheck { get; protected set; }

		/// <summary>
		/// Ergebniscode der Zertifikatsprüfung.
		/// </summary>
		public int CertificateCheck { get; protected set; }

		/// <summary>
		/// Fehler zur Antwort des Dienstes wenn er fehlerhaft ist.
		/// </summary>
		public string FaultString { get; protected set; }

		/// <summary>
		/// Fehlerinfo zur Antwort des Dienstes wenn er fehlerhaft ist.
		/// </summary>
		public string FaultInfo { get; protected set; }

		/// <summary>
		/// Gibt an ob das XmlDokument mit der Signatur gültig war.
		/// </summary>
		/// <remarks>
		/// Diese Eigenschaft prüft sowohl die Signatur, Zertifikatsprüfung und
		/// Signaturmanifestprüfung. Alle drei Prüfungen müssen positiv (=0) sein 
		/// um true zurückzugeben. 
		/// </remarks>
		public bool Valid
		{
			// All three codes must be zero. For example, SignatureCheck 0, CertificateCheck 3 and
			// SignatureManifestCheck 0 give false. After a failed Parse, codes read before the
			// failure keep their values, but an unread -1 still makes this false.
			get
			{
				if (SignatureCheck!=0)
					return false;
				if (SignatureManifestCheck!=0)
					return false;
				if (CertificateCheck!=0)
					return false;
				return true;
			}
		}

		/// <summary>
		/// Textliche Repräsentation des Ergebnisses der Signaturprüfung. 
		/// </summary>
		public string SignatureCheckText
		{
			get {
				string ret="";

				// Codes 0 to 2 have texts; -1 (never parsed) and any other value fall to the
				// default.
				switch (this.SignatureCheck)
				{
					case (0):
						ret = "Die Überprüfung der Hash-Werte und des Werts der Signatur konnte erfolgreich durchgeführt werden.";
						break;
					case (1):
						ret = "Bei der Überprüfung des Hash-Werts zumindest einer dsig:Reference der Signatur ist ein Fehler aufgetreten. Der Wert der Signatur (dsig:SignatureValue) wurde nicht überprüft.";
						break;
					case (2):
						ret = "Die Überprüfung der Hash-Werte konnte erfolgreich durchgeführt werden. Beim Überprüfen des Werts der Signatur (dsig:SignatureValue) ist jedoch ein Fehler aufgetreten.";
						break;
					default:
						ret = "Wert nicht vorhanden";
						break;
				}
				return ret;
			}
		}

		/// <summary>
		/// Textliche Repräsentation des Ergebnisses der SignatureManifesto-Prüfung. 
		/// </summary>
		public string SignatureManifestCheckText
		{
			get {
				string ret="";
				// Besides 0 to 3, code 99 marks a check skipped after a failed signature check.
				switch (SignatureManifestCheck)
				{
					case (0): 
						ret = "Überprüfung Erfolgreich! .)Für diese Signatur ist kein Signaturmanifest notwendig. .)Die Signatur enthält eine Referenz auf das notwendige Signaturmanifest. Das Signaturmanifest entspricht vom Umfang her den Anforderungen dieser Spezifikation. Für jede dsig:Reference des Signaturmanifests konnte der Hash-Wert erfolgreich überprüft werden.";
						break;
					case (1):
						ret = "Die Signatur enthält keine Referenz auf das notwendige Signaturmanifest.";
						break;
					case (2):
						ret="Die Signatur enthält zwar eine Referenz auf das Signaturmanifest, dieses entspricht vom Umfang her jedoch nicht den Anforderungen dieser Spezifikation. Die Hash-Werte der im Signaturmanifest vorhandenen dsig:Reference-Elemente wurden nicht überprüft.";
						break;
					case (3):
						ret = "Die Signatur enthält eine Referenz auf das Signaturmanifest. Das Signaturmanifest entspricht vom Umfang her den Anforderungen dieser Spezifikation. Bei der Überprüfung des Hash-Werts zumindest einer dsig:Reference des Signaturmanifests ist jedoch ein Fehler aufgetreten.";
						break;
					case (99):
						ret = "Die Prüfung des Signaturmanifests wurde nicht durchgeführt, da bei der Prüfung der Gültigkeit der Signatur ein Fehler aufgetreten ist.";
						break;
					default:
						ret = "Wert nicht vorhanden";
						break;
				}
				return ret;
			}
		}

		/// <summary>
		/// Textliche Repräsentation der Ergebnisses der Zertifikatsprüfung.
		/// </summary>
		public string CertificateCheckText
		{
			get
			{
				string ret="";
				// Codes 0 to 5 and 99 are known; anything else, including the initial -1, gives
				// the default text.
				switch (this.CertificateCheck)
				{
					case(0):
						ret = "Eine formal korrekte Zertifikatskette vom Signatorzertifikat zu einem vertrauenswürdigen Wurzelzertifikat konnte konstruiert werden. Jedes Zertifikat dieser Kette ist zum in der Anfrage angegebenen Prüfzeitpunkt gültig.";
						break;
					case(1):
						ret = "Es konnte keine formal korrekte Zertifikatskette vom Signatorzertifikat zu einem vertrauenswürdigen Wurzelzertifikat konstruiert werden.";
						break;
					case(2):
						ret = "Eine formal korrekte Zertifikatskette vom Signatorzertifikat zu einem vertrauenswürdigen Wurzelzertifikat konnte konstruiert werden. Für zumindest ein Zertifikat dieser Kette fällt der Prüfzeitpunkt nicht in das Gültigkeitsintervall.";
						break;
					case(3):
						ret = "Eine formal korrekte Zertifikatskette vom Signatorzertifikat zu einem vertrauenswürdigen Wurzelzertifikat konnte konstruiert werden. Für alle Zertifikate dieser Kette fällt der Prüfzeitpunkt in das jeweilige Gültigkeitsintervall. Für zumindest ein Zertifikat konnte der Zertifikatstatus nicht festgestellt werden.";
						break;
					case(4):
						ret = "Eine formal korrekte Zertifikatskette vom Signatorzertifikat zu einem vertrauenswürdigen Wurzelzertifikat konnte konstruiert werden. Für alle Zertifikate dieser Kette fällt der Prüfzeitpunkt in das jeweilige Gültigkeitsintervall. Zumindest ein Zertifikat ist zum Prüfzeitpunkt widerrufen.";
						break;
					case(5):
						ret = "Eine formal korrekte Zertifikatskette vom Signatorzertifikat zu einem vertrauenswürdigen Wurzelzertifikat konnte konstruiert werden. Für alle Zertifikate dieser Kette fällt der Prüfzeitpunkt in das jeweilige Gültigkeitsintervall. Kein Zertifikat dieser Kette ist zum Prüfzeitpunkt widerrufen. Zumindest ein Zertifikat ist zum Prüfzeitpunkt gesperrt.";
						break;
					case(99):
						ret = "Die Prüfung der Signaturprüfdaten wurde nicht durchgeführt, da bei der Prüfung der Gültigkeit der Signatur ein Fehler aufgetreten ist.";
						break;
					default:
						ret = "Wert nicht vorhanden";
						break;

				}
				return ret;
			}
		}

		/// <summary>
		/// Initialisiert das Ergebnis mit default-Werten.
		/// </summary>
		public VerifyXmlSignatureResponse()
		{
			// -1 matches no known code, so Valid is false and the text properties return the
			// default until Parse sets real values.
			this.SignatureCheck = -1;
			this.SignatureManifestCheck = -1;
			this.CertificateCheck = -1;
			this.FaultString = "";
			this.FaultInfo = "";

		}
		/// <summary>
		/// Parst eine XmlSignatureResponse, enthaltenen Information in entsprechende 
		/// Eigenschaften.
		/// </summary>
		/// <param name="xml">XmlSignatureResponse wie sie vom XmlVerify-Service retourniert wird.</param>
		/// <returns></returns>
		public bool Parse(string xml)
		{
			// With the default constructor, a DOCTYPE in the response makes LoadXml throw; the
			// exception is logged and Parse returns false.
			SafeXmlDocument doc = new SafeXmlDocument();
			XmlNodeList list;

			try
			{
				doc.LoadXml(xml);
			}
			catch (Exception ex)
			{
				MetaLogging.Instance().LogError("VerifyXmlSignatureResponse", "exception loading xml", ex);
				return false;
			}
			// Runs before the codes are read and whether or not they are found, so fault text is
			// set even when Parse then returns false.
			CheckFault(doc);

			/* Auslesen der SignatureCheckDaten. */
			list = doc.GetElementsByTagName("SignatureCheck", "http://www.buergerkarte.at/namespaces/securitylayer/1.2#");
			if (list != null && list.Count > 0)
			{
				XmlElement element = (list[0] as XmlElement);
				// Code is searched only below that first SignatureCheck element, at any depth.
				list = element.GetElementsByTagName("Code", "http://www.buergerkarte.at/namespaces/securitylayer/1.2#");
				// If the container exists but has no Code, the property stays -1 and parsing
				// continues without returning false.
				if (list != null && list.Count > 0)
				{
					int tmp;
					// Trim allows surrounding whitespace, so " 2 " yields 2. A non-numeric value
					// returns false, and the later checks are not read.
					if (Int32.TryParse(list[0].InnerText.Trim(), out tmp))
					{
						this.SignatureCheck = tmp;
					}
					else
					{
						MetaLogging.Instance().LogError("VerifyXmlSignatureResponse", "Element SignatureCheck not numeric");
						return false;
					}
				}
			}
			else
			{
				MetaLogging.Instance().LogError("VerifyXmlSignatureResponse", "Element SignatureCheck not found");
				return false;
			}

			/* Auslesen der CertificateCheckDaten. */
			list = doc.GetElementsByTagName("CertificateCheck", "http://www.buergerkarte.at/namespaces/securitylayer/1.2#");
			if (list != null && list.Count > 0)
			{
				XmlElement element = (list[0] as XmlElement);
				list = element.GetElementsByTagName("Code", "http://www.buergerkarte.at/namespaces/securitylayer/1.2#");
				if (list != null && list.Count > 0)
				{
					int tmp;
					if (Int32.TryParse(list[0].InnerText.Trim(), out tmp))
					{
						this.CertificateCheck = tmp;
					}
					else
					{
						MetaLogging.Instance().LogError("VerifyXmlSignatureResponse", "Element CertificateCheck not numeric");
						return false;
					}
				}
			}
			else
			{
				MetaLogging.Instance().LogError("VerifyXmlSignatureResponse", "Element CertificateCheck not found");
				return false;
			}

			/* Auslesen der SignatureManifestCheckDaten. */
			list = doc.GetElementsByTagName("SignatureManifestCheck", "http://www.buergerkarte.at/namespaces/securitylayer/1.2#");
			if (list != null && list.Count > 0)
			{
				XmlElement element = (list[0] as XmlElement);
				list = element.GetElementsByTagName("Code", "http://www.buergerkarte.at/namespaces/securitylayer/1.2#");
				if (list != null && list.Count > 0)
				{
					int tmp;
					if (Int32.TryParse(list[0].InnerText.Trim(), out tmp))
					{
						this.SignatureManifestCheck = tmp;
					}
					else
					{
						MetaLogging.Instance().LogError("VerifyXmlSignatureResponse", "Element SignatureManifestCheck not numeric");
						return false;
					}
				}
			}
			else
			{
				MetaLogging.Instance().LogError("VerifyXmlSignatureResponse", "Element SignatureManifestCheck not found");
				return false;
			}

			// True means all three containers were found, but a code whose Code child was absent
			// is still -1.
			return true;
		}

		/// <summary>
		/// Prüft ob in der geparsten XmlSignatureResponse ein Fehler aufgetreten ist.
		/// </summary>
		/// <param name="xdoc">XmlSignatureResponse.</param>
		private void CheckFault(SafeXmlDocument xdoc)
		{
			// Searches the whole document for a Fault element in the SOAP envelope namespace.
			XmlNodeList list = xdoc.GetElementsByTagName("Fault", "http://schemas.xmlsoap.org/soap/envelope/");
			if (list.Count > 0)
			{
				// faultstring and Info are matched by qualified name without a namespace anywhere
				// in the document, not only inside Fault, so a prefixed "x:Info" would not match.
				XmlNodeList fault = xdoc.GetElementsByTagName("faultstring");
				if (fault.Count > 0)
				{
					// Takes the Value of the first child, which for a text node is its text.
					this.FaultString = fault[0].ChildNodes[0].Value;
				}
				XmlNodeList FaultInfo = xdoc.GetElementsByTagName("Info");
				if (FaultInfo.Count > 0)
				{
					this.FaultInfo = FaultInfo[0].ChildNodes[0].Value;
				}
			}
			else
			{
				// Clearing both fields here means reusing the object for a later Parse does not
				// keep an earlier fault's text.
				this.FaultInfo = "";
				this.FaultString = "";
			}
		}
	}
}
