/*
 * Opens a PC/SC connection to the reader whose name equals a PKCS#11 slot description and sends
 * ISO 7816 command APDUs through it. It also reads a chip identifier from the card's file system.
 * The constructor establishes a system-scope context, finds the reader and starts a status monitor
 * whose events reconnect after card insertion. Constructor failures are only logged, so `reader`
 * or `monitor` can stay null and later calls may throw. The finalizer disposes the context and
 * cancels the monitor.
 */
using System;
using PCSC;
using PCSC.Iso7816;
using PCSC.Exceptions;
using PCSC.Monitoring;
using SolviDor.Logging;

namespace RenvoDex.Cards
{
    public class UserSCardPCSC
    {
        private string sid;
        private ISCardContext ctx;
        private IsoReader reader;
        private ISCardMonitor monitor;
 
        public UserSCardPCSC(string slotDescription, string sid="UserSCardPCSC")
        {
            try
            {
                initReaderContext();
                getReader(slotDescription);
                var monitorFactory = MonitorFactory.Instance;
                monitor = monitorFactory.Create(SCardScope.System);
                monitor.StatusChanged += (object sender, StatusChangeEventArgs args) => { reconnect(args); };
                monitor.Start(reader.ReaderName);
            }
            catch (Exception e) { MetaLogging.Instance().LogError(e.Message); }
        }

        ~UserSCardPCSC()
        {
            DisposeCtx();
            if (monitor!=null) 
            {
                monitor.Cancel();
                monitor.Dispose();
            }
        }

        /// <summary>
        /// Disposes any earlier context before establishing a new one, so at most one context is
        /// held.
        /// </summary>
        private void initReaderContext()
        {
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
        /// Matches the reader name to the slot description by exact string equality. The `using`
        /// connection only tests that the reader accepts a shared connection. `IsoReader` is then
        /// created separately, and `break` keeps the first match. If that connect throws, `reader`
        /// stays null while `readerFound` is true, so only the connect error is logged.
        /// </summary>
        void getReader(string slotDescription)
        {
            reader = null;
            bool readerFound = false;
            foreach (string readerName in ctx.GetReaders())
            {
                try
                {
                    if (readerName != slotDescription) continue; // skip not user slot
                    readerFound = true;
                    MetaLogging.Instance().LogDebug($"Found reader: {readerName}");
                    using (ctx.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any))
                    {
                        reader = new IsoReader(ctx, readerName, SCardShareMode.Shared, SCardProtocol.Any, false);
                        MetaLogging.Instance().LogDebug($"Set user reader to: {readerName}");
                        break;
                    }
                }
                catch (Exception e)
                {
                    MetaLogging.Instance().LogError($"Error connecting reader {readerName}: {e.Message}");
                }
            }
            if (!readerFound)
            {
                MetaLogging.Instance().LogError($"Reader {slotDescription} not found.");
            }
        }

        /// <summary>
        /// Reconnects only on an Empty-to-Present transition, meaning a card was inserted. Removals
        /// and other changes are ignored.
        /// </summary>
        void reconnect(StatusChangeEventArgs args)
        {
            if (args.LastState == SCRState.Empty && args.NewState == SCRState.Present)
            {
                try
                {
                    reader.Connect(reader.ReaderName, SCardShareMode.Shared, SCardProtocol.Any);
                    MetaLogging.Instance().LogDebug($"Reconnected reader: {reader.ReaderName}");
                }
                catch(Exception e) {
                    MetaLogging.Instance().LogError("Error connecting reader: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Reads the ATR from the reader's status through the context. No command is sent to the
        /// card.
        /// </summary>
        public void runATR(out byte[] response)
        {
            SCardReaderState status = ctx.GetReaderStatus(reader.ReaderName);
            response = status.Atr;
            MetaLogging.Instance().LogDebug("ATR: " + Util.bytesToHexString(response));
        }

        /// <summary>
        /// Selects the master file 3F00, then file 2F02, then reads its binary from offset 0. Each
        /// command uses P2 0C, so a select returns no data. Any status that `isOK` rejects ends the
        /// sequence with "". The ATR read at the start does not affect the result.
        /// </summary>
        public string GetChipId()
        {
            byte[] rawAtr;
            runATR(out rawAtr);
            ApduCmd cmd = ApduCmd.fromHexString("00A4000C");
            cmd.setData("3F00");
            ApduResp resp;
            runAPDU(cmd, out resp);
            if (!resp.isOK())
            {
                return "";
            }

            // select /2F02
            cmd = ApduCmd.fromHexString("00A4000C");
            cmd.setData("2F02");
            runAPDU(cmd, out resp);
            if (!resp.isOK())
            {
                return "";
            }

            // read /2F02 binary
            cmd = ApduCmd.fromHexString("00B0000000");
            runAPDU(cmd, out resp);
            if (!resp.isOK())
            {
                return "";
            }
            // The whole READ BINARY response becomes the chip id as hex.
            byte[] chip_id = new byte[resp.data.Length];
            Array.Copy(resp.data, 0, chip_id, 0, resp.data.Length);
            return Util.bytesToHexString(chip_id);
        }

        public void runApduRaw(byte[] apdu, out ApduResp resp)
        {
            resp = new ApduResp();
        }

        /// <summary>
        /// Picks the ISO 7816 case from `lc` and `le`, in this order: short for Lc up to 255 and Le
        /// up to 256, otherwise extended. `expectData` upgrades a no-Le command to the case that
        /// also expects data. Examples: lc=2, le=0, expectData false gives `Case3Short`; lc=0,
        /// le=256 gives `Case2Short` with Le 0, since 0 encodes 256 in short form; lc=10, le=300
        /// matches no earlier branch and gives `Case4Extended`.
        /// </summary>
        public void runAPDU(ApduCmd apduIn, out ApduResp resp, bool expectData=false)
        {
            resp = new ApduResp();
            apduIn.log();
            CommandApdu CAPDU = null;
            
            int lc = apduIn.lcInt();
            int le = apduIn.leInt();

            if (lc == 0 && le == 0)
            {
                if (expectData)
                {
                    CAPDU = new CommandApdu(IsoCase.Case2Short, this.reader.ActiveProtocol);
                }
                else
                {
                    CAPDU = new CommandApdu(IsoCase.Case1, this.reader.ActiveProtocol);
                }
            }
            else if (lc == 0 && le <= 256)
            {
                CAPDU = new CommandApdu(IsoCase.Case2Short, this.reader.ActiveProtocol);
                if (le < 256)
                {
                    CAPDU.Le = le;
                }
                else
                {
                    CAPDU.Le = 0;
                }
            }
            else if (lc <= 255 && le == 0)
            {
                if (expectData)
                {
                    CAPDU = new CommandApdu(IsoCase.Case4Short, this.reader.ActiveProtocol);
                }
                else
                {
                    CAPDU = new CommandApdu(IsoCase.Case3Short, this.reader.ActiveProtocol);
                }
                CAPDU.Data = apduIn.data;
            }
            else if (lc <= 255 && le <= 256)
            {
                CAPDU = new CommandApdu(IsoCase.Case4Short, this.reader.ActiveProtocol);
                CAPDU.Data = apduIn.data;
                if (le < 256)
                {
                    CAPDU.Le = le;
                }
                else
                {
                    CAPDU.Le = 0;
                }
            }
            else if (lc == 0 && le <= 65536)
            {
                CAPDU = new CommandApdu(IsoCase.Case2Extended, this.reader.ActiveProtocol);
                if (le < 65536)
                {
                    CAPDU.Le = le;
                }
                else
                {
                    // Extended Le 0 encodes the maximum of 65536.
                    CAPDU.Le = 0;
                }
            }
            else if (lc <= 65536 && le == 0)
            {
                if (expectData)
                {
                    CAPDU = new CommandApdu(IsoCase.Case4Extended, this.reader.ActiveProtocol);
                }
                else
                {
                    CAPDU = new CommandApdu(IsoCase.Case3Extended, this.reader.ActiveProtocol);
                }
                CAPDU.Data = apduIn.data;
            }
            else
            {
                CAPDU = new CommandApdu(IsoCase.Case4Extended, this.reader.ActiveProtocol);
                CAPDU.Data = apduIn.data;
                if (le < 65536)
                {
                    CAPDU.Le = le;
                }
                else
                {
                    CAPDU.Le = 0;
                }
            }
            // The header bytes are copied only after the case is chosen, because each branch
            // constructs a new `CommandApdu`.
            CAPDU.CLA = apduIn.cla;
            CAPDU.INS = apduIn.ins;
            CAPDU.P1 = apduIn.p1;
            CAPDU.P2 = apduIn.p2;
            Response apduResp = this.reader.Transmit(CAPDU);
            // The status word is always recorded. `resp.data` is filled only when the response
            // carries data and otherwise stays as `ApduResp` initialised it.
            resp.responseCode = new byte[2] { apduResp.SW1, apduResp.SW2 };
            if (apduResp.HasData)
            {
                resp.data = apduResp.GetData();
                resp.log();
                return;
            }
            resp.log();
        }
    }

}
