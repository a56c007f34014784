using System;
using System.Diagnostics;

namespace VELSATO.Interface
{
    /// <summary>
    /// Called with the result of one receive, see DataReceivedEventArgs.
    /// </summary>
    public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);

    /// <summary>
    /// Common base of the transports (TCP, serial/USB, Windows driver). A transport sends, collects
    /// the reply and hands it on through the DataReceived event.
    /// </summary>
    public abstract class BasicInterface : IDisposable
    {
        #region Declarations
        protected string _portName = "";
        protected bool mTimeout = false;
        protected int _mBytesToReceive = 0;
        protected int _mBytesReceivedUntilNow = 0;
        protected bool _comAsyncron = false;
        /// <summary>
        /// Reply timeout; the serial transport counts it in ms, the TCP transport in 5 ms ticks.
        /// </summary>
        protected int _comTimeout = 2000;
        protected DataRingBuffer RingBuffer = new DataRingBuffer();
        private object _Parent = null;
        private bool _Disposed = false;
        #endregion

        #region Properties
        public string Port
        {
            get { return _portName; }
            set { _portName = value; }
        }

        /// <summary>
        /// Owner of the port; when it implements I_Logging, it receives the log lines.
        /// </summary>
        public object Parent
        {
            get { return _Parent; }
            set { _Parent = value; }
        }

        /// <summary>
        /// true: every received byte is handed on as it comes; false: only complete replies.
        /// </summary>
        public bool Asyncron
        {
            get { return _comAsyncron; }
            set { _comAsyncron = value; }
        }

        public int Timeout
        {
            get { return _comTimeout; }
            set { _comTimeout = value; }
        }

        public bool IsOpen
        {
            get { return GetComOpen(); }
        }
        #endregion

        #region Events
        public event DataReceivedEventHandler DataReceived;

        protected void DoDataReceived(int iBytesToReceive, int iBytesReceived, byte[] bData, bool bTimeoutOccured)
        {
            DataReceivedEventHandler handler = DataReceived;
            if (handler != null)
                handler(this, new DataReceivedEventArgs(iBytesToReceive, iBytesReceived, bData, bTimeoutOccured));
        }

        protected void DoLogging(string strLog)
        {
            I_Logging log = _Parent as I_Logging;
            if (log != null)
                log.Logg(strLog);
            else
                Trace.WriteLine(strLog);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Drops received data that nobody asked for.
        /// </summary>
        public virtual void FlushBuffer()
        {
            RingBuffer.FlushBuffer();
            _mBytesReceivedUntilNow = 0;
        }

        public abstract int OpenPort();
        public abstract void ClosePort();
        public abstract int SendWithReceive(byte[] bDataToSend, int iBytesToSend, int iBytesToRecv);
        public abstract int SendWithReceive(byte[] bDataToSend, int iBytesToSend, int iBytesToRecv, int iTimeout);
        public abstract int Send(byte[] bDataToSend, int iBytesToSend);
        public abstract int Receive(int iBytesToRecv, int iTimeout = 0);
        protected abstract bool GetComOpen();
        #endregion

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool fDisposing)
        {
            if (!_Disposed && fDisposing)
                DataReceived = null;
            _Disposed = true;
        }
        #endregion
    }
}
