/*
 * NetPki is a BouncyCastle test CA whose certificates carry CRL distribution points pointing at
 * loopback URLs. Each CrlTests instance (xUnit makes one per test) runs an HttpListener on a free
 * port. The listener answers every request with whatever bytes the served field holds at that
 * moment. Tests reassign served before calling CertificateCrlCheck.CheckCrl to choose the CRL, or
 * the non-CRL body, that the check downloads. They then compare the ValidationResult and the
 * reported reason and revocation time.
 */
using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SolviDor.Certificate;
using Xunit;
using BcCert = Org.BouncyCastle.X509.X509Certificate;

namespace SolviDor.Tests;

// A test CA (BouncyCastle) issuing certificates and CRLs for the network client tests, and free loopback ports.
static class NetPki
{
    /// <summary>
    /// Static, so the 2048-bit RSA pairs are made once per run. All leaves share LeafKey, since
    /// only serials and distribution points differ between them.
    /// </summary>
    public static readonly AsymmetricCipherKeyPair CaKey = NewKey(), LeafKey = NewKey();
    /// <summary>
    /// Self-signed in effect: Issue always uses the CA name as issuer and signs with CaKey. Serial
    /// 1 and basic constraints mark it as the CA.
    /// </summary>
    public static readonly BcCert Ca = Issue("CN=SolviDor Test CA", CaKey.Public, 1, null, true);
    /// <summary>
    /// Midnight UTC minus two hours, a whole second. It can be compared exactly with the time read
    /// back from the CRL.
    /// </summary>
    public static readonly DateTime RevokedAt = DateTime.UtcNow.Date.AddHours(-2);

    static AsymmetricCipherKeyPair NewKey()
    {
        var gen = new RsaKeyPairGenerator();
        gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        return gen.GenerateKeyPair();
    }

    /// <summary>
    /// Every certificate is valid from a day ago until 30 days ahead. The flag ca adds critical
    /// basic constraints.
    /// </summary>
    public static BcCert Issue(string subject, AsymmetricKeyParameter key, long serial, string? crlDp = null, bool ca = false)
    {
        var gen = new X509V3CertificateGenerator();
        gen.SetSerialNumber(BigInteger.ValueOf(serial));
        gen.SetIssuerDN(new X509Name("CN=SolviDor Test CA"));
        gen.SetSubjectDN(new X509Name(subject));
        gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        gen.SetNotAfter(DateTime.UtcNow.AddDays(30));
        gen.SetPublicKey(key);
        if (ca)
            gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
        // For example, "a b" gives two distribution points, a then b, which the fallback test
        // relies on.
        if (crlDp != null) // one distribution point for each URL (separated by spaces)
            gen.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(crlDp.Split(' ').Select(dp => new DistributionPoint(
                new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, dp))), null, null)).ToArray()));
        return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", CaKey.Private));
    }

    // a CRL of the test CA with the one serial revoked (reason keyCompromise; 0: no reason code, only an invalidity date),
    // signed by the CA's key or another one, next update in a day or the given hours
    public static byte[] Crl(long revokedSerial, int reason = CrlReason.KeyCompromise, AsymmetricKeyParameter? signer = null, int nextUpdateHours = 24)
    {
        var gen = new X509V2CrlGenerator();
        gen.SetIssuerDN(Ca.SubjectDN);
        // thisUpdate lies two days back, so the CRL is current now unless nextUpdateHours is
        // negative.
        gen.SetThisUpdate(DateTime.UtcNow.AddDays(-2));
        gen.SetNextUpdate(DateTime.UtcNow.AddHours(nextUpdateHours));
        // The same time is used both as the revocation date and as the invalidity date.
        gen.AddCrlEntry(BigInteger.ValueOf(revokedSerial), RevokedAt, reason, RevokedAt);
        // Any signer other than CaKey gives a CRL whose signature does not check out against Ca.
        return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signer ?? CaKey.Private)).GetEncoded();
    }

    /// <summary>
    /// Binds port 0, reads the port the system assigned, and releases it. The port is only known to
    /// be free at that moment. It serves both the listener and URLs where nothing listens.
    /// </summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

public class CrlTests : IDisposable
{
    readonly HttpListener http = new();
    readonly string url;
    /// <summary>
    /// Starts as a valid CRL revoking serial 7. The listener task reads the field on each request.
    /// </summary>
    byte[] served = NetPki.Crl(7);

    public CrlTests()
    {
        // HttpListener prefixes must end in a slash.
        url = $"http://127.0.0.1:{NetPki.FreePort()}/";
        http.Prefixes.Add(url);
        http.Start();
        // Every request gets the same bytes, whatever its path. The loop runs until Dispose closes
        // the listener.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                ctx.Response.OutputStream.Write(served);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => http.Close();

    [Fact]
    public void CrlOverHttpFindsTheRevokedSerialWithReasonAndTime()
    {
        // Serial 7 is the one revoked in the initially served CRL.
        var revoked = NetPki.Issue("CN=Revoked", NetPki.LeafKey.Public, 7, url + "ca.crl");
        Assert.Equal(ValidationResult.Revoked, CertificateCrlCheck.CheckCrl(revoked, out int reason, out DateTime time));
        Assert.Equal(CrlReason.KeyCompromise, reason);
        Assert.Equal(NetPki.RevokedAt, time);

        // Serial 8 is not on the list: Valid, with reason 0.
        var valid = NetPki.Issue("CN=Valid", NetPki.LeafKey.Public, 8, url + "ca.crl");
        Assert.Equal(ValidationResult.Valid, CertificateCrlCheck.CheckCrl(valid, out reason, out _));
        Assert.Equal(0, reason);
    }

    [Theory]
    [InlineData("server down", ValidationResult.GeneralError)]
    [InlineData("no CRL", ValidationResult.GeneralError)]
    [InlineData("no CRL DP", ValidationResult.Unknown)]
    public void CrlOverHttpErrors(string error, ValidationResult expected)
    {
        // "server down" points at a port with nothing listening. "no CRL" serves HTML. A
        // certificate without a distribution point gives Unknown rather than GeneralError.
        string? dp = error switch
        {
            "server down" => $"http://127.0.0.1:{NetPki.FreePort()}/ca.crl",
            "no CRL DP" => null,
            _ => url + "ca.crl",
        };
        // Set in every case, but it only matters for "no CRL", the only case that reaches the
        // listener.
        served = "<html>no CRL here</html>"u8.ToArray();
        Assert.Equal(expected, CertificateCrlCheck.CheckCrl(NetPki.Issue("CN=Leaf", NetPki.LeafKey.Public, 7, dp), out _, out _));
    }

    [Fact]
    public void RevokedEntryWithoutReasonCodeStaysRevoked()
    {
        // A reason of 0 still gives Revoked, with the revocation time present.
        served = NetPki.Crl(7, reason: 0);
        var revoked = NetPki.Issue("CN=Revoked", NetPki.LeafKey.Public, 7, url + "ca.crl");
        Assert.Equal(ValidationResult.Revoked, CertificateCrlCheck.CheckCrl(revoked, out int reason, out DateTime time));
        Assert.Equal(0, reason);
        Assert.Equal(NetPki.RevokedAt, time);
    }

    [Fact]
    public void NextDistributionPointIsTriedWhenTheFirstFails()
    {
        // The first point has no listener. The Revoked result shows that CheckCrl moves on to the
        // second point.
        var revoked = NetPki.Issue("CN=Revoked", NetPki.LeafKey.Public, 7, $"http://127.0.0.1:{NetPki.FreePort()}/ca.crl {url}ca.crl");
        Assert.Equal(ValidationResult.Revoked, CertificateCrlCheck.CheckCrl(revoked, out _, out _));
    }

    [Fact]
    public void OutdatedCrlOrOneTheIssuerDidNotSignIsNoAnswer()
    {
        var cert = NetPki.Issue("CN=Revoked", NetPki.LeafKey.Public, 7, url + "ca.crl");
        // This overload takes the issuer, here Ca. The valid CA-signed CRL passes that check and
        // reports Revoked.
        Assert.Equal(ValidationResult.Revoked, CertificateCrlCheck.CheckCrl(null, cert, out _, out _, NetPki.Ca));

        // The CRL no longer lists serial 7, and its nextUpdate lies an hour in the past. The
        // answer is GeneralError, not Valid, so an outdated list gives no verdict.
        served = NetPki.Crl(8, nextUpdateHours: -1);
        Assert.Equal(ValidationResult.GeneralError, CertificateCrlCheck.CheckCrl(cert, out _, out _));

        // Signed with LeafKey, so verifying it against Ca fails and gives GeneralError rather than
        // Valid.
        served = NetPki.Crl(8, signer: NetPki.LeafKey.Private);
        Assert.Equal(ValidationResult.GeneralError, CertificateCrlCheck.CheckCrl(null, cert, out _, out _, NetPki.Ca));
    }
}
