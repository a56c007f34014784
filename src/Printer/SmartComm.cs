/*
 * Drives a card printer over a serial port by wrapping each command in a framed packet and
 * decoding the printer's framed answers on a 100 ms timer. Command methods set `_CommandState` and
 * the packet id first, then delegate to the base class. `DecodeAnswer` reads that state later to
 * decide what a reply means. Incoming bytes are queued into `Answer` by `HandleReceivedData` and
 * consumed by the timer callback, which strips the header and hands the payload on. For printing,
 * `PrintCard` builds a single command string: print area, then text records, then the rasterised
 * bitmaps as 1-bit rows, then a form feed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO.Ports;

using VELSATO.Interface;
using VELSATO.Imaging;

namespace VELSATO.Printer
{
    /// <summary>
    /// Printer driver that overrides the base command methods so each reply is tagged with the
    /// state that explains it.
    /// </summary>
    public class SmartComm : BasicPrinter
    {
        /// <summary>
        /// Header is 19 bytes: STX, packet id, 0x81, a 10-byte serial number, 0x21 and a 5-digit
        /// ASCII length field, so 1+1+1+10+1+5 = 19.
        /// </summary>
        private const int HEADER_DATA_CNT = 19;
        /// <summary>
        /// Footer is 2 bytes: the XOR checksum byte and ETX.
        /// </summary>
        private const int FOOTER_DATA_CNT = 2;
        /// <summary>
        /// Frame offset where the five ASCII length digits begin: STX, id and 0x81 take 3 bytes,
        /// the serial 10 and 0x21 one, so 3+10 = 13.
        /// </summary>
        private const int DATA_COUNT_OFFSET = 13;
        /// <summary>
        /// Smallest complete frame, one with an empty payload: 19 + 2 = 21 bytes; the timer does
        /// nothing until this many bytes are buffered.
        /// </summary>
        private const int PROTOKOLL_DATA_CNT = (HEADER_DATA_CNT + FOOTER_DATA_CNT);

        /// <summary>
        /// A frame carrying a 4-byte status payload is 21 + 4 = 25 bytes long.
        /// </summary>
        private const int STATUS_DATA_CNT = (PROTOKOLL_DATA_CNT + 4);
        private const int FW_DATA_CNT = (PROTOKOLL_DATA_CNT + 8);

        /// <summary>
        /// Packet id used by nearly every command frame.
        /// </summary>
        private const int STD_ID = 48;
        /// <summary>
        /// Packet id that `DataToSend(string, ...)` and `SendLastCommand` put into the frame; each
        /// command method sets it before sending.
        /// </summary>
        private int _iID         = STD_ID;
        /// <summary>
        /// Packet id of the one-byte 0x06 frame that answers a print-start status.
        /// </summary>
        private const int PRINT_ACK_ID = 240;
        private const int RESET_ID = 240;

        /// <summary>
        /// Length of the last frame built in `bCmdData`, as returned by `PackCommand`.
        /// </summary>
        private int iCmdLen = 0;

        /// <summary>
        /// Tells `DecodeAnswer` how to read the next answer; it must be set before the command goes
        /// out, because the timer thread may decode the reply at any time after that.
        /// </summary>
        private enum CommandState { CS_IDLE, CS_STATE, CS_FW_ANSWER, CS_DD, CS_PRINT, CS_RESET }

        /// <summary>
        /// Bit values combined into the state byte that `DecodeState` reports through `DoState`.
        /// </summary>
        private enum StateFlags
        {
            PRINTER_FEEDED = 1,
            PRINTER_NO_CARD = 2,
            PRINTER_ERROR = 4,
            PRINTER_BUSY = 8,
            PRINTER_READY = 16,
            PRINTER_PRINTING = 32,
            PRINTER_NOK = 128
        }

        #region VariablesPrinting

        /// <summary>
        /// Text lines appended to the status log, one per bit of the status byte, whether that bit
        /// is set or clear.
        /// </summary>
        public const string STATE_FEED_READY = "  * Feed completed";
        public const string STATE_NO_FEED = "  * No Feed done";
        public const string STATE_PRINT_DONE = "  * Printing completed";
        public const string STATE_NO_PRINT = "  * No printing done";
        public const string STATE_BC_VERIFIED = "  * Barcode verified";
        public const string STATE_NO_BC_VERIFIED = "  * No barcode verified";
        public const string STATE_TICKET_EJECTED = "  * Ticket ejected";
        public const string STATE_NO_TICKET_EJECTED = "  * No ticket ejected";
        public const string STATE_TICKET_IN_PRINTER = "  * Ticket in printer";
        public const string STATE_NO_TICKET_IN_PRINTER = "  * No ticket in printer";

        /// <summary>
        /// Printhead dimensions in dots; the print bitmap below uses the card size instead.
        /// </summary>
        private const int PH_DOTS = 384;
        private const int PH_VISIBLE_DOTS = 576;
        private const int PH_PRE_DUMMY_DOTS = 0;
        private const int PH_POST_DUMMY_DOTS = 0;

        /// <summary>
        /// Size in pixels of `_PrintDC`, the 24-bit canvas on which all bitmaps are composed before
        /// conversion to 1 bit per pixel.
        /// </summary>
        private const int CARD_WIDTH = 384;
        private const int CARD_HEIGHT = 990;

        /// <summary>
        /// Upper bound used for Y coordinates; it also serves as the start value when searching for
        /// the smallest Y.
        /// </summary>
        private const int PRINTSTART = 0;
        private const int PRINTEND = 999;

        #endregion Variables

        #region WorkThread

        /// <summary>
        /// Periodic timer that polls the answer buffer; it is created in the constructor, so
        /// polling starts as soon as the object exists.
        /// </summary>
        System.Threading.Timer timerWork;

        #endregion

        #region Structur / PInvoke Magic

        // GDI32 ...
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject); // Delete an object and release resources

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hwnd); // find the device content of the intended screen

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc); // create compatible device content

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);  // release device content

        [DllImport("gdi32.dll")]
        public static extern int DeleteDC(IntPtr hdc);  // delete device context

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);  // select object to device context

        [DllImport("gdi32.dll")]
        public static extern int BitBlt(IntPtr hdcDst, int xDst, int yDst, int w, int h, IntPtr hdcSrc, int xSrc, int ySrc, int rop);  // draw bits

        [DllImport("gdi32.dll")]
        static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint Usage, out IntPtr bits, IntPtr hSection, uint dwOffset); // create DIB

        /// <summary>
        /// Raster operation for `BitBlt` that copies source pixels straight to the destination.
        /// </summary>
        private static int SRCCOPY = 0x00CC0020;
        private static UInt32 BI_RGB = 0;
        private static UInt32 DIB_RGB_COLORS = 0;

        /// <summary>
        /// Bitmap info header followed by a fixed 256-entry colour table, passed by reference to
        /// `CreateDIBSection`; only the first 2 or 256 entries are used, depending on bit depth.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct BITMAPINFO
        {
            public UInt32 biSize;
            public Int32 biWidth;
            public Int32 biHeight;
            public short biPlanes;
            public short biBitCount;
            public UInt32 biCompression;
            public UInt32 biSizeImage;
            public Int32 biXPelsPerMeter;
            public Int32 biYPelsPerMeter;
            public UInt32 biClrUsed;
            public UInt32 biClrImportant;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public UInt32[] cols;
        }

        #endregion Structur

        public SmartComm()
        {
            // Fires first after 100 ms and then every 100 ms, each tick going through the
            // non-overlapping wrapper.
            timerWork = new Timer(new TimerCallback(TimerWorkCallbackOnce), null, 100, 100);

            this._ListPrinterText = new List<SmartPrinterText>();

            // Created once and reused by every `CreatePrintDC` call, which clears it to white
            // first.
            _PrintDC = new Bitmap(CARD_WIDTH, CARD_HEIGHT, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        }

        ~SmartComm()
        {
            // Finaliser: drops the text records and disposes the shared canvas bitmap.
            _ListPrinterText.Clear();
            _ListPrinterText = null;

            _PrintDC.Dispose();
        }

        protected override void DoInfo(string strInfo)
        {
            // Info messages go out as an undefined message type, while `DoLog` tags its text with
            // the SMART type, so listeners can tell the two apart.
            DoMessageEvent(this, new PrinterMessageEventArgs(PrinterMessageEventArgs.PrinterMessageType.msgNotDefined, strInfo, null, 0, 0));
        }

        protected override void DoLog(string strLog)
        {
            DoMessageEvent(this, new PrinterMessageEventArgs(PrinterMessageEventArgs.PrinterMessageType.msgSMART, strLog, null, 0, 0));
        }

        /// <summary>
        /// Indexed directly by the error byte (`decode[3]`) of a 4-byte status answer; its 18
        /// entries cover codes 0x00 to 0x11, and higher codes are shown as bare hex by
        /// `DecodeAnswer`.
        /// </summary>
        private readonly string[] ErrorDesc =
        {
            "0x00 no error",
            "0x01 Protocol error: missing <ETX>",
            "0x02 Protocol error: wrong LRC",
            "0x03 Protocol error: wrong serial number",
            "0x04 Protocol error: Packet timeout",
            "0x05 Barcode error",
            "0x06 Print error: printing aborted (cause of timeout)",
            "0x07 Head error: positioning problem of printhead",
            "0x08 Print error: no ticket in printer (print job)",
            "0x09 Command error: wrong or incomplete command",
            "0x0A Card exit error: Card cannot be ejected",
            "0x0B Overflow error: Receive buffer",
            "0x0C Feeder error: command in conjunction with existing feeder not available",
            "0x0D Feeder COM error: no communication possible; feeder is not responding",
            "0x0E Feeder error: No feeder available",
            "0x0F Barcode error: no barcode reader available",
            "0x10 No printhead",
            "0x11 Servicemode required"
        };

        /// <summary>
        /// Either empty or exactly 10 characters, because the timer is the only place that fills
        /// it, and it copies 10 bytes; `PackCommand` relies on this when it indexes characters 0 to
        /// 9.
        /// </summary>
        private string PrinterSerialNumber = "";
        private readonly object _TimerWorkLock = new object();

        /// <summary>
        /// A tick that finds the previous one still at work, e.g. waiting for a payload, is
        /// skipped, so only one callback at a time reads the answer buffer.
        /// </summary>
        private void TimerWorkCallbackOnce(object state)
        {
            // `TryEnter` returns at once rather than waiting, so ticks do not pile up behind a
            // slow blocking read.
            if (!Monitor.TryEnter(_TimerWorkLock))
                return;
            try
            {
                TimerWorkCallbackFunc(state);
            }
            finally
            {
                Monitor.Exit(_TimerWorkLock);
            }
        }

        /// <summary>
        /// Reads one framed answer from `Answer`: it checks for STX, reads the rest of the header
        /// to learn the serial number and payload length, then reads the payload plus LRC and ETX
        /// and passes the payload to `DecodeAnswer`.
        /// </summary>
        private void TimerWorkCallbackFunc(object state)
        {
            int iPayLoadCount = 0;
            byte[] decode = new byte[1024*2];
            int ret = 0;

            // Fewer than 21 bytes cannot hold a full frame, so the tick waits for more data
            // without consuming anything.
            if (Answer.DataCount < PROTOKOLL_DATA_CNT)
                return;

            // A return of 0 is treated as success here and below; a first byte other than 0x02 is
            // consumed and dropped, so the next tick resynchronises on the next byte.
            ret = Answer.ReadData(ref decode, 1);
            if (ret == 0)
            {
                if (decode[0] == 0x02)
                {
                    // Do Nothing
                }
                else
                {
                    return;
                }
            }
            else
            {
                return;
            }

            // These 18 bytes land at `decode[0..17]` and are frame bytes 1 to 18: id at 0, serial
            // at 2 to 11, length digits at 13 to 17.
            ret = Answer.ReadData(ref decode, 18);
            if (ret == 0)
            {
                // Each answer header overwrites the stored serial number, and every later frame
                // from `PackCommand` carries it.
                PrinterSerialNumber = "";
                // 'Siriennummer
                for (int i = 0; i < 10; i++)
                    PrinterSerialNumber += (char)decode[2 + i];

                // 'Payload-Längenfeld
                iPayLoadCount = 0;
                // ASCII digits to integer, for example "00004" gives 4; a non-digit byte makes the
                // value wrong and may make it negative.
                iPayLoadCount += (decode[13] - 0x30) * 10000;
                iPayLoadCount += (decode[14] - 0x30) * 1000;
                iPayLoadCount += (decode[15] - 0x30) * 100;
                iPayLoadCount += (decode[16] - 0x30) * 10;
                iPayLoadCount += decode[17] - 0x30;
            }

            // Payload
            if (iPayLoadCount < 0 || 2 + iPayLoadCount > decode.Length)
            {
                decode[0] = 0xff;
                DecodeAnswer(decode, 1);
                return;
            }

            // Reads payload, LRC and ETX into `decode` from index 0, so the payload starts at
            // `decode[0]`; only `iPayLoadCount` bytes are passed on, which leaves the LRC and ETX
            // out.
            ret = Answer.ReadDataBlocking(ref decode, 2 + iPayLoadCount, 2000);
            if (ret == 0)
            {
                DecodeAnswer(decode, iPayLoadCount);
            }
            else
            {
                // A failed or timed-out payload read is reported as a one-byte answer of 0xff,
                // which `DecodeAnswer` then logs as unexpected.
                decode[0] = 0xff;
                DecodeAnswer(decode, 1);
            }
        }

        /// <summary>
        /// Builds a frame in `bCmdData`: STX, id, 0x81, serial (or 10 zero bytes before any
        /// answer), 0x21, length as five digits, payload, XOR of the payload, ETX. For the payload
        /// "AB" this gives length "00002", an LRC of 0x41^0x42 = 0x03 and 19+2+2 = 23 bytes, which
        /// is the value returned.
        /// </summary>
        private int PackCommand(string strCmd, int pack_id)
        {
            int iByteCount = 0;

            this.bCmdData[iByteCount++] = 0x02;
            this.bCmdData[iByteCount++] = (byte)pack_id;
            this.bCmdData[iByteCount++] = 0x81;

            if (PrinterSerialNumber != "")
            {
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[0];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[1];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[2];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[3];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[4];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[5];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[6];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[7];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[8];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[9];
            }
            else
            {
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
            }
            this.bCmdData[iByteCount++] = 0x21;
            string a = strCmd.Length.ToString("d5");
            this.bCmdData[iByteCount++] = (byte)a[0];
            this.bCmdData[iByteCount++] = (byte)a[1];
            this.bCmdData[iByteCount++] = (byte)a[2];
            this.bCmdData[iByteCount++] = (byte)a[3];
            this.bCmdData[iByteCount++] = (byte)a[4];
            int LRC = 0;
            for (int i = 0; i < strCmd.Length; i++)
            {
                // The LRC is XORed from full chars, but only its low byte is written, which equals
                // the XOR of the bytes actually sent, because each char is also cast to byte.
                LRC ^= strCmd[i];
                this.bCmdData[iByteCount++] = (byte)strCmd[i];
            }
            this.bCmdData[iByteCount++] = (byte)LRC;
            this.bCmdData[iByteCount++] = 0x03;
            return iByteCount;
        }

        /// <summary>
        /// Byte-array version of the frame builder; only the first `bCmdLength` bytes of `bCmd` are
        /// framed and checksummed.
        /// </summary>
        private int PackCommand(byte[] bCmd, int bCmdLength, int pack_id)
        {
            int iByteCount = 0;

            this.bCmdData[iByteCount++] = 0x02;
            this.bCmdData[iByteCount++] = (byte)pack_id;
            this.bCmdData[iByteCount++] = 0x81;

            if (PrinterSerialNumber != "")
            {
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[0];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[1];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[2];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[3];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[4];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[5];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[6];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[7];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[8];
                this.bCmdData[iByteCount++] = (byte)PrinterSerialNumber[9];
            }
            else
            {
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
                this.bCmdData[iByteCount++] = 0;
            }
            this.bCmdData[iByteCount++] = 0x21;
            string a = bCmdLength.ToString("d5");
            this.bCmdData[iByteCount++] = (byte)a[0];
            this.bCmdData[iByteCount++] = (byte)a[1];
            this.bCmdData[iByteCount++] = (byte)a[2];
            this.bCmdData[iByteCount++] = (byte)a[3];
            this.bCmdData[iByteCount++] = (byte)a[4];
            int LRC = 0;
            for (int i = 0; i < bCmdLength; i++)
            {
                LRC ^= bCmd[i];
                this.bCmdData[iByteCount++] = bCmd[i];
            }
            this.bCmdData[iByteCount++] = (byte)LRC;
            this.bCmdData[iByteCount++] = 0x03;
            return iByteCount;
        }

        protected override int DataToSend(string strInData, int iInDataLen, int iRecvLen, int iID, int iTimeout)
        {
            // The frame is built from `this.strCommand` and `_iID`, as set by the command method
            // that led here, not from `strInData`.
            iCmdLen = PackCommand(this.strCommand, _iID);
            return this._comPort.Send(this.bCmdData, iCmdLen);
        }

        protected override int DataToSend(byte[] bInData, int iInDataLen, int iRecvLen, int iID, int iTimeout)
        {
            // Packs `iInDataLen` bytes of a copy of the input, always with `STD_ID` as the packet
            // id.
            byte[] tmpData = new byte[bInData.Length];
            bInData.CopyTo(tmpData, 0);

            iCmdLen = PackCommand(tmpData, iInDataLen, STD_ID);
            return this._comPort.Send(this.bCmdData, iCmdLen);
        }

        private CommandState _CommandState;

        public override int Open()
        {
            return 0;
        }

        public override int Close()
        {
            return 0;
        }

        public override int GetFirmware(ref string Version)
        {
            // Sets the state before the base sends the request, so that a 10-byte reply is
            // accepted as the firmware version.
            _CommandState = CommandState.CS_FW_ANSWER;
            _iID = STD_ID;

            return base.GetFirmware(ref Version);
        }

        public override int FeedCardFromFrontSlot()
        {
            // Card movement, status and energy commands expect a 4-byte status answer, which
            // `DecodeAnswer` routes to `DecodeState` in this state.
            _CommandState = CommandState.CS_STATE;
            _iID = STD_ID;

            return base.FeedCardFromFrontSlot();
        }

        public override int FeedCardFromHopper()
        {
            _CommandState = CommandState.CS_STATE;
            _iID = STD_ID;

            return base.FeedCardFromHopper();
        }

        public override int ExitCard()
        {
            _CommandState = CommandState.CS_STATE;
            _iID = STD_ID;

            return base.ExitCard();
        }

        /// <summary>
        /// Sends its own frame directly instead of going through the base; the reply is logged in
        /// the CS_DD state.
        /// </summary>
        public override int ResetDirectionDetection()
        {
            if (this._comPort != null)
                if (this._comPort.IsOpen)
                {
                    _CommandState = CommandState.CS_DD;
                    _iID = STD_ID;

                    this.strCommand = this.ASCII_ESC + "%f5";
                    iCmdLen = PackCommand(this.strCommand, STD_ID);
                    this._comPort.Send(this.bCmdData, iCmdLen);
                    return 0;
                }
            // Reached when the port is missing or closed; the state and id are left unchanged in
            // that case.
            return (int)PrinterError.NOT_OPENED;
        }

        /// <summary>
        /// Sends the read command and returns at once; the value arrives later through the timer
        /// and is logged by `DecodeAnswer`.
        /// </summary>
        public override int ReadDirectionDetection(ref string Data)
        {
            if (this._comPort != null)
                if (this._comPort.IsOpen)
                {
                    _CommandState = CommandState.CS_DD;
                    _iID = STD_ID;

                    this.strCommand = this.ASCII_ESC + "%f3";
                    iCmdLen = PackCommand(this.strCommand, STD_ID);
                    this._comPort.Send(this.bCmdData, iCmdLen);
                    return 0;
                }
            return (int)PrinterError.NOT_OPENED;
        }

        public override int PrinterState(ref byte State)
        {
            _CommandState = CommandState.CS_STATE;
            _iID = STD_ID;

            return base.PrinterState(ref State);
        }

        public override int PrinterReset1()
        {
            // Reset commands expect a one-byte '+' reply; `PrinterReset3` differs from the others
            // only by using packet id 240.
            _CommandState = CommandState.CS_RESET;
            _iID = STD_ID;

            return base.PrinterReset1();
        }

        public override int PrinterReset3()
        {
            _CommandState = CommandState.CS_RESET;
            _iID = RESET_ID;

            return base.PrinterReset3();
        }

        public override int PrinterReboot()
        {
            _CommandState = CommandState.CS_RESET;
            _iID = STD_ID;

            return base.PrinterReboot();
        }

        public override int MoveCardForward(int iSteps)
        {
            _CommandState = CommandState.CS_STATE;
            _iID = STD_ID;

            return base.MoveCardForward(iSteps);
        }

        public override int SetPrintEnergy(int iValue)
        {
            _CommandState = CommandState.CS_STATE;
            _iID = STD_ID;

            return base.SetPrintEnergy(iValue);
        }

        public override int SetEraseEnergy(int iValue)
        {
            _CommandState = CommandState.CS_STATE;
            _iID = STD_ID;

            return base.SetEraseEnergy(iValue);
        }

        public override int MoveCardBackward(int iSteps)
        {
            _CommandState = CommandState.CS_STATE;
            _iID = STD_ID;

            return base.MoveCardBackward(iSteps);
        }

        public override int SendPrinterData(ref byte[] bData, int iLen, bool StartToPrint = false)
        {
            // With `StartToPrint` set, a print-start status (0x07) in the reply makes
            // `DecodeAnswer` send the 0x06 confirmation frame.
            if (StartToPrint)
                _CommandState = CommandState.CS_PRINT;
            else
                _CommandState = CommandState.CS_STATE;
            _iID = STD_ID;
            // Cleared so that `SendLastCommand` has no stale command to resend after a data
            // transfer.
            this.strCommand = "";
            return base.SendPrinterData(ref bData, iLen, StartToPrint);
        }

        /// <summary>
        /// Re-frames `strCommand` with the current serial number and id; `CheckForNewSerialNumber`
        /// calls it when an answer matches the stored serial number.
        /// </summary>
        private void SendLastCommand()
        {
            if (this._comPort != null)
                if (this._comPort.IsOpen)
                {
                    iCmdLen = PackCommand(this.strCommand, _iID);
                    this._comPort.Send(this.bCmdData, iCmdLen);
                }
        }

        /// <summary>
        /// Confirms a print-start status with a one-byte 0x06 payload in a frame with id 240;
        /// `strCommand` is cleared first, so a later `SendLastCommand` sends an empty payload.
        /// </summary>
        private void SendPrintStartActivator()
        {
            if (this._comPort != null)
                if (this._comPort.IsOpen)
                {
                    this.strCommand = "";
                    byte[] data = new byte[1]; data[0] = 0x06;
                    iCmdLen = PackCommand(data, 1, PRINT_ACK_ID);
                    this._comPort.Send(this.bCmdData, iCmdLen);
                }
        }

        /// <summary>
        /// Order matters here: serial-number and "VLS" answers are handled first whatever the state
        /// is, and only then does `_CommandState` decide. Any answer not accepted as the expected
        /// reply is treated as a status (if 4 bytes long) or logged as unexpected.
        /// </summary>
        private void DecodeAnswer(byte[] decode, int Len)
        {
            // Compares `decode[0..9]` even when `Len` is shorter, so bytes left over from earlier
            // reads can take part in the comparison.
            if (CheckForNewSerialNumber(decode, Len)) return;

            if (CheckForVLSAnswer(decode, Len)) return;

            bool bNoErr = false;

            switch (_CommandState)
            {
                case CommandState.CS_FW_ANSWER:
                    if (Len == 10)
                    {
                        DoInfo("Firmware (" + StringUtils.ConvertDataToString(decode, Len, false) + ") received!");
                        LogPayloadDataReceived(decode, Len);
                        bNoErr = true;
                    }
                    break;
                // `bNoErr` stays false for status commands on purpose, so their 4-byte answers
                // fall through to `DecodeState` and the error lookup below.
                case CommandState.CS_STATE:
                    {

                    }
                    break;
                case CommandState.CS_IDLE:
                    {

                    }
                    break;
                case CommandState.CS_RESET:
                    {
                        if (Len == 1)
                            if (decode[0] == '+')
                            {
                                DoInfo("RESET OK!");
                                DoLog("RESET OK received!  :: [ " + StringUtils.ConvertDataToHexString(decode, 1) + " ]");
                                bNoErr = true;
                            }
                    }
                    break;
                case CommandState.CS_PRINT:
                    // After the confirmation is sent, `bNoErr` is still false, so the same 4-byte
                    // answer is also decoded as a status below.
                    if (Len == 4)
                        if (decode[0] == 0x07)
                        {
                            SendPrintStartActivator();
                        }
                    break;
                case CommandState.CS_DD:
                    if (Len == 9)
                    {
                        DoInfo("Direction Detection Value (" + StringUtils.ConvertDataToString(decode, Len, false) + ") received!");
                    }
                    // In this state any length counts as expected; only a 9-byte answer is
                    // announced as a value.
                    bNoErr = true;
                    LogPayloadDataReceived(decode, Len);
                    break;
            }

            if (!bNoErr)
            {
                // Byte 0 is the OK / print-start / NOK code, byte 1 holds the status bits and byte
                // 3 the error code used to index `ErrorDesc`.
                if (Len == 4)
                {
                    DecodeState(ref decode);
                    if (decode[3] < ErrorDesc.Length)
                        DoInfo("Error: " + ErrorDesc[decode[3]]);
                    else
                        DoInfo("Error: 0x" + decode[3].ToString("X2"));
                }
                else
                {
                    LogPayloadDataReceived(decode, Len);
                    DoInfo("Not expected Answer received!");
                }
            }
        }

        /// <summary>
        /// Builds a readable log and a state byte from the status bits. The bits are applied in a
        /// fixed order and later ones can undo earlier ones, so the ticket-in-printer bit (0x10)
        /// always has the last say. For example, 0x02 alone gives PRINTING = 32, but 0x12 gives
        /// ERROR|BUSY = 12, and 0x01 alone ends at 0 because the no-ticket branch clears ERROR and
        /// BUSY.
        /// </summary>
        private void DecodeState(ref byte[] decode)
        {
            int State = 0;
            string msg = "";
            if (decode[0] == 0x06)
            {
                msg += "Status-Answer {OK} received!";
            }
            else if (decode[0] == 0x07)
            {
                msg += "Status-Answer {PRINT-START} received!";
            }
            else
            {
                msg += "Status-Answer {NOK} received!";
            }
            // The info event gets only the summary line; the hex bytes and the per-bit lines are
            // added after it and go to the log.
            DoInfo(msg);
            msg += " :: [ " + StringUtils.ConvertDataToHexString(decode, 4) + " ]";

            if ((decode[1] & 0x01) == 0x01)
            {
                msg += (Environment.NewLine + STATE_FEED_READY);
                State &= ~((int)StateFlags.PRINTER_FEEDED);
                State &= ~((int)StateFlags.PRINTER_NO_CARD);
                State |= ((int)StateFlags.PRINTER_ERROR);
                State |= ((int)StateFlags.PRINTER_BUSY);
                State &= ~((int)StateFlags.PRINTER_READY);
                State &= ~((int)StateFlags.PRINTER_PRINTING);
                State &= ~((int)StateFlags.PRINTER_NOK);
            }
            else
            {
                msg += (Environment.NewLine + STATE_NO_FEED);
            }

            if ((decode[1] & 0x02) == 0x02)
            {
                msg += (Environment.NewLine + STATE_PRINT_DONE);
                State &= ~((int)StateFlags.PRINTER_FEEDED);
                State &= ~((int)StateFlags.PRINTER_NO_CARD);
                State &= ~((int)StateFlags.PRINTER_ERROR);
                State &= ~((int)StateFlags.PRINTER_BUSY);
                State &= ~((int)StateFlags.PRINTER_READY);
                State |= ((int)StateFlags.PRINTER_PRINTING);
                State &= ~((int)StateFlags.PRINTER_NOK);
            }
            else
            {
                msg += (Environment.NewLine + STATE_NO_PRINT);
            }

            if ((decode[1] & 0x04) == 0x04)
            {
                msg += (Environment.NewLine + STATE_BC_VERIFIED);
            }
            else
            {
                msg += (Environment.NewLine + STATE_NO_BC_VERIFIED);
            }

            if ((decode[1] & 0x08) == 0x08)
            {
                msg += (Environment.NewLine + STATE_TICKET_EJECTED);
                State &= ~((int)StateFlags.PRINTER_FEEDED);
                State &= ~((int)StateFlags.PRINTER_NO_CARD);
                State &= ~((int)StateFlags.PRINTER_ERROR);
                State &= ~((int)StateFlags.PRINTER_BUSY);
                State &= ~((int)StateFlags.PRINTER_READY);
                State &= ~((int)StateFlags.PRINTER_NOK);
            }
            else
            {
                msg += (Environment.NewLine + STATE_NO_TICKET_EJECTED);
            }

            if ((decode[1] & 0x10) == 0x10)
            {
                msg += (Environment.NewLine + STATE_TICKET_IN_PRINTER);
                State &= ~((int)StateFlags.PRINTER_FEEDED);
                State &= ~((int)StateFlags.PRINTER_NO_CARD);
                State |= ((int)StateFlags.PRINTER_ERROR);
                State |= ((int)StateFlags.PRINTER_BUSY);
                State &= ~((int)StateFlags.PRINTER_PRINTING);
                State &= ~((int)StateFlags.PRINTER_NOK);
            }
            else
            {
                msg += (Environment.NewLine + STATE_NO_TICKET_IN_PRINTER);
                State &= ~((int)StateFlags.PRINTER_FEEDED);
                State &= ~((int)StateFlags.PRINTER_NO_CARD);
                State &= ~((int)StateFlags.PRINTER_ERROR);
                State &= ~((int)StateFlags.PRINTER_BUSY);
                State &= ~((int)StateFlags.PRINTER_NOK);
            }

            DoLog(msg);

            DoState("(" + StringUtils.ConvertDataToString((byte)State) + ") :: " + StringUtils.ConvertDataToHexString((byte)State));
        }

        /// <summary>
        /// Returns true, and resends the last command, when the first 10 payload bytes equal the
        /// serial number stored from this answer's own header; otherwise the answer goes on to the
        /// next check.
        /// </summary>
        private bool CheckForNewSerialNumber(byte[] decode, int Len)
        {
            string strSerialNumber = "";
            for (int i = 0; i < 10; i++)
                strSerialNumber += (char)decode[i];

            if (strSerialNumber == this.PrinterSerialNumber)
            {
                LogPayloadDataReceived(decode, Len);
                DoInfo("New Serialnumber received!");
                SendLastCommand();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any payload whose text form contains "VLS" is logged as an event and takes no part in
        /// state handling.
        /// </summary>
        private bool CheckForVLSAnswer(byte[] decode, int Len)
        {
            string strTemp = StringUtils.ConvertDataToString(decode, Len, false);
            if (strTemp.Contains("VLS"))
            {
                LogPayloadDataReceived(decode, Len);
                DoInfo("VLS-Event received!");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Logs the readable form of the payload followed by each byte as lowercase hex, for
        /// example "0x2b ".
        /// </summary>
        private void LogPayloadDataReceived(byte[] decode, int Len)
        {
            string msg = "(" + StringUtils.ConvertDataToString(decode, Len, false) + ") :: ";
            for (int i = 0; i < Len; i++)
                msg += "0x" + decode[i].ToString("x2") + " ";

            DoLog(msg + Environment.NewLine);
        }

        /// <summary>
        /// Only appends bytes to `Answer`; decoding happens on the timer thread. Timeout
        /// notifications are dropped.
        /// </summary>
        protected override void HandleReceivedData(VELSATO.Interface.DataReceivedEventArgs e)
        {
            if (e.TimeoutOccured)
            {
            }
            else
                Answer.AddData(e.Data, e.BytesReceived);
        }

        #region VariablesForPrinting

        /// <summary>
        /// Text records collected by `AddText` and turned into printer commands by `PrintText`.
        /// </summary>
        protected List<SmartPrinterText> _ListPrinterText;

        #endregion

        #region FunctionsForPrinting

        /// <summary>
        /// Clears the text records before the base resets its own print data.
        /// </summary>
        public override int InitPrintData()
        {
            for (int i = 0; i < _ListPrinterText.Count; i++)
                _ListPrinterText[i] = null;
            _ListPrinterText.Clear();

            base.InitPrintData();
            return 0;
        }

        /// <summary>
        /// Stores the settings as given and always returns 0; nothing is checked or sent until
        /// `PrintCard`.
        /// </summary>
        public override int AddText(string strText, uint iPosX, uint iPosY, bool bLandscape, bool bRotate180Degrees, PrinterFonts FontSize, bool RightAligned)
        {
            SmartPrinterText pText = new SmartPrinterText();

            pText.Text = strText;
            pText.PosX = iPosX;
            pText.PosY = iPosY;
            pText.Landscape = bLandscape;
            pText.Rotate180Degrees = bRotate180Degrees;
            pText.FontSize = FontSize;
            pText.RightAligned = RightAligned;

            _ListPrinterText.Add(pText);

            return 0;
        }

        /// <summary>
        /// Composes every queued bitmap onto the white canvas and then appends commands to
        /// `strCommand`: a start-row command, then one raster row command plus one advance command
        /// per pixel row. With no bitmaps it returns `strCommand` unchanged.
        /// </summary>
        public override string CreatePrintDC(string strCommand)
        {
            if (_ListBitmap.Count == 0)
            {
                return (strCommand);
            }

            // Y bounds start inverted (999 and 100), so the loop narrows them to the smallest
            // `PosY` and the largest `PosY + Height`.
            uint StartY = PRINTEND;
            uint EndY = 100;
            uint iMaxWidth = 0;

            Graphics grDC = Graphics.FromImage(_PrintDC);
            // SourceCopy writes pixels as they are, without blending them into the white
            // background.
            grDC.CompositingMode =
            System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            grDC.FillRectangle(Brushes.White, 0, 0, _PrintDC.Width, _PrintDC.Height);

            for (int i = 0; i < _ListBitmap.Count; i++)
            {
                BasicPrinterBitmap pBmp = _ListBitmap[i];
                if (pBmp.PosY < StartY)
                    StartY = pBmp.PosY;
                if (pBmp.PosY + pBmp.Height > EndY)
                    EndY = pBmp.PosY + pBmp.Height;
                // `PosX` and `Width` count bytes of 8 dots, so a bitmap at `PosX` 2 and `Width` 10
                // spans pixels 16 to 96.
                if ((pBmp.PosX * 8) + (pBmp.Width * 8) > iMaxWidth)
                    iMaxWidth = (pBmp.PosX * 8) + (pBmp.Width * 8);

                // Scales the source to exactly `Width*8` by `Height` pixels before dithering, so
                // that it fits its byte-aligned slot.
                Bitmap bmpPrintBitmap = ImageSizer.ResizeImageBySize(pBmp.Bitmap, (int)pBmp.Height, (int)(pBmp.Width * 8));
                Dither dErrorDiffu = new Dither();
                Bitmap convBmp = null;

                if (pBmp.Dither != Ditheringalgorithm.Dither_None)
                    convBmp = dErrorDiffu.Dithering(bmpPrintBitmap, pBmp.Dither);
                else
                    convBmp = bmpPrintBitmap.Clone(new Rectangle(0, 0, bmpPrintBitmap.Width, bmpPrintBitmap.Height), bmpPrintBitmap.PixelFormat);

                convBmp.Save("dbmp.bmp");
                dErrorDiffu = null;
                bmpPrintBitmap.Dispose();
                grDC.DrawImage(convBmp, (pBmp.PosX * 8), pBmp.PosY);
                convBmp.Dispose();
            }
            grDC.Dispose();

            // Tells the printer the first row of the raster data, with three digits, for example
            // "050".
            strCommand += ("" + ASCII_ESC + "y" + StartY.ToString("D3"));

            uint iWidth = iMaxWidth;
            // Caps the crop width at the canvas width (384).
            if (iWidth > (uint)(_PrintDC.Width - 1))
                iWidth = (uint)_PrintDC.Width;
            uint iHeight = EndY - StartY;
            // Keeps the crop inside the canvas: with `StartY` 100 and `EndY` 1000, the 900 rows
            // are cut to 990-100-1 = 889.
            if (iHeight > ((uint)_PrintDC.Height - StartY - 1))
                iHeight = (uint)_PrintDC.Height - StartY - 1;
            Bitmap PRINTBITMAP = _PrintDC.Clone(new Rectangle(0, (int)StartY, (int)iWidth, (int)iHeight), _PrintDC.PixelFormat);
            PRINTBITMAP.Save("Test.bmp");

            // Converts to a 1-bit DIB in which palette index 0 is black and index 1 is white.
            Bitmap sw = CopyToBpp(PRINTBITMAP, 1);
            PRINTBITMAP.Dispose();

            byte[] bWriteBitmapData = null;
            int BmpBitsPerPixel = 0;
            int BmpWidthInPixel = 0;
            int BmpHeightInPixel = 0;

            BitmapReader.ReadBmp2ByteArray(sw, ref bWriteBitmapData, ref BmpWidthInPixel, ref BmpHeightInPixel, ref BmpBitsPerPixel);
            int p = 0;
            string st = "";

            for (int i = 0; i < BmpHeightInPixel; i++)
            {
                // Each row sends a byte count and then `Width/8` bytes; a width of 300 px sends 37
                // bytes, so the last 4 pixels of each row are not sent.
                st = "" + ASCII_ESC + "G" + (char)(BmpWidthInPixel / 8);

                for (int j = 0; j < (BmpWidthInPixel / 8); j++)
                    st += (char)~bWriteBitmapData[p++];

                strCommand += st;
                strCommand += ("" + ASCII_ESC + "J" + (char)(1));

                while ((p % 4) != 0) p++;
            }

            sw.Dispose();

            return (strCommand);
        }

        /// <summary>
        /// Packs the channels as b | r&lt;&lt;8 | g&lt;&lt;16; every palette entry built here has r
        /// = g = b, so the channel order does not change the colour.
        /// </summary>
        private uint MAKERGB(int r, int g, int b)
        {
            return ((uint)(b & 255 | ((r & 255) << 8) | ((g & 255) << 16)));
        }

        /// <summary>
        /// Converts a bitmap to a 1- or 8-bit DIB by blitting it from a GDI bitmap into a paletted
        /// DIB section, which lets GDI map each pixel to the nearest palette entry. Any other `bpp`
        /// returns a 1x1 bitmap.
        /// </summary>
        Bitmap CopyToBpp(System.Drawing.Bitmap b, int bpp)
        {
            if (bpp != 1 && bpp != 8) return new System.Drawing.Bitmap(1, 1);
            int w = b.Width;
            int h = b.Height;
            IntPtr hbmp = b.GetHbitmap();

            //  tạo nội dung cấu trúc hứng thông tin bitmap
            BITMAPINFO bmi = new BITMAPINFO();
            bmi.biSize = 40;
            bmi.biWidth = w;
            bmi.biHeight = h;
            bmi.biPlanes = 1;
            bmi.biBitCount = (short)bpp;
            bmi.biCompression = BI_RGB;
            // Rounds the width up to a multiple of 8 pixels: a width of 300 becomes 304, giving 38
            // bytes per row times `h`.
            bmi.biSizeImage = (uint)(((w + 7) & 0xFFFFFFF8) * h / 8);
            bmi.biXPelsPerMeter = 1000000;
            bmi.biYPelsPerMeter = 1000000;
            // Number of palette entries: 2 for 1 bpp, 256 for 8 bpp.
            UInt32 ncols = (uint)1 << bpp;
            bmi.biClrUsed = ncols;
            bmi.biClrImportant = ncols;
            bmi.cols = new UInt32[256];
            if (bpp == 1) { bmi.cols[0] = MAKERGB(0, 0, 0); bmi.cols[1] = MAKERGB(255, 255, 255); }
            else for (int i = 0; i < ncols; i++) bmi.cols[i] = MAKERGB(i, i, i);

            IntPtr bits0; // pointer chỉ tới dữ liệu dib thiết bị độc lập
            IntPtr hbm = CreateDIBSection(IntPtr.Zero, ref  bmi, DIB_RGB_COLORS, out bits0, IntPtr.Zero, 0);

            IntPtr sdc = GetDC(IntPtr.Zero);
            IntPtr hdc = CreateCompatibleDC(sdc); SelectObject(hdc, hbmp);  // kết hợp dc màn hình tới dc tương thích
            IntPtr maskdc = CreateCompatibleDC(sdc); SelectObject(maskdc, hbm);
            // Copies the source into the DIB; the colour reduction happens during this copy.
            BitBlt(maskdc, 0, 0, w, h, hdc, 0, 0, SRCCOPY);

            // `FromHbitmap` yields a managed copy, so both GDI bitmaps and the DCs can be released
            // on the next line.
            Bitmap bmNoPadding = Bitmap.FromHbitmap(hbm);

            DeleteDC(hdc); DeleteDC(maskdc); ReleaseDC(IntPtr.Zero, sdc); DeleteObject(hbmp); DeleteObject(hbm);
            return (bmNoPadding);
        }

        /// <summary>
        /// Builds one command string (print area, text, raster data, then form feed 0x0C) and sends
        /// it as a single frame. The CS_PRINT state lets a print-start reply trigger the 0x06
        /// confirmation.
        /// </summary>
        public override int PrintCard()
        {
            int iStatus = 0;

            if (this._comPort != null)
                if (this._comPort.IsOpen)
                {
                    _CommandState = CommandState.CS_PRINT;
                    _iID = STD_ID;

                    string strCommand = "";

                    // The order matters: the area commands come first, then the text records, then
                    // the raster rows that `CreatePrintDC` appends.
                    strCommand = SetPrintArea(strCommand);

                    strCommand = PrintText(strCommand);

                    strCommand = CreatePrintDC(strCommand);

                    strCommand += (char)(0x0c);

                    iCmdLen = PackCommand(strCommand, STD_ID);

                    iStatus = this._comPort.Send(this.bCmdData, iCmdLen);
                }
                else
                    iStatus = (int)PrinterError.NOT_OPENED;
            else
                iStatus = (int)PrinterError.NOT_OPENED;

            return iStatus;
        }

        /// <summary>
        /// Combines all print areas into one bounding box and appends a "d" command (start and end
        /// row) and an "L1" command (X with two digits, Y with three). With no areas, StartY 999 is
        /// clamped to 990 and the X and Y ends stay 0, giving "d990000" and "L14899000000".
        /// </summary>
        string SetPrintArea(string strCommand)
        {
            uint StartX = 48;
            uint EndX = 0;
            uint StartY = PRINTEND;
            uint EndY = 0;
            int i;

            PrintArea pArea;
            for (i = 0; i < _ListPrintArea.Count; i++)
            {
                pArea = _ListPrintArea[i];
                if (pArea.StartX < StartX)
                    StartX = pArea.StartX;
                if (pArea.StartY < StartY)
                    StartY = pArea.StartY;
                if (pArea.EndX > EndX)
                    EndX = pArea.EndX;
                if (pArea.EndY > EndY)
                    EndY = pArea.EndY;
            }

            uint p_StartX = StartX - 2;
            uint p_EndX = EndX + 2;
            uint p_StartY = StartY - 10;
            uint p_EndY = EndY + 10;

            p_StartX = p_StartX > 48 ? (uint)48 : p_StartX < 0 ? 0 : p_StartX;
            p_EndX = p_EndX > 48 ? (uint)48 : p_EndX < 0 ? 0 : EndX;
            // `StartY` is capped at the card height (990) and `EndY` at 999.
            StartY = StartY > CARD_HEIGHT ? CARD_HEIGHT : StartY < 0 ? 0 : StartY;
            EndY = EndY > PRINTEND ? PRINTEND : EndY < 0 ? 0 : EndY;
            p_StartY = p_StartY > PRINTEND ? CARD_HEIGHT : p_StartY < 0 ? 0 : p_StartY;
            p_EndY = p_EndY > PRINTEND ? PRINTEND : p_EndY < 0 ? 0 : p_EndY;

            strCommand += ("" + ASCII_ESC + "d" + StartY.ToString("D3") + EndY.ToString("D3"));
            strCommand += ("" + ASCII_ESC + "L1" + StartX.ToString("D2") + StartY.ToString("D3") + EndX.ToString("D2") + EndY.ToString("D3"));
            return strCommand;
        }

        /// <summary>
        /// Appends, for each text record in order, the rotation (T/U), orientation (O/N), a font
        /// letter C/D/E with b and w flags set to 0 or 1, then X with two digits, Y with three, and
        /// the raw text.
        /// </summary>
        string PrintText(string strCommand)
        {
            for (int i = 0; i < _ListPrinterText.Count; i++)
            {
                SmartPrinterText pText = _ListPrinterText[i];

                if (pText.Rotate180Degrees)
                    strCommand += ("" + ASCII_ESC + "T");
                else
                    strCommand += ("" + ASCII_ESC + "U");

                if (pText.Landscape)
                    strCommand += ("" + ASCII_ESC + "O");
                else
                    strCommand += ("" + ASCII_ESC + "N");

                // A font value not listed here adds no font command, so the printer keeps whatever
                // font was set before.
                switch (pText.FontSize)
                {
                    case PrinterFonts.Small:
                        strCommand += ("" + ASCII_ESC + "C" + ASCII_ESC + "b0" + ASCII_ESC + "w0");
                        break;
                    case PrinterFonts.SmallDoubleHeight:
                        strCommand += ("" + ASCII_ESC + "C" + ASCII_ESC + "b0" + ASCII_ESC + "w1");
                        break;
                    case PrinterFonts.SmallDoubleWidth:
                        strCommand += ("" + ASCII_ESC + "C" + ASCII_ESC + "b1" + ASCII_ESC + "w0");
                        break;
                    case PrinterFonts.SmallDoubleAll:
                        strCommand += ("" + ASCII_ESC + "C" + ASCII_ESC + "b1" + ASCII_ESC + "w1");
                        break;
                    case PrinterFonts.Medium:
                        strCommand += ("" + ASCII_ESC + "D" + ASCII_ESC + "b0" + ASCII_ESC + "w0");
                        break;
                    case PrinterFonts.MediumDoubleHeight:
                        strCommand += ("" + ASCII_ESC + "D" + ASCII_ESC + "b0" + ASCII_ESC + "w1");
                        break;
                    case PrinterFonts.MediumDoubleWidth:
                        strCommand += ("" + ASCII_ESC + "D" + ASCII_ESC + "b1" + ASCII_ESC + "w0");
                        break;
                    case PrinterFonts.MediumDoubleAll:
                        strCommand += ("" + ASCII_ESC + "D" + ASCII_ESC + "b1" + ASCII_ESC + "w1");
                        break;
                    case PrinterFonts.Large:
                        strCommand += ("" + ASCII_ESC + "E" + ASCII_ESC + "b0" + ASCII_ESC + "w0");
                        break;
                    case PrinterFonts.LargeDoubleHeight:
                        strCommand += ("" + ASCII_ESC + "E" + ASCII_ESC + "b0" + ASCII_ESC + "w1");
                        break;
                    case PrinterFonts.LargeDoubleWidth:
                        strCommand += ("" + ASCII_ESC + "E" + ASCII_ESC + "b1" + ASCII_ESC + "w0");
                        break;
                    case PrinterFonts.LargeDoubleAll:
                        strCommand += ("" + ASCII_ESC + "E" + ASCII_ESC + "b1" + ASCII_ESC + "w1");
                        break;
                }

                // X is written with at least two digits and Y with three, for example X 5 gives
                // "05" and Y 42 gives "042".
                strCommand += ("" + ASCII_ESC + "x" + pText.PosX.ToString("D2"));
                strCommand += ("" + ASCII_ESC + "y" + pText.PosY.ToString("D3"));

                strCommand += (pText.Text);
            }
            return strCommand;
        }

        #endregion FunctionsForPrinting
    }
}
