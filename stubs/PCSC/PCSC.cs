// Stand-in for the pcsc-sharp package (NuGet "PCSC"), written from its callers: namespace PCSC, the context,
// the reader connection and the enums they use. The work is done by libpcsclite.so.1 (see Native.cs).
namespace PCSC
{
    /// <summary>
    /// Only System is defined; pcsc-sharp's SCardScope also has User and Terminal.
    /// </summary>
    public enum SCardScope
    {
        System = 2
    }

    /// <summary>
    /// Only Shared is defined; pcsc-sharp's SCardShareMode also has Exclusive and Direct.
    /// </summary>
    public enum SCardShareMode
    {
        Shared = 2
    }

    [Flags]
    public enum SCardProtocol
    {
        T0 = 0x1,
        T1 = 0x2,
        Any = T0 | T1
    }

    /// <summary>Reader state flags as pcsc-lite reports them (SCARD_STATE_*).</summary>
    [Flags]
    public enum SCRState
    {
        /// <summary>
        /// Only Empty and Present are named here, while pcsc-sharp also names Unaware, Changed,
        /// Unavailable and other states; other flag bits still pass through the casts as unnamed
        /// values.
        /// </summary>
        Empty = 0x10,
        Present = 0x20
    }

    public class SCardReaderState
    {
        public string ReaderName { get; init; } = "";
        public SCRState EventState { get; init; }
        public byte[] Atr { get; init; } = [];
    }

    public interface IContextFactory
    {
        ISCardContext Establish(SCardScope scope);
    }

    public class ContextFactory : IContextFactory
    {
        public static IContextFactory Instance { get; } = new ContextFactory();

        public ISCardContext Establish(SCardScope scope) => new SCardContext(Native.Establish(scope));
    }

    public interface ISCardContext : IDisposable
    {
        string[] GetReaders();
        ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
        SCardReaderState GetReaderStatus(string readerName);
    }

    internal class SCardContext : ISCardContext
    {
        private nint handle;

        public SCardContext(nint handle)
        {
            this.handle = handle;
        }

        public string[] GetReaders() => Native.ListReaders(handle);

        public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            nint card = Native.Connect(handle, readerName, mode, preferredProtocol, out SCardProtocol active);
            return new CardReader(card, readerName, active);
        }

        public SCardReaderState GetReaderStatus(string readerName)
        {
            Native.GetStatusChange(handle, readerName, Native.SCARD_STATE_UNAWARE, 0, out uint state, out byte[] atr);
            return new SCardReaderState { ReaderName = readerName, EventState = (SCRState)(state & 0xFFFF), Atr = atr };
        }

        public void Dispose()
        {
            if (handle != 0)
            {
                Native.Release(handle);
                handle = 0;
            }
        }
    }

    public interface ICardReader : IDisposable
    {
        string ReaderName { get; }
        SCardProtocol ActiveProtocol { get; }
        int Transmit(byte[] sendBuffer, byte[] receiveBuffer);
    }

    internal class CardReader : ICardReader
    {
        private nint card;

        public CardReader(nint card, string readerName, SCardProtocol activeProtocol)
        {
            this.card = card;
            ReaderName = readerName;
            ActiveProtocol = activeProtocol;
        }

        public string ReaderName { get; }
        public SCardProtocol ActiveProtocol { get; }

        public int Transmit(byte[] sendBuffer, byte[] receiveBuffer) => Native.Transmit(card, ActiveProtocol, sendBuffer, receiveBuffer);

        public void Dispose()
        {
            if (card != 0)
            {
                Native.Disconnect(card, Native.SCARD_LEAVE_CARD);
                card = 0;
            }
        }
    }
}
