using System;
using System.Collections.Generic;
using System.Text;

namespace ASignClientAvalonia.Classes
{
    /// <summary>
    /// Parsing of Personenbindung information stored in non-repudiation key of the card.
    /// </summary>
    public class Personenbindung
    {
        /// <summary>
        /// signature container version.
        /// </summary>
        private int version;

        /// <summary>
        /// issuer template.
        /// </summary>
        private string issuerTemplate = string.Empty;

        /// <summary>
        /// certificate ID.
        /// </summary>
        private string assertionID = string.Empty;

        /// <summary>
        /// date.
        /// </summary>
        private string issueInstant = string.Empty;

        /// <summary>
        /// base id.
        /// </summary>
        private string baseId = string.Empty;

        /// <summary>
        /// given name.
        /// </summary>
        private string givenName = string.Empty;

        /// <summary>
        /// family name.
        /// </summary>
        private string familyName = string.Empty;

        /// <summary>
        /// date of birth.
        /// </summary>
        private string dateOfBirth = string.Empty;

        /// <summary>
        /// personal data included in cert.
        /// </summary>
        private List<byte> personData = new List<byte>();

        /// <summary>
        /// public key.
        /// </summary>
        private List<byte> citizenPublicKey = new List<byte>();

        /// <summary>
        /// signature.
        /// </summary>
        private List<byte> signatureValue = new List<byte>();

        /// <summary>
        /// reference digest.
        /// </summary>
        private List<byte> referenceDigest = new List<byte>();

        /// <summary>
        /// reference manifest digest.
        /// </summary>
        private List<byte> referenceManifestDigest = new List<byte>();

        /// <summary>
        /// manifest reference digest.
        /// </summary>
        private List<byte> manifestReferenceDigest = new List<byte>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Personenbindung"/> class.
        /// </summary>
        public Personenbindung()
        {
            ClearAll();
        }

        /// <summary>
        /// Clears all parsed the data.
        /// </summary>
        private void ClearAll()
        {
            this.version = 0;
            this.issuerTemplate = string.Empty;
            this.assertionID = string.Empty;
            this.issueInstant = string.Empty;
            this.baseId = string.Empty;
            this.givenName = string.Empty;
            this.familyName = string.Empty;
            this.dateOfBirth = string.Empty;
            this.personData.Clear();
            this.citizenPublicKey.Clear();
            this.signatureValue.Clear();
            this.referenceDigest.Clear();
            this.referenceManifestDigest.Clear();
            this.manifestReferenceDigest.Clear();
        }

        /// <summary>
        /// Parses the raw data of XADES signature from the personenbindung key.
        /// </summary>
        /// <param name="input">The raw input.</param>
        /// <returns>Sucess or not.</returns>
        public bool Parse(byte[] input)
        {
            // A null input leaves the values of an earlier parse in place.
            if (input == null)
            {
                SolviDor.Logging.MetaLogging.Instance().LogError("No Personenbindungs data (null)");
                return false;
            }

            // ClearAll empties the same list instances that the getters handed out earlier.
            ClearAll();
            // The data must be a DER SEQUENCE (tag 0x30).
            if (input.Length == 0 || input[0] != 0x30)
            {
                SolviDor.Logging.MetaLogging.Instance().LogError("No Personenbindungs data");
                return false;
            }

            int idx = 1;
            // vlen is the content length of the outer sequence, and only a length larger than the
            // whole buffer is rejected. Truncated data otherwise surfaces as an
            // IndexOutOfRangeException, which is not caught here.
            int vlen = GetAsn1Len(input, ref idx);
            if (vlen > input.Length)
            {
                SolviDor.Logging.MetaLogging.Instance().LogError("Error reading Personenbindung: bad length");
                return false;
            }

            /* read version */
            if (input[idx] == 0x02)
            {
                // For an INTEGER (0x02), a 2-byte value is read big-endian, e.g. 02 02 01 00 gives
                // 256. Any other length is read as a single byte.
                idx++;
                if (input[idx++] == 2)
                {
                    this.version = (input[idx] << 8) | input[idx + 1];
                    idx += 2;
                }
                else
                {
                    this.version = input[idx++];
                }
            }

            /* read issuer template */
            if (input[idx] == 0x0C)
            {
                // The three UTF8String fields are matched by position, so if one is missing, the
                // next string lands in the earlier field.
                idx++;
                this.issuerTemplate = this.ReadUtf8String(input, ref idx);
            }

            /* read certificate id */
            if (input[idx] == 0x0C)
            {
                idx++;
                this.assertionID = this.ReadUtf8String(input, ref idx);
            }

            /* read date */
            if (input[idx] == 0x0C)
            {
                idx++;
                this.issueInstant = this.ReadUtf8String(input, ref idx);
            }

            /* optional personData */
            if (input[idx] == 0xA0)
            {
                // [0] holds the person data. Only its content bytes are kept, for DoPersonData.
                idx++;
                int len = this.GetAsn1Len(input, ref idx);
                this.setBytes(input, idx, len, ref this.personData);
                idx += len;
            }

            /* public key */
            if (input[idx] == 0x30)
            {
                // Only the content bytes of the public key sequence are kept, for
                // DoCitizenPublicKey.
                idx++;
                int len = this.GetAsn1Len(input, ref idx);
                this.setBytes(input, idx, len, ref this.citizenPublicKey);
                idx += len;
            }

            /* signature */
            if (input[idx] == 0x03)
            {
                idx++;
                // ReadBitString strips the unused-bits byte.
                this.ReadBitString(input, ref idx, out this.signatureValue);
            }

            /* start optional elements */
            if ((idx < vlen) && input[idx] == 0xA0)
            {
                // [0], [1] and [2] are only recognised in this order. Each wrapper length is read
                // just to move past it.
                idx++;
                this.GetAsn1Len(input, ref idx);
                if (input[idx] == 0x03)
                {
                    idx++;
                    this.ReadBitString(input, ref idx, out this.referenceDigest);
                }
            }

            if ((idx < vlen) && input[idx] == 0xA1)
            {
                idx++;
                this.GetAsn1Len(input, ref idx);
                if (input[idx] == 0x03)
                {
                    idx++;
                    this.ReadBitString(input, ref idx, out this.referenceManifestDigest);
                }
            }

            if ((idx < vlen) && input[idx] == 0xA2)
            {
                idx++;
                this.GetAsn1Len(input, ref idx);
                if (input[idx] == 0x03)
                {
                    idx++;
                    this.ReadBitString(input, ref idx, out this.manifestReferenceDigest);
                }
            }

            /* parse personal data an citizen public key in more detail */
            this.DoPersonData();
            // The detail parsers do not affect the return value; missing person data only leaves
            // the names empty.
            this.DoCitizenPublicKey();

            return true;
        }

        /// <summary>
        /// Sets the bytes in list.
        /// </summary>
        /// <param name="byteArray">byte array.</param>
        /// <param name="start">start.</param>
        /// <param name="len">length.</param>
        /// <param name="byteList">list.</param>
        private void setBytes(byte[] byteArray, int start, int len, ref List<byte> byteList)
        {
            // This copies len bytes starting at start; a range past the end of the array throws.
            for (int i = start; i < (start + len); i++)
            {
                byteList.Add(byteArray[i]);
            }
        }

        /// <summary>
        /// Get the Length from a ASN1 encoded bytearray.
        /// </summary>
        /// <param name="input">byteArray.</param>
        /// <param name="idx">start index.</param>
        /// <returns>Length value (integer).</returns>
        private int GetAsn1Len(byte[] input, ref int idx)
        {
            int len = 0;

            // DER length is either the short form below 0x80, or 0x81/0x82 followed by 1 or 2
            // length bytes, so at most 65535. For example, 82 01 2C gives 300 and moves idx by 3,
            // 81 80 gives 128 and moves by 2, and 05 gives 5 and moves by 1.
            if (input[idx] == 0x82)
            {
                len = (input[idx + 1] << 8) | input[idx + 2];
                idx = idx + 3;
            }
            else if (input[idx] == 0x81)
            {
                len = input[idx + 1];
                idx = idx + 2;
            }
            else
            {
                len = input[idx];
                idx = idx + 1;
            }

            return len;
        }

        /// <summary>
        /// Reads an UTF8 string from a specified byteArray.
        /// </summary>
        /// <param name="input">byteArray.</param>
        /// <param name="idx">start index.</param>
        /// <returns>the decoded string.</returns>
        private string ReadUtf8String(byte[] input, ref int idx)
        {
            int len = GetAsn1Len(input, ref idx);
            int start = idx;
            idx = idx + len;
            // When this returns, idx already points past the string.
            return System.Text.Encoding.UTF8.GetString(input, start, len);
        }

        /// <summary>
        /// Reads an ANS1 encoded bitstring.
        /// </summary>
        /// <param name="input">The byteArray.</param>
        /// <param name="idx">start index.</param>
        /// <param name="bitstring">(out) bitstring.</param>
        /// <returns>true if every value after bitstring is 0, else false.</returns>
        private bool ReadBitString(byte[] input, ref int idx, out List<byte> bitstring)
        {
            bool ret = true;

            bitstring = new List<byte>();

            /* get the value */
            int len = this.GetAsn1Len(input, ref idx);
            if (len < 0)
            {
                return false;
            }

            List<byte> tmp = new List<byte>();
            // tmp holds the whole BIT STRING content, including its leading unused-bits byte.
            setBytes(input, idx, len, ref tmp);
            idx = idx + len;

            /* extract the real value */
            int tmpidx = 0;
            // That leading byte is read as a length, and 0 means no unused bits. For example,
            // content 00 AA BB gives tmpidx 1 and len 2, so bitstring is AA BB.
            int tmplen = this.GetAsn1Len(tmp.ToArray(), ref tmpidx);

            /* increment position */
            len -= tmpidx;

            /* check for bit population */
            if (tmplen == 0)
            {
                ret = true;
                setBytes(tmp.ToArray(), 1, len, ref bitstring);
            }
            else
            {
                // Non-zero unused bits leave bitstring empty. Callers ignore the return value, so
                // the field simply stays empty.
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sturcturing the person data from an ANS1 encoded bytearray.
        /// </summary>
        /// <returns>success or not.</returns>
        private bool DoPersonData()
        {
            int idx = 0;
            // Person data must be a SEQUENCE; otherwise all the names stay empty.
            if (this.personData.Count == 0 || this.personData[idx] != 0x30)
            {
                SolviDor.Logging.MetaLogging.Instance().LogError("DoPersonData: no sequence");
                return false;
            }

            idx++;
            // The header length is skipped. The fields follow in the order baseId, givenName,
            // familyName, dateOfBirth, each matched by position.
            GetAsn1Len(this.personData.ToArray(), ref idx);

            if (this.personData[idx] == 0x0C)
            {
                idx++;
                this.baseId = this.ReadUtf8String(this.personData.ToArray(), ref idx);
            }

            if (this.personData[idx] == 0x0C)
            {
                idx++;
                this.givenName = this.ReadUtf8String(this.personData.ToArray(), ref idx);
            }

            if (this.personData[idx] == 0x0C)
            {
                idx++;
                this.familyName = this.ReadUtf8String(this.personData.ToArray(), ref idx);
            }

            if (this.personData[idx] == 0x0C)
            {
                idx++;
                this.dateOfBirth = this.ReadUtf8String(this.personData.ToArray(), ref idx);
            }

            return true;
        }

        /// <summary>
        /// Structure the public key from the ASN1 encoded byteArray.
        /// </summary>
        /// <returns>success or not.</returns>
        private bool DoCitizenPublicKey()
        {
            int idx = 0;
            List<int> keyValues = new List<int>();
            // This reads successive [0]-tagged INTEGERs, as two bytes big-endian or as one byte
            // for any other length. It stops at the end of the data or at the first byte that is
            // not 0xA0.
            while ((idx < this.citizenPublicKey.Count) && this.citizenPublicKey[idx] == 0xA0)
            {
                idx++;

                this.GetAsn1Len(this.citizenPublicKey.ToArray(), ref idx);

                if (this.citizenPublicKey[idx] == 0x02)
                {
                    idx++;

                    if (GetAsn1Len(this.citizenPublicKey.ToArray(), ref idx) == 2)
                    {
                        int kval = (this.citizenPublicKey[idx] << 8) | this.citizenPublicKey[idx + 1];
                        idx += 2;
                        keyValues.Add(kval);
                    }
                    else
                    {
                        int kval = this.citizenPublicKey[idx++];
                        keyValues.Add(kval);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Get the version of the signing token.
        /// </summary>
        /// <returns>version as integer.</returns>
        public int GetVersion()
        {
            return this.version;
        }

        /// <summary>
        /// get the ID of the assertion.
        /// </summary>
        /// <returns>the ID.</returns>
        public string GetAssertionID()
        {
            return this.assertionID;
        }

        /// <summary>
        /// get the used template from the certificate.
        /// </summary>
        /// <returns>the template name.</returns>
        public string GetIssuerTemplate()
        {
            return this.issuerTemplate;
        }

        /// <summary>
        /// gets the signature value.
        /// </summary>
        /// <returns>signature as a list of bytes.</returns>
        public List<byte> GetSignatureValue()
        {
            // This returns the internal list, not a copy, so a later Parse clears it.
            return this.signatureValue;
        }

        /// <summary>
        /// get the reference digest value.
        /// </summary>
        /// <returns>reference digest as a list of bytes.</returns>
        public List<byte> GetReferenceDigest()
        {
            // The returned list is shared in the same way as in GetSignatureValue.
            return this.referenceDigest;
        }

        /// <summary>
        /// get reference manifest digest.
        /// </summary>
        /// <returns>reference manifest digest as a list of bytes.</returns>
        public List<byte> GetReferenceManifestDigest()
        {
            return this.referenceManifestDigest;
        }

        /// <summary>
        /// get the manifest reference digest.
        /// </summary>
        /// <returns>the manifest reference digest as a list of bytes.</returns>
        public List<byte> GetManifestReferenceDigest()
        {
            return this.manifestReferenceDigest;
        }

        /// <summary>
        /// Gets the base id.
        /// </summary>
        /// <returns>the base id.</returns>
        public string GetBaseId()
        {
            return this.baseId;
        }

        /// <summary>
        /// gets the givenName.
        /// </summary>
        /// <returns>given name.</returns>
        public string GetGivenName()
        {
            return this.givenName;
        }

        /// <summary>
        /// gets the last name.
        /// </summary>
        /// <returns>family name.</returns>
        public string GetFamilyName()
        {
            return this.familyName;
        }

        /// <summary>
        /// gets the date of birth.
        /// </summary>
        /// <returns>date.</returns>
        public string GetDateOfBirth()
        {
            return this.dateOfBirth;
        }

        /// <summary>
        /// get the issue date.
        /// </summary>
        /// <returns>Issue date.</returns>
        public string GetIssueInstant()
        {
            return this.issueInstant;
        }
    }
}
