/*
 * Builds and opens JWE messages in compact form, using BouncyCastle for RSA key wrapping, ECDH-ES
 * key agreement, AES-GCM and AES-CBC with HMAC. The many Encrypt overloads turn strings, JSON keys
 * and certificates into a Jwk and an algorithm pair, and all of them end in Encrypt_Internal.
 * Encrypt_Internal fills the four base64 segment fields and may change JoseHeader, and ToString
 * joins the header and those fields into the five dot-separated parts. The string-parsing Decrypt
 * splits such a message back into the fields and header first, because the byte-level Decrypt
 * reads EncryptedKey, InitializationVector and JoseHeader from the instance.
 */
using System;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.TeleTrust;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Modes;
using System.IO;
using Org.BouncyCastle.Crypto.Digests;
using SolviDor.Base64;

namespace SolviDor.Jws
{
    /// <summary>
    /// Holds one JWE message's state: a header plus four jws_signature-encoded segments, so a
    /// single instance is not meant for concurrent encrypt and decrypt calls.
    /// </summary>
    public sealed class JweEncryption
    {
        /// <summary>
        /// Encrypt writes these segment fields and ToString reads them. Decrypt reads EncryptedKey
        /// and InitializationVector when no cek or iv is passed.
        /// </summary>
        public JweHeader JoseHeader;
        public String EncryptedKey = null;
        public String InitializationVector = null;
        public String CipherText = null;
        public String AuthenticationTag = null;
        private const Base64.Base64Type b64Type = Base64.Base64Type.jws_signature;

        /// <summary>
        /// Starts with an empty header, so Alg and Enc take whatever defaults JweHeader gives until
        /// a caller or Encrypt_Internal sets them.
        /// </summary>
        public JweEncryption()
        {
            JoseHeader = new JweHeader();
        }

        /// <summary>
        /// Keeps the caller's header object itself, so later Encrypt calls change that shared
        /// instance's Alg, Enc and Epk.
        /// </summary>
        public JweEncryption(JweHeader header)
        {
            JoseHeader = header;
        }
        /// <summary>
        /// Takes the recipient key, key-management algorithm and content algorithm all from the
        /// current header.
        /// </summary>
        public Boolean Encrypt(byte[] payload)
        {
            return Encrypt(payload, JoseHeader.jwk, JoseHeader.Alg, JoseHeader.Enc);
        }

        /// <summary>
        /// Uses the header's Alg and Enc with an explicit JSON key; optional aad, cek and iv
        /// override the generated or header-derived values.
        /// </summary>
        public Boolean Encrypt(byte[] payload, String jwk, byte[] aad = null, byte[] cek = null, byte[] iv = null)
        {
            return Encrypt(payload, jwk, JoseHeader.Alg, JoseHeader.Enc, aad, cek, iv);
        }

        /// <summary>
        /// Parses the JSON key first; any parse exception is thrown here, outside the try/catch in
        /// Encrypt_Internal.
        /// </summary>
        public Boolean Encrypt(byte[] payload, String jwk, AlgJwe alg, AlgEnc enc, byte[] aad = null, byte[] cek = null, byte[] iv = null)
        {
            Jwk jwk_ = Jwk.FromJSON(jwk);
            return Encrypt(payload, jwk_, alg, enc, aad, cek, iv);
        }

        /// <summary>
        /// Wraps the BouncyCastle certificate in a SolviDorCertificate, then encrypts with the
        /// header's algorithms.
        /// </summary>
        public Boolean Encrypt(byte[] payload, Org.BouncyCastle.X509.X509Certificate cert)
        {
            SolviDor.Certificate.SolviDorCertificate certificate = new Certificate.SolviDorCertificate();
            certificate.Load(cert);
            return Encrypt(payload, certificate, JoseHeader.Alg, JoseHeader.Enc);
        }

        public Boolean Encrypt(byte[] payload, SolviDor.Certificate.SolviDorCertificate cert)
        {
            return Encrypt(payload, cert, JoseHeader.Alg, JoseHeader.Enc);
        }

        public Boolean Encrypt(byte[] payload, Org.BouncyCastle.X509.X509Certificate cert, AlgJwe alg, AlgEnc enc)
        {
            SolviDor.Certificate.SolviDorCertificate certificate = new SolviDor.Certificate.SolviDorCertificate();
            certificate.Load(cert);
            return Encrypt(payload, certificate, alg, enc);
        }

        /// <summary>
        /// Checks that the algorithm fits the certificate's key type before deriving a Jwk from it.
        /// An ECDSA key allows only ECDH_ES, and an RSA key allows only RSA1_5, RSA_OAEP or
        /// RSA_OAEP_256. Any other key type is not checked here and is left to Encrypt_Internal.
        /// </summary>
        public Boolean Encrypt(byte[] payload, SolviDor.Certificate.SolviDorCertificate cert, AlgJwe alg, AlgEnc enc)
        {
            if (Certificate.KeyType.ECDSA == cert.GetKeyType())
            {
                if (AlgJwe.ECDH_ES != alg)
                {
                    return false;
                }
            }
            else if (Certificate.KeyType.RSA == cert.GetKeyType())
            {
                if (AlgJwe.RSA1_5 != alg && AlgJwe.RSA_OAEP != alg && AlgJwe.RSA_OAEP_256 != alg)
                {
                    return false;
                }
            }
            // These certificate paths never pass aad, cek or iv, so the CEK, IV and AAD are always
            // generated or derived.
            Jwk jwk = Jwk.FromCertificate(cert);
            return Encrypt_Internal(payload, jwk, alg, enc);
        }

        public Boolean Encrypt(byte[] payload, Jwk jwk, AlgJwe alg, AlgEnc enc, byte[] aad = null, byte[] cek = null, byte[] iv = null)
        {
            return Encrypt_Internal(payload, jwk, alg, enc, aad, cek, iv);
        }

        /// <summary>
        /// Does the real work in four steps: it picks or generates the CEK, wraps or derives it for
        /// the recipient, picks the IV and AAD, and then encrypts the payload. Any exception is
        /// logged and turned into false. Fields set before a failure keep their new values.
        /// </summary>
        private Boolean Encrypt_Internal(byte[] payload, Jwk jwk, AlgJwe alg, AlgEnc enc, byte[] aad = null, byte[] cek = null, byte[] iv = null)
        {
            try
            {
                // The header must hold the final Alg and Enc before it is serialized into the
                // default AAD further down, or the receiver's AAD would not match.
                JoseHeader.Alg = alg;
                JoseHeader.Enc = enc;

                // Only these three CEK lengths are accepted, and the length is not checked against
                // enc here. For ECDH_ES a CEK given by the caller is replaced by the derived one.
                if (cek != null && cek.Length != 16 && cek.Length != 32 && cek.Length != 64)
                {
                    return false;
                }

                // One SecureRandom supplies the CEK, the ephemeral EC key and the IV.
                CryptoApiRandomGenerator randomGenerator = new CryptoApiRandomGenerator();
                SecureRandom random = new SecureRandom(randomGenerator);
                // The CEK length follows enc: A128GCM needs 16 bytes, A128CBC_HS256 and A256GCM
                // need 32, and A256CBC_HS512 needs 64. The CBC sizes hold two keys, one for HMAC
                // and one for AES.
                if (null == cek)
                {
                    if (AlgEnc.A128GCM == enc)
                    {
                        cek = new byte[16];
                    }
                    else if (AlgEnc.A128CBC_HS256 == enc || AlgEnc.A256GCM == enc)
                    {
                        cek = new byte[32];
                    }
                    else if (AlgEnc.A256CBC_HS512 == enc)
                    {
                        cek = new byte[64];
                    }
                    else
                    {
                        return false;
                    }
                    random.NextBytes(cek);
                }

                // For the RSA algorithms the CEK is encrypted under the recipient's public key.
                // OAEP uses the encoding's default digest, OAEP-256 uses SHA-256 and RSA1_5 uses
                // PKCS#1 v1.5 padding.
                if (AlgJwe.RSA_OAEP == alg || AlgJwe.RSA_OAEP_256 == alg || AlgJwe.RSA1_5 == alg)
                {
                    //RSA Encryption
                    IAsymmetricBlockCipher cipher = null;
                    if (AlgJwe.RSA_OAEP == alg)
                    {
                        cipher = new OaepEncoding(new RsaEngine());
                    }
                    else if (AlgJwe.RSA_OAEP_256 == alg)
                    {
                        cipher = new OaepEncoding(new RsaEngine(), new Sha256Digest());
                    }
                    else if (AlgJwe.RSA1_5 == alg)
                    {
                        cipher = new Pkcs1Encoding(new RsaEngine());
                    }

                    // The modulus and exponent are read as unsigned big-endian integers, so a
                    // leading byte of 0x80 or higher is not taken as negative.
                    BigInteger n = new BigInteger(1, Base64.Base64.Decode(jwk.rsa_n, Base64.Base64Type.jws_signature));
                    BigInteger e = new BigInteger(1, Base64.Base64.Decode(jwk.rsa_e, Base64.Base64Type.jws_signature));
                    RsaKeyParameters publicKey = new RsaKeyParameters(false, n, e);
                    cipher.Init(true, publicKey);

                    // encrypt the content encryption key
                    byte[] encryptedKey = cipher.ProcessBlock(cek, 0, cek.Length);
                    // The wrapped key becomes the second segment of the compact form.
                    EncryptedKey = Base64.Base64.Encode(encryptedKey, Base64.Base64Type.jws_signature);
                }
                else if (AlgJwe.ECDH_ES == alg)
                {
                    // The curve name from the JWK, such as P-256, is looked up among the NIST
                    // named curves. A name not found there gives null, and the dereference that
                    // follows throws into the catch.
                    String curveName = jwk.ec_crv;
                    X9ECParameters x9EC = NistNamedCurves.GetByName(curveName);
                    ECDomainParameters domainParams = new Org.BouncyCastle.Crypto.Parameters.ECDomainParameters(x9EC.Curve, x9EC.G, x9EC.N, x9EC.H);

                    // generate ephemeral key pair pki
                    ECKeyPairGenerator pkiGenerator = new ECKeyPairGenerator();
                    ECKeyGenerationParameters pkiKeyGenParams = new ECKeyGenerationParameters(domainParams, random);
                    pkiGenerator.Init(pkiKeyGenParams);
                    // A fresh ephemeral key pair is made for each call, so two encryptions to the
                    // same recipient derive different CEKs.
                    AsymmetricCipherKeyPair pki = pkiGenerator.GenerateKeyPair();

                    ECPublicKeyParameters pkiPublicKeyParams = (ECPublicKeyParameters)pki.Public;
                    // Epk is put into the header before the default AAD is built, so the ephemeral
                    // public key is covered by the authentication tag.
                    JoseHeader.Epk = Jwk.FromEcPublicKey(pkiPublicKeyParams, curveName);

                    ECPublicKeyParameters pkbParams = jwk.GetECPublicKeyParameters();
                    IBasicAgreement eCDHAgreement = AgreementUtilities.GetBasicAgreement("ECDH");
                    eCDHAgreement.Init(pki.Private);
                    // The shared secret comes from the ephemeral private key and the recipient's
                    // static public key. The decrypt side reaches the same value from its static
                    // private key and Epk.
                    BigInteger agreementValue = eCDHAgreement.CalculateAgreement(pkbParams);

                    ECDH_Key_Derivation_Data derivationData = new ECDH_Key_Derivation_Data();
                    // The secret is left-padded to the field size in bytes, for example 32 bytes
                    // on P-256, so a value with leading zero bytes still gives fixed-length input.
                    derivationData.agreement_data = Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(eCDHAgreement.GetFieldSize(), agreementValue);
                    // The key length in bits and the algorithm name go into the derivation. This
                    // reads JoseHeader.Enc, which was set to enc just above. A256CBC_HS512 asks
                    // for 512 bits, that is 64 bytes, which is split later into the HMAC and AES
                    // keys.
                    switch (JoseHeader.Enc)
                    {
                        case AlgEnc.A128CBC_HS256:
                            derivationData.keyLenBits = 256;
                            derivationData.EncAlgoId = "A128CBC-HS256";
                            break;
                        case AlgEnc.A128GCM:
                            derivationData.keyLenBits = 128;
                            derivationData.EncAlgoId = "A128GCM";
                            break;
                        case AlgEnc.A256CBC_HS512:
                            derivationData.keyLenBits = 512;
                            derivationData.EncAlgoId = "A256CBC-HS512";
                            break;
                        case AlgEnc.A256GCM:
                            derivationData.keyLenBits = 256;
                            derivationData.EncAlgoId = "A256GCM";
                            break;
                        default:
                            return false;
                    }
                    // The derivation also takes the header's apu and apv values, so both sides
                    // need the same header values to reach the same CEK.
                    derivationData.setApu(JoseHeader.apu);
                    derivationData.setApv(JoseHeader.apv);
                    cek = derivationData.GetCek();

                    // With ECDH-ES no key is sent, so the second segment is empty and the compact
                    // form holds two dots in a row.
                    EncryptedKey = "";
                }
                else
                {
                    return false;
                }

                // GCM gets a 12-byte IV and CBC gets a 16-byte IV, one AES block. A
                // caller-supplied iv is used as given, whatever its length.
                if (null == iv)
                {
                    if (AlgEnc.A128CBC_HS256 == enc || AlgEnc.A128GCM == enc)
                    {
                        iv = new byte[AlgEnc.A128GCM == enc ? 12 : 16];
                        random.NextBytes(iv);
                    }
                    else if (AlgEnc.A256CBC_HS512 == enc || AlgEnc.A256GCM == enc)
                    {
                        iv = new byte[AlgEnc.A256GCM == enc ? 12 : 16];
                        random.NextBytes(iv);
                    }
                    else
                    {
                        return false;
                    }
                }
                // The IV is stored before encryption so that ToString and a later Decrypt on this
                // instance see it.
                InitializationVector = Base64.Base64.Encode(iv, Base64.Base64Type.jws_signature);

                // By default the AAD is the ASCII bytes of the encoded protected header, the same
                // text that ToString writes as the first segment.
                if (aad == null)
                {
                    String protectedHeader = JoseHeader.ToString(false);
                    aad = Encoding.ASCII.GetBytes(Base64.Base64.Encode(Encoding.UTF8.GetBytes(protectedHeader), Base64.Base64Type.jws_signature));
                }

                // Truncating the key to 16 bytes selects AES-128. For A256GCM the whole key is
                // used, 32 bytes for a generated key.
                if (AlgEnc.A128GCM == enc || AlgEnc.A256GCM == enc)
                {
                    if (AlgEnc.A128GCM == enc)
                    {
                        cek = cek.Take(16).ToArray();
                    }
                    GcmBlockCipher gcmBlockCipher = new GcmBlockCipher(new AesEngine());
                    KeyParameter encodingKey = new KeyParameter(cek);
                    ParametersWithIV encodingKeyIV = new ParametersWithIV(encodingKey, iv);
                    gcmBlockCipher.Init(true, encodingKeyIV);

                    gcmBlockCipher.ProcessAadBytes(aad, 0, aad.Length);

                    // BouncyCastle GCM writes the ciphertext followed by the 16-byte tag, so the
                    // buffer is payload length plus 16. For example a 10-byte payload gives 26
                    // bytes.
                    byte[] cipherTextWithMac = new byte[gcmBlockCipher.GetOutputSize(payload.Length)];
                    int out_len = gcmBlockCipher.ProcessBytes(payload, 0, payload.Length, cipherTextWithMac, 0);

                    gcmBlockCipher.DoFinal(cipherTextWithMac, out_len);
                    byte[] authTag = gcmBlockCipher.GetMac();

                    AuthenticationTag = Base64.Base64.Encode(authTag, Base64.Base64Type.jws_signature);

                    // The tag is cut off the end because JWE carries the ciphertext and the tag as
                    // separate segments.
                    byte[] cipherText = cipherTextWithMac.Take(cipherTextWithMac.Length - authTag.Length).ToArray();
                    CipherText = Base64.Base64.Encode(cipherText, Base64.Base64Type.jws_signature);
                }
                else if (AlgEnc.A128CBC_HS256 == enc || AlgEnc.A256CBC_HS512 == enc)
                {
                    // The CEK is split in halves. The first half keys the HMAC even though it is
                    // stored in the variable named encryptionKey, and the second half keys AES.
                    // For A128CBC_HS256, bytes 0–15 go to HMAC-SHA256 and bytes 16–31 go to
                    // AES-128-CBC.
                    byte[] encryptionKey = null;
                    byte[] integrityKey = null;
                    if (AlgEnc.A128CBC_HS256 == enc)
                    {
                        encryptionKey = cek.Take(16).ToArray();
                        integrityKey = cek.Skip(16).Take(16).ToArray();
                    }
                    else if (AlgEnc.A256CBC_HS512 == enc)
                    {
                        encryptionKey = cek.Take(32).ToArray();
                        integrityKey = cek.Skip(32).Take(32).ToArray();
                    }

                    // PKCS7 padding always adds 1 to 16 bytes. A 20-byte payload becomes 32 bytes,
                    // and a 16-byte payload becomes 32 as well.
                    IBufferedCipher cipher = CipherUtilities.GetCipher("AES/CBC/PKCS7Padding"); //converts every AES/CBC/PKCS5 to AES/CBC/PKCS7
                    KeyParameter encodingKey = new KeyParameter(integrityKey);
                    ParametersWithIV encodingKeyIV = new ParametersWithIV(encodingKey, iv);
                    cipher.Init(true, encodingKeyIV);

                    byte[] cipherText = new byte[cipher.GetOutputSize(payload.Length)];
                    int out_len = cipher.ProcessBytes(payload, 0, payload.Length, cipherText, 0);
                    cipher.DoFinal(cipherText, out_len);

                    // The MAC covers AAD, then IV, then ciphertext, then the AAD length. Decrypt
                    // rebuilds the same bytes in the same order to check the tag.
                    byte[] valueToHash = null;
                    using (MemoryStream stream = new MemoryStream())
                    {
                        stream.Write(aad, 0, aad.Length);
                        stream.Write(iv, 0, iv.Length);
                        stream.Write(cipherText, 0, cipherText.Length);
                        // BitConverter gives host byte order. Reversing it yields a big-endian
                        // 64-bit bit count on a little-endian host. For example 100 AAD bytes
                        // become 800 bits, written as 00 00 00 00 00 00 03 20.
                        byte[] aadBitLength = BitConverter.GetBytes(((UInt64)aad.Length) * 8).Reverse().ToArray();
                        stream.Write(aadBitLength, 0, aadBitLength.Length);
                        valueToHash = stream.ToArray();
                    }

                    // The first half of the CEK keys the HMAC, as set up above, and the digest
                    // size matches the content algorithm.
                    KeyParameter key = new KeyParameter(encryptionKey);
                    IMac mac = null;
                    if (AlgEnc.A128CBC_HS256 == enc)
                    {
                        mac = MacUtilities.GetMac("HMac-SHA256");
                    }
                    else if (AlgEnc.A256CBC_HS512 == enc)
                    {
                        mac = MacUtilities.GetMac("HMac-SHA512");
                    }
                    mac.Init(key);
                    mac.Reset();
                    mac.BlockUpdate(valueToHash, 0, valueToHash.Length);

                    byte[] hash = new byte[mac.GetMacSize()];
                    mac.DoFinal(hash, 0);

                    CipherText = Base64.Base64.Encode(cipherText, Base64.Base64Type.jws_signature);

                    // Only the first half of the HMAC output is kept: 16 of 32 bytes for SHA-256
                    // and 32 of 64 bytes for SHA-512.
                    byte[] authTag = null;
                    if (AlgEnc.A128CBC_HS256 == enc)
                    {
                        authTag = hash.Take(16).ToArray();
                    }
                    else if (AlgEnc.A256CBC_HS512 == enc)
                    {
                        authTag = hash.Take(32).ToArray();
                    }

                    AuthenticationTag = Base64.Base64.Encode(authTag, Base64.Base64Type.jws_signature);
                }
            }
            catch (Exception e)
            {
                // Every failure inside, including a null key field, an unknown curve or a cipher
                // error, ends here as false with nothing thrown.
                Logging.MetaLogging.Instance().LogError("exception in jwe encrypt", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// These string overloads encode the payload, and the aad if given, as UTF-8 and then
        /// forward to the byte versions.
        /// </summary>
        public Boolean Encrypt(String payload)
        {
            return Encrypt(payload, JoseHeader.jwk, JoseHeader.Alg, JoseHeader.Enc);
        }

        public Boolean Encrypt(String payload, String jwk, String aad = null, byte[] cek = null, byte[] iv = null)
        {
            return Encrypt(payload, jwk, JoseHeader.Alg, JoseHeader.Enc, aad, cek, iv);
        }

        public Boolean Encrypt(String payload, String jwk, AlgJwe alg, AlgEnc enc, String aad = null, byte[] cek = null, byte[] iv = null)
        {
            Jwk jwk_ = Jwk.FromJSON(jwk);
            return Encrypt(payload, jwk_, alg, enc, aad, cek, iv);
        }

        /// <summary>
        /// A null aad string stays null, so the header-derived default AAD is used.
        /// </summary>
        public Boolean Encrypt(String payload, Jwk jwk, AlgJwe alg, AlgEnc enc, String aad = null, byte[] cek = null, byte[] iv = null)
        {
            byte[] payload_ = Encoding.UTF8.GetBytes(payload);
            byte[] aad_ = null;
            if (aad != null)
            {
                aad_ = Encoding.UTF8.GetBytes(aad);
            }
            return Encrypt(payload_, jwk, alg, enc, aad_, cek, iv);
        }

        /// <summary>
        /// Turns the text into UTF-8 bytes and uses the certificate path, so the algorithms come
        /// from the header.
        /// </summary>
        public Boolean Encrypt(String payload, Org.BouncyCastle.X509.X509Certificate cert)
        {
            byte[] payload_ = Encoding.UTF8.GetBytes(payload);
            return Encrypt(payload_, cert);
        }

        public Boolean Encrypt(String payload, SolviDor.Certificate.SolviDorCertificate cert)
        {
            byte[] payload_ = Encoding.UTF8.GetBytes(payload);
            return Encrypt(payload_, cert);
        }

        /// <summary>
        /// Uses the header's Alg and Enc and parses the JSON key. Decrypt has to rebuild the same
        /// CEK, IV and AAD that Encrypt used.
        /// </summary>
        public Boolean Decrypt(String payload, String authTag, out String plaintext, String jwk, byte[] aad = null, byte[] cek = null, byte[] iv = null)
        {
            return Decrypt(payload, authTag, out plaintext, jwk, JoseHeader.Alg, JoseHeader.Enc, aad, cek, iv);
        }

        public Boolean Decrypt(String payload, String authTag, out String plaintext, String jwk, AlgJwe alg, AlgEnc enc, byte[] aad = null, byte[] cek = null, byte[] iv = null)
        {
            Jwk jwk_ = Jwk.FromJSON(jwk);
            return Decrypt(payload, authTag, out plaintext, jwk_, alg, enc, aad, cek, iv);
        }

        /// <summary>
        /// Decodes the ciphertext and tag from text, decrypts, and turns the plaintext into a
        /// string.
        /// </summary>
        public Boolean Decrypt(String payload, String authTag, out String plaintext, Jwk jwk, AlgJwe alg, AlgEnc enc, byte[] aad = null, byte[] cek = null, byte[] iv = null)
        {
            byte[] ciphertext = Base64.Base64.Decode(payload, Base64.Base64Type.jws_signature);
            byte[] authTagBytes = Base64.Base64.Decode(authTag, Base64.Base64Type.jws_signature);
            Boolean decryptSucc = Decrypt(ciphertext, authTagBytes, out byte[] plaintextBytes, jwk, alg, enc, aad, cek, iv);
            if (plaintextBytes != null)
            {
                // The UTF-8 text is cut at its first NUL character, so any bytes after an embedded
                // zero are dropped from the string.
                plaintext = new string(Encoding.UTF8.GetString(plaintextBytes).TakeWhile(c => c != '\0').ToArray());
            }
            else
            {
                plaintext = null;
            }
            return decryptSucc;
        }

        /// <summary>
        /// The algorithms come from JoseHeader, which is why the compact-form Decrypt sets the
        /// header before calling this.
        /// </summary>
        public Boolean Decrypt(byte[] payload, byte[] authTag, out byte[] plaintext, Jwk jwk, byte[] aad = null, byte[] cek = null, byte[] iv = null)
        {
            return Decrypt(payload, authTag, out plaintext, jwk, JoseHeader.Alg, JoseHeader.Enc, aad, cek, iv);
        }

        /// <summary>
        /// For a known CEK: the jwk is null and alg is default. With a valid non-null cek the
        /// key-unwrap step is skipped, so neither is read.
        /// </summary>
        public Boolean Decrypt(byte[] payload, byte[] authTag, out byte[] plaintext, AlgEnc enc, byte[] cek, byte[] aad = null, byte[] iv = null)
        {
            return Decrypt(payload, authTag, out plaintext, null, default(AlgJwe), enc, aad, cek, iv);
        }

        /// <summary>
        /// Gets the CEK from the argument, RSA unwrapping or ECDH-ES derivation, then checks and
        /// decrypts with GCM or CBC-HMAC. Any exception is logged and gives false, with plaintext
        /// left null.
        /// </summary>
        public Boolean Decrypt(byte[] ciphertext, byte[] authTag, out byte[] plaintext, Jwk jwk, AlgJwe alg, AlgEnc enc, byte[] aad = null, byte[] cek = null, byte[] iv = null)
        {
            plaintext = null;
            try
            {
                // This uses the same three CEK lengths as Encrypt. A supplied CEK skips all key
                // management.
                if (cek != null && cek.Length != 16 && cek.Length != 32 && cek.Length != 64)
                {
                    return false;
                }

                // The RSA and ECDH branches mirror Encrypt_Internal. Both rely on instance state:
                // EncryptedKey for RSA, and JoseHeader.Epk, Enc, apu and apv for ECDH.
                if (null == cek)
                {
                    if (AlgJwe.RSA_OAEP == alg || AlgJwe.RSA_OAEP_256 == alg || AlgJwe.RSA1_5 == alg)
                    {
                        //RSA Decryption
                        IAsymmetricBlockCipher cipher = null;
                        if (AlgJwe.RSA_OAEP == alg)
                        {
                            cipher = new OaepEncoding(new RsaEngine());
                        }
                        else if (AlgJwe.RSA_OAEP_256 == alg)
                        {
                            cipher = new OaepEncoding(new RsaEngine(), new Sha256Digest());
                        }
                        else if (AlgJwe.RSA1_5 == alg)
                        {
                            cipher = new Pkcs1Encoding(new RsaEngine());
                        }

                        // The private key is built from the modulus and private exponent alone,
                        // with no CRT parameters.
                        BigInteger n = new BigInteger(1, Base64.Base64.Decode(jwk.rsa_n, Base64.Base64Type.jws_signature));
                        BigInteger d = new BigInteger(1, Base64.Base64.Decode(jwk.rsa_d, Base64.Base64Type.jws_signature));
                        RsaKeyParameters privateKey = new RsaKeyParameters(true, n, d);

                        cipher.Init(false, privateKey);

                        // The wrapped CEK is read from the EncryptedKey field, not from an
                        // argument, so that field must hold this message's second segment.
                        byte[] encryptedKey = Base64.Base64.Decode(EncryptedKey, Base64.Base64Type.jws_signature);

                        // decrypt the content encryption key
                        cek = cipher.ProcessBlock(encryptedKey, 0, encryptedKey.Length);
                    }
                    else if(AlgJwe.ECDH_ES == alg)
                    {
                        // Without the sender's ephemeral public key in the header, no shared
                        // secret can be computed.
                        Jwk epk = JoseHeader.Epk;
                        if (epk == null)
                        {
                            return false;
                        }
                        ECPublicKeyParameters epkParams = epk.GetECPublicKeyParameters();

                        ECPrivateKeyParameters pkbParams = jwk.GetECPrivateKeyParameters();
                        IBasicAgreement eCDHAgreement = AgreementUtilities.GetBasicAgreement("ECDH");
                        eCDHAgreement.Init(pkbParams);
                        // The recipient's static private key with the sender's ephemeral public
                        // key gives the same value the sender got from the opposite pair.
                        BigInteger agreementValue = eCDHAgreement.CalculateAgreement(epkParams);

                        ECDH_Key_Derivation_Data derivationData = new ECDH_Key_Derivation_Data();
                        derivationData.agreement_data = Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(eCDHAgreement.GetFieldSize(), agreementValue);
                        // This switch reads JoseHeader.Enc, not the enc argument, so the derived
                        // CEK follows the header even when the two differ.
                        switch (JoseHeader.Enc)
                        {
                            case AlgEnc.A128CBC_HS256:
                                derivationData.keyLenBits = 256;
                                derivationData.EncAlgoId = "A128CBC-HS256";
                                break;
                            case AlgEnc.A128GCM:
                                derivationData.keyLenBits = 128;
                                derivationData.EncAlgoId = "A128GCM";
                                break;
                            case AlgEnc.A256CBC_HS512:
                                derivationData.keyLenBits = 512;
                                derivationData.EncAlgoId = "A256CBC-HS512";
                                break;
                            case AlgEnc.A256GCM:
                                derivationData.keyLenBits = 256;
                                derivationData.EncAlgoId = "A256GCM";
                                break;
                            default:
                                return false;
                        }
                        derivationData.setApu(JoseHeader.apu);
                        derivationData.setApv(JoseHeader.apv);
                        cek = derivationData.GetCek();
                    }
                    else
                    {
                        return false;
                    }
                }

                if (cek == null)
                {
                    return false;
                }

                // The IV and AAD fall back to the stored IV field and the re-serialized header.
                // These defaults match only if the header serializes exactly as the sender's did.
                byte[] ivInUse = iv;
                if (ivInUse == null)
                {
                    ivInUse = Base64.Base64.Decode(InitializationVector, Base64.Base64Type.jws_signature);
                }
                byte[] aadInUse = aad;
                if (aadInUse == null)
                {
                    String protectedHeader = JoseHeader.ToString(false);
                    aadInUse = Encoding.ASCII.GetBytes(Base64.Base64.Encode(Encoding.UTF8.GetBytes(protectedHeader), Base64.Base64Type.jws_signature));
                }

                //decryption
                if (AlgEnc.A128GCM == enc || AlgEnc.A256GCM == enc)
                {
                    // GCM uses the same key truncation as Encrypt: 16 bytes for A128GCM and the
                    // full CEK for A256GCM.
                    if (AlgEnc.A128GCM == enc)
                    {
                        cek = cek.Take(16).ToArray();
                    }
                    GcmBlockCipher gcmBlockCipher = new GcmBlockCipher(new AesEngine());
                    KeyParameter encodingKey = new KeyParameter(cek);
                    ParametersWithIV encodingKeyIV = new ParametersWithIV(encodingKey, ivInUse);
                    gcmBlockCipher.Init(false, encodingKeyIV);

                    gcmBlockCipher.ProcessAadBytes(aadInUse, 0, aadInUse.Length);

                    // BouncyCastle GCM expects the tag appended to the ciphertext when decrypting,
                    // so the two JWE segments are joined again.
                    byte[] cipherWithAuthTag = new byte[ciphertext.Length + authTag.Length];

                    Buffer.BlockCopy(ciphertext, 0, cipherWithAuthTag, 0, ciphertext.Length);
                    Buffer.BlockCopy(authTag, 0, cipherWithAuthTag, ciphertext.Length, authTag.Length);

                    // In decrypt mode the output size leaves out the 16-byte tag, so the plaintext
                    // buffer fits the ciphertext exactly.
                    byte[] reverted_plaintext = new byte[gcmBlockCipher.GetOutputSize(cipherWithAuthTag.Length)];
                    int out_len = gcmBlockCipher.ProcessBytes(cipherWithAuthTag, 0, cipherWithAuthTag.Length, reverted_plaintext, 0);

                    try
                    {
                        // DoFinal checks the tag and throws if it does not match. That case
                        // returns false with plaintext still null.
                        gcmBlockCipher.DoFinal(reverted_plaintext, out_len);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    // The tag is compared again against the supplied one as a second check after
                    // DoFinal.
                    byte[] calculated_authTag = gcmBlockCipher.GetMac();
                    if (!calculated_authTag.SequenceEqual(authTag))
                    {
                        Logging.MetaLogging.Instance().LogError("JweEncryption", "authTag missmatch");
                        return false;
                    }

                    plaintext = reverted_plaintext;
                }
                else if (AlgEnc.A128CBC_HS256 == enc || AlgEnc.A256CBC_HS512 == enc)
                {
                    // The key split is the same as in Encrypt: the first half keys the HMAC and
                    // the second half keys AES.
                    byte[] encryptionKey = null;
                    byte[] integrityKey = null;
                    if (AlgEnc.A128CBC_HS256 == enc)
                    {
                        encryptionKey = cek.Take(16).ToArray();
                        integrityKey = cek.Skip(16).Take(16).ToArray();
                    }
                    else if (AlgEnc.A256CBC_HS512 == enc)
                    {
                        encryptionKey = cek.Take(32).ToArray();
                        integrityKey = cek.Skip(32).Take(32).ToArray();
                    }

                    // Rebuilds AAD, IV, ciphertext and the big-endian AAD bit length in exactly
                    // the order Encrypt hashed them.
                    MemoryStream stream = new MemoryStream();
                    stream.Write(aadInUse, 0, aadInUse.Length);
                    stream.Write(ivInUse, 0, ivInUse.Length);
                    stream.Write(ciphertext, 0, ciphertext.Length);
                    byte[] aadBitLength = BitConverter.GetBytes(((UInt64)aadInUse.Length) * 8).Reverse().ToArray();
                    stream.Write(aadBitLength, 0, aadBitLength.Length);
                    byte[] valueToHash = stream.ToArray();

                    KeyParameter key = new KeyParameter(encryptionKey);
                    IMac mac = null;
                    if (AlgEnc.A128CBC_HS256 == enc)
                    {
                        mac = MacUtilities.GetMac("HMac-SHA256");
                    }
                    else if (AlgEnc.A256CBC_HS512 == enc)
                    {
                        mac = MacUtilities.GetMac("HMac-SHA512");
                    }
                    mac.Init(key);
                    mac.Reset();
                    mac.BlockUpdate(valueToHash, 0, valueToHash.Length);

                    byte[] hash = new byte[mac.GetMacSize()];
                    mac.DoFinal(hash, 0);

                    // The tag is truncated to the same length as in Encrypt: 16 bytes for HS256
                    // and 32 bytes for HS512.
                    byte[] calculated_authTag = null;
                    if (AlgEnc.A128CBC_HS256 == enc)
                    {
                        calculated_authTag = hash.Take(16).ToArray();
                    }
                    else if (AlgEnc.A256CBC_HS512 == enc)
                    {
                        calculated_authTag = hash.Take(32).ToArray();
                    }

                    // The tag is checked before any decryption, and the comparison takes the same
                    // time wherever the bytes differ. A tag of another length is rejected.
                    if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(calculated_authTag, authTag))
                    {
                        Logging.MetaLogging.Instance().LogError("JweEncryption", "authTag missmatch");
                        return false;
                    }
                    // Decryption happens only after the tag is verified. A padding error still
                    // throws into the outer catch.
                    IBufferedCipher cipher = CipherUtilities.GetCipher("AES/CBC/PKCS7Padding"); //converts every AES/CBC/PKCS5 to AES/CBC/PKCS7
                    KeyParameter decodingKey = new KeyParameter(integrityKey);
                    ParametersWithIV encodingKeyIV = new ParametersWithIV(decodingKey, ivInUse);
                    cipher.Init(false, encodingKeyIV);

                    // The buffer may be larger than the unpadded result, so the plaintext is cut
                    // to the byte count actually written. For example 32 ciphertext bytes may give
                    // 20.
                    byte[] rev_plaintext = new byte[cipher.GetOutputSize(ciphertext.Length)];
                    int out_len = cipher.ProcessBytes(ciphertext, 0, ciphertext.Length, rev_plaintext, 0);
                    out_len += cipher.DoFinal(rev_plaintext, out_len);
                    plaintext = rev_plaintext.Take(out_len).ToArray();
                }
                else
                {
                    plaintext = null;
                    return false;
                }
            }
            catch (Exception e)
            {
                Logging.MetaLogging.Instance().LogError("JweEncryption", "exception", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses a compact JWE of five dot-separated parts and decrypts it with the given key. A
        /// null string or a wrong part count gives false.
        /// </summary>
        public Boolean Decrypt(string jwe, Jwk key, out byte[] plainTextBytes)
        {
            plainTextBytes = null;

            if (jwe == null)
            {
                return false;
            }

            // An ECDH-ES message has an empty second part but still splits into five parts.
            var jweParts = jwe.Split('.');
            if (5 != jweParts.Length)
            {
                return false;
            }

            var serializedHeader = Encoding.UTF8.GetString(Base64.Base64.Decode(jweParts[0], Base64Type.jws_signature));
            // The key and IV parts are stored still encoded, because the byte-level Decrypt
            // decodes them from these fields.
            EncryptedKey = jweParts[1];
            InitializationVector = jweParts[2];
            var ciphertext = Base64.Base64.Decode(jweParts[3], Base64Type.jws_signature);
            var tag = Base64.Base64.Decode(jweParts[4], Base64Type.jws_signature);

            // The header must be replaced before the call below, since that overload takes Alg,
            // Enc, Epk, apu and apv from JoseHeader.
            JoseHeader = JweHeader.FromJSON(serializedHeader);

            // The received first part is used as the AAD exactly as it was sent, not
            // re-serialized, so a difference in header serialization does not break the tag check.
            return Decrypt(ciphertext, tag, out plainTextBytes, key, Encoding.ASCII.GetBytes(jweParts[0]), null, null);
        }

        /// <summary>
        /// Serializes the current header and encodes it. This is the same text Encrypt uses as its
        /// default AAD.
        /// </summary>
        public string ProtectedHeader
        {
            get
            {
                return Base64.Base64.Encode(Encoding.UTF8.GetBytes(JoseHeader.ToString(false)), Base64Type.jws_signature);
            }
        }

        public String CompactSerialization()
        {
            return ToString();
        }

        /// <summary>
        /// Joins the header and the four segments with dots. Call Encrypt first so the segments
        /// match the header.
        /// </summary>
        public override string ToString()
        {
            var id = new StringBuilder();

            id.Append(ProtectedHeader);
            id.Append('.');
            id.Append(EncryptedKey);
            id.Append('.');
            id.Append(InitializationVector);
            id.Append('.');
            id.Append(CipherText);
            id.Append('.');
            id.Append(AuthenticationTag);

            return id.ToString();
        }
    }
}
