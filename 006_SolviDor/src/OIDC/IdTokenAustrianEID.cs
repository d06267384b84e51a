using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SolviDor.Logging;

namespace SolviDor.OIDC
{
    /// <summary>
    /// Carries the Austrian eID claims on top of the base IdToken. The JsonProperty names below are
    /// the hyphenated legacy claim keys, and 2.2/2.3 tokens are read from "urn:pvpgvat:oidc.*"
    /// claims but still land in these same fields. With NullValueHandling.Ignore, any field the
    /// parsed version did not fill is left out when the object is serialized.
    /// </summary>
    public class IdTokenAustrianEID : IdToken
    {
        #region common, avoid duplicates
        /// <summary>
        /// No name is given, so this serializes under the field name "BPK". Both parse branches
        /// fill it from different claim keys.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public String BPK;

        [JsonProperty("EID-CCS-URL", NullValueHandling = NullValueHandling.Ignore)]
        public String EID_CCS_URL;

        /// <summary>
        /// Nullable, so a missing level stays distinct from a level of 0. Only the legacy branch
        /// ever sets it.
        /// </summary>
        [JsonProperty("EID-CITIZEN-QAA-LEVEL", NullValueHandling = NullValueHandling.Ignore)]
        public long? EID_CITIZEN_QAA_LEVEL;

        [JsonProperty("EID-ISSUING-NATION", NullValueHandling = NullValueHandling.Ignore)]
        public String EID_ISSUING_NATION;

        /// <summary>
        /// federal province or city where the last eID is issued --> eid_sector_for_identifier AND Prefix with city/state for state/local 
        /// sector dependend identification number
        /// </summary>        
        [JsonProperty("EID-SECTOR-FOR-IDENTIFIER", NullValueHandling = NullValueHandling.Ignore)]
        public String EID_SECTOR_FOR_IDENTIFIER;

        /// <summary>
        /// Set only from legacy tokens. The 2.2/2.3 branch never reads it, so it stays null there.
        /// </summary>
        [JsonProperty("EID-AUTH-BLOCK", NullValueHandling = NullValueHandling.Ignore)]
        public String EID_AUTH_BLOCK;

        [JsonProperty("EID-SIGNER-CERTIFICATE", NullValueHandling = NullValueHandling.Ignore)]
        public String EID_SIGNER_CERTIFICATE;

        [JsonProperty("BPK-LIST", NullValueHandling = NullValueHandling.Ignore)]
        public String BPK_LIST;

        [JsonProperty("ENC-BPK-LIST", NullValueHandling = NullValueHandling.Ignore)]
        public String ENC_BPK_LIST;

        [JsonProperty("EID-IDENTITY-LINK", NullValueHandling = NullValueHandling.Ignore)]
        public String EID_IDENTITY_LINK;

        [JsonProperty("EID-SOURCE-PIN", NullValueHandling = NullValueHandling.Ignore)]
        public String EID_SOURCE_PIN;

        [JsonProperty("EID-SOURCE-PIN-TYPE", NullValueHandling = NullValueHandling.Ignore)]
        public String EID_SOURCE_PIN_TYPE;

        /// <summary>
        /// Verzeichnis des Vollmachten-Status.  Gültige Werte: REP_LEG, REP_PRF, EMP, FUL, BEV
        /// </summary>
        [JsonProperty("MANDATE-TYPE", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATE_TYPE;

        [JsonProperty("MANDATOR-NATURAL-PERSON-SOURCE-PIN-TYPE", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATOR_NATURAL_PERSON_SOURCE_PIN_TYPE;

        [JsonProperty("MANDATOR-NATURAL-PERSON-SOURCE-PIN", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATOR_NATURAL_PERSON_SOURCE_PIN;

        [JsonProperty("MANDATOR-LEGAL-PERSON-SOURCE-PIN-TYPE", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATOR_LEGAL_PERSON_SOURCE_PIN_TYPE;

        [JsonProperty("MANDATOR-LEGAL-PERSON-SOURCE-PIN", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATOR_LEGAL_PERSON_SOURCE_PIN;

        [JsonProperty("MANDATOR-NATURAL-PERSON-BPK", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATOR_NATURAL_PERSON_BPK;

        [JsonProperty("MANDATOR-NATURAL-PERSON-ENC-BPK-LIST", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATOR_NATURAL_PERSON_ENC_BPK_LIST;

        [JsonProperty("MANDATOR-NATURAL-PERSON-BPK-LIST", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATOR_NATURAL_PERSON_BPK_LIST;

        [JsonProperty("MANDATOR-NATURAL-PERSON-GIVEN-NAME", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATOR_NATURAL_PERSON_GIVEN_NAME;

        [JsonProperty("MANDATOR-NATURAL-PERSON-FAMILY-NAME", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATOR_NATURAL_PERSON_FAMILY_NAME;

        [JsonProperty("MANDATOR-NATURAL-PERSON-BIRTHDATE", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATOR_NATURAL_PERSON_BIRTHDATE;

        [JsonProperty("MANDATOR-LEGAL-PERSON-FULL-NAME", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATOR_LEGAL_PERSON_FULL_NAME;

        [JsonProperty("MANDATE-PROF-REP-OID", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATE_PROF_REP_OID;

        [JsonProperty("MANDATE-PROF-REP-DESCRIPTION", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATE_PROF_REP_DESCRIPTION;

        [JsonProperty("MANDATE-REFERENCE-VALUE", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATE_REFERENCE_VALUE;

        /// <summary>
        /// Filled only by the legacy branch, together with the Stork attributes below.
        /// </summary>
        [JsonProperty("EID-STORK-TOKEN", NullValueHandling = NullValueHandling.Ignore)]
        public String EID_STORK_TOKEN;
        #endregion

        #region Stork Attributes
        /// <summary>
        /// familyname at Birth
        /// </summary>        
        [JsonProperty("inheritedFamilyName", NullValueHandling = NullValueHandling.Ignore)]
        public String inheritedFamilyName;

        /// <summary>
        /// Neu gewählter Familienname
        /// </summary>        
        [JsonProperty("adoptedFamilyName", NullValueHandling = NullValueHandling.Ignore)]
        public String adoptedFamilyName;

        /// <summary>
        /// code depicting the country of birth
        /// country codes are defined based on ISO 3166
        /// Values should match the defined country codes defined in this document using Alpha-2 code
        /// </summary>        
        [JsonProperty("countryCodeOfBirth", NullValueHandling = NullValueHandling.Ignore)]
        public String countryCodeOfBirth;

        /// <summary>
        /// code depicting the nationality of the person       
        /// country codes are defined based on ISO 3166
        /// Values should match the defined country codes defined in this document using Alpha-2 code.
        /// </summary>        
        [JsonProperty("nationalityCode", NullValueHandling = NullValueHandling.Ignore)]
        public String nationalityCode;

        /// <summary>
        /// Eherecht
        /// </summary>        
        [JsonProperty("maritalStatus", NullValueHandling = NullValueHandling.Ignore)]
        public String maritalStatus;

        /// <summary>
        /// textual form of the residence address including the country
        /// </summary>        
        [JsonProperty("textResidenceAddress", NullValueHandling = NullValueHandling.Ignore)]
        public String textResidenceAddress;

        /// <summary>
        /// canonical form of textResidenceAddress
        /// </summary>        
        [JsonProperty("canonicalResidenceAddress", NullValueHandling = NullValueHandling.Ignore)]
        public String canonicalResidenceAddress;

        /// <summary>
        /// Titel
        /// </summary>        
        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
        public String title;

        /// <summary>
        /// Aufenthaltserlaubnis: textual information about the residence permit (e.g. NATO Resident card, Aufenthaltserlaubnis, Subsidiärer Schutz, etc)
        /// </summary>        
        [JsonProperty("residencePermit", NullValueHandling = NullValueHandling.Ignore)]
        public String residencePermit;

        /// <summary>
        /// Die von der frei gewählbaren Bereichskennung (sourceID) zugehörige, im Anwendungsbereich eindeutige, sektorenübergreifende Bereichskennung (sectorSpecificPersonalIdentifier)
        /// </summary>        
        [JsonProperty("pseudonym", NullValueHandling = NullValueHandling.Ignore)]
        public String pseudonym;

        /// <summary>
        /// Alter dargestellt als nicht negative Zahl: rechtlicher Status: optional
        /// </summary>        
        [JsonProperty("age", NullValueHandling = NullValueHandling.Ignore)]
        public long? age;

        /// <summary>
        /// Alter groesser als dargestellt als Boolean: rechtlicher Status: optional
        /// </summary>        
        [JsonProperty("isAgeOver", NullValueHandling = NullValueHandling.Ignore)]
        public bool? isAgeOver;

        /// <summary>
        /// Steuernummer (z.B. für Finanzsachen)
        /// </summary>        
        [JsonProperty("fiscalNumber", NullValueHandling = NullValueHandling.Ignore)]
        public String fiscalNumber;

        #endregion

        #region new E-ID attributes 2.2 & 2.3

        /// <summary>
        /// Filled only when pvp_version is "2.2" or "2.3". Legacy tokens leave it null.
        /// </summary>
        [JsonProperty("EID-IDA-LEVEL", NullValueHandling = NullValueHandling.Ignore)]
        public String EID_IDA_LEVEL;

        [JsonProperty("EID-IDENTITY-STATUS-LEVEL", NullValueHandling = NullValueHandling.Ignore)]
        public String EID_IDENTITY_STATUS_LEVEL;

        [JsonProperty("MANDATE-TYPE-OID", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATE_TYPE_OID;

        [JsonProperty("MANDATOR-PROF-REP-OID", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATOR_PROF_REP_OID;

        [JsonProperty("MANDATOR-PROF-REP-DESCRIPTION", NullValueHandling = NullValueHandling.Ignore)]
        public String MANDATOR_PROF_REP_DESCRIPTION;
        #endregion

        #region implementation

        /// <summary>
        /// Parse errors inside the attribute groups are logged and swallowed, so construction does
        /// not fail on bad claim values.
        /// </summary>
        public IdTokenAustrianEID(IdToken idtoken)
        {
            // Copy runs first. The parse below then assigns base members such as given_name,
            // family_name, birthdate, acr and gender, replacing the copied values, with null
            // wherever the claim is absent.
            Copy(idtoken);
            ParseAustrianEIDTokenAttributes();
        }

        /// <summary>
        /// "new" hides IdToken.Parse, so only calls made through this type reach it. It returns
        /// null when the base parse yields null, and otherwise always returns an instance, even if
        /// some attribute groups failed.
        /// </summary>
        public static new IdTokenAustrianEID Parse(String obj)
        {
            IdToken baseObj = IdToken.Parse(obj);
            if (baseObj == null) return null;

            IdTokenAustrianEID ret = new IdTokenAustrianEID(baseObj);
            return ret;
        }
        private void ParseAustrianEIDTokenAttributes()
        {
            // The version claim picks the claim naming scheme. An absent or other version falls
            // into the legacy branch, which reads the flat hyphenated keys. Only the exact strings
            // "2.2" and "2.3" select the namespaced claims.
            if ("2.2".Equals(RawObject.Value<String>("urn:pvpgvat:oidc.pvp_version")) || "2.3".Equals(RawObject.Value<String>("urn:pvpgvat:oidc.pvp_version")))
            {
                #region Basisdaten
                // Each group has its own try block. A failing read keeps the assignments made
                // before it in that group, skips the rest of that group, and lets the next group
                // still run.
                try
                {
                    given_name = RawObject.Value<String>("given_name");
                    family_name = RawObject.Value<String>("family_name");
                    birthdate = RawObject.Value<String>("birthdate");
                    BPK = RawObject.Value<String>("urn:pvpgvat:oidc.bpk");
                    BPK_LIST = RawObject.Value<String>("urn:pvpgvat:oidc.bpk_list");
                    ENC_BPK_LIST = RawObject.Value<String>("urn:pvpgvat:oidc.enc_bpk_list");

                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError("exception parsing idTokenAustrianEID - Basisdaten", ex);
                }
                #endregion

                #region technische Attribute
                try
                {
                    EID_ISSUING_NATION = RawObject.Value<String>("urn:pvpgvat:oidc.eid_issuing_nation");
                    acr = RawObject.Value<String>("acr");
                    EID_IDA_LEVEL = RawObject.Value<String>("urn:pvpgvat:oidc.eid_ida_level");
                    EID_IDENTITY_STATUS_LEVEL = RawObject.Value<String>("urn:pvpgvat:oidc.eid_identity_status_level");
                    // The field is filled from the eid_online_identity_link claim. It is not named
                    // after the field.
                    EID_IDENTITY_LINK = RawObject.Value<String>("urn:pvpgvat:oidc.eid_online_identity_link");
                    EID_SECTOR_FOR_IDENTIFIER = RawObject.Value<String>("urn:pvpgvat:oidc.eid_sector_for_identifier");
                    EID_CCS_URL = RawObject.Value<String>("urn:pvpgvat:oidc.eid_ccs_url");
                    EID_SIGNER_CERTIFICATE = RawObject.Value<String>("urn:pvpgvat:oidc.eid_signer_certificate");
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError("exception parsing idTokenAustrianEID - Technische Attribute", ex);
                }
                #endregion

                #region Vollmachten/Vertretungen
                // In this branch the mandator fields are read by their "mandator_" names.
                // MANDATE_PROF_REP_* and MANDATOR_NATURAL_PERSON_SOURCE_PIN* stay null.
                try
                {
                    MANDATE_TYPE = RawObject.Value<String>("urn:pvpgvat:oidc.mandate_type");
                    MANDATE_TYPE_OID = RawObject.Value<String>("urn:pvpgvat:oidc.mandate_type_oid");
                    MANDATOR_PROF_REP_OID = RawObject.Value<String>("urn:pvpgvat:oidc.mandator_prof_rep_oid");
                    MANDATOR_PROF_REP_DESCRIPTION = RawObject.Value<String>("urn:pvpgvat:oidc.mandator_prof_rep_description");
                    MANDATOR_LEGAL_PERSON_SOURCE_PIN_TYPE = RawObject.Value<String>("urn:pvpgvat:oidc.mandator_legal_person_source_pin_type");
                    MANDATOR_LEGAL_PERSON_SOURCE_PIN = RawObject.Value<String>("urn:pvpgvat:oidc.mandator_legal_person_source_pin");
                    MANDATOR_LEGAL_PERSON_FULL_NAME = RawObject.Value<String>("urn:pvpgvat:oidc.mandator_legal_person_full_name");
                    MANDATOR_NATURAL_PERSON_BPK = RawObject.Value<String>("urn:pvpgvat:oidc.mandator_natural_person_bpk");
                    MANDATOR_NATURAL_PERSON_GIVEN_NAME = RawObject.Value<String>("urn:pvpgvat:oidc.mandator_natural_person_given_name");
                    MANDATOR_NATURAL_PERSON_FAMILY_NAME = RawObject.Value<String>("urn:pvpgvat:oidc.mandator_natural_person_family_name");
                    MANDATOR_NATURAL_PERSON_BIRTHDATE = RawObject.Value<String>("urn:pvpgvat:oidc.mandator_natural_person_birthdate");
                    MANDATOR_NATURAL_PERSON_BPK_LIST = RawObject.Value<String>("urn:pvpgvat:oidc.mandator_natural_person_bpk_list");
                    MANDATOR_NATURAL_PERSON_ENC_BPK_LIST = RawObject.Value<String>("urn:pvpgvat:oidc.mandator_natural_person_enc_bpk_list");
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError("exception parsing idTokenAustrianEID - Vollmachten/Vertretungen", ex);
                }
                #endregion
            }
            else
            {
                #region eID
                try
                {

                    BPK = RawObject.Value<String>("BPK");
                    EID_CCS_URL = RawObject.Value<String>("EID-CCS-URL");
                    // The reset keeps the field null when the key is absent. Value<long> on a
                    // missing key would give 0, which looks like a real level.
                    EID_CITIZEN_QAA_LEVEL = null;
                    // Presence is checked on the raw token. A value that is present but cannot
                    // convert to long throws, which skips the remaining eID reads in this group.
                    if (RawObject["EID-CITIZEN-QAA-LEVEL"] != null)
                    {
                        EID_CITIZEN_QAA_LEVEL = RawObject.Value<long>("EID-CITIZEN-QAA-LEVEL");
                    }
                    EID_ISSUING_NATION = RawObject.Value<String>("EID-ISSUING-NATION");
                    EID_SECTOR_FOR_IDENTIFIER = RawObject.Value<String>("EID-SECTOR-FOR-IDENTIFIER");
                    EID_AUTH_BLOCK = RawObject.Value<String>("EID-AUTH-BLOCK");
                    EID_SIGNER_CERTIFICATE = RawObject.Value<String>("EID-SIGNER-CERTIFICATE");
                    ENC_BPK_LIST = RawObject.Value<String>("ENC-BPK-LIST");
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError("exception parsing idTokenAustrianEID - eID", ex);
                }
                #endregion

                #region eID_gov
                // These keys live in a separate group, so a failure in the eID group above does
                // not prevent them from being read.
                try
                {
                    EID_IDENTITY_LINK = RawObject.Value<String>("EID-IDENTITY-LINK");
                    EID_SOURCE_PIN = RawObject.Value<String>("EID-SOURCE-PIN");
                    EID_SOURCE_PIN_TYPE = RawObject.Value<String>("EID-SOURCE-PIN-TYPE");
                    BPK_LIST = RawObject.Value<String>("BPK-LIST");
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError("exception parsing idTokenAustrianEID - eID_gov", ex);
                }
                #endregion

                #region eID_mandate
                try
                {
                    MANDATE_TYPE = RawObject.Value<String>("MANDATE-TYPE");
                    MANDATOR_NATURAL_PERSON_SOURCE_PIN_TYPE = RawObject.Value<String>("MANDATOR-NATURAL-PERSON-SOURCE-PIN-TYPE");
                    MANDATOR_NATURAL_PERSON_SOURCE_PIN = RawObject.Value<String>("MANDATOR-NATURAL-PERSON-SOURCE-PIN");
                    MANDATOR_LEGAL_PERSON_SOURCE_PIN_TYPE = RawObject.Value<String>("MANDATOR-LEGAL-PERSON-SOURCE-PIN-TYPE");
                    MANDATOR_LEGAL_PERSON_SOURCE_PIN = RawObject.Value<String>("MANDATOR-LEGAL-PERSON-SOURCE-PIN");
                    MANDATOR_NATURAL_PERSON_BPK = RawObject.Value<String>("MANDATOR-NATURAL-PERSON-BPK");
                    MANDATOR_NATURAL_PERSON_ENC_BPK_LIST = RawObject.Value<String>("MANDATOR-NATURAL-PERSON-ENC-BPK-LIST");
                    MANDATOR_NATURAL_PERSON_BPK_LIST = RawObject.Value<String>("MANDATOR-NATURAL-PERSON-BPK-LIST");
                    MANDATOR_NATURAL_PERSON_GIVEN_NAME = RawObject.Value<String>("MANDATOR-NATURAL-PERSON-GIVEN-NAME");
                    MANDATOR_NATURAL_PERSON_FAMILY_NAME = RawObject.Value<String>("MANDATOR-NATURAL-PERSON-FAMILY-NAME");
                    MANDATOR_NATURAL_PERSON_BIRTHDATE = RawObject.Value<String>("MANDATOR-NATURAL-PERSON-BIRTHDATE");
                    MANDATOR_LEGAL_PERSON_FULL_NAME = RawObject.Value<String>("MANDATOR-LEGAL-PERSON-FULL-NAME");
                    MANDATE_PROF_REP_OID = RawObject.Value<String>("MANDATE-PROF-REP-OID");
                    MANDATE_PROF_REP_DESCRIPTION = RawObject.Value<String>("MANDATE-PROF-REP-DESCRIPTION");
                    MANDATE_REFERENCE_VALUE = RawObject.Value<String>("MANDATE-REFERENCE-VALUE");
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError("exception parsing idTokenAustrianEID - mandate", ex);
                }
                #endregion

                #region stork
                try
                {
                    EID_STORK_TOKEN = RawObject.Value<String>("EID-STORK-TOKEN");
                    inheritedFamilyName = RawObject.Value<String>("inheritedFamilyName");
                    adoptedFamilyName = RawObject.Value<String>("adoptedFamilyName");
                    // Overwrites the base gender with the value from the raw token, or with null
                    // if it is absent.
                    gender = RawObject.Value<String>("gender");
                    countryCodeOfBirth = RawObject.Value<String>("countryCodeOfBirth");
                    nationalityCode = RawObject.Value<String>("nationalityCode");
                    maritalStatus = RawObject.Value<String>("maritalStatus");
                    textResidenceAddress = RawObject.Value<String>("textResidenceAddress");
                    canonicalResidenceAddress = RawObject.Value<String>("canonicalResidenceAddress");
                    title = RawObject.Value<String>("title");
                    residencePermit = RawObject.Value<String>("residencePermit");
                    pseudonym = RawObject.Value<String>("pseudonym");
                    // The same reset-then-check pattern as the QAA level, so an absent age is null
                    // rather than 0.
                    age = null;
                    if (RawObject["age"] != null)
                    {
                        // A value that does not convert to long throws here. That leaves isAgeOver
                        // and fiscalNumber unset for this token.
                        age = RawObject.Value<long>("age");
                    }
                    // Without the presence check a missing flag would read as false. Null keeps
                    // "not asserted" apart from "not over".
                    isAgeOver = null;
                    if (RawObject["isAgeOver"] != null)
                    {
                        isAgeOver = RawObject.Value<bool>("isAgeOver");
                    }
                    fiscalNumber = RawObject.Value<String>("fiscalNumber");
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError("exception parsing idTokenAustrianEID - stork", ex);
                }
                #endregion
            }
        }
        #endregion
    }

}
