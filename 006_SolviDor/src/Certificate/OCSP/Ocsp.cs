/*
 * Queries an OCSP responder about a certificate using BouncyCastle. OCSPCheck finds the responder
 * URI in the certificate's Authority Information Access extension and builds a CertificateID from
 * the certificate and its issuer. It encodes a request, adding a random nonce when the static
 * UseNonce flag is set, and sends it by HTTP GET or POST. It then verifies the signed response and
 * interprets it. The outcome is an OcspResult: null when no URI, no ID or no successful response
 * is available, otherwise ok, revoked with time and reason, or unknown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Utilities;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Ocsp;
using SolviDor.Logging;
using SolviDor.Randomizer;
using SolviDor.Certificate.Bouncycastle;

namespace SolviDor.Certificate.OCSP
{
    public class Ocsp
    {
        /// <summary>
        /// Static and writable, so setting it changes every later request made through this class
        /// in the process.
        /// </summary>
        public static bool UseNonce = false;
        /// <summary>
        /// Returns the first OCSP access location that is a URI longer than three characters. It
        /// returns an empty string when the extension is missing or parsing throws. A shorter URI
        /// is stored but the search continues, so a later OCSP URI replaces it; the short one is
        /// returned only if nothing later overwrites it.
        /// </summary>
        public static string GetOcspUri(X509Certificate cert)
        {
            string uri = "";

            try
            {
                //https://www.openssl.org/docs/manmaster/man5/x509v3_config.html#Authority-Information-Access
                Asn1OctetString extVal = cert.GetExtensionValue(X509Extensions.AuthorityInfoAccess);

                if (extVal == null)
                {
                    return uri;
                }

                Asn1Object obj = Asn1Object.FromByteArray(extVal.GetOctets());
                
                AuthorityInformationAccess aia = AuthorityInformationAccess.GetInstance(obj);
                
                AccessDescription[] ads = aia.GetAccessDescriptions();
                
                foreach (AccessDescription ad in ads)
                {
                    if (ad != null && ad.AccessMethod.Id.Equals("1.3.6.1.5.5.7.48.1"))//1.3.6.1.5.5.7.48.1 means ocsp
                    {
                        GeneralName gn = ad.AccessLocation;
                        if (gn.TagNo == GeneralName.UniformResourceIdentifier)
                        {
                            uri = DerIA5String.GetInstance(gn.Name).ToString();
                            if (uri.Length > 3)
                            {
                                break;//possible break because only one uri for cert is necessary
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError(null, "GetOcspUri", "exception", ex);
            }

            return uri;
        }

        /// <summary>
        /// Checks the certificate via the OCSP uri from the certificate.
        /// </summary>
        /// <param name="cert">Certificate to check</param>
        /// <param name="issuer">Issuer certificate of cert to check</param>
        /// <returns>OcspResult</returns>
        public static OcspResult OCSPCheck(X509Certificate cert, X509Certificate issuer)
        {
            return OCSPCheck(null, cert, issuer);
        }
        
        /// <summary>
        /// The issuer is used both to build the CertificateID and, passed further on, to check the
        /// response signature. A certificate without an OCSP URI gives null after a warning.
        /// </summary>
        public static OcspResult OCSPCheck(string sessionid, X509Certificate cert, X509Certificate issuer)
        {
            CertificateID id = Functions.GetCertificateID(cert, issuer);

            string uri = GetOcspUri(cert);
            if (String.IsNullOrWhiteSpace(uri))
            {
                MetaLogging.Instance().LogWarning(sessionid, "OCSPCheck", "no ocsp url");
                return null;
            }

            return OCSPCheck(sessionid, uri, id, issuer);
        }

        public static OcspResult OCSPCheck(string uri, CertificateID certId)
        {
            return OCSPCheck(null, uri, certId);
        }
        
        /// <summary>
        /// Returns null for a blank URI, a null ID, or when no successful response arrives;
        /// otherwise it returns the parsed result. When issuer is null, ParseOCSPResponse has no
        /// key to verify the signature with, so it reports an unknown result.
        /// </summary>
        public static OcspResult OCSPCheck(string sessionid, string uri, CertificateID certId, X509Certificate issuer = null)
        {
            if (String.IsNullOrWhiteSpace(uri))
            {
                return null;
            }

            if (null == certId)
            {
                return null;
            }

            MetaLogging.Instance().LogMessage(sessionid, "OCSPCheck", "ocsp url " + uri);

            OcspResp resp = DoOCSPRequest(sessionid, new Uri(uri), certId);
            if (null == resp)
            {
                return null;
            }
            
            return ParseOCSPResponse(sessionid, resp, certId, issuer);
        }

        /// <summary>
        /// Encodes one OCSP request for certId. When UseNonce is set, 16 random bytes go into the
        /// nonce extension, marked non-critical. Otherwise extensions stays null and no request
        /// extensions are added. Returns null on OCSP or IO errors.
        /// </summary>
        private static byte[] GetOCSPPackage(string sessionid, CertificateID certId)
        {
            try
            {
                X509Extensions extensions = null;

                if (UseNonce)
                {
                    //because we support nonce, we need to check out this value after request
                    byte[] rndToken = Randomizer.Randomizer.RandomBytes(16);

                    Dictionary<DerObjectIdentifier, X509Extension> extDict = new Dictionary<DerObjectIdentifier, X509Extension>();
                    X509Extension xe = new X509Extension(false, new Org.BouncyCastle.Asn1.DerOctetString(rndToken));
                    extDict.Add(OcspObjectIdentifiers.PkixOcspNonce, xe);
                    extensions = new X509Extensions(extDict);
                }

                OcspReqGenerator gen = new OcspReqGenerator();
                gen.AddRequest(certId);
                gen.SetRequestExtensions(extensions);

                OcspReq req = gen.Generate();

                return req?.GetEncoded();
            }
            catch (OcspException ex)
            {
                MetaLogging.Instance().LogError(sessionid, "GetOCSPPackage", "ocsp exception", ex);
            }
            catch (IOException ex)
            {
                MetaLogging.Instance().LogError(sessionid, "GetOCSPPackage", "ocsp io exception", ex);
            }
            return null;
        }

        /// <summary>
        /// Sends the request and returns the response only if its status is Successful. Encoded
        /// requests shorter than 255 bytes are first tried as GET, with the base64 text appended to
        /// the URI path after a slash. If that throws or is not successful, the same bytes are sent
        /// by POST. Example: a 120-byte request tries GET then POST if needed, while a 300-byte
        /// request goes straight to POST. Each attempt allows 20 seconds for the request and 20 for
        /// reading.
        /// </summary>
        private static OcspResp DoOCSPRequest(string sessionid, System.Uri uri, CertificateID certId)
        {
            OcspResp ocspResp = null;

            //
            // prepare the https request
            //
            byte[] packageArray = GetOCSPPackage(sessionid, certId);

            if (packageArray.Length < 255)
            {//ocsp request via http get if request is smaller 255 bytes.
                try
                {
                    MetaLogging.Instance().LogMessage(sessionid, "DoOCSPRequest", "OCSP GET Request");

                    string urlString = uri.ToString();

                    if (!urlString.EndsWith("/"))
                        urlString += "/";

                    urlString += Uri.EscapeUriString(Convert.ToBase64String(packageArray));
                    
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(urlString));

                    req.ContentType = "application/ocsp-request";
                    req.Method = "GET";
                    req.Timeout = 20*1000;
                    req.ReadWriteTimeout = 20*1000;

                    HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                    ocspResp = new OcspResp(response.GetResponseStream());
                    // A non-successful responder status discards the response, which leaves
                    // ocspResp null and triggers the POST attempt below.
                    if (ocspResp.Status != OcspRespGenerator.Successful)
                    {
                        ocspResp = null;
                    }
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError(sessionid, "DoOCSPRequest", "error ocsp get request", ex);
                    ocspResp = null;
                }
            }

            if (null == ocspResp)
            {
                MetaLogging.Instance().LogMessage(sessionid, "DoOCSPRequest", "OCSP POST Request");
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);

                    req.ContentType = "application/ocsp-request";
                    req.Method = "POST";
                    req.Timeout = 20 * 1000;
                    req.ReadWriteTimeout = 20 * 1000;
                    // The body length is declared before the request stream is opened and the
                    // encoded request is written.
                    req.ContentLength = packageArray.Length;

                    Stream stream = req.GetRequestStream();

                    stream.Write(packageArray, 0, packageArray.Length);

                    stream.Flush();
                    stream.Close();

                    HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                    ocspResp = new OcspResp(response.GetResponseStream());
                    if (ocspResp.Status != OcspRespGenerator.Successful)
                    {
                        ocspResp = null;
                    }
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError(sessionid, "DoOCSPRequest", "error ocsp post request", ex);
                    ocspResp = null;
                }
            }

            return ocspResp;
        }

        /// <summary>
        /// Accepts the response only if its signature verifies with the issuer's key, or with a
        /// responder certificate included in the response. That responder must name the issuer as
        /// its issuer, carry the OCSP-signing extended key usage and itself verify against the
        /// issuer's key. The single response whose ID equals certId then decides the status: no
        /// status object means good, RevokedStatus means revoked, and anything else means unknown.
        /// Any exception, including a failed signature check, ends in an unknown result.
        /// </summary>
        private static OcspResult ParseOCSPResponse(string sessionid, OcspResp resp, CertificateID certId, X509Certificate issuer)
        {
            OcspResult res = null;

            try
            {
                BasicOcspResp basicResp = (BasicOcspResp)resp.GetResponseObject();

                // the response must be signed by the issuer or by a responder certificate the issuer made for OCSP signing
                X509Certificate signer = issuer;
                // Every qualifying responder overwrites signer, so the last match in the list is
                // used. Verify throws if a responder with a matching name and usage was not really
                // signed by the issuer.
                foreach (X509Certificate responder in basicResp.GetCerts())
                {
                    if (issuer != null && responder.IssuerDN.Equivalent(issuer.SubjectDN) && responder.GetExtendedKeyUsage()?.Contains(KeyPurposeID.id_kp_OCSPSigning) == true)
                    {
                        responder.Verify(issuer.GetPublicKey());
                        signer = responder;
                    }
                }
                // Verify returns false for a wrong signature. Both that case and a missing signer
                // are thrown as OcspException so the catch below handles them.
                if (signer == null || !basicResp.Verify(signer.GetPublicKey()))
                {
                    throw new OcspException("ocsp response not signed by the issuer");
                }

                SingleResp[] sresp = basicResp.Responses;
                // Array.Find returns null when no single response carries this ID. The following
                // GetCertStatus call then throws, and the result is unknown.
                SingleResp single = Array.Find(sresp, r => r.GetCertID().Equals(certId)); // the answer for the certificate asked about
                CertificateStatus status = (CertificateStatus)single.GetCertStatus();

                if (null == status)//https://github.com/bcgit/bc-csharp/blob/master/crypto/src/ocsp/CertificateStatus.cs]
                {//null = good
                    res = OcspResult.CreateOkResult();
                }
                else if (status.GetType().Equals(typeof(RevokedStatus)))
                {//https://github.com/bcgit/bc-csharp/blob/master/crypto/src/ocsp/RevokedStatus.cs
                    res = new OcspResult();
                    RevokedStatus revoked = (RevokedStatus)status;
                    res.Status = OcspCertStatus.revoked;
                    res.RevokeTime = revoked.RevocationTime;

                    if (revoked.HasRevocationReason)
                    {
                        res.RevokeReason = revoked.RevocationReason;
                    }
                    else
                    {
                        // -1 marks a revocation with no stated reason, the same value the
                        // OcspResult constructor uses.
                        res.RevokeReason = -1;
                    }
                }
                else
                {
                    res = OcspResult.CreateOkUnknown();
                }

                // The certificates sent by the responder are copied into the result whatever the
                // status.
                res.Certificates = new List<X509Certificate>();
                X509Certificate[] certs = basicResp.GetCerts();
                foreach (var cert in certs)
                {
                    res.Certificates.Add(cert);
                }

                res.ProducedAt = basicResp.ProducedAt;
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError(sessionid, "ParseOCSPResponse", "error in parsing ocsp response", ex);
                res = OcspResult.CreateOkUnknown();//we say its ok
            }            

            return res;
        }
        
        /// <summary>
        /// Maps a revocation reason code to a German display text. Codes 1, 2, 4, 5, 6, 8 and 9
        /// have texts. Every other value, including 0, 3, 7, 10 and the -1 used for a missing
        /// reason, gives "unbekannt".
        /// </summary>
        public static string RevokeReasonToText(int reason)
        {
            if (1 == reason)
            {                
                return "Schlüssel kompromittiert";
            }
            if (2 == reason)
            {
                return "CA kompromittiert";
            }
            if (4 == reason)
            {                
                return "Zertifikat ersetzt";
            }
            if (5 == reason)
            {                
                return "Vertrag beendet";
            }
            if (6 == reason)
            {
                return "Zertifikat gesperrt";
            }
            if (8 == reason)
            {                
                return "Von dieser CRL entfernt";
            }
            if (9 == reason)
            {                
                return "Privileg entzogen";
            }
            
            return "unbekannt";
        }
    }
}
