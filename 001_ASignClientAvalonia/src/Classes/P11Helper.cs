using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.X509;

namespace ASignClientAvalonia.Classes
{
    /// <summary>
    /// Wrapper class for PKCS#11 library.
    /// </summary>
    public class P11Helper
    {
        /// <summary>
        /// One factory set is shared by every instance. It builds the library, attribute and slot
        /// objects used below.
        /// </summary>
        private static Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        private string Pkcs11LibraryPath { get; set; }
        private ILibraryInfo LibraryInfo { get; set; }

        private IPkcs11Library? Pkcs11 { get; set; }

        static P11Helper()
        {
            // Pkcs11Interop loads "libdl", which Linux has as libdl.so.2
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // This runs once per process, before the first instance is created. Returning
                // IntPtr.Zero for any other name leaves those imports to the default loader.
                NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, assembly, path) =>
                    name == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
            }
        }

        /// <summary>
        /// create new instance.
        /// </summary>
        public P11Helper()
        {
            // The path has to be set before InitP11, because InitP11 loads the library from it.
            Pkcs11LibraryPath = getP11Path();
            InitP11();
        }

        /// <summary>
        /// Initialization method.
        /// </summary>
        private void InitP11()
        {
            // Disposing the old handle first is what lets refresh reload the library within the
            // same instance.
            if (Pkcs11 != null)
            {
                Pkcs11.Dispose();
            }

            // Load errors are only logged, so neither the constructor nor refresh throws for a
            // missing or broken library.
            try
            {
                // MultiThreaded initializes the library so it can be called from several threads.
                Pkcs11 = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, Pkcs11LibraryPath, AppType.MultiThreaded);
                if (Pkcs11 != null)
                {
                    SolviDor.Logging.MetaLogging.Instance().LogDebug("Loaded P11 library");
                }
                else
                {
                    SolviDor.Logging.MetaLogging.Instance().LogError("Failed to load P11 library");
                }
            }
            catch (Exception e)
            {
                SolviDor.Logging.MetaLogging.Instance().LogError("Exception loading P11 library", e);
            }
        }

        /// <summary>
        /// destructor.
        /// </summary>
        ~P11Helper()
        {
            // Exceptions are swallowed here because an exception escaping a finalizer ends the
            // process.
            if (Pkcs11 != null)
            {
                try
                {
                    Pkcs11.Dispose();
                }
                catch
                {
                    // Ignore dispose errors
                }

                Pkcs11 = null;
            }
        }

        /// <summary>
        /// returns the actual library version.
        /// </summary>
        /// <returns>library version.</returns>
        public string version()
        {
            // This asks the loaded library on every call, and returns a fixed text when nothing
            // was loaded.
            return Pkcs11 != null ? Pkcs11.GetInfo().LibraryVersion : "unknown version";
        }

        /// <summary>
        /// Checks if the PKCS11 library was initialized.
        /// </summary>
        /// <returns>true if it is initialized, false otherwise.</returns>
        public bool IsInitialized()
        {
            return Pkcs11 != null;
        }

        /// <summary>
        /// get path of PKCS11 library.
        /// </summary>
        /// <returns>the absolute path of the PKCS11 library.</returns>
        public static string getP11Path()
        {
            // This is the fallback for other platforms. "." is the current working directory, not
            // the application folder.
            string p11location = Path.Combine(".", "asignp11.dll");
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows the library is looked up in the system folder.
                p11location = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "asignp11.dll");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // On Linux the install location is fixed and does not depend on the working
                // directory.
                p11location = Path.Combine("/usr/lib", "libASignP11.so");
            }

            SolviDor.Logging.MetaLogging.Instance().LogDebug("P11 lib: " + p11location);
            return p11location;
        }

        /// <summary>
        /// refresh of PKCS11 library.
        /// </summary>
        public void refresh()
        {
            SolviDor.Logging.MetaLogging.Instance().LogDebug("Refresh P11 library");
            InitP11();
        }

        /// <summary>
        /// returns a list of the found slots.
        /// </summary>
        /// <param name="onlyWithToken">only slots with a token present.</param>
        /// <returns>list of slots.</returns>
        public List<ISlot> LoadSlotList(bool onlyWithToken = false)
        {
            // Here true means only slots with a token. The private GetSlotList uses the opposite
            // meaning for its flag.
            SlotsType stype = onlyWithToken ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent;
            // This needs a loaded library; a null Pkcs11 throws here, so check IsInitialized
            // first.
            return Pkcs11.GetSlotList(stype);
        }

        /// <summary>
        /// Checks is a card with the specified serial number is present.
        /// </summary>
        /// <param name="serialNumber">The serial number of the card.</param>
        /// <returns>True if the card is present.</returns>
        public bool CheckCard(string serialNumber)
        {
            return CheckCard(Pkcs11, serialNumber);
        }

        /// <summary>
        /// enum for certifcate types.
        /// </summary>
        public enum CERT_TYPE
        {
            /// <summary>
            /// Encryption.
            /// </summary>
            ENC,

            /// <summary>
            /// signature.
            /// </summary>
            SIG,
        }

        /// <summary>
        /// GethCertificate for a card specified by the <paramref name="serialNumber"/>.
        /// </summary>
        /// <param name="serialNumber">the card serial number.</param>
        /// <param name="certType">Type of the certificate.</param>
        /// <param name="certDataB64">(out) b64 encoded certificate.</param>
        /// <returns>Operation sucessful.</returns>
        public bool GetCertificate(string serialNumber, CERT_TYPE certType, out string certDataB64)
        {
            // If no present token has this serial, the slot is null and the call below returns
            // false.
            var slot = GetTokenWithSerialNumber(Pkcs11, serialNumber, certType);

            return GetCertificateForSlot(slot, certType, out certDataB64);
        }

        /// <summary>
        /// loads a certificate of a specific slot.
        /// </summary>
        /// <param name="slot">slot.</param>
        /// <param name="certType">type of the certificate.</param>
        /// <param name="certDataB64">certificate as base64.</param>
        /// <returns>operation sucessful or not.</returns>
        public bool GetCertificateForSlot(ISlot slot, CERT_TYPE certType, out string certDataB64)
        {
            // The out value stays null on every early return.
            certDataB64 = null;

            if (slot == null)
            {
                return false;
            }

            try
            {
                // Only objects stored on the token match, not session objects.
                var certAttribs = new List<IObjectAttribute>()
                {
                    Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                };

                if (certType == CERT_TYPE.SIG)
                {
                    certAttribs.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, "C.CH.SIG"));
                }
                else if (certType == CERT_TYPE.ENC)
                {
                    certAttribs.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, "C.CH.EKEY"));
                }
                else
                {
                    // Any value other than SIG or ENC has no certificate label and gives false.
                    return false;
                }

                using (var sess = slot.OpenSession(SessionType.ReadOnly))
                {
                    // Single throws when the label matches no object or more than one. The catch
                    // below turns both cases into false.
                    List<IObjectHandle> objects = sess.FindAllObjects(certAttribs);
                    var attribList = new List<CKA>() { CKA.CKA_VALUE };
                    IObjectHandle handle = objects.Single();
                    // attrs has one entry per requested attribute, in the order of attribList.
                    List<IObjectAttribute> attrs = sess.GetAttributeValue(handle, attribList);
                    // If the value cannot be read, the method still returns true and certDataB64
                    // stays null, so callers must handle null on success.
                    if (!attrs[0].CannotBeRead)
                    {
                        var value = attrs[0].GetValueAsByteArray();
                        // A null value yields an empty string rather than null.
                        certDataB64 = value != null ? Convert.ToBase64String(value) : string.Empty;
                    }

                    // The session is closed explicitly, and the using block then disposes it.
                    sess.CloseSession();
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if a DNIE key (signing of encryption) is present for a specific card.
        /// </summary>
        /// <param name="serialNumber">the serial number of the card.</param>
        /// <param name="certType">type of the certificate.</param>
        /// <returns>true if present, false otherwise.</returns>
        public bool HasSigningAttribute(string serialNumber, CERT_TYPE certType)
        {
            var slot = GetTokenWithSerialNumber(Pkcs11, serialNumber, certType);

            if (slot == null)
            {
                // No present token with this serial gives false.
                return false;
            }

            try
            {
                var hasSigningOp = false;
                using (var sess = slot.OpenSession(SessionType.ReadOnly))
                {
                    var objAttribs = new List<IObjectAttribute>()
                    {
                        Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                        Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                    };

                    // The template has no label, so all private keys on the token are fetched and
                    // filtered by label in the loop.
                    var objects = sess.FindAllObjects(objAttribs);
                    var attribList = new List<CKA>() { CKA.CKA_SIGN, CKA.CKA_LABEL };
                    foreach (var o in objects)
                    {
                        // attrs[0] is CKA_SIGN and attrs[1] is CKA_LABEL, matching attribList.
                        var attrs = sess.GetAttributeValue(o, attribList);
                        var label = attrs[1].GetValueAsString();
                        // For both types, a key with the right label counts only if CKA_SIGN is
                        // set.
                        var canSign = attrs[0].GetValueAsBool();

                        // only return true if the label matches exactly
                        if (certType == CERT_TYPE.SIG && (label.Equals("SK.CH.SIG") && canSign))
                        {
                            hasSigningOp = true;
                            break;
                        }
                        else if (certType == CERT_TYPE.ENC && (label.Equals("SK.CH.EKEY") && canSign))
                        {
                            hasSigningOp = true;
                            break;
                        }
                    }

                    sess.CloseSession();
                    // Returning inside the using block still disposes the session.
                    return hasSigningOp;
                }
            }
            catch (Exception)
            {
            }

            // This is also reached when any PKCS#11 call throws; that error is not logged.
            return false;
        }

        /// <summary>
        /// Loads the infobox and parses it.
        /// </summary>
        /// <param name="slot">The ISlot object of the card.</param>
        /// <param name="parser">(out) the output of the parsed infobox data.</param>
        /// <returns>Operation succesful.</returns>
        public bool LoadInfobox(ISlot slot, out InfoboxParser parser)
        {
            // The parser is created before the try so the out parameter is non-null even when
            // false is returned.
            parser = new InfoboxParser();
            try
            {
                byte[] infoboxData;
                // The main infobox is the data object labelled "INFOBOX".
                if (!LoadInfoboxData(slot, "INFOBOX", out infoboxData))
                {
                    return false;
                }

                if (!parser.ParseInfoboxData(infoboxData))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decryption of infobox tags.
        /// </summary>
        /// <param name="slot">the token the tag is stored on.</param>
        /// <param name="tag">tag name.</param>
        /// <param name="data">content of tag.</param>
        /// <returns>operation sucessfull or not.</returns>
        public bool DecryptInfoboxTag(ISlot slot, string tag, out byte[] data)
        {
            data = null;
            // The tag is used as the data object label, and the bytes come back as stored on the
            // token. The method can return true with null data when no object has that label.
            if (!LoadInfoboxData(slot, tag, out data))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the raw infobox data (raw format).
        /// </summary>
        /// <param name="slot">The ISlot object of the card.</param>
        /// <param name="label">Label of requested data.</param>
        /// <param name="infoboxData">(out) the raw data.</param>
        /// <returns>Operation succesful.</returns>
        private bool LoadInfoboxData(ISlot slot, string label, out byte[] infoboxData)
        {
            infoboxData = null;

            if (slot == null)
            {
                return false;
            }

            try
            {
                using (var sess = slot.OpenSession(SessionType.ReadOnly))
                {
                    var objAttrib = new List<IObjectAttribute>()
                    {
                        Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_DATA),
                        Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label),
                    };

                    // There is no CKA_TOKEN criterion, so session objects with the label match as
                    // well.
                    var objects = sess.FindAllObjects(objAttrib);
                    var attribList = new List<CKA>() { CKA.CKA_VALUE };
                    // The first object with a non-null value wins; later matches are ignored.
                    foreach (var o in objects)
                    {
                        var attrs = sess.GetAttributeValue(o, attribList);
                        var value = attrs[0].GetValueAsByteArray();
                        if (value != null)
                        {
                            infoboxData = new byte[value.Length];
                            value.CopyTo(infoboxData, 0);
                            break;
                        }
                    }

                    sess.CloseSession();
                }
            }
            catch (Exception e)
            {
                SolviDor.Logging.MetaLogging.Instance().LogError("Exception in LoadInfoboxData", e);
                return false;
            }

            // This also returns true when nothing matched; infoboxData is null in that case.
            return true;
        }

        /// <summary>
        /// Helper method to create X509 certificate out of bae64 encoded certificate
        /// (false if problem encountered).
        /// </summary>
        /// <param name="certB64">b64 encoded cert.</param>
        /// <returns>the X509 Certificate.</returns>
        private X509Certificate getCert(string certB64)
        {
            // Empty text, bad base64 or an unparsable certificate give null instead of an
            // exception, so one bad certificate does not stop the slot listing.
            X509Certificate cert = null;
            if (string.IsNullOrEmpty(certB64))
            {
                return null;
            }

            try
            {
                cert = new X509Certificate(Convert.FromBase64String(certB64));
            }
            catch (Exception)
            {
                return null;
            }

            return cert;
        }

        /// <summary>
        /// get list of <see cref="SlotDataEx"/> slot description (descriptions of C.ds and others do not have a token).
        /// </summary>
        /// <param name="withOrWithoutTokenPresent">include ones without token?</param>
        /// <returns>a list of slot descriptions.</returns>
        public List<string> GetSlotDescriptions(bool withOrWithoutTokenPresent = true)
        {
            List<string> retList = new List<string>();
            try
            {
                // The flag is passed through unchanged, so true includes slots without a token.
                foreach (var s in GetSlotList(Pkcs11, withOrWithoutTokenPresent))
                {
                    var si = s.GetSlotInfo();
                    // Slots whose description begins with "solvidor", in any letter case, are
                    // dropped.
                    if (!si.SlotDescription.ToLower().StartsWith("solvidor"))
                    {
                        retList.Add(si.SlotDescription);
                    }
                }
            }
            catch (Exception)
            {
            }

            // After an error, the slots gathered so far are still returned.
            return retList;
        }

        /// <summary>
        /// Gets all detected slots; note: in special cases when for one slot multiple tokens are detected, only the token
        /// with serialnumber is representatitive (other are hidden); otherwise we have to enable UpdateInfobox for all card detected.
        /// </summary>
        /// <returns>list with <see cref="SlotDataEx"/>.</returns>
        public List<SlotDataEx> GetSlotExList()
        {
            // Only slots with a token present are read. Of those, only tokens whose serial number
            // is exactly 16 digits are kept; the others are skipped without a log entry.
            return GetSlotList(Pkcs11, false)
                .Where(s => { ITokenInfo? ti = s.GetTokenInfo(); return ti.SerialNumber.All(c => char.IsDigit(c)) && ti.SerialNumber.Length == 16; })
                .Select(s =>
                {
                    SolviDor.Logging.MetaLogging.Instance().LogDebug("Getting slot info");
                    var slotInfo = s.GetSlotInfo();
                    SolviDor.Logging.MetaLogging.Instance().LogDebug($"Slot ID: {s.SlotId}");
                    var tokenInfo = s.GetTokenInfo();
                    string? sigB64;
                    // The return values are ignored. A failed read leaves null or empty text,
                    // which getCert maps to a null certificate.
                    GetCertificateForSlot(s, CERT_TYPE.SIG, out sigB64);
                    string? encB64;
                    GetCertificateForSlot(s, CERT_TYPE.ENC, out encB64);
                    X509Certificate sigcert = getCert(sigB64);
                    X509Certificate enccert = getCert(encB64);
                    return getSlotEx(slotInfo, tokenInfo, sigcert, enccert);
                })
                .ToList();
        }

        /// <summary>
        /// Gets a <see cref="SlotDataEx"/> object that represents a slot and its Token.
        /// </summary>
        /// <param name="slotInfo">token.</param>
        /// <param name="tokenInfo">slot.</param>
        /// <param name="sigcert">sigcert.</param>
        /// <param name="enccert">enc cett.</param>
        /// <returns>the <see cref="SlotDataEx"/>.</returns>
        private SlotDataEx getSlotEx(ISlotInfo slotInfo, ITokenInfo tokenInfo, X509Certificate sigcert, X509Certificate enccert)
        {
            // The flags start at these defaults and are switched per token type below.
            var retSlot = new SlotDataEx
            {
                slotid = (int)slotInfo.SlotId,
                slotDescription = slotInfo.SlotDescription,
                label = tokenInfo.Label,
                model = tokenInfo.Model,
                serialnumber = tokenInfo.SerialNumber,
                sigCert = sigcert,
                encCert = enccert,
                unlockEncPin = true,
                hasInfobox = false,
                certUpdate = false,
                tokenType = SlotDataEx.TokenType.UNKNOWN,
            };

            // use the model as label
            retSlot.label = retSlot.model;

            // mind the ordering: first replace labels, then check known tokentypes
            // acos2
            if (retSlot.model.StartsWith("ACOS-ID"))
            {
                retSlot.tokenType = SlotDataEx.TokenType.ACOSID;
                retSlot.hasInfobox = true;
                retSlot.certUpdate = true;
            }

            // cardos 5.3
            else if (retSlot.model.StartsWith("CardOS 5.3"))
            {
                retSlot.tokenType = SlotDataEx.TokenType.CARDOS53;
                retSlot.hasInfobox = true;
                retSlot.certUpdate = true;
            }

            // special case e-cards
            else if (tokenInfo.Label.StartsWith("a.sign premium e"))
            {
                // This uses the token label, since retSlot.label already holds the model. An
                // e-card with an unlisted model stays UNKNOWN and keeps the model as its label.
                if (retSlot.model.StartsWith("ATOS 5.3"))
                {
                    retSlot.tokenType = SlotDataEx.TokenType.ECARDG04;
                    // Only the G4 e-card turns off unlocking of the encryption PIN.
                    retSlot.unlockEncPin = false;
                    retSlot.hasInfobox = true;
                    retSlot.label = "e-Card G4";
                }
                else if (retSlot.model.StartsWith("Starcos SPK 3.4+"))
                {
                    // This branch must stay before the "Starcos SPK 3.4" test, because that prefix
                    // also matches "Starcos SPK 3.4+".
                    retSlot.tokenType = SlotDataEx.TokenType.ECARDG03B;
                    retSlot.hasInfobox = true;
                    retSlot.label = "e-Card G3B";
                }
                else if (retSlot.model.StartsWith("Starcos SPK 3.4"))
                {
                    retSlot.tokenType = SlotDataEx.TokenType.ECARDG03A;
                    retSlot.hasInfobox = true;
                    retSlot.label = "e-Card G3A";
                }
                else if (retSlot.model.StartsWith("Starcos SPK 3.1"))
                {
                    retSlot.tokenType = SlotDataEx.TokenType.ECARDG02;
                    retSlot.hasInfobox = true;
                    retSlot.label = "e-Card G2";
                }
            }

            // EMV prozed
            else if (retSlot.model.StartsWith("ACOS EMV-A05"))
            {
                retSlot.tokenType = SlotDataEx.TokenType.ACOS05;
                retSlot.hasInfobox = true;
            }

            // EMV id
            else if (retSlot.model.StartsWith("ACOS EMV-A04"))
            {
                retSlot.tokenType = SlotDataEx.TokenType.ACOS04;
                retSlot.hasInfobox = true;
            }

            // EMV banking
            else if (retSlot.model.StartsWith("ACOS EMV-A03"))
            {
                // Banking cards get a type, but no infobox and no certificate update.
                retSlot.tokenType = SlotDataEx.TokenType.ACOS03;
            }

            return retSlot;
        }

        /// <summary>
        ///  Helper method to find out if a card with a specific serialnumber is inserted.
        /// </summary>
        /// <param name="pkcs11">P11 provider.</param>
        /// <param name="serialNumber">the serialnumber.</param>
        /// <returns>true if card found, false otherwise.</returns>
        private bool CheckCard(IPkcs11Library pkcs11, string serialNumber)
        {
            ISlot? slot = null;

            slot = GetTokenWithSerialNumber(pkcs11, serialNumber, CERT_TYPE.ENC);
            if (slot == null)
            {
                return false;
            }

            // Slot and token info are read again after the lookup, so the result reflects the card
            // state at this point.
            ISlotInfo si = slot.GetSlotInfo();
            ITokenInfo ti = slot.GetTokenInfo();

            return (si.SlotFlags.TokenPresent && ti.SerialNumber.Equals(serialNumber));
        }

        /// <summary>
        /// Helper method to find a token (specified by the slot) with specified serialnumber.
        /// </summary>
        /// <param name="pkcs11">P11 provider.</param>
        /// <param name="serialNumber">the card serialnumber.</param>
        /// <param name="certType">type of the certificate.</param>
        /// <returns>the slot (null if not found).</returns>
        private ISlot? GetTokenWithSerialNumber(IPkcs11Library pkcs11, string serialNumber, CERT_TYPE certType)
        {
            // Only slots with a token present are listed. The first slot whose serial matches
            // exactly is returned.
            foreach (var s in GetSlotList(pkcs11))
            {
                var si = s.GetSlotInfo();
                var ti = s.GetTokenInfo();
                // The comparison is exact and case-sensitive.
                if (si.SlotFlags.TokenPresent && ti.SerialNumber.Equals(serialNumber))
                {
                    return s;
                }
            }

            return null;
        }

        /// <summary>
        /// Helper method to load the names of all slots connected.
        /// </summary>
        /// <param name="pkcs11">P11 provider.</param>
        /// <param name="withOrWithoutTokenPresent">include ones without token?</param>
        /// <returns>List of slot names.</returns>
        private List<ISlot> GetSlotList(IPkcs11Library pkcs11, bool withOrWithoutTokenPresent = false)
        {
            // Here true includes empty slots, the reverse of the flag in the public LoadSlotList.
            var slotsType = withOrWithoutTokenPresent ? SlotsType.WithOrWithoutTokenPresent : SlotsType.WithTokenPresent;
            return pkcs11.GetSlotList(slotsType);
        }

        /// <summary>
        /// Save infobox to token.
        /// </summary>
        /// <param name="slot">token.</param>
        /// <param name="label">data to be saved.</param>
        /// <param name="encrypt">data encrypted?.</param>
        /// <returns>if operation sucessful.</returns>
        public bool SaveInfobox(ISlot slot, string label, bool encrypt)
        {
            // label names the data object to update; encrypt is written as its CKA_PRIVATE flag.
            if (slot == null)
            {
                return false;
            }

            try
            {
                // A read-write session is required for SetAttributeValue.
                using (var sess = slot.OpenSession(SessionType.ReadWrite))
                {
                    var objAttrib = new List<IObjectAttribute>()
                    {
                        Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_DATA),
                        Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label),
                    };

                    var objects = sess.FindAllObjects(objAttrib);
                    var attribList = new List<CKA>() { CKA.CKA_VALUE };
                    byte[] writeData = null;

                    // When no object carries the label, nothing is created and true is still
                    // returned.
                    if (objects.Count > 0)
                    {
                        // Only the first matching object is changed.
                        IObjectHandle handle = objects.First();
                        var attrs = sess.GetAttributeValue(handle, attribList);
                        var value = attrs[0].GetValueAsByteArray();
                        if (value != null)
                        {
                            writeData = new byte[value.Length];
                            value.CopyTo(writeData, 0);
                        }

                        if (writeData != null)
                        {
                            // The current value is written back unchanged together with the new
                            // private flag.
                            var updateAttributes = new List<IObjectAttribute>()
                        {
                            Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, writeData),
                            Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, encrypt),
                        };

                            sess.SetAttributeValue(handle, updateAttributes);
                        }
                    }

                    sess.CloseSession();
                }
            }
            catch (Exception e)
            {
                SolviDor.Logging.MetaLogging.Instance().LogError("Exception in LoadInfoboxData", e);
                return false;
            }

            return true;
        }
    }
}
