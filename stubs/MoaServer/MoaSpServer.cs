// Stand-in for MOA-SP's SignatureVerification service as SolviDor's SignatureVerification (006_SolviDor/src/Moa/
// MoaClients.cs) calls it: HTTP/1.0 POST of a SOAP VerifyXMLSignatureRequest on a raw socket, answered in one write.
// It finds the signature at VerifySignatureLocation in XMLContent and checks it: SignatureCheck 0 (valid),
// 1 (a reference's digest fails), 2 (references fine, signature value fails); CertificateCheck 0 (chain to a
// root of the trust profile, valid at DateTime), 1 (no chain), 2 (outside validity), 99 when the signature failed;
// SignatureManifestCheck 0 (no manifest needed) or 99. An unknown TrustProfileID or a missing signature gets a
// SOAP fault; another path gets an HTML 404.
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace MoaStandIn;

public sealed class MoaSpServer : IDisposable
{
    const string MOA = "http://reference.e-government.gv.at/namespace/moa/20020822#";
    public const string ServicePath = "/moa-spss/services/SignatureVerification";

    readonly TcpListener listener;
    readonly IDictionary<string, X509Certificate2[]> trustProfiles;

    public MoaSpServer(IPAddress address, IDictionary<string, X509Certificate2[]> trustProfiles, int port = 0)
    {
        this.trustProfiles = trustProfiles;
        listener = new TcpListener(address, port);
        listener.Start();
        _ = Loop();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    async Task Loop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    void Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var head = new List<byte>();
            while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
            {
                var b = stream.ReadByte();
                if (b < 0)
                    return;
                head.Add((byte)b);
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
            var length = lines.Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                .Select(l => int.Parse(l[15..].Trim())).FirstOrDefault();
            var body = new byte[length];
            stream.ReadExactly(body);

            string reply;
            if (lines[0].Split(' ') is [_, ServicePath, ..])
                reply = "HTTP/1.0 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\n\r\n" + Answer(Encoding.UTF8.GetString(body));
            else
                reply = "HTTP/1.0 404 Not Found\r\nContent-Type: text/html\r\n\r\n<html><body>not found</body></html>";
            stream.Write(Encoding.UTF8.GetBytes(reply));
        }
    }

    string Answer(string soap)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(soap);
        string Text(string name) => doc.GetElementsByTagName(name, MOA)[0]?.InnerText.Trim() ?? "";
        var profile = Text("TrustProfileID");
        if (!trustProfiles.TryGetValue(profile, out var roots))
            return Fault("2203", "Unbekanntes Vertrauensprofil", "TrustProfileID " + profile + " ist nicht konfiguriert");

        // the signed document: the element in XMLContent, as a document of its own (for URI="" references)
        var signed = new XmlDocument { PreserveWhitespace = true };
        var content = doc.GetElementsByTagName("XMLContent", MOA)[0]?.ChildNodes.OfType<XmlElement>().FirstOrDefault();
        var location = (XmlElement?)doc.GetElementsByTagName("VerifySignatureLocation", MOA)[0];
        XmlElement? sig = null;
        if (content != null && location != null)
        {
            signed.AppendChild(signed.ImportNode(content, true));
            var ns = new XmlNamespaceManager(signed.NameTable);
            foreach (XmlAttribute a in location.Attributes)
                if (a.Prefix == "xmlns")
                    ns.AddNamespace(a.LocalName, a.Value);
            sig = signed.SelectSingleNode(location.InnerText.Trim(), ns) as XmlElement;
        }
        if (sig == null)
            return Fault("2264", "Signatur nicht gefunden", "VerifySignatureLocation " + location?.InnerText + " trifft keine dsig:Signature");

        var sx = new SignedXml(signed);
        sx.LoadXml(sig);
        var certs = sx.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates!.Cast<X509Certificate2>()).ToList();
        var signer = certs.FirstOrDefault();
        int sigCode, certCode;
        if (signer == null)
            sigCode = 2;
        else if (sx.CheckSignature(signer, true))
            sigCode = 0;
        else
            sigCode = SignatureValueValid(sx, sig, signer) ? 1 : 2;

        if (sigCode != 0)
            certCode = 99;
        else
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(roots);
            chain.ChainPolicy.ExtraStore.AddRange(certs.ToArray());
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (DateTime.TryParse(Text("DateTime"), out var at) && at > DateTime.MinValue)
                chain.ChainPolicy.VerificationTime = at;
            var built = chain.Build(signer!);
            var flags = chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (f, s) => f | s.Status);
            certCode = built ? 0 : flags == X509ChainStatusFlags.NotTimeValid ? 2 : 1;
        }

        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
            + "<VerifyXMLSignatureResponse xmlns=\"" + MOA + "\"><SignatureCheck><Code>" + sigCode + "</Code></SignatureCheck>"
            + "<SignatureManifestCheck><Code>" + (sigCode == 0 ? 0 : 99) + "</Code></SignatureManifestCheck>"
            + "<CertificateCheck><Code>" + certCode + "</Code></CertificateCheck></VerifyXMLSignatureResponse></soapenv:Body></soapenv:Envelope>";
    }

    // the signature value over the canonical SignedInfo, with the namespace declarations in scope where it stands
    static bool SignatureValueValid(SignedXml sx, XmlElement sig, X509Certificate2 cert)
    {
        var signedInfo = new XmlDocument { PreserveWhitespace = true };
        signedInfo.LoadXml(sig.GetElementsByTagName("SignedInfo", SignedXml.XmlDsigNamespaceUrl)[0]!.OuterXml);
        var root = signedInfo.DocumentElement!;
        for (var e = sig; e != null; e = e.ParentNode as XmlElement)
            foreach (XmlAttribute a in e.Attributes)
                if ((a.Prefix == "xmlns" || a.Name == "xmlns") && !root.HasAttribute(a.Name))
                    root.SetAttribute(a.Name, a.Value);
        var c14n = sx.SignedInfo!.CanonicalizationMethodObject;
        c14n.LoadInput(signedInfo);
        var method = sx.SignatureMethod ?? "";
        var hash = method.EndsWith("sha1") ? HashAlgorithmName.SHA1 : method.EndsWith("sha512") ? HashAlgorithmName.SHA512
            : method.EndsWith("sha384") ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256;
        using var rsa = cert.GetRSAPublicKey();
        return rsa != null && rsa.VerifyData((Stream)c14n.GetOutput(typeof(Stream)), sx.SignatureValue!, hash, RSASignaturePadding.Pkcs1);
    }

    static string Fault(string code, string text, string info) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body><soapenv:Fault>"
        + "<faultcode>soapenv:Server</faultcode><faultstring>" + SecurityElement.Escape(text) + "</faultstring><detail><ErrorResponse xmlns=\"" + MOA
        + "\"><ErrorCode>" + code + "</ErrorCode><Info>" + SecurityElement.Escape(info) + "</Info></ErrorResponse></detail></soapenv:Fault></soapenv:Body></soapenv:Envelope>";

    public void Dispose() => listener.Stop();
}
