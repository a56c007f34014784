/*
 * Packages one printer message for event handlers: a message type, text, raw bytes with a count
 * and an error number, all fixed by the constructor, plus an event number that can be set
 * afterwards.
 */
using System;

namespace VELSATO.Printer
{
    public class PrinterMessageEventArgs : EventArgs
    {
        #region Properies
//////////////////////////////////////////////////////////////////////

        private PrinterMessageType _MessageType;
        public PrinterMessageType MessageType
        {
            get { return _MessageType; }
        }

        private string _Message;
        public string Message
        {
            get { return _Message; }
        }

        /// <summary>
        /// Keeps the caller's array reference, so later changes to that array show through here.
        /// </summary>
        private byte[] _Data;
        public byte[] Data
        {
            get { return _Data; }
        }

        /// <summary>
        /// Given separately from Data and never checked against Data.Length.
        /// </summary>
        private int _DataCount;
        public int DataCount
        {
            get { return _DataCount; }
        }

        /// <summary>
        /// The zero initializer is always overwritten by the constructor.
        /// </summary>
        private int _ErrorNumber = 0;
        public int ErrorNumber
        {
            get { return _ErrorNumber; }
        }

        /// <summary>
        /// The only settable property; the constructor leaves it at zero.
        /// </summary>
        private ulong _EventNumber = 0;
        public ulong EventNumber
        {
            get { return _EventNumber; }
            set { _EventNumber = value; }
        }

        #endregion


        #region Methods
//////////////////////////////////////////////////////////////////////
        public PrinterMessageEventArgs(PrinterMessageType tMessageType, string tMessage, 
                                       byte[] tData, int tDataCount, int tErrorNumber)
        {
            _MessageType = tMessageType;
            _Message = tMessage;
            _Data = tData;
            _DataCount = tDataCount;
            _ErrorNumber = tErrorNumber;
        }

        #endregion

        #region Enums
//////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Printer message type
        /// </summary>
        public enum PrinterMessageType
        {
            /// <summary>
            /// Zero is also the enum's default value; the rest count up from 1 to 4.
            /// </summary>
            msgNotDefined = 0,
            msgInfo,
            msgCXone,
            msgSMART,
            msgData
        }

        #endregion
    }
}
