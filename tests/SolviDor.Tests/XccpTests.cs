/*
 * Runs the XCCP client against an XccpServer and a Socks5Proxy on loopback, and checks the
 * responses through SimpleXccp's CheckResponseCMS. xUnit creates a new instance per test, so each
 * test gets its own server and proxy, and Dispose releases them. Signatures use the NetPki leaf
 * key with the Officer certificate, supplied in one of three ways: packed as a PKCS#12 blob,
 * passed as BouncyCastle objects or pre-built as CMS. SimpleXccp is reached through reflection,
 * and its out parameters are read back from the argument array.
 */
using System.Net;
using System.Text;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using SolviDor.Xccp;
using XccpStandIn;
using Xunit;
using BcCert = Org.BouncyCastle.X509.X509Certificate;

namespace SolviDor.Tests;

public class XccpTests : IDisposable
{
    const string Request = "<CertificateRequest><Serial>21</Serial></CertificateRequest>";
    static readonly BcCert Officer = NetPki.Issue("CN=RA Officer", NetPki.LeafKey.Public, 31);
    readonly XccpServer server = new(IPAddress.Loopback);
    readonly Socks5Proxy proxy = new(IPAddress.Loopback);

    public void Dispose()
    {
        server.Dispose();
        proxy.Dispose();
    }

    // SimpleXccp is [Obsolete(error: true)], so source cannot name it: it is called by reflection
    static (bool Ok, object?[] Args) Simple(string method, params object?[] args)
    {
        // Overloads are told apart by parameter count; Single throws if none or more than one
        // match.
        var m = typeof(XCCP).Assembly.GetType("SolviDor.Xccp.SimpleXccp")!.GetMethods().Single(m => m.Name == method && m.GetParameters().Length == args.Length);
        // Invoke writes out results back into args, so returning the array hands them to the
        // caller.
        return ((bool)m.Invoke(null, args)!, args);
    }

    // the client's parse of a response: CheckResponseCMS(response, out doc, out code, out text)
    static (bool Ok, string Code, string Text) Status(string response)
    {
        var (ok, a) = Simple("CheckResponseCMS", response, null, null, null);
        // Index 2 holds the status code and index 3 the status text; the parsed document at index
        // 1 is not used.
        return (ok, (string)a[2]!, (string)a[3]!);
    }

    static string P12(string password)
    {
        var store = new Pkcs12StoreBuilder().Build();
        // The key entry carries the chain officer first, then CA, and the store is returned as
        // base64 for SendSigned.
        store.SetKeyEntry("officer", new AsymmetricKeyEntry(NetPki.LeafKey.Private), [new X509CertificateEntry(Officer), new X509CertificateEntry(NetPki.Ca)]);
        var ms = new MemoryStream();
        store.Save(ms, password.ToCharArray(), new SecureRandom());
        return Convert.ToBase64String(ms.ToArray());
    }

    static byte[] SignedCms(string content)
    {
        var gen = new CmsSignedDataGenerator();
        gen.AddSigner(NetPki.LeafKey.Private, Officer, CmsSignedGenerator.DigestSha256);
        gen.AddCertificates(CollectionUtilities.CreateStore(new[] { Officer }));
        // Passing true encapsulates the signed content in the CMS structure, so the request
        // travels inside it.
        return gen.Generate(new CmsProcessableByteArray(Encoding.UTF8.GetBytes(content)), true).GetEncoded();
    }

    [Fact]
    public void SignedRequestIsVerifiedByTheServer()
    {
        string response = new XCCP(null, "127.0.0.1", server.Port).SendSigned(Request, P12("pw"), "pw");
        Assert.Equal((true, "0", "CertificateRequest accepted, signed by CN=RA Officer"), Status(response));
    }

    [Theory]
    [InlineData("unsigned", "CertificateRequest accepted, unsigned")]
    [InlineData("base64 body", "CertificateRequest accepted, signed by CN=RA Officer")]
    [InlineData("socks proxy", "CertificateRequest accepted, signed by CN=RA Officer")]
    public void RequestVariants(string variant, string statusText)
    {
        var xccp = new XCCP(null, "127.0.0.1", server.Port) { base64body = variant == "base64 body" };
        if (variant == "socks proxy")
        {
            xccp.useProxy = true;
            xccp.proxyEndpoint = new IPEndPoint(IPAddress.Loopback, proxy.Port);
        }
        string response = variant == "unsigned" ? xccp.SendUnsigned(Request) : xccp.SendSignedBC(Request, Officer, NetPki.LeafKey.Private, new[] { NetPki.Ca });
        Assert.Equal((true, "0", statusText), Status(response));
        // The proxy's Relayed count rises only when the client was set to go through it.
        Assert.Equal(variant == "socks proxy" ? 1 : 0, proxy.Relayed);
    }

    [Fact]
    public void SimpleXccpSendsAPresignedRequest()
    {
        byte[] cms = SignedCms(Request);
        // args[1] receives the server's response.
        var (sent, args) = Simple("Send", Convert.ToBase64String(cms), null, "127.0.0.1", server.Port, null, true, true, false, true);
        Assert.True(sent);
        Assert.Equal((true, "0", "CertificateRequest accepted, signed by CN=RA Officer"), Status((string)args[1]!));

        // the content changed after signing: the server refuses the signature, the client sees an error status
        int at = cms.AsSpan().IndexOf("<Serial>21"u8) + 9;
        cms[at] = (byte)'2';
        (sent, args) = Simple("Send", Convert.ToBase64String(cms), null, "127.0.0.1", server.Port, null, true, true, false, true);
        Assert.True(sent);
        Assert.Equal((false, "-1", "signature invalid"), Status((string)args[1]!));
    }

    [Fact]
    public void ReplyHeaderSplitOverSegmentsIsRead()
    {
        // a server whose 18-byte reply header arrives in two TCP segments
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var serve = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            var header = new byte[14];
            stream.ReadExactly(header);
            stream.ReadExactly(new byte[header[10] << 24 | header[11] << 16 | header[12] << 8 | header[13]]);
            byte[] reply = Encoding.UTF8.GetBytes("<XCCPResponse><Status Statuscode=\"0\" Statustext=\"ok\"/></XCCPResponse>");
            // Bytes 10 to 13 carry the length as in the request; only byte 13 is set, because the
            // reply is shorter than 256 bytes.
            byte[] replyHeader = Encoding.ASCII.GetBytes("XCCPSRSP01\0\0\0\00000");
            replyHeader[13] = (byte)reply.Length;
            // Six bytes, a flush and a 200 ms pause before the other 12 make the header arrive in
            // separate reads, so the client must keep reading until all 18 bytes are in.
            stream.Write(replyHeader, 0, 6);
            stream.Flush();
            Thread.Sleep(200);
            stream.Write(replyHeader, 6, 12);
            stream.Write(reply);
        });
        try
        {
            string response = new XCCP(null, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port).SendUnsigned(Request);
            Assert.Equal((true, "0", "ok"), Status(response));
            serve.Wait();
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void Errors()
    {
        // FreePort gives a port nothing listens on: XCCP throws there, while SimpleXccp reports
        // false.
        int down = NetPki.FreePort();
        Assert.ThrowsAny<Exception>(() => new XCCP(null, "127.0.0.1", down).SendUnsigned(Request));
        Assert.False(Simple("Send", Request, null, "127.0.0.1", down, null, false, false, false, true).Ok);

        var viaProxy = new XCCP(null, "127.0.0.1", down) { useProxy = true, proxyEndpoint = new IPEndPoint(IPAddress.Loopback, proxy.Port) };
        // Through the proxy, the refused target connection surfaces as an exception with this
        // message.
        Assert.Equal("Connection refused.", Assert.ThrowsAny<Exception>(() => viaProxy.SendUnsigned(Request)).Message);

        // A wrong PKCS#12 password makes SendSigned return null instead of throwing.
        Assert.Null(new XCCP(null, "127.0.0.1", server.Port).SendSigned(Request, P12("pw"), "wrong"));
        var (ok, code, _) = Status(new XCCP(null, "127.0.0.1", server.Port).SendUnsigned("no xml"));
        // A request body that is not XML is answered with status code -3.
        Assert.Equal((false, "-3"), (ok, code));
    }
}
