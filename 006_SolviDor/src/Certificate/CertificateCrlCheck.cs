/*
 * Checks whether an X.509 certificate appears on a certificate revocation list, using BouncyCastle
 * types. The main overloads work in three stages. GetCrlDps reads the certificate's CRL
 * distribution point URIs, each URI is downloaded over LDAP or HTTP, and the downloaded bytes are
 * parsed, checked for staleness and searched for the certificate's serial number. When an issuer
 * is passed, the CRL signature is also checked. Every stage returns a ValidationResult and fills
 * the revocation reason and time out parameters. These stay at 0 and DateTime.MinValue unless a
 * matching revoked entry is found. Overloads without a session id pass null in its place.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using SolviDor.Logging;
using SolviDor.Certificate.LDAP;
using SolviDor.Certificate.CrlOverHttp;

namespace SolviDor.Certificate
{
    public class CertificateCrlCheck
    {
        /// <summary>
        /// Convenience overload with no session id and no issuer, so the CRL signature is not
        /// verified.
        /// </summary>
        public static ValidationResult CheckCrl(X509Certificate cert, out int RevokeReason, out DateTime RevokeTime)
        {
            return CheckCrl(null, cert, out RevokeReason, out RevokeTime);
        }

        /// <summary>
        /// Tries the distribution points in the order they appear in the certificate and stops at
        /// the first definitive answer. Valid or Revoked ends the loop. GeneralError or Unknown
        /// from one URI moves on to the next, and the last such result is returned if no URI is
        /// definitive. Example: with URIs A and B, if A's download fails (GeneralError) and B's CRL
        /// does not list the serial, the result is Valid from B. A certificate with no distribution
        /// points returns Unknown, because the loop never runs.
        /// </summary>
        public static ValidationResult CheckCrl(string sessionid, X509Certificate cert, out int RevokeReason, out DateTime RevokeTime, X509Certificate issuer = null)
        {
            // Out parameters must be assigned before any return, including the early return for a
            // null certificate.
            RevokeReason = 0;
            RevokeTime = DateTime.MinValue;

            if (cert == null)
            {
                return ValidationResult.GeneralError;
            }

            try
            {
                List<string> Uris = GetCrlDps(sessionid, cert);

                ValidationResult result = ValidationResult.Unknown;

                foreach (string uri in Uris)
                {
                    // The inner call resets the out values on every pass, so after the loop they
                    // describe the last URI tried. They only hold revocation data when the loop
                    // breaks on Revoked.
                    result = CheckCrl(sessionid, cert, uri, out RevokeReason, out RevokeTime, issuer);
                    if (ValidationResult.Valid == result || ValidationResult.Revoked == result)
                    {
                        //definitive result
                        break;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported as Unknown instead of being thrown to the
                // caller.
                MetaLogging.Instance().LogError(sessionid, "exception in CheckCrl (1)", ex);
            }

            return  ValidationResult.Unknown;
        }

        public static ValidationResult CheckCrl(X509Certificate cert, string uri, out int RevokeReason, out DateTime RevokeTime)
        {
            return CheckCrl(null, cert, uri, out RevokeReason, out RevokeTime);
        }

        /// <summary>
        /// Downloads the CRL from one URI and passes the bytes to the byte-array overload. The
        /// scheme is matched by a case-insensitive prefix: "ldap" goes through Ldap, and "http"
        /// (which also covers "https") goes through CrlOverHttp. Any other scheme, or an HTTP load
        /// that reports failure, leaves rawCrl null, which the next stage reports as GeneralError.
        /// </summary>
        public static ValidationResult CheckCrl(string sessionid, X509Certificate cert, string uri, out int RevokeReason, out DateTime RevokeTime, X509Certificate issuer = null)
        {
            RevokeReason = 0;
            RevokeTime = DateTime.MinValue;
            byte[] rawCrl = null;

            try
            {
                if (uri == null || uri.Length <= 0)
                {
                    MetaLogging.Instance().LogError(sessionid, "error get crl uri");
                    return ValidationResult.GeneralError;
                }

                if (uri.ToLower().StartsWith("ldap"))
                {
                    string url;
                    string param;
                    string dn;

                    // SplitUrl splits the LDAP URI into the server URL used for Connect and the
                    // parameter passed to GetCrl; dn is not used afterwards.
                    if (!Ldap.SplitUrl(uri, out url, out param, out dn))
                    {
                        MetaLogging.Instance().LogError(sessionid, "error split crl uri");
                        return ValidationResult.GeneralError;
                    }

                    Ldap ldap = new Ldap(sessionid);

                    if (!ldap.Connect(url))
                    {
                        MetaLogging.Instance().LogError(sessionid, "error connecting to ldap");
                        return ValidationResult.GeneralError;
                    }

                    // If GetCrl yields null, that null flows into the byte-array overload and
                    // becomes GeneralError.
                    rawCrl = ldap.GetCrl(param);

                    ldap.Disconnect();
                }
                else if (uri.ToLower().StartsWith("http"))
                {
                    CrlOverHttp.CrlOverHttp httpGetter = new CrlOverHttp.CrlOverHttp(uri, sessionid);

                    if (httpGetter.LoadCrlFromServer())
                    {
                        rawCrl = httpGetter.CrlData;
                    }
                }

                return CheckCrl(sessionid, cert, rawCrl, out RevokeReason, out RevokeTime, issuer);
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError(sessionid, "exception in CheckCrl (2)", ex);
            }

            return ValidationResult.Unknown;
        }

        public static ValidationResult CheckCrl(X509Certificate cert, byte[] rawCrl, out int RevokeReason, out DateTime RevokeTime)
        {
            return CheckCrl(null, cert, rawCrl, out RevokeReason, out RevokeTime);
        }

        /// <summary>
        /// Decides revocation from raw CRL bytes. GeneralError means the CRL could not be used:
        /// null input, a parse or signature failure, or a NextUpdate in the past. Valid means the
        /// serial number is not listed. Revoked means it is listed; RevokeTime then comes from the
        /// entry's revocation date, and RevokeReason comes from its reason-code extension when one
        /// is present.
        /// </summary>
        public static ValidationResult CheckCrl(string sessionid, X509Certificate cert, byte[] rawCrl, out int RevokeReason, out DateTime RevokeTime, X509Certificate issuer = null)
        {
            RevokeReason = 0;
            RevokeTime = DateTime.MinValue;

            if (rawCrl == null)
            {
                MetaLogging.Instance().LogError(sessionid, "error crl is null");
                return ValidationResult.GeneralError;
            }

            try
            {
                Org.BouncyCastle.X509.X509Crl crl = null;

                try
                {
                    X509CrlParser parser = new X509CrlParser();
                    crl = parser.ReadCrl(rawCrl);
                    // Verify throws when the signature does not match, and the surrounding catch
                    // turns that into GeneralError. Without an issuer, no signature check is made.
                    if (issuer != null)
                        crl?.Verify(issuer.GetPublicKey()); // the list must be signed by the certificate's issuer
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError(sessionid, "error loading crl", ex);
                    return ValidationResult.GeneralError;
                }

                // A null CRL is handled here because the null-conditional Verify call above skips
                // it without throwing.
                if (crl == null)
                {
                    MetaLogging.Instance().LogError(sessionid, "error loading crl (null)");
                    return ValidationResult.GeneralError;
                }

                // A CRL past its NextUpdate time is rejected. The comparison uses UtcNow, so
                // NextUpdate is treated as UTC. Example: NextUpdate 10:00 UTC and now 10:05 UTC
                // gives GeneralError. A CRL without NextUpdate is never treated as outdated.
                if (crl.NextUpdate != null && crl.NextUpdate.Value < DateTime.UtcNow)
                {
                    MetaLogging.Instance().LogError(sessionid, "error crl outdated");
                    return ValidationResult.GeneralError;
                }

                // The lookup is by serial number alone.
                X509CrlEntry revok = crl.GetRevokedCertificate(cert.SerialNumber);

                ValidationResult validRes = ValidationResult.GeneralError;

                if (revok == null)
                {
                    validRes = ValidationResult.Valid;
                }
                else
                {
                    validRes = ValidationResult.Revoked;
                    RevokeTime = revok.RevocationDate;
                    if (revok.HasExtensions)
                    {
                        // The reason code is an extension whose octets wrap a DER ENUMERATED
                        // value. If it is absent or not an enumeration, RevokeReason stays 0,
                        // which looks the same as an explicit reason 0. Example: ENUMERATED 1
                        // gives RevokeReason 1.
                        Asn1OctetString octs = revok.GetExtensionValue(X509Extensions.ReasonCode);
                        Asn1Object asn1Object = octs == null ? null : Asn1Object.FromByteArray(octs.GetOctets());
                        DerEnumerated reasonCode = asn1Object as DerEnumerated;
                        if (reasonCode != null)
                        {
                            RevokeReason = reasonCode.Value.IntValue;
                        }
                    }
                }

                return validRes;
            }
            catch (System.Exception ex)
            {
                MetaLogging.Instance().LogError(sessionid, "exception in CheckCrl (3)", ex);
            }

            return ValidationResult.Unknown;
        }

        public static List<string> GetCrlDps(X509Certificate cert)
        {
            return GetCrlDps(null, cert);
        }

        /// <summary>
        /// Reads the CRL distribution points extension and collects, in order, every URI-type
        /// general name from full-name distribution points. Relative names and non-URI general
        /// names such as directory names are skipped. The method returns an empty list, not null,
        /// when the extension is missing. If parsing throws, any URIs collected before the
        /// exception are kept.
        /// </summary>
        public static List<string> GetCrlDps(string sessionid, X509Certificate cert)
        {
            List<string> Uris = new List<string>();

            try
            {
                Asn1OctetString crlOctet = cert.GetExtensionValue(X509Extensions.CrlDistributionPoints);

                if (crlOctet == null)
                {
                    MetaLogging.Instance().LogError(sessionid, "no CrlDP in certificate");
                    return Uris;
                }

                // The extension value is an octet string wrapping a DER sequence. The cast throws
                // for any other ASN.1 type, and the catch below logs it.
                Asn1Sequence crlSequence = (Asn1Sequence)Asn1Object.FromByteArray(crlOctet.GetOctets());

                CrlDistPoint cdp = CrlDistPoint.GetInstance(crlSequence);
                DistributionPoint[] dps = cdp.GetDistributionPoints();
                foreach (DistributionPoint dp in dps)
                {
                    if (dp != null && dp.DistributionPointName.Type == DistributionPointName.FullName)
                    {
                        GeneralNames generalNames = GeneralNames.GetInstance(dp.DistributionPointName.Name);
                        GeneralName[] namesArray = generalNames.GetNames();
                        foreach (GeneralName generalName in namesArray)
                        {
                            if (GeneralName.UniformResourceIdentifier == generalName.TagNo)
                            {
                                String uri = DerIA5String.GetInstance(generalName.Name).GetString();

                                Uris.Add(uri);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                MetaLogging.Instance().LogError(sessionid, "error getting crl uri from certificate", ex);
            }

            return Uris;
        }
    }
}
