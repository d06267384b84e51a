/*
 * Opens a PC/SC context, finds the reader whose name equals the given slot description, and wraps
 * it in an ISO reader for APDU exchange. A system-scope monitor reconnects that reader when a card
 * is inserted. runAPDU turns a command with Lc and Le lengths into the matching ISO 7816 case,
 * short or extended, and returns the status words and any data. GetChipId chains three such
 * commands and returns the final data as hex. Construction errors are logged rather than thrown,
 * and the finalizer releases the context and stops the monitor.
 */
using System;
using SolviDor.Logging;
using PCSC;
using PCSC.Iso7816;
using PCSC.Monitoring;

namespace RenvoDex.Cards
{
    public class UserSCardPCSC
    {
        private string sid;
        /// <summary>
        /// PC/SC context used for reader lookup and status reads; recreated by initReaderContext
        /// and released by DisposeCtx.
        /// </summary>
        private ISCardContext ctx;
        private IsoReader reader;
        private ISCardMonitor monitor;

        public UserSCardPCSC(string slotDescription, string sid = "UserSCardPCSC")
        {
            try
            {
                // Order matters: the context must exist before getReader lists readers through it,
                // and the monitor starts on reader.ReaderName, so it needs the found reader.
                initReaderContext();
                getReader(slotDescription);
                IMonitorFactory monitorFactory = MonitorFactory.Instance;
                monitor = monitorFactory.Create(SCardScope.System);
                // The handler is attached before Start, so status changes reported after
                // monitoring begins reach reconnect.
                monitor.StatusChanged += (sender, args) => reconnect(args);
                monitor.Start(reader.ReaderName);
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError(e.Message);
            }
        }

        /// <summary>
        /// Release happens only when the garbage collector finalizes the object, since this class
        /// frees its context and monitor nowhere else.
        /// </summary>
        ~UserSCardPCSC()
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
            // Any earlier context is disposed first, so re-initialising leaves only one context
            // open.
            DisposeCtx();
            IContextFactory contextFactory = ContextFactory.Instance;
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

        /// <summary>
        /// Looks for a reader whose name matches slotDescription exactly. A connection is opened in
        /// a using block to check the reader, then an IsoReader is built on the same name and the
        /// loop stops. found is set before connecting, so a match whose connection throws logs the
        /// connect error, not 'not found', and reader stays null.
        /// </summary>
        private void getReader(string slotDescription)
        {
            reader = null;
            var found = false;
            foreach (var r in ctx.GetReaders())
            {
                try
                {
                    if (r != slotDescription)
                    {
                        continue;
                    }

                    found = true;

                    MetaLogging.Instance().LogDebug("Found reader: " + r);
                    using (ctx.ConnectReader(r, SCardShareMode.Shared, SCardProtocol.Any))
                    {
                        reader = new IsoReader(ctx, r, SCardShareMode.Shared, SCardProtocol.Any, false);
                        MetaLogging.Instance().LogDebug("Set user reader to: " + r);
                        break;
                    }
                }
                catch (Exception e)
                {
                    MetaLogging.Instance().LogError("Error connecting reader " + r + ": " + e.Message);
                }
            }

            if (!found)
            {
                MetaLogging.Instance().LogError("Reader " + slotDescription + " not found.");
            }
        }

        /// <summary>
        /// Acts only on the Empty to Present transition, that is, card insertion. It reconnects
        /// with the same share mode and protocol; removal and other transitions are ignored.
        /// </summary>
        private void reconnect(StatusChangeEventArgs args)
        {
            if (args.LastState == SCRState.Empty && args.NewState == SCRState.Present)
            {
                try
                {
                    reader.Connect(reader.ReaderName, SCardShareMode.Shared, SCardProtocol.Any);
                    MetaLogging.Instance().LogDebug("Reconnected reader: " + reader.ReaderName);
                }
                catch (Exception e)
                {
                    MetaLogging.Instance().LogError("Error connecting reader: " + e.Message);
                }
            }
        }


        public void runATR(out byte[] response)
        {
            // The ATR is taken from the reader status, so no command is sent to the card.
            var state = ctx.GetReaderStatus(reader.ReaderName);
            response = state.Atr;
            MetaLogging.Instance().LogDebug("ATR: " + Util.bytesToHexString(response));
        }

        public String GetChipId()
        {
            // The ATR value is only logged inside runATR and not used further here.
            runATR(out var atr);

            // select MF via FID
            var apduStr = "00A4000C";
            var cmd = ApduCmd.fromHexString(apduStr);
            cmd.setData("3F00");
            runAPDU(cmd, out var resp, false);
            // Each of the three steps must report OK; the first failure returns an empty string.
            if (!resp.isOK())
            {
                return "";
            }

            // select EF_GDO
            cmd = ApduCmd.fromHexString("00A4000C");
            cmd.setData("2F02");
            runAPDU(cmd, out resp, false);
            if (!resp.isOK())
            {
                return "";
            }

            // read EF_GDO
            cmd = ApduCmd.fromHexString("00B0000000");
            runAPDU(cmd, out resp, false);
            if (!resp.isOK())
            {
                return "";
            }

            // The read's whole response data is copied and hex-encoded as the chip id.
            var chipIdBytes = new byte[resp.data.Length];
            Array.Copy(resp.data, 0, chipIdBytes, 0, resp.data.Length);
            var chipId = Util.bytesToHexString(chipIdBytes);
            return chipId;
        }

        public void runApduRaw(byte[] apdu, out ApduResp resp)
        {
            resp = new ApduResp();
        }

        /// <summary>
        /// Picks the ISO 7816 case from Lc and Le, testing the branches in order. For example, lc=0
        /// with le=256 gives Case2Short with Le 0; lc=10, le=0 without expectData gives Case3Short;
        /// and lc=10 with le=300 falls through to Case4Extended.
        /// </summary>
        public void runAPDU(ApduCmd apduIn, out ApduResp resp, bool expectData = false)
        {
            apduIn.log();

            resp = new ApduResp();
            CommandApdu cmdApdu = null;

            int lc = apduIn.lcInt();
            int le = apduIn.leInt();
            if (lc == 0 && le == 0)
            {
                if (expectData)
                {
                    cmdApdu = new CommandApdu(IsoCase.Case2Short, reader.ActiveProtocol);
                }
                else
                {
                    cmdApdu = new CommandApdu(IsoCase.Case1, reader.ActiveProtocol);
                }
            }
            else if (lc == 0 && le <= 256)
            {
                cmdApdu = new CommandApdu(IsoCase.Case2Short, reader.ActiveProtocol);
                // In short form, 256 cannot fit in one byte and is sent as Le 0, the short
                // encoding for 256.
                if (le < 256)
                    cmdApdu.Le = le;
                else
                    cmdApdu.Le = 0;
            }
            else if (lc <= 255 && le == 0)
            {
                if (expectData)
                {
                    cmdApdu = new CommandApdu(IsoCase.Case4Short, reader.ActiveProtocol);
                }
                else
                {
                    cmdApdu = new CommandApdu(IsoCase.Case3Short, reader.ActiveProtocol);
                }

                cmdApdu.Data = apduIn.data;
            }
            else if  (lc <= 255 && le <= 256)
            {
                cmdApdu = new CommandApdu(IsoCase.Case4Short, reader.ActiveProtocol);
                cmdApdu.Data = apduIn.data;
                if (le < 256)
                {
                    cmdApdu.Le = le;
                }
                else
                {
                    cmdApdu.Le = 0;
                }
            }
            else if (lc == 0 && le <= 65536)
            {
                cmdApdu = new CommandApdu(IsoCase.Case2Extended, reader.ActiveProtocol);
                if (le < 65536)
                {
                    cmdApdu.Le = le;
                }
                else
                {
                    cmdApdu.Le = 0;
                }
            }
            else if (lc <= 65536 && le == 0)
            {
                if (expectData)
                {
                    cmdApdu = new CommandApdu(IsoCase.Case4Extended, reader.ActiveProtocol);
                }
                else
                {
                    cmdApdu = new CommandApdu(IsoCase.Case3Extended, reader.ActiveProtocol);
                }

                cmdApdu.Data = apduIn.data;
            }
            else
            {
                cmdApdu = new CommandApdu(IsoCase.Case4Extended, reader.ActiveProtocol);
                cmdApdu.Data = apduIn.data;
                if (le < 65536)
                {
                    cmdApdu.Le = le;
                }
                else
                {
                    cmdApdu.Le = 0;
                }
            }

            // The header bytes are copied after the case is chosen, onto whichever object that
            // branch created.
            cmdApdu.CLA = apduIn.cla;
            cmdApdu.INS = apduIn.ins;
            cmdApdu.P1 = apduIn.p1;
            cmdApdu.P2 = apduIn.p2;

            var apdu = reader.Transmit(cmdApdu);
            // Status is stored as two bytes, SW1 then SW2. Data is set only when the response
            // carries some; otherwise resp.data keeps the value the new ApduResp gave it.
            resp.responseCode = new byte[] { apdu.SW1, apdu.SW2 };
            if (apdu.HasData)
            {
                resp.data = apdu.GetData();
            }

            resp.log();
        }
    }
}
