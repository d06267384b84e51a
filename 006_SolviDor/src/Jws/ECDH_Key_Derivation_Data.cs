/*
 * Derives a content encryption key from an ECDH shared secret with the NIST concatenation KDF,
 * using SHA-256 as the hash. Callers set agreement_data, optionally apu and apv through their
 * setters, and may change keyLenBits or EncAlgoId before calling GetCek. GetCek hashes a round
 * counter plus the bytes from WriteByteData once per round, joins the digests and truncates them
 * to the key length. GetByteData exposes the same bytes that follow the counter.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using SolviDor.Base64;

using Org.BouncyCastle.Crypto.Digests;

namespace SolviDor.Jws {
    /// <summary>
    /// Algorithm/Encryption C(I,Ut,Uv) derived from "NIST Special Publication 800-56A" 5.8.1 Concatenation Key Derivation Function (Approved Alternative 1)
    /// </summary>
    public sealed class ECDH_Key_Derivation_Data {
        /// <summary>
        /// Written length-prefixed into the hash input; null is written as a zero length with no
        /// bytes.
        /// </summary>
        public byte[] apu;
        public byte[] apv;
        /// <summary>
        /// Shared secret written first with no length prefix; while it is null, GetByteData returns
        /// null and GetCek hashes only the round counter.
        /// </summary>
        public byte[] agreement_data;
        /// <summary>
        /// Required key length
        /// </summary>
        public int keyLenBits = 256;
        /// <summary>
        /// Required encryption method
        /// </summary>
        public string EncAlgoId = "A256GCM";

        public ECDH_Key_Derivation_Data() {
        }

        /// <summary>
        /// Clears the value on null; otherwise tries Base64 decoding and, if the decoder returns
        /// null, stores the string's UTF-8 bytes instead.
        /// </summary>
        public void setApu(string apu) {
            if (apu == null) {
                this.apu = null;
                return;
            }
            this.apu = Base64.Decode(apu, Base64Type.jws_signature);
            if (this.apu == null) {
                this.apu = Encoding.UTF8.GetBytes(apu);
            }
        }

        /// <summary>
        /// Same decode-or-UTF-8 rule as setApu.
        /// </summary>
        public void setApv(string apv) {
            if (apv == null) {
                this.apv = null;
                return;
            }
            this.apv = Base64.Decode(apv, Base64Type.jws_signature);
            if (this.apv == null) {
                this.apv = Encoding.UTF8.GetBytes(apv);
            }
        }

        /// <summary>
        /// Each round hashes the 4-byte counter and the WriteByteData bytes, adding one 32-byte
        /// digest. For 256 bits one round fills 32 bytes; for 384 bits two rounds give 64 bytes,
        /// cut to 48.
        /// </summary>
        public byte[] GetCek() {
            using (MemoryStream total = new MemoryStream()) {
                int outputLen = keyLenBits / 8;
                int roundCount = 1;/*轮次数,从1开始*/
                while (total.Length < outputLen) {
                    byte[] toHashBytes = null;
                    using (MemoryStream ms = new MemoryStream()) {
                        WriteInt(ms, roundCount);
                        WriteByteData(ms);
                        toHashBytes = ms.ToArray();
                    }

                    //Hash算法使用SHA256算法。
                    var digest = new Sha256Digest();
                    digest.BlockUpdate(toHashBytes, 0, toHashBytes.Length);
                    byte[] result = new byte[digest.GetDigestSize()];
                    digest.DoFinal(result, 0);

                    total.Write(result, 0, result.Length);

                    ++roundCount;
                }
                // Drops the extra bytes of the last digest.
                total.SetLength(outputLen);
                return total.ToArray();
            }
        }

        /// <summary>
        /// Layout: agreement_data, then length-prefixed ASCII EncAlgoId ("A256GCM" gets prefix 00
        /// 00 00 07), apu, apv, and keyLenBits as a 4-byte suffix.
        /// </summary>
        private void WriteByteData(MemoryStream ms) {
            if (agreement_data == null) {
                return;
            }

            ms.Write(agreement_data, 0, agreement_data.Length);

            //still add the AlgorithmID/EncAlgoId
            byte[] EncAlgoIdBytes = Encoding.ASCII.GetBytes(this.EncAlgoId);
            WriteInt(ms, EncAlgoIdBytes.Length);
            ms.Write(EncAlgoIdBytes, 0, EncAlgoIdBytes.Length);

            if (apu == null) {
                WriteInt(ms, 0);
            } else {
                WriteInt(ms, apu.Length);
                ms.Write(apu, 0, apu.Length);
            }

            if (apv == null) {
                WriteInt(ms, 0);
            } else {
                WriteInt(ms, apv.Length);
                ms.Write(apv, 0, apv.Length);
            }

            WriteInt(ms, keyLenBits);
        }
        public byte[] GetByteData() {
            if (agreement_data == null) {
                return null;
            }

            using (MemoryStream ms = new MemoryStream()) {
                WriteByteData(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// On little-endian hosts, reversing the bytes gives big-endian order.
        /// </summary>
        private void WriteInt(MemoryStream ms, int len) {
            byte[] bytePhoneLen = BitConverter.GetBytes(len);
            bytePhoneLen = bytePhoneLen.Reverse().ToArray();
            ms.Write(bytePhoneLen, 0, bytePhoneLen.Length);
        }
    }
}
