using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.Net;
using SolviDor.Certificate;
using SolviDor.Certificate.LDAP;
using Xunit;

namespace SolviDor.Tests;

// Debian's slapd on 127.0.0.1 and a free port, started by stubs/ldap/slapd.sh with a temporary configuration,
// holding the test CA's CRL (one serial revoked) and a certificate found by its serial number.
public sealed class SlapdFixture : IDisposable
{
    public const string Base = "dc=solvidor,dc=test", CrlEntry = "cn=crl-ca," + Base, SpacedCrlEntry = "cn=crl of ca," + Base;
    public readonly int Port = NetPki.FreePort();
    public readonly byte[] Certificate = NetPki.Issue("CN=Directory Leaf", NetPki.LeafKey.Public, 21).GetEncoded();
    readonly Process slapd;
    readonly string dir = Directory.CreateTempSubdirectory("solvidor-slapd").FullName;

    public SlapdFixture()
    {
        // Walk up from the test output folder to the one holding Security.slnx, so the script path
        // resolves wherever the test binaries are placed.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Security.slnx")))
            root = Path.GetDirectoryName(root)!;
        // A fresh admin password for each run. The script gets it and the bind below uses it, so
        // no fixed credential is involved.
        string password = Guid.NewGuid().ToString("N");
        slapd = Process.Start("bash", [Path.Combine(root, "stubs/ldap/slapd.sh"), Port.ToString(), dir, password]);

        using var conn = new LdapConnection(new LdapDirectoryIdentifier("127.0.0.1", Port), new NetworkCredential("cn=admin," + Base, password), AuthType.Basic);
        conn.SessionOptions.ProtocolVersion = 3;
        // slapd starts in the background, so retry the bind every 200 ms. Failures with i from 0
        // to 49 are swallowed; the one at i == 50 escapes, so the fixture gives up after about ten
        // seconds.
        for (int i = 0; ; i++)
        {
            try { conn.Bind(); break; }
            catch (LdapException) when (i < 50) { Thread.Sleep(200); }
        }
        // The base entry has to exist before any entry beneath it can be added.
        conn.SendRequest(new AddRequest(Base, new DirectoryAttribute("objectClass", "organization", "dcObject"),
            new DirectoryAttribute("o", "solvidor"), new DirectoryAttribute("dc", "solvidor")));
        conn.SendRequest(new AddRequest(CrlEntry, new DirectoryAttribute("objectClass", "cRLDistributionPoint"),
            new DirectoryAttribute("certificateRevocationList;binary", NetPki.Crl(21))));
        // The same CRL again, under a name with spaces, for the URL-escaping test.
        conn.SendRequest(new AddRequest(SpacedCrlEntry, new DirectoryAttribute("objectClass", "cRLDistributionPoint"),
            new DirectoryAttribute("certificateRevocationList;binary", NetPki.Crl(21))));
        // Found by its eidCertificateSerialNumber attribute, which holds 21 as text.
        conn.SendRequest(new AddRequest("cn=leaf-21," + Base, new DirectoryAttribute("objectClass", "eidCertificate"),
            new DirectoryAttribute("eidCertificateSerialNumber", "21"), new DirectoryAttribute("userCertificate;binary", Certificate)));
    }

    public void Dispose()
    {
        // Wait for the process to end before deleting the directory it works in.
        slapd.Kill();
        slapd.WaitForExit();
        Directory.Delete(dir, true);
    }
}

public class LdapTests(SlapdFixture slapd) : IClassFixture<SlapdFixture>
{
    /// <summary>
    /// The part after '?' names the attribute to read. The port defaults to the fixture's server.
    /// </summary>
    string Url(string dn, int? port = null) => $"ldap://127.0.0.1:{port ?? slapd.Port}/{dn}?certificateRevocationList;binary";

    [Fact]
    public void CrlOverLdapFindsTheRevokedSerial()
    {
        var revoked = NetPki.Issue("CN=Revoked", NetPki.LeafKey.Public, 21, Url(SlapdFixture.CrlEntry));
        Assert.Equal(ValidationResult.Revoked, CertificateCrlCheck.CheckCrl(revoked, out int reason, out DateTime time));
        Assert.Equal(1, reason);
        Assert.Equal(NetPki.RevokedAt, time);
        var valid = NetPki.Issue("CN=Valid", NetPki.LeafKey.Public, 22, Url(SlapdFixture.CrlEntry));
        Assert.Equal(ValidationResult.Valid, CertificateCrlCheck.CheckCrl(valid, out _, out _));
    }

    [Fact]
    public void CrlOverLdapWithSpacesInTheEntryName()
    {
        // The URL carries the spaces as %20, so the check has to unescape them before it can find
        // the entry.
        var revoked = NetPki.Issue("CN=Revoked", NetPki.LeafKey.Public, 21, Url(SlapdFixture.SpacedCrlEntry.Replace(" ", "%20")));
        Assert.Equal(ValidationResult.Revoked, CertificateCrlCheck.CheckCrl(revoked, out _, out _));
    }

    [Fact]
    public void CertificateBySerialNumber()
    {
        var ldap = new Ldap();
        Assert.True(ldap.Connect($"127.0.0.1:{slapd.Port}"));
        Assert.Equal(slapd.Certificate, ldap.GetCert(SlapdFixture.Base, "21"));
        Assert.Null(ldap.GetCert(SlapdFixture.Base, "22"));
        // "*" must not match entry 21, so the serial has to be used literally rather than as a
        // search pattern.
        Assert.Null(ldap.GetCert(SlapdFixture.Base, "*"));
        Assert.True(ldap.Disconnect());
    }

    [Theory]
    [InlineData("server down")]
    [InlineData("no such entry")]
    public void CrlOverLdapErrors(string error)
    {
        // Nothing listens on a fresh free port; the other case reaches the server but names an
        // entry that does not exist. Both must give GeneralError, not Valid.
        string url = error == "server down" ? Url(SlapdFixture.CrlEntry, NetPki.FreePort()) : Url("cn=other-ca," + SlapdFixture.Base);
        var cert = NetPki.Issue("CN=Leaf", NetPki.LeafKey.Public, 21, url);
        Assert.Equal(ValidationResult.GeneralError, CertificateCrlCheck.CheckCrl(cert, out _, out _));
    }
}
