// Starts the MOA-ID and MOA-SP stand-ins on loopback until ended (Ctrl+C):
//   dotnet run --project stubs/MoaServer -- [MOA-ID-PORT] [MOA-SP-PORT] [TRUST-PROFILE-ID ROOT-CERT-FILE...]
// (0 or nothing: a free port); each trust profile given trusts the root certificate in that file (DER or PEM).
using System.Net;
using System.Security.Cryptography.X509Certificates;

var profiles = new Dictionary<string, X509Certificate2[]>();
for (var i = 2; i + 1 < args.Length; i += 2)
    profiles[args[i]] = [X509CertificateLoader.LoadCertificateFromFile(args[i + 1])];
using var id = new MoaStandIn.MoaIdServer(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 0);
using var sp = new MoaStandIn.MoaSpServer(IPAddress.Loopback, profiles, args.Length > 1 ? int.Parse(args[1]) : 0);
Console.WriteLine($"MOA-ID on {id.BaseUrl}StartAuthentication, MOA-SP on http://127.0.0.1:{sp.Port}{MoaStandIn.MoaSpServer.ServicePath}");
await Task.Delay(Timeout.Infinite);
