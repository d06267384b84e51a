using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web;
using System.Xml;
using MoaStandIn;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using SolviDor.Moa;
using Xunit;

namespace SolviDor.Tests;

public class MoaTests : IDisposable
{
    /// <summary>
    /// Issued by the test CA with serial 41. Its serial and base64 form come back from the
    /// authentication data.
    /// </summary>
    static readonly X509Certificate2 Signer = X509CertificateLoader.LoadCertificate(NetPki.Issue("CN=Max Mustermann", NetPki.LeafKey.Public, 41).GetEncoded());
    /// <summary>
    /// A self-signed root unrelated to the test CA. The "Other" profile trusts only it, so Signer
    /// fails to chain there.
    /// </summary>
    static readonly X509Certificate2 OtherRoot = new CertificateRequest("CN=Other Root", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    readonly MoaIdServer id = new(IPAddress.Loopback);
    readonly MoaSpServer sp = new(IPAddress.Loopback, new Dictionary<string, X509Certificate2[]>
    {
        ["Test"] = [X509CertificateLoader.LoadCertificate(NetPki.Ca.GetEncoded())],
        ["Other"] = [OtherRoot],
    });

    /// <summary>
    /// xUnit makes a new instance for each test, so each test starts its own servers and releases
    /// them here.
    /// </summary>
    public void Dispose()
    {
        id.Dispose();
        sp.Dispose();
    }

    string SoapUrl => id.BaseUrl + "services/GetAuthenticationData";

    // the identity link as the citizen card holds it (what the BKU posts to DataURL)
    static readonly string IdentityLink = "<saml:Assertion xmlns:saml='urn:oasis:names:tc:SAML:1.0:assertion' xmlns:pr='http://reference.e-government.gv.at/namespace/persondata/20020228#'>"
        + "<saml:AttributeStatement><saml:Attribute AttributeName='CitizenPublicKey'><saml:AttributeValue><pr:Person><pr:Identification><pr:Value>MDEyMzQ1Njc4OWFi</pr:Value>"
        + "<pr:Type>urn:publicid:gv.at:baseid</pr:Type></pr:Identification><pr:Name><pr:GivenName>Max</pr:GivenName><pr:FamilyName primary='undefined'>Mustermann</pr:FamilyName>"
        + "</pr:Name><pr:DateOfBirth>1970-01-02</pr:DateOfBirth></pr:Person></saml:AttributeValue></saml:Attribute></saml:AttributeStatement>"
        + "<dsig:Signature xmlns:dsig='http://www.w3.org/2000/09/xmldsig#'><dsig:KeyInfo><dsig:X509Data><dsig:X509Certificate>" + Convert.ToBase64String(Signer.RawData)
        + "</dsig:X509Certificate></dsig:X509Data></dsig:KeyInfo></dsig:Signature></saml:Assertion>";

    [Fact]
    public void LoginPageAndAuthenticationData()
    {
        var site = new ReadMoaIdSite();
        // OA is itself a URL, so it is escaped inside the query.
        Assert.True(site.LoadFromUrl(id.BaseUrl + "StartAuthentication?Target=BF&OA=" + Uri.EscapeDataString("https://oa.test/login")));
        Assert.Contains("InfoboxReadRequest", HttpUtility.HtmlDecode(site.XmlRequest));
        Assert.Equal("IdentityLink", site.PushInfobox);

        // the BKU's part: it posts the identity link to DataURL, MOA-ID sends it on to the OA with a SAML artifact
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var res = http.PostAsync(site.DataUrl, new FormUrlEncodedContent(new Dictionary<string, string> { ["XMLResponse"] = IdentityLink })).Result;
        string artifact = HttpUtility.ParseQueryString(res.Headers.Location!.Query)["SAMLArtifact"]!;

        var auth = new AuthenticationData();
        Assert.True(auth.DoRequest(artifact, SoapUrl));
        // primary='undefined' gives an empty string from GetFamilyNamePrimary.
        Assert.Equal(("Max", "Mustermann", "", new DateTime(1970, 1, 2)), (auth.GivenName, auth.FamilyName, auth.GetFamilyNamePrimary(), auth.DateOfBirth));
        // The wbPK is base64 of SHA-1 over the UTF-8 text: identification value, "+", then
        // "urn:publicid:gv.at:cdid+BF". BF is the Target given at StartAuthentication.
        Assert.Equal(Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes("MDEyMzQ1Njc4OWFi+urn:publicid:gv.at:cdid+BF"))), auth.WBPK);
        Assert.Equal("urn:publicid:gv.at:cdid+BF", auth.WBPKType);
        Assert.Equal(("41", Convert.ToBase64String(Signer.RawData)), (auth.X509SerialNumber, auth.X509Certificate));

        Assert.False(new AuthenticationData().DoRequest(artifact, SoapUrl)); // an artifact is good for one request
    }

    [Fact]
    public void LoginErrors()
    {
        var site = new ReadMoaIdSite();
        // Without OA the page does not yield XmlRequest and DataURL, and errorstr names their
        // length.
        Assert.False(site.LoadFromUrl(id.BaseUrl + "StartAuthentication?Target=BF"));
        Assert.Equal("Länge von XmlRequest oder DataUrl passt nicht", site.errorstr);
        string down = $"http://127.0.0.1:{NetPki.FreePort()}/moa-id-auth/";
        Assert.False(site.LoadFromUrl(down + "StartAuthentication?Target=BF&OA=x"));
        // An unreachable server gives a different error than a bad page.
        Assert.NotEqual("Länge von XmlRequest oder DataUrl passt nicht", site.errorstr);

        // An unknown artifact gives false, but an unreachable endpoint lets WebException escape.
        Assert.False(new AuthenticationData().DoRequest("AAF1bmtub3du", SoapUrl));
        Assert.Throws<WebException>(() => new AuthenticationData().DoRequest("AAF1bmtub3du", down + "services/GetAuthenticationData"));
    }

    static string SignedDocument(string data = "Hallo Welt")
    {
        // Whitespace is preserved so the signed text is exactly what gets verified. Reference ""
        // with the enveloped transform signs the whole document.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml("<sl:CreateXMLSignatureResponse xmlns:sl='http://www.buergerkarte.at/namespaces/securitylayer/1.2#'><sl:Data>" + data + "</sl:Data></sl:CreateXMLSignatureResponse>");
        var sx = new SignedXml(doc) { SigningKey = RSA.Create(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)NetPki.LeafKey.Private)) };
        var reference = new Reference("");
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        sx.AddReference(reference);
        sx.KeyInfo.AddClause(new KeyInfoX509Data(Signer));
        sx.ComputeSignature();
        // The signature becomes the last child of the response, the shape
        // SignatureResponse2VerificationRequest unwraps.
        doc.DocumentElement!.AppendChild(doc.ImportNode(sx.GetXml(), true));
        return doc.OuterXml;
    }

    [Theory]
    [InlineData("valid", "Test", 0, 0, 0)]
    [InlineData("content changed", "Test", 1, 99, 99)]
    [InlineData("signature value changed", "Test", 2, 99, 99)]
    [InlineData("untrusted root", "Other", 0, 0, 1)]
    [InlineData("before validity", "Test", 0, 0, 2)]
    [InlineData("umlauts", "Test", 0, 0, 0)]
    public void SignatureVerification(string variant, string profile, int signature, int manifest, int certificate)
    {
        string doc = variant == "umlauts" ? SignedDocument("Grüß Gott, Jürgen Müller") : SignedDocument();
        // A changed body breaks the reference digest, giving signature code 1; the other checks
        // then report 99.
        if (variant == "content changed")
            doc = doc.Replace("Hallo Welt", "Hallo Welt!");
        // SignedXml writes SignatureValue without a prefix. Prepending "AAAA" keeps valid base64
        // but a wrong value, giving code 2.
        if (variant == "signature value changed")
            doc = doc.Replace("<SignatureValue>", "<SignatureValue>AAAA");
        // Verified as of 2000-01-01, before Signer's validity, which gives certificate code 2.
        string request = variant == "before validity"
            ? SolviDor.Moa.SignatureVerification.SignatureResponse2VerificationRequest(doc, profile, "//dsig:Signature", new DateTime(2000, 1, 1))
            : SolviDor.Moa.SignatureVerification.SignatureResponse2VerificationRequest(doc, profile);

        var status = new SolviDor.Moa.SignatureVerification("127.0.0.1", sp.Port, MoaSpServer.ServicePath).VerifySignatureExt(request);
        Assert.Equal((true, true), (status.ConnectionOk, status.XmlResponseOK));
        Assert.Equal((signature, manifest, certificate), (status.SignatureCheck, status.SignatureManifestCheck, status.CertificateCheck));
        // CheckOk holds only when all three codes are 0.
        Assert.Equal(variant is "valid" or "umlauts", status.CheckOk());
    }

    [Fact]
    public void SignatureVerificationErrors()
    {
        string request = SolviDor.Moa.SignatureVerification.SignatureResponse2VerificationRequest(SignedDocument(), "Unknown");
        var status = new SolviDor.Moa.SignatureVerification("127.0.0.1", sp.Port, MoaSpServer.ServicePath).VerifySignatureExt(request);
        // An unknown profile comes back as a SOAP fault: no verify response, and SignatureCheck
        // keeps -1.
        Assert.Equal((false, "Unbekanntes Vertrauensprofil", "TrustProfileID Unknown ist nicht konfiguriert", -1), (status.XmlResponseOK, status.faultstring, status.faultinfo, status.SignatureCheck));

        // A wrong path still connects, but the reply is not a verify response.
        status = new SolviDor.Moa.SignatureVerification("127.0.0.1", sp.Port, "/moa-spss/other").VerifySignatureExt(request);
        Assert.Equal((true, false), (status.ConnectionOk, status.XmlResponseOK));
        // With nothing listening, VerifySignature returns false rather than throwing.
        Assert.False(new SolviDor.Moa.SignatureVerification("127.0.0.1", NetPki.FreePort(), MoaSpServer.ServicePath).VerifySignature(request));

        // A non-ASCII profile name must come back unchanged in the fault info.
        request = SolviDor.Moa.SignatureVerification.SignatureResponse2VerificationRequest(SignedDocument(), "Öffentlich");
        status = new SolviDor.Moa.SignatureVerification("127.0.0.1", sp.Port, MoaSpServer.ServicePath).VerifySignatureExt(request);
        Assert.Equal("TrustProfileID Öffentlich ist nicht konfiguriert", status.faultinfo);
    }

    [Fact]
    public void SignatureVerificationReadsAReplySentInParts()
    {
        // a server that writes its reply in two parts (head and body apart, as servers often do)
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        _ = Task.Run(() =>
        {
            using var client = relay.AcceptTcpClient();
            using var upstream = new TcpClient("127.0.0.1", sp.Port);
            // The request is copied on in the background. The reply is read until the server
            // closes, then sent in two halves 300 ms apart, so the reader has to keep reading
            // until the reply is complete.
            _ = client.GetStream().CopyToAsync(upstream.GetStream());
            var reply = new MemoryStream();
            upstream.GetStream().CopyTo(reply);
            byte[] bytes = reply.ToArray();
            client.GetStream().Write(bytes, 0, bytes.Length / 2);
            Thread.Sleep(300);
            client.GetStream().Write(bytes, bytes.Length / 2, bytes.Length - bytes.Length / 2);
        });
        try
        {
            string request = SolviDor.Moa.SignatureVerification.SignatureResponse2VerificationRequest(SignedDocument(), "Test");
            var status = new SolviDor.Moa.SignatureVerification("127.0.0.1", ((IPEndPoint)relay.LocalEndpoint).Port, MoaSpServer.ServicePath).VerifySignatureExt(request);
            Assert.True(status.CheckOk());
        }
        finally { relay.Stop(); }
    }
}
