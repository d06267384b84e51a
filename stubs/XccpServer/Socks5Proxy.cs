// Stand-in SOCKS5 proxy for SolviDor's SocksProxy.ConnectToSocksProxy (006_SolviDor/src/Xccp/SocksProxy.cs):
// accepts the "no authentication" method, serves CONNECT to an IPv4/IPv6 address, answers with the SOCKS
// reply code (0 success, 5 connection refused, 7 command not supported, 8 address type not supported) and
// then relays bytes both ways. Relayed counts the connections it carried.
using System.Net;
using System.Net.Sockets;

namespace XccpStandIn;

public sealed class Socks5Proxy : IDisposable
{
    readonly TcpListener listener;
    int relayed;

    public Socks5Proxy(IPAddress address, int port = 0)
    {
        listener = new TcpListener(address, port);
        listener.Start();
        _ = AcceptLoop();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public int Relayed => relayed;

    async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Serve(client);
        }
    }

    async Task Serve(TcpClient client)
    {
        using (client)
        {
            var s = client.GetStream();
            var b = new byte[262];
            await s.ReadExactlyAsync(b, 0, 2);
            await s.ReadExactlyAsync(b, 2, b[1]);
            var noAuth = b.AsSpan(2, b[1]).Contains((byte)0);
            await s.WriteAsync(new byte[] { 5, (byte)(noAuth ? 0 : 255) });
            if (!noAuth)
                return;

            await s.ReadExactlyAsync(b, 0, 4);
            var cmd = b[1];
            // Domain names (address type 3) get reply 8 here, where a full SOCKS5 proxy would
            // resolve them and connect.
            var addrLen = b[3] switch { 1 => 4, 4 => 16, _ => 0 };
            if (addrLen == 0)
            {
                await s.WriteAsync(Reply(8));
                return;
            }
            await s.ReadExactlyAsync(b, 0, addrLen + 2);
            var target = new IPEndPoint(new IPAddress(b.AsSpan(0, addrLen)), b[addrLen] << 8 | b[addrLen + 1]);
            if (cmd != 1)
            {
                await s.WriteAsync(Reply(7));
                return;
            }

            using var upstream = new TcpClient(target.AddressFamily);
            try { await upstream.ConnectAsync(target); }
            catch (SocketException)
            {
                await s.WriteAsync(Reply(5));
                return;
            }
            await s.WriteAsync(Reply(0));
            Interlocked.Increment(ref relayed);
            var u = upstream.GetStream();
            await Task.WhenAny(Pipe(s, u, upstream.Client), Pipe(u, s, client.Client));
        }
    }

    static async Task Pipe(NetworkStream from, NetworkStream to, Socket toSocket)
    {
        try
        {
            await from.CopyToAsync(to);
            toSocket.Shutdown(SocketShutdown.Send);
        }
        catch (Exception) { }
    }

    static byte[] Reply(byte code) => new byte[] { 5, code, 0, 1, 0, 0, 0, 0, 0, 0 };

    public void Dispose() => listener.Stop();
}
