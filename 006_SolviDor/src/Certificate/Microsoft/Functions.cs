/*
 * Wraps the .NET X509Certificate2 and X509Chain classes. Certificates are parsed from base64 or
 * PEM text, or from raw bytes. A chain built for a certificate is returned as a list of
 * DER-encoded certificates. Text parsing reuses CertB64ToRaw, and the byte-array BuildChain parses
 * the certificate first. Failures are logged and returned as null rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SolviDor.Logging;

namespace SolviDor.Certificate.Microsoft
{
    public class Functions
    {
        public static X509Certificate2 ParseCert(string dataB64)
        {
            byte[] raw = CommonFunctionsInternal.CertB64ToRaw(dataB64);
            if (null == raw)
            {
                return null;
            }

            return ParseCert(raw);
        }

        public static X509Certificate2 ParseCert(byte[] rawdata)
        {
            X509Certificate2 cert = null;

            try
            {
                // The X509Certificate2 constructor throws on unreadable data, and that becomes a
                // null result.
                cert = new X509Certificate2(rawdata);
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("error parsing certificate: " + ex.Message);
                cert = null;
            }

            return cert;
        }

        public static List<byte[]> BuildChain(byte[] rawdata)
        {
            return BuildChain(ParseCert(rawdata));
        }

        public static List<byte[]> BuildChain(X509Certificate2 cert)
        {
            // This overload turns revocation checking off for chain building.
            return BuildChain(cert, X509RevocationMode.NoCheck, X509RevocationFlag.EndCertificateOnly);
        }

        /// <summary>
        /// The list holds the elements Build assembled, in X509Chain order from the certificate
        /// toward the root, whether or not Build reports the chain as valid. Only an exception
        /// gives null. For example, a null certificate makes Build throw, so BuildChain on
        /// unparsable bytes returns null.
        /// </summary>
        public static List<byte[]> BuildChain(X509Certificate2 cert, X509RevocationMode revocMode, X509RevocationFlag revocFlag)
        {
            List<byte[]> raws = new List<byte[]>();

            try
            {
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = revocMode;//X509RevocationMode.NoCheck
                chain.ChainPolicy.RevocationFlag = revocFlag;//X509RevocationFlag.EndCertificateOnly
                chain.Build(cert);

                for (int i = 0; i < chain.ChainElements.Count; i++)
                {
                    raws.Add(chain.ChainElements[i].Certificate.RawData);
                }

                chain = null;
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("error building certificate chain: " + ex.Message);
                raws = null;
            }

            return raws;
        }
    }
}
