// Stand-in for the XCCP server (certificate management protocol) that SolviDor's XCCP client
// (006_SolviDor/src/Xccp/XCCP.cs) talks to, written from the client's code: a request is a 14-byte header
// ("XCCPCSIM" unsigned or "XCCPCP7M" CMS-signed, "01", body length in bytes 10..13 big-endian) and the body
// (XML, or a CMS SignedData holding the XML, DER or base64). The reply is an 18-byte header (length in bytes
// 10..13) and an XML body whose <Status Statuscode Statustext> says what was found: 0 for a well-formed
// request (and a valid signature), negative codes for a bad signature, bad CMS or bad XML.
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Cms;

namespace XccpStandIn;

public sealed class XccpServer : IDisposable
{
    readonly TcpListener listener;

    public XccpServer(IPAddress address, int port = 0)
    {
        listener = new TcpListener(address, port);
        listener.Start();
        _ = AcceptLoop();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    async Task AcceptLoop()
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
        using (var stream = client.GetStream())
        {
            var header = new byte[14];
            stream.ReadExactly(header);
            var kind = Encoding.ASCII.GetString(header, 0, 8);
            var len = header[10] << 24 | header[11] << 16 | header[12] << 8 | header[13];
            var body = new byte[len];
            stream.ReadExactly(body);

            var reply = Encoding.UTF8.GetBytes(Answer(kind, body));
            var replyHeader = Encoding.ASCII.GetBytes("XCCPSRSP01\0\0\0\00000");
            for (var i = 0; i < 4; i++)
                replyHeader[13 - i] = (byte)(reply.Length >> (i * 8));
            stream.Write(replyHeader);
            stream.Write(reply);
        }
    }

    static string Answer(string kind, byte[] body)
    {
        var signer = "";
        if (kind == "XCCPCP7M")
        {
            CmsSignedData cms;
            try
            {
                var der = body.Length > 0 && body[0] == 0x30 ? body : Convert.FromBase64String(Encoding.ASCII.GetString(body));
                cms = new CmsSignedData(der);
                var content = new MemoryStream();
                cms.SignedContent.Write(content);
                body = content.ToArray();
            }
            catch (Exception ex)
            {
                return Status("-2", "no CMS SignedData: " + ex.Message, "");
            }
            var certs = cms.GetCertificates();
            foreach (SignerInformation si in cms.GetSignerInfos().GetSigners())
            {
                var cert = certs.EnumerateMatches(si.SignerID).FirstOrDefault();
                bool valid;
                try { valid = cert != null && si.Verify(cert); }
                catch (CmsException) { valid = false; }
                if (!valid)
                    return Status("-1", "signature invalid", "");
                signer = cert!.SubjectDN.ToString();
            }
            if (signer.Length == 0)
                return Status("-1", "no signer", "");
        }
        else if (kind != "XCCPCSIM")
            return Status("-4", "unknown header " + kind, "");

        var doc = new XmlDocument();
        try { doc.LoadXml(Encoding.UTF8.GetString(body)); }
        catch (XmlException ex) { return Status("-3", "request is no XML: " + ex.Message, ""); }
        return Status("0", doc.DocumentElement!.LocalName + " accepted" + (signer.Length > 0 ? ", signed by " + signer : ", unsigned"),
            doc.DocumentElement.LocalName);
    }

    static string Status(string code, string text, string request) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><XCCPResponse xmlns=\"urn:solvidor:xccp-stand-in\"><Status Statuscode=\"" + code
        + "\" Statustext=\"" + SecurityElement.Escape(text) + "\"/><Request>" + SecurityElement.Escape(request) + "</Request></XCCPResponse>";

    public void Dispose() => listener.Stop();
}
