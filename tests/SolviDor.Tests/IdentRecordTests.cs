/*
 * These tests cover the SolviDor record formats. They read the OIDC provider configuration from
 * JSON and round-trip an InternalIdentRecord through Create and Parse. They check which legacy
 * fields and type names Parse accepts, and which missing elements make it refuse. AuthToken is
 * tested for reading XML and JSON and for deriving its binding and process. CreateIdentRecord is
 * shown to produce an XML signature: the SignatureValue and the first reference digest are
 * recomputed here with System.Security.Cryptography.Xml, in both the one-call and the two-step way
 * of signing.
 */
#pragma warning disable CS0618 // the legacy members are part of the records' format
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using SolviDor.InternalIdentRecord;
using IdentRecord = SolviDor.InternalIdentRecord.InternalIdentRecord;
using Xunit;

namespace SolviDor.Tests;

public class IdentRecordTests
{
    /// <summary>
    /// FamilyName holds the entity text "Muster&amp;amp;Frau". After the round trip it reads as
    /// "Muster&amp;Frau", so the entity is decoded once.
    /// </summary>
    static IdentRecord NewRecord() => new()
    {
        GivenName = "Anna", FamilyName = "Muster&amp;Frau", DateOfBirth = new DateTime(1980, 2, 3),
        SigningCertificateSerial = "1234", SignTime = new DateTime(2024, 5, 6), ProcessName = "WebId",
    };

    [Fact]
    public void ProviderConfigurationReadsTheClaimsLocalesArray()
    {
        var provider = Newtonsoft.Json.JsonConvert.DeserializeObject<SolviDor.OIDC.WellKnownProviderConfiguration>(
            """{ "issuer": "https://id.example", "claims_parameter_supported": true, "claims_locales_supported": ["de-AT", "en"] }""");
        Assert.Equal("https://id.example", provider!.issuer);
        // The JSON array of locales becomes the list in the same order.
        Assert.Equal(["de-AT", "en"], provider.claims_locales_supported);
    }

    [Fact]
    public void InternalIdentRecordCreatesAndParsesBack()
    {
        var record = NewRecord();
        record.IdentRecordType = IdentRecordType.SELF;
        // Setting this legacy field gives both the binding value and the CINCSN binding type after
        // parsing.
        record.Binding_CINCSN = "1234567801";
        record.StreetName = "Ring"; record.BuildingNumber = "1"; record.DoorNumber = "7"; record.Municipality = "Wien";
        record.Custom["shop"] = "42";
        record.OfficerProperties["officer"] = "B. Amt";
        record.ArchData.Add("a&#252;b");
        // Parsing later shows this as the first archdata item, ahead of the item added above.
        record.SignedXml = "<x>&#252;</x>";
        record.ServerToken = "t1";
        record.ResponseUrl = "https://example.invalid/back?x=1";
        string xml = record.Create();

        var parsed = new IdentRecord();
        Assert.True(parsed.Parse(xml));
        // RawString keeps the exact input text.
        Assert.Equal(xml, parsed.RawString);
        Assert.Equal(IdentRecordType.SELF, parsed.IdentRecordType);
        Assert.Equal(("Anna", "Muster&Frau", new DateTime(1980, 2, 3)), (parsed.GivenName, parsed.FamilyName, parsed.DateOfBirth));
        Assert.Equal(("1234", new DateTime(2024, 5, 6), eProcess.WebId), (parsed.SigningCertificateSerial, parsed.SignTime, parsed.Process));
        Assert.Equal(("1234567801", eBindingType.CINCSN), (parsed.BindingValue, parsed.BindingType));
        Assert.Equal(("Anna Muster&Frau", "Ring 1 7", "Wien"), (parsed.AddressLine1, parsed.AddressLine3, parsed.AddressLine4));
        Assert.Equal("42", parsed.Custom["shop"]);
        Assert.Equal("B. Amt", parsed.OfficerProperties["officer"]);
        // The ServerToken is appended as token=t1, using & because the URL already has a query.
        Assert.Equal("https://example.invalid/back?x=1&token=t1", parsed.ResponseUrlSuccess);
        // The stored SignedXml is base64 of ASCII text with < and > written as numeric references,
        // while the existing &#252; is kept as is.
        Assert.Equal("&#60;x&#62;&#252;&#60;/x&#62;", Encoding.ASCII.GetString(Convert.FromBase64String(parsed.ArchData[0])));
        Assert.Equal("a&#252;b", parsed.ArchData[1]);
    }

    [Fact]
    public void CreateNeedsBothNames()
    {
        var record = NewRecord();
        record.GivenName = " ";
        // A name that is only whitespace counts as missing, and Create returns null.
        Assert.Null(record.Create());
    }

    /// <summary>
    /// Uses the legacy element names SignCertificate and SigningTime, TestCa given as "ja", and an
    /// empty archdata. {0} is the type attribute.
    /// </summary>
    const string Minimal = "<ident type='{0}'><GivenName>A</GivenName><FamilyName>B</FamilyName><DateOfBirth>1980-01-02</DateOfBirth>" +
                           "<SignCertificate>99</SignCertificate><SigningTime>2024-01-02T10:00:00</SigningTime><TestCa>ja</TestCa><archdata/></ident>";

    [Fact]
    public void ParseTakesLegacyFieldsAndTypes()
    {
        var record = new IdentRecord();
        Assert.True(record.Parse(string.Format(Minimal, "fon")));
        Assert.Equal(IdentRecordType.FON, record.IdentRecordType);
        Assert.Equal("99", record.SigningCertificateSerial);
        Assert.Equal(new DateTime(2024, 1, 2, 10, 0, 0), record.SignTime);
        // The text "ja" reads as true.
        Assert.True(record.TestCa);
        // With no binding element, the binding type stays Unknown.
        Assert.Equal(eBindingType.Unknown, record.BindingType);
        Assert.True(record.SetDateOfBirthString("1999-12-31"));
        Assert.False(record.SetDateOfBirthString("no date"));
        // A different root element and XML that is not well formed are both refused.
        Assert.False(new IdentRecord().Parse("<other/>"));
        Assert.False(new IdentRecord().Parse("<ident>"));
    }

    [Theory]
    [InlineData("<GivenName>A</GivenName>", "")]
    [InlineData("<FamilyName>B</FamilyName>", "")]
    [InlineData("<DateOfBirth>1980-01-02</DateOfBirth>", "<DateOfBirth>kein Datum</DateOfBirth>")]
    [InlineData("<DateOfBirth>1980-01-02</DateOfBirth>", "")]
    [InlineData("<SignCertificate>99</SignCertificate>", "")]
    [InlineData("<SigningTime>2024-01-02T10:00:00</SigningTime>", "")]
    [InlineData("<archdata/>", "")]
    public void ParseRefusesRecordsMissingRequiredData(string part, string replacement)
    {
        // Each case removes one required element, or for the date of birth replaces it with text
        // that is no date.
        string xml = string.Format(Minimal, "ro").Replace(part, replacement);
        Assert.False(new IdentRecord().Parse(xml));
        // IgnoreParseError makes the same input parse successfully.
        Assert.True(new IdentRecord { IgnoreParseError = true }.Parse(xml));
    }

    [Theory]
    [InlineData("mobile", "", eProcess.SolviDorQES)]
    [InlineData("", "acos", eProcess.Acos)]
    [InlineData("seal", "", eProcess.Seal)]
    [InlineData("other", "acos", eProcess.Unknown)]
    public void ProcessNameOrLegacyBindToNamesTheProcess(string processName, string bindTo, eProcess process)
    {
        // ProcessName takes precedence: "other" with BindTo "acos" gives Unknown, not Acos. An
        // empty ProcessName falls back to BindTo.
        Assert.Equal(process, new AuthToken { ProcessName = processName, BindTo = bindTo }.Process);
    }

    [Fact]
    public void AuthTokenRoundTripsAsXmlAndReadsJson()
    {
        var token = new AuthToken { DbToken = "db1", Binding_CINCSN = "1234567801", ProcessName = "acos", TestCa = true, Language = "de-at" };
        token.Custom["a"] = "b";
        var parsed = new AuthToken();
        // ToString gives XML that Parse reads back.
        Assert.True(parsed.Parse(token.ToString()));
        Assert.Equal(("db1", "1234567801", eBindingType.CINCSN, eProcess.Acos), (parsed.DbToken, parsed.BindingValue, parsed.BindingType, parsed.Process));
        Assert.True(parsed.TestCa);
        Assert.Equal("b", parsed.Custom["a"]);

        var json = new AuthToken();
        Assert.True(json.Parse("{\"DbToken\":\"db2\",\"TestCa\":true,\"BindingValue\":\"A-12345678\",\"ProcessName\":\"WebId\",\"Custom\":{\"k\":\"v\"}}"));
        Assert.Equal(("db2", "A-12345678", eProcess.WebId, "v"), (json.DbToken, json.BindingValue, json.Process, json.Custom["k"]));
        // A BindingValue given directly in JSON, with no binding field to derive a type from,
        // leaves the type Unknown.
        Assert.Equal(eBindingType.Unknown, json.BindingType);
    }

    [Theory]
    [InlineData("<Other><DbToken>x</DbToken></Other>")]
    [InlineData("<AuthToken><BindTo/></AuthToken>")]
    [InlineData("<AuthToken>")]
    [InlineData("{\"TestCa\":true}")]
    [InlineData("{not json")]
    public void AuthTokenRefusesTokensWithoutDbToken(string record)
    {
        // Every case lacks a DbToken or cannot be read at all.
        Assert.False(new AuthToken().Parse(record));
    }

    [Theory]
    [InlineData("0664123", "", "", eBindingType.MobilePhoneNumber)]
    [InlineData("", "A1B2C3", "", eBindingType.ExtCardNumber)]
    [InlineData("", "", "A-1234", eBindingType.ActivationCode)]
    public void AuthTokenBindingFollowsLegacyFields(string mobile, string acos, string order, eBindingType type)
    {
        var token = new AuthToken { Binding_MobileNumber = mobile, Binding_AcosExtCardNumber = acos, Binding_Bestellnummer = order };
        Assert.Equal(type, token.BindingType);
        // Only one field is non-empty per case, so the concatenation equals that field's value.
        Assert.Equal(mobile + acos + order, token.BindingValue);
        token.BindingType = eBindingType.EMail;
        // An explicit BindingType overrides the one derived from the legacy field.
        Assert.Equal(eBindingType.EMail, token.BindingType);
    }

    /// <summary>
    /// A self-signed RSA certificate valid from a day before to a day after now. The caller owns
    /// and disposes rsa.
    /// </summary>
    static X509Certificate2 NewSigner(RSA rsa) =>
        new CertificateRequest("CN=Ident Signer, O=Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

    [Fact]
    public void CreateIdentRecordSignsTheRecord()
    {
        using RSA rsa = RSA.Create(2048);
        X509Certificate2 signer = NewSigner(rsa);
        var create = new CreateIdentRecord
        {
            GivenName = "Anna", FamilyName = "Muster", SexCode = 1, DateOfBirth = new DateTime(1980, 2, 3), PlaceOfBirth = "Graz",
            Binding_CINCSN = "1234567801", ActivationCode = "abc", IdType = "Pass", PostalCode = "1010", Municipality = "Wien",
            ServerToken_ServerIdentification = "srv", SignatoryContract = "QUJD", SignatoryContractType = "pdf", Signer = signer,
        };
        create.CustomFields["k"] = "v";
        // Create signs the record in one call with Signer.
        string xml = create.Create();

        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("idr", "http://reference.e-government.gv.at/namespace/idconfirmation#");
        ns.AddNamespace("pd", "http://reference.e-government.gv.at/namespace/persondata/20020228#");
        ns.AddNamespace("dsig", "http://www.w3.org/2000/09/xmldsig#");
        // SexCode 1 is written as "female".
        Assert.Equal("female", doc.SelectSingleNode("//pd:Sex", ns)!.InnerText);
        Assert.Equal("1234567801", doc.SelectSingleNode("//idr:Binding/idr:CINCSN", ns)!.InnerText);
        // HashValue is the base64 SHA-1 of the binding value followed by the activation code, here
        // "1234567801abc".
        Assert.Equal(Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes("1234567801abc"))), doc.SelectSingleNode("//idr:HashValue", ns)!.InnerText);
        Assert.Equal("v", doc.SelectSingleNode("//idr:Custom/idr:Value[@Name='k']", ns)!.InnerText);
        Assert.Equal("pdf", doc.SelectSingleNode("//idr:SignatoryContract/@FileType", ns)!.Value);
        Assert.Equal(Convert.ToBase64String(signer.RawData), doc.SelectSingleNode("//dsig:X509Certificate", ns)!.InnerText);

        // the signature value covers the canonical SignedInfo, made with the signer's key
        var signedInfo = doc.SelectNodes("//dsig:SignedInfo/descendant-or-self::node()|//dsig:SignedInfo//@*", ns)!;
        // Inclusive C14N without comments over the SignedInfo nodes and their attributes.
        // GetToBeSigned must return exactly these bytes, so an external signer signs the same
        // data.
        byte[] c14n = Canonical(signedInfo);
        Assert.Equal(c14n, create.GetToBeSigned());
        byte[] signature = Convert.FromBase64String(doc.SelectSingleNode("//dsig:SignatureValue", ns)!.InnerText);
        // The SignatureValue is RSA PKCS#1 over SHA-1 of the canonical SignedInfo.
        Assert.True(signer.GetRSAPublicKey()!.VerifyData(c14n, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));

        // reference 1 (enveloped signature) digests the record without the signature
        XmlNode sig = doc.SelectSingleNode("//dsig:Signature", ns)!;
        // Read before the Signature element is removed from the document.
        string digest1 = doc.SelectSingleNode("//dsig:Reference[1]/dsig:DigestValue", ns)!.InnerText;
        // Removing the Signature reproduces what the enveloped-signature transform does.
        sig.ParentNode!.RemoveChild(sig);
        var whole = new XmlDsigC14NTransform(false);
        whole.LoadInput(doc);
        // The first reference uses a SHA-256 digest over the canonical whole document, while the
        // signature itself uses SHA-1.
        Assert.Equal(digest1, Convert.ToBase64String(SHA256.HashData(((Stream)whole.GetOutput()).ReadAllBytes())));
    }

    static byte[] Canonical(XmlNodeList nodes)
    {
        var t = new XmlDsigC14NTransform(false);
        t.LoadInput(nodes);
        return ((Stream)t.GetOutput()).ReadAllBytes();
    }

    [Fact]
    public void CreateIdentRecordSignsInTwoStepsAndNeedsSignerAndBinding()
    {
        using RSA rsa = RSA.Create(2048);
        X509Certificate2 signer = NewSigner(rsa);
        var create = new CreateIdentRecord { GivenName = "A", FamilyName = "B", Binding_MobileNumber = "+43664", Signer = signer };
        // EndSignature before StartSignature returns false.
        Assert.False(create.EndSignature(new byte[] { 1 }));
        Assert.True(create.StartSignature(signer));
        // The external step: the caller signs the to-be-signed bytes with SHA-1 and PKCS#1, as
        // Create does internally.
        byte[] signature = rsa.SignData(create.GetToBeSigned(), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        Assert.True(create.EndSignature(signature));
        // A mobile binding is written as a SolviDorQES element holding the FormattedNumber.
        Assert.Contains("<pd:SolviDorQES><pd:FormattedNumber>+43664</pd:FormattedNumber></pd:SolviDorQES>", create.GetSignedXml());
        // The first 40 base64 characters suffice to show the signature was inserted.
        Assert.Contains(Convert.ToBase64String(signature).Substring(0, 40), create.GetSignedXml());

        // Without a Signer, Create returns an empty string.
        Assert.Equal("", new CreateIdentRecord { GivenName = "A", FamilyName = "B", Binding_CINCSN = "1" }.Create());
        // Without a binding, Create throws exactly Exception; Assert.Throws does not accept
        // subclasses.
        Assert.Throws<Exception>(() => new CreateIdentRecord { GivenName = "A", FamilyName = "B", Signer = signer }.Create());
    }
}

static class StreamExt
{
    /// <summary>
    /// Copies what remains of the stream into a new array. The transform outputs above are read
    /// through it.
    /// </summary>
    public static byte[] ReadAllBytes(this Stream s)
    {
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
