/*
 * Holds one RSA key pair and uses it to encrypt, decrypt, build PKCS#10 certificate requests and
 * move keys in and out as DER bytes. RsaKey does this with Bouncy Castle. It keeps the private and
 * public halves as separately settable properties, chunks data through the RSA engine block by
 * block, and writes keys in the PKCS#1 layouts its import methods read back. RsaKeyV2 does the
 * same jobs with the .NET RSA class, using OAEP with SHA-256 for single-block encryption and
 * SubjectPublicKeyInfo and PKCS#8 for key exchange. In most methods a failure is reported by
 * returning null or false, and RsaKey also logs it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using System.Text;
using SolviDor.Logging;

namespace SolviDor.Crypto
{
    /// <summary>
    /// The two halves are independent. An instance may hold only the public key, enough for Encrypt
    /// and ExportPublicKey, or only the private key, enough for Decrypt and ExportPrivateKey;
    /// GetPkcs10 needs both.
    /// </summary>
    public sealed class RsaKey
    {
        /// <summary>
        /// Identifier passed to MetaLogging errors so log lines can be tied to this key; it plays
        /// no part in the cryptography, and the B64_ methods do not pass it.
        /// </summary>
        private string m_sid;
        public RsaPrivateCrtKeyParameters PrivateKey { get; private set; }
        public RsaKeyParameters PublicKey { get; private set; }

        /// <summary>
        /// Both halves start null, so Encrypt and Decrypt log and return null until a key is
        /// generated or imported.
        /// </summary>
        public RsaKey( string sid )
        {
            m_sid = sid;
            this.PrivateKey = null;
            this.PublicKey = null;
        }

        public void Clear()
        {
            this.PrivateKey = null;
            this.PublicKey = null;
        }

        public void ClearPrivateKey()
        {
            this.PrivateKey = null;
        }

        public void ClearPublicKey()
        {
            this.PublicKey = null;
        }

        /// <summary>
        /// Creates a fresh pair with public exponent 65537 and 25 as the prime-test certainty,
        /// replacing both halves at once. It returns true or lets a generator exception escape,
        /// since there is no catch.
        /// </summary>
        public bool GenNewRsaKey( int keybits = 2048 )
        {
            RsaKeyPairGenerator pairGen = new RsaKeyPairGenerator();
            RsaKeyGenerationParameters genParam = new RsaKeyGenerationParameters( new BigInteger( "010001", 16 ), new SecureRandom(), keybits, 25 );
            pairGen.Init( genParam );
            AsymmetricCipherKeyPair pair = pairGen.GenerateKeyPair();
          
            this.PrivateKey = (RsaPrivateCrtKeyParameters) pair.Private ;
            this.PublicKey = (RsaKeyParameters) pair.Public ;
            return true;
        }

        /// <summary>
        /// Builds a subject of C=AT and CN=cn, signs the request with SHA-512/RSA using the private
        /// key and embeds the public key. It returns the DER request as Base64; with no try block,
        /// any failure propagates to the caller.
        /// </summary>
        public string GetPkcs10( string cn )
        {
            Dictionary<DerObjectIdentifier, string> attrs = new Dictionary<DerObjectIdentifier, string>();
            attrs.Add( X509Name.C, "AT" );
            attrs.Add( X509Name.CN, cn );
            List<DerObjectIdentifier> ord = new List<DerObjectIdentifier>( attrs.Keys );
            X509Name subjectDN = new X509Name( ord, attrs );

            // Randomness for the signature comes from the operating system's crypto provider
            // through CryptoApiRandomGenerator.
            CryptoApiRandomGenerator randomGenerator = new CryptoApiRandomGenerator();
            var random = new SecureRandom( randomGenerator );
            ISignatureFactory signatureFactory = new Asn1SignatureFactory( "SHA512WITHRSA", this.PrivateKey, random );
            Pkcs10CertificationRequest request = new Pkcs10CertificationRequest( signatureFactory, subjectDN, this.PublicKey, null );
            return Convert.ToBase64String( request.GetEncoded() );
        }

        public byte[] Encrypt( string data )
        {
            byte[] bdata = Encoding.UTF8.GetBytes( data );
            return Encrypt( bdata );
        }

        /// <summary>
        /// Splits input into engine-sized blocks, transforms each one separately and concatenates
        /// the results. For a 2048-bit key the engine takes 255-byte blocks and emits 256-byte
        /// ones, so 300 input bytes become 2 blocks and 512 output bytes. Empty input gives an
        /// empty array, while a missing key, null input or engine error is logged and gives null.
        /// </summary>
        public byte[] Encrypt( byte[] input )
        {
            byte[] outdata = null;

            try
            {
                IAsymmetricBlockCipher cipher = new RsaEngine();
                cipher.Init( true, PublicKey );

                int szIn = cipher.GetInputBlockSize();
                int szOut = cipher.GetOutputBlockSize();
                int blocks = input.Length / szIn;
                if ( input.Length % szIn > 0 )
                {
                    blocks++;
                }

                // The last block is zero-filled past the end of the data; Decrypt removes these
                // zeros again by trimming trailing zero bytes.
                byte[] inBuf = new byte[szIn * blocks];
                byte[] outBuf = new byte[szOut * blocks];

                Array.Clear( inBuf, 0, inBuf.Length );
                Array.Clear( outBuf, 0, outBuf.Length );
                Array.Copy( input, 0, inBuf, 0, input.Length );

                for ( int i = 0; i < blocks; i++ )
                {
                    byte[] outTmp = cipher.ProcessBlock( inBuf, i * szIn, szIn );
                    Array.Copy( outTmp, 0, outBuf, i * szOut, szOut );
                }

                outdata = outBuf;
            }
            catch ( Exception ex )
            {
                outdata = null;
                MetaLogging.Instance().LogError( m_sid, "Exception in RsaKey.Encrypt: ", ex );
            }

            return outdata;
        }

        public byte[] Decrypt( string data )
        {
            byte[] input = Base64.Base64.Decode( data );
            return Decrypt( input );
        }

        /// <summary>
        /// Reverses Encrypt. For a 2048-bit key it reads 256-byte blocks and writes 255-byte ones,
        /// so the 512 bytes from the Encrypt example give 510 bytes before trimming. Errors are
        /// logged and give null.
        /// </summary>
        public byte[] Decrypt( byte[] input )
        {
            byte[] outdata = null;

            try
            {
                IAsymmetricBlockCipher cipher = new RsaEngine();
                cipher.Init( false, PrivateKey );

                int szIn = cipher.GetInputBlockSize();
                int szOut = cipher.GetOutputBlockSize();
                int blocks = input.Length / szIn;
                if ( input.Length % szIn > 0 )
                {
                    blocks++;
                }

                byte[] inBuf = new byte[szIn * blocks];
                byte[] outBuf = new byte[szOut * blocks];

                Array.Clear( inBuf, 0, inBuf.Length );
                Array.Clear( outBuf, 0, outBuf.Length );
                Array.Copy( input, 0, inBuf, 0, input.Length );

                for ( int i = 0; i < blocks; i++ )
                {
                    byte[] outTmp = cipher.ProcessBlock( inBuf, i * szIn, szIn );
                    // a block that starts with zero bytes comes back without them
                    Array.Copy( outTmp, 0, outBuf, i * szOut + szOut - outTmp.Length, outTmp.Length );
                }

                // Trailing zero bytes are dropped from the end of the whole buffer: in the
                // example, 300 data bytes plus 210 fill zeros trim back to 300. Zero bytes that
                // really ended the plaintext are removed as well, and an all-zero buffer yields an
                // empty array.
                int endIndx = outBuf.Length;

                // need to trim the trailing chars to make this work
                for ( int i = outBuf.Length - 1; i >= 0; i-- )
                {
                    if ( outBuf[i] != 0 ){
                        break;
                    }

                    endIndx -= 1;
                }

                outdata = new byte[endIndx];
                
                Array.Copy( outBuf, 0, outdata, 0, endIndx );
            }
            catch ( Exception ex )
            {
                outdata = null;
                MetaLogging.Instance().LogError( m_sid, "Exception in RsaKey.Decrypt", ex );
            }

            return outdata;
        }

        /// <summary>
        /// Writes only the modulus and public exponent as a DER PKCS#1 RSAPublicKey, the layout
        /// ImportPublicKey(byte[]) parses; without a public key it logs and returns null.
        /// </summary>
        public byte[] ExportPublicKey()
        {
            byte[] returnValue = null;

            try
            {
                RsaPublicKeyStructure keyStruct = new RsaPublicKeyStructure( this.PublicKey.Modulus, this.PublicKey.Exponent );
                returnValue = keyStruct.ToAsn1Object().GetDerEncoded();
            }
            catch ( Exception ex )
            {
                MetaLogging.Instance().LogError( m_sid, "Exception in RsaKey.ExportPublicKey: ", ex );
                returnValue = null;
            }

            return returnValue;
        }

        /// <summary>
        /// Writes all eight CRT values as a DER PKCS#1 RSAPrivateKey, which
        /// ImportPrivateKey(byte[]) reads back; without a private key it returns null after
        /// logging.
        /// </summary>
        public byte[] ExportPrivateKey() {
            byte[] returnValue = null;

            try
            {
                RsaPrivateKeyStructure keyStruct = null;
                keyStruct = new RsaPrivateKeyStructure( this.PrivateKey.Modulus, this.PrivateKey.PublicExponent, this.PrivateKey.Exponent, this.PrivateKey.P, this.PrivateKey.Q, this.PrivateKey.DP, this.PrivateKey.DQ, this.PrivateKey.QInv );
                returnValue = keyStruct.ToAsn1Object().GetDerEncoded();
            }
            catch ( Exception ex )
            {
                MetaLogging.Instance().LogError( m_sid, "Exception in RsaKey.ExportPublicKey: ", ex );
                returnValue = null;
            }

            return returnValue;
        }

        public bool ImportPublicKey( string data )
        {
            // Decodes with the project's Base64 helper rather than Convert before parsing.
            return ImportPublicKey( Base64.Base64.Decode( data ) );
        }

        /// <summary>
        /// Accepts only the bare two-integer PKCS#1 form; a SubjectPublicKeyInfo needs
        /// B64_ImportPublicKey. PublicKey is assigned only after parsing succeeds, so on failure
        /// the previous key is kept and false is returned.
        /// </summary>
        public bool ImportPublicKey( byte [] data )
        {
            if ( data == null )
            {
                MetaLogging.Instance().LogError( m_sid, "RsaKey::ImportPublicKey", "input data is null" );
                return false;
            }

            try
            {
                Asn1Sequence seq = (Asn1Sequence) Asn1Object.FromByteArray( data );
                RsaPublicKeyStructure publicKeyBits = RsaPublicKeyStructure.GetInstance( seq );
                PublicKey = new RsaKeyParameters( false, publicKeyBits.Modulus, publicKeyBits.PublicExponent );
            }
            catch ( Exception ex )
            {
                MetaLogging.Instance().LogError( m_sid, "RsaKey::ImportPublicKey", "Exception", ex );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Any exception, including one from malformed Base64, is logged and turns into false.
        /// </summary>
        public bool ImportPrivateKey( string data )
        {
            try
            {
                byte[] key = Convert.FromBase64String( data );
                return ImportPrivateKey( key );
            }
            catch ( Exception ex )
            {
                MetaLogging.Instance().LogError( m_sid, "Exception in RsaKey.ImportPrivateKey", ex );
            }

            return false;
        }

        /// <summary>
        /// Parses in three guarded stages (DER read, PKCS#1 structure, CRT parameter object) so the
        /// log shows which stage failed. Each failure returns false and leaves the previous private
        /// key in place, and null input gives false without a log entry.
        /// </summary>
        public bool ImportPrivateKey( byte [] data )
        {
            if ( data == null )
            {
                return false;
            }

            // 48 is 0x30, the DER tag of a SEQUENCE, so input that does not start with one is
            // rejected before parsing.
            if ( 48 != data[0] )
            {
                LogErrorB64( data, "RsaKey.ImportPrivateKey, no sequence" );
                return false;                
            }


            Asn1Sequence seq = null;
            try
            {
                using ( MemoryStream ms = new MemoryStream( data, false ) )
                {
                    // Passing data.Length as the stream limit makes any encoded length beyond the
                    // buffer fail as a parse error.
                    using ( Asn1InputStream asn1Input = new Asn1InputStream( ms, data.Length ) )
                    {
                        Asn1Object asn1Object = asn1Input.ReadObject();
                        seq = Asn1Sequence.GetInstance( asn1Object );
                    }
                }                
            }
            catch ( Exception ex )
            {
                LogErrorB64( data, "Exception in RsaKey.ImportPrivateKey (Asn1Sequence.FromByteArray)" );
                MetaLogging.Instance().LogError( m_sid, "Exception in RsaKey.ImportPrivateKey (Asn1Sequence.FromByteArray): 1:" + data[0].ToString() + " 2:" + data[1].ToString(),  ex );
                return false;
            }

            RsaPrivateKeyStructure keyStruct = null;            
            try
            {
                keyStruct = RsaPrivateKeyStructure.GetInstance( seq );
            }
            catch ( Exception ex )
            {
                MetaLogging.Instance().LogError( m_sid, "Exception in RsaKey.ImportPrivateKey(RsaPrivateKeyStructure): ", ex );
                return false;
            }

            try
            {
                PrivateKey = new RsaPrivateCrtKeyParameters( keyStruct.Modulus, keyStruct.PublicExponent, keyStruct.PrivateExponent, keyStruct.Prime1, keyStruct.Prime2, keyStruct.Exponent1, keyStruct.Exponent2, keyStruct.Coefficient );
            }
            catch ( Exception ex )
            {
                MetaLogging.Instance().LogError( m_sid, "Exception in RsaKey.ImportPrivateKey(RsaPrivateCrtKeyParameters): ", ex );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Logs the message with the data length, or "data EMPTY" for a zero-length array; the key
        /// bytes themselves are not written. The catch turns a null array into a fixed fallback
        /// message.
        /// </summary>
        private void LogErrorB64( byte [] data, string msg )
        {
            try
            {
                if ( data.Length == 0 )
                {
                    MetaLogging.Instance().LogError( m_sid, msg + ": data EMPTY" );
                }
                else
                {
                    MetaLogging.Instance().LogError( m_sid, msg + ": data length : " + data.Length.ToString() );
                }
            }
            catch ( Exception )
            {
                MetaLogging.Instance().LogError( m_sid, msg + ": <Exception B64 encoding data bytes>" );
            }
        }

        /// <summary>
        /// Builds a key from stored PKCS#1 private and public DER blobs. Arrays that are null or at
        /// most one byte long are refused before parsing, and if either import fails the new object
        /// is discarded, so a caller receives both halves or null.
        /// </summary>
        public static RsaKey CreateFromDatabaseRecord( string sid, byte [] privKeyData, byte [] pubEncKeyData )
        {
            if ( privKeyData == null || privKeyData.Length <= 1 )
            {
                MetaLogging.Instance().LogError( sid, "CreateFromDatabaseRecord", "Error decrypting rsa key" );
                return null;
            }

            if ( pubEncKeyData == null || pubEncKeyData.Length <= 1 )
            {
                MetaLogging.Instance().LogError( sid, "CreateFromDatabaseRecord", "base64 decode of PubEncKey is null" );
                return null;
            }

            RsaKey rsakeyData = new RsaKey( sid );

            if ( !rsakeyData.ImportPrivateKey( privKeyData ) )
            {
                MetaLogging.Instance().LogError( sid, "CreateFromDatabaseRecord", "Error Importing PrivateEncKey" );
                return null;
            }

            if ( !rsakeyData.ImportPublicKey( pubEncKeyData ) )
            {
                MetaLogging.Instance().LogError( sid, "CreateFromDatabaseRecord", "Error Loading PublicEncKey" );
                return null;
            }

            return rsakeyData;
        }

        /// <summary>
        /// Convert.FromBase64String runs outside any try here, so malformed text throws to the
        /// caller instead of returning false.
        /// </summary>
        public bool B64_ImportPublicKey( string data )
        {
            if ( data == null )
            {
                MetaLogging.Instance().LogError( "ImportPublicKey data is null string" );
                return false;
            }

            return B64_ImportPublicKey( Convert.FromBase64String( data ) );
        }

        /// <summary>
        /// Accepts SubjectPublicKeyInfo, whose first element is the AlgorithmIdentifier sequence,
        /// and bare PKCS#1, whose first element is the modulus integer. Both are two-element
        /// sequences, so seq[0] tells them apart, and RsaKeyV2.ExportPublicKey output loads here.
        /// Other element counts return false without logging.
        /// </summary>
        public bool B64_ImportPublicKey( byte[] data )
        {
            if ( data == null )
            {
                MetaLogging.Instance().LogError( "ImportPublicKey data is null (byte)" );
                return false;
            }

            try
            {
                Asn1Sequence seq = (Asn1Sequence) Asn1Object.FromByteArray( data);

                if ( seq.Count != 2 ){
                    return false;
                }

                // SubjectPublicKeyInfo wraps the RSA public key
                if ( seq[0] is Asn1Sequence ) 
                { 
                    SubjectPublicKeyInfo info = SubjectPublicKeyInfo.GetInstance( seq );
                    seq = (Asn1Sequence)info.ParsePublicKey();
                }

                RsaPublicKeyStructure publicKeyBits = RsaPublicKeyStructure.GetInstance( seq );
                PublicKey = new RsaKeyParameters( false, publicKeyBits.Modulus, publicKeyBits.PublicExponent );
            }
            catch ( Exception ex )
            {
                MetaLogging.Instance().LogError( "Exception in RsaKey.ImportPublicKey: ", ex);
                MetaLogging.Instance().LogDebug( "keydata = " + Convert.ToBase64String( data ) );
                return false;
            }

            return true;
        }


    } // class RsaKey



    /// <summary>
    /// Keeps one .NET RSA object holding both halves. Clear, GenNewRsaKey and the import methods
    /// replace or overwrite it, and Dispose releases it.
    /// </summary>
    public sealed class RsaKeyV2 : IDisposable
    {
        private readonly string m_sid;
        /// <summary>
        /// Created with the instance, so a key exists before GenNewRsaKey is called; the runtime
        /// generates it on first use at its default size.
        /// </summary>
        private System.Security.Cryptography.RSA m_rsa = System.Security.Cryptography.RSA.Create();

        public RsaKeyV2( string sid )
        {
            m_sid = sid;
        }

        public void Dispose()
        {
            m_rsa.Dispose();
        }

        public void Clear()
        {
            m_rsa.Dispose();
            m_rsa = System.Security.Cryptography.RSA.Create();
        }

        /// <summary>
        /// Disposes the old object and sets KeySize on a new one, and the runtime generates the key
        /// on first use. A size the provider does not allow throws at the assignment, which the
        /// catch turns into false.
        /// </summary>
        public bool GenNewRsaKey( int keybits = 2048 )
        {
            try
            {
                m_rsa.Dispose();
                m_rsa = System.Security.Cryptography.RSA.Create();
                m_rsa.KeySize = keybits;
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Encrypt / Decrypt

        public byte[] Encrypt( string data )
        {
            return Encrypt( Encoding.UTF8.GetBytes( data ) );
        }

        /// <summary>
        /// OAEP with SHA-256 encrypts a single block only: a 2048-bit key takes at most 256 − 2·32
        /// − 2 = 190 bytes. Longer input or any other error returns null.
        /// </summary>
        public byte[] Encrypt( byte[] data )
        {
            try
            {
                return m_rsa.Encrypt( data, System.Security.Cryptography.RSAEncryptionPadding.OaepSHA256 );
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reverses Encrypt for one OAEP block; a wrong key, corrupt data or a public-only object
        /// returns null.
        /// </summary>
        public byte[] Decrypt( byte[] data )
        {
            try
            {
                return m_rsa.Decrypt( data, System.Security.Cryptography.RSAEncryptionPadding.OaepSHA256 );
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Malformed Base64 throws from here, since the conversion sits outside Decrypt's try.
        /// </summary>
        public byte[] Decrypt( string base64 )
        {
            return Decrypt( Convert.FromBase64String( base64 ) );
        }

        // PKCS#10 Certificate Request
        public string GetPkcs10( string cn )
        {
            // cn is spliced into the distinguished-name string, so commas or equals signs in it
            // are parsed as DN syntax. Unlike RsaKey.GetPkcs10, this signs with SHA-256 and PKCS#1
            // v1.5 padding, and any failure returns null.
            try
            {
                var req = new System.Security.Cryptography.X509Certificates.CertificateRequest(
                    "CN=" + cn + ", C=AT",
                    m_rsa,
                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.RSASignaturePadding.Pkcs1 );
                return Convert.ToBase64String( req.CreateSigningRequest() );
            }
            catch
            {
                return null;
            }
        }

        // Public Key (SubjectPublicKeyInfo)

        public byte[] ExportPublicKey()
        {
            // Returns DER SubjectPublicKeyInfo, which RsaKey.B64_ImportPublicKey accepts but
            // RsaKey.ImportPublicKey does not.
            return m_rsa.ExportSubjectPublicKeyInfo();
        }

        public string ExportPublicKeyBase64()
        {
            return Convert.ToBase64String( ExportPublicKey() );
        }

        /// <summary>Export public key as PEM.</summary>
        public string ExportPublicKeyPem()
        {
            return PemEncode( "PUBLIC KEY", ExportPublicKey() );
        }

        public bool ImportPublicKey( byte[] data )
        {
            try
            {
                // Replaces the whole key with a public-only one, so afterwards Decrypt returns
                // null and ExportPrivateKey throws until a private key is imported.
                m_rsa.ImportSubjectPublicKeyInfo( data, out _ );
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ImportPublicKeyBase64( string base64 )
        {
            return ImportPublicKey( Convert.FromBase64String( base64 ) );
        }

        // Private Key (PKCS#8)

        public byte[] ExportPrivateKey()
        {
            // PKCS#8 wraps the key with an algorithm identifier, so this output is not the PKCS#1
            // form RsaKey.ImportPrivateKey expects; exceptions are not caught here.
            return m_rsa.ExportPkcs8PrivateKey();
        }

        public string ExportPrivateKeyBase64()
        {
            return Convert.ToBase64String( ExportPrivateKey() );
        }

        /// <summary>Export private key as PEM.</summary>
        public string ExportPrivateKeyPem()
        {
            return PemEncode( "PRIVATE KEY", ExportPrivateKey() );
        }

        public bool ImportPrivateKey( byte[] data )
        {
            try
            {
                // A PKCS#8 private key also carries the public values, so this restores both
                // halves.
                m_rsa.ImportPkcs8PrivateKey( data, out _ );
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ImportPrivateKeyBase64( string base64 )
        {
            return ImportPrivateKey( Convert.FromBase64String( base64 ) );
        }

        /// <summary>
        /// Wraps the Base64 text in BEGIN/END lines with body lines of 64 characters: a 294-byte
        /// input gives 392 characters, written as six full lines and one of 8.
        /// </summary>
        private static string PemEncode( string type, byte[] data )
        {
            string b64 = Convert.ToBase64String( data );
            var sb = new StringBuilder();
            sb.AppendLine( "-----BEGIN " + type + "-----" );
            for ( int i = 0; i < b64.Length; i += 64 )
                sb.AppendLine( b64.Substring( i, System.Math.Min( 64, b64.Length - i ) ) );
            sb.AppendLine( "-----END " + type + "-----" );
            return sb.ToString();
        }
    }
}
