/*
 * Holds one private key and its certificate from a PKCS#12 container, plus the container's other
 * certificates in Chain. File, base64 and byte input all end in LoadFromPkcs12Store. That method
 * takes the first key entry, then finds a certificate whose public key verifies a signature made
 * with that key, and collects every other certificate into Chain. SetEntry and SetChain fill the
 * same properties directly. Export writes the key and only its single certificate into a fresh
 * store. Each load replaces the properties, so an instance holds at most one key/certificate pair
 * at a time.
 */
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using SolviDor.Logging;

namespace SolviDor.Certificate
{
    public sealed class SolviDorP12
    {
        /// <summary>
        /// Shared by all instances and read only by Export; VerifyPivateAndPublicKey declares a
        /// local variable of the same name that hides this field.
        /// </summary>
        private static SecureRandom rand = new SecureRandom();
        public Pkcs12Store Store { get; private set; }
        public AsymmetricKeyParameter PrivateKey { get; private set; }
        public X509Certificate Certificate { get; private set; }
        public List<X509Certificate> Chain { get; private set; }
        public string Alias { get; private set; }
        /// <summary>
        /// Passed as the session id to the log calls of the load methods; Export logs with null
        /// instead.
        /// </summary>
        private string m_sid;
        /// <summary>
        /// ctor
        /// </summary>
        public SolviDorP12(string sid = null)
        {
            m_sid = sid;
            Store = null;
            Alias = null;
            PrivateKey = null;
            Certificate = null;
            // Chain starts as an empty list rather than null, so LoadFromPkcs12Store can call
            // Clear and Add on it without a check.
            Chain = new List<X509Certificate>();
        }

        /// <summary>
        /// load a certificate stored in  a pkcs#12 file type
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool Load(string filename, string password)
        {
            Pkcs12Store store = null;

            try
            {
                // The file is opened read-only and disposed once Load returns. A wrong password,
                // malformed data or a null password, via ToCharArray, throws here. The method then
                // returns false before LoadFromPkcs12Store runs, so a failed load leaves the
                // properties from any earlier load as they were.
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    store = new Pkcs12StoreBuilder().Build();
                    store.Load(fs, password.ToCharArray());
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError(m_sid, "SolviDorP12::Load", "exception", ex);
                return false;
            }

            return LoadFromPkcs12Store(store);
        }

        /// <summary>
        /// loads a certificate from a base64 encoded string; the certificate must be in pkcs#12 format
        /// </summary>
        /// <param name="base64">the base64 encoded string</param>
        /// <param name="password">the password to be used when loading the certificate</param>
        /// <returns></returns>
        public bool LoadFromBase64(string base64, string password)
        {
            byte[] certificate = null;

            try
            {
                // Invalid base64 throws a FormatException and a null string throws an
                // ArgumentNullException; both are caught and reported as false.
                certificate = Convert.FromBase64String(base64);
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError(m_sid, "SolviDorP12::LoadFromBase64", "exception", ex);
                return false;
            }

            return LoadFromBinaryData(certificate, password);
        }

        /// <summary>
        /// loads a certificate from memory
        /// </summary>
        /// <param name="data">bytes of pkcs#12 certificate</param>
        /// <param name="password">password</param>
        /// <returns></returns>
        public bool LoadFromBinaryData(byte[] data, string password)
        {
            // Null input is rejected with its own log message before a MemoryStream is built over
            // it.
            if (data == null)
            {
                MetaLogging.Instance().LogError(m_sid, "SolviDorP12::LoadFromBinaryData", "input is null");
                return false;
            }

            Pkcs12Store store = null;

            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    store = new Pkcs12StoreBuilder().Build();
                    store.Load(ms, password.ToCharArray());
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError(m_sid, "SolviDorP12::LoadFromBinaryData", "exception", ex);
                return false;
            }

            return LoadFromPkcs12Store(store);
        }

        /// <summary>
        /// loads given Pkcs12Store
        /// </summary>
        /// <param name="p12">the Pkcs12Store</param>
        /// <returns>true on success - false on error</returns>
        public bool LoadFromPkcs12Store(Pkcs12Store p12)
        {
            // Store is assigned before the null check, so passing null clears Store while
            // PrivateKey, Certificate, Alias and Chain keep the values of an earlier load.
            Store = p12;

            if (Store == null)
            {
                MetaLogging.Instance().LogError(m_sid, "SolviDorP12::LoadFromPkcs12Store", "keystore is null");
                return false;
            }

            // The old results are cleared before scanning, so values from a previous store cannot
            // mix with this one.
            Chain.Clear();
            PrivateKey = null;
            Certificate = null;
            Alias = null;

            try
            {
                // get private key
                foreach (string al in p12.Aliases)
                {
                    // Only the first key entry found is used; any later key entries are ignored.
                    // Alias is set to this key's alias and may be overwritten below by the alias
                    // of a matching certificate.
                    if (p12.IsKeyEntry(al))
                    {
                        PrivateKey = p12.GetKey(al).Key;
                        Alias = al;
                        break;
                    }
                }

                // get cert
                foreach (string al in p12.Aliases)
                {
                    // found marks whether this alias's certificate belongs to PrivateKey;
                    // certificate entries that do not match go to Chain. If no key was found,
                    // nothing matches and every certificate entry lands in Chain.
                    bool found = false;

                    if (p12.IsCertificateEntry(al))
                    {
                        X509CertificateEntry entry = p12.GetCertificate(al);
                        if (VerifyPivateAndPublicKey(entry, PrivateKey))
                        {
                            // This loop has no break, so when several certificate entries match
                            // the key, the last one in alias order becomes Certificate and Alias.
                            Certificate = p12.GetCertificate(al).Certificate;
                            Alias = al;
                            found = true;
                        }
                    }

                    if (!found && p12.IsCertificateEntry(al))
                    {
                        X509CertificateEntry entry = p12.GetCertificate(al);
                        Chain.Add(entry.Certificate);
                    }
                }

                // The fallback calls GetCertificate for every alias without the IsCertificateEntry
                // filter, so it can still find a matching certificate the first pass skipped.
                // Unlike that pass, it stops at the first match. The null check covers aliases for
                // which GetCertificate returns no entry.
                if (Certificate == null)
                {
                    foreach (string al in p12.Aliases)
                    {
                        X509CertificateEntry entry = p12.GetCertificate(al);

                        if (entry != null && VerifyPivateAndPublicKey(entry, PrivateKey))
                        {
                            Certificate = p12.GetCertificate(al).Certificate;
                            Alias = al;
                            break;
                        }
                    }
                }

                // The chain is looked up under the final Alias, which is either the key's alias or
                // the matching certificate's alias. GetCertificateChain can return null, for
                // example when no chain is stored under that alias.
                if (!string.IsNullOrWhiteSpace(Alias))
                {
                    X509CertificateEntry[] chain = p12.GetCertificateChain(Alias);

                    if (chain != null)
                    {
                        foreach (X509CertificateEntry i in chain)
                        {
                            // the chain holds the other certificates, each once
                            if (!i.Certificate.Equals(Certificate) && !Chain.Contains(i.Certificate))
                                Chain.Add(i.Certificate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError(m_sid, "SolviDorP12::LoadFromPkcs12Store", "exception", ex);
                return false;
            }

            // Both a key and a matching certificate are required; an empty Chain is acceptable. On
            // false, whatever was found, such as a key without a certificate, stays set.
            bool success = PrivateKey != null && Certificate != null;

            if (!success)
            {
                MetaLogging.Instance().LogError(m_sid, "SolviDorP12::LoadFromPkcs12Store", "private key or certificate missing");
            }

            return success;
        }

        /// <summary>
        /// verifys if given X509CertificateEntry fits to given Asymmetric KeyParamater
        /// </summary>
        /// <param name="entry">certificate</param>
        /// <param name="privkey">private key</param>
        /// <returns>true on fit otherwise false</returns>
        private static bool VerifyPivateAndPublicKey(X509CertificateEntry entry, AsymmetricKeyParameter privkey)
        {
            // A null entry, which GetCertificate can return in the fallback loop, counts as no
            // match instead of throwing.
            if (entry == null)
            {
                return false;
            }

            X509Certificate cert = entry.Certificate;
            if (cert == null)
            {
                return false;
            }

            // Reduces the entry to its certificate's public key, then reuses the key-pair test
            // below.
            return VerifyPivateAndPublicKey(cert.GetPublicKey(), privkey);
        }

        /// <summary>
        /// verifys if given X509Certificate fits to given Asymmetric KeyParamater
        /// </summary>
        /// <param name="cert">certificate</param>
        /// <param name="privkey">private key</param>
        /// <returns>true on fit otherwise false</returns>
        private static bool VerifyPivateAndPublicKey(X509Certificate cert, AsymmetricKeyParameter privkey)
        {
            if (cert == null)
            {
                return false;
            }

            return VerifyPivateAndPublicKey(cert.GetPublicKey(), privkey);
        }

        /// <summary>
        /// verifys if given AsymmetricKeyParamater fits to given Asymmetric KeyParamater
        /// </summary>
        /// <param name="pubkey">public key</param>
        /// <param name="privkey">private key</param>
        /// <returns>true on fit otherwise false</returns>
        private static bool VerifyPivateAndPublicKey(AsymmetricKeyParameter pubkey, AsymmetricKeyParameter privkey)
        {
            // The keys are shown to belong together by a round trip: a fixed message is signed
            // with the private key and verified with the public key. Only a matching pair makes
            // VerifySignature return true.
            if (pubkey == null)
            {
                return false;
            }

            if (privkey == null)
            {
                return false;
            }

            // This local generator hides the static field and randomises the signing step, which
            // DSA and ECDSA need.
            SecureRandom rand = new SecureRandom();
            byte[] data = System.Text.Encoding.UTF8.GetBytes("correspondence prove for AsymmetricKeyParameter");
            ISigner signer = null;

            // The signer follows the public key's type, always with SHA-256. For any key type
            // other than RSA, EC or DSA no signer is chosen, and the method returns false.
            if (pubkey is RsaKeyParameters)
            {
                signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withRSA");
            }
            else if (pubkey is ECKeyParameters)
            {
                signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withECDSA");
            }
            else if (pubkey is DsaKeyParameters)
            {
                signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withDSA");
            }

            if (signer == null)
            {
                return false;
            }

            // Any exception, such as a private key of another algorithm than the chosen signer, is
            // treated as a mismatch and falls through to false.
            try
            {
                // use private key for signing
                signer.Init(true, new ParametersWithRandom(privkey, rand));
                signer.BlockUpdate(data, 0, data.Length);
                byte[] signature = signer.GenerateSignature();

                // use public key for verification
                signer.Init(false, pubkey);
                // Init for verification resets the signer, so the same bytes must be fed again
                // before the check.
                signer.BlockUpdate(data, 0, data.Length);

                if (signer.VerifySignature(signature))
                {
                    return true;
                }
            }
            catch (Exception)
            { }

            return false;
        }

        /// <summary>
        /// set certificate entry to given likes
        /// </summary>
        /// <param name="alias">the stores entry name</param>
        /// <param name="privateKey">private key</param>
        /// <param name="certificate">certificate</param>
        /// <returns>true on fit otherwise false</returns>
        public bool SetEntry(string alias, AsymmetricKeyParameter privateKey, X509Certificate certificate)
        {
            // The entry is accepted only if the key pair matches; on a mismatch all properties
            // stay unchanged. Store and Chain are never touched here.
            if (!VerifyPivateAndPublicKey(certificate, privateKey))
            {
                return false;
            }

            PrivateKey = privateKey;
            Certificate = certificate;
            Alias = alias;

            return true;
        }

        /// <summary>
        /// set certificate chain for certificates stored in this container
        /// </summary>
        /// <param name="chain">certificate chain to be set</param>
        public void SetChain(List<X509Certificate> chain)
        {
            // The caller's list itself is stored, not a copy, so later changes the caller makes to
            // that list also show up in Chain.
            Chain = chain;
        }

        /// <summary>
        /// export this container to given outputstream
        /// </summary>
        /// <param name="output">out stream</param>
        /// <param name="pwd">password</param>
        /// <returns></returns>
        public bool Export(Stream output, string pwd)
        {
            try
            {
                // A new store is built for each export; the Store property is neither used nor
                // updated. Only Certificate goes into the key entry's chain, so Chain is not
                // exported. A null password throws at ToCharArray and is reported as false.
                Pkcs12Store store = new Pkcs12StoreBuilder().Build();
                X509CertificateEntry[] chainArr = { new X509CertificateEntry(Certificate) };

                AsymmetricKeyEntry key = new AsymmetricKeyEntry(PrivateKey);
                store.SetKeyEntry(Alias, key, chainArr);
                // The shared static generator supplies the randomness that Save needs for the
                // password-based protection.
                store.Save(output, pwd.ToCharArray(), rand);
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError(null, "SolviDorP12::Export", "exception", ex);
                return false;
            }

            return true;
        }
    }
}
