/*
 * Programs a device's flash over a printer link from an Intel HEX file, using a byte-level
 * bootloader protocol. AvrBootloaderProgram loads the file and starts a worker thread. LoadProgram
 * then runs a fixed sequence: start, sync, version query, data transfer and exit, and it sends a
 * cancel command instead when any step fails or the user cancels. Each command method builds a
 * small frame and sends it through the PrinterDispatcher or the EasyPrinterComm chosen by
 * UseDispatcher, and in most cases reads a short reply. The shared _LoaderRunning flag lets
 * CancelBootloader stop the command loops, and the shared _Retry counter limits attempts across
 * commands. Callers learn the outcome only through the ProgressChanged and ProgressInfo events and
 * ErrorMessage.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using VELSATO.Interface;

namespace VELSATO.Printer
{
    /// <summary>
    /// This is AVR BootLoader Task
    /// </summary>
    public class AVRBootLoaderTask
    {
        #region Property
        /// <summary>
        /// ESCAPE opens the start sequence. CR is the single reply byte that acknowledges the
        /// address, data, exit and cancel commands.
        /// </summary>
        private const byte ESCAPE = 0x1b;
        private const byte CR = 0x0d;
        private const int TIMEOUT = 300;                // Standard-Timeout
        private const int TIMEOUTP = 4000;              // Programmier-Timeout
        private const int STARTWAIT = 200;              // Wartezeit
        private const int PAGESIZE = 128;               // Pagesize 128 Byte
        private const uint MAXFLASH = 262144u;          // max. Flash size
        private string _ErrorMessage = "";
        private int _BytesWritten = 0;
        private string sFilename = "";                  // Filename for Hex-File
        private IntelHexFile _HexFile = null;
        /// <summary>
        /// Index into _HexFile.HexFileLines of the next record to handle. SendDataBytesUC3 advances
        /// it and also uses it to compute the progress percentage.
        /// </summary>
        private int _ActualHexFileLine = 0;             // Actual Line in _HexFile
        private int _LastProgress = 0;
        private int _CurrentProgress = 0;
        /// <summary>
        /// The device address the next data byte will land on, as far as the loader knows. Start
        /// resets it to 0xffffffff, so the first data record's address is sent unless that record
        /// starts at 0xffffffff.
        /// </summary>
        private uint _ActualAddress = 0xffffffff;
        /// <summary>
        /// Every command method uses this counter. Each failed attempt increments it, and only a
        /// good answer resets it to 0, so failures left over from one command shorten the next
        /// command's attempts. For example, after SendSyncWithMCU gives up with _Retry at 6, a
        /// following SendAdress fails on its first bad answer.
        /// </summary>
        private int _Retry = 0;
        /// <summary>
        /// SendCheckVersion sets this to 1, 2 or 3. The value decides whether address and data
        /// frames carry a checksum and how SendDataUC3Line retries.
        /// </summary>
        private int _LoaderVersion = 0;

        /// <summary>
        /// Get Number of bytes written
        /// </summary>
        public int BytesWritten
        {
            get { return _BytesWritten; }
        }

        /// <summary>
        /// Get Error Message
        /// </summary>
        public string ErrorMessage
        {
            get { return _ErrorMessage; }
        }

        /// <summary>
        /// All I/O goes through this object when UseDispatcher is false; otherwise it is never
        /// touched and need not be set.
        /// </summary>
        private EasyPrinterComm _Printer;
        /// <summary>
        /// Boot loader Task with Printer
        /// </summary>
        public EasyPrinterComm Printer
        {
            get { return _Printer; }
            set { _Printer = value; }
        }
        
        /// <summary>
        /// Used when UseDispatcher is true. Its Printer member also flushes the receive buffer
        /// before each command and supplies the port name in SendBootloaderExit.
        /// </summary>
        private PrinterDispatcher _printerDispatcher;
        /// <summary>
        /// Boot loader Task with PrinterDispatcher
        /// </summary>
        public PrinterDispatcher PrinterDispatcher
        {
            get { return _printerDispatcher; }
            set { _printerDispatcher = value; }
        }
        
        
        /// <summary>
        /// Defaults to true, so PrinterDispatcher must be assigned before any command runs unless
        /// this is switched off.
        /// </summary>
        private bool _UseDispatcher = true;
        /// <summary>
        /// Use the Dispatcher object or Printer (has to be set)
        /// </summary>
        public bool UseDispatcher
        {
            get { return _UseDispatcher; }
            set { _UseDispatcher = value; }
        }

        /// <summary>
        /// Start and CheckVersionOfRomLoader set this flag. CancelBootloader and the end of
        /// CheckVersionOfRomLoader clear it. Every command loop except the one in
        /// SendBootloaderCancel checks it before each attempt.
        /// </summary>
        private bool _LoaderRunning = false;
        private Thread _LoaderThread;

        /// <summary>
        /// Progress change callback function prototype
        /// </summary>
        /// <param name="ProgressPercent">Progress in percent (100% = task completed)</param>
        public delegate void ProgressChangedEventHandler(int ProgressPercent);
        /// <summary>
        /// Progress change event
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged = null;

        /// <summary>
        /// Progress info callback function prototype
        /// </summary>
        /// <param name="StatusInfo">The actual status string</param>
        public delegate void ProgressInfoEventHandler(string StatusInfo);
        /// <summary>
        /// Progress status info event
        /// </summary>
        public event ProgressInfoEventHandler ProgressInfo = null;

        #endregion Property
        
        /// <summary>
        /// DRALEFEN-U AVR Bootloader Task
        /// </summary>
        public AVRBootLoaderTask()
        {
            _LoaderRunning = false;
        }
        
        /// <summary>
        /// Program Flash with Hex-File
        /// </summary>
        /// <param name="sFilename">Filename for Hex-File</param>
        /// <returns>0 if okay</returns>
        public int AvrBootloaderProgram(string sFilename)
        {
            // Returns 0 when the worker was started, -1 when the file is missing and -2 when
            // loading fails, with ErrorMessage holding the text. A 0 says nothing about the
            // transfer itself, which finishes later on the worker thread.
            int nRetval = 0;
            this.sFilename = sFilename;
            _HexFile = new IntelHexFile();

            _ErrorMessage = "";
            if (File.Exists(sFilename) == false)
            {
                _ErrorMessage = string.Format("Die Datei '{0}' existiert nicht", sFilename);
                nRetval = -1;
            }
            if (nRetval == 0)
            {
                try
                {
                    _HexFile.LoadFile(sFilename);
                }
                catch (Exception ex)
                {
                    _ErrorMessage = string.Format("Fehler '{0}' beim Laden der Datei", ex.Message);
                    nRetval = -2;
                }
            }

            // The worker is started only after the file loaded. The empty loop spins without
            // sleeping until IsAlive turns true, so on return the worker has begun; _LoaderRunning
            // is set later, by Start on that thread.
            if (nRetval == 0)
            {
                // set up a thread for the loader process
                _LoaderThread = new Thread(LoadProgram);
                // start the loader thread
                _LoaderThread.Start();
                // wait until loader thread is running
                do 
                {            
                }
                while (!_LoaderThread.IsAlive);
            }
            return nRetval;
        }
        
        /// <summary>
        /// Destructor of AVRBootLoaderTask
        /// </summary>
        ~AVRBootLoaderTask()
        {
            // On finalization, a loader thread that is still referenced is aborted and then
            // joined, so the finalizer waits for it to end.
            if (_LoaderThread != null)
            {
                _LoaderThread.Abort();
                _LoaderThread.Join();
            }
            _LoaderThread = null;
        }
        
        /// <summary>
        /// Cancel the bootloader program thread
        /// </summary>
        public void CancelBootloader()
        {
            // Cancellation is cooperative. The running command completes its current send and
            // read, its loop then stops, and LoadProgram sends the cancel command and reports 100.
            _LoaderRunning = false;
            if (ProgressInfo != null)
                ProgressInfo("Bootloader abort by user in progress...");
        }


        /// <summary>
        /// Worker thread body. Each step runs only when the previous one returned 0. The final code
        /// is not stored; success shows up as ProgressChanged(101), and cancellation as a status
        /// message plus ProgressChanged(100).
        /// </summary>
        private void LoadProgram()
        {
            int nRetval = 0;
			
            Start();

            //Start Loader
			if (SendBootloaderStart() != 0) 
			{
				nRetval = -1;
				// Status text is raised only while the run has not been cancelled; a cancelled run
				// gets its own message at the end of this method.
				if (_LoaderRunning)
				{
				    if (this.ProgressInfo != null)
				        this.ProgressInfo("Bootloader could not be started!");
				}
			}
			else
			{
				if (_LoaderRunning)
				{
                    if (this.ProgressInfo != null) 
                        this.ProgressInfo("Bootloader started!");
				}
                // After the start answer, the worker waits 2000 ms before the first sync command.
                Thread.Sleep(2000);
			}
            if (nRetval == 0)
            {
                if (SendSyncWithMCU() != 0)
                {
                    nRetval = -1;
                }
            }
            if (nRetval == 0)
            {
                if (SendCheckVersion() != 0)
                {
                    nRetval = -1;
                }
                else
                {
                    if (_LoaderRunning)
                    {
                        if (this.ProgressInfo != null) 
                            this.ProgressInfo("Bootversion: V" + _LoaderVersion.ToString());
                    }
                }
            }
			if (nRetval == 0)
			{
                if (SendDataBytesUC3() != 0)
				{
					nRetval = -1;
				}
			}
            // The exit command is sent only when every step succeeded and the run was not
            // cancelled. Any failure or cancellation instead sends the cancel command with one
            // retry. That still works after a cancel because SendBootloaderCancel does not check
            // _LoaderRunning.
            if (nRetval == 0 && _LoaderRunning)
            {
                // When the exit is acknowledged, ProgressChanged gets 101, a value above the 0 to
                // 100 range used during the transfer.
                if (SendBootloaderExit() != 0)
                {
                    nRetval = -1;
                }
                else
                {
                    // start flash
                    if (ProgressChanged != null)
                        ProgressChanged(101);
                }
            }
            else
            {
                if (SendBootloaderCancel(1) != 0)
                {
                    nRetval = -1;
                }
			}
			// This runs whether or not the cancel command was acknowledged, so a user cancel
			// always ends with the message and 100.
			if (!_LoaderRunning)
			{
                if (this.ProgressInfo != null) this.ProgressInfo("Bootloader cancelled by User!");
                if (ProgressChanged != null) ProgressChanged(100);
            }
        }

        /// <summary>
        /// Resets per-run state. It must run on the worker before any command, because each command
        /// loop needs _LoaderRunning true and the first data record relies on the address sentinel.
        /// </summary>
        private void Start()
        {
            _Retry = 0;
            _LoaderRunning = true;
            _ActualAddress = 0xffffffff;
            _ActualHexFileLine = 0;
            if (ProgressChanged != null)
                ProgressChanged(0);
        }

        /// <summary>
        /// Walks the hex records in order until the end-of-file record, a failure or a cancel.
        /// Address commands are sent only when a record does not continue where the previous one
        /// ended. Failed data lines go through a resync-and-resend recovery. Returns 0, the failing
        /// command's code, or -50 for an unknown record type.
        /// </summary>
        private int SendDataBytesUC3()
        {
            int nRetval = 0;
            bool fEnd = false;

            while ((nRetval == 0) && (_LoaderRunning) && (!fEnd))
            {
                // The percentage is the share of records already handled, truncated. For example,
                // 50 of 200 records gives 25. ProgressChanged fires only when the whole-number
                // value changes.
                _CurrentProgress = (int)(((float)_ActualHexFileLine / (float)_HexFile.HexFileLines.Count) * 100.0F);
                if (_CurrentProgress != _LastProgress)
                {
                    _LastProgress = _CurrentProgress;
                    if (ProgressChanged != null) 
                        ProgressChanged(_CurrentProgress);
                }
                switch (_HexFile.HexFileLines[_ActualHexFileLine].RecordType)
                {
                    case IntelHexFile.eRecordType.DataRecord:
                        // The upper and lower address halves are sent only when this record's
                        // address differs from the tracked one. _ActualAddress is updated only
                        // when both were acknowledged, so a failure here forces them to be resent
                        // next time.
                        if (_ActualAddress != _HexFile.HexFileLines[_ActualHexFileLine].Address)
                        {
                            if (nRetval == 0)
                                nRetval = SendHAdress(_HexFile.HexFileLines[_ActualHexFileLine].Address);
                            if (nRetval == 0) 
                                nRetval = SendAdress(_HexFile.HexFileLines[_ActualHexFileLine].Address);
                            if (nRetval == 0) 
                                _ActualAddress = _HexFile.HexFileLines[_ActualHexFileLine].Address;
                        }
                        if (nRetval == 0)
                        {
                            nRetval = SendDataUC3Line(_HexFile.HexFileLines[_ActualHexFileLine].Data, _HexFile.HexFileLines[_ActualHexFileLine].NumBytes);
                            // When a data line fails, up to 5 recovery rounds follow. Each round
                            // tries sync up to 5 times, then resends both address halves and the
                            // same line.
                            if (nRetval != 0)
                            {
                                int n = 0;
                                // If all 5 sync tries in a round fail, nRetval stays -1 and that
                                // round skips the address and data commands. After 5 failed rounds
                                // the last error code is returned.
                                while ((nRetval != 0) && (n < 5))
                                {
                                    n++;
                                    int w = 0;
                                    while (w++ < 5)
                                    {
                                        if (SendSyncWithMCU() != 0)
                                        {
                                            nRetval = -1;
                                        }
                                        else
                                        {
                                            nRetval = 0;
                                            break;
                                        }
                                    }
                                    if (nRetval == 0)
                                        nRetval = SendHAdress(_HexFile.HexFileLines[_ActualHexFileLine].Address);
                                    if (nRetval == 0)
                                        nRetval = SendAdress(_HexFile.HexFileLines[_ActualHexFileLine].Address);
                                    if (nRetval == 0)
                                        _ActualAddress = _HexFile.HexFileLines[_ActualHexFileLine].Address;
                                    if (nRetval == 0)
                                        nRetval = SendDataUC3Line(_HexFile.HexFileLines[_ActualHexFileLine].Data, _HexFile.HexFileLines[_ActualHexFileLine].NumBytes);
                                }
                            }
                        }
                        // After a successful line, the tracked address moves past its bytes. For
                        // example, a 16-byte record at 0x100 leaves 0x110, so a following record
                        // at 0x110 is sent without address commands.
                        if (nRetval == 0) _ActualAddress += (uint)_HexFile.HexFileLines[_ActualHexFileLine].NumBytes;
                        if (nRetval == 0) _ActualHexFileLine++;
                        break;
                    // The end-of-file record stops the loop, so any records after it are never
                    // read.
                    case IntelHexFile.eRecordType.EndOfFileRecord:
                        _CurrentProgress = 100;
                        _ActualHexFileLine++;
                        fEnd = true;
                        if (ProgressChanged != null)
                            ProgressChanged(_CurrentProgress);
                        break;
                    // These address records are skipped without being sent. Only the address of
                    // each data record, which holds the base they set, positions the device.
                    case IntelHexFile.eRecordType.ExtendedSegmentAddressRecord:
                    case IntelHexFile.eRecordType.StartSegmentAddressRecord: 
                    case IntelHexFile.eRecordType.ExtendedLinearAddressRecord: 
                    case IntelHexFile.eRecordType.StartLinearAddressRecord: 
                        _ActualHexFileLine++;
                        break;
                    // Any record type not listed above stops the transfer with -50.
                    default:
                        nRetval = -50;
                        break;
                }
            }
            return nRetval;
        }

        /// <summary>
        /// Sends one data record as 0x43, a length byte and the data. Versions 2 and 3 add one
        /// checksum byte. Returns 0 when the device answers CR.
        /// </summary>
        private int SendDataUC3Line(byte[] data, int iLen)
        {
            const int MAX_RETRY = 5;
            // The frame must fit in this 255-byte buffer: two header bytes, the data and, for
            // versions 2 and 3, one checksum byte. That allows at most 252 data bytes with a
            // checksum.
            byte[] TxBuf = new byte[255];
            int nRetval = 0;
            while (_LoaderRunning)
            {
                int nLen = 0;
                int nRxCnt = 0;
                byte chkSum = 0;
                // User data command
                TxBuf[nLen++] = 0x43;
                // The length goes out as a single byte, so iLen must stay below 256.
                TxBuf[nLen++] = (byte)iLen;
                for (int i = 0; i < iLen; i++)
                {
                    TxBuf[nLen++] = data[i];
                    // The checksum is the XOR of the data bytes only. For example, data 0x12 0x34
                    // gives 0x26, and the frame becomes 43 02 12 34 26.
                    chkSum = (byte)(chkSum ^ data[i]);
                }
                // Version 1 makes a single attempt with no checksum, and any wrong answer returns
                // -99. Versions 2 and 3 retry on a non-CR answer while _Retry stays at or below 5,
                // but a failed read returns -99 at once.
                if (_LoaderVersion == 1)
                {
                    // The reply is read into TxBuf, so TxBuf[0] then holds the device's answer
                    // byte. nRetval takes the read's result, and the send's result is overwritten.
                    if (_UseDispatcher)
                    {
                        _printerDispatcher.Printer.FlushReceiveBuffer();
                        nRetval = _printerDispatcher.SendPrinterData(ref TxBuf, nLen, 0, false);
                        nRetval = _printerDispatcher.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                    }
                    else
                    {
                        _Printer.FlushReceiveBuffer();
                        nRetval = _Printer.SendPrinterData(ref TxBuf, nLen, 0, false);
                        nRetval = _Printer.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                    }
                    if ((nRetval == 0) && (TxBuf[0] == CR))
                    {
                        _Retry = 0;
                        TxBuf[0] = 0xff;
                        break;
                    }
                    else
                    {
                        nRetval = -99;
                        break;
                    }
                }
                else if ((_LoaderVersion == 2) || (_LoaderVersion == 3))
                {

                    // The XOR of the data is appended only for versions 2 and 3.
                    TxBuf[nLen++] = chkSum;
                    if (_UseDispatcher)
                    {
                        _printerDispatcher.Printer.FlushReceiveBuffer();
                        nRetval = _printerDispatcher.SendPrinterData(ref TxBuf, nLen, 0, false);
                        nRetval = _printerDispatcher.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                    }
                    else
                    {
                        _Printer.FlushReceiveBuffer();
                        nRetval = _Printer.SendPrinterData(ref TxBuf, nLen, 0, false);
                        nRetval = _Printer.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                    }
                    if ((nRetval == 0) && (TxBuf[0] == CR))
                    {
                        _Retry = 0;
                        TxBuf[0] = 0xff;
                        break;
                    }
                    else
                    {
                        if (nRetval != 0)
                        {
                            nRetval = -99;
                            break;
                        }
                        else
                        {
                            _Retry++;
                            if (_Retry <= MAX_RETRY)
                            {
                                TxBuf[0] = 0xff;
                                    continue;
                            }
                            else
                            {
                                nRetval = -4;
                                break;
                            }
                        }
                    }
                }
            }
            return nRetval;
        }

        /// <summary>
        /// Sends the lower 16 bits of the address as 0x41, a high byte and a low byte. Versions 2
        /// and 3 add a checksum. Returns -4 when the retries run out.
        /// </summary>
        private int SendAdress(uint addr)
        {
            const int MAX_RETRY = 5;
            byte[] TxBuf = new byte[255];
            int nRetval = 0;
            // Versions 2 and 3 reset chkSum for each attempt, so a retry sends the same checksum.
            byte chkSum = 0x0;
            // If _LoaderRunning goes false between attempts, the loop ends and returns the last
            // read's code, which can be 0. Callers such as LoadProgram tell this apart by checking
            // _LoaderRunning themselves.
            while (_LoaderRunning)
            {
                int nRxCnt = 0;
                int nLen = 0;
                // User Address command
                TxBuf[nLen++] = 0x41;
                // Only bits 15 to 0 are sent here. For example, 0x00012345 sends 0x23 0x45, and
                // versions 2 and 3 add the XOR of the two bytes, 0x66.
                TxBuf[nLen++] = (byte)(addr >> 8);
                TxBuf[nLen++] = (byte)(addr & 0xff);
                if (_LoaderVersion == 1)
                {

                }
                else if (_LoaderVersion == 2)
                {
                    chkSum = 0;
                    chkSum ^= TxBuf[1];
                    chkSum ^= TxBuf[2];
                    TxBuf[nLen++] = chkSum;
                }
                else if (_LoaderVersion == 3)
                {
                    chkSum = 0;
                    chkSum ^= TxBuf[1];
                    chkSum ^= TxBuf[2];
                    TxBuf[nLen++] = chkSum;
                }
                if (_UseDispatcher)
                {
                    // flush Rx buffer
                    _printerDispatcher.Printer.FlushReceiveBuffer();
                    nRetval = _printerDispatcher.SendPrinterData(ref TxBuf, nLen, 0, false);
                    nRetval = _printerDispatcher.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                }
                else
                {
                    // flush Rx buffer
                    _Printer.FlushReceiveBuffer();
                    nRetval = _Printer.SendPrinterData(ref TxBuf, nLen, 0, false);
                    nRetval = _Printer.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                }
                // Any answer other than CR counts as a failed attempt, and so does a failed read.
                if ((nRetval == 0) && (TxBuf[0] == CR))
                {
                    _Retry = 0;
                        break;
                    }
                    else
                    {
                        _Retry++;
                        if (_Retry <= MAX_RETRY)
                        {
                            continue;
                    }
                    else
                    {
                        nRetval = -4;
                        break;
                    }
                }
            }
            return nRetval;
        }

        /// <summary>
        /// Sends the upper 16 bits of the address as 0x42 and two bytes. Versions 2 and 3 add a
        /// checksum. It mirrors SendAdress but returns -3 when the retries run out.
        /// </summary>
        private int SendHAdress(uint addr)
        {
            const int MAX_RETRY = 5;
            byte[] TxBuf = new byte[255];
            int nRetval = 0;
            byte chkSum = 0;
            while (_LoaderRunning)
            {
                int nRxCnt = 0;
                int nLen = 0;
                // User HAddress command
                TxBuf[nLen++] = 0x42;
                // Bits 31 to 24 go first, then bits 23 to 16. For example, 0x00012345 sends 0x00
                // 0x01, with checksum 0x01 for versions 2 and 3.
                TxBuf[nLen++] = (byte)(addr >> 24);
                TxBuf[nLen++] = (byte)(addr >> 16);

                if (_LoaderVersion == 1)
                {

                }
                else if (_LoaderVersion == 2)
                {
                    chkSum = 0;
                    chkSum ^= TxBuf[1];
                    chkSum ^= TxBuf[2];
                    TxBuf[nLen++] = chkSum;
                }
                else if (_LoaderVersion == 3)
                {
                    chkSum = 0;
                    chkSum ^= TxBuf[1];
                    chkSum ^= TxBuf[2];
                    TxBuf[nLen++] = chkSum;
                }

                if (_UseDispatcher)
                {
                    // flush Rx buffer
                    _printerDispatcher.Printer.FlushReceiveBuffer();
                    nRetval = _printerDispatcher.SendPrinterData(ref TxBuf, nLen, 0, false);
                    nRetval = _printerDispatcher.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                }
                else
                {
                    // flush Rx buffer
                    _Printer.FlushReceiveBuffer();
                    nRetval = _Printer.SendPrinterData(ref TxBuf, nLen, 0, false);
                    nRetval = _Printer.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                }
                if ((nRetval == 0) && (TxBuf[0] == CR))
                {
                    _Retry = 0;
                        break;
                    }
                    else
                    {
                        _Retry++;
                        if (_Retry <= MAX_RETRY)
                        {
                            continue;
                    }
                    else
                    {
                        nRetval = -3;
                        break;
                    }
                }
            }
            return nRetval;
        }

        /// <summary>
        /// Sends the single byte 0x51 and accepts the reply when its text contains Q. Returns -2
        /// after the retry limit. SendDataBytesUC3 also calls it to resynchronize after a failed
        /// data line.
        /// </summary>
        private int SendSyncWithMCU()
        {
            const int MAX_RETRY = 5;
            byte[] TxBuf = new byte[255];
            int nRetval = 0;
            while (_LoaderRunning)
            {
                int nRxCnt = 0;
                int nLen = 0;
                // User Sync command
                TxBuf[nLen++] = 0x51;
                if (_UseDispatcher)
                {
                    // flush Rx buffer
                    _printerDispatcher.Printer.FlushReceiveBuffer();
                    nRetval = _printerDispatcher.SendPrinterData(ref TxBuf, nLen, 0, false);
                    nRetval = _printerDispatcher.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                }
                else
                {
                    // flush Rx buffer
                    _Printer.FlushReceiveBuffer();
                    nRetval = _Printer.SendPrinterData(ref TxBuf, nLen, 0, false);
                    nRetval = _Printer.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                }
                // Only the first buffer byte is converted, whatever nRxCnt reports. The nRetval
                // test keeps a failed read from counting as success.
                string sAnswer = StringUtils.ConvertDataToString(TxBuf, 1, false);
                if ((nRetval == 0) && (sAnswer.Contains("Q")))
                {
                    _Retry = 0;
                    break;
                }
                else
                {
                    _Retry++;
                    if (_Retry <= MAX_RETRY)
                    {
                        // sync command
                        continue;
                    }
                    else
                    {
                        nRetval = -2;
                        break;
                    }
                }
            }
            return nRetval;
        }

        /// <summary>
        /// Sends ESC '&gt;' '&lt;' '1', reads the 14-byte answer and accepts it when it contains
        /// "DRALEFEN-UBOOT". After the retry limit it returns -1 and sets ErrorMessage.
        /// </summary>
        private int SendBootloaderStart()
        {
            const int MAX_RETRY = 5;
            int nRetval = 0;
            byte[] TxBuf = new byte[255];
            while (_LoaderRunning)
            {
                int nLen = 0;
                TxBuf[nLen++] = ESCAPE;
                 TxBuf[nLen++] = 0x3E;   // >
                TxBuf[nLen++] = 0x3C;   // <
                TxBuf[nLen++] = 0x31;   // 1
                int nRxCnt = 0;
                if (_UseDispatcher)
                {
                    // flush Rx buffer
                    _printerDispatcher.Printer.FlushReceiveBuffer();
                    nRetval = _printerDispatcher.SendPrinterData(ref TxBuf, nLen, 0, false);
                        nRetval = _printerDispatcher.ReadPrinterData(ref TxBuf, 14, ref nRxCnt);
                }
                else
                {
                    // flush Rx buffer
                    _Printer.FlushReceiveBuffer();
                    nRetval = _Printer.SendPrinterData(ref TxBuf, nLen, 0, false);
                        nRetval = _Printer.ReadPrinterData(ref TxBuf, 14, ref nRxCnt);
                }
                // The answer text is built from the nRxCnt bytes actually received, up to the 14
                // requested.
                string sAnswer = StringUtils.ConvertDataToString(TxBuf, nRxCnt, false);
                if ((nRetval == 0) && (sAnswer.Contains("DRALEFEN-UBOOT")))
                {
                        _Retry = 0;
                    break;
                }
                else
                {
                    _Retry++;
                    if (_Retry <= MAX_RETRY)
                    {
                        continue;
                    }
                    else
                    {
                        nRetval = -1;
                        _ErrorMessage = "FEHLER: DRALEFEN-U Bootloader kann nicht gestartet werden!";
                        break;
                    }
                }
            }
            return nRetval;
        }

        /// <summary>
        /// Sends 'V' and reads two bytes. An answer containing "01", "02" or "03" sets
        /// _LoaderVersion; when none comes within the retries, -2 is returned.
        /// </summary>
        private int SendCheckVersion()
        {
            const int MAX_RETRY = 5;
            int nRetval = 0;
            byte[] TxBuf = new byte[255];
            while (_LoaderRunning)
            {
                int nRxCnt = 0;
                int nLen = 0;
                TxBuf[nLen++] = 0x56;   // V
                if (_UseDispatcher)
                {
                    // flush Rx buffer
                    _printerDispatcher.Printer.FlushReceiveBuffer();
                    nRetval = _printerDispatcher.SendPrinterData(ref TxBuf, nLen, 0, false);
                        nRetval = _printerDispatcher.ReadPrinterData(ref TxBuf, 2, ref nRxCnt);
                }
                else
                {
                    // flush Rx buffer
                    _Printer.FlushReceiveBuffer();
                    nRetval = _Printer.SendPrinterData(ref TxBuf, nLen, 0, false);
                        nRetval = _Printer.ReadPrinterData(ref TxBuf, 2, ref nRxCnt);
                }
                string sAnswer = StringUtils.ConvertDataToString(TxBuf, nRxCnt, false);
                // Only the "01" test also requires the read to have succeeded; the "02" and "03"
                // tests look at the text alone.
                if ((nRetval == 0) && (sAnswer.Contains("01")))
                    {
                    _Retry = 0;
                        _LoaderVersion = 1;
                        break;
                    }
                    else if (sAnswer.Contains("02"))
                    {
                    _Retry = 0;
                        _LoaderVersion = 2;
                        break;
                }
                else if (sAnswer.Contains("03"))
                {
                    _Retry = 0;
                    _LoaderVersion = 3;
                    break;
                }
                    else
                    {
                        _Retry++;
                        // When the retries run out, the loop breaks and returns -2, so no unknown
                        // loader version is taken as success.
                        if (_Retry > MAX_RETRY)
                        {
                            nRetval = -2;
                            break;
                        }
                        else
                            continue;
                    }
                }
                return nRetval;
            }

        /// <summary>
        /// Sends 'E' to leave the bootloader and expects CR. Returns -2 after the retry limit.
        /// </summary>
        private int SendBootloaderExit()
        {
            const int MAX_RETRY = 5;
            int nRetval = 0;
            byte[] TxBuf = new byte[255];
            while (_LoaderRunning)
            {
                int nRxCnt = 0;
                int nLen = 0;
                TxBuf[nLen++] = 0x45;   // E
                if (_UseDispatcher)
                {
                    // flush Rx buffer
                    _printerDispatcher.Printer.FlushReceiveBuffer();
                    nRetval = _printerDispatcher.SendPrinterData(ref TxBuf, nLen, 0, false);
                    // When the port name contains "USB", no reply is read and CR is assumed. On
                    // that path only the send's result decides success.
                    if (!_printerDispatcher.Printer.ComPort.Port.Contains("USB"))
                        nRetval = _printerDispatcher.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                    else
                    {
                        TxBuf[0] = CR;
                        nRxCnt = 1;
                    }
                }
                else
                {
                    // flush Rx buffer
                    _Printer.FlushReceiveBuffer();
                    nRetval = _Printer.SendPrinterData(ref TxBuf, nLen, 0, false);
                    if (!_Printer.ComPort.Port.Contains("USB"))
                        nRetval = _Printer.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                    else
                    {
                        TxBuf[0] = CR;
                        nRxCnt = 1;
                    }
                }
                if ((nRetval == 0) && (TxBuf[0] == CR))
                {
                    _Retry = 0;
                    break;
                }
                else
                {
                    _Retry++;
                    if (_Retry <= MAX_RETRY)
                    {
                        continue;
                    }
                    else
                    {
                        nRetval = -2;
                        break;
                    }
                }
            }
            return nRetval;
        }

        /// <summary>
        /// Sends 'X' and expects CR. The caller sets the retry limit through Retries, and the
        /// method returns -2 when it is exceeded.
        /// </summary>
        private int SendBootloaderCancel(int Retries)
        {
            int nRetval = 0;
            byte[] TxBuf = new byte[255];
            // This loop ignores _LoaderRunning, so the cancel command is still sent after
            // CancelBootloader has cleared the flag.
            while (true)
            {
                int nRxCnt = 0;
                int nLen = 0;
                TxBuf[nLen++] = 0x58;   // X
                if (_UseDispatcher)
                {
                    // flush Rx buffer
                    _printerDispatcher.Printer.FlushReceiveBuffer();
                    nRetval = _printerDispatcher.SendPrinterData(ref TxBuf, nLen, 0, false);
                        nRetval = _printerDispatcher.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                }
                else
                {
                    // flush Rx buffer
                    _Printer.FlushReceiveBuffer();
                    nRetval = _Printer.SendPrinterData(ref TxBuf, nLen, 0, false);
                        nRetval = _Printer.ReadPrinterData(ref TxBuf, 1, ref nRxCnt);
                    }
                    if ((nRetval == 0) && (TxBuf[0] == CR))
                    {
                    _Retry = 0;
                        break;
                    }
                    else
                    {
                        _Retry++;
                    // _Retry is compared with Retries, so with Retries 1 and _Retry at 0 there are
                    // two attempts: the first failure makes 1 and retries, the second makes 2 and
                    // returns -2.
                    if (_Retry <= Retries)
                        {
                        continue;
                    }
                    else
                    {
                        nRetval = -2;
                        break;
                    }
                }
            }
            return nRetval;
        }

        /// <summary>
        /// Check the Version of the DRALEFEN-U unit ROM Loader
        /// </summary>
        /// <param name="Version">returns the Version string as sting</param>
        /// <returns>int 0=Okay</returns>
        public int CheckVersionOfRomLoader(ref string Version)
        {
            // Reboots the printer, starts the bootloader, syncs and queries the version, then
            // leaves the bootloader with the cancel command. Returns 0 and sets Version on
            // success, -1 when a step before the cancel fails, and -99 when the cancel is not
            // acknowledged. When the reboot fails, its code is returned and no command is sent.
            int nRetval = 0;
            Version = "";
            // Sets _LoaderRunning directly without calling Start, so _Retry is not reset here and
            // any count left from earlier failures reduces the attempts.
            _LoaderRunning = true;
            if (_UseDispatcher)
                nRetval = _printerDispatcher.PrinterReboot();
            else
                nRetval = _Printer.PrinterReboot();
            // Waits 1000 ms after the reboot request before sending the start sequence.
            Thread.Sleep(1000);
            if (nRetval == 0)
            {
                //Start Loader
                if (SendBootloaderStart() != 0)
                {
                    nRetval = -1;
                }
            }
            if (nRetval == 0)
            {
                if (SendSyncWithMCU() != 0)
                {
                    nRetval = -1;
                }
            }
            if (nRetval == 0)
            {
                if (SendCheckVersion() != 0)
                {
                    nRetval = -1;
                }
                else
                {
                    if (_LoaderRunning)
                    {
                        // The version is formatted with two digits, so loader version 3 gives
                        // "V03".
                        Version = "V" + _LoaderVersion.ToString("D2");
                    }
                }
            }
            if (nRetval == 0)
            {
                // The cancel command here may be retried up to 3 times.
                if (SendBootloaderCancel(3) != 0)
                {
                    nRetval = -99;
                }
            }

            // Clearing the flag here would also stop a loader thread started by
            // AvrBootloaderProgram, since both share this field.
            _LoaderRunning = false;

            return nRetval;
        }
    }
}
