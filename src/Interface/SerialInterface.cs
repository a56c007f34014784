/*
 * Drives a serial port for request and reply exchanges and hands received bytes on through
 * DoDataReceived. Bytes enter on the port's DataReceived event, which copies whatever is pending
 * into the shared RingBuffer. A one-shot 5 ms timer, re-armed from its own handler, takes those
 * bytes out again. In asynchronous mode every tick hands over all buffered bytes. Otherwise Send,
 * SendWithReceive or Receive sets _mBytesToReceive to a byte count, or to -1 for a reply ended by
 * a carriage return, and ticks wait for that reply until _comTimeout is exceeded. A port must be
 * opened with OpenPort or OpenPortHS first, because each request returns -1 on a closed port.
 */
using System;
using System.IO.Ports;
using System.Timers;

namespace VELSATO.Interface
{
    /// <summary>
    /// Read-only result of one receive: the number of bytes expected, the number that arrived, the
    /// byte buffer and whether the wait ended in a timeout. The constructor sets all four values
    /// and nothing changes them afterwards.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
        {
        private int _BytesToReceive;
        private int _BytesReceived;
        private byte[] _Data;
        private Boolean _TimeoutOccured;

        public int BytesToReceive { get { return _BytesToReceive; } }
        public int BytesReceived { get { return _BytesReceived; } }
        public byte[] Data { get { return _Data; } }
        public Boolean TimeoutOccured { get { return _TimeoutOccured; } }

        public DataReceivedEventArgs(int iBytesToReceive, int iBytesReceived, byte[] bData, Boolean bTimeoutOccured)
            {
            _BytesReceived = iBytesReceived;
            _BytesToReceive = iBytesToReceive;
            _Data = bData;
            _TimeoutOccured = bTimeoutOccured;
            }


        }

    public class SerialInterface : BasicInterface
        {

        /// <summary>
        /// Tick period of the receive timer in milliseconds. Each waiting tick also adds this
        /// amount to _TimeoutCount, so _comTimeout is read as milliseconds.
        /// </summary>
        private const int RECEIVE_INTERVAL = 5;
        /// <summary>
        /// Runs one-shot, because AutoReset is false, and is re-armed at the end of each handler
        /// run. So the timer itself does not start a new tick while the handler is still working.
        /// </summary>
        private System.Timers.Timer _DataReceivedEventTimer;

        protected SerialPort comPort;
        /// <summary>
        /// Nominal milliseconds waited for the current reply; it is reset only when
        /// StartReceiveDataTimer is called with true, which each new request does.
        /// </summary>
        private int _TimeoutCount = 0;

        protected Parity _parity;
        protected int _baudRate = 9600;
        protected StopBits _stopBits = StopBits.One;
        protected int _dataBits = 8;

        public SerialInterface() { InitializeData(); }                                 //constructor

        ~SerialInterface() //destructor
            {
            ClosePort();
            Dispose(false);
            }

        public int ComBaudRate { get { return _baudRate; } set { _baudRate = value; } }
        public Parity ComParity { get { return _parity; } set { _parity = value; } }
        public StopBits ComStopBits { get { return _stopBits; } set { _stopBits = value; } }
        public int ComDataBits { get { return _dataBits; } set { _dataBits = value; } }

        /// <summary>
        /// Sets defaults only. None of them reaches the SerialPort until OpenPortHS copies them in,
        /// except the two buffer sizes, and OpenPortHS lowers the read size to 4096 before opening.
        /// The timer is wired here but stays disabled until a port opens in asynchronous mode or a
        /// request arms it.
        /// </summary>
        private void InitializeData()
        {
            comPort = new SerialPort();

            _portName = "COM1";
            _baudRate = 9600;
            _dataBits = 8;
            _parity = Parity.None;
            _stopBits = StopBits.One;
            comPort.ReadBufferSize = 100000;
            comPort.WriteBufferSize = 100000;


            _DataReceivedEventTimer = new System.Timers.Timer();

            _DataReceivedEventTimer.Elapsed += new ElapsedEventHandler(_DataReceivedEventTimer_Elapsed);

            _DataReceivedEventTimer.Enabled = false;

            // DataReceived is raised on a thread of the port, not the caller's, so RingBuffer is
            // filled from there and emptied from the timer's thread.
            comPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(comPort_DataReceived);
        }
        //function, which is called when serial port is data-received
        protected void comPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Exceptions are logged and not rethrown, so a failed copy does not escape into the
            // port's event thread; bytes still pending are read on a later call.
            try
            {
                CopyReceivedDataToRingbuffer();
            }
            catch (Exception ex)
            {
                DoLogging("comPort_DataReceived - Exception: " + ex.Message);
            }
            
        }
        /// <summary>
        /// Reads the pending count once and copies that many bytes. For example, 37 pending bytes
        /// give a 37-byte array that is appended to RingBuffer in arrival order.
        /// </summary>
        private void CopyReceivedDataToRingbuffer()
        {
            if (comPort.BytesToRead > 0)
            {
                int BytesReading = comPort.BytesToRead;
                // The scratch buffer holds every byte pending in the port.
                byte[] tmpData = new byte[BytesReading];

                comPort.Read(tmpData, 0, BytesReading);

                LogRecData(BytesReading, tmpData);

                RingBuffer.AddData(tmpData, BytesReading);
            }
        }
        private void LogRecData(int BytesToRead, byte[] bRec)
        {
        }
        private void LogSendData(int BytesToRead, byte[] bRec)
        {
        }
        private void LogErrorEvent(int BytesToRead, byte[] bRec)
        {
        }
        private void LogEvent(int BytesToRead, byte[] bRec)
        {
        }

        /// <summary>
        /// Returns 0 once the port is open, and -1 when a setting or Open throws, with the message
        /// logged. The receive fields are cleared first so a reply wait from an earlier session
        /// cannot carry over. The first log block shows the port's settings before they are
        /// applied, the second block after.
        /// </summary>
        public int OpenPortHS(Handshake handshake = Handshake.RequestToSend)
            {
            mTimeout = false;
            _mBytesToReceive = 0;
            _mBytesReceivedUntilNow = 0;

            // ReadBufferSize cannot be changed on an open SerialPort, so a port left open is
            // closed before it is reconfigured.
            if (comPort.IsOpen)
                {
                //if comport is open -> just to Make to be sure
                comPort.Close();
                }

            try
                {
                DoLogging("FIRST :: COM-Port opening:");
                DoLogging("FIRST :: Portname: " + _portName);
                DoLogging("FIRST :: BaudRate: " + _baudRate);
                DoLogging("FIRST :: DataBits: " + _dataBits);
                DoLogging("FIRST :: StopBits: " + _parity);
                DoLogging("FIRST :: Handshake: " + comPort.Handshake.ToString());
                DoLogging("FIRST :: ReadBufferSize: " + comPort.ReadBufferSize.ToString());

                comPort.PortName = _portName;
                comPort.BaudRate = _baudRate;
                comPort.DataBits = _dataBits;
                comPort.Parity = _parity;
                comPort.StopBits = _stopBits;
                comPort.Handshake = handshake;
                // Overrides the 100000 from InitializeData on every open.
                comPort.ReadBufferSize = 4096;
                comPort.RtsEnable = true;
                comPort.DtrEnable = true;

                DoLogging("COM-Port opening:");
                DoLogging("Portname: " + _portName);
                DoLogging("BaudRate: " + _baudRate);
                DoLogging("DataBits: " + _dataBits);
                DoLogging("StopBits: " + _parity);
                DoLogging("Handshake: " + comPort.Handshake.ToString());
                DoLogging("ReadBufferSize: " + comPort.ReadBufferSize.ToString());
                comPort.Open();
                DoLogging("COM-Port open successful!");

                // Only asynchronous mode polls continuously from the moment of opening; in the
                // other mode the timer starts with each request.
                if(_comAsyncron)
                    this.StartReceiveDataTimer();

                return 0;

                }
            catch (Exception e)
                {
                DoLogging("COM-Port open failed!");
                DoLogging("Exception: " + e.Message);
                return -1;
                }
            }

            /// <summary>
            /// Opens with RTS/CTS hardware handshaking.
            /// </summary>
            public override int OpenPort()
            {
                return OpenPortHS(Handshake.RequestToSend);
            }

        /// <summary>
        /// The timer is stopped before the port is closed. A tick that runs after the close finds
        /// IsOpen false and does not re-arm.
        /// </summary>
        public override void ClosePort()
            {
            StopReceiveDataTimer();

            if (comPort.IsOpen)
                comPort.Close();
            }

            #region Send/Receive
        /// <summary>
        /// Returns as soon as the request is written: 0 on success, -3 when Write throws, -1 when
        /// the port is closed. The reply arrives later through DoDataReceived from a timer tick.
        /// Both port buffers are emptied first so stale bytes are not taken as part of the reply.
        /// The expected count and a zeroed timeout counter are in place before the write, so the
        /// first reply bytes are already being waited for.
        /// </summary>
        public override int SendWithReceive(byte[] bDataToSend, int iBytesToSend, int iBytesToRecv)
            {
            int iRet;

            if (comPort.IsOpen)
                {
                comPort.DiscardInBuffer();
                comPort.DiscardOutBuffer();
                _mBytesToReceive = iBytesToRecv;
                _mBytesReceivedUntilNow = 0;
                mTimeout = false;

                StartReceiveDataTimer(true);

                try
                    {
                    LogSendData(iBytesToSend, bDataToSend);
                    comPort.Write(bDataToSend, 0, iBytesToSend);
                    iRet = 0;
                    }
                catch
                    {
                    iRet = -3;
                    }
                }
            else
                return -1;

            return iRet;
            }

        /// <summary>
        /// Same steps and return codes as the three-argument overload; the wait is bounded by
        /// _comTimeout in the timer handler.
        /// </summary>
        public override int SendWithReceive(byte[] bDataToSend, int iBytesToSend, int iBytesToRecv, int iTimeout)
            {
            int iRet;

            if (comPort.IsOpen)
                {
                comPort.DiscardInBuffer();
                comPort.DiscardOutBuffer();
                _mBytesToReceive = iBytesToRecv;
                _mBytesReceivedUntilNow = 0;
                mTimeout = false;



                StartReceiveDataTimer(true);

                try
                    {
                    LogSendData(iBytesToSend, bDataToSend);
                    comPort.Write(bDataToSend, 0, iBytesToSend);
                    iRet = 0;
                    }
                catch
                    {
                    iRet = -3;
                    }
                }
            else
                return -1;

            return iRet;
            }

        /// <summary>
        /// Arms a wait without writing or discarding anything, so bytes already in RingBuffer count
        /// toward the reply. Returns 0 when the wait is armed and -1 on a closed port.
        /// </summary>
        public override int Receive(int iBytesToRecv, int iTimeout = 0)
            {
            int iRet = 0;
            if (comPort.IsOpen)
                {
                _mBytesToReceive = iBytesToRecv;
                _mBytesReceivedUntilNow = 0;
                mTimeout = false;

                StartReceiveDataTimer(true);
                }
            else
                iRet = -1;

            return iRet;
            }

        /// <summary>
        /// Write only: with _mBytesToReceive at 0 the timer handler neither waits for data nor
        /// counts toward a timeout, and no timer is started here. The return codes match
        /// SendWithReceive.
        /// </summary>
        public override int Send(byte[] bDataToSend, int iBytesToSend)
            {
            int iRet;
            if (comPort.IsOpen)
                {
                comPort.DiscardInBuffer();
                comPort.DiscardOutBuffer();
                _mBytesToReceive = 0;
                mTimeout = false;

                try
                    {
                    LogSendData(iBytesToSend, bDataToSend);
                    comPort.Write(bDataToSend, 0, iBytesToSend);
                    iRet = 0;
                    }
                catch
                    {
                    iRet = -3;
                    }
                }
            else
                return -1;

            return iRet;
            }

            #endregion

            #region EventHandler

        /// <summary>
        /// Runs once the wait has passed _comTimeout. With a byte count expected, it drains
        /// whatever partial reply sits in RingBuffer and reports it with a received count of 0 and
        /// the timeout flag. In delimiter mode it discards the buffer instead and reports a zeroed
        /// one-byte array.
        /// </summary>
        private void DoSendReceivedDataErrorEvent()
        {
            int LocalBytesToRecv = this._mBytesToReceive;
                
            if (RingBuffer.DataCount >= 0)
            {
                int iAvailableBytes = RingBuffer.DataCount;
                if (_mBytesToReceive > 0)
                {
                    Byte[] btmpData = new Byte[iAvailableBytes];

                    // A ReadData result of 0 is treated as success, as in DoSendReceivedDataEvent;
                    // on any other result nothing is reported and _mBytesToReceive keeps its
                    // value.
                    int iRead = RingBuffer.ReadData(ref btmpData, iAvailableBytes);

                    if (iRead == 0)
                    {
                        _mBytesToReceive = 0;

                        LogErrorEvent(LocalBytesToRecv, btmpData);
                        DoDataReceived(LocalBytesToRecv, 0, btmpData, true);
                    }
                }
                else
                {
                    Byte[] btmpData = new Byte[1];
                    // Bytes of a reply cut off before its carriage return are dropped, or they
                    // would start the next reply.
                    RingBuffer.FlushBuffer();

                    LogErrorEvent(LocalBytesToRecv, btmpData);
                    DoDataReceived(LocalBytesToRecv, 0, btmpData, true);
                }
            }

        }

            
            private void DoSendReceivedDataEvent()
            {

                int iAvailableBytes = 0;

                //check, if we are in the synchron-mode, or in the asynchon-asynchon mode
                if (_comAsyncron)
                {
                    // Asynchronous mode has no expected length, so every tick that finds data
                    // hands over all of it at once.
                    if (RingBuffer.DataCount > 0)
                    {
                        iAvailableBytes = RingBuffer.DataCount;
                        Byte[] btmpData = new Byte[iAvailableBytes];

                        int iRead = RingBuffer.ReadData(ref btmpData, iAvailableBytes);
                        
                        
                        if (iRead == 0)
                        {
                            LogEvent(iAvailableBytes, btmpData);

                            //call the EventHandler function with complete buffer
                            DoDataReceived(iAvailableBytes, iAvailableBytes, btmpData, false);
                        }
                    }
                }
                else
                {
                    //read asynchron in some cases where the number of receiving bytes are known
                    //send answer only if all bytes are recvied
                    if (_mBytesToReceive > 0 && (RingBuffer.DataCount >= _mBytesToReceive))
                    {

                        // Exactly the expected count is taken, and extra bytes stay in RingBuffer
                        // for the next request. For example, expecting 10 bytes with 14 buffered
                        // delivers 10 and leaves 4.
                        iAvailableBytes = _mBytesToReceive;
                        Byte[] btmpData = new Byte[iAvailableBytes];

                        // read the data!
                        int iRead = RingBuffer.ReadData(ref btmpData, iAvailableBytes);

                        if (iRead == 0)
                        {
                            // Clearing the expected count ends the wait, so the timer handler
                            // stops re-arming for this request.
                            _mBytesToReceive = 0;

                            LogEvent(iAvailableBytes, btmpData);

                            //call the EventHandler function with complete buffer
                            DoDataReceived(iAvailableBytes, iAvailableBytes, btmpData, false);
                        }
                    }
                    //read asynchron in some cases where the number of receiving bytes are not known
                    //send answer, if we receive a specific delimiter e.g. char(13)
                    else if (_mBytesToReceive == -1)
                    {
                        // Holds up to 4096 bytes; the handler gets -1 as the expected length and
                        // iRead as the count returned by the separator search for byte 13.
                        Byte[] btmpData = new Byte[1024 * 4];

                        int iRead = RingBuffer.ReadDataUntilSeperator(ref btmpData, 13);

                        if (iRead > 0)
                        {
                            _mBytesToReceive = 0;

                            LogEvent(iRead, btmpData);

                            //call the EventHandler function with complete buffer
                            DoDataReceived(-1, iRead, btmpData, false);
                        }
                    }
                }
            }
        #endregion

        #region overrides

        protected override bool GetComOpen()
            {
            if (comPort.IsOpen) return true;
            return false;
            }
            #endregion

            #region Linux Modetest

        /// <summary>
        /// Arms the one-shot timer for a single 5 ms tick. Requests pass true to restart the
        /// timeout count; the handler re-arms with false so the count keeps growing across ticks.
        /// </summary>
        private void StartReceiveDataTimer(Boolean ResetCount = false)
        {
            if (ResetCount) _TimeoutCount = 0;
            _DataReceivedEventTimer.AutoReset = false;
            _DataReceivedEventTimer.Interval = RECEIVE_INTERVAL;
            _DataReceivedEventTimer.Enabled = true;
        }
        private void StopReceiveDataTimer()
        {
            _DataReceivedEventTimer.Enabled = false;
        }

        /// <summary>
        /// Each tick stops the timer, lets DoSendReceivedDataEvent deliver anything complete, then
        /// decides whether to run again. Asynchronous mode re-arms as long as the port is open. In
        /// the other mode ticks continue only while a reply is pending, and each adds 5 to
        /// _TimeoutCount. For example, with _comTimeout at 100, tick 20 reaches 100 and re-arms,
        /// and tick 21 reaches 105 and reports the timeout without re-arming.
        /// </summary>
        void _DataReceivedEventTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            StopReceiveDataTimer();

            if (comPort.IsOpen)
            {
                DoSendReceivedDataEvent();

                if (_comAsyncron)
                {
                    StartReceiveDataTimer();
                }
                else
                {
                    if (_mBytesToReceive > 0 || _mBytesToReceive == -1)
                    {
                        // Counts nominal time; a tick can take longer than 5 ms, so the real wait
                        // is at least _comTimeout.
                        _TimeoutCount = _TimeoutCount + RECEIVE_INTERVAL;

                        if (_TimeoutCount > _comTimeout)
                        {
                            DoSendReceivedDataErrorEvent();
                        }
                        else
                        {
                            StartReceiveDataTimer();
                        }
                    }
                }
            }
        }

        #endregion

        }

    /// <summary>
    /// A USB printer is reached through its virtual COM port.
    /// </summary>
    public class UsbInterface : SerialInterface
        {
        }
}
