// Starts the XCCP stand-in and the SOCKS5 stand-in on loopback until ended (Ctrl+C):
//   dotnet run --project stubs/XccpServer -- [XCCP-PORT] [SOCKS-PORT]   (0 or nothing: a free port)
using System.Net;

using var xccp = new XccpStandIn.XccpServer(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 0);
using var socks = new XccpStandIn.Socks5Proxy(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 0);
Console.WriteLine($"XCCP on 127.0.0.1:{xccp.Port}, SOCKS5 on 127.0.0.1:{socks.Port}");
await Task.Delay(Timeout.Infinite);
