using System;
using System.Collections.Generic;

using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Digests;
using System.Net.NetworkInformation;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Crypto.Operators;
using System.Buffers.Binary;
using System.Linq;


using SolviDor.Certificate.Bouncycastle;
using SolviDor.Certificate.OCSP;
using SolviDor.DataEncoding;
using SolviDor.Logging;
using SolviDor.TimeProvider;


namespace SolviDor.Certificate
{
    /// <summary>
    /// certificate class wrapping bouncy castle x509 certificate class
    /// </summary>
    public partial class SolviDorCertificate
    {
        /// <summary>
        /// get/set the time provider for this object
        /// </summary>
        public ITimeProvider TimeProvider { get; set; } = SolviDor.TimeProvider.DefaultTimeProvider.Instance;

        /// <summary>
        /// x509 certificate member
        /// </summary>
        public X509Certificate X509 { get; protected set; }

        /// <summary>
        /// the complete certificate chain (built by the store)
        /// </summary>
        public List<X509Certificate> Chain { get; protected set; }

        /// <summary>
        /// Valid cert-chain?
        /// </summary>
        public bool ValidChain
        {
            get { 
                if (Chain == null) return false;
                if (Chain.Count <= 0) return false;
                return true;
            }
            
        }


        /// <summary>
        /// ctor
        /// </summary>
        public SolviDorCertificate()
        {
            Chain = null;
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="data">byte array in PEM or DER format</param>
        /// <exception cref="Exception"></exception>
        public SolviDorCertificate(byte[] data)
        {
            Chain = null;
            if (this.Load(data) == false)
            {
                throw new Exception("cannot load certificate from data");
            }
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="cert"></param>
        public SolviDorCertificate(System.Security.Cryptography.X509Certificates.X509Certificate cert)
        {
            Set(cert);
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="cert"></param>
        public SolviDorCertificate(Org.BouncyCastle.X509.X509Certificate cert)
        {
            Set(cert);
        }

        /// <summary>
        /// set current certificate to specific bc cert object
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public bool Set(Org.BouncyCastle.X509.X509Certificate cert)
        {
            X509 = cert;
            if (X509 == null)
                return false;
            return true;
        }

        /// <summary>
        /// set current certificate to specific dotnet cert object
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public bool Set(System.Security.Cryptography.X509Certificates.X509Certificate cert)
        {
            if (cert == null)
                return false;
            try
            {
                X509CertificateParser parser = new X509CertificateParser();
                X509 = parser.ReadCertificate(cert.GetRawCertData());
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("excpetion in parsing certificate: " + ex.Message);
                X509 = null;
            }
            if (X509 == null)
                return false;
            return true;
        }

        /// <summary>
        /// load x509 certificate member from bc cert
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public bool Load(Org.BouncyCastle.X509.X509Certificate cert)
        {
            X509 = cert;
            if (X509 == null)
                return false;
            return true;
        }

        /// <summary>
        /// load x509 certificate member from byte array in PEM or DER format
        /// </summary>
        /// <param name="rawCert"></param>
        /// <returns></returns>
        public bool Load(byte[] rawCert)
        {
            X509 = Functions.ParseCert(rawCert);
            if (X509 == null)
                return false;
            return true;
        }

        /// <summary>
        /// load x509 certificate member from base64 string (DER)
        /// </summary>
        /// <param name="certB64"></param>
        /// <returns></returns>
        public bool Load(string certB64)
        {
            X509 = Functions.ParseCert(certB64);
            if (X509 == null)
                return false;
            return true;
        }

        /// <summary>
        /// load certificate given by path to file
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool LoadFromFile(string path)
        {
            X509 = null;
            byte[] fileBytes = null;
            try
            {
                fileBytes = System.IO.File.ReadAllBytes(path);
            }
            catch(Exception ex)
            {
                MetaLogging.Instance().LogError("error load from file: " + ex.Message);
                X509 = null;
                return false;
            }
            if (fileBytes == null)
                return false;
            if ('-' == fileBytes[4]) // ASN1 vs PEM
            {
                // PEM format
                string strFile = System.Text.Encoding.UTF8.GetString(fileBytes);
                int startStr = strFile.IndexOf("-----BEGIN CERTIFICATE-----");
                if (startStr >= 0)
                    strFile = strFile.Substring(startStr + "-----BEGIN CERTIFICATE-----".Length);
                int endStr = strFile.IndexOf("-----END CERTIFICATE-----");
                if (endStr > 0)
                    strFile = strFile.Substring(0, endStr);
                strFile = strFile.Trim();
                strFile = strFile.Replace("\r", "");
                strFile = strFile.Replace("\n", "");
                strFile = strFile.Replace("\t", "");
                return Load(strFile);
            }
            else
            {
                return Load(fileBytes);
            }
        }

        /// <summary>
        /// check if certificate is valid for current time
        /// </summary>
        /// <returns></returns>
        public ValidationResult IsTimeValid()
        {
            return IsTimeValid(null, this.TimeProvider.UtcNow);
        }

        /// <summary>
        /// check if certificate is valid for current time
        /// </summary>
        /// <param name="sessionId">optional session id for logging</param>
        /// <returns></returns>
        public ValidationResult IsTimeValid(string? sessionId)
        {
            return IsTimeValid(sessionId, this.TimeProvider.UtcNow);
        }

        /// <summary>
        /// check if certificate is valid for specific time
        /// </summary>
        /// <param name="timeUtc"></param>
        /// <returns></returns>
        public ValidationResult IsTimeValid(DateTime timeUtc)
        {
            return IsTimeValid(null, timeUtc);
        }

        /// <summary>
        /// check if certificate is valid for specific time
        /// </summary>
        /// <param name="sessionid">optional session id for logging</param>
        /// <param name="timeUtc"></param>
        /// <returns></returns>
        public ValidationResult IsTimeValid(string? sessionid, DateTime timeUtc)
        {
            if (X509 == null)
                return ValidationResult.GeneralError;
            if (timeUtc > X509.NotAfter)
            {
                MetaLogging.Instance().LogError(sessionid, "SolviDorCertificate::IsTimeValid", $"certificate expired: NotAfter={X509.NotAfter}, VerifyDate={timeUtc}");
                return ValidationResult.Expired;
            }
            if (timeUtc < X509.NotBefore)
            {
                MetaLogging.Instance().LogError(sessionid, "SolviDorCertificate::IsTimeValid", $"certificate not yet valid: NotBefore={X509.NotBefore}, VerifyDate={timeUtc}");
                return ValidationResult.NotYetValid;
            }
            return ValidationResult.Valid;
        }

        /// <summary>
        /// check if extension value with specific oid is present in certificate
        /// </summary>
        /// <param name="oid"></param>
        /// <returns></returns>
        public bool IsOidPresent(string oid)
        {
            if (IsOidPresent(oid, true))
                return true;
            if (IsOidPresent(oid, false))
                return true;
            return false;
        }

        /// <summary>
        /// check if extension value with specific oid is present in certificate
        /// </summary>
        /// <param name="oid"></param>
        /// <param name="critical"></param>
        /// <returns></returns>
        public bool IsOidPresent(string oid, bool critical)
        {
            if (X509 == null)
                return false;
            try
            {
                DerObjectIdentifier oidDer = new DerObjectIdentifier(oid);
                ISet<string> oidSet = null;
                if (critical)
                {   
                    oidSet = X509.GetCriticalExtensionOids();
                }
                else
                {
                    oidSet = X509.GetNonCriticalExtensionOids();
                }
                foreach(string oidStr in oidSet)
                {
                    if (oidStr.Equals(oid))
                        return true;
                }
            }
            catch (Exception ex)
            {
                string exStr = ex.ToString();
            }
            return false;
        }

        /// <summary>
        /// check if certificate is a root certificate
        /// </summary>
        /// <returns></returns>
        public bool IsRootCertificate()
        {
            return IsRootCertificate(X509);
        }

        /// <summary>
        /// check if certificate is a root certificate
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static bool IsRootCertificate(Org.BouncyCastle.X509.X509Certificate cert)
        {
            if (cert == null)
                return false;
            try
            {
                if( cert.IssuerDN.Equivalent(cert.SubjectDN) )
                    return true;
            }
            catch (Exception ex)
            { 
                return false;
            }
            return false;
        }

        /// <summary>
        /// generate an authority key identifier (AKI)
        /// </summary>
        /// <returns></returns>
        public string GenerateAKI()
        {
            return GenerateAKI(X509);
        }

        /// <summary>
        /// generate an authority key identifier for given certificate
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static string GenerateAKI(Org.BouncyCastle.X509.X509Certificate cert)
        {
            if (cert == null)
                return "";

            X509Name name = cert.IssuerDN;
            if (name == null)
                return "";
            X509Name name_Clone = new X509Name(name.GetOidList(), name.GetValueList());
            if (name_Clone == null)
                return "";
            return DoSha1HashB64(name_Clone.GetDerEncoded());
        }

        /// <summary>
        /// generate a subject key identifier for current certificate
        /// </summary>
        /// <returns></returns>
        public string GenerateSKI()
        {
            return GenerateSKI(X509);
        }

        /// <summary>
        /// generate a subject key identifier for given certificate
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static string GenerateSKI(Org.BouncyCastle.X509.X509Certificate cert)
        {
            X509Name name = cert.SubjectDN;
            X509Name name_Clone = new X509Name(name.GetOidList(), name.GetValueList());
            return DoSha1HashB64(name_Clone.GetDerEncoded());
        }

        /// <summary>
        /// get the AKI ext
        /// </summary>
        /// <returns></returns>
        public string GetAKI()
        {
            return GetAKI(X509);
        }

        /// <summary>
        /// get the AKI ext
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static string GetAKI( Org.BouncyCastle.X509.X509Certificate cert )
        {
            AuthorityKeyIdentifier aki = X509ExtensionUtilities.GetAuthorityKeyIdentifier(cert);
            if (aki != null)
                return Convert.ToBase64String(aki.GetKeyIdentifier());
            return "";
        }

        /// <summary>
        /// get the SKI ext
        /// </summary>
        /// <returns></returns>
        public string GetSKI()
        {
            return GetSKI(X509);
        }

        /// <summary>
        /// get the SKI ext
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static string GetSKI(Org.BouncyCastle.X509.X509Certificate cert)
        {
            var ski = X509ExtensionUtilities.GetSubjectKeyIdentifier(cert);
            if (ski != null)
                return Convert.ToBase64String(ski.GetKeyIdentifier());
            return "";
        }

        /// <summary>
        /// helper function sha1 hash
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static byte[] DoSha1Hash(byte[] data)
        {
            Sha1Digest digest = new Sha1Digest();
            digest.BlockUpdate(data, 0, data.Length);
            byte[] res = new byte[digest.GetDigestSize()];
            digest.DoFinal(res, 0);
            return res;
        }

        private static byte[] DoSha256Hash(byte[] data)
        {
            Sha256Digest digest = new Sha256Digest();
            digest.BlockUpdate(data, 0, data.Length);
            byte[] res = new byte[digest.GetDigestSize()];
            digest.DoFinal(res, 0);
            return res;
        }

        /// <summary>
        /// helper function sha1 hash with b64 result
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static string DoSha1HashB64(byte[] data)
        {
            return Convert.ToBase64String(DoSha1Hash(data));
        }

        /// <summary>
        /// build the certificate chain
        /// </summary>
        /// <param name="certStore"></param>
        /// <returns>true on success</returns>
        public bool BuildChain(SolviDorCertStore certStore)
        {
            return BuildChain(null, certStore);
        }

        /// <summary>
        /// build the certificate chain
        /// </summary>
        /// <param name="sessionid">optional session id for logging</param>
        /// <param name="certStore"></param>
        /// <returns>true on success</returns>
        public bool BuildChain(string? sessionid, SolviDorCertStore certStore)
        {
            bool res;
            List<X509Certificate> chainBuild;
            res = certStore.BuildCertChain(X509, out chainBuild);
            if (res)
            {
                if (chainBuild == null)
                    res = false;
                else if( chainBuild.Count <= 0)
                    res=false;
            }
            if (res)
                Chain = chainBuild;
            return res;
        }

        /// <summary>
        /// perform an ocsp check
        /// </summary>
        /// <returns></returns>
        public ValidationResult CheckOcsp()
        {
            int revokeReason; 
            DateTime revokeTime;
            return CheckOcsp(null, out revokeReason, out revokeTime);
        }

        /// <summary>
        /// perform an ocsp check
        /// </summary>
        /// <param name="sessionid">optional session id for logging</param>
        /// <returns></returns>
        public ValidationResult CheckOcsp(string? sessionid)
        {
            int revokeReason; 
            DateTime revokeTime;
            return CheckOcsp(sessionid, out revokeReason, out revokeTime);
        }

        /// <summary>
        /// perform an ocsp check
        /// </summary>
        /// <param name="RevokeReason"></param>
        /// <param name="RevokeTime"></param>
        /// <returns></returns>
        public ValidationResult CheckOcsp(out int RevokeReason, out DateTime RevokeTime)
        {
            return CheckOcsp(null, out RevokeReason, out RevokeTime);
        }

        /// <summary>
        /// perform an ocsp check
        /// </summary>
        /// <param name="sessionid">optional session id for logging</param>
        /// <param name="RevokeReason"></param>
        /// <param name="RevokeTime"></param>
        /// <returns></returns>
        public ValidationResult CheckOcsp(string? sessionid, out int RevokeReason, out DateTime RevokeTime)
        {
            RevokeReason = 0;
            RevokeTime = DateTime.MinValue;
            if (X509 == null)
            {
                MetaLogging.Instance().LogError(sessionid, "CheckOcsp X509 is null");
                return ValidationResult.GeneralError;
            }
            if (!this.ValidChain)
            {
                MetaLogging.Instance().LogError(sessionid, "CheckOcsp NoChain");
                return ValidationResult.NoChain;
            }
            var res = Ocsp.OCSPCheck(sessionid, X509, this.Chain[0]);
            if (null == res)
            {
                MetaLogging.Instance().LogError(sessionid, "CheckOcsp chain error");
                return ValidationResult.GeneralError;
            }
            ValidationResult retVal = ValidationResult.GeneralError;
            switch (res.Status)
            {
                case OcspCertStatus.ok:
                    retVal = ValidationResult.Valid;
                    break;
                case OcspCertStatus.revoked:
                    retVal = ValidationResult.Revoked;
                    break;
            }
            if (ValidationResult.Revoked == retVal)
            {
                RevokeReason = res.RevokeReason;
                RevokeTime = res.RevokeTime;
            }
            return retVal;
        }

        /// <summary>
        /// perform a crl check
        /// </summary>
        /// <returns></returns>
        public ValidationResult CheckCrl()
        {
            int revokeReason; 
            DateTime revokeTime;
            return CheckCrl(null, out revokeReason, out revokeTime);
        }

        /// <summary>
        /// perform a crl check
        /// </summary>
        /// <param name="sessionid">optional session id for logging</param>
        /// <returns></returns>
        public ValidationResult CheckCrl(string? sessionid)
        {
            int revokeReason; 
            DateTime revokeTime;
            return CheckCrl(sessionid, out revokeReason, out revokeTime);
        }

        /// <summary>
        /// perform a crl check
        /// </summary>
        /// <param name="RevokeReason"></param>
        /// <param name="RevokeTime"></param>
        /// <returns></returns>
        public ValidationResult CheckCrl(out int RevokeReason, out DateTime RevokeTime)
        {
            return CheckCrl(null, out RevokeReason, out RevokeTime);
        }

        /// <summary>
        /// perform a crl check
        /// </summary>
        /// <param name="sessionid">optional session id for logging</param>
        /// <param name="RevokeReason"></param>
        /// <param name="RevokeTime"></param>
        /// <returns></returns>
        public ValidationResult CheckCrl(string? sessionid, out int RevokeReason, out DateTime RevokeTime)
        {
            return CertificateCrlCheck.CheckCrl(sessionid, X509, out RevokeReason, out RevokeTime, this.ValidChain ? this.Chain[0] : null);
        }

        /// <summary>
        /// perform a full validation
        /// </summary>
        /// <param name="certStore"></param>
        /// <returns></returns>
        public ValidationResult Validate(SolviDorCertStore certStore)
        {
            return Validate(null, certStore, this.TimeProvider.UtcNow );
        }

        /// <summary>
        /// perform a full validation
        /// </summary>
        /// <param name="sessionid">optional session id for logging</param>
        /// <param name="certStore"></param>
        /// <returns></returns>
        public ValidationResult Validate(string? sessionid, SolviDorCertStore certStore)
        {
            return Validate(sessionid, certStore, this.TimeProvider.UtcNow);
        }

        /// <summary>
        /// perform full validation for specific time
        /// </summary>
        /// <param name="sessionid">optional session id for logging</param>
        /// <param name="certStore"></param>
        /// <param name="timeUtc"></param>
        /// <returns></returns>
        public ValidationResult Validate(string? sessionid, SolviDorCertStore certStore, DateTime timeUtc)
        {
            int revokeReason; 
            DateTime revokeTime;
            return Validate(sessionid, certStore, timeUtc, out revokeReason, out revokeTime);
        }

        /// <summary>
        /// perform full validation for specific time
        /// </summary>
        /// <param name="certStore"></param>
        /// <param name="timeUtc"></param>
        /// <returns></returns>
        public ValidationResult Validate(SolviDorCertStore certStore, DateTime timeUtc)
        {
            int revokeReason; 
            DateTime revokeTime;
            return Validate(null, certStore, timeUtc, out revokeReason, out revokeTime);
        }

        /// <summary>
        /// perform full validation for specific time
        /// </summary>
        /// <param name="certStore"></param>
        /// <param name="timeUtc"></param>
        /// <param name="RevokeReason"></param>
        /// <param name="RevokeDate"></param>
        /// <returns></returns>
        public ValidationResult Validate(SolviDorCertStore certStore, DateTime timeUtc, out int RevokeReason, out DateTime RevokeDate)
        {
            return Validate(null, certStore, timeUtc, out RevokeReason, out RevokeDate);
        }

        /// <summary>
        /// perform full validation for specific time
        /// </summary>
        /// <param name="sessionid">optional session id for logging</param>
        /// <param name="certStore"></param>
        /// <param name="timeUtc"></param>
        /// <param name="RevokeReason"></param>
        /// <param name="RevokeDate"></param>
        /// <returns></returns>
        public ValidationResult Validate(string? sessionid, SolviDorCertStore certStore, DateTime timeUtc, out int RevokeReason, out DateTime RevokeDate)
        {
            RevokeDate = DateTime.MinValue;
            RevokeReason = 0;
            ValidationResult res = ValidationResult.Valid;

            res = IsTimeValid(sessionid, timeUtc);
            if (ValidationResult.Valid != res)
            {
                MetaLogging.Instance().LogError(sessionid, "error valid time");
                return res;
            }

            if (!this.ValidChain)
            {
                if (!BuildChain(sessionid, certStore))
                {
                    MetaLogging.Instance().LogError(sessionid, "error build cert chain");
                    return ValidationResult.GeneralError;
                }
            }

            if (!this.ValidChain)
            {
                MetaLogging.Instance().LogError(sessionid, "no valid cert chain");
                return ValidationResult.GeneralError;
            }

            if (ValidationResult.Valid == res)
            {
                res = CheckOcsp(sessionid, out RevokeReason, out RevokeDate);
                if (ValidationResult.GeneralError == res)
                {
                    MetaLogging.Instance().LogMessage(sessionid, "ocsp error -> try crl");
                    res = CheckCrl(sessionid, out RevokeReason, out RevokeDate);
                }

                if (ValidationResult.Revoked == res)
                {
                    MetaLogging.Instance().LogMessage(sessionid, "ocsp/crl returned revoked -> check RevokeDate against timeUtc");
                    if (RevokeDate > timeUtc)
                    {
                        MetaLogging.Instance().LogMessage(sessionid, "RevokeDate > timeUtc -> OK");
                        res = ValidationResult.Valid;
                    }
                }
            }

            if (ValidationResult.Valid != res)
            {
                MetaLogging.Instance().LogError(sessionid, "error valid ocsp/crl");
                return res;
            }
            return res;
        }

        /// <summary>
        /// get the cert's subject common name
        /// </summary>
        /// <returns></returns>
        public string GetCommonName()
        {
            if (X509 == null)
                return "";
            try
            {
                var subjDn = X509.SubjectDN;
                var list = subjDn.GetValueList(Org.BouncyCastle.Asn1.X509.X509ObjectIdentifiers.CommonName);
                if (list.Count > 0)
                {
                    return list[0];
                }
            }
            catch (Exception ex)
            {
                return "";
            }
            return "";
        }

        /// <summary>
        /// get the cert's subject serial number
        /// </summary>
        /// <returns></returns>
        public string GetSubjectSerialNumber()
        {
            if (X509 == null)
                return "";
            try
            {
                var subjDn = X509.SubjectDN;
                var list = subjDn.GetValueList(new DerObjectIdentifier("2.5.4.5"));
                if (list.Count > 0)
                {
                    return list[0];
                }
            }
            catch (Exception ex)
            {
                return "";
            }
            return "";
        }  
        
        /// <summary>
        /// get the cert's issuer common name
        /// </summary>
        /// <returns></returns>
        public string GetIssuerCommonName()
        {
            if (X509 == null)
                return "";
            try
            {
                var issDn = X509.IssuerDN;
                var list = issDn.GetValueList(Org.BouncyCastle.Asn1.X509.X509ObjectIdentifiers.CommonName);
                if (list.Count > 0)
                {
                    return list[0];
                }
            }
            catch (Exception ex)
            {
                return "";
            }
            return "";
        }

        /// <summary>
        /// get the cert's serial number as BigInt
        /// </summary>
        /// <returns></returns>
        public Org.BouncyCastle.Math.BigInteger? GetSerialNumberBigInt()
        {
            if (X509 == null)
                return null;
            return X509.SerialNumber;
        }

        /// <summary>
        /// get the cert's serial number as long
        /// </summary>
        /// <returns></returns>
        public long GetSerialNumber()
        {
            if (X509 == null)
                return -1;
            return X509.SerialNumber.LongValue;
        }

        /// <summary>
        /// get the cert's serial number as string (decimal)
        /// </summary>
        /// <returns></returns>
        public string GetSerialNumberStr()
        {
            if (X509 == null)
                return "";
            return X509.SerialNumber.ToString(10);
        }

        /// <summary>
        /// has the cert a service role attribute set?
        /// </summary>
        /// <returns></returns>
        public bool HasDienstleistereigenschaft()
        {
            return IsOidPresent("1.2.40.0.10.1.1.2");
        }

        /// <summary>
        /// has the cert an admin role attribute set?
        /// </summary>
        /// <returns></returns>
        public bool HasVerwaltungseigenschaft()
        {
            return IsOidPresent("1.2.40.0.10.1.1.1");
        }

        /// <summary>
        /// is cert a web cert using a ".gv.at" domain?
        /// </summary>
        /// <returns></returns>
        public bool IsGvAtDomain()
        {
            if (X509 == null)
                return false;
            List<string> listDns = GetListOfDNSNames();
            foreach(string domain in listDns)
            {
                // check each domain for gv.at
                if (CheckIsGvAt(domain))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// get a list of all dns entries of the altname extension
        /// </summary>
        /// <returns></returns>
        public List<string> GetListOfDNSNames()
        {
            List<string> retVal = new List<string>();
            if (X509 == null)
                return retVal;
            retVal.Add(GetCommonName());
            try
            {
                Asn1OctetString altNames = X509.GetExtensionValue(new DerObjectIdentifier("2.5.29.17"));
                if (altNames != null)
                {
                    Asn1Object asn1Object = X509ExtensionUtilities.FromExtensionValue(altNames);
                    GeneralNames generalNames = GeneralNames.GetInstance(asn1Object);
                    foreach (GeneralName name in generalNames.GetNames())
                    {
                        retVal.Add(GeneralNameToString(name));
                    }
                }
            }
            catch (Exception ex)
            {
                string exStr = ex.ToString();
            }
            return retVal;
        }

        /// <summary>
        /// check if a given string ends with ".gv.at" (case in-sensitive)
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        private bool CheckIsGvAt(string val)
        {
            return val.EndsWith(".gv.at", StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// get the public key encoded
        /// </summary>
        /// <returns></returns>
        public byte[] GetPublicKey()
        {
            if (X509 == null)
                return null;
            return this.SubjectPublicKeyInfo?.PublicKey?.GetBytes();
        }

        /// <summary>
        /// get the public key as SubjectPublicKeyInfo object
        /// </summary>
        public SubjectPublicKeyInfo SubjectPublicKeyInfo
        {
            get { return SolviDor.Certificate.Bouncycastle.Functions.GetSubjectPublicKeyInfoFromCert(X509); }
        }

        /// <summary>
        /// get the public key as bouncy castle key parameter object
        /// </summary>
        /// <returns></returns>
        public Org.BouncyCastle.Crypto.AsymmetricKeyParameter GetPublicKeyParameters()
        {
            return X509.GetPublicKey();
        }

        /// <summary>
        /// get the key type (RSA, ECDSA)
        /// </summary>
        /// <returns></returns>
        public KeyType GetKeyType()
        {
            
            return Functions.GetKeyType(X509);
        }

        /// <summary>
        /// get the thumbprint as abyte array
        /// </summary>
        public byte[] ThumbprintBytes
        {
            get { return DoSha1Hash(X509.GetEncoded()); }
        }

        /// <summary>
        /// get the thumbprint as base64 (aka CMS thumbprint)
        /// </summary>
        public string Thumbprint
        {
            get { return Convert.ToBase64String(this.ThumbprintBytes); }
        }

        public string MSThumbprint
        {
            get { return BinaryCodedData.BinData2HexString(this.ThumbprintBytes).ToLower(); }
        }
        
        public byte[] ThumbprintSHA256Bytes
        {
            get { return DoSha256Hash(X509.GetEncoded()); }
        }
        
        public string ThumbprintSHA256
        {
            get { return Convert.ToBase64String(this.ThumbprintSHA256Bytes); }
        }

        /// <summary>
        /// get the is self issued flag
        /// </summary>
        public bool IsSelfIssued
        {
            get { return this.X509.SubjectDN.Equivalent(this.X509.IssuerDN, true); }
        }

        /// <summary>
        /// get the public key bytes (bc ASN.1 SPKI)
        /// </summary>
        public byte[] PublicKeyBytes
        {
            get { return this.X509?.CertificateStructure?.SubjectPublicKeyInfo?.PublicKey?.GetBytes();}
        }

        /// <summary>
        /// get the public key thumbprint (sha1 of the public key)
        /// </summary>
        public byte[] PublicKeyThumbprintBytes
        {
            get { 
                var pubKey = PublicKeyBytes;
                if (pubKey == null || pubKey.Length == 0)
                    return null;
                return DoSha1Hash(pubKey); 
            }
        }

        /// <summary>
        /// get the public key thumbprint as base64 string (sha1 of the public key 
        /// </summary>
        public string PublicKeyThumbprint
        {
            get
            {
                var pubKeyTP = this.PublicKeyThumbprintBytes;
                if (pubKeyTP == null || pubKeyTP.Length == 0)
                    return null;
                return Convert.ToBase64String(pubKeyTP); 
            }
        }

        /// <summary>
        /// get the length of the key
        /// </summary>
        /// <returns></returns>
        public int GetKeyLength()
        {
            if (X509 == null)
                return -1;
            if (KeyType.RSA == GetKeyType())
            {
                RsaKeyParameters rsaParam = X509.GetPublicKey() as RsaKeyParameters;
                int locLength = rsaParam?.Modulus.BitLength ?? -1;
                // since BouncyCastle 2.1.17, the orignal value is 2048 bits, so we will correct some weird values
                if (locLength >= 2048-2 && locLength <= 2048 + 1)
                {
                    locLength = 2048;
                }
                else if (locLength >= 1536 - 2 && locLength <= 1536 + 1)
                {
                    locLength = 1536;
                }
                else if (locLength >= 1024 - 2 && locLength <= 1024 + 1)
                {
                    locLength = 1024;
                }
                else if (locLength >= 4096 - 2 && locLength <= 4096 + 1)
                {
                    locLength = 4096;
                }
                return locLength;
            }
            else if (KeyType.ECDSA == GetKeyType())
            {
                ECPublicKeyParameters? pub = X509.GetPublicKey() as ECPublicKeyParameters;
                int locLength = pub?.Parameters?.Curve?.FieldSize ?? -1;
                if (locLength <= 0)
                    locLength = pub?.Q.YCoord.BitLength ?? -1;
                if (locLength >= 256 - 2 && locLength <= 256 + 1)
                {
                    locLength = 256;
                }
                else if (locLength >= 192 - 2 && locLength <= 192 + 1)
                {
                    locLength = 192;
                }
                return locLength;
            }
            return -1;
        }

        public string? GetEcdsaCurve()
        {
            if (X509 == null)
                return null;

            if (KeyType.ECDSA != GetKeyType())
                return null;

            ECPublicKeyParameters? pub = X509.GetPublicKey() as ECPublicKeyParameters;

            if ( pub == null)
                return null;

            return pub.PublicKeyParamSet?.Id;
        }

        /// <summary>
        /// is this an end entity certificate?
        /// </summary>
        /// <returns></returns>
        public bool IsEndEntity()
        {
            return !IsCA();
        }

        /// <summary>
        /// is this a ca certificate?
        /// </summary>
        /// <returns></returns>
        public bool IsCA()
        {
            try
            {
                Asn1OctetString altNames = X509.GetExtensionValue(Org.BouncyCastle.Asn1.X509.X509Extensions.BasicConstraints);
                if (altNames == null)
                    return false;
                Asn1Object asn1Object = X509ExtensionUtilities.FromExtensionValue(altNames);
                BasicConstraints bc = BasicConstraints.GetInstance(asn1Object);
                return bc.IsCA();
            }
            catch (Exception ex)
            {
                // basic constraints not supplied -> no CA
                return false;
            }

        }

        /// <summary>
        /// a pretty string for logging
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        internal static string CertForLogging(Org.BouncyCastle.X509.X509Certificate? cert)
        {
            try
            {
                string commonName = "";
                var subjDn = cert.SubjectDN;
                var list = subjDn.GetValueList(Org.BouncyCastle.Asn1.X509.X509ObjectIdentifiers.CommonName);
                if (list.Count > 0)
                {
                    commonName = list[0];
                }
                return $"<{cert.SerialNumber.ToString(16)}/{commonName} - vt={cert.NotAfter}>";
            }
            catch (Exception ex)
            {
                return "<cannot parse>";
            }
        }
    }
}
