// Stand-in for the pcsc-sharp package (NuGet "PCSC"), written from its callers: namespace PCSC.Monitoring,
// a monitor that watches one reader with SCardGetStatusChange on its own context and thread.
namespace PCSC.Monitoring
{
    public delegate void StatusChangeEvent(object sender, StatusChangeEventArgs e);

    public class StatusChangeEventArgs : EventArgs
    {
        public StatusChangeEventArgs(string readerName, SCRState lastState, SCRState newState, byte[] atr)
        {
            ReaderName = readerName;
            LastState = lastState;
            NewState = newState;
            Atr = atr;
        }

        public string ReaderName { get; }
        public SCRState LastState { get; }
        public SCRState NewState { get; }
        public byte[] Atr { get; }
    }

    public interface IMonitorFactory
    {
        ISCardMonitor Create(SCardScope scope);
    }

    public class MonitorFactory : IMonitorFactory
    {
        public static IMonitorFactory Instance { get; } = new MonitorFactory();

        public ISCardMonitor Create(SCardScope scope) => new SCardMonitor(scope);
    }

    public interface ISCardMonitor : IDisposable
    {
        event StatusChangeEvent StatusChanged;
        void Start(string readerName);
        void Cancel();
    }

    internal class SCardMonitor : ISCardMonitor
    {
        private const uint PollMilliseconds = 1000;
        private readonly SCardScope scope;
        private nint ctx;
        private volatile bool cancelled;

        public SCardMonitor(SCardScope scope)
        {
            this.scope = scope;
        }

        public event StatusChangeEvent? StatusChanged;

        public void Start(string readerName)
        {
            Cancel();
            cancelled = false;
            nint context = Native.Establish(scope);
            ctx = context;
            var thread = new Thread(() => Watch(context, readerName)) { IsBackground = true, Name = "SCardMonitor " + readerName };
            thread.Start();
        }

        private void Watch(nint context, string readerName)
        {
            // Errors from the reader or the service end this thread silently; pcsc-sharp instead
            // reports them through its MonitorException event.
            try
            {
                uint current = Native.SCARD_STATE_UNAWARE;
                bool first = true;
                while (!cancelled)
                {
                    if (!Native.GetStatusChange(context, readerName, current, PollMilliseconds, out uint eventState, out byte[] atr))
                    {
                        continue;
                    }
                    var last = (SCRState)(current & 0xFFFF & ~Native.SCARD_STATE_CHANGED);
                    var now = (SCRState)(eventState & 0xFFFF & ~Native.SCARD_STATE_CHANGED);
                    current = eventState;
                    // The first reading only records the starting state; pcsc-sharp's monitor
                    // raises its Initialized event for that reading, while this stub raises
                    // nothing.
                    if (first)
                    {
                        first = false;
                        continue;
                    }
                    if (!cancelled)
                    {
                        StatusChanged?.Invoke(this, new StatusChangeEventArgs(readerName, last, now, atr));
                    }
                }
            }
            catch (Exception)
            {
                // the reader or pcscd went away: the monitor ends, as a cancelled one does
            }
            finally
            {
                Native.Release(context);
            }
        }

        public void Cancel()
        {
            cancelled = true;
            if (ctx != 0)
            {
                Native.Cancel(ctx);
                ctx = 0;
            }
        }

        public void Dispose() => Cancel();
    }
}
