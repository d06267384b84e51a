/*
 * Runs the local HTTPS service. CreateApp sets up file logging under the common application data
 * folder and creates a self-signed localhost certificate if none exists yet. It then builds an
 * ASP.NET Core host with controllers, the HTTP context accessor and the HTTP forwarder, listening
 * only on the loopback address. Main runs that host until it stops, logging and rethrowing any
 * exception it raises.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SolviDor.Logging;

namespace ASSCService;

public class Program {
    public const string ServiceName = "SydeRaService";
    public const int Port = 13832;

    public static void Main(string[] args) {
        try {
            CreateApp(args).Run();
        } catch (Exception e) {
            MetaLogging.Instance().LogError("Exception in main", e);
            throw;
        }
        MetaLogging.Instance().LogMessage($"{ServiceName} stopped");
    }

    // the host: controllers on Kestrel HTTPS 127.0.0.1:13832, as a Windows service when started as one
    public static WebApplication CreateApp(string[] args) {
        string serviceDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolviDor GmbH", ServiceName);
        // Logging starts first, so the certificate creation below is already logged. The level is
        // fixed at DEBUG.
        MetaLogging.Instance().InitFileLogging("DEBUG", ServiceName, Path.Combine(serviceDir, "log"), false);
        string pfxPath = Path.Combine(serviceDir, "certs", "localhost.pfx");
        // An existing PFX is reused as it is; only a missing file leads to a new certificate.
        if (!File.Exists(pfxPath)) {
            CreateCertificate(pfxPath);
        }

        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseWindowsService(options => options.ServiceName = ServiceName);
        builder.Services.AddControllers().AddApplicationPart(typeof(Program).Assembly);
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddHttpForwarder();
        builder.WebHost.ConfigureKestrel(serverOptions => {
            serverOptions.Listen(IPAddress.Loopback, Port, listenOptions => {
                // Loads the PFX with the same empty password that CreateCertificate exported it
                // with.
                listenOptions.UseHttps(pfxPath, "");
            });
        });

        var app = builder.Build();
        app.MapControllers();
        MetaLogging.Instance().LogMessage($"{ServiceName} listening on https://127.0.0.1:{Port}");
        return app;
    }

    // self-signed localhost certificate, shared with the users' BKU interfaces (password "")
    private static void CreateCertificate(string pfxPath) {
        using RSA rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        // EKU 1.3.6.1.5.5.7.3.1 is TLS server authentication. Together with the non-CA basic
        // constraints and the key usages above, it makes a plain server certificate.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        // The certificate above is valid from one day in the past, so small clock differences do
        // not make it not yet valid. The folder is created because the PFX goes into a certs
        // subfolder.
        Directory.CreateDirectory(Path.GetDirectoryName(pfxPath));
        File.WriteAllBytes(pfxPath, cert.Export(X509ContentType.Pfx, ""));
        MetaLogging.Instance().LogMessage($"created certificate {pfxPath}");
    }
}
