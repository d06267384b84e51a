/*
 * Builds an XML identity confirmation from the public fields and signs it as an enveloped XML
 * signature with ETSI qualifying properties. StartSignature assembles the record, appends the
 * signature skeleton, fills both reference digests and leaves the canonical SignedInfo bytes in
 * toBeSigned. EndSignature then writes a raw signature over those bytes into the stored
 * SignatureValue element, and GetSignedXml serializes the result. Create runs all three steps with
 * the Signer's RSA key. The same steps can be called one by one, with GetToBeSigned in between, so
 * the signature can be made elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;
using System.Xml;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using SolviDor.Logging;

namespace SolviDor.InternalIdentRecord
{

	/// <summary>
	/// Holds the input fields and the state that one build-and-sign run shares. A single instance
	/// keeps one document at a time, and each StartSignature call replaces it.
	/// </summary>
	[System.Obsolete("will be removed")]
	public class CreateIdentRecord
	{
		#region attributes

		public string	Title;
		public string	GivenName;
		public string	FamilyName;
		/// <summary>
		/// Any value other than 0 or 1 is written as "unknown", not only 2.
		/// </summary>
		public int		SexCode;		//0 = male, 1 = female, 2 = not specified
		public DateTime	DateOfBirth;
		public string	PlaceOfBirth;
		public string	PhoneNumber;
		public string	EMailAddress;
		public string	HomeZIP;
		public string	IdType;
		public string	IdNumber;
		public string	IdIssueDate;
		public string	IdAuthority;
		public string	IdNation;

		public string	Binding_CINCSN;
		public string	Binding_MobileNumber;
		public string	Binding_Bestellnummer;

		public string	ActivationCode;

		public string	CountryCode;
		public string	CountryName;
		public string	PostalCode;
		public string	Municipality;
		public string	StreetName;
		public string	BuildingNumber;
		public string	PostalUnit;
		public string	DoorNumber;

		public string   SignatoryContract;
		public string   SignatoryContractType;

		public string	ServerToken_Token;
		public string	ServerToken_ServerIdentification;
		public string	ServerToken_ResponseUrl;

		/// <summary>
		/// Only Create reads this certificate, and it needs an RSA private key. The split flow
		/// takes its certificate as a parameter of StartSignature.
		/// </summary>
		public X509Certificate2 Signer;
		#endregion

		/// <summary>
		/// Created by StartSignature. It stays null until then, so GetSignedXml returns "" and
		/// EndSignature refuses to run.
		/// </summary>
		XmlDocument doc;
		/// <summary>
		/// Canonical bytes of the SignedInfo element. A signature over exactly these bytes is what
		/// EndSignature expects.
		/// </summary>
		byte[] toBeSigned;
		/// <summary>
		/// Kept so EndSignature can find the empty SignatureValue element that AddSignatureElement
		/// created, without searching the document.
		/// </summary>
		XmlElement XmlDsigSignatureValue;

		/// <summary>
		/// Each entry becomes one Value element named by its key. An empty dictionary writes no
		/// Custom block.
		/// </summary>
		public Dictionary<string, string> CustomFields;

		/// <summary>
		/// These fields start as "" so the length checks in the builders see empty rather than
		/// null. Binding_Bestellnummer, ActivationCode and the personal fields stay null.
		/// </summary>
		public CreateIdentRecord() {
			CustomFields = new Dictionary<string, string>();
			XmlDsigSignatureValue = null;
			doc = null;
			toBeSigned = null;
			Binding_CINCSN = "";
			Binding_MobileNumber = "";
			SignatoryContract = "";
			SignatoryContractType = "";
			ServerToken_Token = "";
			ServerToken_ServerIdentification = "";
			ServerToken_ResponseUrl = "";
		}

		/// <summary>
		/// Returns the signed XML, or "" after logging if no Signer is set or EndSignature fails.
		/// StartSignature returns only true, so its failures surface as exceptions, for example
		/// "invalid Binding" when no binding field is filled.
		/// </summary>
		public string Create() {
			if (Signer == null) {
				MetaLogging.Instance().LogError("no signer set");
				return "";
			}
			if (!this.StartSignature(Signer)) {
				MetaLogging.Instance().LogError("start signature");
				return "";
			}
			// SHA1 with PKCS#1 v1.5 padding matches the rsa-sha1 SignatureMethod written into
			// SignedInfo. A verifier would reject any other pairing.
			RSA key = Signer.GetRSAPrivateKey();
			byte[] signature = key.SignData(toBeSigned, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
			if (!this.EndSignature(signature)) {
				MetaLogging.Instance().LogError("start signature");
				return "";
			}
			return GetSignedXml();
		}

		/// <summary>
		/// Null until StartSignature has run. An external signer signs these bytes and passes the
		/// result to EndSignature.
		/// </summary>
		public byte[] GetToBeSigned() {
			return toBeSigned;
		}

		/// <summary>
		/// Serializes the whole document, signed or not. Before EndSignature the SignatureValue
		/// element is still empty.
		/// </summary>
		public string GetSignedXml() {
			if (doc == null) {
				return "";
			}
			return doc.OuterXml;
		}

		/// <summary>
		/// Builds a fresh document on every call, so a second call discards the earlier record and
		/// signature state.
		/// </summary>
		public bool StartSignature(X509Certificate2 Certificate) {
			doc = new XmlDocument();
			doc.PreserveWhitespace = true;

			// The root and its prefix declarations come first because every child element is
			// created in these namespaces.
			XmlElement root = doc.CreateElement(IDR_PREFIX, "Confirmation", IDR_NAMESPACE);
			doc.AppendChild(root);

			// Declaring all three prefixes on the root keeps their bindings in scope for each
			// canonicalization taken below.
			root.SetAttribute("xmlns:" + IDR_PREFIX, IDR_NAMESPACE);
			root.SetAttribute("xmlns:" + PD_PREFIX, PD_NAMESPACE);
			root.SetAttribute("xmlns:" + DSIG_PREFIX, DSIG_NAMESPACE);

			// The builders append in this fixed order, which sets the element order of the signed
			// record.
			CreateCompactPhysicalPerson(doc, root);

			CreateCompactPostalAddress(doc, root);

			CreateSignatoryData(doc, root);

			CreateIdentification(doc, root);

			CreateServerToken(doc, root);

			CreateCustomFields(doc, root);

			// Throws when no binding value is set, so StartSignature ends by exception before any
			// signature element exists.
			CreateBindingAndHash(doc, root);

			CreateSignatoryContract(doc, root);

			// Must run last. It digests the document as it stands on entry, so anything appended
			// afterwards would not be covered by the first reference.
			AddSignatureElement(doc, root, Certificate);

			return true;
		}

		/// <summary>
		/// Fails if StartSignature has not run, because the stored SignatureValue element would be
		/// null. The bytes are written as given, with no check against toBeSigned.
		/// </summary>
		public bool EndSignature(byte[] signature) {
			if ((doc == null) || (XmlDsigSignatureValue == null)) {
				MetaLogging.Instance().LogError("doc or XmlDsigSignatureValue is null");
				return false;
			}
			// Base64 with line breaks splits the text every 76 characters with CRLF. The next step
			// turns those into bare LF.
			string str_base64 = Convert.ToBase64String(signature, Base64FormattingOptions.InsertLineBreaks);
			// what to do with the signature
			// - replace "\r\n" with "\n"
			str_base64 = str_base64.Replace("\r\n", "\n");

			// SignatureValue sits outside SignedInfo, so adding its text does not change
			// toBeSigned after the fact.
			XmlDsigSignatureValue.AppendChild(doc.CreateTextNode(str_base64));

			return true;
		}

		/********************************************************************************************************/

		private void AddSignatureElement(XmlDocument doc, XmlElement root, X509Certificate2 Certificate) {
			// Embedded in KeyInfo as plain Base64 of the DER certificate, without line breaks.
			string encodedSignedCert = Convert.ToBase64String(Certificate.RawData);

			// Both SignedInfo's Id attribute and the QualifyingProperties Target carry this value,
			// and the final canonicalization selects SignedInfo by it.
			string SignatureId = "signedinfo-1";
			// the document to be signed = the id record
			byte[] canonicalizedBytes1 = DoC14N(doc);
			// The whole-document digest is taken before the Signature element is appended. This
			// gives the same node set that the enveloped-signature transform in the first
			// reference would leave after removing it.
			SHA256Managed TransformedHash1 = new SHA256Managed();
			string HashSigObj1 = Convert.ToBase64String(TransformedHash1.ComputeHash(canonicalizedBytes1));

			/****** XML structure start *****/

			XmlElement XmlDsigSignature = doc.CreateElement(DSIG_PREFIX, "Signature", DSIG_NAMESPACE);
			// The Signature element goes directly under the root, which makes it enveloped by the
			// document it signs.
			XmlDsigSignature.SetAttribute("Id", "signature-1");
			root.AppendChild(XmlDsigSignature);

			XmlElement SignedInfo = doc.CreateElement(DSIG_PREFIX, "SignedInfo", DSIG_NAMESPACE);
			// The Id is the hook that both the ETSI Target and the toBeSigned XPath rely on.
			// Changing one without the others breaks the link.
			SignedInfo.SetAttribute("Id", SignatureId);
			XmlDsigSignature.AppendChild(SignedInfo);

			// must be c14N
			XmlElement CanonicalizationMethod = doc.CreateElement(DSIG_PREFIX, "CanonicalizationMethod", DSIG_NAMESPACE);
			SignedInfo.AppendChild(CanonicalizationMethod);
			XmlAttribute CanonicalizationMethodAlgo = doc.CreateAttribute("Algorithm");
			CanonicalizationMethodAlgo.Value = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
			CanonicalizationMethod.Attributes.Append(CanonicalizationMethodAlgo);

			// This algorithm must stay in line with the hash and padding used in Create and by any
			// external signer.
			XmlElement SignatureMethod = doc.CreateElement(DSIG_PREFIX, "SignatureMethod", DSIG_NAMESPACE);
			SignedInfo.AppendChild(SignatureMethod);
			XmlAttribute SignatureMethodAlgo = doc.CreateAttribute("Algorithm");
			SignatureMethodAlgo.Value = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
			SignatureMethod.Attributes.Append(SignatureMethodAlgo);

			// 1

			XmlElement XmlDsigReference = CreateReference1(doc, HashSigObj1, SignedInfo);

			// 2

			XmlElement XmlDsigDigestValue2 = CreateEtsiReference(doc, SignedInfo, out string etsi_xpath);

			// Left empty here and filled by EndSignature. It has to be a child of Signature but
			// not of SignedInfo.
			XmlDsigSignatureValue = doc.CreateElement(DSIG_PREFIX, "SignatureValue", DSIG_NAMESPACE);
			XmlDsigSignature.AppendChild(XmlDsigSignatureValue);
			// see end-signature-process
			XmlElement XmlDsigKeyInfo = doc.CreateElement(DSIG_PREFIX, "KeyInfo", DSIG_NAMESPACE);
			// KeyInfo carries the signing certificate so a verifier can find the key without
			// outside lookups.
			XmlDsigSignature.AppendChild(XmlDsigKeyInfo);
			XmlElement XmlDsigX509Data = doc.CreateElement(DSIG_PREFIX, "X509Data", DSIG_NAMESPACE);
			XmlDsigKeyInfo.AppendChild(XmlDsigX509Data);
			XmlElement XmlDsigX509Certificate = doc.CreateElement(DSIG_PREFIX, "X509Certificate", DSIG_NAMESPACE);
			XmlDsigX509Data.AppendChild(XmlDsigX509Certificate);
			XmlDsigX509Certificate.AppendChild(doc.CreateTextNode(encodedSignedCert));

			XmlElement XmlDsigSignedInfo;
			// The ETSI Object must be in the document before the second digest is computed,
			// because that digest is taken over its SignedProperties subtree.
			CreateEtisObject(doc, SignatureId, XmlDsigSignature, Certificate, out XmlDsigSignedInfo);

			// the hash of the signed props

			byte[] canonicalizedBytes2 = DoC14N(doc, String.Format("{0}/descendant-or-self::node()|{0}//@*", etsi_xpath));
			string c2 = ASCIIEncoding.UTF8.GetString(canonicalizedBytes2);
			SHA256Managed TransformedHash2 = new SHA256Managed();
			// The canonical node set is the SignedProperties element with all its descendants and
			// their attributes, selected through the ETSI XPath. Its SHA-256 becomes the second
			// reference's DigestValue.
			var hashResult2 = TransformedHash2.ComputeHash(canonicalizedBytes2);
			// The second DigestValue must be filled before toBeSigned is canonicalized, because
			// SignedInfo contains it. toBeSigned is then the SignedInfo subtree with its
			// attributes, selected by the "signedinfo-1" Id.
			string HashSigObj2 = Convert.ToBase64String(hashResult2);
			// set the digest value
			XmlDsigDigestValue2.AppendChild(doc.CreateTextNode(HashSigObj2));
			// we will use this xpath in final signing process:
			toBeSigned = DoC14N(doc, "//*[@Id='" + SignatureId + /* signedinfo-1 */ "'] /descendant-or-self::node()|" +
				"//*[@Id='" + SignatureId + /* signedinfo-1 */ "']//@*");
		}

		/// <summary>
		/// Adds the second Reference, which points at the SignedProperties through an XPath filter
		/// 2.0 transform. It returns the empty DigestValue element so the caller can fill it once
		/// the ETSI object exists.
		/// </summary>
		private static XmlElement CreateEtsiReference(XmlDocument doc, XmlElement XmlDsigSignedInfo, out string etsi_xpath) {
			// Walks from the Object carrying Id "etsi-signed-1-1" down to SignedProperties. The
			// Object written in CreateEtisObject must keep that Id and that nesting.
			etsi_xpath = "//*[@Id='etsi-signed-1-1']/" + ETSI_PREFIX + ":QualifyingProperties/" + ETSI_PREFIX + ":SignedProperties";

			XmlElement XmlDsigReference = doc.CreateElement(DSIG_PREFIX, "Reference", DSIG_NAMESPACE);
			XmlDsigSignedInfo.AppendChild(XmlDsigReference);
			XmlAttribute XmlDsigReferenceId = doc.CreateAttribute("Id");
			XmlDsigReferenceId.Value = "etsi-data-reference-1-1";
			XmlDsigReference.Attributes.Append(XmlDsigReferenceId);
			XmlAttribute XmlDsigReferenceType = doc.CreateAttribute("Type");
			// The ETSI namespace constant ends in "#", so appending the local name gives the
			// reference type.
			XmlDsigReferenceType.Value = ETSI_NAMESPACE + "SignedProperties";
			XmlDsigReference.Attributes.Append(XmlDsigReferenceType);
			XmlAttribute XmlDsigReferenceURI = doc.CreateAttribute("URI");
			// An empty URI selects the whole document, which the intersect filter below then
			// narrows to the SignedProperties subtree.
			XmlDsigReferenceURI.Value = "";
			XmlDsigReference.Attributes.Append(XmlDsigReferenceURI);
			// Transformations - what is done with the node-set URI
			XmlElement XmlDsigReferenceTransforms = doc.CreateElement(DSIG_PREFIX, "Transforms", DSIG_NAMESPACE);
			XmlDsigReference.AppendChild(XmlDsigReferenceTransforms);
			XmlElement XmlDsigReferenceTransform = doc.CreateElement(DSIG_PREFIX, "Transform", DSIG_NAMESPACE);
			XmlDsigReferenceTransforms.AppendChild(XmlDsigReferenceTransform);
			XmlAttribute XmlDsigReferenceTransformAlgo = doc.CreateAttribute("Algorithm");
			XmlDsigReferenceTransformAlgo.Value = "http://www.w3.org/2002/06/xmldsig-filter2";
			XmlDsigReferenceTransform.Attributes.Append(XmlDsigReferenceTransformAlgo);
			// The filter element gets its own prefix declarations so the XPath text can be
			// resolved from the element alone.
			XmlElement XmlDsigReferenceTransformFilter = doc.CreateElement("xpf", "XPath", "http://www.w3.org/2002/06/xmldsig-filter2");
			XmlDsigReferenceTransformFilter.AppendChild(doc.CreateTextNode(etsi_xpath));
			XmlDsigReferenceTransform.AppendChild(XmlDsigReferenceTransformFilter);
			XmlAttribute XmlDsigReferenceTransformFilter1 = doc.CreateAttribute("Filter");
			XmlDsigReferenceTransformFilter1.Value = "intersect";
			XmlDsigReferenceTransformFilter.Attributes.Append(XmlDsigReferenceTransformFilter1);
			// The etsi prefix used inside the XPath text must be declared on this element for a
			// verifier to resolve it.
			XmlAttribute XmlDsigReferenceTransformFilter2 = doc.CreateAttribute("xmlns:" + ETSI_PREFIX);
			XmlDsigReferenceTransformFilter2.Value = ETSI_NAMESPACE;
			XmlDsigReferenceTransformFilter.Attributes.Append(XmlDsigReferenceTransformFilter2);
			XmlAttribute XmlDsigReferenceTransformFilter3 = doc.CreateAttribute("xmlns:xpf");
			XmlDsigReferenceTransformFilter3.Value = "http://www.w3.org/2002/06/xmldsig-filter2";
			XmlDsigReferenceTransformFilter.Attributes.Append(XmlDsigReferenceTransformFilter3);
			// SHA-256 matches the SHA256Managed digest computed in AddSignatureElement.
			XmlElement XmlDsigDigestMethod2 = doc.CreateElement(DSIG_PREFIX, "DigestMethod", DSIG_NAMESPACE);
			XmlDsigReference.AppendChild(XmlDsigDigestMethod2);
			XmlAttribute XmlDsigDigestMethodAlgo2 = doc.CreateAttribute("Algorithm");
			XmlDsigDigestMethodAlgo2.Value = "http://www.w3.org/2001/04/xmlenc#sha256";
			XmlDsigDigestMethod2.Attributes.Append(XmlDsigDigestMethodAlgo2);
			XmlElement XmlDsigQualifyingProperties2 = doc.CreateElement(DSIG_PREFIX, "DigestValue", DSIG_NAMESPACE);
			XmlDsigReference.AppendChild(XmlDsigQualifyingProperties2);
			// Returned empty on purpose. AddSignatureElement writes its text only after the signed
			// properties exist.
			return XmlDsigQualifyingProperties2;
		}

		/// <summary>
		/// Adds the first Reference over the whole document. Its transforms are
		/// enveloped-signature, then inclusive canonicalization, and HashSigObj1 must be the
		/// SHA-256 of exactly that output.
		/// </summary>
		private static XmlElement CreateReference1(XmlDocument doc, string HashSigObj1, XmlElement XmlDsigSignedInfo) {
			XmlElement XmlDsigReference = doc.CreateElement(DSIG_PREFIX, "Reference", DSIG_NAMESPACE);
			XmlDsigSignedInfo.AppendChild(XmlDsigReference);
			XmlAttribute XmlDsigReference1URI = doc.CreateAttribute("URI");
			// An empty URI means the document containing the signature.
			XmlDsigReference1URI.Value = "";
			XmlDsigReference.Attributes.Append(XmlDsigReference1URI);
			XmlElement XmlDsigReference1Transforms = doc.CreateElement(DSIG_PREFIX, "Transforms", DSIG_NAMESPACE);
			XmlDsigReference.AppendChild(XmlDsigReference1Transforms);
			XmlElement XmlDsigReference1Transform = doc.CreateElement(DSIG_PREFIX, "Transform", DSIG_NAMESPACE);
			XmlDsigReference1Transforms.AppendChild(XmlDsigReference1Transform);
			XmlAttribute XmlDsigReference1TransformAlgo = doc.CreateAttribute("Algorithm");
			XmlDsigReference1TransformAlgo.Value = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";
			XmlDsigReference1Transform.Attributes.Append(XmlDsigReference1TransformAlgo);
			XmlElement XmlDsigReference1Transform2 = doc.CreateElement(DSIG_PREFIX, "Transform", DSIG_NAMESPACE);
			XmlDsigReference1Transforms.AppendChild(XmlDsigReference1Transform2);
			XmlAttribute XmlDsigReference1TransformAlgo2 = doc.CreateAttribute("Algorithm");
			XmlDsigReference1TransformAlgo2.Value = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
			XmlDsigReference1Transform2.Attributes.Append(XmlDsigReference1TransformAlgo2);
			XmlElement XmlDsigDigestMethod1 = doc.CreateElement(DSIG_PREFIX, "DigestMethod", DSIG_NAMESPACE);
			XmlDsigReference.AppendChild(XmlDsigDigestMethod1);
			XmlAttribute XmlDsigDigestMethodAlgo1 = doc.CreateAttribute("Algorithm");
			XmlDsigDigestMethodAlgo1.Value = "http://www.w3.org/2001/04/xmlenc#sha256";
			XmlDsigDigestMethod1.Attributes.Append(XmlDsigDigestMethodAlgo1);
			XmlElement XmlDsigDigestValue1 = doc.CreateElement(DSIG_PREFIX, "DigestValue", DSIG_NAMESPACE);
			XmlDsigReference.AppendChild(XmlDsigDigestValue1);
			XmlDsigDigestValue1.AppendChild(doc.CreateTextNode(HashSigObj1));
			return XmlDsigReference;
		}

		/// <summary>
		/// Appends the ETSI Object holding QualifyingProperties and SignedProperties. The
		/// SignedProperties element is handed back through the out parameter.
		/// </summary>
		private void CreateEtisObject(XmlDocument doc, string SignatureId, XmlElement XmlDsigSignature,
			X509Certificate2 Certificate, out XmlElement SignedProperties) {
			XmlElement XmlDsigObject = doc.CreateElement(DSIG_PREFIX, "Object", DSIG_NAMESPACE);
			XmlDsigSignature.AppendChild(XmlDsigObject);
			XmlAttribute XmlDsigObjectId = doc.CreateAttribute("Id");
			// The ETSI XPath in CreateEtsiReference looks for this exact Id.
			XmlDsigObjectId.Value = "etsi-signed-1-1";
			XmlDsigObject.Attributes.Append(XmlDsigObjectId);
			XmlElement XmlDsigQualifyingProperties = doc.CreateElement(ETSI_PREFIX, "QualifyingProperties", ETSI_NAMESPACE);
			XmlDsigObject.AppendChild(XmlDsigQualifyingProperties);
			XmlAttribute XmlDsigQualifyingPropertiesAlgo = doc.CreateAttribute("Target");
			// Ties the qualifying properties to the SignedInfo Id.
			XmlDsigQualifyingPropertiesAlgo.Value = SignatureId;
			XmlDsigQualifyingProperties.Attributes.Append(XmlDsigQualifyingPropertiesAlgo);
			XmlAttribute XmlDsigQualifyingPropertiesAlgo2 = doc.CreateAttribute("xmlns:" + ETSI_PREFIX);
			XmlDsigQualifyingPropertiesAlgo2.Value = ETSI_NAMESPACE;
			XmlDsigQualifyingProperties.Attributes.Append(XmlDsigQualifyingPropertiesAlgo2);
			SignedProperties = doc.CreateElement(ETSI_PREFIX, "SignedProperties", ETSI_NAMESPACE);
			XmlDsigQualifyingProperties.AppendChild(SignedProperties);

			XmlElement XmlDsigEtsiSignedSignatureProperties = doc.CreateElement(ETSI_PREFIX, "SignedSignatureProperties", ETSI_NAMESPACE);
			SignedProperties.AppendChild(XmlDsigEtsiSignedSignatureProperties);
			XmlElement signingTime = doc.CreateElement(ETSI_PREFIX, "SigningTime", ETSI_NAMESPACE);
			XmlDsigEtsiSignedSignatureProperties.AppendChild(signingTime);
			// UTC time to the second with a literal Z. Each run therefore yields a different
			// SignedProperties digest.
			signingTime.AppendChild(doc.CreateTextNode(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss") + "Z"));
			XmlElement XmlDsigEtsiSigningCertificate = doc.CreateElement(ETSI_PREFIX, "SigningCertificate", ETSI_NAMESPACE);
			XmlDsigEtsiSignedSignatureProperties.AppendChild(XmlDsigEtsiSigningCertificate);
			XmlElement XmlDsigEtsiSigningCertificateV11 = doc.CreateElement(ETSI_PREFIX, "Cert", ETSI_NAMESPACE);
			XmlDsigEtsiSigningCertificate.AppendChild(XmlDsigEtsiSigningCertificateV11);
			XmlElement XmlDsigEtsiCertDigest = doc.CreateElement(ETSI_PREFIX, "CertDigest", ETSI_NAMESPACE);
			XmlDsigEtsiSigningCertificateV11.AppendChild(XmlDsigEtsiCertDigest);
			XmlElement XmlDsigEtsiCertDigestAlgo = doc.CreateElement(ETSI_PREFIX, "DigestMethod", ETSI_NAMESPACE);
			XmlDsigEtsiCertDigest.AppendChild(XmlDsigEtsiCertDigestAlgo);
			XmlAttribute XmlDsigEtsiCertDigestAlgoURI = doc.CreateAttribute("Algorithm");
			XmlDsigEtsiCertDigestAlgoURI.Value = "http://www.w3.org/2000/09/xmldsig#sha1";
			XmlElement XmlDsigEtsiCertDigestValue = doc.CreateElement(ETSI_PREFIX, "DigestValue", ETSI_NAMESPACE);
			XmlDsigEtsiCertDigest.AppendChild(XmlDsigEtsiCertDigestValue);
			// pre hashed cert
			SHA1Managed TransformedHash1 = new SHA1Managed();
			// The certificate digest is SHA-1 over the DER bytes, matching the DigestMethod
			// declared just above.
			byte[] hashResult1 = TransformedHash1.ComputeHash(Certificate.RawData);
			string HashSigObj1 = Convert.ToBase64String(hashResult1);

			// The Algorithm attribute is attached only here, but it still ends up inside
			// SignedProperties before that subtree is digested.
			XmlDsigEtsiCertDigestAlgo.Attributes.Append(XmlDsigEtsiCertDigestAlgoURI);
			XmlDsigEtsiCertDigestValue.AppendChild(doc.CreateTextNode(HashSigObj1));

			XmlElement XmlDsigEtsiIssuerSerial = doc.CreateElement(ETSI_PREFIX, "IssuerSerial", ETSI_NAMESPACE);
			XmlDsigEtsiSigningCertificateV11.AppendChild(XmlDsigEtsiIssuerSerial);
			XmlElement XmlDsigX509IssuerName = doc.CreateElement(DSIG_PREFIX, "X509IssuerName", DSIG_NAMESPACE);
			XmlDsigEtsiIssuerSerial.AppendChild(XmlDsigX509IssuerName);
			XmlDsigX509IssuerName.AppendChild(doc.CreateTextNode(Certificate.Issuer));
			XmlElement XmlDsigX509SerialNumber = doc.CreateElement(DSIG_PREFIX, "X509SerialNumber", DSIG_NAMESPACE);
			XmlDsigEtsiIssuerSerial.AppendChild(XmlDsigX509SerialNumber);
			// The certificate reports its serial as hex, and a leading "0" keeps BigInteger from
			// reading a high first digit as negative. For example, "80" alone parses to -128,
			// while "080" gives 128, written out in decimal.
			BigInteger n = BigInteger.Parse("0" + Certificate.SerialNumber, NumberStyles.HexNumber);
			XmlDsigX509SerialNumber.AppendChild(doc.CreateTextNode(n.ToString()));
			XmlElement XmlDsigsignaturePolicyIdentifier = doc.CreateElement(ETSI_PREFIX, "SignaturePolicyIdentifier", ETSI_NAMESPACE);
			XmlDsigEtsiSignedSignatureProperties.AppendChild(XmlDsigsignaturePolicyIdentifier);
			// An empty SignaturePolicyImplied element means no explicit policy is named.
			XmlElement XmlDsigsignaturePolicyImplied = doc.CreateElement(ETSI_PREFIX, "SignaturePolicyImplied", ETSI_NAMESPACE);
			XmlDsigsignaturePolicyIdentifier.AppendChild(XmlDsigsignaturePolicyImplied);

			XmlElement XmlDsigEtsiSignedDataObjectProperties = doc.CreateElement(ETSI_PREFIX, "SignedDataObjectProperties", ETSI_NAMESPACE);
			SignedProperties.AppendChild(XmlDsigEtsiSignedDataObjectProperties);
			XmlElement XmlDsigDataObjectFormats = doc.CreateElement(ETSI_PREFIX, "DataObjectFormat", ETSI_NAMESPACE);
			XmlDsigEtsiSignedDataObjectProperties.AppendChild(XmlDsigDataObjectFormats);
			XmlAttribute XmlDsigDataObjectFormatsRef = doc.CreateAttribute("ObjectReference");
			// The MIME type is written as a fixed string.
			XmlDsigDataObjectFormatsRef.Value = "#reference-1-1";
			XmlDsigDataObjectFormats.Attributes.Append(XmlDsigDataObjectFormatsRef);
			XmlElement XmlDsigMimeType = doc.CreateElement(ETSI_PREFIX, "MimeType", ETSI_NAMESPACE);
			XmlDsigDataObjectFormats.AppendChild(XmlDsigMimeType);
			XmlDsigMimeType.AppendChild(doc.CreateTextNode(@"application/xhtml+xml"));

		}

		/// <summary>
		/// Canonicalizes only the nodes that the XPath selects. The resulting node set decides
		/// which nodes the digest covers.
		/// </summary>
		private byte[] DoC14N(XmlDocument doc, string xpath) {
			// Only the etsi, pd and dsig prefixes are registered here, so any XPath passed in can
			// use only those. The idr prefix is not available.
			XmlNamespaceManager nsmanager = new XmlNamespaceManager(doc.NameTable);
			nsmanager.AddNamespace(ETSI_PREFIX, ETSI_NAMESPACE);
			nsmanager.AddNamespace(PD_PREFIX, PD_NAMESPACE);
			nsmanager.AddNamespace(DSIG_PREFIX, DSIG_NAMESPACE);

			// Inclusive canonicalization without comments, as declared in CanonicalizationMethod
			// and in the first reference's transform.
			XmlDsigC14NTransform c14n = new XmlDsigC14NTransform(false);
			// The selected list is the complete input, so an XPath that matches nothing gives
			// empty output.
			XmlNodeList n = doc.SelectNodes(xpath, nsmanager);
			c14n.LoadInput(n);
			return DoC14N(c14n);
		}

		/// <summary>
		/// Canonicalizes the document as it currently stands, with no node filtering.
		/// </summary>
		private byte[] DoC14N(XmlDocument doc) {
			XmlDsigC14NTransform c14n = new XmlDsigC14NTransform(false);
			c14n.LoadInput(doc);
			return DoC14N(c14n);
		}

		/// <summary>
		/// Reads the transform's output stream into a byte array sized from its length. It returns
		/// null after logging if the transform throws.
		/// </summary>
		private byte[] DoC14N(XmlDsigC14NTransform c14n) {
			byte[] bytes = null;
			try {
				// The output is cast to a Stream because GetOutput returns object. The stream is
				// disposed once its bytes are copied.
				using (Stream o = (Stream)c14n.GetOutput()) {
					long n = o.Length;
					bytes = new byte[n];
					o.Read(bytes, 0, (int)n);
				}
			}
			catch (Exception ex) {
				MetaLogging.Instance().LogError("exception in DoC14N, " + ex.Message);
				return null;
			}
			return bytes;
		}

		/// <summary>
		/// Writes the contract only when both the content and its type are non-empty. The type goes
		/// into a FileType attribute.
		/// </summary>
		private void CreateSignatoryContract(XmlDocument doc, XmlElement root) {
			if ((SignatoryContract == null) || (SignatoryContract.Length <= 0)
				|| (SignatoryContractType == null) || (SignatoryContractType.Length <= 0)) {
				return;
			}

			XmlElement cont = doc.CreateElement(IDR_PREFIX, "SignatoryContract", IDR_NAMESPACE);
			root.AppendChild(cont);
			XmlAttribute type = doc.CreateAttribute("FileType");
			type.Value = SignatoryContractType;
			cont.Attributes.Append(type);
			cont.AppendChild(doc.CreateTextNode(SignatoryContract));
		}

		/// <summary>
		/// Writes the Binding element and then the Hash element. The hash input takes its value
		/// from whichever binding was chosen.
		/// </summary>
		private void CreateBindingAndHash(XmlDocument doc, XmlElement root) {
			XmlElement cincsn = doc.CreateElement(IDR_PREFIX, "Binding", IDR_NAMESPACE);
			root.AppendChild(cincsn);

			string cinc = "";

			// The checks run in a fixed priority: CINCSN first, then the mobile number, then
			// Bestellnummer. Only the first non-empty one is written, matching the schema's
			// choice.
			if ((Binding_CINCSN != null) && (Binding_CINCSN.Length > 0)) {
				XmlElement CINCSN = doc.CreateElement(IDR_PREFIX, "CINCSN", IDR_NAMESPACE);
				cincsn.AppendChild(CINCSN);
				CINCSN.AppendChild(doc.CreateTextNode(Binding_CINCSN));
				cinc = Binding_CINCSN;
			}
			else if ((Binding_MobileNumber != null) && (Binding_MobileNumber.Length > 0)) {
				XmlElement CINCSN = doc.CreateElement(PD_PREFIX, "SolviDorQES", PD_NAMESPACE);
				cincsn.AppendChild(CINCSN);
				XmlElement mobile = doc.CreateElement(PD_PREFIX, "FormattedNumber", PD_NAMESPACE);
				CINCSN.AppendChild(mobile);
				mobile.AppendChild(doc.CreateTextNode(Binding_MobileNumber));
				cinc = Binding_MobileNumber;
			}
			else if ((Binding_Bestellnummer != null) && (Binding_Bestellnummer.Length > 0)) {
				XmlElement CINCSN = doc.CreateElement(IDR_PREFIX, "Bestellnummer", IDR_NAMESPACE);
				cincsn.AppendChild(CINCSN);
				CINCSN.AppendChild(doc.CreateTextNode(Binding_Bestellnummer));
				cinc = Binding_Bestellnummer;
			}
			else {
				// Having none of the three bindings is fatal. The exception propagates out of
				// StartSignature and Create.
				throw new Exception("invalid Binding");
			}

			// <xs:element name="Binding">
			//	<xs:complexType>
			//		<xs:choice>
			//			<xs:element name="CINCSN" type="xs:string" />
			//			<xs:element name="SolviDorQES">
			//				<xs:complexType>
			//					<xs:sequence>
			//						<xs:element name="FormattedNumber" type="xs:string" maxOccurs="1" minOccurs="1" />
			//					</xs:sequence>
			//				</xs:complexType>
			//			</xs:element>
			//			<xs:element name="Bestellnummer" type="xs:string" />
			//		</xs:choice>
			//	</xs:complexType>
			//</xs:element>

			// Create the hash structure
			XmlElement Hash = doc.CreateElement(IDR_PREFIX, "Hash", IDR_NAMESPACE);
			root.AppendChild(Hash);
			XmlElement HashAlg = doc.CreateElement(IDR_PREFIX, "HashValue", IDR_NAMESPACE);
			Hash.AppendChild(HashAlg);
			// The hash input is the chosen binding value joined with ActivationCode, encoded as
			// UTF-8. For example, "A1" with "42" hashes "A142", and a null ActivationCode adds
			// nothing.
			byte[] hash_input = ASCIIEncoding.UTF8.GetBytes(cinc + ActivationCode);

			SHA1Managed TransformedHash1 = new SHA1Managed();
			TransformedHash1.Initialize();
			TransformedHash1.ComputeHash(hash_input);
			// After ComputeHash, the Hash property holds that result, here 20 SHA-1 bytes encoded
			// as Base64.
			HashAlg.AppendChild(doc.CreateTextNode(Convert.ToBase64String(TransformedHash1.Hash)));
		}

		/// <summary>
		/// Skips the block only when all eight address fields are null. A single set field makes
		/// the whole block appear.
		/// </summary>
		private void CreateCompactPostalAddress(XmlDocument doc, XmlElement root) {
			if ((CountryCode == null) && (CountryName == null) && (PostalCode == null) && (Municipality == null)
				&& (StreetName == null) && (BuildingNumber == null)
				&& (PostalUnit == null) && (DoorNumber == null)) {
				return;
			}
			XmlElement pda = doc.CreateElement(PD_PREFIX, "CompactPostalAddress", PD_NAMESPACE);
			root.AppendChild(pda);

			if (CountryCode != null) {
				XmlElement ccode = doc.CreateElement(PD_PREFIX, "CountryCode", PD_NAMESPACE);
				pda.AppendChild(ccode);
				ccode.AppendChild(doc.CreateTextNode(CountryCode));
			}
			if (CountryName != null) {
				XmlElement cname = doc.CreateElement(PD_PREFIX, "CountryName", PD_NAMESPACE);
				pda.AppendChild(cname);
				cname.AppendChild(doc.CreateTextNode(CountryName));
			}
			// PostalCode, Municipality, StreetName and BuildingNumber are written whenever the
			// block is, with no null check of their own.
			XmlElement pcode = doc.CreateElement(PD_PREFIX, "PostalCode", PD_NAMESPACE);
			pda.AppendChild(pcode);
			pcode.AppendChild(doc.CreateTextNode(PostalCode));
			XmlElement muni = doc.CreateElement(PD_PREFIX, "Municipality", PD_NAMESPACE);
			pda.AppendChild(muni);
			muni.AppendChild(doc.CreateTextNode(Municipality));

			XmlElement daddy = doc.CreateElement(PD_PREFIX, "DeliveryAddress", PD_NAMESPACE);
			pda.AppendChild(daddy);
			XmlElement sname = doc.CreateElement(PD_PREFIX, "StreetName", PD_NAMESPACE);
			daddy.AppendChild(sname);
			sname.AppendChild(doc.CreateTextNode(StreetName));
			XmlElement bnum = doc.CreateElement(PD_PREFIX, "BuildingNumber", PD_NAMESPACE);
			daddy.AppendChild(bnum);
			bnum.AppendChild(doc.CreateTextNode(BuildingNumber));
			// Unit and DoorNumber are optional and are left out when null.
			if (PostalUnit != null) {
				XmlElement unit = doc.CreateElement(PD_PREFIX, "Unit", PD_NAMESPACE);
				daddy.AppendChild(unit);
				unit.AppendChild(doc.CreateTextNode(PostalUnit));
			}
			if (DoorNumber != null) {
				XmlElement door = doc.CreateElement(PD_PREFIX, "DoorNumber", PD_NAMESPACE);
				daddy.AppendChild(door);
				door.AppendChild(doc.CreateTextNode(DoorNumber));
			}
		}

		/// <summary>
		/// The block appears only when ServerIdentification is non-empty. Token and ResponseUrl are
		/// written even if they are empty.
		/// </summary>
		private void CreateServerToken(XmlDocument doc, XmlElement root) {
			if ((ServerToken_ServerIdentification == null) || (ServerToken_ServerIdentification.Length <= 0)) {
				return;
			}

			XmlElement stok = doc.CreateElement(IDR_PREFIX, "ServerToken", IDR_NAMESPACE);
			root.AppendChild(stok);

			XmlElement tok = doc.CreateElement(IDR_PREFIX, "Token", IDR_NAMESPACE);
			stok.AppendChild(tok);
			// The tok variable is reused for all three children, and each one is appended before
			// the next is created.
			tok.AppendChild(doc.CreateTextNode(ServerToken_Token));

			tok = doc.CreateElement(IDR_PREFIX, "ServerIdentification", IDR_NAMESPACE);
			stok.AppendChild(tok);
			tok.AppendChild(doc.CreateTextNode(ServerToken_ServerIdentification));

			tok = doc.CreateElement(IDR_PREFIX, "ResponseUrl", IDR_NAMESPACE);
			stok.AppendChild(tok);
			tok.AppendChild(doc.CreateTextNode(ServerToken_ResponseUrl));
		}

		/// <summary>
		/// Both null and empty dictionaries produce nothing.
		/// </summary>
		private void CreateCustomFields(XmlDocument doc, XmlElement root) {
			if (CustomFields == null) {
				return;
			}
			if (CustomFields.Count <= 0) {
				return;
			}

			XmlElement custom = doc.CreateElement(IDR_PREFIX, "Custom", IDR_NAMESPACE);
			root.AppendChild(custom);

			// Elements follow the dictionary's enumeration order, which becomes part of the signed
			// content.
			foreach (var custom_name in CustomFields.Keys) {
				XmlElement cnode = doc.CreateElement(IDR_PREFIX, "Value", IDR_NAMESPACE);
				custom.AppendChild(cnode);
				XmlAttribute cnodename = doc.CreateAttribute("Name");
				cnodename.Value = custom_name;
				cnode.Attributes.Append(cnodename);
				cnode.AppendChild(doc.CreateTextNode(CustomFields[custom_name]));
			}
		}

		/// <summary>
		/// The element is built detached and attached only if it gets a child. Fields are tested
		/// for null only, so an empty string still yields an empty element.
		/// </summary>
		private void CreateIdentification(XmlDocument doc, XmlElement root) {
			XmlElement ident = doc.CreateElement(IDR_PREFIX, "Identification", IDR_NAMESPACE);

			if (IdType != null) {
				XmlElement id = doc.CreateElement(IDR_PREFIX, "IdType", IDR_NAMESPACE);
				ident.AppendChild(id);
				id.AppendChild(doc.CreateTextNode(IdType));
			}
			if (IdNumber != null) {
				XmlElement id = doc.CreateElement(IDR_PREFIX, "IdNumber", IDR_NAMESPACE);
				ident.AppendChild(id);
				id.AppendChild(doc.CreateTextNode(IdNumber));
			}
			if (IdIssueDate != null) {
				XmlElement id = doc.CreateElement(IDR_PREFIX, "IdIssueDate", IDR_NAMESPACE);
				ident.AppendChild(id);
				id.AppendChild(doc.CreateTextNode(IdIssueDate));
			}
			if (IdAuthority != null) {
				XmlElement id = doc.CreateElement(IDR_PREFIX, "IdAuthority", IDR_NAMESPACE);
				ident.AppendChild(id);
				id.AppendChild(doc.CreateTextNode(IdAuthority));
			}
			if (IdNation != null) {
				XmlElement id = doc.CreateElement(IDR_PREFIX, "IdNation", IDR_NAMESPACE);
				ident.AppendChild(id);
				id.AppendChild(doc.CreateTextNode(IdNation));
			}

			// This prevents an empty Identification element when every Id field is null.
			if (ident.ChildNodes.Count > 0) {
				root.AppendChild(ident);
			}
		}

		/// <summary>
		/// SignatoryData is always appended, even if all three fields are empty. Each child needs a
		/// non-empty value.
		/// </summary>
		private void CreateSignatoryData(XmlDocument doc, XmlElement root) {
			XmlElement person = doc.CreateElement(IDR_PREFIX, "SignatoryData", IDR_NAMESPACE);
			root.AppendChild(person);

			if ((PhoneNumber != null) && (PhoneNumber.Length > 0)) {
				XmlElement val = doc.CreateElement(IDR_PREFIX, "PhoneNumber", IDR_NAMESPACE);
				person.AppendChild(val);
				val.AppendChild(doc.CreateTextNode(PhoneNumber));
			}
			if ((EMailAddress != null) && (EMailAddress.Length > 0)) {
				XmlElement val = doc.CreateElement(IDR_PREFIX, "EMailAddress", IDR_NAMESPACE);
				person.AppendChild(val);
				val.AppendChild(doc.CreateTextNode(EMailAddress));
			}
			if ((HomeZIP != null) && (HomeZIP.Length > 0)) {
				XmlElement val = doc.CreateElement(IDR_PREFIX, "HomeZIP", IDR_NAMESPACE);
				person.AppendChild(val);
				val.AppendChild(doc.CreateTextNode(HomeZIP));
			}
		}

		/// <summary>
		/// Name, sex and date of birth are always written. Only PlaceOfBirth is optional.
		/// </summary>
		private void CreateCompactPhysicalPerson(XmlDocument doc, XmlElement root) {
			XmlElement cpp = doc.CreateElement(PD_PREFIX, "CompactPhysicalPerson", PD_NAMESPACE);
			root.AppendChild(cpp);

			XmlElement cn = doc.CreateElement(PD_PREFIX, "CompactName", PD_NAMESPACE);
			cpp.AppendChild(cn);
			XmlElement gn = doc.CreateElement(PD_PREFIX, "GivenName", PD_NAMESPACE);
			cn.AppendChild(gn);
			gn.AppendChild(doc.CreateTextNode(GivenName));
			XmlElement fn = doc.CreateElement(PD_PREFIX, "FamilyName", PD_NAMESPACE);
			cn.AppendChild(fn);
			fn.AppendChild(doc.CreateTextNode(FamilyName));
			XmlAttribute pat = doc.CreateAttribute("primary");
			// The primary attribute on FamilyName always has this fixed value.
			pat.Value = "undefined";
			fn.Attributes.Append(pat);

			XmlElement sex = doc.CreateElement(PD_PREFIX, "Sex", PD_NAMESPACE);
			cpp.AppendChild(sex);
			// For example, 0 gives "male", 1 gives "female", and 2 or 7 gives "unknown".
			if (SexCode == 0) {
				sex.AppendChild(doc.CreateTextNode("male"));
			}
			else if (1 == SexCode) {
				sex.AppendChild(doc.CreateTextNode("female"));
			}
			else {
				sex.AppendChild(doc.CreateTextNode("unknown"));
			}
			XmlElement dobirth = doc.CreateElement(PD_PREFIX, "DateOfBirth", PD_NAMESPACE);
			cpp.AppendChild(dobirth);
			// Only the date part is written. A default DateTime yields "0001-01-01".
			dobirth.AppendChild(doc.CreateTextNode(DateOfBirth.ToString("yyyy-MM-dd")));
			// Null and empty are both treated as absent.
			if ((PlaceOfBirth != null) && (PlaceOfBirth.Length > 0)) {
				XmlElement pobirth = doc.CreateElement(PD_PREFIX, "PlaceOfBirth", PD_NAMESPACE);
				cpp.AppendChild(pobirth);
				pobirth.AppendChild(doc.CreateTextNode(PlaceOfBirth));
			}
		}

		/// <summary>
		/// Prefix and namespace pairs used for element creation, root declarations and XPath
		/// resolution. The ETSI pair is declared on QualifyingProperties and on the filter element,
		/// not on the root.
		/// </summary>
		static readonly string IDR_PREFIX = "idr";
		static readonly string IDR_NAMESPACE = "http://reference.e-government.gv.at/namespace/idconfirmation#";

		static readonly string PD_PREFIX = "pd";
		static readonly string PD_NAMESPACE = "http://reference.e-government.gv.at/namespace/persondata/20020228#";

		static readonly string DSIG_PREFIX = "dsig";
		static readonly string DSIG_NAMESPACE = "http://www.w3.org/2000/09/xmldsig#";

		static readonly string ETSI_PREFIX = "etsi";
		static readonly string ETSI_NAMESPACE = "http://uri.etsi.org/01903/v1.1.1#";
	}
}
