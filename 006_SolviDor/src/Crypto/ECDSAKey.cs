/*
 * Holds one P-256 (prime256v1) ECDSA key pair, created by Generate or loaded from PEM by
 * ImportPrivateKey. The pair is used to export PEM, build a base64 PKCS#10 request and produce raw
 * signatures. The key pair must be set first; until then GeneratePkcs10 and SignData dereference
 * null, land in their catch and return null. Failures are logged under the sid given to the
 * constructor and reported as false or null instead of being thrown.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.EC;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.OpenSsl;

using SolviDor.Logging;

namespace SolviDor.Crypto
{
	public sealed class ECDSAKey
	{
		public ECDSAKey(string sid)
		{
			this.sid = sid;
			m_keypair = null;
		}

		public bool Generate()
		{
			// Create a new ECDSA key pair using BouncyCastle
			try
			{
				// The curve and its domain parameters come from BouncyCastle's named-curve table;
				// a successful call replaces any key pair held before.
				X9ECParameters ecp = CustomNamedCurves.GetByOid(X9ObjectIdentifiers.Prime256v1);
				ECDomainParameters ecParameters = new ECDomainParameters(ecp.Curve, ecp.G, ecp.N, ecp.H, ecp.GetSeed());
				SecureRandom secureRandom = new SecureRandom();
				ECKeyGenerationParameters keyGenParams = new ECKeyGenerationParameters(ecParameters, secureRandom);
				ECKeyPairGenerator keyPairGenerator = new ECKeyPairGenerator("ECDSA");
				keyPairGenerator.Init(keyGenParams);
				m_keypair = keyPairGenerator.GenerateKeyPair();
			}
			catch (Exception e)
			{
				MetaLogging.Instance().LogError(sid, "ECDSAKey.Generate", "exception generate ECDSA key", e);
				return false;
			}

			return true;
		}

		public string ExportPrivateKey()
		{
			try
			{
				using (var writer = new StringWriter())
				{
					var pemWriter = new PemWriter(writer);
					// Writing the key pair emits its private key in PEM form, which is the text
					// ImportPrivateKey expects.
					pemWriter.WriteObject(m_keypair);
					pemWriter.Writer.Flush();
					string privateKeyPem = writer.ToString();

					return privateKeyPem;
				}
			}
			catch (Exception e)
			{
				MetaLogging.Instance().LogError(sid, "ECDSAKey.ExportPrivateKey", "exception export private ECDSA key", e);
				return null;
			}
		}

		public bool ImportPrivateKey(string data)
		{
			// The old pair is cleared first, so a failed import leaves the object without a key.
			// PEM that reads as anything other than a key pair makes the cast throw and returns
			// false.
			m_keypair = null;
			try
			{
				using (var reader = new StringReader(data))
				{
					var pemReader = new PemReader(reader);
					m_keypair = (AsymmetricCipherKeyPair)pemReader.ReadObject();
				}
			}
			catch (Exception e)
			{
				MetaLogging.Instance().LogError(sid, "ECDSAKey.ImportPrivateKey", "exception import private ECDSA key", e);
				return false;
			}

			return (null != m_keypair);
		}

		public string  GeneratePkcs10(string country, string commonname)
		{
			string sRet = null;
			try
			{
				ECPublicKeyParameters publicKeyParams = (ECPublicKeyParameters)m_keypair.Public;
				// Builds the 65-byte uncompressed point 0x04 || X || Y by hand. X goes in bytes 1
				// to 32 and Y in bytes 33 to 64, each right-aligned so that a shorter coordinate
				// is padded with leading zeros.
				byte[] publicKeyBytes = new byte[65];
				publicKeyBytes[0] = 0x04;
				var rLength = publicKeyParams.Q.XCoord.GetEncoded();
				var sLength = publicKeyParams.Q.YCoord.GetEncoded();
				// so ra leur longueur est le plus souvent de 33, mais des fois plus cela marche pas
				// de ce fait on utilise une taille maximale sur 32

				int xL = Math.Min(32, rLength.Length);
				Array.Copy(rLength, 0, publicKeyBytes, 33 - xL, xL);

				int yL = Math.Min(32, sLength.Length);
				Array.Copy(sLength, 0, publicKeyBytes, 65 - yL, yL);

				// The OID is id-ecPublicKey and the parameters name prime256v1, so the raw point
				// is wrapped as a standard EC SubjectPublicKeyInfo before being turned back into a
				// key object for the request.
				var algId = new AlgorithmIdentifier(new DerObjectIdentifier("1.2.840.10045.2.1"), X9ObjectIdentifiers.Prime256v1);
				var subjectPublicKeyInfo = new SubjectPublicKeyInfo(algId, publicKeyBytes);

				// Create the ECPublicKeyParameter from the SubjectPublicKeyInfo
				var cipherPublic = PublicKeyFactory.CreateKey(subjectPublicKeyInfo);

				var attrs = new Dictionary<DerObjectIdentifier, string>()
				{
					{ X509Name.C, country },
					{ X509Name.CN, commonname }
				};

				// Convert the dictionary to X509Name and set it up
				var subject = new X509Name(attrs.Keys.ToList(), attrs);

				// Create PKCS#10 CSR
				Pkcs10CertificationRequest pkcs10 = new Pkcs10CertificationRequest("SHA256WITHECDSA", subject, cipherPublic, null, m_keypair.Private);

				// The DER request is encoded to base64 before verification, so a request whose
				// self-signature fails to verify is still returned; the failure is only logged.
				sRet = Convert.ToBase64String(pkcs10.GetEncoded());

				// Verify the PKCS#10 CSR
				if (!pkcs10.Verify())
				{
					MetaLogging.Instance().LogError(sid, "ECDSAKey.GeneratePkcs10", "GeneratePkcs10 pkcs#10 verify failed");
				}
			}
			catch (Exception e)
			{
				MetaLogging.Instance().LogError(sid, "ECDSAKey.GeneratePkcs10", "exception GeneratePkcs10 ECDSA key", e);

				return null;
			}
			return sRet;
		}

		public byte[] SignData(byte[] dataToBeSigned)
		{
			byte[] signature = null;
			try
			{
				// NONEwithECDSA signs the bytes exactly as given, without hashing, so any hashing
				// must already have been applied to the input.
				ISigner signer = SignerUtilities.GetSigner("NONEwithECDSA");
				signer.Init(true, m_keypair.Private);
				signer.BlockUpdate(dataToBeSigned, 0, dataToBeSigned.Length);
				signature = signer.GenerateSignature();
				MetaLogging.Instance().LogDevelop("signature (before)=" + Convert.ToBase64String(signature));

				// Create an Asn1InputStream from the signature byte array
				var asn1InputStream = new Asn1InputStream(signature);
				var sequence = asn1InputStream.ReadObject() as Asn1Sequence;

				// Turns the DER SEQUENCE { r, s } into a fixed 64-byte r || s. Each integer loses
				// the 0x00 sign byte that BigInteger can prepend and is right-aligned in its
				// 32-byte half; for example, a 31-byte r lands at offset 1.
				var r = (sequence[0] as DerInteger);
				var s = (sequence[1] as DerInteger);
				var rb = r.PositiveValue.ToByteArray();
				rb = RemoveLeadingZeros(rb);
				var sb = s.PositiveValue.ToByteArray();
				sb = RemoveLeadingZeros(sb);
				var data = new byte[64];
				Array.Copy(rb, 0, data, 32 - rb.Length, rb.Length);
				Array.Copy(sb, 0, data, 64 - sb.Length, sb.Length);
				signature = data;
				MetaLogging.Instance().LogDevelop(sid, "ECDSAKey.SignData", "signature (after)=" + Convert.ToBase64String(signature));
			}
			catch (Exception e)
			{
				signature = null;
				MetaLogging.Instance().LogError(sid, "ECDSAKey.SignData", "exception in ecdsa key sign", e);
			}

			return signature;
		}

		// Helper method to remove leading zeros from a byte array
		private static byte[] RemoveLeadingZeros(byte[] array)
		{
			int start = 0;
			while (array[start] == 0)
			{
				start++;
			}
			// If no leading zeros, return the original array
			if (start <= 0)
			{
				return array;
			}

			byte[] result = new byte[array.Length - start];
			Array.Copy(array, start, result, 0, result.Length);
			return result;
		}

		private AsymmetricCipherKeyPair m_keypair;

		private string sid;
	}
}
