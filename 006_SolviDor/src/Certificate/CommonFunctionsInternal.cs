/*
 * Turns a base64 or PEM-wrapped certificate string into DER bytes, returning null and logging the
 * cause on blank input or any failure.
 */
using System;
using SolviDor.Logging;

namespace SolviDor.Certificate
{
    internal class CommonFunctionsInternal
    {
        /// <summary>
        /// Cuts away everything up to and including "BEGIN CERTIFICATE" and everything from the
        /// last "END CERTIFICATE" onward. It then trims leftover dashes and spaces, removes spaces,
        /// carriage returns, line feeds and tabs, and base64-decodes the rest. Plain base64 without
        /// markers only loses its whitespace. Example: "-----BEGIN
        /// CERTIFICATE-----\nMIIB...\n-----END CERTIFICATE-----" becomes "MIIB..." before decoding.
        /// </summary>
        public static byte[] CertB64ToRaw(string dataB64)
        {
            if (String.IsNullOrWhiteSpace(dataB64))
            {
                return null;
            }

            try
            {
                string delimBegin = "BEGIN CERTIFICATE";
                int pos = dataB64.IndexOf(delimBegin);
                if (pos >= 0)
                {
                    dataB64 = dataB64.Substring(pos + delimBegin.Length);
                    dataB64 = dataB64.TrimStart(" -".ToCharArray());//fix at beginning
                }

                string delimEnd = "END CERTIFICATE";
                pos = dataB64.LastIndexOf(delimEnd);
                if (pos > 0)
                {
                    dataB64 = dataB64.Substring(0, pos);
                    dataB64 = dataB64.TrimEnd(" -".ToCharArray());//fix at end
                }

                dataB64 = dataB64.Replace(" ", "");
                dataB64 = dataB64.Replace("\r", "");
                dataB64 = dataB64.Replace("\n", "");
                dataB64 = dataB64.Replace("\t", "");
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("error converting base64 to raw data (1):", ex);
                return null;
            }

            byte[] raw = null;
            try
            {
                // Invalid base64 throws FormatException, which is logged and turned into null.
                raw = Convert.FromBase64String(dataB64);
            }
            catch (System.Exception ex)
            {
                MetaLogging.Instance().LogError("error converting base64 to raw data (2):", ex);
                raw = null;
            }
            return raw;
        }
    }
}
