using SolviDor.Certificate.Bouncycastle;
using SolviDor.TimeProvider;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using SolviDor.Logging;

namespace SolviDor.Certificate
{
    /// <summary>
    /// CertStore class for storing root certificates as base64 strings
    /// </summary>
    public class SolviDorCertStore
    {
        /// <summary>
        /// Certificates keyed by the SKI that GenerateSKI computes. A bag lets several certificates
        /// share one key. Every Add appends, so adding the same certificate twice stores it twice.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentBag<X509Certificate>> m_RootCerts;

        /// <summary>
        /// skimapping for finding certificate per key identifier (SKI)
        /// </summary>
        private ConcurrentDictionary<string, string> m_SkiMapping;

        /// <summary>
        /// Chain checks each issuer at its child's NotBefore. Standard checks at
        /// TimeProvider.UtcNow. See CheckValidity.
        /// </summary>
        public CertChainValidationModel ValidationModel { get; set; }
        public bool CheckRevocation { get; set; }
        public int Count
        {
            // Counts distinct keys, not certificates. Three certificates under one SKI count as 1.
            get { return m_RootCerts?.Count ?? 0; }
        }

     
        /// <summary>
        /// Read only by CheckValidity. Replacing it changes the time used for validity checks.
        /// </summary>
        public ITimeProvider TimeProvider { get; set; } = DefaultTimeProvider.Instance;

        /// <summary>
        /// ctor
        /// </summary>
        public SolviDorCertStore()
        {
            m_RootCerts = new ConcurrentDictionary<string, ConcurrentBag<X509Certificate>>();
            m_SkiMapping = new ConcurrentDictionary<string, string>();
            ValidationModel = CertChainValidationModel.Chain;
            CheckRevocation = true;
        }

        /// <summary>
        /// load machine's cert store into SolviDorCertStore
        /// </summary>
        /// <returns></returns>
        public bool LoadFromMsCertStore()
        {
            bool success = true;

            // Both stores are always attempted. One failing does not skip the other, and either
            // failure makes the result false.
            if (!AddMsCertStore(StoreName.Root))
            {
                MetaLogging.Instance().LogError("error add StoreName.Root");
                success = false;
            }

            if (!AddMsCertStore(StoreName.CertificateAuthority))
            {
                MetaLogging.Instance().LogError("error add StoreName.CertificateAuthority");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// add given store name to SolviDorCertstore
        /// </summary>
        /// <param name="name">certificate store name to use</param>
        /// <returns>true on success - false on error</returns>
        private bool AddMsCertStore(StoreName name)
        {
            try
            {
                using X509Store store = new X509Store(name, StoreLocation.LocalMachine);

                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 cert in store.Certificates)
                {

                    MetaLogging.Instance().LogDebug("add cert " + cert.SubjectName.Name + " to certstore");
                    // The result of Add is not checked. A certificate that cannot be added is
                    // skipped without failing the whole store.
                    Add(cert.RawData);
                }
                store.Close();
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("error loading certs from store", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// add certificate to SolviDorCertstore
        /// </summary>
        /// <param name="certB64">the base64 encoded certificate string</param>
        /// <returns>true on success - false on error</returns>
        public bool Add(string certB64)
        {
            X509Certificate cert = Functions.ParseCert(certB64);
            return Add(cert);
        }

        /// <summary>
        /// add certificate to SolviDorCertStore
        /// </summary>
        /// <param name="rawCert">certificate's binary data</param>
        /// <returns>true on success - false on error</returns>
        public bool Add(byte[] rawCert)
        {
            X509Certificate cert = Functions.ParseCert(rawCert);
            return Add(cert);
        }

        /// <summary>
        ///  add certificate to SolviDorCertStore
        /// </summary>
        /// <param name="cert">certificate of type SolviDorCertificate</param>
        /// <returns>returns true on success - false on error</returns>
        public bool Add(SolviDorCertificate cert)
        {
            return Add(cert.X509);
        }

        /// <summary>
        /// add certificate to SolviDorCertStore
        /// </summary>
        /// <param name="cert">certificate of type X509Certificate</param>
        /// <returns>true on success - false on error</returns>
        public bool Add(X509Certificate cert)
        {
            if (cert == null)
                return false;

            try
            {
                string ski = SolviDorCertificate.GenerateSKI(cert);
                string skiMapping = SolviDorCertificate.GetSKI(cert);
                // A new key gets a new bag. An existing key gets the certificate appended to its
                // bag in place.
                m_RootCerts.AddOrUpdate(ski, (k) => { var bag = new ConcurrentBag<X509Certificate>() { cert }; return bag; }, (k, v) => { v.Add(cert); return v; });

                // The mapping is made only when the certificate yields a non-empty SKI. A later
                // certificate with the same SKI replaces the mapping.
                if (skiMapping.Length > 0)
                {
                    m_SkiMapping.AddOrUpdate(skiMapping, (k) => ski, (k, v) => ski);
                }
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("error adding certificate to certstore", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// BuildCertChain wrapper
        /// </summary>
        /// <param name="cert">certificate to use as starting point</param>
        /// <param name="chain">certificate chain</param>
        /// <returns>returns true on success - false on error</returns>
        public bool BuildCertChain(X509Certificate cert, out List<X509Certificate> chain)
        {
            // A null session id only affects the log entries.
            return BuildCertChain(null, cert, out chain);
        }

       
        /// <summary>
        /// build certificate chain for given certificate
        /// </summary>
        /// <param name="cert">certificate to use as starting point</param>
        /// <param name="chain">certificate chain</param>
        /// <returns></returns>
        public bool BuildCertChain(string sessionid, X509Certificate cert, out List<X509Certificate> chain)
        {
            // The chain holds the issuers only, not the starting certificate, and ends with the
            // root when building succeeds.
            chain = new List<X509Certificate>();

            // set max chain length to 12
            int tmpLength = 12;

            // The limit is 12, but InternalBuildChain decrements before checking. Call n sees 12 -
            // n, so the twelfth call sees 0 and fails, and at most 11 issuers can be added.
            if (!InternalBuildChain(cert, ref chain, ref tmpLength))
            {
                MetaLogging.Instance().LogError(sessionid, "cannot build chain for cert: " + CertToBase64(cert));
                return false;
            }

            if (chain.Count <= 0)
            {
                MetaLogging.Instance().LogError(sessionid, "chain length <= 0 for cert: " + CertToBase64(cert));
                return false;
            }

            return true;
        }

        /// <summary>
        /// find the issuer of a given certificate
        /// </summary>
        /// <param name="cert">certificate</param>
        /// <returns>the certificate's issuer certificate</returns>
        private ConcurrentBag<X509Certificate> FindIssuer(X509Certificate cert)
        {
            // First lookup: the computed AKI used as a key into m_RootCerts.
            string tmpAki = SolviDorCertificate.GenerateAKI(cert);
            ConcurrentBag<X509Certificate> tmpBag = null;
            ConcurrentBag<X509Certificate> tmpBag2 = null;
            bool retn = m_RootCerts.TryGetValue(tmpAki, out tmpBag);
            bool retn2 = false;

            // second try if possible
            string tmpSkiMapping = SolviDorCertificate.GetAKI(cert);
            string tmpMatchingSki;

            if (m_SkiMapping.TryGetValue(tmpSkiMapping, out tmpMatchingSki))
            {
                // Skips the second lookup when it would return the same bag, so candidates are not
                // collected twice.
                if (tmpMatchingSki != tmpAki)
                {
                    retn2 = m_RootCerts.TryGetValue(tmpMatchingSki, out tmpBag2);
                }
            }

            // Always returns a new bag, possibly empty, never null. Callers may take from it
            // without touching the store.
            ConcurrentBag<X509Certificate> returnCerts = new ConcurrentBag<X509Certificate>();

            if (retn)
            {
                foreach (var item in tmpBag)
                {
                    try
                    {
                        // Drops candidates that share the key identifier but whose public key does
                        // not verify the certificate's signature.
                        cert.Verify(item.GetPublicKey());
                    }
                    catch (Exception e)
                    {
                        MetaLogging.Instance().LogError("verify cert with issuer failed with exception", e);
                        continue;
                    }
                    returnCerts.Add(item);
                }
            }

            if (retn2)
            {
                foreach (var item2 in tmpBag2)
                {
                    try
                    {
                        cert.Verify(item2.GetPublicKey());
                    }
                    catch (Exception e)
                    {
                        MetaLogging.Instance().LogError("verify cert with issuer failed with exception", e);
                        continue;
                    }
                    returnCerts.Add(item2);
                }
            }

            return returnCerts;
        }

        /// <summary>
        /// internal function for building certificate chain
        /// </summary>
        /// <param name="cert">certificate to use as starting point</param>
        /// <param name="chain">certificate chain</param>
        /// <param name="length">chain length of maximum certificates</param>
        /// <returns>true on success - false on error</returns>
        private bool InternalBuildChain(X509Certificate cert, ref List<X509Certificate> chain, ref int length)
        {
            // calculate max chain length
            length--;

            // check maximum cert chain length
            if (length <= 0)
            {
                MetaLogging.Instance().LogError("max chain length error");
                return false;
            }

            var issuerList = FindIssuer(cert);
            if (issuerList == null || issuerList.Count < 0)
            {
                MetaLogging.Instance().LogError("issuerList is null or contains no elements");
                return false;
            }

            MetaLogging.Instance().LogDebug("issuerList contains " + issuerList.Count + " elements");

            // check all issuer certificates for matching one
            X509Certificate issuer = null;
            // ConcurrentBag has no defined order. The first candidate that passes the validity,
            // signature and revocation checks wins. Revocation is checked on the issuer, not on
            // cert.
            foreach (X509Certificate i in issuerList)
            {
                DateTime TimeToBeValid;
                if (!CheckValidity(cert, i, out TimeToBeValid))
                {
                    MetaLogging.Instance().LogError($"issuer {SolviDorCertificate.CertForLogging(i)} not valid at time {TimeToBeValid}");
                    continue;
                }

                // check the signature of the issuing certificate
                try
                {
                    cert.Verify(i.GetPublicKey());
                }
                catch (Exception e)
                {
                    MetaLogging.Instance().LogError("verify cert with issuer failed with exception", e);
                    continue;
                }

                // check revocation status of issuing certificate
                if (!CertCheckRevocation(i, TimeToBeValid))
                {
                    MetaLogging.Instance().LogError("issuer certificate is revoked");
                    continue;
                }
                else
                {
                    // Only the first acceptable issuer is used. Other candidates are never tried
                    // further up the chain.
                    issuer = i;
                    break;
                }
            }

            if (issuer == null)
            {
                MetaLogging.Instance().LogError("no issuer certificate found");
                return false;
            }

            chain.Add(issuer);

            // The root is added to the chain before recursion stops.
            if (SolviDorCertificate.IsRootCertificate(issuer) == true)
                return true;

            // go on chain building
            return InternalBuildChain(issuer, ref chain, ref length);
        }

        /// <summary>
        /// passthrough function
        /// </summary>
        /// <param name="certToCheckForRevocation">Certificate</param>
        /// <param name="TimeToBeValid">Chain checked, Validation=Chain, else Verify to this time</param>
        /// <returns>true if valid, false if invalid</returns>
        private bool CertCheckRevocation(X509Certificate certToCheckForRevocation, DateTime TimeToBeValid)
        {
            if (certToCheckForRevocation == null)
            {
                MetaLogging.Instance().LogMessage("certToCheckForRevocation called with null value");
                return false;
            }
            // With checking disabled, every non-null certificate counts as not revoked.
            if (CheckRevocation == false)
            {
                MetaLogging.Instance().LogMessage("revocation checking disabled");
                return true;
            }

            // A root cannot be checked against an issuer, so it is accepted as is.
            if (SolviDorCertificate.IsRootCertificate(certToCheckForRevocation))
            {
                MetaLogging.Instance().LogMessage("issuer is selfsigned");
                return true;
            }

            var tmpResult = ValidationResult.Unknown;
            int tmpReason = -1;
            DateTime tmpRevotationTime = DateTime.MinValue;

            // Without an OCSP URI or CRL distribution point, the certificate is accepted.
            if (!HasRevocationInfo(certToCheckForRevocation))
            {
                // no OCSP or CRLDP URI: nothing to check
                MetaLogging.Instance().LogMessage("cert has no revocation info");
                return true;
            }

            // get issuer certificate
            var tmpIssuerCertBag = FindIssuer(certToCheckForRevocation);
            X509Certificate tmpIssuerCert = null;

            // TryTake removes an arbitrary verified issuer from the freshly built bag. If no
            // issuer is found, OCSP is skipped and tmpIssuerCert stays null for the CRL check.
            if (tmpIssuerCertBag.Count > 0 && tmpIssuerCertBag.TryTake(out tmpIssuerCert))
            {
                // try OCSP first
                SolviDor.Certificate.OCSP.OcspResult ocspResult = SolviDor.Certificate.OCSP.Ocsp.OCSPCheck(certToCheckForRevocation, tmpIssuerCert);

                // A failed query or a status other than good or revoked leaves the result Unknown,
                // which leads to the CRL fallback.
                if (null == ocspResult)
                {
                    MetaLogging.Instance().LogMessage("ocsp query failed");
                }
                else
                {
                    if (SolviDor.Certificate.OCSP.OcspCertStatus.good == ocspResult.Status)
                    {
                        tmpResult = ValidationResult.Valid;
                    }
                    else if (SolviDor.Certificate.OCSP.OcspCertStatus.revoked == ocspResult.Status)
                    {
                        tmpResult = ValidationResult.Revoked;
                        tmpReason = ocspResult.RevokeReason;
                        tmpRevotationTime = ocspResult.RevokeTime;
                    }
                }
            }

            if (tmpResult == ValidationResult.Valid)
            {
                // revocation check successful
                return true;
            }

            // CRL is consulted only when OCSP gave no answer. An OCSP revoked status is final.
            if (ValidationResult.Unknown == tmpResult)
            {
                // OCSP failed
                // fallback : try crl
                tmpResult = CertificateCrlCheck.CheckCrl(null, certToCheckForRevocation, out tmpReason, out tmpRevotationTime, tmpIssuerCert);

                if (tmpResult == ValidationResult.Valid)
                {
                    // revocation check successful
                    return true;
                }
            }

            // Anything still Unknown, or revoked at or before TimeToBeValid, ends in false.
            MetaLogging.Instance().LogMessage("revocation checking returned " + tmpResult.ToString());

            // revocation timestamp later then time that cert was to be valid, ignore the revocation
            if (ValidationResult.Revoked == tmpResult && tmpRevotationTime > TimeToBeValid)
            {
                // A revocation that happened after TimeToBeValid is ignored. Under the Chain
                // model, an issuer revoked after its child's NotBefore still counts as good for
                // that child.
                return true;
            }

            return false;
        }

        private bool HasRevocationInfo(X509Certificate cert)
        {
            // check if OCSP URI is present
            string tmpOcspUri = SolviDor.Certificate.OCSP.Ocsp.GetOcspUri(cert);

            // An OCSP URI alone is enough. CRL distribution points are read only when there is
            // none.
            if (!string.IsNullOrWhiteSpace(tmpOcspUri))
            {
                return true;
            }

            // try crl
            List<string> tmpCrlDps = CertificateCrlCheck.GetCrlDps(cert);

            if (tmpCrlDps != null && tmpCrlDps.Count > 0)
            {
                return true;
            }

            return false;
        }

        private bool CheckValidity(X509Certificate cert, X509Certificate issuer, out DateTime TimeToBeValid)
        {
            // The issuer must satisfy NotBefore <= time <= NotAfter, with both bounds inclusive.
            // Any model other than Chain or Standard keeps UtcNow.
            TimeToBeValid = TimeProvider.UtcNow;

            // chain
            if (CertChainValidationModel.Chain == ValidationModel)
            {
                // The issuer must have been valid at the moment the child became valid, not now.
                TimeToBeValid = cert.NotBefore;
            }
            else if (CertChainValidationModel.Standard == ValidationModel)
            {
                // do we assume that a verify model always expects the certificate to be valid at "UTC.NOW()"
                TimeToBeValid = TimeProvider.UtcNow;
            }

            // check its validity for given date
            return ((false == issuer.NotBefore.CompareTo(TimeToBeValid).Equals(1)) && (false == issuer.NotAfter.CompareTo(TimeToBeValid).Equals(-1)));
        }

        /// <summary>
        /// check if SolviDor CertStore contains given certificate
        /// </summary>
        /// <param name="cert">certificate to check</param>
        /// <returns>true if the certificate is found, else false</returns>
        public bool ContainsCertificate(SolviDorCertificate cert)
        {
            bool found = false;
            var ski = cert.GenerateSKI();

            // get cert bag if possible
            ConcurrentBag<X509Certificate> tmpCertBag;
            // A certificate can only be present under its own computed SKI. If that key is
            // missing, it is not in the store.
            if (!m_RootCerts.TryGetValue(ski, out tmpCertBag))
                return false;

            // for every cert in bag
            foreach (var item in tmpCertBag)
            {
                if (cert.X509.Equals(item))
                {
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// dump certificate store to debug console
        /// </summary>
        public void Dump()
        {
            foreach (string key in m_RootCerts.Keys)
            {
                string tmp = key + ": ";

                foreach (X509Certificate i in m_RootCerts[key])
                {
                    tmp += "serial: " + i.SerialNumber;
                    tmp += ";";
                }

                MetaLogging.Instance().LogDebug(tmp);
            }
        }

        private string CertToBase64(X509Certificate c)
        {
            try
            {
                // Used only for log text. Any failure, including a null certificate, gives an
                // empty string instead of throwing.
                return Convert.ToBase64String(c.GetEncoded());
            }
            catch (Exception)
            { }

            return "";
        }
    }
}
