/*
 * Finds certificates in the current user's personal store that belong to smart-card providers and
 * deletes those whose card is no longer present. GetCertHashList uses P11Helper to read the
 * encryption certificate from every slot that holds a token and collects their hashes.
 * RemoveUnusedCerts then removes each store certificate that has a private key, matches an issuer
 * keyword, is missing from that hash list and passes IsSmartCardCert. IsSmartCardCert reads the
 * key provider name through crypt32.
 */
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace PelmeVex
{
    //------------------------------------------------------------------------------------------
    internal class CertUtils
    {
        private const int CERT_KEY_PROV_INFO_PROP_ID = 2;

        /// <summary>
        /// Mirrors the native CRYPT_KEY_PROV_INFO layout so PtrToStructure can read the property
        /// buffer; field order and sizes must match the native struct, and only pwszProvName is
        /// used here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CRYPT_KEY_PROV_INFO
        {
            public nint pwszContainerName;
            public nint pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public nint rgProvParam;
            public uint dwKeySpec;
        }

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertGetCertificateContextProperty(
            nint pCertContext,
            int dwPropId,
            nint pvData,
            ref int pcbData);

        public static List<string> GetCertHashList()
        {
            List<string> hashList = new List<string>();

            P11Helper p11Helper = new P11Helper();
            // Disposes the library the constructor already loaded and loads it again before the
            // slots are listed.
            p11Helper.refresh();
            // Only slots that report a token present are listed. A slot whose certificate is
            // missing or cannot be decoded throws inside the try and is skipped without stopping
            // the loop. For example, FromBase64String throws when the out value is null.
            foreach (var slot in p11Helper.LoadSlotList(true))
            {
                try
                {
                    if (p11Helper.GetCertificateForSlot(slot, P11Helper.CERT_TYPE.ENC, out string encCertData))
                    {
                        X509Certificate cert = new X509Certificate(Convert.FromBase64String(encCertData));
                        // GetCertHashString returns the hash as hex text; RemoveUnusedCerts builds
                        // its comparison string with the same method, so equal certificates give
                        // equal strings.
                        hashList.Add(cert.GetCertHashString());
                    }
                }
                catch
                {
                }
            }

            return hashList;
        }

        public static void RemoveUnusedCerts(List<string> certHashList)
        {
            List<string> issuerList = new List<string>();
            issuerList.Add("a-sign-Premium-Enc");
            issuerList.Add("a-sign-Inhouse");
            issuerList.Add("a-sign-Premium-Test-Enc");
            issuerList.Add("SolviDor Registrierkasse.ENC");

            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                foreach (var cert in store.Certificates)
                {
                    if (!cert.HasPrivateKey)
                    {
                        continue;
                    }

                    var issuer = cert.Issuer ?? string.Empty;

                    // Issuer keywords are matched as case-insensitive substrings anywhere in the
                    // issuer name. The hash check runs before the native property lookup, so a
                    // certificate whose hash is in the list never reaches IsSmartCardCert.
                    if (issuerList.Any(kw => issuer.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) &&
                        !certHashList.Contains(cert.GetCertHashString()) &&
                        IsSmartCardCert(cert))
                    {
                        store.Remove(cert);
                    }
                }
            }
        }

        public static bool IsSmartCardCert(X509Certificate2 cert)
        {
            int size = 0;

            // Two-call pattern: with a zero buffer the call only writes the required byte count
            // into size. It returns false when the certificate has no key provider info property,
            // and then the result is false.
            if (!CertGetCertificateContextProperty(
                cert.Handle,
                CERT_KEY_PROV_INFO_PROP_ID,
                0,
                ref size))
            {
                return false;
            }

            nint pData = Marshal.AllocHGlobal(size);

            try
            {
                if (!CertGetCertificateContextProperty(
                    cert.Handle,
                    CERT_KEY_PROV_INFO_PROP_ID,
                    pData,
                    ref size))
                {
                    return false;
                }

                var info = Marshal.PtrToStructure<CRYPT_KEY_PROV_INFO>(pData);

                // If the provider name pointer is zero, PtrToStringUni gives null, both ?.
                // comparisons yield null, and null >= 0 is false, so the result is false.
                string provider = Marshal.PtrToStringUni(info.pwszProvName);

                var isSmartCard =
                    (provider?.IndexOf("smartcard", StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (provider?.IndexOf("smart card", StringComparison.OrdinalIgnoreCase) >= 0);

                return isSmartCard;
            }
            finally
            {
                // Runs on every path after allocation, including the early false return, so the
                // buffer is always freed.
                Marshal.FreeHGlobal(pData);
            }
        }
    }
}
