/*
 * Carries the data of BasicPrinterState.InfoEvent: a message text, the printer function in
 * progress and an optional new window state, all filled in by DoInfo.
 */
namespace VELSATO.Printer
{
    /// <summary>
    /// Argument von BasicPrinterState.InfoEvent
    /// </summary>
    public class InformationEventArgs : System.EventArgs
    {
        #region Member
        private string _msg;
        private PrinterFunc _prnfnc;
        /// <summary>
        /// -1 is the value for no new state, and both the two-argument constructor and DoInfo
        /// default to it. This is the only field that can be changed after construction.
        /// </summary>
        private int _WindowState;
        #endregion

        #region Properties
        /// <summary>
        /// Nachricht
        /// </summary>
        public string Msg
        { get { return _msg; } }

        /// <summary>
        /// momentan abzuarbeitende Funktion
        /// </summary>
        public PrinterFunc Prnfnc
        { get { return _prnfnc; } }

        /// <summary>
        /// neuer Zustand z.B. fürs Winddow
        /// </summary>
        public int WindowState
        {
            get { return _WindowState; }
            set { _WindowState = value; }
        }

        #endregion

        #region ctor
        public InformationEventArgs(string Message, PrinterFunc PFunc)
        {
            _msg = Message;
            _prnfnc = PFunc;
            _WindowState = -1;
        }

        public InformationEventArgs(string Message, PrinterFunc PFunc, int NewWindowState)
        {
            _msg = Message;
            _prnfnc = PFunc;
            _WindowState = NewWindowState;
        }
        #endregion
    }
}
