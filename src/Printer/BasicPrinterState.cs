/*
 * Base for printer job state machines. A receiving thread queues printer messages, and a 100 ms
 * timer hands them one at a time to overridable error and state handlers. StartPrintJob hooks
 * ReRouteHandler to the dispatcher or to the printer, and ReRouteHandler stores a copy of each
 * message in _AnswerBuffers. Each timer tick takes the oldest entry and passes it through
 * HandlePrinterMessage, which needs a subclass to set MessageFilter first. StopPrintJob unhooks
 * the handler, and StopCommand waits on a counter handshake until the timer stops rearming itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;
using System.Threading;

namespace VELSATO.Printer
{
    public class BasicPrinterState
    {
        #region Events
        /// <summary>
        /// Raised only through DoInfo, DoErrorMessage and DoFatalErrorMessage, and each of them
        /// first checks for subscribers.
        /// </summary>
        public event InformationEventHandler InfoEvent = null;
        public event ErrorMessageEventHandler MessageErrorEvent = null;
        public event FatalErrorMessageEventHandler MessageFatalErrorEvent = null;
        #endregion
        #region Member
        protected int _AutoState; //!< enthlt Folgezustand
        protected byte _State; //!< enthlt aktuellen Zustand
        protected List<PrinterMessageEventArgs> _AnswerBuffers; //!< bearbeiten der eingehenden Daten 
        protected System.Timers.Timer _TimerWork; //!< bearbeiten der eingehenden Daten
        protected bool _InWorkTimer;
        /// <summary>
        /// Stop handshake: 0 lets the timer handler rearm the timer, StopTimerSave sets 1, and the
        /// next handler run raises it to 2 instead of rearming, which tells StopTimerSave that
        /// polling has ended.
        /// </summary>
        protected int _bfSignalTimerToStopp;
        protected bool _bRun;
        /// <summary>
        /// Only messages of this type reach StateHandler. A subclass must set it, because at this
        /// default value HandlePrinterMessage throws.
        /// </summary>
        protected PrinterMessageEventArgs.PrinterMessageType MessageFilter = PrinterMessageEventArgs.PrinterMessageType.msgNotDefined; //!< filter für PrinterMessage
        /// <summary>
        /// Numbers queued messages in arrival order, starting at 0 for each instance.
        /// </summary>
        protected ulong _EventNr = 0;
        protected PrinterDispatcher _printerDispatcher;
        protected BasicPrinter _Printer;
        /// <summary>
        /// Chooses whether StartPrintJob and StopPrintJob use the dispatcher's MsgEvent and its
        /// Printer, or _Printer directly.
        /// </summary>
        protected bool _UseDispatcher = true;
        /// <summary>
        /// When true, a message with a nonzero error number goes to ErrorHandler and then also to
        /// StateHandler if it passes the filter.
        /// </summary>
        protected bool _HandleStateAfterError = true;
        #endregion
        #region Properties
        public bool Run
        { get { return _bRun; } }

        /// <summary>
        /// Referenz zum Dispatcher setzen/lesen
        /// </summary>
        public PrinterDispatcher PrinterDisp
        {
            get { return _printerDispatcher; }
            set { _printerDispatcher = value; }
        }

        /// <summary>
        /// Referenz zum Printer setzen/lesen
        /// </summary>
        public BasicPrinter Printer
        {
            get { return _Printer; }
            set { _Printer = value; }
        }

        /// <summary>
        /// soll /kein Dispatcher genutzt werden
        /// </summary>
        public bool UseDispatcher
        {
            get { return _UseDispatcher; }
            set { _UseDispatcher = value; }
        }

		/// <summary>
		/// verarbeite nachfolgende States, trotzt Fehler
		/// </summary>
		public bool HandleStateAfterError
		{
			get { return _HandleStateAfterError; }
			set { _HandleStateAfterError = value; }
		}
        #endregion

        #region creator/destructor
        /// <summary>
        /// The timer already starts here, so an idle state object polls the empty queue every 100
        /// ms until a stop is signalled.
        /// </summary>
        public BasicPrinterState()
        {
            _bRun = false;
            _State = 0;
            _AutoState = 0;
            _bfSignalTimerToStopp = 0;
            _AnswerBuffers = new List<PrinterMessageEventArgs>();
            _InWorkTimer = false;
            StartWorkTimer();
        }

        /// <summary>
        /// Unless a stop was already signalled, it runs the same blocking stop as StopCommand, then
        /// drops the queue and the references.
        /// </summary>
        ~BasicPrinterState()
        {
            Debug.WriteLine("BasicPrinterState:: Dispose() - Start");
            if (_bfSignalTimerToStopp == 0)
                StopTimerSave();
            _AnswerBuffers.Clear();
            _AnswerBuffers = null;
            _printerDispatcher = null;
            _Printer = null;
            Debug.WriteLine("BasicPrinterState:: Dispose() - Ende");
        }

        #endregion

        #region helper for Threads
        /// <summary>
        /// Creates the timer and hooks the handler only once; later calls just rearm it as a
        /// repeating 100 ms timer.
        /// </summary>
        protected virtual void StartWorkTimer()
        {
            if (_TimerWork == null)
            {
                _TimerWork = new System.Timers.Timer();
                _TimerWork.Elapsed += new ElapsedEventHandler(_TimerWork_Elapsed);
            }
            // Disabling first and enabling last restarts the 100 ms count from zero.
            _TimerWork.Enabled = false;
            _TimerWork.Interval = 100;
            _TimerWork.AutoReset = true;
            _TimerWork.Enabled = true;
        }
        protected virtual void StopWorkTimer()
        {
            if (_TimerWork != null)
            {
                _TimerWork.Enabled = false;
                _TimerWork.Interval = 100;
            }
        }
        #endregion

        #region Handler

        /// <summary>
        /// Runs on a thread-pool thread. Stopping the timer first keeps ticks from overlapping
        /// despite AutoReset, because one message is processed before the next tick is armed. Any
        /// exception, including the missing-filter one, is only traced.
        /// </summary>
        void _TimerWork_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                StopWorkTimer();
                _InWorkTimer = true;
                TimerHandleRecvData();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("############################EXCEPTION IN _TimerWork_Elapsed ##############################");
                Trace.WriteLine("Message: " + ex.Message);
            }

            // While no stop is signalled the timer is rearmed. Otherwise the counter rises past 1
            // and the timer stays off, which ends the wait in StopTimerSave.
            if (_bfSignalTimerToStopp == 0)
            {
                StartWorkTimer();
            }
            else
            {
                _bfSignalTimerToStopp++;
            }

            _InWorkTimer = false;
        }

        /// <summary>
        /// Takes at most one message per tick, oldest first, so a burst of 5 messages needs about 5
        /// ticks, roughly half a second.
        /// </summary>
        protected virtual void TimerHandleRecvData()
        {
            PrinterMessageEventArgs e = null;
            lock (_AnswerBuffers)
            {
                if (_AnswerBuffers.Count > 0)
                {
                    e = _AnswerBuffers[0];
                    _AnswerBuffers.RemoveAt(0);
                }
            }
            // handled outside the lock, so the receive thread can queue the next message meanwhile
            if (e != null)
                this.HandlePrinterMessage(this, e);
        }

        protected void DoErrorMessage(string msg)
        {
            if (this.MessageErrorEvent != null)
                this.MessageErrorEvent(this, msg);
        }

        protected void DoFatalErrorMessage(string msg)
        {
            if (this.MessageFatalErrorEvent != null)
                this.MessageFatalErrorEvent(this, msg);
        }

        protected void DoInfo(string msg, PrinterFunc prnfnc, int NewWindowState = -1)
        {
            if (InfoEvent != null)
                InfoEvent(this, new InformationEventArgs(msg, prnfnc, NewWindowState));
        }
        #endregion

        #region Eventhandler for BasicPrinter
        /// <summary>
        /// Queues a copy of the message with its own data array, so later changes to the sender's
        /// array do not reach the queued message.
        /// </summary>
        void ReRouteHandler(object sender, PrinterMessageEventArgs e)
        {
            // The copy always has DataCount bytes; when Data is null it stays zero-filled.
            byte[] _data = new byte[e.DataCount];
            if (e.Data!=null)
                Buffer.BlockCopy(e.Data, 0, _data, 0, e.DataCount);
            
            PrinterMessageEventArgs _in = new PrinterMessageEventArgs(e.MessageType, e.Message, _data, e.DataCount, e.ErrorNumber);
            
            // EventNumber addieren, odr neu erstellen!
            _in.EventNumber = _EventNr++;
            
            // message cachen; the timer thread takes messages out of the same list
            lock (_AnswerBuffers)
                _AnswerBuffers.Add(_in);
        }

        /// <summary>
        /// HandlePrinterMessage > pass message to current State, if used
        /// </summary>
        private void HandlePrinterMessage(object sender, PrinterMessageEventArgs e)
        {
            // The message has already been taken off the queue, so without a filter it is lost,
            // and the throw ends in the trace output of _TimerWork_Elapsed.
            if (MessageFilter == PrinterMessageEventArgs.PrinterMessageType.msgNotDefined)
                throw new System.InvalidOperationException("No MessageFilter for StateHandler defined!");

            // Errors are reported first, whatever the message type, so ErrorHandler also sees
            // messages the filter rejects.
            if (e.ErrorNumber != 0)
            {
                // at first: notify error only
                ErrorHandler(sender, e);
            }

            // With HandleStateAfterError false, a failed message stops after ErrorHandler.
            if (e.ErrorNumber == 0 || (e.ErrorNumber != 0 && _HandleStateAfterError))
            {
                // only accectped messages!!!
                if (MessageFilter == e.MessageType)
                {
                    // second: handle state
                    StateHandler(sender, e);
                }
            }
        }
        #endregion

        #region abstract Command
        /// <summary>
        /// The handler is hooked before FlushReceiveBuffer and StartCommand, so anything
        /// StartCommand triggers is already routed into the queue.
        /// </summary>
        public void StartPrintJob()
        {
            _bRun = true;
            // A job stopped before handles messages again: the timer rearms itself once more.
            _bfSignalTimerToStopp = 0;
            StartWorkTimer();

            if (_UseDispatcher)
                _printerDispatcher.MsgEvent += new PrinterMessageEventHandler(this.ReRouteHandler);
            else
                _Printer.MessageEvent += new PrinterMessageEventHandler(this.ReRouteHandler);

            if (_UseDispatcher)
                _printerDispatcher.Printer.WaitForAnswer = false;
            else
                _Printer.WaitForAnswer = false;

            if (_UseDispatcher)
                _printerDispatcher.Printer.FlushReceiveBuffer();
            else
                _Printer.FlushReceiveBuffer();

            this.StartCommand();
         }

        /// <summary>
        /// Unhooking with a new delegate works because delegates to the same method of the same
        /// instance compare equal. StopCommand then blocks the caller for up to about ten seconds
        /// while the timer winds down.
        /// </summary>
        public void StopPrintJob()
        {
            _bRun = false;
            if (_UseDispatcher)
                _printerDispatcher.MsgEvent -= new PrinterMessageEventHandler(this.ReRouteHandler);
            else
                _Printer.MessageEvent -= new PrinterMessageEventHandler(this.ReRouteHandler);

            this.StopCommand();
        }
        #endregion

        #region abstract Command
        /// <summary>
        /// bearbeite Fehlermeldung vom Printer
        /// </summary>
        /// <param name="sender">Absender</param>
        /// <param name="e">Parameter</param>
        protected virtual void ErrorHandler(object sender, PrinterMessageEventArgs e)
        {
        }

        /// <summary>
        /// bearbeite Printerverhalten vom Printer
        /// </summary>
        /// <param name="sender">Absender</param>
        /// <param name="e">Parameter</param>
        protected virtual void StateHandler(object sender, PrinterMessageEventArgs e)
        {
        }

        /// <summary>
        /// Prozessanstoß: Key z.B. initieren
        /// </summary>
        protected virtual void StartCommand()
        {
        }

        /// <summary>
        /// beende Evereyting
        /// </summary>
        protected virtual void StopCommand()
        {
            Debug.WriteLine("BasicPrinterState:: StopCommand() - Start");
            StopTimerSave();
            Debug.WriteLine("BasicPrinterState:: StopCommand() - Ende");
        }

        /// <summary>
        /// Blocks the calling thread in 100 ms steps until the timer handler has seen the stop
        /// signal and returned, or until the pass limit is reached.
        /// </summary>
        private void StopTimerSave()
        {
            Debug.WriteLine("StopTimerSave() - Start");
            _bfSignalTimerToStopp = 1;
            int iWaits=0;
            while (true) {
                Debug.WriteLine("StopTimerSave() - Waiting");
                Thread.Sleep(100);
                // The post-increment makes the loop break on its 102nd pass, about 10.2 seconds
                // after the call, even if the handshake never completes.
                if (iWaits++>100)
                {
                    break;
                }
                // Both checks are needed: the counter passes 1 only near the end of a handler run,
                // and _InWorkTimer is cleared just after that.
                if (!_InWorkTimer && _bfSignalTimerToStopp > 1)
                {
                    Debug.WriteLine("StopTimerSave() - break");
                    break;
                }
            }
            Debug.WriteLine("StopTimerSave() - Ende");
        }

        #endregion
    }
}
