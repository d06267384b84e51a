using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using System;
using System.IO;
using SolviDor.Logging;

namespace SolviDor.Certificate
{
    public class SolviDorPkcs10
    {
        /// <summary>
        /// Null whenever nothing is loaded or a load failed. Every method below checks for that.
        /// </summary>
        public Pkcs10CertificationRequest PKCS10;

        /// <summary>
        /// ctor
        /// </summary>
        public SolviDorPkcs10()
        {
            PKCS10 = null;
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="p10">BC Pkcs10CertificationRequest</param>
        public SolviDorPkcs10(Pkcs10CertificationRequest p10)
        {
            PKCS10 = p10;
        }

        /// <summary>
        /// load Pkcs10 certrequest from a pem encoded string
        /// </summary>
        /// <param name="pem">the pem string</param>
        /// <returns>true on success - false on error</returns>
        public bool LoadFromPem(string pem)
        {
            try
            {
                using (StringReader sr = new StringReader(pem))
                {
                    PemReader rdr = new PemReader(sr);
                    // A PEM object of another type throws on the cast. The request is reset to
                    // null and the method returns false. Input without any PEM object reads as
                    // null and also returns false.
                    PKCS10 = (Pkcs10CertificationRequest)rdr.ReadObject();
                }

                if (PKCS10 == null)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("exception loading pkcs10 from pem", ex);
                PKCS10 = null;
            }

            return false;
        }

        /// <summary>
        /// load Pkcs10 certrequest from a base64 encoded string
        /// </summary>
        /// <param name="base64">the base64 string</param>
        /// <returns>true on success - false on error</returns>
        public bool LoadFromBase64(string base64)
        {
            try
            {
                // Invalid or null base64 is caught here and returns false.
                return Load(System.Convert.FromBase64String(base64));
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("exception loading pkcs10 from base64", ex);
                PKCS10 = null;
            }

            return false;
        }

        /// <summary>
        /// load Pkcs10 certrequest from bytes
        /// </summary>
        /// <param name="bytes">the pkcs10 data</param>
        /// <returns>true on success - false on error</returns>
        public bool Load(byte[] bytes)
        {
            try
            {
                // The constructor throws on malformed DER, which ends in the catch with the
                // request reset to null.
                PKCS10 = new Pkcs10CertificationRequest(bytes);

                if (PKCS10 == null)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("exception loading pkcs10 from binary", ex);
                PKCS10 = null;
            }

            return false;
        }

        /// <summary>
        /// gets the typ of the public key within the CertificationRequest instance
        /// </summary>
        /// <returns>type of public key</returns>
        public KeyType GetKeyType()
        {
            if (PKCS10 == null)
            {
                return KeyType.Unknown;
            }

            try
            {
                var subjectPublicKeyInfo = GetSubjectPublicKeyInfo();
                var algoid = subjectPublicKeyInfo.Algorithm;
                var algo = algoid.Algorithm;

                // RSA keys declared for PSS or OAEP also count as RSA.
                if (algo.Equals(PkcsObjectIdentifiers.RsaEncryption) ||
                    algo.Equals(X509ObjectIdentifiers.IdEARsa) ||
                    algo.Equals(PkcsObjectIdentifiers.IdRsassaPss) ||
                    algo.Equals(PkcsObjectIdentifiers.IdRsaesOaep))
                {
                    return KeyType.RSA;
                }
                else if (algo.Equals(Org.BouncyCastle.Asn1.X9.X9ObjectIdentifiers.IdECPublicKey))
                {
                    // Any other algorithm, and any failure reading the key info, gives Unknown.
                    return KeyType.ECDSA;
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("exception GetKeyType", ex);
            }

            return KeyType.Unknown;
        }

        /// <summary>
        /// wrapper for the bouncy castle CertificationRequest public key
        /// </summary>
        /// <returns>public key</returns>
        public AsymmetricKeyParameter GetPublicKey()
        {
            if (PKCS10 == null)
            {
                return null;
            }

            return PKCS10.GetPublicKey();
        }

        /// <summary>
        /// get the whole sequence of the public key info within an PKCS#10 request
        /// </summary>
        /// <returns>public key sequence</returns>
        public byte[] GetPubKeyInfoSequence()
        {
            try
            {
                // Null when no request is loaded or encoding fails.
                return GetSubjectPublicKeyInfo()?.GetEncoded();
            }
            catch (Exception)
            { }

            return null;
        }

        /// <summary>
        /// gets the gubject public key info within the CertificationRequest
        /// </summary>
        /// <returns>subject public key info or null</returns>
        public SubjectPublicKeyInfo GetSubjectPublicKeyInfo()
        {
            if (PKCS10 == null)
            {
                return null;
            }

            try
            {
                return PKCS10.GetCertificationRequestInfo().SubjectPublicKeyInfo;
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("exception GetSubjectPublicKeyInfo", ex);
            }

            return null;
        }

        /// <summary>
        /// wrapper function to verify an CertificationRequest's signature
        /// </summary>
        /// <returns>true if verification successful, else false</returns>
        public bool Verify()
        {
            if (PKCS10 == null)
            {
                return false;
            }

            // Unlike the load methods, exceptions from the signature check are not caught here.
            return PKCS10.Verify();
        }

        /// <summary>
        /// gets the signing algorithm of the CertificationRequest
        /// </summary>
        /// <returns>the Oid of the signing algorithm used</returns>
        public string GetSignAlgoOid()
        {
            if (PKCS10 == null)
            {
                return null;
            }

            // Returned as a dotted OID string.
            return PKCS10?.SignatureAlgorithm?.Algorithm?.ToString();
        }

        /// <summary>
        /// create a pem string of a loaded Pkcs10 certrequest
        /// </summary>
        /// <returns>pem string (null if no request is loaded)</returns>
        public string ToPem()
        {
            if (PKCS10 == null)
            {
                return null;
            }

            string output = "";
            using (StringWriter writer = new StringWriter())
            {
                PemWriter pemWrt = new PemWriter(writer);
                pemWrt.WriteObject(PKCS10);
                // Flushed before reading, so the PEM text is complete.
                pemWrt.Writer.Flush();
                output = writer.ToString();
            }

            return output;
        }
    }
}
