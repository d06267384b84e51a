/*
 * Lists the machine's TCP connections and their owning process ids through the Windows
 * GetExtendedTcpTable call, for IPv4 and then IPv6. Each native row struct mirrors the table row
 * layout and exposes it through ITcpConnection, turning raw addresses and ports into IPAddress
 * values and host-order ints, so callers can treat both families alike. GetTCPConnections asks for
 * the needed buffer size, allocates unmanaged memory, copies the rows out and frees the memory.
 */
using System.Net;
using System.Runtime.InteropServices;
using SolviDor.Logging;

namespace ASSCService.pinvoke;

public interface ITcpConnection {
    IPAddress LocalAddress { get; }
    int LocalPort { get; }
    IPAddress RemoteAddress { get; }
    int RemotePort { get; }
    uint owningPid { get; }
}

/// <summary>
/// Field order and types must match the native IPv4 row exactly; PtrToStructure copies by position.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct MIB_TCPROW_OWNER_PID : ITcpConnection {
    public uint dwState;
    public uint dwLocalAddr;
    public uint dwLocalPort;
    public uint dwRemoteAddr;
    public uint dwRemotePort;
    public uint dwOwningPid;

    /// <summary>
    /// dwLocalAddr is already in network byte order, which is what the IPAddress(long) constructor
    /// expects, so no swap is made.
    /// </summary>
    public IPAddress LocalAddress => new IPAddress(dwLocalAddr);
    public int LocalPort => Iphlpapi.ToPort(dwLocalPort);
    public IPAddress RemoteAddress => new IPAddress(dwRemoteAddr);
    public int RemotePort => Iphlpapi.ToPort(dwRemotePort);
    public uint owningPid => dwOwningPid;
}

[StructLayout(LayoutKind.Sequential)]
public struct MIB_TCP6ROW_OWNER_PID : ITcpConnection {
    /// <summary>
    /// Fixed 16-byte arrays let the marshaller copy the inline IPv6 addresses. In this row the
    /// state field comes after the ports, unlike in the IPv4 row.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] ucLocalAddr;
    public uint dwLocalScopeId;
    public uint dwLocalPort;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] ucRemoteAddr;
    public uint dwRemoteScopeId;
    public uint dwRemotePort;
    public uint dwState;
    public uint dwOwningPid;

    public IPAddress LocalAddress => new IPAddress(ucLocalAddr, dwLocalScopeId);
    public int LocalPort => Iphlpapi.ToPort(dwLocalPort);
    public IPAddress RemoteAddress => new IPAddress(ucRemoteAddr, dwRemoteScopeId);
    public int RemotePort => Iphlpapi.ToPort(dwRemotePort);
    public uint owningPid => dwOwningPid;
}

public static class Iphlpapi {
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    /// <summary>
    /// With this result the call has written the size it needs into pdwSize.
    /// </summary>
    internal const uint ERROR_INSUFFICIENT_BUFFER = 122;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref uint pdwSize, bool bOrder, int ulAf, TCP_TABLE_CLASS tableClass, uint reserved = 0);

    // the port is held in network byte order in the low 16 bits
    internal static int ToPort(uint port) => (ushort)IPAddress.NetworkToHostOrder((short)(port & 0xFFFF));

    public static List<ITcpConnection> GetAllTCPConnections() {
        var connections = new List<ITcpConnection>();
        connections.AddRange(GetTCPConnections<MIB_TCPTABLE_OWNER_PID, MIB_TCPROW_OWNER_PID>(AF_INET));
        connections.AddRange(GetTCPConnections<MIB_TCP6TABLE_OWNER_PID, MIB_TCP6ROW_OWNER_PID>(AF_INET6));
        return connections;
    }

    private static List<ITcpConnection> GetTCPConnections<TTable, TRow>(int addressFamily) where TRow : struct, ITcpConnection {
        var rows = new List<ITcpConnection>();
        uint bufferSize = 0;
        // The first call, with a null buffer, only learns the size. The loop retries because the
        // table can grow between the size query and the copy. bOrder true asks for sorted rows.
        uint result = GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, addressFamily, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
        IntPtr tcpTable = IntPtr.Zero;
        try {
            while (result == ERROR_INSUFFICIENT_BUFFER) {
                Marshal.FreeHGlobal(tcpTable);
                // The previous buffer is freed first; on the first pass tcpTable is still
                // IntPtr.Zero.
                tcpTable = Marshal.AllocHGlobal((int)bufferSize);
                result = GetExtendedTcpTable(tcpTable, ref bufferSize, true, addressFamily, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
            }
            // Any other error is logged and gives an empty list instead of an exception.
            if (result != 0) {
                MetaLogging.Instance().LogError(null, "GetTCPConnections", $"error GetExtendedTcpTable af={addressFamily} err={result}");
                return rows;
            }
            // The table starts with a 32-bit row count, and the rows begin at the offset of its
            // table field.
            int numEntries = Marshal.ReadInt32(tcpTable);
            IntPtr rowPtr = tcpTable + Marshal.OffsetOf<TTable>("table");
            for (int i = 0; i < numEntries; i++) {
                rows.Add(Marshal.PtrToStructure<TRow>(rowPtr));
                // Rows are contiguous, so each step moves by the marshalled size of one row.
                rowPtr += Marshal.SizeOf<TRow>();
            }
        } finally {
            // Runs on every path, so the buffer is released on the early return too.
            Marshal.FreeHGlobal(tcpTable);
        }
        return rows;
    }
}
