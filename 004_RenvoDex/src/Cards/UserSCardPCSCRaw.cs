/*
 * Wraps a PC/SC reader connection for sending raw APDUs to a user card. The constructor sets up a
 * system-scope context, connects to the reader whose name exactly matches the given description,
 * and starts a monitor on that reader name. When a card goes from empty to present, the monitor
 * handler reconnects through the same lookup. The context, reader and stored slot name are shared
 * by every call, so commands only reach a card after a successful connect. The APDU methods
 * swallow their exceptions and hand back a default response instead.
 */
using SolviDor.Logging;
using PCSC;
using PCSC.Iso7816;
using PCSC.Monitoring;
using System.Data.SqlTypes;
using System.Diagnostics.SymbolStore;
using System.Runtime.CompilerServices;
using RenvoDex.Data;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace RenvoDex.Cards
{
    /// <summary>
    /// for connecting to usercard
    /// for raw apdu commands
    /// </summary>
    public class UserSCardPCSCRaw
    {
        private string sid; // SessionId
        ISCardContext ctx;
        ICardReader reader = null;
        ISCardMonitor monitor;
        /// <summary>
        /// Set only when a matching reader connects and stays empty otherwise; the monitor and the
        /// status query in runATR then use the empty name.
        /// </summary>
        string slotName = "";

        public UserSCardPCSCRaw(string slotDescription, string sid = "UserSCardPCSCRaw")
        {
            // Any failure during setup is only logged, so the object can exist without a connected
            // reader or a running monitor.
            try
            {
                // establish context
                initReaderContext();
                // connect to reader
                getReader(slotDescription);

                // listen for removals
                var monitorFactory = MonitorFactory.Instance;
                monitor = monitorFactory.Create(SCardScope.System);
                // Raised for state changes on the watched reader; reconnect itself filters for
                // card insertion.
                monitor.StatusChanged += (object sender, StatusChangeEventArgs args) => {
                    this.reconnect(args);
                };
                monitor.Start(slotName);

            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError(e.Message);
            }

        }

        /// <summary>
        /// Releases the context and, if one was created, cancels and disposes the monitor.
        /// </summary>
        ~UserSCardPCSCRaw()
        {
            DisposeCtx();
            if (monitor != null)
            {
                monitor.Cancel();
                monitor.Dispose();
            }
            
        }

        private void initReaderContext()
        {
            // Drops any earlier context first, so repeated calls don't leave one open.
            DisposeCtx();

            var contextFactory = ContextFactory.Instance;
            ctx = contextFactory.Establish(SCardScope.System);
        }

        private void DisposeCtx()
        {
            if (ctx != null)
            {
                ctx.Dispose();
                ctx = null;
            }
        }

        private void getReader(string slotDescription)
        {
            // Cleared first, so after a failed lookup runAPDU has no reader to transmit on.
            reader = null;
            bool found = false;
            string[] readerNames = ctx.GetReaders();
            foreach (string name in readerNames)
            {
                try
                {
                    // Names must match exactly. A connect failure on the matching name is logged
                    // and the loop moves on, but found is already true, so no not-found error
                    // follows.
                    if (name != slotDescription) continue;
                    found = true;

                    MetaLogging.Instance().LogDebug("Found reader: " + name);

                    // Shared mode lets other applications use the reader too; either T=0 or T=1
                    // may be negotiated.
                    reader = ctx.ConnectReader(name, SCardShareMode.Shared, SCardProtocol.T0 | SCardProtocol.T1);
                    slotName = slotDescription;
                    MetaLogging.Instance().LogDebug("Set user reader to: " + name);
                    break;

                }
                catch (Exception e)
                {
                    MetaLogging.Instance().LogError("Error connecting reader " + name + ": " + e.Message);
                    continue;
                }
            }

            if(!found) 
                MetaLogging.Instance().LogError("Reader " + slotDescription + " not found.");
        }

        void reconnect(StatusChangeEventArgs args)
        {
            // Only an empty-to-present change reconnects; removals and other state changes are
            // ignored.
            if (args.LastState == SCRState.Empty && args.NewState == SCRState.Present)
            {
                // reopen connection
                try
                {
                    getReader(slotName);
                    MetaLogging.Instance().LogDebug("Reconnected reader: " + slotName);

                }
                catch (Exception e)
                {
                    MetaLogging.Instance().LogError("Error connecting reader: " + e.Message);
                }
            }
        }
        
        /// <summary>
        /// Reads the ATR from the reader status of the stored slot name, not through the reader
        /// connection.
        /// </summary>
        public void runATR(out byte[] response)
        {
            var status = ctx.GetReaderStatus(slotName);

            response = status.Atr;
            MetaLogging.Instance().LogDebug("ATR: " + Util.bytesToHexString(response));
        }

        /// <summary>
        /// Runs three fixed APDUs in order, each relying on the previous one. If isOK rejects any
        /// response, the method returns an empty string; otherwise it returns the last response's
        /// data bytes as uppercase hex.
        /// </summary>
        public string GetChipId()
        {
            byte[] response;
            runATR(out response);
            
            byte[] apdu = Util.HexStr2BinData("00A4000C023F00");
            ApduResp resp;
            this.runAPDU(apdu, out resp);
            if (!resp.isOK()) return "";

            apdu = Util.HexStr2BinData("00A4000C022F02");
            this.runAPDU(apdu, out resp);
            if (!resp.isOK()) return "";

            apdu = Util.HexStr2BinData("00B0000000");
            this.runAPDU(apdu, out resp);
            if (!resp.isOK()) return "";

            byte[] data = new byte[resp.data.Length];
            Array.Copy(resp.data, 0, data, 0, resp.data.Length);
            return Util.bytesToHexString(data);
        }

        /// <summary>
        /// Funktion for running APDU command, and returning output.
        /// All Errors are catched.
        /// </summary>
        public void runAPDU(string apduHex, out ApduResp resp)
        {
            // Preset so that a hex conversion error still leaves the caller a default response.
            resp = new ApduResp();
            try
            {
                byte[] apduBinary = Util.HexStr2BinData(apduHex);
                runAPDU(apduBinary, out resp);
            }
            catch (Exception)
            {
            }
        }

        public void runAPDU(byte[] apdu, out ApduResp resp)
        {
            resp = new ApduResp();
            // Room for 256 data bytes plus the two status bytes.
            byte[] ReceiveBuffer = new byte[258];
            try
            {
                int outLen = reader.Transmit(apdu, ReceiveBuffer);
                // A reply shorter than two bytes carries no status word and leaves resp at its
                // default.
                if (outLen >= 2)
                {
                    var result = ParseApduResponse(ReceiveBuffer.Take(outLen).ToArray());
                    resp.data = result.Item1;
                    resp.responseCode = result.Item2;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Splits off the last two bytes as the status word. For example, 12 34 90 00 gives data 12
        /// 34 and code 90 00. The caller must pass at least two bytes.
        /// </summary>
        private (byte[], byte[]) ParseApduResponse(byte[] fullResponse)
        {
            return (fullResponse[..^2], [fullResponse[^2], fullResponse[fullResponse.Length - 1]]);
        }
    }
}
