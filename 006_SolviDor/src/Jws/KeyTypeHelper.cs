/*
 * Maps key types to JWK kty strings, with ECDSA written as "EC".
 */
using System.Collections.Generic;

using SolviDor.Certificate;

namespace SolviDor.Jws {
    public static class KeyTypeHelper {
        public static readonly Dictionary<KeyType, string> map = new Dictionary<KeyType, string>() {
            { KeyType.RSA,"RSA"},
            { KeyType.ECDSA,"EC"}
        };
    }
}
