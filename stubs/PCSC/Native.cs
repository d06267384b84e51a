// Stand-in for the pcsc-sharp package (NuGet "PCSC"), written from its callers: the calls into the system's
// PC/SC library libpcsclite.so.1 (pcsc-lite). On 64-bit Linux pcsc-lite's DWORD and LONG are 8 bytes (nint/nuint).
using System.Runtime.InteropServices;
using System.Text;
using PCSC.Exceptions;

namespace PCSC
{
    /// <summary>
    /// Only the 64-bit Linux pcsc-lite layout is handled here, with 8-byte DWORD and LONG fields;
    /// pcsc-sharp picks its native layer by platform, including winscard.dll on Windows.
    /// </summary>
    internal static class Native
    {
        private const string Lib = "libpcsclite.so.1";

        public const uint SCARD_S_SUCCESS = 0;
        public const uint SCARD_E_CANCELLED = 0x80100002;
        public const uint SCARD_E_TIMEOUT = 0x8010000A;
        public const uint SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;
        public const uint SCARD_LEAVE_CARD = 0;
        public const uint SCARD_RESET_CARD = 1;
        public const uint SCARD_STATE_UNAWARE = 0;
        public const uint SCARD_STATE_CHANGED = 0x2;
        public const uint INFINITE = 0xFFFFFFFF;
        public const int MAX_ATR_SIZE = 33;
        // SCARD_READERSTATE: szReader, pvUserData, dwCurrentState, dwEventState, cbAtr (8 bytes each), rgbAtr[33]
        private const int RsSize = 80, RsCurrent = 16, RsEvent = 24, RsAtrLen = 32, RsAtr = 40;

        [DllImport(Lib)] private static extern nint SCardEstablishContext(nuint dwScope, nint r1, nint r2, out nint phContext);
        [DllImport(Lib)] private static extern nint SCardReleaseContext(nint hContext);
        [DllImport(Lib)] private static extern nint SCardListReaders(nint hContext, nint mszGroups, byte[]? mszReaders, ref nuint pcchReaders);
        [DllImport(Lib)] private static extern nint SCardConnect(nint hContext, [MarshalAs(UnmanagedType.LPUTF8Str)] string szReader, nuint dwShareMode, nuint dwPreferredProtocols, out nint phCard, out nuint pdwActiveProtocol);
        [DllImport(Lib)] private static extern nint SCardDisconnect(nint hCard, nuint dwDisposition);
        [DllImport(Lib)] private static extern nint SCardTransmit(nint hCard, ref IoRequest pioSendPci, byte[] pbSendBuffer, nuint cbSendLength, nint pioRecvPci, byte[] pbRecvBuffer, ref nuint pcbRecvLength);
        [DllImport(Lib)] private static extern nint SCardGetStatusChange(nint hContext, nuint dwTimeout, nint rgReaderStates, nuint cReaders);
        [DllImport(Lib)] private static extern nint SCardCancel(nint hContext);

        [StructLayout(LayoutKind.Sequential)]
        private struct IoRequest
        {
            public nuint dwProtocol;
            public nuint cbPciLength;
        }

        /// <summary>
        /// Every code other than success becomes a plain PCSCException carrying the code and the
        /// function name; pcsc-sharp maps many codes to dedicated PCSCException subclasses instead.
        /// </summary>
        public static uint Check(nint rc, string function)
        {
            uint code = unchecked((uint)rc);
            if (code != SCARD_S_SUCCESS)
            {
                throw new PCSCException(code, function);
            }
            return code;
        }

        public static nint Establish(SCardScope scope)
        {
            Check(SCardEstablishContext((nuint)(uint)scope, 0, 0, out nint ctx), nameof(SCardEstablishContext));
            return ctx;
        }

        public static void Release(nint ctx) => SCardReleaseContext(ctx);

        public static void Cancel(nint ctx) => SCardCancel(ctx);

        public static string[] ListReaders(nint ctx)
        {
            nuint len = 0;
            uint rc = unchecked((uint)SCardListReaders(ctx, 0, null, ref len));
            if (rc == SCARD_E_NO_READERS_AVAILABLE)
            {
                return [];
            }
            Check((nint)rc, nameof(SCardListReaders));
            byte[] buffer = new byte[(int)len];
            rc = unchecked((uint)SCardListReaders(ctx, 0, buffer, ref len));
            if (rc == SCARD_E_NO_READERS_AVAILABLE)
            {
                return [];
            }
            Check((nint)rc, nameof(SCardListReaders));
            return Encoding.UTF8.GetString(buffer, 0, (int)len).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }

        public static nint Connect(nint ctx, string reader, SCardShareMode mode, SCardProtocol protocol, out SCardProtocol active)
        {
            Check(SCardConnect(ctx, reader, (nuint)(uint)mode, (nuint)(uint)protocol, out nint card, out nuint act), nameof(SCardConnect));
            active = (SCardProtocol)(uint)act;
            return card;
        }

        public static void Disconnect(nint card, uint disposition) => SCardDisconnect(card, disposition);

        public static int Transmit(nint card, SCardProtocol protocol, byte[] send, byte[] receive)
        {
            var pci = new IoRequest { dwProtocol = (nuint)(uint)protocol, cbPciLength = (nuint)Marshal.SizeOf<IoRequest>() };
            nuint len = (nuint)receive.Length;
            Check(SCardTransmit(card, ref pci, send, (nuint)send.Length, 0, receive, ref len), nameof(SCardTransmit));
            return (int)len;
        }

        /// <summary>One SCardGetStatusChange on a single reader; returns false on timeout or cancel.</summary>
        public static bool GetStatusChange(nint ctx, string reader, uint currentState, uint timeout, out uint eventState, out byte[] atr)
        {
            nint name = Marshal.StringToCoTaskMemUTF8(reader);
            nint rs = Marshal.AllocHGlobal(RsSize);
            try
            {
                for (int i = 0; i < RsSize; i++)
                {
                    Marshal.WriteByte(rs, i, 0);
                }
                Marshal.WriteIntPtr(rs, 0, name);
                Marshal.WriteInt64(rs, RsCurrent, currentState);
                uint rc = unchecked((uint)SCardGetStatusChange(ctx, timeout, rs, 1));
                eventState = 0;
                atr = [];
                if (rc == SCARD_E_TIMEOUT || rc == SCARD_E_CANCELLED)
                {
                    return false;
                }
                Check((nint)rc, nameof(SCardGetStatusChange));
                eventState = unchecked((uint)Marshal.ReadInt64(rs, RsEvent));
                int atrLen = Math.Min((int)Marshal.ReadInt64(rs, RsAtrLen), MAX_ATR_SIZE);
                atr = new byte[atrLen];
                Marshal.Copy(rs + RsAtr, atr, 0, atrLen);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(rs);
                Marshal.FreeCoTaskMem(name);
            }
        }
    }
}
