/*
 * ServiceFixture starts the service through Program.CreateApp on its fixed port, plus an HTTPS
 * backend that echoes each request and counts it. ServiceTests share that fixture through the
 * "service" collection. The forwarding tests register a port with /terminalserver/reg/0/{port},
 * send /sydera requests through the service, and unregister before asserting. Other tests call
 * ClientRegisterController, SydeRaRequestController, SocketToUserId, ClientRegisterMap and
 * ForwardClient directly on hand-built contexts or real loopback sockets. ClientRegisterMap is
 * static and shared across all tests, so every test that registers also unregisters.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ASSCService;
using ASSCService.Controllers;
using ASSCService.DataClasses;
using ASSCService.pinvoke;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Yarp.ReverseProxy.Forwarder;

namespace ASSCService.Tests;

// The service as Program builds it, on https://127.0.0.1:13832 (a running SydeRaService must be stopped first),
// and a backend standing for a user's BKU interface: it answers with what it received.
public sealed class ServiceFixture : IAsyncLifetime {
    /// <summary>
    /// Both apps stay null until InitializeAsync has run; xUnit calls it before the first test of
    /// the collection.
    /// </summary>
    public WebApplication Service = null!, Backend = null!;
    /// <summary>
    /// The backend listens on port 0, so its real port is read from Urls once it has started.
    /// </summary>
    public int BackendPort;
    /// <summary>
    /// Kestrel runs the handler on pool threads, hence the Interlocked increment; tests compare the
    /// count before and after a request.
    /// </summary>
    public int BackendRequests;
    /// <summary>
    /// The client accepts any server certificate, so the tests don't depend on the service's
    /// certificate being trusted on the machine.
    /// </summary>
    public readonly HttpClient Client = new(new HttpClientHandler {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
    }) { BaseAddress = new Uri("https://127.0.0.1:13832") };

    public async Task InitializeAsync() {
        Service = Program.CreateApp([]);
        // StartAsync returns once the service listens; Run would block the fixture.
        await Service.StartAsync();
        // The backend uses the service's own localhost.pfx (empty password). A backend with
        // another certificate gets nothing forwarded, as
        // SydeRaIsNotForwardedToAServerWithAnotherCertificate shows.
        string pfx = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolviDor GmbH", "SydeRaService", "certs", "localhost.pfx");
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0, l => l.UseHttps(pfx, "")));
        Backend = builder.Build();
        // Status 201 marks an answer as the backend's rather than the service's own 200. The
        // echoed "METHOD path?query body" shows exactly what was forwarded.
        Backend.Run(async context => {
            Interlocked.Increment(ref BackendRequests);
            string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            context.Response.StatusCode = 201;
            await context.Response.WriteAsync($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} {body}");
        });
        await Backend.StartAsync();
        BackendPort = new Uri(Backend.Urls.First()).Port;
    }

    public async Task DisposeAsync() {
        await Service.StopAsync();
        await Backend.StopAsync();
    }
}

/// <summary>
/// xUnit makes one ServiceFixture for the whole collection and runs its tests one at a time, which
/// the fixed port 13832 and the shared registration map need.
/// </summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

[Collection("service")]
public class ServiceTests(ServiceFixture f) {
    /// <summary>
    /// geteuid comes from libc, so these tests need a Unix system; the /proc/net/tcp test needs
    /// Linux.
    /// </summary>
    [DllImport("libc")]
    private static extern uint geteuid();

    // the user SID the stand-ins in stubs/winapi give for this process, and its session
    private static readonly string OwnUserId = $"S-1-22-1-{geteuid()}#{Process.GetCurrentProcess().SessionId}";

    [Fact]
    public async Task TerminalServerAnswers() {
        Assert.Equal(HttpStatusCode.OK, (await f.Client.GetAsync("/terminalserver")).StatusCode);
    }

    [Fact]
    public async Task RegRegistersTheCallersPortAndUnregRemovesIt() {
        // The two route values are the http and https ports, here 0 and 4711. The service finds
        // the caller from its connection, so the entry lands under OwnUserId.
        Assert.Equal(HttpStatusCode.OK, (await f.Client.GetAsync("/terminalserver/reg/0/4711")).StatusCode);
        Assert.Equal(4711, ClientRegisterMap.GetPortsForUserId(OwnUserId).https);
        Assert.Equal(HttpStatusCode.OK, (await f.Client.GetAsync("/terminalserver/unreg")).StatusCode);
        // A user with nothing registered gets ClientRegData.EMPTY, not null.
        Assert.Equal(ClientRegData.EMPTY, ClientRegisterMap.GetPortsForUserId(OwnUserId));
    }

    [Fact]
    public async Task SydeRaIsForwardedToTheCallersPort() {
        await f.Client.GetAsync($"/terminalserver/reg/0/{f.BackendPort}");
        var response = await f.Client.PostAsync("/sydera/start?sessionid=1&cmdurl=x", new StringContent("<cmd/>"));
        // Unregistering before the asserts means a failing assert leaves no registration behind
        // for later tests.
        await f.Client.GetAsync("/terminalserver/unreg");
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        // Method, path, the query as sent and the body all reach the backend unchanged.
        Assert.Equal("POST /sydera/start?sessionid=1&cmdurl=x <cmd/>", await response.Content.ReadAsStringAsync());
    }

    // the forwarded requests don't each leave a connection to the backend open
    [Fact]
    public async Task SydeRaForwardingLeavesNoConnectionPerRequest() {
        await f.Client.GetAsync($"/terminalserver/reg/0/{f.BackendPort}");
        for (int i = 0; i < 5; i++) {
            Assert.Equal(HttpStatusCode.Created, (await f.Client.GetAsync("/sydera/Version")).StatusCode);
        }
        await f.Client.GetAsync("/terminalserver/unreg");
        // /proc/net/tcp writes the local address as hex IP:PORT with four uppercase hex digits.
        // For example, port 8080 becomes ":1F90 ". Matching column 1 counts only sockets whose
        // local port is the backend's, so the service's client ends are not counted; state "01" is
        // ESTABLISHED.
        string port = $":{f.BackendPort:X4} ";
        int open = 0;
        // The test polls for up to 30 × 100 ms and stops once at most one connection is left. A
        // single reused connection passes; five left open do not.
        for (int i = 0; i < 30; i++) {
            await Task.Delay(100);
            open = File.ReadLines("/proc/net/tcp").Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Count(c => (c[1] + " ").EndsWith(port) && c[3] == "01");
            if (open <= 1) break;
        }
        Assert.InRange(open, 0, 1);
    }

    // a server on the registered port that has another certificate than the service's localhost.pfx gets nothing
    [Fact]
    public async Task SydeRaIsNotForwardedToAServerWithAnotherCertificate() {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0, l => l.UseHttps(cert)));
        await using var other = builder.Build();
        int requests = 0;
        // The handler counts requests; the count must stay 0 because the service refuses the
        // server before sending anything.
        other.Run(context => { Interlocked.Increment(ref requests); return Task.CompletedTask; });
        await other.StartAsync();
        await f.Client.GetAsync($"/terminalserver/reg/0/{new Uri(other.Urls.First()).Port}");
        var response = await f.Client.GetAsync("/sydera/Version");
        await f.Client.GetAsync("/terminalserver/unreg");
        await other.StopAsync();
        // The service answers 502 itself when the registered server is refused.
        Assert.Equal(HttpStatusCode.BadGateway, response.StatusCode);
        Assert.Equal(0, requests);
    }

    [Fact]
    public async Task SydeRaWithNothingRegisteredIsNotForwarded() {
        // Unregistering first clears any registration an earlier test left.
        await f.Client.GetAsync("/terminalserver/unreg");
        int before = f.BackendRequests;
        var response = await f.Client.GetAsync("/sydera/Version");
        // With nothing registered the service answers 404 with an empty body and never contacts
        // the backend.
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal("", await response.Content.ReadAsStringAsync());
        Assert.Equal(before, f.BackendRequests);
    }

    [Theory]
    [InlineData("GET", "/http-security-layer-request/a/b?c=d")]
    [InlineData("POST", "/https-security-layer-request/x")]
    public async Task SecurityLayerRequestsAnswer(string method, string path) {
        var response = await f.Client.SendAsync(new HttpRequestMessage(new HttpMethod(method), path));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    // a connection that is in no process's table: the user can't be found
    [Fact]
    public async Task UnknownUserIsNotFound() {
        // The context comes from no socket, and remote port 1 to local port 13832 matches no
        // connection in the system's table, so the user lookup fails.
        var context = new DefaultHttpContext();
        context.Connection.RemotePort = 1;
        context.Connection.LocalPort = 13832;
        var accessor = new HttpContextAccessor { HttpContext = context };
        Assert.IsType<NotFoundResult>(new ClientRegisterController(accessor).Reg(0, 4711));
        Assert.IsType<NotFoundResult>(new ClientRegisterController(accessor).Unreg());
        // The controller gets the service's real IHttpForwarder from DI. CatchAll writes 404 into
        // context.Response instead of returning a result.
        using var controller = new SydeRaRequestController(f.Service.Services.GetRequiredService<IHttpForwarder>(), accessor);
        await controller.CatchAll();
        Assert.Equal(StatusCodes.Status404NotFound, context.Response.StatusCode);
    }

    [Theory]
    [InlineData("127.0.0.1")]
    [InlineData("::1")]
    public void SocketToUserIdFindsTheUserOfALoopbackConnection(string address) {
        var ip = IPAddress.Parse(address);
        // Port 0 gives a free port. A real loopback connection is made for both IPv4 and IPv6, so
        // the lookup sees an entry in the system's table.
        using var listener = new TcpListener(ip, 0);
        listener.Start();
        using var client = new TcpClient(ip.AddressFamily);
        client.Connect(ip, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var server = listener.AcceptTcpClient();
        var remote = (IPEndPoint)server.Client.RemoteEndPoint!;
        var local = (IPEndPoint)server.Client.LocalEndPoint!;
        // The lookup takes the client's port and the listener's port of the accepted connection;
        // without the local port it gives null.
        Assert.Equal(OwnUserId, SocketToUserId.GetUserIdFromPort(remote.Port, local.Port));
        Assert.Null(SocketToUserId.GetUserIdFromPort(remote.Port, null));
    }

    [Fact]
    public void EachUserKeepsItsOwnRegistration() {
        // These SIDs are made up and belong to no process. Registering 1001 again overwrites 5001
        // with 5003, and removing 1002 leaves 1001 untouched.
        ClientRegisterMap.RegisterClient("S-1-22-1-1001#1", 0, 5001);
        ClientRegisterMap.RegisterClient("S-1-22-1-1002#1", 0, 5002);
        ClientRegisterMap.RegisterClient("S-1-22-1-1001#1", 0, 5003);
        ClientRegisterMap.UnregisterClient("S-1-22-1-1002#1");
        Assert.Equal(5003, ClientRegisterMap.GetPortsForUserId("S-1-22-1-1001#1").https);
        Assert.Equal(ClientRegData.EMPTY, ClientRegisterMap.GetPortsForUserId("S-1-22-1-1002#1"));
        // The map is static, so the test clears its own entry.
        ClientRegisterMap.UnregisterClient("S-1-22-1-1001#1");
    }

    [Fact]
    public void ForwardingAddressIsTheUsersHttpsPortWithPathAndQuery() {
        var context = new DefaultHttpContext();
        context.Request.Path = "/sydera/start";
        // The query is already percent-encoded, and the assert shows %3A%2F%2F stays encoded in
        // the forwarding address.
        context.Request.QueryString = new QueryString("?sessionid=1&cmdurl=https%3A%2F%2Fx");
        var uri = ForwardClient.getForwardingAddress(new HttpContextAccessor { HttpContext = context }, new ClientRegData { http = 0, https = 4711 }).Uri;
        Assert.Equal("https://127.0.0.1:4711/sydera/start?sessionid=1&cmdurl=https%3A%2F%2Fx", uri.AbsoluteUri);
    }
}
