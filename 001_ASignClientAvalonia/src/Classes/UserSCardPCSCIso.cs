/*
 * Talks to one PC/SC reader through pcsc-sharp. The constructor opens a system-scope context,
 * picks the reader whose name equals the slot description, wraps it in an IsoReader and starts a
 * monitor that reconnects when a card is inserted. runAPDU turns an ApduCmd into a CommandApdu,
 * choosing the ISO 7816 case from Lc and Le, transmits it and returns status word and data;
 * runSecureMessagingAPDU wraps and unwraps through a SecureMessaging object around it. Setup
 * errors are logged rather than thrown, so reader and monitor can stay null.
 */
using System;

using PCSC;
using PCSC.Iso7816;
using PCSC.Monitoring;

using SolviDor.Logging;

namespace ASignClientAvalonia.Classes
{
    public class UserSCardPCSCIso : UserSCardPCSC
    {
        private string sid;
        private ISCardContext? ctx;
        private IsoReader? reader;
        private ISCardMonitor? monitor;

        /// <summary>
        /// Order matters: getReader needs ctx, and the monitor is started on the reader name that
        /// getReader found.
        /// </summary>
        public UserSCardPCSCIso(string slotDescription, string sid = "UserSCardPCSC")
        {
            try
            {
                initReaderContext();
                getReader(slotDescription);
                monitor = MonitorFactory.Instance.Create(SCardScope.System);
                // The handler fires on every status change; reconnect filters for card insertion.
                monitor.StatusChanged += new StatusChangeEvent((Object sender, StatusChangeEventArgs args) => reconnect(args));
                monitor.Start(reader.ReaderName);
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError(e.Message);
            }
        }
        /// <summary>
        /// The finalizer also runs Dispose, so context and monitor get released even without an
        /// explicit Dispose call.
        /// </summary>
        ~UserSCardPCSCIso()
        {
            Dispose();
        }
        /// <summary>
        /// Releases the context first, then stops and disposes the card monitor.
        /// </summary>
        public override void Dispose()
        {
            DisposeCtx();
            if (monitor != null)
            {
                monitor.Cancel();
                monitor.Dispose();
            }
        }
        /// <summary>
        /// Disposes any earlier context before establishing a new system-scope one.
        /// </summary>
        private void initReaderContext()
        {
            DisposeCtx();
            var contextFactory = ContextFactory.Instance;
            ctx = contextFactory.Establish(SCardScope.System);
        }
        private void DisposeCtx()
        {
            if (ctx != null)
            {
                ctx.Dispose();
                // Cleared so that a second call does nothing.
                ctx = null;
            }
        }
        /// <summary>
        /// Compares reader names exactly with slotDescription and stops at the first match; if
        /// connecting to that reader fails, the error is logged and reader stays null.
        /// </summary>
        private void getReader(string slotDescription)
        {
            reader = null;
            bool readerFound = false;

            foreach (var readerName in ctx.GetReaders())
            {
                try
                {
                    if (readerName != slotDescription)
                    { continue; }
                    readerFound = true;

                    MetaLogging.Instance().LogDebug("Found reader: " + readerName);
                    // This direct T0/T1 connection fails when the reader cannot be connected,
                    // which the catch below logs; it is closed on leaving the using block, while
                    // the IsoReader opens its own connection.
                    using (var cardReader = ctx.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.T0 | SCardProtocol.T1))
                    {
                        // releaseContextOnDispose is false because this class owns ctx and
                        // disposes it itself.
                        reader = new IsoReader(
                            context: ctx,
                            readerName: readerName,
                            mode: SCardShareMode.Shared,
                            protocol: SCardProtocol.Any,
                            releaseContextOnDispose: false);
                        MetaLogging.Instance().LogDebug("Set user reader to: " + readerName);
                        break;
                    }
                }
                catch (Exception e)
                {
                    MetaLogging.Instance().LogError("Error connecting reader " + readerName + ": " + e.Message);
                }
            }
            if (!readerFound)
            {
                MetaLogging.Instance().LogError("Reader " + slotDescription + " not found.");
            }
        }

        private void reconnect(StatusChangeEventArgs args)
        {
            // Only an empty-to-present change, that is a newly inserted card, reconnects the
            // existing IsoReader.
            if (args.LastState == SCRState.Empty && args.NewState == SCRState.Present)
            {
                try
                {
                    reader.Connect(reader.ReaderName, SCardShareMode.Shared, SCardProtocol.T0 | SCardProtocol.T1);
                    MetaLogging.Instance().LogDebug("Reconnected reader: " + reader.ReaderName);
                }
                catch (Exception e)
                {
                    MetaLogging.Instance().LogError("Error connecting reader: " + e.Message);
                }
            }
        }
        public override void runATR(out byte[] response)
        {
            // The ATR is taken from the reader status, so no command is sent to the card.
            SCardReaderState status = ctx.GetReaderStatus(reader.ReaderName);
            response = status.Atr;
            MetaLogging.Instance().LogDebug("ATR: " + Util.bytesToHexString(response, false));
        }

        /// <summary>
        /// Wraps the plain command through sm, sends it asking for response data, then unwraps the
        /// reply. The counter is advanced between sending and unwrapping and again afterwards, two
        /// steps per exchange, so sm must stay in step with the card across calls.
        /// </summary>
        public void runSecureMessagingAPDU(SecureMessaging sm, ApduCmd apduIn, out ApduResp resp)
        {

            MetaLogging.Instance().LogDebug("Raw Command: " + apduIn.ToString());
            ApduCmd apduOut = sm.getSmApdu(apduIn);

            // expectData true turns cases without Le into their response-data forms, since the
            // protected reply carries data.
            runAPDU(apduOut, out ApduResp smResp, true);

            sm.incrementSSC();

            resp = sm.getApduFromSmResponse(smResp);
            string data = "NULL";
            if (resp.data != null) { data = Util.bytesToHexString(resp.data, false); }
            MetaLogging.Instance().LogDebug($"Decrypted Response Code: {Util.bytesToHexString(resp.responseCode, false)}, Data: {data} ");
            sm.incrementSSC();

        }


        /// <summary>
        /// Maps Lc and Le onto the short or extended ISO cases, copies the header bytes, transmits,
        /// and fills resp with SW1 SW2 and any data. With expectData set, cases that have no Le
        /// become their response-data variants.
        /// </summary>
        public void runAPDU(ApduCmd apduIn, out ApduResp resp, bool expectData = false)
        {
            apduIn.log();

            resp = new ApduResp();

            CommandApdu? cmd = null;

            int lc = apduIn.lcInt();
            int le = apduIn.leInt();

            // Case 1 - APDU without data
            if (lc == 0 && le == 0)
            { 
                // Case 2 without an explicit Le, for callers that expect data back from a command
                // that has none.
                if (expectData)
                {
                    cmd = new CommandApdu(IsoCase.Case2Short, reader.ActiveProtocol);
                }
                else
                { 
                    cmd = new CommandApdu(IsoCase.Case1, reader.ActiveProtocol);
                }   
            }
            // Case 2S - APDU with response data (Le <= 256)
            else if (lc == 0 && le <= 256)
            {
                cmd = new CommandApdu(IsoCase.Case2Short, reader.ActiveProtocol);
                // A short Le of 256 is encoded as 0: le 256 gives Le 0, while le 16 stays 16.
                if (le < 256)
                {
                    cmd.Le = le;
                }
                else
                {
                    cmd.Le = 0;
                }
            }
            // Case 3S - APDU with command data (Lc <= 255)
            else if (lc <= 255 && le == 0)
            {
                if (expectData)
                {
                    cmd = new CommandApdu(IsoCase.Case4Short, reader.ActiveProtocol);
                } else
                {
                    cmd = new CommandApdu(IsoCase.Case3Short, reader.ActiveProtocol);

                }
                
                cmd.Data = apduIn.data;
            }
            else if (lc <= 255 && le <= 256)
            {
                cmd = new CommandApdu(IsoCase.Case4Short, reader.ActiveProtocol);
                cmd.Data = apduIn.data;
                if (le < 256)
                {
                    cmd.Le = le;
                }
                else
                {
                    cmd.Le = 0;
                }
            }
            // Case 2E - APDU with response data (Le <= 65536)
            else if (lc ==0 && le <= 65536)
            {
                cmd = new CommandApdu(IsoCase.Case2Extended, reader.ActiveProtocol);
                // 65536 is encoded as extended Le 0.
                if (le < 65536)
                {
                    cmd.Le = le;
                }
                else
                {
                    cmd.Le = 0;
                }
            }
            else if (lc <= 65536 && le == 0)
            {
                if (expectData)
                {
                    cmd = new CommandApdu(IsoCase.Case4Extended, reader.ActiveProtocol);
                }
                else
                {
                    cmd = new CommandApdu(IsoCase.Case3Extended, reader.ActiveProtocol);
                }

                cmd.Data = apduIn.data;
            }
            // Case 4 - APDU with command and response data (255<= Lc <= 65536) (Le <= 65536)

            else // (lc >= 255 && le <= 65536)
            {
                // Takes every remaining combination, such as lc 10 with le 300, or data over 255
                // bytes with a nonzero Le.
                cmd = new CommandApdu(IsoCase.Case4Extended, reader.ActiveProtocol);
                cmd.Data = apduIn.data;
                if (le < 65536)
                {
                    cmd.Le = le;
                }
                else
                {
                    cmd.Le = 0;
                }
            }
            // Header bytes are copied only once the case is fixed, the same way for every branch.
            cmd.CLA = apduIn.cla;
            cmd.INS = apduIn.ins;
            cmd.P1 = apduIn.p1;
            cmd.P2 = apduIn.p2;

            Response response = reader.Transmit(cmd);

            // The status word is stored as two bytes, SW1 then SW2.
            resp.responseCode = new byte[] { response.SW1, response.SW2 };
            // Without response data, resp.data keeps whatever a new ApduResp holds.
            if (response.HasData)
            {
                resp.data = response.GetData();
            }

            resp.log();

        }

    }
}
