/*
 * Converts an identification record between public fields and an "ident" XML document, in both
 * directions. Create checks that both names are present and fills derived values from legacy
 * fields: the binding value, the address lines and the success response URL. It then writes each
 * nonblank field as a child element, along with archdata, custom and officerproperties sections,
 * and returns the serialized text. Parse loads text or a document, reads direct children of the
 * first ident element through the TryGetValue helpers, and rejects missing required values unless
 * IgnoreParseError is set. InternalHelper backs the Process property.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SolviDor.DataEncoding;
using SolviDor.Logging;
using SolviDor.Xml;
using System.Net;
using System.Text;
using System.Xml;
namespace SolviDor.InternalIdentRecord
{
    /// <summary>
    /// Holds the name-to-process mapping that InternalIdentRecord.Process reads.
    /// </summary>
    static class InternalHelper
    {
        /// <summary>
        /// Tests name first, and falls back to the legacy BindTo value only when name is null or
        /// whitespace. Each comparison ignores case, so "MOBILE" and "mobile" both match. Both
        /// "mobile" and "SolviDorQES" give SolviDorQES. Any other text, or null on both sides,
        /// falls through to Unknown, because a null string never compares equal to a literal.
        /// </summary>
        public static eProcess NameToType(string name, string BindTo)
        {
            // BindTo is deprecated, use process.
            if (string.IsNullOrWhiteSpace(name))
                name = BindTo;

            if (string.Compare(name, "mobile", true) == 0)
                return eProcess.SolviDorQES;
            if (string.Compare(name, "SolviDorQES", true) == 0)
                return eProcess.SolviDorQES;
            if (string.Compare(name, "EuIdentity", true) == 0)
                return eProcess.EuIdentity;
            if (string.Compare(name, "WebId", true) == 0)
                return eProcess.WebId;
            if (string.Compare(name, "Seal", true) == 0)
                return eProcess.Seal;
            if (string.Compare(name, "TestCaQES", true) == 0)
                return eProcess.TestCaQES;
            if (string.Compare(name, "ShortLived", true) == 0)
                return eProcess.ShortLived;
            if (string.Compare(name, "TestShortLived", true) == 0)
                return eProcess.TestShortLived;
            if (string.Compare(name, "acos", true) == 0)
                return eProcess.Acos;
            return eProcess.Unknown;
        }
    }

    /// <summary>
    /// Mutable record that Create reads from and Parse overwrites in place. The constructor sets
    /// most strings to "" so that Create and ConvertToAddressLine can read Length without null
    /// checks. The values -1 and DateTime.MinValue mark numbers and dates that are unset.
    /// </summary>
    public class InternalIdentRecord
    {
        /// <summary>
        /// Parse reads this from an optional Name element, but Create never writes it.
        /// </summary>
        public string Name;

        public string GivenName;
        public string FamilyName;
        public string Title;
        /// <summary>
        /// MinValue means unset. Create writes it as "0001-01-01", and Parse rejects a date that
        /// parses back to MinValue unless IgnoreParseError is set.
        /// </summary>
        public DateTime DateOfBirth;
        public string PlaceOfBirth;
        public string PhoneNumber;
        public string EMailAddress;

        public string IdMethod;
        public string IdType;
        public string IdNumber;
        public string IdNation;
        public string IdIssueDate;
        public string IdValidToDate;
        public string IdAuthority;

        /// <summary>
        /// Initialized to -1 and not touched by Create or Parse.
        /// </summary>
        public int RetCode;
        /// <summary>
        /// Defaults to -1. Create still writes "-1" because the text is not blank, and Parse also
        /// falls back to -1 when the element is missing or not numeric.
        /// </summary>
        public int SexCode;
        /// <summary>
        /// Create writes only the yyyy-MM-dd part, so the time of day does not survive a
        /// Create/Parse round trip.
        /// </summary>
        public DateTime SignTime;

        public string AddressLine1;
        public string AddressLine2;
        public string AddressLine3;
        public string AddressLine4;
        public string CountryCode; // country.Alpha2_Code, ISO 3166
        public string PostalCode; // PLZ

        public string RoReference;
        /// <summary>
        /// Create writes "self" for SELF and "ro" for every other value, while Parse maps "fon" to
        /// FON. A FON record is therefore written back as "ro".
        /// </summary>
        public IdentRecordType IdentRecordType;

        /// <summary>
        /// Create passes each entry through a DecimalEncoding decode/encode round trip before
        /// writing it as an archdata item. Parse appends to this list without clearing it.
        /// </summary>
        public List<string> ArchData = new List<string>();
        public string ResponseUrlSuccess;
        public string ResponseUrlError;

        /// <summary>
        /// Parse sets this to the XML it read. Only derived classes can assign it.
        /// </summary>
        public string RawString { get; protected set; }

        /// <summary>
        /// When this is blank, Create and Parse derive it and BindingType from the legacy Binding_*
        /// fields through ConvertToBindingValue.
        /// </summary>
        public string BindingValue;
        /// <summary>
        /// Written as its integer value through the int AppendNode overload.
        /// </summary>
        public eBindingType BindingType = eBindingType.Unknown;

        /// <summary>
        /// Process reads this first and uses the obsolete BindTo only when this is blank.
        /// </summary>
        public string ProcessName;

        public string Design;

        public string Language;

        /// <summary>
        /// ProdId and Company are written only when greater than zero, so both the -1 default and 0
        /// are omitted.
        /// </summary>
        public int ProdId;
        public int Company;

        /// <summary>
        /// Serialized as value elements carrying a Name attribute. An entry with a blank value
        /// produces no element, so its key is lost on output.
        /// </summary>
        public Dictionary<string, string> Custom = new Dictionary<string, string>();

        public Dictionary<string, string> OfficerProperties = new Dictionary<string, string>();

        /// <summary>
        /// Create writes this Base64-encoded as the first archdata item. Parse does not restore it,
        /// and that item comes back as an entry of ArchData instead.
        /// </summary>
        public string SignedXml;

        public string SignerCin;

        public string SignerCsn;

        /// <summary>
        /// Backing field for TestCa. Parse assigns it directly, bypassing the setter.
        /// </summary>
        bool m_TestCa;

        /// <summary>
        /// When true, Parse keeps going past missing or invalid required values and leaves the
        /// defaults or empty strings in place.
        /// </summary>
        public bool IgnoreParseError;

        /// <summary>
        /// -1 means unset, and Create writes it only when it is zero or above.
        /// </summary>
        public int RoId;

        /// <summary>
        /// Starts as null rather than "". Parse requires it unless IgnoreParseError is set, taking
        /// it from the SigningCertificateSerial element or else from the SignCertificate element.
        /// </summary>
        public string SigningCertificateSerial;

        public string SigningCertificate;

        /// <summary>
        /// Assigning false does nothing, so once this is true only the constructor or Parse can
        /// clear it.
        /// </summary>
        public bool TestCa
        {
            set
            {
                if (value)
                {
                    m_TestCa = true;
                }
            }

            get { return m_TestCa; }
        }

        /// <summary>
        /// Recomputed on every read from ProcessName, with the legacy BindTo as fallback.
        /// </summary>
        public eProcess Process
        {
            get { return InternalHelper.NameToType(ProcessName, BindTo); }
        }

        /// <summary>
        /// Create reads BindTo.Length, so this must not be null. The constructor sets it to "".
        /// </summary>
        [Obsolete("use ProcessName or BindingType")]
        public string BindTo;

        [Obsolete("ServerIdentication is deprecated, please use ServerIdentification instead.")]
        public string ServerIdentication;

        [Obsolete("use ResponseUrlSuccess or ResponseUrlError")] public string ServerToken;
        [Obsolete("use ResponseUrlSuccess or ResponseUrlError")] public string ResponseUrl;
        [Obsolete("use ResponseUrlSuccess or ResponseUrlError")] public string ServerIdentification;

        [Obsolete("Use AddressLine4")]
        public string CountryName;  //ahErweitCountryName
        [Obsolete("Use AddressLine4")]
        public string Municipality;    //ahErweitMunicipality
        [Obsolete("Use AddressLine3")]
        public string StreetName;   //ahErweitStreetName
        [Obsolete("Use AddressLine3")]
        public string BuildingNumber;   //ahErweitBuildingNumber
        [Obsolete("Use AddressLine3")]
        public string PostalUnit;   //ahErweitPostalUnit
        [Obsolete("Use AddressLine3")]
        public string DoorNumber;   //ahErweitDoorNumber

        [Obsolete("removed")] public string AccountBankCode;
        [Obsolete("removed")] public string AccountNumber;
        [Obsolete("removed")] public string AccountInformation;
        [Obsolete("removed")] public string BIC;

        [Obsolete("removed")] public string IBAN;
       
        [Obsolete("use BindingValue")] public string Binding_MobileNumber;

        [Obsolete("use BindingValue")] public string Binding_CINCSN;

        [Obsolete("use BindingValue")] public string Binding_CardSequenceNumber;

        [Obsolete("use BindingValue")] public string Binding_AcosExtCardNumber;

        [Obsolete("use BindingValue")] public string Binding_ExtCardNumber;

        [Obsolete("use BindingValue")] public string Binding_Bestellnummer;

        [Obsolete("unused")] public string HomeZIP;

        /// <summary>
        /// Looks only at BindTo and ignores ProcessName. It gives Mobile or Acos for the matching
        /// names, ignoring case, and Unknown for anything else.
        /// </summary>
        [Obsolete("Use ProcessType")]
        public Binding Binding
        {
            get
            {
                if (string.Compare(BindTo, "mobile", true) == 0)
                    return Binding.Mobile;
                if (string.Compare(BindTo, "acos", true) == 0)
                    return Binding.Acos;
                return Binding.Unknown;
            }
        }

        //older public API was set/get on string
        public bool SetDateOfBirthString(string value)
        {
            // Parses with the invariant culture. Blank or unparsable text yields MinValue, which
            // returns false and leaves DateOfBirth unchanged; unparsable text is also logged.
            var dt = GetDateTimeFromSignTime(value);
            if (dt <= DateTime.MinValue) return false;

            DateOfBirth = dt;
            return true;
        }

        /// <summary>
        /// Returns "" instead of null when no serial is set.
        /// </summary>
        [Obsolete("SignCertificate is deprecated, please use SigningCertificateSerial or SigningCertificate instead.")]
        public string SignCertificate {
            get
            {
                return SigningCertificateSerial ?? "";
            }
        }

        /// <summary>
        /// Every field Create reads through Length or string methods gets a non-null value here.
        /// BindingValue, ProcessName, Design and Language stay null, which AppendNode treats as
        /// blank and skips.
        /// </summary>
        public InternalIdentRecord()
        {
            GivenName = "";
            FamilyName = "";
            Name = "";
            Title = "";
            DateOfBirth = DateTime.MinValue;
            PlaceOfBirth = "";
            PhoneNumber = "";
            EMailAddress = "";
            IdType = "";
            IdNumber = "";
            IdNation = "";
            IdIssueDate = "";
            IdAuthority = "";
            IdMethod = "";
            IdValidToDate = "";
            ArchData.Clear();
            RetCode = -1;
            SexCode = -1;
            SignTime = DateTime.MinValue;
            // Kept null. The SignCertificate getter turns this into "", and Create tests it with
            // IsNullOrWhiteSpace.
            SigningCertificateSerial = null;
            SigningCertificate = "";

            CountryCode = "";
            PostalCode = "";
            AddressLine1 = "";
            AddressLine2 = "";
            AddressLine3 = "";
            AddressLine4 = "";

            RoReference = "";
            IdentRecordType = IdentRecordType.RO;

            ProdId = -1;
            Company = -1;

            SignedXml = "";

            SignerCin = "";
            SignerCsn = "";
            RoId = -1;

            Custom = new Dictionary<string, string>();
            OfficerProperties = new Dictionary<string, string>();

            IgnoreParseError = false;
            RawString = "";
            m_TestCa = false;
            
            ResponseUrlSuccess = "";
            ResponseUrlError = "";
            
            BindTo = "";
            CountryName = "";
            Municipality = "";
            StreetName = "";
            BuildingNumber = "";
            PostalUnit = "";
            DoorNumber = "";
            Binding_MobileNumber = "";
            Binding_CINCSN = "";
            Binding_AcosExtCardNumber = "";
            Binding_ExtCardNumber = "";
            Binding_Bestellnummer = "";
            AccountBankCode = "";
            AccountNumber = "";
            AccountInformation = "";
            BIC = "";
            IBAN = "";
            ServerToken = "";
            ServerIdentification = "";
            ResponseUrl = "";
        }

        /// <summary>
        /// Returns null without building anything when either name is blank. Otherwise it returns
        /// the XML text. It also changes the record itself: it HTML-decodes the names, turns a
        /// blank PlaceOfBirth into "", and fills BindingValue, the address lines and
        /// ResponseUrlSuccess.
        /// </summary>
        public string Create()
        {
            if (string.IsNullOrWhiteSpace(FamilyName))
                return null;
            if (string.IsNullOrWhiteSpace(GivenName))
                return null;

            // Decoding happens only when an ampersand sits at index 1 or later. For example,
            // "A&amp;B" is stored back into the field as "A&B".
            if (FamilyName.IndexOf("&") > 0)
            {
                FamilyName = WebUtility.HtmlDecode(FamilyName);
            }
            if (GivenName.IndexOf("&") > 0)
            {
                GivenName = WebUtility.HtmlDecode(GivenName);
            }
            // IsNullOrWhiteSpace also catches null, so the IndexOf call below never sees a null
            // PlaceOfBirth.
            if (string.IsNullOrWhiteSpace(PlaceOfBirth))
                PlaceOfBirth = string.Empty;
            else if (PlaceOfBirth.IndexOf("&") > 0)
            {
                PlaceOfBirth = WebUtility.HtmlDecode(PlaceOfBirth);
            }

            SafeXmlDocument d = new SafeXmlDocument();

            XmlDeclaration decl = d.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement root = d.CreateElement("ident");

            // The document has no element yet, so DocumentElement is null and InsertBefore appends
            // the declaration. The root appended next therefore follows the declaration.
            d.InsertBefore(decl, d.DocumentElement);
            d.AppendChild(root);

            XmlAttribute type = d.CreateAttribute("type");
            switch (IdentRecordType)
            {
                case IdentRecordType.SELF:
                    type.Value = "self";
                    break;
                default:
                    type.Value = "ro";
                    break;
            }
            root.Attributes.Append(type);

            // Only a nonempty BindTo becomes an attribute, which Parse reads back into BindTo.
            if (BindTo.Length > 0)
            {
                XmlAttribute bindto = d.CreateAttribute("BindTo");
                bindto.Value = BindTo;
                root.Attributes.Append(bindto);
            }

            // AppendNode skips null or whitespace values, so blank fields produce no element, and
            // Parse's GetOpt turns a missing element back into "".
            AppendNode(root, "GivenName", GivenName);
            AppendNode(root, "FamilyName", FamilyName);
            AppendNode(root, "Title", Title);
            AppendNode(root, "SexCode", SexCode.ToString());
            // An unset DateOfBirth is written as "0001-01-01", which strict Parse rejects.
            AppendNode(root, "DateOfBirth", DateOfBirth.ToString("yyyy-MM-dd"));
            AppendNode(root, "PlaceOfBirth", PlaceOfBirth);
            AppendNode(root, "PhoneNumber", PhoneNumber);
            AppendNode(root, "EMailAddress", EMailAddress);

            // Deriving before writing lets a record that only has legacy Binding_* fields still
            // carry BindingValue and BindingType.
            if (string.IsNullOrWhiteSpace(BindingValue))
                ConvertToBindingValue();
            AppendNode(root, "BindingValue", BindingValue);
            AppendNode(root, "BindingType", (int)BindingType);

            AppendNode(root, "IdType", IdType);
            AppendNode(root, "IdNumber", IdNumber);
            AppendNode(root, "IdNation", IdNation);
            AppendNode(root, "IdIssueDate", IdIssueDate);
            AppendNode(root, "IdAuthority", IdAuthority);
            AppendNode(root, "IdMethod", IdMethod);
            AppendNode(root, "IdValidToDate", IdValidToDate);

            AppendNode(root, "CountryCode", CountryCode);
            AppendNode(root, "PostalCode", PostalCode);

            // The first block writes the address lines exactly as they were set.
            AppendNode(root, "AddressLine1", AddressLine1);

            AppendNode(root, "AddressLine2", AddressLine2);

            AppendNode(root, "AddressLine3", AddressLine3);

            AppendNode(root, "AddressLine4", AddressLine4);

            if (string.IsNullOrWhiteSpace(AddressLine1) &&
                string.IsNullOrWhiteSpace(AddressLine3) &&
                string.IsNullOrWhiteSpace(AddressLine4))
                ConvertToAddressLine();

            // Writes the lines after any derivation. If the lines were already set, the same
            // values appear a second time; Parse's SelectSingleNode reads the first element with a
            // given name.
            AppendNode(root, "AddressLine1", AddressLine1);
            AppendNode(root, "AddressLine2", AddressLine2);
            AppendNode(root, "AddressLine3", AddressLine3);
            AppendNode(root, "AddressLine4", AddressLine4);

            // bool.ToString gives "True" or "False", which GetOptBoolean matches without regard to
            // case.
            AppendNode(root, "TestCa", TestCa.ToString());



            AppendNode(root, "SigningCertificate", SigningCertificate);
            if (!string.IsNullOrWhiteSpace(SigningCertificateSerial))
            {
                AppendNode(root, "SigningCertificateSerial", SigningCertificateSerial);
            }
            // The SignCertificate element carries SigningCertificate's value. When no
            // SigningCertificateSerial element exists, Parse uses this element as the serial.
            AppendNode(root, "SignCertificate", SigningCertificate);

            if (RoId >= 0)
                AppendNode(root, "RoId", RoId.ToString());

            AppendNode(root, "SignerCin", SignerCin);
            AppendNode(root, "SignerCsn", SignerCsn);

            // Skipped while unset. Strict Parse then looks for SigningTime and fails if that is
            // missing too.
            if (SignTime > DateTime.MinValue)
            {
                AppendNode(root, "SignTime", SignTime.ToString("yyyy-MM-dd"));
            }
            AppendNode(root, "RoReference", RoReference);

            // Either legacy field being set makes ConvertToResponseUrls overwrite
            // ResponseUrlSuccess before it is written.
            if (!string.IsNullOrWhiteSpace(ServerToken) || !string.IsNullOrWhiteSpace(ResponseUrl))
                ConvertToResponseUrls();

            AppendNode(root, "ResponseUrlSuccess", ResponseUrlSuccess);
            AppendNode(root, "ResponseUrlError", ResponseUrlError);

            if (ProdId > 0)
                AppendNode(root, "ProdId", ProdId.ToString());

            if (Company > 0)
                AppendNode(root, "Company", Company.ToString());

            AppendNode(root, "ProcessName", ProcessName);

            AppendNode(root, "Design", Design);

            AppendNode(root, "Language", Language);

            // The archdata element is always emitted, even when it is empty, because Parse fails
            // on its absence unless IgnoreParseError is set.
            XmlElement nodeArch = d.CreateElement("archdata");
            root.AppendChild(nodeArch);

            // SignedXml must not be null here. After the DecimalEncoding round trip,
            // Encoding.ASCII replaces non-ASCII characters with '?' before the Base64 conversion.
            if (SignedXml.Length > 0)
            {
                string signed = DecimalEncoding.Decode(SignedXml);
                signed = DecimalEncoding.Encode(signed, false);
                AppendNode(nodeArch, "item", Convert.ToBase64String(Encoding.ASCII.GetBytes(signed)));
            }

            // ArchData entries get the same round trip as SignedXml but are written as plain text,
            // after the SignedXml item.
            for (int i = 0; i < ArchData.Count; i++)
            {
                string s = DecimalEncoding.Decode(ArchData[i]);
                s = DecimalEncoding.Encode(s, false);
                AppendNode(nodeArch, "item", s);
            }

            if (Custom.Count > 0)
            {
                XmlElement nodeCustom = d.CreateElement("custom");
                root.AppendChild(nodeCustom);

                foreach (var key in Custom.Keys)
                {
                    // AppendNode returns null for a blank value. In that case no element exists to
                    // carry the Name attribute, so the entry is skipped.
                    var xn = AppendNode(nodeCustom, "value", Custom[key]);

                    if (xn != null)
                    {
                        XmlAttribute attr = d.CreateAttribute("Name");
                        attr.Value = key;
                        xn.Attributes.Append(attr);
                    }
                }

            }

            // Only OfficerProperties is checked for null here; Custom is assumed non-null.
            if ((OfficerProperties != null) && (OfficerProperties.Count > 0))
            {
                XmlElement nodeOfficerprops = d.CreateElement("officerproperties");
                root.AppendChild(nodeOfficerprops);

                foreach (var key in OfficerProperties.Keys)
                {
                    var xn = AppendNode(nodeOfficerprops, "value", OfficerProperties[key]);

                    if (xn != null)
                    {
                        XmlAttribute attr = d.CreateAttribute("Name");
                        attr.Value = key;
                        xn.Attributes.Append(attr);
                    }
                }

            }



            // The legacy fields are written last. Parse reads most of them back, but not the Acos,
            // Ext and Bestellnummer binding fields.
            AppendNode(root, "CountryName", CountryName);
            AppendNode(root, "Municipality", Municipality);
            AppendNode(root, "StreetName", StreetName);
            AppendNode(root, "BuildingNumber", BuildingNumber);
            AppendNode(root, "PostalUnit", PostalUnit);
            AppendNode(root, "DoorNumber", DoorNumber);

            AppendNode(root, "AccountBankCode", AccountBankCode);
            AppendNode(root, "AccountNumber", AccountNumber);
            AppendNode(root, "AccountInformation", AccountInformation);
            AppendNode(root, "Iban", IBAN);
            AppendNode(root, "BIC", BIC);

            AppendNode(root, "Binding_MobileNumber", Binding_MobileNumber);
            AppendNode(root, "Binding_CINCSN", Binding_CINCSN);
            AppendNode(root, "Binding_AcosExtCardNumber", Binding_AcosExtCardNumber);
            AppendNode(root, "Binding_ExtCardNumber", Binding_ExtCardNumber);
            AppendNode(root, "Binding_Bestellnummer", Binding_Bestellnummer);

            AppendNode(root, "ServerToken", ServerToken);
            AppendNode(root, "ResponseUrl", ResponseUrl);
            AppendNode(root, "ServerIdentification", ServerIdentification);

            {
                string strOut = "";

                // The Flush call below pushes the writer's buffered output into the StringWriter
                // before its builder is read.
                using (var sw = new System.IO.StringWriter())
                {
                    using (var writer = XmlWriter.Create(sw))
                    {
                        d.WriteTo(writer);
                        writer.Flush();
                        strOut = sw.GetStringBuilder().ToString();
                    }
                }

                return strOut;
            }
        }

        /// <summary>
        /// With no ServerToken, ResponseUrlSuccess simply takes ResponseUrl. ResponseUrlError is
        /// never changed here.
        /// </summary>
        private void ConvertToResponseUrls()
        {
            if (string.IsNullOrWhiteSpace(ServerToken))
            {
                ResponseUrlSuccess = ResponseUrl;
                return;
            }
            try
            {
                // Adds or replaces a token query parameter. For example, query "a=1" with token
                // "T" becomes "a=1&token=T", and an existing token value is replaced. If
                // UriBuilder or the query handling throws, the catch leaves ResponseUrlSuccess as
                // it was.
                var uriBuild = new UriBuilder(ResponseUrl);
                var parsed = System.Web.HttpUtility.ParseQueryString(uriBuild.Query);
                parsed["token"] = ServerToken;
                uriBuild.Query = parsed.ToString();
                ResponseUrlSuccess = uriBuild.Uri.ToString();

            }
            catch
            {
            }
        }

        /// <summary>
        /// The first nonblank legacy field wins, in this order: mobile number, CINCSN, Acos card
        /// number, ext card number, Bestellnummer. Both card-number fields map to ExtCardNumber. If
        /// all of them are blank, BindingValue and BindingType stay unchanged.
        /// </summary>
        private void ConvertToBindingValue()
        {
            if (!string.IsNullOrWhiteSpace(Binding_MobileNumber))
            {
                BindingValue = Binding_MobileNumber;
                BindingType = eBindingType.MobilePhoneNumber;
            }
            else if (!string.IsNullOrWhiteSpace(Binding_CINCSN))
            {
                BindingValue = Binding_CINCSN;
                BindingType = eBindingType.CINCSN;
            }
            else if (!string.IsNullOrWhiteSpace(Binding_AcosExtCardNumber))
            {
                BindingValue = Binding_AcosExtCardNumber;
                BindingType = eBindingType.ExtCardNumber;
            }
            else if (!string.IsNullOrWhiteSpace(Binding_ExtCardNumber))
            {
                BindingValue = Binding_ExtCardNumber;
                BindingType = eBindingType.ExtCardNumber;
            }
            else if (!string.IsNullOrWhiteSpace(Binding_Bestellnummer))
            {
                BindingValue = Binding_Bestellnummer;
                BindingType = eBindingType.ActivationCode;
            }
        }

        private void ConvertToAddressLine()
        {
            AddressLine1 = GivenName + " " + FamilyName;

            if (AddressLine1.Length > 32) // length >32 is no valid address line any more!
                AddressLine1 = FamilyName;

            if (AddressLine1.Length > 32)
                AddressLine1 = AddressLine1.Substring(0, 32);

            AddressLine2 = "";
            AddressLine3 = "";
            AddressLine4 = "";

            if (StreetName.Length > 0)
            {
                AddressLine3 = StreetName;
            }

            if (BuildingNumber.Length > 0)
            {
                AddressLine3 += " " + BuildingNumber;
            }

            if (PostalUnit.Length > 0)
            {
                AddressLine3 += " " + PostalUnit;
            }

            if (DoorNumber.Length > 0)
            {
                AddressLine3 += " " + DoorNumber;
            }

            if (Municipality.Length > 0)    //ORT
                AddressLine4 = Municipality;
        }

        /// <summary>
        /// Lets numeric values share the blank-skipping string overload. An int's text is never
        /// blank, so its element is always written.
        /// </summary>
        private XmlElement AppendNode(XmlElement root, string name, int value)
        {
            var s = value.ToString();
            return AppendNode(root, name, s);
        }

        /// <summary>
        /// Returns null and adds nothing for a blank value. Otherwise it appends one element
        /// holding a text node and returns that element, so callers can add attributes to it.
        /// </summary>
        private XmlElement AppendNode(XmlElement root, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;

            XmlElement node = root.OwnerDocument.CreateElement(name);
            XmlText text = root.OwnerDocument.CreateTextNode(value);
            node.AppendChild(text);
            root.AppendChild(node);
            return node;
        }

        /// <summary>
        /// Malformed XML is logged and returns false, with no fields changed.
        /// </summary>
        public bool Parse(string record)
        {
            var doc = new SafeXmlDocument();
            doc.PreserveWhitespace = false;
            try
            {
                doc.LoadXml(record);
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("Exception", e);
                return false;
            }

            var b = Parse(doc);
            doc = null;
            // Overwrites the OuterXml that Parse(doc) stored with the caller's original text. This
            // happens even when that parse returned false.
            RawString = record;

            return b;
        }

        /// <summary>
        /// Assigns fields one after another. A false return therefore leaves every field set before
        /// the failing check already overwritten.
        /// </summary>
        public bool Parse(XmlDocument doc)
        {
            RawString = doc.OuterXml;
            XmlNodeList nodes = null;
            XmlElement ident = null;

            // GetElementsByTagName searches the whole tree, so the first ident at any depth is
            // used, not necessarily the root.
            nodes = doc.GetElementsByTagName("ident");
            if (nodes == null || nodes.Count < 1)
            {
                MetaLogging.Instance().LogError("ParseIdentRecord: no ident node");
                return false;
            }
            ident = (XmlElement)nodes[0];
            if (ident.HasAttribute("BindTo"))
            {
                BindTo = ident.GetAttribute("BindTo");
            }
            // "fon" is accepted here even though Create never writes it. Any unrecognized type
            // falls back to RO. Without the attribute, IdentRecordType keeps its current value.
            if (ident.HasAttribute("type"))
            {
                string typ = ident.GetAttribute("type");

                if (string.Compare(typ, "self", true) == 0)
                    IdentRecordType = IdentRecordType.SELF;
                else if (string.Compare(typ, "ro", true) == 0)
                    IdentRecordType = IdentRecordType.RO;
                else if (string.Compare(typ, "fon", true) == 0)
                    IdentRecordType = IdentRecordType.FON;
                else
                    IdentRecordType = IdentRecordType.RO;
            }

            // GetRequ sets the field to "" when the element is missing, so with IgnoreParseError
            // the name ends up empty rather than null.
            if (!GetRequ(ident, "GivenName", out GivenName) && !IgnoreParseError)
            {
                MetaLogging.Instance().LogError("missing GivenName");
                return false;
            }
            if (!GetRequ(ident, "FamilyName", out FamilyName)  && !IgnoreParseError)
            {
                MetaLogging.Instance().LogError("missing FamilyName");
                return false;
            }
            GetRequ(ident, "Name", out Name);

            string s;
            // The element is required, and its text must parse to a date after MinValue, unless
            // IgnoreParseError is set.
            if (GetRequ(ident, "DateOfBirth", out s))
            {
                DateOfBirth = GetDateTimeFromSignTime(s);
                if (DateOfBirth <= DateTime.MinValue && !IgnoreParseError)
                {
                    MetaLogging.Instance().LogError("invalid DateOfBirth");
                    return false;
                }
            } else if (!IgnoreParseError)
            {
                MetaLogging.Instance().LogError("missing DateOfBirth");
                return false;
            }

            // Optional fields become "" when missing, replacing the constructor's values.
            Title = GetOpt(ident, "Title");
            PlaceOfBirth = GetOpt(ident, "PlaceOfBirth");
            PhoneNumber = GetOpt(ident, "PhoneNumber");
            EMailAddress = GetOpt(ident, "EMailAddress");
            SexCode = GetOptInt(ident, "SexCode");

            IdType = GetOpt(ident, "IdType");
            IdNumber = GetOpt(ident, "IdNumber");
            IdIssueDate = GetOpt(ident, "IdIssueDate");
            IdAuthority = GetOpt(ident, "IdAuthority");
            IdNation = GetOpt(ident, "IdNation");
            IdMethod = GetOpt(ident, "IdMethod");
            IdValidToDate = GetOpt(ident, "IdValidToDate");

            Binding_MobileNumber = GetOpt(ident, "Binding_MobileNumber");
            Binding_CINCSN = GetOpt(ident, "Binding_CINCSN");
            Binding_CardSequenceNumber = GetOpt(ident, "Binding_CardSequenceNumber");

            CountryName = GetOpt(ident, "CountryName");
            Municipality = GetOpt(ident, "Municipality");
            StreetName = GetOpt(ident, "StreetName");
            BuildingNumber = GetOpt(ident, "BuildingNumber");
            PostalUnit = GetOpt(ident, "PostalUnit");
            DoorNumber = GetOpt(ident, "DoorNumber");

            AddressLine1 = GetOpt(ident, "AddressLine1");
            AddressLine2 = GetOpt(ident, "AddressLine2");
            AddressLine3 = GetOpt(ident, "AddressLine3");
            AddressLine4 = GetOpt(ident, "AddressLine4");
            CountryCode = GetOpt(ident, "CountryCode");
            PostalCode = GetOpt(ident, "PostalCode");

            SignerCin = GetOpt(ident, "SignerCin");
            SignerCsn = GetOpt(ident, "SignerCsn");

            AccountBankCode = GetOpt(ident, "AccountBankCode");
            AccountNumber = GetOpt(ident, "AccountNumber");
            AccountInformation = GetOpt(ident, "AccountInformation");
            BIC = GetOpt(ident, "BIC");
            IBAN = GetOpt(ident, "Iban");

            // Anything outside the TrueValues and FalseValues words, or a missing element, gives
            // false.
            m_TestCa = GetOptBoolean(ident, "TestCa");

            ProcessName = GetOpt(ident, "ProcessName");

            Design = GetOpt(ident, "Design");

            Language = GetOpt(ident, "Language");

            BindingValue = GetOpt(ident, "BindingValue");
            // A missing or non-numeric value becomes (eBindingType)(-1), and the
            // blank-BindingValue check at the end of Parse may still overwrite it.
            BindingType = (eBindingType) GetOptInt(ident, "BindingType");

            SigningCertificate = GetOpt(ident, "SigningCertificate");
            var sSignCertificate = GetOpt(ident, "SignCertificate");
            SigningCertificateSerial = GetOpt(ident, "SigningCertificateSerial");
            // The SigningCertificateSerial element takes precedence, and SignCertificate is only a
            // fallback.
            if (string.IsNullOrWhiteSpace(SigningCertificateSerial))
            {
                if (sSignCertificate != null && sSignCertificate.Length > 0)
                    SigningCertificateSerial = sSignCertificate;
            }
            if (string.IsNullOrWhiteSpace(SigningCertificateSerial) && !IgnoreParseError)
            {
                MetaLogging.Instance().LogError("missing SigningCertificateSerial");
                return false;
            }

            RoId = GetOptInt(ident, "RoId", -1);

            // A present but unparsable SignTime yields MinValue, and parsing then tries the
            // SigningTime element. When SignTime is absent, the field keeps its earlier value,
            // which on a fresh instance is MinValue.
            if (GetRequ(ident, "SignTime", out s))
                SignTime = GetDateTimeFromSignTime(s);

            s = "";
            if (SignTime <= DateTime.MinValue && GetRequ(ident, "SigningTime", out s))
                SignTime = GetDateTimeFromSignTime(s);

            if (SignTime <= DateTime.MinValue && !IgnoreParseError)
            {
                MetaLogging.Instance().LogError("invalid SignTime");
                return false;
            }

            RoReference = GetOpt(ident, "RoReference");
            ServerToken = GetOpt(ident, "ServerToken");
            ResponseUrl = GetOpt(ident, "ResponseUrl");
            ServerIdentification = GetOpt(ident, "ServerIdentification");
            ResponseUrlSuccess = GetOpt(ident, "ResponseUrlSuccess");
            ResponseUrlError = GetOpt(ident, "ResponseUrlError");

            // Archdata
            nodes = ident.GetElementsByTagName("archdata");
            // With IgnoreParseError set, a missing archdata element leaves ArchData as it was.
            if (nodes == null || nodes.Count < 1)
            {
                if (!IgnoreParseError)
                {
                    MetaLogging.Instance().LogError("missing archdata");
                    return false;
                }
            }
            if (nodes != null && nodes.Count >= 1)
            {
                // Appends the InnerText of every child node. Items from an earlier Parse call on
                // the same instance remain in the list.
                foreach (XmlNode archdata in nodes[0].ChildNodes)
                {
                    ArchData.Add(archdata.InnerText);
                }
            }

            // Custom

            Custom.Clear();
            // Custom is cleared first, so only this document's values remain. Only element
            // children count. A missing Name attribute gives the key "", and for a repeated Name
            // the last value wins.
            nodes = ident.GetElementsByTagName("custom");
            if (nodes != null && nodes.Count >= 1 && nodes[0] != null)
            {
                XmlElement cust = nodes[0] as XmlElement;

                foreach (XmlNode n in cust.ChildNodes)
                {
                    if (n.NodeType == XmlNodeType.Element)
                    {
                        XmlElement val = n as XmlElement;
                        string name = val.GetAttribute("Name");
                        string value = "";
                        if (val.FirstChild != null)
                        {
                            value = val.FirstChild.Value;
                        }

                        Custom[name] = value;
                    }
                }
            }

            // Replaced with a new dictionary rather than cleared, so a reference taken before
            // Parse no longer sees the record's values.
            OfficerProperties = new Dictionary<string, string>();
            nodes = ident.GetElementsByTagName("officerproperties");
            if (nodes != null && nodes.Count >= 1 && nodes[0] != null)
            {
                XmlElement cust = nodes[0] as XmlElement;

                foreach (XmlNode n in cust.ChildNodes)
                {
                    if (n.NodeType == XmlNodeType.Element)
                    {
                        XmlElement val = n as XmlElement;
                        string name = val.GetAttribute("Name");
                        string value = "";
                        if (val.FirstChild != null)
                        {
                            value = val.FirstChild.Value;
                        }

                        OfficerProperties[name] = value;
                    }
                }
            }


            // Runs after everything else so a document that only has legacy binding elements still
            // yields BindingValue.
            if (string.IsNullOrWhiteSpace(BindingValue))
                ConvertToBindingValue();

            return true;
        }

        /// <summary>
        /// SelectSingleNode with a bare name matches only direct child elements. InnerText
        /// concatenates all descendant text. A missing node gives "" and false, never null.
        /// </summary>
        private static bool TryGetValue(XmlElement element, string name, out string value)
        {
            XmlNode node = element.SelectSingleNode(name);
            if (node == null)
            {
                value = string.Empty;
                return false;
            }
            value = node.InnerText;
            return true;
        }

        /// <summary>
        /// Adds no logging of its own. Each caller decides whether a false result is an error.
        /// </summary>
        private static bool GetRequ(XmlElement ident, string name, out string val)
        {
            return TryGetValue(ident, name, out val);
        }

        /// <summary>
        /// A missing element and an empty element both give "".
        /// </summary>
        private static string GetOpt(XmlElement ident, string name)
        {
            string res;
            return TryGetValue(ident, name, out res)
                ? res
                : string.Empty;
        }

        /// <summary>
        /// Both a missing element and text that int.TryParse rejects yield defaultValue. For
        /// example, "12" gives 12, while "abc" gives -1 when no default is passed.
        /// </summary>
        private static int GetOptInt(XmlElement ident, string name, int defaultValue = -1)
        {
            string s;
            if (!TryGetValue(ident, name, out s))
                return defaultValue;
            int res;
            return int.TryParse(s, out res)
                ? res
                : defaultValue;
        }

        /// <summary>
        /// Both sets ignore case, so "True", "JA" and "Nein" are matched too.
        /// </summary>
        private static readonly HashSet<string> TrueValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "true", "1", "yes", "ja" };
        private static readonly HashSet<string> FalseValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "false", "0", "no", "nein" };

        /// <summary>
        /// A value that is in neither set gives defaultValue, just like a missing element.
        /// </summary>
        private static bool GetOptBoolean(XmlElement ident, string name, bool defaultValue = false)
        {
            string value;
            if (!TryGetValue(ident, name, out value))
                return defaultValue;

            if (TrueValues.Contains(value))
                return true;
            if (FalseValues.Contains(value))
                return false;

            return defaultValue;
        }

        // see http://msdn.microsoft.com/en-us/library/8kb3ddd4(v=vs.110).aspx
        private static DateTime GetDateTimeFromSignTime(string signatureTime, DateTime defaultVale)
        {
            // Blank input returns the default without logging. Only text that fails to parse is
            // logged.
            if (string.IsNullOrWhiteSpace(signatureTime))
                return defaultVale;
            DateTime res;
            // The invariant culture is used, and whitespace is allowed anywhere. AssumeLocal
            // treats text without zone information as local time, so a bare yyyy-MM-dd value gives
            // local midnight.
            var success = DateTime.TryParse(
                signatureTime,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal
                , out res
            );
            if (success)
                return res;

            MetaLogging.Instance().LogError("Error parsing datetime: '" + signatureTime + "'");
            return defaultVale;
        }

        /// <summary>
        /// Uses MinValue as the default, which every caller treats as unset or invalid.
        /// </summary>
        private static DateTime GetDateTimeFromSignTime(string signaturetime)
        {
            return GetDateTimeFromSignTime(signaturetime, DateTime.MinValue);
        }
    }

}
