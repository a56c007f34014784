using System;
using System.Threading;
using System.Collections.Generic;
using System.Drawing;
using VELSATO.Interface;
using VELSATO.Imaging;

namespace VELSATO.Printer
{

    /// <summary>
    /// Base for card printer drivers. Commands are built in strCommand and sent through DataToSend,
    /// and answers arrive in bRetData. A single shared command string, semaphore and answer buffer
    /// mean calls on one instance must not overlap. Most virtual members return NOT_OPENED here and
    /// are overridden per model.
    /// </summary>
    public class BasicPrinter
    {       
        /// <summary>
        /// Bit masks for the status byte returned by PrinterState. Several may be set at once.
        /// </summary>
        public const Int32 CXM_PHOTO_SENSOR_PRINT_POS = 0x0001;     // Card is in photo sensor - use this value with PrinterState
        public const Int32 CXM_PHOTO_SENSOR_FRONT_POS = 0x0002;     // Card is in photo sensor - use this value with KXF2210
        public const Int32 CXM_PHOTO_SENSOR_BACK_POS  = 0x0004;     // Card is in photo sensor - use this value with KXF2210
        public const Int32 CXM_CARD_IN_PRINT_POS      = 0x0008;     // Card is in print position
        public const Int32 CXM_PRINTING_IN_PROGRESS   = 0x0010;     // Prtinting in progress
        public const Int32 CXM_CARD_PRINTED           = 0x0020;     // Card is printed
        public const Int32 CXM_RESERVED               = 0x0040;     // Reserved
        public const Int32 CXM_ERROR                  = 0x0080;     // Error

        /// <summary>
        /// Result codes returned as int. 0 is success and the negative values are errors. Several
        /// methods reuse these codes for failures that do not match their names, for example
        /// ALREADY_OPEN for a missing answer.
        /// </summary>
        public enum PrinterError
        {

            NOT_AVAILABLE       =   -4,   // Option is not available command
            ALREADY_OPEN        =   -3,   // error the port is aleady opened
            NOT_CLOSED          =   -2,   // error the port is aleady opened
            NOT_OPENED          =   -1,   // error the port is not opened
            NO_ERROR            =    0,   // success
            MARS_OFFSET         =10000    // The actual errorcode value from Mars printer don't minus MARS_OFFSET !!!
        };

       
        protected byte[] bCmdData;
        protected byte[] bRetData;
        protected int iRetLen;
        protected DataRingBuffer Answer;
        protected bool _MessageToStateHandler;
        protected bool _PrintWithoutErase;
        protected bool _EdgeErase;

        protected List<PrintArea> _ListPrintArea;
        protected List<BasicPrinterBitmap> _ListBitmap;

        // class constructor

        public BasicPrinter()
        {
            // The buffer sizes bound one outgoing command (120000 bytes, including print data) and
            // one answer block (8192 bytes).
            bCmdData = new byte[120000];
            bRetData = new byte[8192];
            Answer = new DataRingBuffer();
            _ListPrintArea = new List<PrintArea>();
            _ListBitmap = new List<BasicPrinterBitmap>();
            CreateWaitAnswerSemaphore();
            // A 1x1 placeholder until a derived class draws the print image in CreatePrintDC.
            _PrintDC = new Bitmap(1,1, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            _MessageToStateHandler = true;
            _PrintWithoutErase = false;
            _EdgeErase = false;
        }

        private void CreateWaitAnswerSemaphore()
        {
            // Any previous semaphore is closed first, so at most one is alive per instance.
            DisposeWaitAnswerSemaphore();
            _SemSyncAnswer = new Semaphore(0, 1);
        }

        private void DisposeWaitAnswerSemaphore()
        {
            if (_SemSyncAnswer != null)
            {
                _SemSyncAnswer.Close();
                _SemSyncAnswer = null;
                GC.Collect();
            }
        }
        

        // class destructor

        ~BasicPrinter()
        {
            // Runs on the finalizer thread. The lists and the bitmap are released here, so the
            // image returned by PrintDC must not be used after the printer is collected.
            _ListPrintArea.Clear();
            _ListPrintArea = null;
            _ListBitmap.Clear();
            _ListBitmap = null;
            DisposeWaitAnswerSemaphore();
            bCmdData = null;
            bRetData = null;
            Answer = null;
            _PrintDC.Dispose();
        }

        #region Interface handling

        protected string strCommand = "";       // zu uebermittelnder build state string
        protected readonly char ASCII_ESC = (char)0x1B;
        protected const int TIMEOUT_DEFAULT = -1;   // DataToSend: use the timeout of the port
        protected const int VAR_ANSWER_SIZE = -1;   // DataToSend: answer ends with CR
        private DataReceivedEventHandler aktHandler = null;

        protected BasicInterface _comPort = null;
        public BasicInterface ComPort
        {
            get
            {
                return _comPort;
            }
            set
            {
                // Assigning the same instance does nothing. The handler leaves the old port and a
                // new port gets it attached, so only its answers reach HandleReceivedData.
                if (value != _comPort)
                {
                    if (_comPort != null)
                        _comPort.DataReceived -= aktHandler;
                    _comPort = value;
                    aktHandler = new DataReceivedEventHandler(_comPort_DataReceived);
                    _comPort.DataReceived += aktHandler;
                };
            }
        }

        private void _comPort_DataReceived(object sender, DataReceivedEventArgs e)
        {
            HandleReceivedData(e);
        }

        /// <summary>
        /// DoSyncAnswer runs before the message event, so a blocked sender is released before
        /// subscribers see the data. iRetValue is 1 only when the port reported a timeout.
        /// </summary>
        protected virtual void HandleReceivedData(DataReceivedEventArgs e)
        {
            int iRetValue = 0;
            if (e.TimeoutOccured)
                iRetValue = 1;
            DoSyncAnswer(e);
            DoMessageEvent(this, new PrinterMessageEventArgs(
                PrinterMessageEventArgs.PrinterMessageType.msgInfo,
                "(" + StringUtils.ConvertDataToString(e.Data, e.BytesReceived, false) + ") :: " + StringUtils.ConvertDataToHexString(e.Data, e.BytesReceived), e.Data, e.BytesReceived, iRetValue));
        }
        #endregion

        #region Async. Read / Sync. Command logic
        protected bool _WaitForAnswer = false;
        /// <summary>
        /// Runs on the port's receive callback. The answer is copied only for a blocking caller
        /// (synchronous port and WaitForAnswer set); otherwise bRetData keeps the previous answer.
        /// A block longer than 8192 bytes makes BlockCopy throw.
        /// </summary>
        protected void DoSyncAnswer(DataReceivedEventArgs e)
        {
            if ((_comPort.Asyncron == false) && (_WaitForAnswer == true))
            {
                Buffer.BlockCopy(e.Data, 0, bRetData, 0, e.BytesReceived);
                iRetLen = e.BytesReceived;
                if (_SemSyncAnswer != null)
                {
                    // The semaphore has a maximum count of 1. A second Release before the waiter
                    // consumes the first throws SemaphoreFullException. When no semaphore exists,
                    // the release is skipped and the data is still copied.
                    _SemSyncAnswer.Release(1);
                }
            }
        }

        /// <summary>
        /// Blocks with no time limit until DoSyncAnswer releases the semaphore, so a missing answer
        /// keeps the caller waiting. The semaphore is disposed after every wait, so each later wait
        /// needs a fresh one from CreateWaitAnswerSemaphore.
        /// </summary>
        protected virtual bool WaitForSyncAnswer()
        {
            bool bReceiveOk = true;
            if ((_comPort.Asyncron == false) && (_WaitForAnswer == true))
            {
                bReceiveOk = _SemSyncAnswer.WaitOne();
            }
            // The Semaphore has to dispose explicitly - to prevent GC runtime releases it after more then one minute !!!
            DisposeWaitAnswerSemaphore();
            return (bReceiveOk);
        }
        private Semaphore _SemSyncAnswer;
        private int _SemTimeout;

        public bool WaitForAnswer
        {
            get
            {
                return _WaitForAnswer;
            }
            set
            {
                _WaitForAnswer = value;
            }
        }

        #endregion

        protected virtual string GetComString()
        {
            string strPort = "";
            // The type test is false for null, so a null port yields an empty string. Serial ports
            // add ":baud"; a USB port (a SerialInterface too) gives its name alone.
            if ((_comPort is Interface.SerialInterface) && !(_comPort is Interface.UsbInterface))
            {
                if (_comPort != null)
                    strPort = _comPort.Port + ":" + (_comPort as Interface.SerialInterface).ComBaudRate.ToString();
            }
            else if ((_comPort is Interface.UsbInterface))
            {
                if (_comPort != null)
                    strPort = _comPort.Port;
            };
            return strPort;
        }

        #region Event handler

        public string ComString
        {
            get
            {
                return GetComString();
            }
        }

        // Message Event

        public event PrinterMessageEventHandler MessageEvent;

        protected void DoMessageEvent(Object sender, PrinterMessageEventArgs e)
        {
            // Events are dropped while MessageToStateHandler is false, including the raw traffic
            // reported by HandleReceivedData.
            if ((MessageEvent != null) && (_MessageToStateHandler == true))
            {
                MessageEvent(sender, e);
            }
        }
        #endregion
        #region Data and commands

        /// <summary>
        /// Sends strInData and, when an answer is expected, blocks until it arrives. iRecvLen above
        /// 0 asks for that many bytes. -1 is passed on to the port unchanged, and the getters use
        /// it when the answer length is not fixed. 0 or any other value only sends. The answer
        /// lands in bRetData and its length in iRetLen.
        /// </summary>
        protected virtual int DataToSend(string strInData, int iInDataLen, int iRecvLen, int iID, int iTimeout = TIMEOUT_DEFAULT)
        {
            int iRet = 0;

            Interface.StringUtils.StringToByteArray(strInData, ref bCmdData);
            if ((iRecvLen > 0) || (iRecvLen == VAR_ANSWER_SIZE))
            {
                // The semaphore must exist before the send. An answer that arrives before it is
                // created finds no semaphore, and its release is lost.
                CreateWaitAnswerSemaphore();
                if (iTimeout > 0)
                {
                    iRet = _comPort.SendWithReceive(bCmdData, iInDataLen, iRecvLen, iTimeout);
                    _SemTimeout = iTimeout;
                }
                else
                {
                    iRet = _comPort.SendWithReceive(bCmdData, iInDataLen, iRecvLen);
                    _SemTimeout = _comPort.Timeout * 2;
                };
                // The caller waits only when the port accepted the request. Any other port result
                // is returned unchanged.
                if (iRet == 0)
                {
                    if (WaitForSyncAnswer() == true)
                        iRet = 0;
                    else
                        iRet = (int)PrinterError.ALREADY_OPEN;
                }
            }
            else
            {
                iRet = _comPort.Send(bCmdData, iInDataLen);
            };
            return iRet;
        }

        /// <summary>
        /// As in the string overload, a failed send returns the port's result without waiting.
        /// bInData must fit in the 120000-byte bCmdData, or CopyTo throws.
        /// </summary>
        protected virtual int DataToSend(byte[] bInData, int iInDataLen, int iRecvLen, int iID, int iTimeout = TIMEOUT_DEFAULT)
        {
            int iRet = 0;
            bInData.CopyTo(bCmdData, 0);
            if ((iRecvLen > 0) || (iRecvLen == VAR_ANSWER_SIZE))
            {
                CreateWaitAnswerSemaphore();
                if (iTimeout > 0)
                {
                    iRet = _comPort.SendWithReceive(bCmdData, iInDataLen, iRecvLen, iTimeout);
                    _SemTimeout = iTimeout;
                }
                else
                {
                    iRet = _comPort.SendWithReceive(bCmdData, iInDataLen, iRecvLen);
                    _SemTimeout = _comPort.Timeout * 2;
                }
                if (iRet != 0)
                    return iRet;
                if (WaitForSyncAnswer() == true)
                {
                    return 0;
                }
                else
                {
                    return (int)PrinterError.ALREADY_OPEN;
                }
            }
            else
            {
                return _comPort.Send(bCmdData, iInDataLen);
            };
        }

        /// <summary>
        /// Reads Cnt more bytes after an earlier answer, for example the payload of a magnetic
        /// track. WaitForAnswer is forced on so DoSyncAnswer copies the block, then restored to the
        /// caller's setting.
        /// </summary>
        private int ReceiveData(int Cnt)
        {
            bool bSave = _WaitForAnswer;
            int iRet = -1;

            _WaitForAnswer = true;
            CreateWaitAnswerSemaphore();
            iRet = _comPort.Receive(Cnt);
            if (iRet == 0)
            {
                if (WaitForSyncAnswer() == true)
                    iRet = 0;
                else
                    iRet = (int)PrinterError.NOT_CLOSED;

                // The result is decided here: 0 when at least Cnt bytes arrived, otherwise
                // ALREADY_OPEN. The value set from the wait just above is overwritten.
                if (iRetLen >= Cnt)
                    iRet = 0;
                else
                    iRet = (int)PrinterError.ALREADY_OPEN;
            }
            else
                iRet = (int)PrinterError.NOT_AVAILABLE;

            _WaitForAnswer = bSave;
            return iRet;
        }

        #endregion

        #region Open & Close
        public virtual string CreatePrintDC(string strCommand)
        {
            return strCommand;
        }

        public virtual int Open()
        {
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int Close()
        {
            return (int)PrinterError.NOT_CLOSED;
        }

        #endregion

        #region Commands
        public virtual int GetFirmware(ref string Version)
        {
            int iRet = (int)PrinterError.NOT_OPENED;
            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue GetFirmware command
                strCommand = ASCII_ESC + "a";                      // EC61-091

                // The answer is taken as exactly 10 bytes, whatever arrived.
                iRet = DataToSend(strCommand, 2, 10, 0);
                Version = Interface.StringUtils.ConvertDataToString(bRetData, 10, false);
            }
            return iRet;
        }

        public virtual int ReadErrorNumber(ref string ErrorNumber)
        {
            int iRet = (int)PrinterError.NOT_OPENED;
            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue ReadErrorNumber command
                strCommand = ASCII_ESC + "$E";
                // Asks for 5 bytes but converts only the first 4 into ErrorNumber.
                iRet = DataToSend(strCommand, 3, 5, 0);
                ErrorNumber = Interface.StringUtils.ConvertDataToString(bRetData, 4, false);
             }
            return iRet;
        }

        public virtual int DisableFeed()
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                // issue DisableFeed command
                strCommand = ASCII_ESC + "2";
                return DataToSend(strCommand, 2, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int FeedCardFromFrontSlot()
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                // issue FeedCard command
                strCommand = ASCII_ESC + "1";
                return DataToSend(strCommand, 2, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int FeedCardFromHopper()
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                // issue FeedCard command
                strCommand = ASCII_ESC + "c";
                return DataToSend(strCommand, 2, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int AbortFeed()
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                // issue AbortFeed command
                strCommand = ASCII_ESC + "2";
                return DataToSend(strCommand, 2, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int ExitCard()
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                // issue ExitCard command
                strCommand = ASCII_ESC + "3";
                return DataToSend(strCommand, 2, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int PrintCard()
        {
            // Appends form feed 0x0C, the start-print marker, to whatever strCommand last held,
            // and sends it all. There is no port check, so a null port throws.
            strCommand += ((char)12);
            return DataToSend(strCommand, strCommand.Length, 0, 0);
        }


        /// <summary>
        /// Only JIS_II is handled. Any other track returns NOT_CLOSED (-2) without sending. The
        /// answer starts with three ASCII digits giving the payload length, then that many bytes
        /// are read. Data keeps the prefix, so a 12-byte track returns "012" followed by the 12
        /// characters.
        /// </summary>
        public virtual int ReadMagnetData(MagnetTrack Type, ref string Data)
        {
            int iRet = (int)PrinterError.NOT_OPENED;
            Data = "";
            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                if (Type == MagnetTrack.JIS_II)
                {
                    iRet = 0;
                    strCommand = ASCII_ESC + "$Mr3";
                }
                else
                    iRet = (int)PrinterError.NOT_CLOSED;

                if (iRet == 0)
                {
                    // Uses a fixed 7000 ms timeout, longer than the default doubled port timeout
                    // used for other commands.
                    iRet = DataToSend(strCommand, strCommand.Length, 3, 0, 7000);
                    if (iRet == 0)
                    {
                        int iLen = 0;
                        try
                        {
                            Data = Interface.StringUtils.ConvertDataToString(bRetData, 3, false);
                            // A prefix that is not a number, or is outside Int16, falls into the
                            // catch. Data then becomes "000", and no payload read follows.
                            iLen = Convert.ToInt16(Data);
                        }
                        catch
                        {
                            Data = "000";
                            iLen = 0;
                        }
                        // A zero length prefix ends the read with iRet 0 and Data holding only the
                        // three digits.
                        if (iLen > 0)
                        {
                            iRet = ReceiveData(iLen);
                            if (iRet == 0)
                            {
                                Data = Data + Interface.StringUtils.ConvertDataToString(bRetData, iLen, false);
                            }
                        }
                    }
                    else
                        Data = "000";
                }
                return (iRet);
            }
            return (iRet);
        }

        public virtual int ResetDirectionDetection()
        {
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int ReadDirectionDetection(ref string Data)
        {
            int iRet = (int)PrinterError.NOT_OPENED;
            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                strCommand = ASCII_ESC + "#";
                iRet = DataToSend(strCommand, strCommand.Length, 8, 0);
                Data = Interface.StringUtils.ConvertDataToString(bRetData, 8, false);
                return (iRet);
            }
            return (iRet);
        }

        public virtual int MifareAuthenticate(byte BlockNumber, byte KeyType, byte[] KeyData)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            return (iRet);
        }

        public virtual int MifareRead(byte BlockNumber, ref byte[] BlockData)
        {
            int iRet = (int)PrinterError.NOT_OPENED;
            BlockData = null;
            return (iRet);
        }

        public virtual int MifareWrite(byte BlockNumber, byte[] BlockData)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            return (iRet);
        }

        public virtual int MifareUid(ref string UidData)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            return (iRet);
        }

        public virtual int ReadRfidCardNumber(ref string Data)
        {
            Data = "";
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int ReadExtRfidCardNumber(ref string Data)
        {
            Data = "";
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int ReadRfidCardData(ref string Data, int Mode = 0)
        {
            Data = "";
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int ReadCleaningCounter(ref string Data)
        {
            Data = "";
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int ReadPrinterCounter(ref string Data)
        {
            Data = "";
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int ReadPrintheadCounter(ref string Data)
        {
            Data = "";
            return (int)PrinterError.NOT_OPENED;
        }


        public virtual int ResetAllCounters()
        {
            return (int)PrinterError.NOT_OPENED;

        }

        public virtual int ResetPrintheadCounter()
        {
            return (int)PrinterError.NOT_OPENED;

        }


        // This is the only query command which does not start with a escape character (hex 1B)

        public virtual int PrinterState(ref byte State)
        {
            // Sends the single byte 0x1A and reads one status byte. Its bits match the CXM_
            // constants. State is read from bRetData even when the send failed.
            int iRet = (int)PrinterError.NOT_OPENED;
            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                strCommand = "";
                strCommand += ((char)0x1A);
                iRet = DataToSend(strCommand, strCommand.Length, 1, 0);
                State = bRetData[0];
                return iRet;
            }
            return iRet;
        }

        // Printer Reset1, bypasses RAM test and feeds card if present.

        public virtual int PrinterReset1()
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                strCommand += ASCII_ESC + "r1";
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        // Printer Reset2, does power-on self test which consists of RAM test, card present, and motor tests. 

        public virtual int PrinterReset2()
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                strCommand += ASCII_ESC + "r2";
                return DataToSend(strCommand, strCommand.Length, 0, 240);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int PrinterReset3()
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                strCommand += ASCII_ESC + "r3";
                return DataToSend(strCommand, strCommand.Length, 0, 240);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        // Warm boot printer without any tests and card present

        public virtual int PrinterReboot()
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                strCommand += ASCII_ESC + "$R";
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }


        /// <summary>
        /// Transparent Mode (optional)
        /// Turns printer into a dumb shell, not communicating with host over the CardXXcm protocol. 
        /// Any data that arrives on the COMM port is send straight to the thermal head. 
        /// This is done so that a host can send control codes for alternate printing techniques or head types that the firmware may not the support. 
        /// Receive is flushed upon receipt of a Reset3. Both carriage return (hex 0D) and line feed (hex 0A) are not effected by this command. 
        /// Both ON and OFF require any even number of control code bytes only.   
        /// </summary>
        /// <param name="bOn">OFF = false; ON = true</param>
        public virtual int TransparentMode(bool bOn)
        {
            return (int)PrinterError.NOT_OPENED;
        }


        /// <summary>
        /// Message: ESC d nnn nnn 
        /// Purpose: Send "print area definition" data to printer. 
        /// After receiving this command, the printer should be ready for the transmission 
        /// of the block of print data (encoded in a 2-3-4 coding) using command esc P or esc B. 
        /// ranges from 100 to 999 (valid area).
        /// </summary>
        /// <param name="From">ranges from 100 to 999 (valid area)</param>
        /// <param name="To">ranges from 100 to 999 (valid area)</param>
        public virtual int SendPrintArea(int From, int To)
        {
            // Clamped into 100..999, so "D3" always gives three digits. Example: From 50 and To
            // 1200 send "d100999". From greater than To is not checked.
            From = (From > 999 ? 999 : (From < 100 ? 100 : From));
            To = (To > 999 ? 999 : (To < 100 ? 100 : To));
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = ASCII_ESC + "d" + From.ToString("D3") + To.ToString("D3");
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        /// <summary>
        /// Message: ESC e nnn nnn 
        /// Purpose: Send "erase area definition" data to printer. 
        /// ranges from 100 to 999 (valid area).
        /// </summary>
        /// <param name="From">ranges from 100 to 999 (valid area)</param>
        /// <param name="To">ranges from 100 to 999 (valid area)</param>
        public virtual int SendEraseArea(int From, int To)
        {
            // Same clamp and formatting as SendPrintArea, with command letter e.
            From = (From > 999 ? 999 : (From < 100 ? 100 : From));
            To = (To > 999 ? 999 : (To < 100 ? 100 : To));
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = ASCII_ESC + "e" + From.ToString("D3") + To.ToString("D3");
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }


        /// <summary>
        /// Message: ESC j bbb bb b
        /// Purpose: Move card forward and return to photosensor. 
        /// bbb bb b is a 24 bit unsigned integer count of stepper motor steps moved
        /// 500 steps = 1 
        /// Cards / Landscape orientation: 20540 steps
        /// Portrait orientation: 24930 steps
        /// </summary>
        public virtual int MoveCardForward(int iSteps)
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                strCommand += ASCII_ESC + "j";
                // The step count is sent as three raw bytes, most significant first. Bits above 24
                // are dropped. Example: 20540 = 0x00503C, sent as 0x00, 0x50, 0x3C.
                strCommand += (char)((iSteps & 0xff0000) >> 16);
                strCommand += (char)((iSteps & 0x00ff00) >> 8);
                strCommand += (char)((iSteps & 0x0000ff));
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        /// <summary>
        /// esc k bbb bb b
        /// move card backward; bbb bb b is a 24 bit unsigned integer count of stepper motor steps moved, defaults to value stored in EE PROM. 
        /// Likewise with funcs jh and kh with ll set to 82.
        /// 500 steps = 1 Cards / Landscape orientation: 20540 steps / Portrait orientation: 24930 steps
        /// </summary>
        public virtual int MoveCardBackward(int iSteps)
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                strCommand += ASCII_ESC + "k";
                // Same 24-bit big-endian encoding as MoveCardForward: 24930 = 0x006162, sent as
                // 0x00, 0x61, 0x62.
                strCommand += (char)((iSteps & 0xff0000) >> 16);
                strCommand += (char)((iSteps & 0x00ff00) >> 8);
                strCommand += (char)((iSteps & 0x0000ff));
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int SetDisplayContent(bool bAuto, string szDisplayData)
        {
            return (int)PrinterError.NOT_OPENED;
        }

        /// <summary>
        /// Horizontal offset value, 31 default
        /// esc %Oc +/-nnn 
        /// set factory horizontal card position offset. -500 to 500 (1mm = 203 steps. 500 steps = 2.46mm).
        /// </summary>
        /// <param name="iValue">is per default = 31</param>
        public virtual int SetFactoryCardPositionOffset(int iValue)
        {
            // The value is clamped to -500..500 before formatting, so the digit part never exceeds
            // three digits.
            iValue = (iValue > 500 ? 500 : (iValue < -500 ? -500 : iValue));
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                // Positive values need an explicit '+'. For negatives, "D3" already produces the
                // sign, for example -5 gives "-005" and 31 gives "+031". The field is always four
                // characters.
                if (iValue >= 0)
                    strCommand = strCommand + ASCII_ESC + "%Oc+" + (iValue).ToString("D3");
                else
                    strCommand = strCommand + ASCII_ESC + "%Oc" + (iValue).ToString("D3");
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }
    

        public virtual int GetFactoryCardPositionOffset(ref int Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue GetConfig command
                strCommand = "";
                strCommand += ASCII_ESC + "%oc";
                // The answer length is open (-1), so the parse uses whatever iRetLen holds after
                // the wait.
                iRet = DataToSend(strCommand, strCommand.Length, VAR_ANSWER_SIZE, 0);

                string str = Interface.StringUtils.ConvertDataToString(bRetData, iRetLen, false);
                try
                {
                    Value = Convert.ToInt32(str);
                }
                catch
                {
                    // A reply that cannot be parsed yields Value 0 and -2, the NOT_CLOSED code.
                    // Callers cannot tell it apart from that error by number.
                    Value = 0; iRet = -2;
                };

                return iRet;
            }
            return iRet;
        }

        /// <summary>
        /// esc %Or +/-nnn 
        /// set factory card horizontal position offset after reject operation. 
        /// -500 to 500 (1mm = 203 steps. 500 steps = 2.46mm).
        /// </summary>
        public virtual int SetFactoryReCardPositionOffset(int iValue)
        {
            // Same clamp and sign rule as SetFactoryCardPositionOffset: -120 gives "%Or-120", 7
            // gives "%Or+007".
            iValue = (iValue > 500 ? 500 : (iValue < -500 ? -500 : iValue));
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                if (iValue >= 0)
                    strCommand = strCommand + ASCII_ESC + "%Or+" + (iValue).ToString("D3");
                else
                    strCommand = strCommand + ASCII_ESC + "%Or" + (iValue).ToString("D3");
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int GetFactoryReCardPositionOffset(ref int Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue GetConfig command
                strCommand = "";
                strCommand += ASCII_ESC + "%or";
                iRet = DataToSend(strCommand, strCommand.Length, VAR_ANSWER_SIZE, 0);

                string str = Interface.StringUtils.ConvertDataToString(bRetData, iRetLen, false);
                try
                {
                    Value = Convert.ToInt32(str);
                }
                catch
                {
                    Value = 0; iRet = -2;
                };

                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }

        /// <summary>
        /// esc %OP +/-nnn 
        /// set factory vertical head position offset. 
        /// -500 to 500 (1mm = 203 steps. 500 steps = 2.46mm).
        /// </summary>
        public virtual int SetFactoryHeadPositionOffset(int iValue)
        {
            // Clamped to -500..500. Per the summary, 500 steps is about 2.46 mm at 203 steps per
            // mm.
            iValue = (iValue > 500 ? 500 : (iValue < -500 ? -500 : iValue));
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                if (iValue >= 0)
                    strCommand = strCommand + ASCII_ESC + "%OP+" + (iValue).ToString("D3");
                else
                    strCommand = strCommand + ASCII_ESC + "%OP" + (iValue).ToString("D3");
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int GetFactoryHeadPositionOffset(ref int Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue GetConfig command
                strCommand = "";
                strCommand += ASCII_ESC + "%oP";
                iRet = DataToSend(strCommand, strCommand.Length, VAR_ANSWER_SIZE, 0);

                string str = Interface.StringUtils.ConvertDataToString(bRetData, iRetLen, false);
                try
                {
                    Value = Convert.ToInt32(str);
                }
                catch
                {
                    Value = 0; iRet = -2;
                };

                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }

        /// <summary>
        /// esc %Op +/-nnn 
        /// set ICC open horizontal position offset. 
        /// -500 to 500 (1mm = 203 steps. 500 steps = 2.46mm).
        /// </summary>
        public virtual int SetChipcardPositionOffset(int iValue)
        {
            // Clamped to -500..500, and encoded as a sign plus three digits like the other
            // offsets.
            iValue = (iValue > 500 ? 500 : (iValue < -500 ? -500 : iValue));
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                if (iValue >= 0)
                    strCommand = strCommand + ASCII_ESC + "%Op+" + (iValue).ToString("D3");
                else
                    strCommand = strCommand + ASCII_ESC + "%Op" + (iValue).ToString("D3");
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int GetChipcardPositionOffset(ref int Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue GetConfig command
                strCommand = "";
                strCommand += ASCII_ESC + "%op";
                iRet = DataToSend(strCommand, strCommand.Length, VAR_ANSWER_SIZE, 0);

                string str = Interface.StringUtils.ConvertDataToString(bRetData, iRetLen, false);
                try
                {
                    Value = Convert.ToInt32(str);
                }
                catch
                {
                    Value = 0; iRet = -2;
                };

                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int GetPrintEnergyPrintheadCorrectionOffset(ref int Value)
        {
            return (int)PrinterError.NOT_OPENED;
        }


        public virtual int GetPrintheadState(ref string State)
        {
            State = "";
            return (int)PrinterError.NOT_OPENED;
        }


        /// <summary>
        /// A value between -100 and 100, 0 is standard and is the encoded value
        /// esc $Op +/-nnn
        /// Set printer firmware printhead print energy.
        /// -100 to 100 (.2% per step). 
        /// Printhead print energy is increased with positive numbers. 
        /// Printhead print energy is 99.8% of encoded value with a setting of -1. 
        /// Printhead print energy 80.2% of encoded value with a setting of -999.
        /// </summary>
        public virtual int SetPrintEnergy(int iValue)
        {
            // Clamped to -100..100, so the three-digit field always suffices. Example: -1 gives
            // "$Op-001".
            iValue = (iValue > 100 ? 100 : (iValue < -100 ? -100 : iValue));
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                if (iValue >= 0)
                    strCommand = strCommand + ASCII_ESC + "$Op+" + (iValue).ToString("D3");
                else
                    strCommand = strCommand + ASCII_ESC + "$Op" + (iValue).ToString("D3");
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        /// <summary>
        /// esc $Oe +/-nnn
        /// Set printhead erase energy.
        /// -100 to 100 (.2% per step). 
        /// Printhead erase energy is increased with positive numbers.
        /// </summary>
        public virtual int SetEraseEnergy(int iValue)
        {
            // Clamped to -100..100, and encoded as a sign plus three digits, as for the print
            // energy.
            iValue = (iValue > 100 ? 100 : (iValue < -100 ? -100 : iValue));
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                if (iValue >= 0)
                    strCommand = strCommand + ASCII_ESC + "$Oe+" + (iValue).ToString("D3");
                else
                    strCommand = strCommand + ASCII_ESC + "$Oe" + (iValue).ToString("D3");
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }


        public virtual int GetPrintEnergy(ref int Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue GetPrintEnergy command
                strCommand = "";
                strCommand += ASCII_ESC + "$op";
                iRet = DataToSend(strCommand, strCommand.Length, VAR_ANSWER_SIZE, 0);

                string str = Interface.StringUtils.ConvertDataToString(bRetData, iRetLen, false);
                try
                {
                    Value = Convert.ToInt32(str);
                }
                catch
                {
                    Value = 0; iRet = -2;
                };

                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }



        /// <summary>
        /// A value between -100 and 100, 0 is standard and is the encoded value
        /// esc $OP +/-nnn 
        /// Set factory printhead print energy. 
        /// -100 to 100 (.2% per step). 
        /// Printhead print energy is increased with positive numbers. 
        /// Printhead print energy is 99.8% of encoded value with a setting of -1. 
        /// Printhead print energy 80.2% of encoded value with a setting of -999.
        /// </summary>
        public virtual int SetFactoryPrintEnergy(int iValue)
        {
            // Clamped to -100..100. The command letter is upper-case P, unlike the user energy
            // command "$Op".
            iValue = (iValue > 100 ? 100 : (iValue < -100 ? -100 : iValue));
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                if (iValue >= 0)
                    strCommand = strCommand + ASCII_ESC + "$OP+" + (iValue).ToString("D3");
                else
                    strCommand = strCommand + ASCII_ESC + "$OP" + (iValue).ToString("D3");
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        /// <summary>
        /// esc $OT +/-nnn
        /// Set temporary printhead print energy, This value is lost after power cycle.
        /// -100 to 100 (.2% per step). 
        /// Printhead print energy is increased with positive numbers. 
        /// Printhead print energy is 99.8% of encoded value with a setting of -1. 
        /// Printhead print energy 80.2% of encoded value with a setting of -999.
        /// </summary>
        public virtual int SetTemporaryPrintEnergy(int iValue)
        {
            // Clamped to -100..100. Example: 25 gives "$OT+025".
            iValue = (iValue > 100 ? 100 : (iValue < -100 ? -100 : iValue));
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                if (iValue >= 0)
                    strCommand = strCommand + ASCII_ESC + "$OT+" + (iValue).ToString("D3");
                else
                    strCommand = strCommand + ASCII_ESC + "$OT" + (iValue).ToString("D3");
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }


        /// <summary>
        /// A value between -100 and 100, 0 is standard and is the encoded value 
        /// esc $oP 
        /// Get factory defined printhead print energy level. 
        /// -100 to 100 (.2% per step). 
        /// Printhead print energy is increased with positive numbers. 
        /// Printhead print energy is 99.8% of encoded value with a setting of -1. 
        /// Printhead print energy 80.2% of encoded value with a setting of -999.
        /// </summary>
        public virtual int GetFactoryPrintEnergy(ref int Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue GetFactoryPrintEnergy command
                strCommand = "";
                strCommand += ASCII_ESC + "$oP";
                iRet = DataToSend(strCommand, strCommand.Length, VAR_ANSWER_SIZE, 0);

                string str = Interface.StringUtils.ConvertDataToString(bRetData, iRetLen, false);
                try
                {
                    Value = Convert.ToInt32(str);
                }
                catch
                {
                    Value = 0; iRet = -2;
                };

                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }


        /// <summary>
        /// esc %OC ddd
        /// Set chipreader type. 
        /// ddd is the digital value
        /// Most of these functions are valid without any parameters as well.
        /// </summary>
        public virtual int SetChipreaderType(byte bValue)
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                // The byte is appended as one raw character, not as three ASCII digits.
                strCommand = strCommand + ASCII_ESC + "%OC" + (char)bValue;
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int GetChipreaderType(ref byte Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue ReadConfig command
                strCommand = "";
                strCommand += ASCII_ESC + "%oC";

                iRet = DataToSend(strCommand, strCommand.Length, 1, 0);

                // One raw byte is returned, taken from bRetData regardless of iRet.
                Value = bRetData[0];
                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }

        /// <summary>
        /// esc %OL ddd 
        /// Set printer definition bits. ddd is the digital value to be converted to 3 ASCII characters representing the value of the digits (up to 255)
        /// Most of these functions are valid without any parameters as well.
        /// </summary>

        public virtual int SetPrinterDefinitionBits(byte bValue)
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                // The value goes out as a single raw character, whatever the summary above says
                // about three ASCII digits.
                strCommand = strCommand + ASCII_ESC + "%OL" + (char)bValue;
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        /// <summary>
        /// esc %Ol  ddd
        /// Set extended printer definition bits. 
        /// ddd is the digital value to be converted to 3 ASCII characters representing the value of the digits (up to 255)
        /// Most of these functions are valid without any parameters as well.
        /// </summary>

        public virtual int SetPrinterDefinitionBitsExt(byte bValue)
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                // Sent as one raw character, the same as SetPrinterDefinitionBits.
                strCommand = strCommand + ASCII_ESC + "%Ol" + (char)bValue;
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int GetPrinterDefinitionBits(ref byte Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue ReadConfig command
                strCommand = "";
                strCommand += ASCII_ESC + "%oL";

                iRet = DataToSend(strCommand, strCommand.Length, 1, 0);

                Value = bRetData[0];
                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int GetPrinterDefinitionBitsExt(ref byte Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue ReadConfig command
                strCommand = "";
                strCommand += ASCII_ESC + "%ol";

                iRet = DataToSend(strCommand, strCommand.Length, 1, 0);

                Value = bRetData[0];
                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }


        /// <summary>
        /// esc %OB +/-nnn
        /// Set printer position correction. 
        /// -50 to 50 (1mm= 203 steps). 
        /// Valid (and recommended) only with Rohm printer firmware.
        /// </summary>

        public virtual int SetPrinterPositionCorrection(int iValue)
        {
            // Clamped to -50..50. Example: 60 is sent as "%OB+050".
            iValue = (iValue > 50 ? 50 : (iValue < -50 ? -50 : iValue));
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                if (iValue >= 0)
                    strCommand = strCommand + ASCII_ESC + "%OB+" + ((iValue)).ToString("D3");
                else
                    strCommand = strCommand + ASCII_ESC + "%OB" + ((iValue)).ToString("D3");
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }


        public virtual int GetPrinterPositionCorrection(ref int Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue GetConfig command
                strCommand = "";
                strCommand += ASCII_ESC + "%oB";
                // Asks for 5 bytes, a sign plus up to four characters, and parses the iRetLen
                // bytes that actually arrived.
                iRet = DataToSend(strCommand, strCommand.Length, 5, 0);

                string str = Interface.StringUtils.ConvertDataToString(bRetData, iRetLen, false);
                try
                {
                    Value = Convert.ToInt32(str);
                }
                catch
                {
                    Value = 0; iRet = -2;
                };

                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }


        /// <summary>
        /// esc %OS ssssssssss
        /// Set serial number, ssssssssss is a 10 character string.
        /// Beginning 2004, month + week of printhead/combi head assembly Format: year+month+week (i.e. SJ15u, the SJ is fixed; 15 is year end of 2005, i.e. 15; u is month = 21. The 1st week of its use counts as 1 - i.e. n+1
        /// Shipped as June, 2005 (Shipped as 1st week in June, 2005. 1st week < 2nd week <...)
        /// </summary>
        public virtual int SetPrinterSerialNumber(string SerialNumber10Digit)
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                // Must be 10 digits
                while (SerialNumber10Digit.Length < 10)
                {
                    SerialNumber10Digit = '0' + SerialNumber10Digit;
                }
                strCommand = "";
                strCommand = strCommand + ASCII_ESC + "%OS" + SerialNumber10Digit.Substring(0, 10);
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int GetPrinterSerialNumber(ref string Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue ReadConfig command
                strCommand = "";
                strCommand += ASCII_ESC + "%oS";

                // Always 10 bytes, matching the fixed length used by SetPrinterSerialNumber.
                iRet = DataToSend(strCommand, strCommand.Length, 10, 0);
                Value = Interface.StringUtils.ConvertDataToString(bRetData, 10, false);
                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }


        /// <summary>
        /// esc %OM mmmmmmmmmmmm
        /// Set printer MAC address mmmmmmmmmmmm is a 12 character hex string
        /// Mac address currently unused at present. 
        /// Note that it must start with 00000 or whatever was defined in the user space prior.
        /// </summary>
        public virtual int SetPrinterMAC(string MacNumber12Digit)
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                // must be 12 digits
                while (MacNumber12Digit.Length < 12)
                {
                    MacNumber12Digit = '0' + MacNumber12Digit;
                }

                strCommand = "";
                strCommand = strCommand + ASCII_ESC + "%OM" + MacNumber12Digit.Substring(0, 12);
                return DataToSend(strCommand, strCommand.Length, 0, 0);
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int GetPrinterMAC(ref string Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue ReadConfig command      
                strCommand = "";
                strCommand += ASCII_ESC + "%oM";

                // Always 12 characters, matching SetPrinterMAC.
                iRet = DataToSend(strCommand, strCommand.Length, 12, 0);
                Value = Interface.StringUtils.ConvertDataToString(bRetData, 12, false);
                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }


        /// <summary>
        /// esc %OI aaa.bbb.ccc.ddd
        /// Set printer IP address, aaa.bbb.ccc.ddd is a 4 byte IP address. 
        /// IP Address Set Esc '%OI' - One each for IP, SubNet Mask and Gateway. Pass ASCII string in the form nnn.nnn.nnn.nnn
        /// </summary>
        public virtual int SetPrinterIP(string IPString)
        {
            int iRet = 0;
            byte[] Values = new byte[4];
            
            if (_comPort != null && _comPort.IsOpen)
            {
                // A string that is not four dot-separated numbers returns ALREADY_OPEN, and
                // nothing is sent.
                iRet = IPStringToByteArray(IPString, ref Values);
                if (iRet == 0)
                {
                    strCommand = "";
                    strCommand += ASCII_ESC + "%OI";
                    // The four octets go out as raw bytes, not as the dotted text.
                    strCommand += (char)Values[0];
                    strCommand += (char)Values[1];
                    strCommand += (char)Values[2];
                    strCommand += (char)Values[3];
                    iRet = DataToSend(strCommand, strCommand.Length, 0, 0);
                }
            }
            else
                iRet = (int)PrinterError.NOT_OPENED;
            return (iRet);
        }


        public virtual int GetPrinterIP(ref string Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue ReadConfig command      
                strCommand = "";
                strCommand += ASCII_ESC + "%oI";

                iRet = DataToSend(strCommand, strCommand.Length, 4, 0);
                Value = "";
                Value += (bRetData[0]).ToString() + ".";
                Value += (bRetData[1]).ToString() + ".";
                Value += (bRetData[2]).ToString() + ".";
                Value += (bRetData[3]).ToString();
                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int SetPrinterGW(string GWString)
        {
            int iRet = 0;
            byte[] Values = new byte[4];

            if (_comPort != null && _comPort.IsOpen)
            {
                // Parsed with the same rule as SetPrinterIP. The command letter G selects the
                // gateway.
                iRet = IPStringToByteArray(GWString, ref Values);
                if (iRet == 0)
                {
                    strCommand = "";
                    strCommand += ASCII_ESC + "%OG";
                    strCommand += (char)Values[0];
                    strCommand += (char)Values[1];
                    strCommand += (char)Values[2];
                    strCommand += (char)Values[3];
                    iRet = DataToSend(strCommand, strCommand.Length, 0, 0);
                }
            }
            else
                iRet = (int)PrinterError.NOT_OPENED;
            return (iRet);
        }


        public virtual int GetPrinterGW(ref string Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue ReadConfig command      
                strCommand = "";
                strCommand += ASCII_ESC + "%oG";

                // Four raw bytes are formatted as dotted decimal, regardless of the send result.
                iRet = DataToSend(strCommand, strCommand.Length, 4, 0);
                Value = "";
                Value += (bRetData[0]).ToString() + ".";
                Value += (bRetData[1]).ToString() + ".";
                Value += (bRetData[2]).ToString() + ".";
                Value += (bRetData[3]).ToString();
                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }
        public virtual int SetPrinterSubnetMask(string SubnetMask)
        {
            int iRet = 0;
            byte[] Values = new byte[4];

            if (_comPort != null && _comPort.IsOpen)
            {
                // Parsed like the IP address. The command letter N selects the subnet mask.
                iRet = IPStringToByteArray(SubnetMask, ref Values);
                if (iRet == 0)
                {
                    strCommand = "";
                    strCommand += ASCII_ESC + "%ON";
                    strCommand += (char)Values[0];
                    strCommand += (char)Values[1];
                    strCommand += (char)Values[2];
                    strCommand += (char)Values[3];
                    iRet = DataToSend(strCommand, strCommand.Length, 0, 0);
                }
            }
            else
                iRet = (int)PrinterError.NOT_OPENED;
            return (iRet);
        }


        public virtual int GetPrinterSubnetMask(ref string Value)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue ReadConfig command      
                strCommand = "";
                strCommand += ASCII_ESC + "%oN";

                // Same four-byte dotted formatting as GetPrinterIP.
                iRet = DataToSend(strCommand, strCommand.Length, 4, 0);
                Value = "";
                Value += (bRetData[0]).ToString() + ".";
                Value += (bRetData[1]).ToString() + ".";
                Value += (bRetData[2]).ToString() + ".";
                Value += (bRetData[3]).ToString();
                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }

        /// <summary>
        /// Send Print data after (!) transmission of print data, 
        /// add 0x0C to the end to indicate the end of data for start of printing
        /// A few things to note. After sending the 0C the firmware 
        /// does not have to return to a listen mode in under 2.5 seconds. 
        /// This is shortened to some half second in EG2001-000
        /// </summary>
        public virtual int SendPrinterData(ref byte[] bData, int iLen, bool StartToPrint = false)
        {
            int iRet = 0;
            
            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                // The data is staged in bCmdData, which holds 120000 bytes. With StartToPrint,
                // 0x0C is appended at iLen, so iLen must stay below that size.
                bData.CopyTo(bCmdData, 0);
                // iLen is incremented so the appended form feed is part of the sent length.
                if (StartToPrint) bCmdData[iLen++] = 0x0C;
                iRet = DataToSend(bCmdData, iLen, 0, 0);
            }
            else
                iRet = (int)PrinterError.NOT_OPENED;
            return (iRet);
        }

        public virtual int SendPrinterData(ref byte[] bData, int iLen, int iRecLen, bool StartToPrint = false)
        {
            int iRet = 0;

            if (_comPort != null && _comPort.IsOpen)
            {
                strCommand = "";
                bData.CopyTo(bCmdData, 0);
                // Same staging as the other overload. iRecLen then selects whether DataToSend
                // waits for an answer.
                if (StartToPrint) bCmdData[iLen++] = 0x0C;
                iRet = DataToSend(bCmdData, iLen, iRecLen, 0);
            }
            else
                iRet = (int)PrinterError.NOT_OPENED;
            return (iRet);
        }

        /// <summary>
        /// Reads exactly iLen bytes into bData. With the port closed, it returns 0 and leaves
        /// iRecLen as passed. A failed read returns NOT_OPENED with iRecLen 0.
        /// </summary>
        public virtual int ReadPrinterData(ref byte[] bData, int iLen, ref int iRecLen)
        {
            int iRet = 0;

            if (_comPort != null && _comPort.IsOpen)
            {
                if (iLen > 0)
                {
                    iRet = ReceiveData(iLen);

                    if (iRet == 0)
                    {
                        iRecLen = iLen;
                        // bData must hold at least iLen bytes, or BlockCopy throws.
                        Buffer.BlockCopy(bRetData, 0, bData, 0, iRecLen);
                    }
                    else
                    {
                        iRet = (int)PrinterError.NOT_OPENED;
                        iRecLen = 0;
                    };
                }
                else
                {
                    iRecLen = 0;
                }
            }

            return (iRet);
        }

        public virtual int FlushReceiveBuffer()
        {
            int iRet = 0;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
            }

            return (iRet);
        }

        public virtual int GetAdValue(ref int Value, int Channel)
        {
            int iRet = (int)PrinterError.NOT_OPENED;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                // issue ConfigSensorADSet command
                strCommand = "";
                strCommand += ASCII_ESC + "%A";
                // The channel is sent as decimal text with no padding, so channel 3 gives "%A3"
                // and channel 12 gives "%A12".
                strCommand += Channel.ToString();
                       
                // Asks for 5 bytes. The parse uses the iRetLen bytes that actually arrived.
                iRet = DataToSend(strCommand, strCommand.Length, 5, 0);

                string str = Interface.StringUtils.ConvertDataToString(bRetData, iRetLen, false);
                try
                {
                    Value = Convert.ToInt32(str);
                }
                catch
                {
                    Value = 0; iRet = -2;
                };

                return iRet;
            }
            return (int)PrinterError.NOT_OPENED;
        }

        public virtual int ReadBuildString()
        {
            return (int)PrinterError.NOT_OPENED;
        }


        // subroutines
        /// <summary>
        /// Get Values[4] from format nnn.nnn.nnn.nnn
        /// </summary>
        private static int IPStringToByteArray(string IPString, ref byte[] Values)
        {
            int iRet = 0;
            try
            {
                // A null IPString throws here, and the catch turns that into ALREADY_OPEN.
                String[] Num = IPString.Split('.');
                if (Num.Length != 4)
                    iRet = (int)PrinterError.ALREADY_OPEN;
                if (iRet == 0)
                {
                    for (int i = 0; i < 4; i++)
                        Values[i] = (byte)Convert.ToInt32(Num[i]);
                }
            }
            catch
            {
                iRet = (int)PrinterError.ALREADY_OPEN;
            }
            return (iRet);
        }


        #endregion


        #region Print data logic & printer messages
        protected virtual void DoInfo(string strInfo)
        {
            PrinterMessageEventArgs.PrinterMessageType mType = PrinterMessageEventArgs.PrinterMessageType.msgNotDefined;
            DoMessageEvent(this, new PrinterMessageEventArgs(mType, strInfo, null, 0, 0));
        }

        protected virtual void DoLog(string strLog)
        {
            PrinterMessageEventArgs.PrinterMessageType mType = PrinterMessageEventArgs.PrinterMessageType.msgNotDefined;
            DoMessageEvent(this, new PrinterMessageEventArgs(mType, strLog, null, 0, 0));
        }

        protected void DoState(string strState)
        {
            PrinterMessageEventArgs.PrinterMessageType mType = PrinterMessageEventArgs.PrinterMessageType.msgNotDefined;
            DoMessageEvent(this, new PrinterMessageEventArgs(mType, strState, null, 0, 0));
        }


        /// <summary>
        /// Starts a new job: clears the collected areas and bitmaps, and turns print-without-erase
        /// back off. Call it before adding items for the next card.
        /// </summary>
        public virtual int InitPrintData()
        {
            _PrintWithoutErase = false;
            int i = 0; // backwards compatible for .net 2.0

            for (i = 0; i < _ListPrintArea.Count; i++)
                _ListPrintArea[i] = null;

            _ListPrintArea.Clear();

            for (i = 0; i < _ListBitmap.Count; i++)
                _ListBitmap[i] = null;

            _ListBitmap.Clear();
            return 0;
        }

        public virtual int SetPrintWithoutErase(bool bfOn)
        {
            _PrintWithoutErase = bfOn;
            return 0;
        }
        
        public virtual int SetMaterialType(TrwMaterialType MType)
        {
            return 0;
        }

        public virtual int GetMaterialType(ref TrwMaterialType MType)
        {

            MType = TrwMaterialType.BLUE_TYPE_1;
            return 0;
        }

        public static string GetMaterialTypeName(TrwMaterialType MType)
        {
            return (MType.ToString().Replace("_", " "));
        }
        /// <summary>
        /// Reverses GetMaterialTypeName for the listed names only. The match is case-sensitive, and
        /// any other text gives UNKNOWN_TYPE.
        /// </summary>
        public static TrwMaterialType GetMaterialTypeValue(string MaterialName)
        {
            TrwMaterialType Value = TrwMaterialType.UNKNOWN_TYPE;
            switch (MaterialName)
            {
                case "BLUE TYPE 1":
                    Value = TrwMaterialType.BLUE_TYPE_1;
                    break;
                case "BLACK TYPE 1":
                    Value = TrwMaterialType.BLACK_TYPE_1;
                    break;
                case "BLACK TYPE 2":
                    Value = TrwMaterialType.BLACK_TYPE_2;
                    break;
                case "HIGH QUALITY":
                    Value = TrwMaterialType.HIGH_QUALITY;
                    break;
                case "HIGH QUALITY BT1":
                    Value = TrwMaterialType.HIGH_QUALITY_BT1;
                    break;
            };
            return Value;
        }
        public static string[] GetMaterialTypes()
        {
            // Names come from the enum with underscores turned into spaces, the same form that
            // GetMaterialTypeValue accepts.
            string[] LTypes = Enum.GetNames(typeof(TrwMaterialType));
            for (int i = 0; i < LTypes.Length; i++)
            {
                LTypes[i] = LTypes[i].Replace("_", " ");
            };
            return (LTypes);
        }

        public virtual int AddText(string strText, uint iPosX, uint iPosY, bool bLandscape, bool bRotate180Degrees)
        {
            return 0;
        }

        public virtual int AddText(string strText, uint iPosX, uint iPosY, bool bLandscape, bool bRotate180Degrees, PrinterFonts FontSize, bool RightAligned)
        {
            return (int)PrinterError.NOT_OPENED;
        }

        /// <summary>
        /// The rectangle is stored as given, without ordering or range checks, and with partial
        /// erase off.
        /// </summary>
        public virtual int AddPrintArea(uint StartX, uint EndX, uint StartY, uint EndY)
        {
            PrintArea item = new PrintArea();
            item.StartX = StartX;
            item.EndX = EndX;
            item.StartY = StartY;
            item.EndY = EndY;
            item.PartialErase = false;

            _ListPrintArea.Add(item);
            return 0;
        }

        public virtual int AddPrintArea(uint StartX, uint EndX, uint StartY, uint EndY, bool UsePartialErase)
        {
            PrintArea item = new PrintArea();
            item.StartX = StartX;
            item.EndX = EndX;
            item.StartY = StartY;
            item.EndY = EndY;
            item.PartialErase = UsePartialErase;

            _ListPrintArea.Add(item);
            return 0;
        }

        /// <summary>
        /// The bitmap is stored by reference, so the caller must keep it alive and unchanged until
        /// the job is sent.
        /// </summary>
        public virtual int AddBitmap(uint xPos, uint yPos, Bitmap bmp, uint width, uint height, Ditheringalgorithm dither)
        {
            BasicPrinterBitmap item = new BasicPrinterBitmap();
            item.PosX = xPos;
            item.PosY = yPos;
            item.Width = width;
            item.Height = height;
            item.Bitmap = bmp;
            item.Dither = dither;

            _ListBitmap.Add(item);
            return 0;
        }
        public virtual string GetInternalOptionName(byte bOption)
        {
            return ("");
        }
        public virtual string[] GetInternalOptions()
        {
            string[] LOption = new string[1];
            LOption[0] = "No internal options available!";
            return (LOption);
        }
        public virtual byte GetInternalOptionValue(string Option)
        {
            return (0xFF);
        }

        public Bitmap PrintDC
        {
            get
            {
                // CreatePrintDC runs on every read, so a derived class can redraw before the
                // shared bitmap is returned. The same instance is returned each time.
                CreatePrintDC("");
                return _PrintDC;
            }
        }

        
        protected Bitmap _PrintDC;
        #endregion

        public bool MessageToStateHandler
        {
            get
            {
                return _MessageToStateHandler;
            }
            set
            {

                _MessageToStateHandler = value;
            }
        }

        public bool EdgeErase
        {
            get
            {
                return _EdgeErase;
            }
            set
            {
                _EdgeErase = value;
            }
        }


    }


}
