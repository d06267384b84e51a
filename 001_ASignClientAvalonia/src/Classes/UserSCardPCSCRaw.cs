/*
 * Talks to one named smart-card reader through the PCSC library: the constructor opens a
 * system-scope context, connects to the reader whose name equals slotDescription, and starts a
 * status monitor on it. The fields ctx, reader and slotName are shared by every method: runATR
 * reads the card's ATR from the context, getCardType maps that ATR to a card label, and runAPDU
 * sends a command through the connected reader and splits the reply into data and status word.
 * When a card is inserted into an empty reader, the monitor callback reconnects through getReader.
 * Errors during construction are logged rather than thrown.
 */
using SolviDor.Logging;
using PCSC;
using PCSC.Monitoring;

namespace ASignClientAvalonia.Classes
{
    public class UserSCardPCSCRaw : UserSCardPCSC
    {
        private string sid;

        private ISCardContext ctx;

        private ICardReader reader;

        private ISCardMonitor monitor;

        /// <summary>
        /// Stays empty until getReader connects successfully. The monitor, reconnect and runATR all
        /// address the reader by this name.
        /// </summary>
        private string slotName = "";

        public UserSCardPCSCRaw(string slotDescription, string sid = "UserSCardPCSCRaw")
        {
            try
            {
                initReaderContext();
                getReader(slotDescription);
                // The monitor gets its own system-scope context, separate from ctx, and is started
                // only after getReader has had the chance to set slotName.
                monitor = MonitorFactory.Instance.Create(SCardScope.System);
                monitor.StatusChanged += delegate (object sender, StatusChangeEventArgs args)
                {
                    reconnect(args);
                };
                monitor.Start(slotName);
            }
            catch (Exception e)
            {
                // Because failures are only logged, the object can exist with no context, reader
                // or monitor, and later calls then fail inside their own catch blocks.
                MetaLogging.Instance().LogError(e.Message);
            }
        }

        ~UserSCardPCSCRaw()
        {
            // Runs the same cleanup as an explicit Dispose call, releasing the context and the
            // monitor.
            Dispose();
        }

        public override void Dispose()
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
            // Any existing context is released first, so calling this again replaces the context
            // instead of keeping two.
            DisposeCtx();
            ctx = ContextFactory.Instance.Establish(SCardScope.System);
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
            // An earlier connection is released before searching, so reconnecting never holds two
            // reader handles.
            reader?.Dispose();
            reader = null;
            bool readerFound = false;
            foreach (string readerName in ctx.GetReaders())
            {
                try
                {
                    if (readerName != slotDescription)
                    {
                        continue;
                    }
                    // The flag is set before connecting. A matching reader that fails to connect
                    // therefore logs its connection error but not the "not found" message.
                    readerFound = true;
                    MetaLogging.Instance().LogDebug("Found reader: " + readerName);
                    this.reader = ctx.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any);
                    slotName = slotDescription;
                    MetaLogging.Instance().LogDebug("Set user reader to: " + readerName);
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError("Error connecting reader " + readerName + ": " + ex.Message);
                    continue;
                }
                // Reached only after a successful connect. A failed connect goes on to any later
                // entry with the same name.
                break;
            }
            if (!readerFound)
            {
                MetaLogging.Instance().LogError("Reader " + slotDescription + " not found.");
            }
        }

        private void reconnect(StatusChangeEventArgs args)
        {
            // Only the Empty→Present transition, meaning a card was inserted, triggers a
            // reconnect. Removals and other state changes are ignored.
            if (args.LastState == SCRState.Empty && args.NewState == SCRState.Present)
            {
                try
                {
                    getReader(slotName);
                    MetaLogging.Instance().LogDebug("Reconnected reader: " + slotName);
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError("Error connecting reader: " + ex.Message);
                }
            }
        }

        public override void runATR(out byte[] response)
        {
            response = null;
            try
            {
                // The ATR comes from the reader status held by the context, not from the connected
                // reader. If this throws, response stays null.
                SCardReaderState readerStatus = ctx.GetReaderStatus(slotName);
                response = readerStatus.Atr;
                MetaLogging.Instance().LogDebug("ATR: " + Util.bytesToHexString(response, false));
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("exception reading ATR", e);
            }
        }

        public string getCardType(string defaultCardType)
        {
            string result = defaultCardType;
            byte[] response;
            runATR(out response);
            // The first matching pair wins, and an ATR that matches no constant keeps
            // defaultCardType. AsSpan turns a null ATR from a failed read into an empty span
            // instead of throwing.
            if (response.AsSpan().SequenceEqual(Card.ACOSID_ATR_V41) || response.AsSpan().SequenceEqual(Card.ACOSID_ATR_V41A))
            {
                result = "ACOSID 4.1";
            }
            else if (response.AsSpan().SequenceEqual(Card.ACOSID_ATR_V3) || response.AsSpan().SequenceEqual(Card.ACOSID_ATR_V3A))
            {
                result = "ACOSID 2.1";
            }
            else if (response.AsSpan().SequenceEqual(Card.ACOSID_ATR_V2_COLD) || response.AsSpan().SequenceEqual(Card.ACOSID_ATR_V2_WARM))
            {
                result = "ACOSID 2.0";
            }
            else if (response.AsSpan().SequenceEqual(Card.CARDOS_53_ATR))
            {
                result = "CardOS 5.3";
            }
            return result;
        }

        public void runAPDU(byte[] apdu, out ApduResp resp)
        {
            resp = new ApduResp();
            // Replies longer than 8192 bytes do not fit this buffer.
            byte[] receiveBuffer = new byte[8192];
            try
            {
                int received = reader.Transmit(apdu, receiveBuffer);
                // The last two bytes are the status word, so anything shorter is not parsed and
                // resp keeps its default fields.
                if (received >= 2)
                {
                    (byte[], byte[]) tuple = ParseApduResponse(receiveBuffer.Take(received).ToArray());
                    resp.data = tuple.Item1;
                    resp.responseCode = tuple.Item2;
                }
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("exception running APDU", e);
            }
        }

        private (byte[] data, byte[] sw) ParseApduResponse(byte[] fullResponse)
        {
            // Splits off the trailing status word: a reply 01 02 90 00 gives data 01 02 and sw 90
            // 00, and a 2-byte reply gives empty data.
            return (fullResponse[..^2], new byte[2]
            {
                fullResponse[^2],
                fullResponse[^1]
            });
        }
    }
}
