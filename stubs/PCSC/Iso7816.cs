// Stand-in for the pcsc-sharp package (NuGet "PCSC"), written from its callers: namespace PCSC.Iso7816,
// command APDUs built by ISO 7816-4 case, and a reader that sends them (answering 61xx with GET RESPONSE and
// 6Cxx by sending again with the right Le, as the package does).
namespace PCSC.Iso7816
{
    /// <summary>
    /// Builds command APDUs by ISO 7816-4 case and sends them through a connected reader. ToArray
    /// lays out the header, then Lc, data and Le as the case needs, and drops Le for Case 4 short
    /// under T0. Transmit sends once more with the card's Le on a 6Cxx answer, then sends GET
    /// RESPONSE while SW1 is 61 and gathers every chunk into one Response. That Response keeps the
    /// status word of the last answer.
    /// </summary>
    public enum IsoCase
    {
        Case1,
        Case2Short,
        Case3Short,
        Case4Short,
        Case2Extended,
        Case3Extended,
        Case4Extended
    }

    public class CommandApdu
    {
        public CommandApdu(IsoCase isoCase, SCardProtocol protocol)
        {
            Case = isoCase;
            Protocol = protocol;
        }

        public IsoCase Case { get; }
        public SCardProtocol Protocol { get; }
        public byte CLA { get; set; }
        public byte INS { get; set; }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        public int Le { get; set; }
        public byte[]? Data { get; set; }

        internal byte[] ToArray()
        {
            var apdu = new List<byte> { CLA, INS, P1, P2 };
            byte[] data = Data ?? [];
            bool t0 = Protocol == SCardProtocol.T0;
            switch (Case)
            {
                case IsoCase.Case2Short:
                    apdu.Add((byte)Le);
                    break;
                case IsoCase.Case3Short:
                    apdu.Add((byte)data.Length);
                    apdu.AddRange(data);
                    break;
                case IsoCase.Case4Short:
                    apdu.Add((byte)data.Length);
                    apdu.AddRange(data);
                    if (!t0)
                    {
                        apdu.Add((byte)Le);
                    }
                    break;
                case IsoCase.Case2Extended:
                    apdu.AddRange([0, (byte)(Le >> 8), (byte)Le]);
                    break;
                case IsoCase.Case3Extended:
                    apdu.AddRange([0, (byte)(data.Length >> 8), (byte)data.Length]);
                    apdu.AddRange(data);
                    break;
                case IsoCase.Case4Extended:
                    apdu.AddRange([0, (byte)(data.Length >> 8), (byte)data.Length]);
                    apdu.AddRange(data);
                    apdu.AddRange([(byte)(Le >> 8), (byte)Le]);
                    break;
            }
            return apdu.ToArray();
        }
    }

    public class Response
    {
        private readonly List<byte> data = new();

        public byte SW1 { get; private set; }
        public byte SW2 { get; private set; }
        public bool HasData => data.Count > 0;

        public byte[] GetData() => data.ToArray();

        internal void Add(byte[] received, int length)
        {
            data.AddRange(received.Take(length - 2));
            SW1 = received[length - 2];
            SW2 = received[length - 1];
        }
    }

    public class IsoReader : IDisposable
    {
        private readonly ISCardContext context;
        private readonly bool releaseContextOnDispose;
        private ICardReader? reader;

        public IsoReader(ISCardContext context, string readerName, SCardShareMode mode, SCardProtocol protocol, bool releaseContextOnDispose = true)
        {
            this.context = context;
            this.releaseContextOnDispose = releaseContextOnDispose;
            Connect(readerName, mode, protocol);
        }

        public string ReaderName { get; private set; } = "";
        public SCardProtocol ActiveProtocol => reader?.ActiveProtocol ?? SCardProtocol.Any;

        public void Connect(string readerName, SCardShareMode mode, SCardProtocol protocol)
        {
            reader?.Dispose();
            reader = null;
            reader = context.ConnectReader(readerName, mode, protocol);
            ReaderName = readerName;
        }

        public Response Transmit(CommandApdu command)
        {
            if (reader == null)
            {
                throw new InvalidOperationException("IsoReader is not connected");
            }
            var response = new Response();
            byte[] receive = new byte[65538];
            int length = reader.Transmit(command.ToArray(), receive);
            if (length >= 2 && receive[length - 2] == 0x6C)
            {
                command.Le = receive[length - 1];
                length = reader.Transmit(command.ToArray(), receive);
            }
            if (length < 2)
            {
                throw new InvalidOperationException("card answered less than a status word");
            }
            response.Add(receive, length);
            while (response.SW1 == 0x61)
            {
                byte[] getResponse = [command.CLA, 0xC0, 0x00, 0x00, response.SW2];
                length = reader.Transmit(getResponse, receive);
                if (length < 2)
                {
                    throw new InvalidOperationException("card answered less than a status word");
                }
                response.Add(receive, length);
            }
            return response;
        }

        public void Dispose()
        {
            reader?.Dispose();
            reader = null;
            if (releaseContextOnDispose)
            {
                context.Dispose();
            }
        }
    }
}
