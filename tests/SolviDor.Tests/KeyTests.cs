using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SolviDor.Certificate;
using SolviDor.Certificate.Microsoft;
using SolviDor.Certificate.OCSP;
using SolviDor.Crypto;
using Xunit;
using BcCert = Org.BouncyCastle.X509.X509Certificate;

namespace SolviDor.Tests;

public class KeyTests
{
    static AsymmetricCipherKeyPair NewRsa()
    {
        var gen = new RsaKeyPairGenerator();
        gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        return gen.GenerateKeyPair();
    }

    static BcCert NewCert(string subject, AsymmetricCipherKeyPair key, string issuer, AsymmetricKeyParameter issuerKey)
    {
        var gen = new X509V3CertificateGenerator();
        gen.SetSerialNumber(BigInteger.ValueOf(Random.Shared.Next(1, int.MaxValue)));
        gen.SetSubjectDN(new X509Name(subject));
        gen.SetIssuerDN(new X509Name(issuer));
        gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        gen.SetNotAfter(DateTime.UtcNow.AddDays(1));
        gen.SetPublicKey(key.Public);
        return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey));
    }

    static readonly AsymmetricCipherKeyPair CaKey = NewRsa(), LeafKey = NewRsa();
    static readonly BcCert Ca = NewCert("CN=Test CA", CaKey, "CN=Test CA", CaKey.Private);
    static readonly BcCert Leaf = NewCert("CN=Card Holder", LeafKey, "CN=Test CA", CaKey.Private);

    static byte[] P12(string password)
    {
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("holder", new AsymmetricKeyEntry(LeafKey.Private),
            new[] { new X509CertificateEntry(Leaf), new X509CertificateEntry(Ca) });
        using var ms = new MemoryStream();
        store.Save(ms, password.ToCharArray(), new SecureRandom());
        return ms.ToArray();
    }

    [Fact]
    public void P12LoadsKeyCertificateAndChainAndExportsAgain()
    {
        var p12 = new SolviDorP12("sid");
        Assert.True(p12.LoadFromBase64(Convert.ToBase64String(P12("1234")), "1234"));
        Assert.Equal(Leaf, p12.Certificate);
        Assert.Equal(LeafKey.Private, p12.PrivateKey);
        Assert.Equal("holder", p12.Alias);
        Assert.Contains(Ca, p12.Chain);

        string file = Path.GetTempFileName();
        using (var fs = File.Create(file))
            Assert.True(p12.Export(fs, "neu"));
        var again = new SolviDorP12();
        Assert.True(again.Load(file, "neu"));
        Assert.Equal(Leaf, again.Certificate);
        File.Delete(file);
    }

    [Fact]
    public void P12RefusesWrongPasswordBadDataAndMismatchedEntries()
    {
        var p12 = new SolviDorP12();
        Assert.False(p12.LoadFromBinaryData(P12("1234"), "0000"));
        Assert.False(p12.LoadFromBase64("not base64!", "1234"));
        Assert.False(p12.LoadFromBinaryData(null!, "1234"));
        Assert.False(p12.Load("/no/such.p12", "1234"));
        Assert.False(p12.LoadFromPkcs12Store(null!));

        var certOnly = new Pkcs12StoreBuilder().Build();
        certOnly.SetCertificateEntry("ca", new X509CertificateEntry(Ca));
        Assert.False(p12.LoadFromPkcs12Store(certOnly));

        Assert.False(p12.SetEntry("x", CaKey.Private, Leaf));
        Assert.True(p12.SetEntry("x", LeafKey.Private, Leaf));
    }

    [Fact]
    public void P12ChainHoldsEachCaCertificateOnceAndASecondLoadKeepsNothingOfTheFirst()
    {
        var p12 = new SolviDorP12();
        Assert.True(p12.LoadFromBinaryData(P12("1234"), "1234"));
        Assert.Equal([Ca], p12.Chain);

        var certOnly = new Pkcs12StoreBuilder().Build();
        certOnly.SetCertificateEntry("ca", new X509CertificateEntry(Ca));
        Assert.False(p12.LoadFromPkcs12Store(certOnly));
        Assert.Null(p12.PrivateKey);
        Assert.Null(p12.Certificate);
    }

    [Fact]
    public void EcdsaKeyMakesARequestAndSignsWithTheSameKey()
    {
        var key = new ECDSAKey("sid");
        Assert.True(key.Generate());
        var imported = new ECDSAKey("sid");
        Assert.True(imported.ImportPrivateKey(key.ExportPrivateKey()));

        var p10 = new SolviDorPkcs10();
        Assert.True(p10.LoadFromBase64(imported.GeneratePkcs10("AT", "Card Holder")));
        Assert.True(p10.Verify());
        Assert.Equal(KeyType.ECDSA, p10.GetKeyType());
        Assert.Equal("1.2.840.10045.4.3.2", p10.GetSignAlgoOid());
        Assert.Equal("C=AT,CN=Card Holder", p10.PKCS10.GetCertificationRequestInfo().Subject.ToString());

        byte[] hash = SHA256.HashData("to be signed"u8);
        byte[] signature = key.SignData(hash);
        Assert.Equal(64, signature.Length);
        using ECDsa verifier = ECDsa.Create();
        verifier.ImportSubjectPublicKeyInfo(p10.GetPubKeyInfoSequence(), out _);
        Assert.True(verifier.VerifyHash(hash, signature));

        Assert.False(imported.ImportPrivateKey("-----BEGIN EC PRIVATE KEY-----\nAAAA\n-----END EC PRIVATE KEY-----"));
        Assert.Null(new ECDSAKey("sid").SignData(hash));
        Assert.Null(new ECDSAKey("sid").GeneratePkcs10("AT", "x"));
    }

    [Fact]
    public void Pkcs10ReadsPemAndBinaryRequests()
    {
        using RSA rsa = RSA.Create(2048);
        byte[] der = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=Rsa", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequest();
        var p10 = new SolviDorPkcs10();
        Assert.True(p10.Load(der));
        Assert.Equal(KeyType.RSA, p10.GetKeyType());
        Assert.Equal(rsa.ExportSubjectPublicKeyInfo(), p10.GetPubKeyInfoSequence());
        string pem = p10.ToPem();
        Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", pem);
        var fromPem = new SolviDorPkcs10();
        Assert.True(fromPem.LoadFromPem(pem));
        Assert.True(fromPem.Verify());
        Assert.NotNull(fromPem.GetPublicKey());

        Assert.False(p10.Load(new byte[] { 1, 2, 3 }));
        Assert.False(p10.LoadFromBase64("%%"));
        Assert.False(p10.LoadFromPem("no pem"));
        Assert.Equal(KeyType.Unknown, p10.GetKeyType());
        Assert.False(p10.Verify());
        Assert.Null(p10.ToPem());
    }

    [Theory]
    [InlineData("rsa", 0, KeyType.RSA)]
    [InlineData("ECDSA", 1, KeyType.ECDSA)]
    [InlineData("ecc", 1, KeyType.ECDSA)]
    [InlineData("Ec", 1, KeyType.ECDSA)]
    [InlineData("dsa", 2, KeyType.Unknown)]
    public void KeyTypeFromNameAndNumber(string name, int number, KeyType type)
    {
        Assert.Equal(type, KeyTypeEx.FromString(name));
        Assert.Equal(type, KeyTypeEx.FromInt(number));
    }

    [Fact]
    public void CertificateParsesFromPemAndBuildsAChain()
    {
        string pem = "-----BEGIN CERTIFICATE-----\r\n" + Convert.ToBase64String(Leaf.GetEncoded(), Base64FormattingOptions.InsertLineBreaks) + "\r\n-----END CERTIFICATE-----\r\n";
        var cert = Functions.ParseCert(pem);
        Assert.Equal("CN=Card Holder", cert.Subject);
        Assert.Equal(cert.RawData, Functions.ParseCert(Convert.ToBase64String(Leaf.GetEncoded())).RawData);

        // the issuing CA is in no store here, so the chain ends at the certificate itself
        List<byte[]> chain = Functions.BuildChain(Leaf.GetEncoded());
        Assert.Equal(Leaf.GetEncoded(), chain[0]);

        Assert.Null(Functions.ParseCert("   "));
        Assert.Null(Functions.ParseCert("%%%"));
        Assert.Null(Functions.BuildChain(new byte[] { 1, 2 }));
    }

    [Fact]
    public void ValidationResultNamesAndOcspResultEquality()
    {
        foreach (ValidationResult r in Enum.GetValues<ValidationResult>())
            Assert.Equal(r.ToString(), ValidationResultHelper.ToString(r));
        Assert.Equal("msg not yet implemented", ValidationResultHelper.ToString((ValidationResult)99));

        OcspResult ok = OcspResult.CreateOkResult();
        Assert.Equal(OcspCertStatus.ok, ok.Status);
        Assert.Equal(OcspCertStatus.unknown, OcspResult.CreateOkUnknown().Status);
        Assert.True(ok == OcspResult.CreateOkResult());
        Assert.Equal(ok.GetHashCode(), OcspResult.CreateOkResult().GetHashCode());
        var revoked = new OcspResult { Status = OcspCertStatus.revoked, RevokeReason = 1, RevokeTime = new DateTime(2024, 1, 1) };
        Assert.True(revoked != new OcspResult { Status = OcspCertStatus.revoked, RevokeReason = 1, RevokeTime = new DateTime(2024, 1, 2) });
        Assert.False(ok == null);
        Assert.False(ok.Equals((object)"ok"));
    }
}
