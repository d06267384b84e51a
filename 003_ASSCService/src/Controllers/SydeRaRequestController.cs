using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ASSCService.pinvoke;
using SolviDor.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Yarp.ReverseProxy;
using Yarp.ReverseProxy.Forwarder;

namespace ASSCService.Controllers;

[ApiController]
[Route("sydera")]
public class SydeRaRequestController : ControllerBase, IDisposable {
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly IHttpForwarder _forwarder;
    private readonly HttpMessageInvoker _httpClient;
    private readonly HttpTransformer _transformer = HttpTransformer.Default;
    private readonly ForwarderRequestConfig _requestConfig = new ForwarderRequestConfig { ActivityTimeout = TimeSpan.FromSeconds(100) };
    // the localhost.pfx that Program creates and the users' BKU interfaces listen with
    private static readonly X509Certificate2 _localhostCert = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolviDor GmbH", Program.ServiceName, "certs", "localhost.pfx"), "");

    public SydeRaRequestController(IHttpForwarder forwarder, IHttpContextAccessor contextAccessor) {
        _forwarder = forwarder;
        _contextAccessor = contextAccessor;
        var handler = new SocketsHttpHandler {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            UseProxy = true,
            Proxy = new WebProxy() { BypassProxyOnLocal = true },
            SslOptions = {
                RemoteCertificateValidationCallback = (sender, cert, chain, errors) => { return errors == SslPolicyErrors.None || cert?.GetCertHashString(HashAlgorithmName.SHA256) == _localhostCert.GetCertHashString(HashAlgorithmName.SHA256); }
            }
        };
        _httpClient = new HttpMessageInvoker(handler);

    }

    // the controller lives for one request: its handler's connections go with it
    public void Dispose() {
        _httpClient.Dispose();
    }

    [HttpGet("{**catchAll}")]
    [HttpPost("{**catchAll}")]
    [HttpPut("{**catchAll}")]
    [HttpDelete("{**catchAll}")]
    [Route("")]
    public async Task CatchAll() {
        HttpContext context = null;
        try {
            string uid = Helper.GetUserId(_contextAccessor);
            if (uid == null) {
                MetaLogging.Instance().LogError(null, "SydeRaRequestController", "user not found");
                _contextAccessor.HttpContext.Response.StatusCode = 404;
                return;
            }
            var data = ClientRegisterMap.GetPortsForUserId(uid);
            if (!data.ValidHttps()) {
                MetaLogging.Instance().LogError(null, "SydeRaRequestController", "no ports registered for this user");
                _contextAccessor.HttpContext.Response.StatusCode = 404;
                return;
            }
            var builder = ForwardClient.getForwardingAddress(_contextAccessor, data);

            context = _contextAccessor.HttpContext;

            string forwardAddress = $"{builder.Scheme}://{builder.Host}:{builder.Port}";
            Uri uri = builder.Uri;
            MetaLogging.Instance().LogDebug(null, "SydeRaRequestController", $"forward request to {uri}");
            var error = await _forwarder.SendAsync(context, forwardAddress, _httpClient, _requestConfig, _transformer);
            // Check if the operation was successful
            if (error != ForwarderError.None) {
                var errorFeature = context.GetForwarderErrorFeature();
                MetaLogging.Instance().LogError("Forwarding failed: " + errorFeature?.Exception?.Message);
            }
        } catch (Exception e) {
            MetaLogging.Instance().LogError("Exception", e);
            if (context != null) {
                context.Response.StatusCode = 500;
                await context.Response.WriteAsync("Server error: " + e.Message);
            }
        }
    }
}
