/*
 * A log entry serialised to JSON with Newtonsoft.Json, with helpers that return its UTF-8 bytes,
 * optionally GZip-compressed, and shrink it below a byte limit by discarding exception and
 * stack-trace texts. Every length query serialises the entry again, so the reported sizes always
 * reflect the current field values.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using SolviDor;

namespace IxlaVan.Logging
{
    public class LogData
    {
        /// <summary>
        /// NullValueHandling.Ignore drops only null values. The string fields therefore disappear
        /// from the JSON when null, while the numeric fields are always written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long logid { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long ts { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ulong counter { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string sid { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string function { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string msg { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string exception { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string stacktrace { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string exception1 { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string stacktrace1 { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int logLevel { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string threadid { get; set; }


        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// When compression fails the result is null rather than an exception; GetCompressLength
        /// reports that case as 0.
        /// </summary>
        public byte[] GetByte(bool compressed = false)
        {
            string s = this.ToString();
            byte[] ba = System.Text.Encoding.UTF8.GetBytes(s);
            if(compressed)
                return Compress(ba);
            return ba;

        }

        public int GetByteLength()
        {
            return GetByte().Length;
        }

        /// <summary>
        /// Nulls fields in a fixed order (stacktrace1, exception1, stacktrace, exception),
        /// re-measuring the uncompressed UTF-8 size after each one, and stops at the first size
        /// strictly below cmp. The removals stay in effect even when false is returned, so the
        /// entry keeps every field removal it made.
        /// </summary>
        public bool TryToReduceSize(int cmp)
        {
            int l = GetByteLength();
            if (l < cmp)
                return true;
            if(stacktrace1 != null)
            {
                stacktrace1 = null;
                l = GetByteLength();
                if(l < cmp)
                    return true;
            }
            if(exception1 != null)
            {
                exception1 = null;
                l = GetByteLength();
                if (l < cmp)
                    return true;
            }
            if (stacktrace != null)
            {
                stacktrace = null;
                l = GetByteLength();
                if (l < cmp)
                    return true;
            }
            if (exception != null)
            {
                exception = null;
                l = GetByteLength();
                if (l < cmp)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Closing the GZipStream writes the remaining compressed data and the footer before
        /// output.ToArray copies the buffer. MemoryStream.ToArray still works after the stream has
        /// been closed.
        /// </summary>
        private byte[] Compress(byte[] data)
        {
            try
            {
                using (MemoryStream output = new MemoryStream())
                {
                    using (GZipStream mgzip = new GZipStream(output, CompressionMode.Compress))
                    {
                        mgzip.Write(data, 0, data.Length);
                        mgzip.Close();
                        return output.ToArray();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A null from a failed compression is reported as length 0.
        /// </summary>
        public int GetCompressLength()
        {
            byte[] ba = GetByte(true);
            return ba?.Length ?? 0;
        }
    }
}
