/*
 * Enumerates the hash, key-encryption, signature and content-encryption algorithms, plus the JWK
 * use and key_ops values. Each enum except JwkKeyOps puts an unknown or not-set member at 0, so a
 * default-initialized field reads as "not chosen" rather than as a real algorithm.
 */
using System.Diagnostics.CodeAnalysis;

namespace SolviDor.Jws
{
    [SuppressMessage("Naming", "CA1069:Enums values should not be duplicated", Justification = "Flickr Alphabet")]
    [SuppressMessage("Design", "CA1027:Mark enums with FlagsAttribute", Justification = "Flickr Alphabet")]
    [SuppressMessage("Design", "CA1008:Enums should have zero value", Justification = "Specs")]
    public enum AlgHash
    {
        unknown = 0,
        SHA1,
        SHA256,
        SHA512,
        /// <summary>
        /// The _MGF1 members pair a hash with the MGF1 mask generation function, as used by RSA-PSS
        /// and RSA-OAEP.
        /// </summary>
        SHA256_MGF1,
        SHA512_MGF1
    }

    [SuppressMessage("Design", "CA1008:Enums should have zero value", Justification = "Specs")]
    public enum AlgJwe
    {
        unknown = 0,
        RSA_OAEP,
        /// <summary>
        /// RSA_OAEP_256 stands for OAEP with SHA-256, while RSA_OAEP stands for the SHA-1 form.
        /// </summary>
        RSA_OAEP_256,
        RSA1_5,
        ECDH_ES
    }

    [SuppressMessage("Design", "CA1008:Enums should have zero value", Justification = "Specs")]
    public enum AlgJws
    {
        unknown = 0,
        RS256,
        RS512,
        ES256,
        ES512,
        PS256,
        PS512
    }

    [SuppressMessage("Design", "CA1008:Enums should have zero value", Justification = "Specs")]
    public enum AlgEnc
    {
        unknown = 0,
        A128CBC_HS256,
        A256CBC_HS512,
        A128GCM,
        A256GCM
    }

    [SuppressMessage("Design", "CA1008:Enums should have zero value", Justification = "Specs")]
    public enum JwkUse
    {
        not_set = 0,
        signaure,
        encryption,
        key_wrapping,
        key_agreement
    }

    [SuppressMessage("Design", "CA1008:Enums should have zero value", Justification = "Specs")]
    public enum JwkKeyOps
    {
        /// <summary>
        /// Because sign is 0, a default JwkKeyOps value reads as sign and not as an absent
        /// operation.
        /// </summary>
        sign = 0,
        verify,
        encrypt,
        decrypt,
        wrapKey,
        unwrapKey,
        deriveKey,
        deriveBits
    }
}
