/*
 * Wraps a PKCS#11 library loaded through Pkcs11Interop to find smart-card tokens by slot or by
 * serial number and to read their certificate and private key objects. The constructor picks a
 * platform-specific library path and loads it, refresh reloads it, and the finalizer disposes it,
 * so every lookup runs against the Pkcs11 instance this object holds. Certificates and keys are
 * chosen by object label, one label for signature and one for encryption, and certificate bytes
 * are returned Base64 encoded. Sessions are opened read-only inside using blocks. Load failures
 * are only logged.
 */
using SolviDor.Logging;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace PelmeVex
{
    //------------------------------------------------------------------------------------------
    public class P11Helper
    {
        /// <summary>
        /// Chooses which object label GetCertificateForSlot and HasSigningAttribute look for.
        /// </summary>
        public enum CERT_TYPE
        {
            ENC,
            SIG
        }

        /// <summary>
        /// One factory set is shared by all instances and is used both to load the library and to
        /// build search templates.
        /// </summary>
        private static Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        public P11Helper()
        {
            this.Pkcs11LibraryPath = getP11Path();
            InitP11();
        }

        //------------------------------------------------------------------------------------------
        private string Pkcs11LibraryPath
        {
            get;
            set;
        }

        private ILibraryInfo LibraryInfo
        {
            get;
            set;
        }

        private IPkcs11Library Pkcs11 { get; set; }

        /// <summary>
        /// Disposes any library already loaded before loading again, so refresh can be called
        /// repeatedly without keeping two instances. Exceptions are logged and not rethrown, so
        /// callers only notice a failure when a later call uses Pkcs11.
        /// </summary>
        private void InitP11()
        {
            // init p11
            if (Pkcs11 != null)
            {
                Pkcs11.Dispose();
            }

            try
            {
                
                Pkcs11 = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, Pkcs11LibraryPath, 0);
                if (Pkcs11 != null)
                {
                    MetaLogging.Instance().LogDebug("Loaded P11 library");
                }
                else
                {
                    MetaLogging.Instance().LogError("Failed to load P11 library");
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("Exception loading P11 library", ex);
            }
        }

        ~P11Helper()
        {
            if (Pkcs11 != null)
            {
                Pkcs11.Dispose();
            }
        }

        /// <summary>
        /// Starts from a relative path in the working directory. That path is replaced by the
        /// system folder on Windows and by /usr/lib on Linux, so it is only used on other
        /// platforms.
        /// </summary>
        public static string getP11Path()
        {
            string p11path;

            // only testing
            p11path = System.IO.Path.Combine(".", "asignp11.dll");

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                p11path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "asignp11.dll");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                p11path = System.IO.Path.Combine("/usr/lib", "libASignP11.so");
            }

            MetaLogging.Instance().LogDebug("P11 lib: " + p11path);

            return p11path;
        }

        public void refresh()
        {
            MetaLogging.Instance().LogDebug("Refresh P11 library");
            InitP11();
        }

        public List<ISlot> LoadSlotList(bool onlyWithToken = false)
        {
            
            // true returns only slots with a token inserted; the default false returns every slot.
            Net.Pkcs11Interop.Common.SlotsType slotsType = onlyWithToken ? Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent : Net.Pkcs11Interop.Common.SlotsType.WithOrWithoutTokenPresent;
            return Pkcs11.GetSlotList(slotsType);
        }

        public bool CheckCard(string serialNumber)
        {
            return CheckCard(Pkcs11, serialNumber);
        }


        //-------------------------------------------------------------------------------------
        public bool GetCertificate(string serialNumber, CERT_TYPE certType, out string certDataB64)
        {
            // certType does not affect which slot is found; the slot is matched by token serial
            // number only.
            ISlot slot = GetTokenWithSerialNumber(Pkcs11, serialNumber, certType);
            return GetCertificateForSlot(slot, certType, out certDataB64);
        }

        //-------------------------------------------------------------------------------------
        public bool GetCertificateForSlot(ISlot slot, CERT_TYPE certType, out string certDataB64)
        {
            // Set first so the out value is null on the false return and also on a true return
            // where no object matched.
            certDataB64 = null;
            if (slot == null)
            {
                return false;
            }

            using (ISession session = slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadOnly))
            {
                // Matches certificate objects stored on the token itself (CKA_TOKEN true), not
                // session objects.
                List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>()
                    {   Factories.ObjectAttributeFactory.Create(Net.Pkcs11Interop.Common.CKA.CKA_CLASS, Net.Pkcs11Interop.Common.CKO.CKO_CERTIFICATE),                
                        Factories.ObjectAttributeFactory.Create(Net.Pkcs11Interop.Common.CKA.CKA_TOKEN, true),
                    };

                List<IObjectHandle> foundObjects = session.FindAllObjects(searchTemplate);
                                
                // The order of this list fixes the indexes used below: index 0 is the label and
                // index 1 is the value.
                var certValueAttributes = new List<Net.Pkcs11Interop.Common.CKA>()
                    {
                        Net.Pkcs11Interop.Common.CKA.CKA_LABEL,
                        Net.Pkcs11Interop.Common.CKA.CKA_VALUE
                    };

                foreach (IObjectHandle foundObject in foundObjects)
                {
                    List<IObjectAttribute> certAttributeValues = session.GetAttributeValue(foundObject, certValueAttributes);

                    string labelValue = certAttributeValues[0].GetValueAsString();

                    Console.WriteLine(labelValue);

                    // && binds tighter than ||, so this reads as (SIG with label C.CH.SIG) or (ENC
                    // with label C.CH.EKEY).
                    if (certType == CERT_TYPE.SIG && labelValue.Equals("C.CH.SIG") ||
                        certType == CERT_TYPE.ENC && labelValue.Equals("C.CH.EKEY"))
                    {
                        // An unreadable value is skipped and the scan moves on to the next object.
                        // The first readable match ends the loop.
                        if (!certAttributeValues[1].CannotBeRead)
                        {
                            byte[] value = certAttributeValues[1].GetValueAsByteArray();
                            // A null byte array becomes an empty string, not null.
                            certDataB64 = value != null ? Convert.ToBase64String(value) : "";
                            break;
                        }
                    }
                }

                session.CloseSession();
            }

            // Returns true whenever a slot was given, even if no certificate matched, so callers
            // must also check certDataB64 for null.
            return true;
        }

        //-------------------------------------------------------------------------------------
        public bool HasSigningAttribute(string serialNumber, CERT_TYPE certType)
        {
            // Looks among the token's private key objects for the key whose label belongs to
            // certType and whose CKA_SIGN flag is set. For ENC, the CKA_SIGN flag is checked too.
            // Returns false when no slot has the serial or no such key exists.
            ISlot slot = GetTokenWithSerialNumber(Pkcs11, serialNumber, certType);

            if (slot == null)
            {
                return false;
            }

            bool hasAttribute = false;

            using (ISession session = slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadOnly))
            {
                List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>()
                    {   Factories.ObjectAttributeFactory.Create(Net.Pkcs11Interop.Common.CKA.CKA_CLASS, Net.Pkcs11Interop.Common.CKO.CKO_PRIVATE_KEY),                
                        Factories.ObjectAttributeFactory.Create(Net.Pkcs11Interop.Common.CKA.CKA_TOKEN, true),
                    };

                List<IObjectHandle> foundObjects = session.FindAllObjects(searchTemplate);

                var keyValueAttributes = new List<Net.Pkcs11Interop.Common.CKA>()
                    {
                        Net.Pkcs11Interop.Common.CKA.CKA_SIGN,
                        Net.Pkcs11Interop.Common.CKA.CKA_LABEL,
                    };

                foreach (IObjectHandle foundObject in foundObjects)
                {
                    // Index 0 is CKA_SIGN and index 1 is CKA_LABEL, the reverse of the certificate
                    // lookup's order.
                    List<IObjectAttribute> keyAttributeValues = session.GetAttributeValue(foundObject, keyValueAttributes);

                    string labelValue = keyAttributeValues[1].GetValueAsString();
                    bool signValue = keyAttributeValues[0].GetValueAsBool();

                    if (certType == CERT_TYPE.SIG && labelValue.Equals("SK.CH.SIG") && signValue)
                    {
                        hasAttribute = true;
                        break;
                    }
                    else if (certType == CERT_TYPE.ENC && labelValue.Equals("SK.CH.EKEY") && signValue)
                    {
                        hasAttribute = true;
                        break;
                    }
                }

                session.CloseSession();
                return hasAttribute;
            }
        }

        //------------------------------------------------------------------------------------------
        private X509Certificate getCert(string certB64)
        {
            X509Certificate cert = null;

            try
            {
                cert = new X509Certificate(Convert.FromBase64String(certB64));
            }
            catch (Exception e)
            {

            }

            return cert;
        }

        //------------------------------------------------------------------------------------------
        private bool CheckCard(IPkcs11Library pkcs11, string serialNumber)
        {
            ISlot slot = GetTokenWithSerialNumber(pkcs11, serialNumber, CERT_TYPE.ENC);

            if (slot == null)
            {
                return false;
            }

            // Reads slot and token info again at call time. Because GetTokenWithSerialNumber
            // already matched the serial, this is true when that token is still present.
            return slot.GetSlotInfo().SlotFlags.TokenPresent && slot.GetTokenInfo().SerialNumber.Equals(serialNumber);
        }

        //------------------------------------------------------------------------------------------
        private ISlot GetTokenWithSerialNumber(IPkcs11Library pkcs11, string serialNumber, CERT_TYPE certType)
        {
            // With its default argument, GetSlotList lists only slots with a token present; its
            // flag has the opposite meaning of LoadSlotList's flag.
            List<ISlot> slots = GetSlotList(pkcs11);

            foreach (ISlot slot in slots)
            {
                // Returns the first slot whose token serial equals serialNumber by ordinal,
                // case-sensitive Equals, or null when none does.
                if (slot.GetSlotInfo().SlotFlags.TokenPresent)
                {
                    if (slot.GetTokenInfo().SerialNumber.Equals(serialNumber))
                    {
                        return slot;
                    }
                }
            }

            return null;
        }

        //------------------------------------------------------------------------------------------
        private List<ISlot> GetSlotList(IPkcs11Library pkcs11, bool withOrWithoutTokenPresent = false)
        {
            Net.Pkcs11Interop.Common.SlotsType slotsType = withOrWithoutTokenPresent ? Net.Pkcs11Interop.Common.SlotsType.WithOrWithoutTokenPresent : Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent;
            return pkcs11.GetSlotList(slotsType);
        }
    }
}
