/*
 * Maps JWK key operations to their key_ops strings and checks that a set of operations does not
 * mix unrelated groups.
 */
using System.Collections.Generic;

namespace SolviDor.Jws {
    public static class JwkKeyOpsHelper {
        public static readonly Dictionary<JwkKeyOps, string> map = new Dictionary<JwkKeyOps, string>() {
            {JwkKeyOps.sign,"sign" },
            {JwkKeyOps.verify,"verify" },
            {JwkKeyOps.encrypt,"encrypt" },
            {JwkKeyOps.decrypt,"decrypt" },
            {JwkKeyOps.wrapKey,"wrapKey" },
            {JwkKeyOps.unwrapKey,"unwrapKey" },
            {JwkKeyOps.deriveKey,"deriveKey" },
            {JwkKeyOps.deriveBits,"deriveBits" }
        };

        /// <summary>
        /// Returns false when the list mixes sign/verify, encrypt/decrypt or wrapKey/unwrapKey
        /// groups, or has deriveKey or deriveBits next to any other entry. An empty list passes;
        /// [sign, verify] passes; [encrypt, wrapKey] fails.
        /// </summary>
        public static bool CheckUnrelatedKeyOperations(List<JwkKeyOps> list) {
            bool sign = list.Contains(JwkKeyOps.sign);
            bool verify = list.Contains(JwkKeyOps.verify);
            bool signverify = sign || verify;

            bool encrypt = list.Contains(JwkKeyOps.encrypt);
            bool decrypt = list.Contains(JwkKeyOps.decrypt);
            bool encryptdecrypt = encrypt || decrypt;

            bool wrapKey = list.Contains(JwkKeyOps.wrapKey);
            bool unwrapKey = list.Contains(JwkKeyOps.unwrapKey);
            bool wrapunwrap = wrapKey || unwrapKey;

            bool deriveKey = list.Contains(JwkKeyOps.deriveKey);
            bool deriveBits = list.Contains(JwkKeyOps.deriveBits);

            if (signverify && encryptdecrypt) {
                return false;
            }

            if (wrapunwrap && encryptdecrypt) {
                return false;
            }

            if (wrapunwrap && signverify) {
                return false;
            }

            // Count includes duplicates, so [deriveKey, deriveKey] also fails.
            if (deriveKey && list.Count > 1) {
                return false;
            }

            if (deriveBits && list.Count > 1) {
                return false;
            }

            return true;
        }
    }
}
