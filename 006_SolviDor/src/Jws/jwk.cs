/*
 * Converts asymmetric keys between BouncyCastle key-parameter objects, certificates or PKCS#10
 * requests, and a flat JWK model that holds each key component as an encoded string, and reads and
 * writes that model as compact JSON. Reading runs FromJSON, then ParseRsa or ParseEcdsa, then
 * RemoveWhitespace; writing runs ToString through WriteObject, with ToObject as the Newtonsoft
 * equivalent. The From* factories encode BigIntegers and curve points with one Base64 mode, and
 * the Get*KeyParameters methods decode with that same mode to rebuild BouncyCastle keys.
 * JwsProtectedHeader separately parses and writes a JWS protected header, mapping "alg" through
 * AlgJwsHelper.map.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using SolviDor.Base64;
using SolviDor.Certificate;
using SolviDor.Logging;
using System.Text.Json;

namespace SolviDor.Jws {
    //  Jwk 
    /// <summary>
    /// class for JOSE key management
    /// </summary>
    public sealed class Jwk
    {
        /// <summary>
        /// Encoding mode used by the RSA factories; the EC methods and the Get* decoders name the
        /// same mode inline, so changing it here alone would make RSA strings unreadable by
        /// GetRsa*KeyParameters.
        /// </summary>
        private const Base64.Base64Type b64Type = Base64.Base64Type.jws_signature;
        /// <summary>
        /// Selects which group of component fields is meaningful; the constructor defaults it to
        /// RSA, not Unknown.
        /// </summary>
        public KeyType kty;
        public JwkUse use;
        public List<JwkKeyOps> key_ops;
        public string alg;
        public string kid;
        public string x5u;
        /// <summary>
        /// The RSA and EC groups share one object, and WriteObject emits every non-null member, so
        /// a Jwk carrying values in both groups serialises both sets of members.
        /// </summary>
        public string rsa_n;
        public string rsa_d;
        public string rsa_e;
        public string ec_crv;
        public string ec_x;
        public string ec_y;
        public string ec_d;

        /// <summary>
        /// Starts every optional member as null so that WriteObject and ToObject leave it out;
        /// key_ops starts as an empty list, which is likewise not written.
        /// </summary>
        public Jwk()
        {
            this.x5u = null;
            this.kid = null;
            this.alg = null;
            this.kty = KeyType.RSA;
            this.use = JwkUse.not_set;
            this.key_ops = new List<JwkKeyOps>();

            this.rsa_n = null;
            this.rsa_d = null;
            this.rsa_e = null;

            this.ec_crv = null;
            this.ec_x = null;
            this.ec_y = null;
        }

        /// <summary>
        /// Returns null when the root is not a JSON object or has no "kty". Returns a Jwk of kind
        /// Unknown when "kty" is neither "RSA" nor "EC", or when anything throws, for instance a
        /// non-string "kty" or "n" making GetString fail. Callers must therefore handle both null
        /// and Unknown.
        /// </summary>
        public static Jwk FromJSON(string jwk_string)
        {
            try
            {
                string cleaned = JsonHelper.CleanForJsonParser(jwk_string);

                byte[] tempbuffer = UTF8Encoding.UTF8.GetBytes(cleaned);
                Utf8JsonReader tempreader = new Utf8JsonReader(tempbuffer, JsonHelper.readerOptions);
                using JsonDocument doc = JsonDocument.ParseValue(ref tempreader);
                var root = doc.RootElement;

                // A top-level array or scalar is rejected here before any property lookup is
                // attempted.
                if (root.ValueKind != JsonValueKind.Object)
                    return null;

                string tempkty = "";
                if (root.TryGetProperty("kty", out var ktyProp))
                {
                    tempkty = ktyProp.GetString();
                }
                else
                {
                    return null;
                }

                if (tempkty == "RSA")
                {
                    return ParseRsa(root);
                }
                else if (tempkty == "EC")
                {
                    return ParseEcdsa(root);
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("FromJSON exception", ex);
            }
            // Reached both by an unrecognised "kty" such as "oct" and by any exception caught
            // above.
            return new Jwk { kty = KeyType.Unknown };
        }

        /// <summary>
        /// Members that are absent or JSON null become empty strings, not null. For example
        /// {"kty":"RSA","n":"ab c"} yields n "abc", e "" and d "", and WriteObject then writes "n"
        /// and an empty "e" but omits "d", which is checked with IsNullOrEmpty.
        /// </summary>
        private static Jwk ParseRsa(JsonElement root)
        {
            string n = "";
            string d = "";
            string e = "";

            if (root.TryGetProperty("n", out var nProp))
            {
                n = nProp.GetString();
                n = RemoveWhitespace(n);
            }

            if (root.TryGetProperty("d", out var dProp))
            {
                d = dProp.GetString();
                d = RemoveWhitespace(d);
            }

            if (root.TryGetProperty("e", out var eProp))
            {
                e = eProp.GetString();
                e = RemoveWhitespace(e);
            }

            return new Jwk { kty = KeyType.RSA, rsa_e = e, rsa_d = d, rsa_n = n };
        }

        private static Jwk ParseEcdsa(JsonElement root)
        {
            string crv = "";
            string x = "";
            string y = "";
            string d = "";

            if (root.TryGetProperty("crv", out var crvProp))
            {
                crv = crvProp.GetString();
                crv = RemoveWhitespace(crv);
            }

            if (root.TryGetProperty("x", out var xProp))
            {
                x = xProp.GetString();
                x = RemoveWhitespace(x);
            }

            if (root.TryGetProperty("y", out var yProp))
            {
                y = yProp.GetString();
                y = RemoveWhitespace(y);
            }

            if (root.TryGetProperty("d", out var dProp))
            {
                d = dProp.GetString();
                d = RemoveWhitespace(d);
            }

            return new Jwk { kty = KeyType.ECDSA, ec_crv = crv, ec_x = x, ec_y = y, ec_d = d };
        }

        /// <summary>
        /// Maps both null and "" to "", so members that are present but null end up
        /// indistinguishable from absent ones. Any whitespace, including line breaks inside a
        /// wrapped value, is removed.
        /// </summary>
        private static string RemoveWhitespace(string input)
        {
            if (string.IsNullOrEmpty(input))
                return "";

            return new string(input.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// Same mapping as the string overload, except that a missing "kty" yields a Jwk of kind
        /// Unknown rather than null, and a present but null member makes ToCharArray throw, which
        /// the catch then turns into Unknown.
        /// </summary>
        [Obsolete("use FromJson(string) instead")]
        public static Jwk FromJSON(JObject jobj)
        {
            KeyType kty = KeyType.Unknown;
            try
            {
                string tempkty = jobj.Value<string>("kty");
                if (tempkty == "RSA")
                {
                    kty = KeyType.RSA;
                    string n = "";
                    if (jobj["n"] != null)
                    {
                        n = jobj.Value<string>("n");
                        n = new string(n.ToCharArray().Where(c => !char.IsWhiteSpace(c)).ToArray());
                    }

                    string d = "";
                    if (jobj["d"] != null)
                    {
                        d = jobj.Value<string>("d");
                        d = new string(d.ToString().Where(c => !char.IsWhiteSpace(c)).ToArray());
                    }

                    string e = "";
                    if (jobj["e"] != null)
                    {
                        e = jobj.Value<string>("e");
                        e = new string(e.ToString().Where(c => !char.IsWhiteSpace(c)).ToArray());
                    }

                    return new Jwk { kty = kty, rsa_e = e, rsa_d = d, rsa_n = n };
                }
                else if (tempkty == "EC")
                {
                    kty = KeyType.ECDSA;
                    string crv = "";
                    if (jobj["crv"] != null)
                    {
                        crv = jobj.Value<string>("crv");
                        crv = new string(crv.ToCharArray().Where(c => !char.IsWhiteSpace(c)).ToArray());
                    }

                    string x = "";
                    if (jobj["x"] != null)
                    {
                        x = jobj.Value<string>("x");
                        x = new string(x.ToCharArray().Where(c => !char.IsWhiteSpace(c)).ToArray());
                    }

                    string y = "";
                    if (jobj["y"] != null)
                    {
                        y = jobj.Value<string>("y");
                        y = new string(y.ToCharArray().Where(c => !char.IsWhiteSpace(c)).ToArray());
                    }

                    string d = "";
                    if (jobj["d"] != null)
                    {
                        d = jobj.Value<string>("d");
                        d = new string(d.ToCharArray().Where(c => !char.IsWhiteSpace(c)).ToArray());
                    }

                    return new Jwk { kty = kty, ec_crv = crv, ec_x = x, ec_y = y, ec_d = d };
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("FromJSON exception", ex);
            }
            // Covers unrecognised "kty" values, a missing "kty" and exceptions alike.
            return new Jwk { kty = KeyType.Unknown };
        }

        /// <summary>
        /// The writer is disposed, and therefore flushed, when its block ends and before the stream
        /// is read; reading the stream inside that block could return incomplete output.
        /// </summary>
        public override string ToString() // for serializing not for legacy
        {
              using var stream = new MemoryStream();
              using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
              {
                  WriteObject(writer);
                  writer.Flush();
              }

              var jsonText = UTF8Encoding.UTF8.GetString(stream.ToArray());
              return jsonText;
        }

        /// <summary>
        /// Member order is fixed: kty, use, key_ops, alg, kid, x5u, then the RSA members and then
        /// the EC members. "kty" is always written, while the private "d" values are left out when
        /// empty, unlike the other members, which are written whenever they are non-null.
        /// </summary>
        public void WriteObject(Utf8JsonWriter writer)  // for serilizing not for legacy
        {
            writer.WriteStartObject();

            writer.WriteString("kty", KeyTypeHelper.map[kty]);
            // JwkUseHelper.map sends not_set to null, so without this check the output would
            // contain "use": null.
            if (use != JwkUse.not_set)
                writer.WriteString("use", JwkUseHelper.map[use]);

            if (key_ops != null && key_ops.Count > 0)
            {
                writer.WritePropertyName("key_ops");
                writer.WriteStartArray();
                foreach (var op in key_ops)
                {
                    writer.WriteStringValue(JwkKeyOpsHelper.map[op]);
                }
                writer.WriteEndArray();
            }

            if (alg != null)
                writer.WriteString("alg", alg);
            if (kid != null)
                writer.WriteString("kid", kid);
            if (x5u != null)
                writer.WriteString("x5u", x5u);
            if (rsa_n != null)
                writer.WriteString("n", rsa_n);
            // Empty private exponents, as set by ToPublicKey and the public-key factories, are
            // omitted; this keeps public keys free of a "d" member.
            if (!string.IsNullOrEmpty(rsa_d))
                writer.WriteString("d", rsa_d);
            if (rsa_e != null)
                writer.WriteString("e", rsa_e);
            if (ec_crv != null)
                writer.WriteString("crv", ec_crv);
            if (ec_x != null)
                writer.WriteString("x", ec_x);
            if (ec_y != null)
                writer.WriteString("y", ec_y);
            // If both rsa_d and ec_d are non-empty, two "d" members are written into one object.
            if (!string.IsNullOrEmpty(ec_d))
                writer.WriteString("d", ec_d);

            writer.WriteEndObject();
        }

        /// LEGACY
        [Obsolete("use WriteObject instead")]
        public JObject ToObject() 
        {
            // Builds the same members as WriteObject, in a Newtonsoft JObject.
            JObject jobj = new JObject();
            jobj["kty"] = KeyTypeHelper.map[kty];
            
            if (use != JwkUse.not_set)
                jobj["use"] = JwkUseHelper.map[use];
            
            if (key_ops != null && key_ops.Count > 0)
            {
                JArray jarr = new JArray();
                foreach (var op in key_ops)
                {
                    jarr.Add(JwkKeyOpsHelper.map[op]);
                }
                jobj["key_ops"] = jarr;
            }

            if (alg != null) jobj["alg"] = alg;
            if (kid != null) jobj["kid"] = kid;
            if (x5u != null) jobj["x5u"] = x5u;
            if (rsa_n != null) jobj["n"] = rsa_n;
            if (!string.IsNullOrEmpty(rsa_d)) jobj["d"] = rsa_d;
            if (rsa_e != null) jobj["e"] = rsa_e;
            if (ec_crv != null) jobj["crv"] = ec_crv;
            if (ec_x != null) jobj["x"] = ec_x;
            if (ec_y != null) jobj["y"] = ec_y;
            // Assigning through the JObject indexer replaces an existing key, so when both rsa_d
            // and ec_d are set only ec_d survives, whereas WriteObject writes both.
            if (!string.IsNullOrEmpty(ec_d)) jobj["d"] = ec_d;
            return jobj;
        }


        //
        //  RSA
        //

        public static Jwk FromRsaKeyParameters(RsaKeyParameters kp)
        {
            string Modulus;
            string PrivateExponent;
            string PublicExponent;

            // An RsaKeyParameters carries a single exponent, so a private key fills only "d" and
            // leaves "e" empty, while a public key fills only "e". ToByteArrayUnsigned drops the
            // sign byte: a 2048-bit modulus with its top bit set encodes as 256 bytes, not 257.
            if (kp.IsPrivate)
            {
                Modulus = Base64.Base64.Encode(kp.Modulus.ToByteArrayUnsigned(), b64Type);
                PrivateExponent = Base64.Base64.Encode(kp.Exponent.ToByteArrayUnsigned(), b64Type);
                PublicExponent = "";
            }
            else
            {
                Modulus = Base64.Base64.Encode(kp.Modulus.ToByteArrayUnsigned(), b64Type);
                PrivateExponent = "";
                PublicExponent = Base64.Base64.Encode(kp.Exponent.ToByteArrayUnsigned(), b64Type);
            }

            return new Jwk { kty = KeyType.RSA, rsa_n = Modulus, rsa_d = PrivateExponent, rsa_e = PublicExponent };
        }

        /// <summary>
        /// Each argument is sorted by its own IsPrivate flag, not by its position, so the two can
        /// be passed in either order. The modulus of the second argument always overwrites the
        /// first. Passing two public keys leaves "d" empty and takes "e" from pubKey.
        /// </summary>
        public static Jwk FromRsaKeyParameters(RsaKeyParameters privKey, RsaKeyParameters pubKey)
        {
            string Modulus = "";
            string PrivateExponent = "";
            string PublicExponent = "";

            if (privKey.IsPrivate)
            {
                Modulus = Base64.Base64.Encode(privKey.Modulus.ToByteArrayUnsigned(), b64Type);
                PrivateExponent = Base64.Base64.Encode(privKey.Exponent.ToByteArrayUnsigned(), b64Type);
            }
            else
            {
                Modulus = Base64.Base64.Encode(privKey.Modulus.ToByteArrayUnsigned(), b64Type);
                PublicExponent = Base64.Base64.Encode(privKey.Exponent.ToByteArrayUnsigned(), b64Type);
            }

            // The second argument is processed last and wins for any component that both arguments
            // supply.
            if (pubKey.IsPrivate)
            {
                Modulus = Base64.Base64.Encode(pubKey.Modulus.ToByteArrayUnsigned(), b64Type);
                PrivateExponent = Base64.Base64.Encode(pubKey.Exponent.ToByteArrayUnsigned(), b64Type);
            }
            else
            {
                Modulus = Base64.Base64.Encode(pubKey.Modulus.ToByteArrayUnsigned(), b64Type);
                PublicExponent = Base64.Base64.Encode(pubKey.Exponent.ToByteArrayUnsigned(), b64Type); ;
            }
            return new Jwk { kty = KeyType.RSA, rsa_n = Modulus, rsa_d = PrivateExponent, rsa_e = PublicExponent };
        }

        //
        //  EC
        //

        public static Jwk FromCertificate(SolviDorCertificate acert)
        {
            // A null certificate gives an Unknown Jwk instead of an exception.
            if (acert == null)
                return new Jwk { kty = KeyType.Unknown };

            return GetFromKeyParameters(acert.X509.GetPublicKey(), acert.X509.CertificateStructure.SubjectPublicKeyInfo, acert.GetKeyType());
        }

        public static Jwk FromPKCS10(SolviDorPkcs10 pkcs10)
        {
            if (pkcs10 == null)
                return new Jwk { kty = KeyType.Unknown };

            return GetFromKeyParameters(pkcs10.GetPublicKey(), pkcs10.GetSubjectPublicKeyInfo(), pkcs10.GetKeyType());
        }

        /// <summary>
        /// Only the public key is exported, so rsa_d is "" and ec_d stays null. Any null input, or
        /// a key type of Unknown, yields an Unknown Jwk.
        /// </summary>
        private static Jwk GetFromKeyParameters(AsymmetricKeyParameter pubkey, SubjectPublicKeyInfo spki, KeyType kty)
        {
            if (pubkey == null || spki == null || kty == KeyType.Unknown)
                return new Jwk { kty = KeyType.Unknown };

            if (kty == KeyType.ECDSA)
            {
                ECPublicKeyParameters pub = pubkey as ECPublicKeyParameters;
                // GetEncoded returns field-length big-endian bytes, so for P-256 each coordinate
                // is 32 bytes even when it has leading zeros.
                string ec_x = Base64.Base64.Encode(pub.Q.AffineXCoord.GetEncoded(), Base64.Base64Type.jws_signature);
                string ec_y = Base64.Base64.Encode(pub.Q.AffineYCoord.GetEncoded(), Base64.Base64Type.jws_signature);

                AlgorithmIdentifier algid = spki.Algorithm; // A.2.3.1
                // The curve is taken from the named-curve OID in the algorithm parameters.
                // NistNamedCurves.GetName returns a NIST name such as "P-256", or null for curves
                // outside that list, and ec_crv is then null and is not written.
                DerObjectIdentifier oid = algid.Parameters as DerObjectIdentifier;
                string ec_crv = NistNamedCurves.GetName(oid);

                return new Jwk { kty = kty, ec_crv = ec_crv, ec_x = ec_x, ec_y = ec_y };
            }
            else if (kty == KeyType.RSA)
            {
                RsaKeyParameters pub = pubkey as RsaKeyParameters;
                string rsa_n = Base64.Base64.Encode(pub.Modulus.ToByteArrayUnsigned(), Base64.Base64Type.jws_signature);
                string rsa_d = "";
                string rsa_e = Base64.Base64.Encode(pub.Exponent.ToByteArrayUnsigned(), Base64.Base64Type.jws_signature);

                return new Jwk { kty = kty, rsa_e = rsa_e, rsa_d = rsa_d, rsa_n = rsa_n };
            }
            return new Jwk { kty = KeyType.Unknown };
        }

        /// <summary>
        /// Reads the curve from the key's parameter-set OID, so the key must have been created with
        /// a named curve; otherwise use the overload that takes the curve name.
        /// </summary>
        public static Jwk FromEcPublicKey(ECPublicKeyParameters pub)
        {
            string ec_crv = NistNamedCurves.GetName(pub.PublicKeyParamSet);
            return FromEcPublicKey(pub, ec_crv);
        }

        /// <summary>
        /// ec_curve is stored verbatim. GetECPublicKeyParameters later looks it up with
        /// NistNamedCurves.GetByName, so it has to be a NIST name for a round trip to work.
        /// </summary>
        public static Jwk FromEcPublicKey(ECPublicKeyParameters pub, string ec_curve)
        {
            string ec_x = Base64.Base64.Encode(pub.Q.AffineXCoord.GetEncoded(), Base64.Base64Type.jws_signature);
            string ec_y = Base64.Base64.Encode(pub.Q.AffineYCoord.GetEncoded(), Base64.Base64Type.jws_signature);
            return new Jwk { kty = KeyType.ECDSA, ec_crv = ec_curve, ec_x = ec_x, ec_y = ec_y };
        }

        public static Jwk FromEcPrivateKey(ECPrivateKeyParameters priv)
        {
            return FromEcPrivateKey(priv, null);
        }

        /// <summary>
        /// Either argument may be null. With only priv, "x" and "y" stay null and are omitted on
        /// output, and with both null every component is null. When both keys have named curves,
        /// the private key's curve name replaces the public key's.
        /// </summary>
        public static Jwk FromEcPrivateKey(ECPrivateKeyParameters priv, ECPublicKeyParameters pub)
        {
            string ec_x = null;
            string ec_y = null;
            string ec_d = null;
            string ec_curve = null;

            if (pub != null)
            {
                ec_x = Base64.Base64.Encode(pub.Q.AffineXCoord.GetEncoded(), Base64.Base64Type.jws_signature);
                ec_y = Base64.Base64.Encode(pub.Q.AffineYCoord.GetEncoded(), Base64.Base64Type.jws_signature);
                if (pub.PublicKeyParamSet != null)
                    ec_curve = NistNamedCurves.GetName(pub.PublicKeyParamSet);
            }

            if (priv != null)
            {
                // Pads d to the byte length of the group order: P-256 has a 256-bit N, so
                // (256+7)/8 gives 32 bytes, and P-521 gives (521+7)/8 = 66 bytes, even when d has
                // leading zero bytes.
                ec_d = Base64.Base64.Encode(Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray((priv.Parameters.N.BitLength + 7) / 8, priv.D), Base64.Base64Type.jws_signature);
                if (priv.PublicKeyParamSet != null)
                    ec_curve = NistNamedCurves.GetName(priv.PublicKeyParamSet);
            }

            return new Jwk { kty = KeyType.ECDSA, ec_crv = ec_curve, ec_x = ec_x, ec_y = ec_y, ec_d = ec_d };
        }

        /// <summary>
        /// Order matters. Every RsaKeyParameters subclass, including CRT private keys, takes the
        /// first branch, and EC private keys are tested before public ones. An unmatched type, or a
        /// null key, returns null rather than an Unknown Jwk.
        /// </summary>
        public static Jwk FromAsymmetricKeyParameter(AsymmetricKeyParameter key)
        {
            if (key is RsaKeyParameters)
                return FromRsaKeyParameters(key as RsaKeyParameters);

            if (key is ECPrivateKeyParameters)
                return FromEcPrivateKey(key as ECPrivateKeyParameters);

            if (key is ECPublicKeyParameters)
                return FromEcPublicKey(key as ECPublicKeyParameters);

            // Reached only by an ECKeyParameters subclass other than the two above; at most one of
            // the two casts is non-null.
            if (key is ECKeyParameters)
                return FromEcPrivateKey(key as ECPrivateKeyParameters, key as ECPublicKeyParameters);

            return null;
        }

        // if EC private   when used JwsSigner ( EC needs private)
        public ECPrivateKeyParameters GetECPrivateKeyParameters()
        {
            // Requires ec_d and a NIST curve name in ec_crv. d is decoded as a positive big-endian
            // integer, and the domain is rebuilt from that curve's parameters.
            if (ec_d == null)
            {
                MetaLogging.Instance().LogError("GetECPublicKeyParameters, ec_d is null");
                return null;
            }

            X9ECParameters curve = NistNamedCurves.GetByName(ec_crv);
            BigInteger d = new BigInteger(1, Base64.Base64.Decode(ec_d, Base64.Base64Type.jws_signature));
            ECDomainParameters domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
            ECPrivateKeyParameters parameters = new ECPrivateKeyParameters(d, domain);
            return parameters;
        }

        public ECPublicKeyParameters GetECPublicKeyParameters()
        {
            if (ec_x == null)
            {
                MetaLogging.Instance().LogError("GetECPublicKeyParameters, ec_x is null");
                return null;
            }

            if (ec_y == null)
            {
               MetaLogging.Instance().LogError("GetECPublicKeyParameters, ec_y is null");
                return null;
            }

            X9ECParameters curve = NistNamedCurves.GetByName(ec_crv);
            BigInteger x = new BigInteger(1, Base64.Base64.Decode(ec_x, Base64.Base64Type.jws_signature));
            BigInteger y = new BigInteger(1, Base64.Base64.Decode(ec_y, Base64.Base64Type.jws_signature));
            ECDomainParameters domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
            // CreatePoint builds the point from the decoded affine coordinates on the curve named
            // in ec_crv.
            ECPublicKeyParameters parameters = new ECPublicKeyParameters(curve.Curve.CreatePoint(x, y), domain);
            return parameters;
        }

        // if private   when used JwsSigner ( needs private)
        public RsaKeyParameters GetRsaPublicKeyParameters()
        {
            // Decodes n and e as positive big-endian integers. A Jwk whose "e" is empty, as
            // produced from a private RsaKeyParameters, has no public exponent to decode here.
            BigInteger M = new BigInteger(1, Base64.Base64.Decode(rsa_n, Base64.Base64Type.jws_signature));
            BigInteger E = new BigInteger(1, Base64.Base64.Decode(rsa_e, Base64.Base64Type.jws_signature));
            RsaKeyParameters parameters = new RsaKeyParameters(false, M, E);
            return parameters;
        }

        public RsaKeyParameters GetRsaPrivateKeyParameters()
        {
            // Builds the plain modulus-and-exponent private form from n and d, with no CRT
            // components, which is the same form that FromRsaKeyParameters reads back.
            BigInteger M = new BigInteger(1, Base64.Base64.Decode(rsa_n, Base64.Base64Type.jws_signature));
            BigInteger E = new BigInteger(1, Base64.Base64.Decode(rsa_d, Base64.Base64Type.jws_signature));
            RsaKeyParameters parameters = new RsaKeyParameters(true, M, E);
            return parameters;
        }

        /// <summary>
        /// Copies only the public key components; use, key_ops, alg, kid and x5u are not carried
        /// over. rsa_d is set to "" so that writers omit it. Kinds other than RSA and ECDSA return
        /// null.
        /// </summary>
        public Jwk ToPublicKey()
        {
            if (kty == KeyType.RSA)
            {
                return new Jwk
                { kty = KeyType.RSA, rsa_n = this.rsa_n, rsa_d = "", rsa_e = this.rsa_e   };
            }
            else if (KeyType.ECDSA == kty)
            {
               return new Jwk
               { kty = KeyType.ECDSA, ec_crv = ec_crv, ec_x = ec_x, ec_y = ec_y  };
            }

            return null;
        }
    }


    public static class JwkUseHelper
    {
        /// <summary>
        /// The conversion is one way only: encryption, key_wrapping and key_agreement all map to
        /// "enc", and not_set maps to null, which WriteObject and ToObject skip.
        /// </summary>
        public static readonly Dictionary<JwkUse, string> map = new Dictionary<JwkUse, string>
        {
            { JwkUse.not_set, null },
            { JwkUse.signaure, "sig" },
            { JwkUse.encryption, "enc" },
            { JwkUse.key_wrapping , "enc"},
            { JwkUse.key_agreement , "enc"}
        };
    }

    //  JwsProtectedHeader 
    public sealed class JwsProtectedHeader
    {
        public const string CTY_SL2_COMMAND = "application/sl2.0;command";

        public AlgJws Alg { get; set; }
        public string Cty { get; set; }
        public List<string> X5c { get; set; }
        public string X5t_S256 { get; set; }
        public string Kid { get; set; }
        public JwsProtectedHeader()
        {
            Alg = AlgJws.unknown;
        }

        private static readonly JsonReaderOptions readerOptions = new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Skip, // lets you parse configs with comments
            AllowTrailingCommas = true                  // extra forgiving
        };

        /// <summary>
        /// Merges into the current instance rather than resetting it, so members absent from the
        /// input keep their earlier values. It returns false for a non-object root or any
        /// exception. In the exception case, members already read stay assigned.
        /// </summary>
        public bool Parse(string input)
        {
            try
            {
                string cleaned = JsonHelper.CleanForJsonParser(input);

                byte[] tempbuffer = UTF8Encoding.UTF8.GetBytes(cleaned);
                Utf8JsonReader tempreader = new Utf8JsonReader(tempbuffer, JsonHelper.readerOptions);

                using JsonDocument doc = JsonDocument.ParseValue(ref tempreader);
                var root = doc.RootElement;

                if (root.ValueKind != JsonValueKind.Object)
                    return false;

                if (root.TryGetProperty("alg", out var prop) )
                {
                    this.Alg = AlgToEnum(prop.GetString());
                }
                if (root.TryGetProperty("cty", out var ctyProp))
                {
                    this.Cty = ctyProp.GetString();
                }
                if (root.TryGetProperty("x5t#S256", out var x5tProp))
                {
                    this.X5t_S256 = x5tProp.GetString();
                }
                if (root.TryGetProperty("kid", out var kidProp))
                {
                    this.Kid = kidProp.GetString();
                }
                // "x5c" is read only when it is an array; any other kind leaves X5c unchanged.
                if (root.TryGetProperty("x5c", out var x5cProp) && x5cProp.ValueKind == JsonValueKind.Array)
                {
                    this.X5c = new List<string>();

                    foreach (var el in x5cProp.EnumerateArray())
                    {
                        // For a string element, JsonElement.ToString returns the unquoted value,
                        // while any other element kind yields its raw JSON text.
                        this.X5c.Add(el.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // The parser and the GetString calls throw on malformed JSON or on non-string
                // members; both cases land here.
                MetaLogging.Instance().LogError("FromJSON exception", ex);
                return false;
            }
            return true;
        }



        /// <summary>
        /// Returns null for a value missing from AlgJwsHelper.map, which makes ToString write
        /// "alg": null.
        /// </summary>
        public string AlgToString(AlgJws input)
        {
            if (AlgJwsHelper.map.ContainsKey(input))
                return AlgJwsHelper.map[input];
            return null;
        }

        
        /// <summary>
        /// Performs a linear search of the map with a case-sensitive comparison and returns the
        /// first matching key. Map entries with a null value never match a non-null input, and
        /// anything unmatched, as well as null input, yields unknown.
        /// </summary>
        public AlgJws AlgToEnum(string input)
        {
            if( input == null)
                return AlgJws.unknown;

            foreach(AlgJws alg in AlgJwsHelper.map.Keys)
            {
                if (string.Compare( AlgJwsHelper.map[alg], input) == 0 )
                    return alg;
            }
            return AlgJws.unknown;
        }

        public override string ToString()
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
            {
                writer.WriteStartObject();

                // "alg" is always written, even when Alg is unknown, while the optional members
                // below are left out when they are null or empty.
                writer.WriteString("alg", AlgToString(this.Alg));
                if (string.IsNullOrEmpty(this.Cty) == false)
                    writer.WriteString("cty", this.Cty);
                if (string.IsNullOrEmpty(this.X5t_S256) == false)
                    writer.WriteString("x5t#S256", this.X5t_S256);
                if (string.IsNullOrEmpty(this.Kid) == false)
                    writer.WriteString("kid", this.Kid);
                if (this.X5c != null && this.X5c.Count > 0)
                {
                    writer.WritePropertyName("x5c");
                    writer.WriteStartArray();

                    foreach (var x5c in this.X5c)
                    {
                        writer.WriteStringValue(x5c);
                    }

                    writer.WriteEndArray();
                }

                writer.WriteEndObject();
                writer.Flush();
            }

            var jsonText = UTF8Encoding.UTF8.GetString(stream.ToArray());
            return jsonText;
        }
    }
}
