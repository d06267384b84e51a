using System.Text;
using System.Xml;
using SolviDor.Xml.XmlVerify;
using Xunit;

namespace SolviDor.Tests;

public class MoaMessageTests
{
    const string SL = "http://www.buergerkarte.at/namespaces/securitylayer/1.2#";
    const string DSIG = "http://www.w3.org/2000/09/xmldsig#";

    static XmlElement ParseRequest(string request)
    {
        var doc = new XmlDocument();
        doc.LoadXml(request);
        return doc.DocumentElement!;
    }

    [Fact]
    public void RequestCarriesDocumentLocationDateAndProfile()
    {
        var request = new VerifyXMLSignatureRequest
        {
            XmlSignature = "<doc><dsig:Signature xmlns:dsig='" + DSIG + "'/></doc>",
            ProfilId = "Test-Signaturdienste",
            VerifyDateTime = new DateTime(2024, 1, 2, 3, 4, 5),
            SignatureLocation = "//dsig:Signature",
        };
        // The prefix used in SignatureLocation has to be declared, and must end up in scope on the
        // VerifySignatureLocation element.
        request.SignatureLocationNamespaces["dsig"] = DSIG;

        XmlElement root = ParseRequest(request.GetRequest());
        var ns = new XmlNamespaceManager(new NameTable());
        ns.AddNamespace("moa", "http://reference.e-government.gv.at/namespace/moa/20020822#");
        // Written in xsd form without a zone. Without VerifyDateTime the element is left out
        // entirely, as the last assert shows.
        Assert.Equal("2024-01-02T03:04:05", root.SelectSingleNode("moa:DateTime", ns)!.InnerText);
        string content = root.SelectSingleNode("//moa:Base64Content", ns)!.InnerText;
        // The document travels as base64 of its UTF-8 bytes.
        Assert.Equal(request.XmlSignature, Encoding.UTF8.GetString(Convert.FromBase64String(content)));
        var location = (XmlElement)root.SelectSingleNode("//moa:VerifySignatureLocation", ns)!;
        Assert.Equal("//dsig:Signature", location.InnerText);
        Assert.Equal(DSIG, location.GetNamespaceOfPrefix("dsig"));
        Assert.Equal("Test-Signaturdienste", root.SelectSingleNode("moa:TrustProfileID", ns)!.InnerText);

        Assert.DoesNotContain("DateTime", new VerifyXMLSignatureRequest().GetRequest());
    }

    [Fact]
    public void RequestUnwrapsTheSignatureOfACreateXmlSignatureResponse()
    {
        var request = new VerifyXMLSignatureRequest
        {
            XmlSignature = "<sl:CreateXMLSignatureResponse xmlns:sl='" + SL + "' xmlns:dsig='" + DSIG + "'>\n" +
                           "<dsig:Signature><dsig:SignatureValue>QUJD</dsig:SignatureValue></dsig:Signature>\n</sl:CreateXMLSignatureResponse>",
        };
        // Only the dsig:Signature inside the response is sent; the sl wrapper is stripped.
        string content = ParseRequest(request.GetRequest()).GetElementsByTagName("moa:Base64Content")[0]!.InnerText;
        var signature = new XmlDocument();
        signature.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(content)));
        Assert.Equal("Signature", signature.DocumentElement!.LocalName);
        Assert.Equal(DSIG, signature.DocumentElement.NamespaceURI);
        Assert.Equal("QUJD", signature.DocumentElement.InnerText);
    }

    /// <summary>
    /// A null code leaves its check element out. The manifest code is padded with spaces, so
    /// parsing has to trim.
    /// </summary>
    static string Response(string sig, string cert, string manifest) =>
        "<sl:VerifyXMLSignatureResponse xmlns:sl='" + SL + "'>" +
        (sig == null ? "" : "<sl:SignatureCheck><sl:Code>" + sig + "</sl:Code></sl:SignatureCheck>") +
        (cert == null ? "" : "<sl:CertificateCheck><sl:Code>" + cert + "</sl:Code></sl:CertificateCheck>") +
        (manifest == null ? "" : "<sl:SignatureManifestCheck><sl:Code> " + manifest + " </sl:Code></sl:SignatureManifestCheck>") +
        "</sl:VerifyXMLSignatureResponse>";

    [Fact]
    public void ResponseParsesCodesAndValidity()
    {
        var response = new VerifyXmlSignatureResponse();
        // Valid only when all three codes are 0.
        Assert.True(response.Parse(Response("0", "0", "0")));
        Assert.True(response.Valid);
        Assert.StartsWith("Die Überprüfung der Hash-Werte und des Werts", response.SignatureCheckText);

        // One nonzero code is enough to make the response invalid; 99 on the manifest is reported
        // as a check not performed.
        Assert.True(response.Parse(Response("0", "4", "99")));
        Assert.False(response.Valid);
        Assert.Contains("widerrufen", response.CertificateCheckText);
        Assert.Contains("nicht durchgeführt", response.SignatureManifestCheckText);
        // Malformed XML makes Parse return false.
        Assert.False(response.Parse("<unclosed>"));
    }

    [Theory]
    [InlineData(null, "0", "0")]
    [InlineData("0", null, "0")]
    [InlineData("0", "0", null)]
    [InlineData("x", "0", "0")]
    [InlineData("0", "x", "0")]
    [InlineData("0", "0", "x")]
    public void ResponseRejectsMissingOrNonNumericChecks(string? sig, string? cert, string? manifest)
    {
        // Any missing or non-numeric code makes Parse return false.
        Assert.False(new VerifyXmlSignatureResponse().Parse(Response(sig!, cert!, manifest!)));
    }

    [Fact]
    public void ResponseTakesFaultStringAndInfoOfASoapFault()
    {
        var response = new VerifyXmlSignatureResponse();
        // For a SOAP fault the faultstring and detail/Info are taken, and check texts fall back to
        // "Wert nicht vorhanden".
        response.Parse("<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body><soap:Fault>" +
                       "<faultstring>Server error</faultstring><detail><Info>trust profile unknown</Info></detail></soap:Fault></soap:Body></soap:Envelope>");
        Assert.Equal("Server error", response.FaultString);
        Assert.Equal("trust profile unknown", response.FaultInfo);
        Assert.Equal("Wert nicht vorhanden", response.SignatureCheckText);
    }
}
