/*
 * Appends lines to a log file through a StreamWriter that the first LogToFile call creates. The
 * writer is then either kept for later calls or disposed after each line. LogToFile_Date prefixes
 * a time stamp and also sends the line to Trace. StopLogging drops a kept writer, and the next
 * LogToFile opens a new one; this is also how a changed FileName takes effect.
 */
using System;
using System.IO;

using System.Diagnostics;

namespace VELSATO
{
    public class Logger
    {
        #region Enum;
        public enum LogErrors
        {
          /// <summary>
          /// NoFileNameError and FileWriteError both equal -1, so LogToFile returns the same number
          /// in either case.
          /// </summary>
          NoError			        =   0,			//		No Error;
          FileWriteError          =  (-1),			//		FileWrite Error on creation of LogFile;
          NoFileNameError			=  (-1),			//		No file name provided;	
        }
        #endregion
        #region Private Declarations
        private bool _KeepLogFileOpen = true;
        private bool _AppendToLogFile = true;
        private string _FileName;

        private StreamWriter swLogger;
        #endregion


        #region Properties
        public string FileName
        {
            set {_FileName = value;}
            get {return _FileName; }
        }
        public bool KeepLogFileOpen
        {
            set { _KeepLogFileOpen = value;}
            get {return _KeepLogFileOpen;}
        }
        public bool AppendToLogFile
        {
            set { _AppendToLogFile = value; }
            get { return _AppendToLogFile; }
        }
	    #endregion
        #region Methods

        public int LogToFile(string strLogEntry)
        {
            // A FileName that was never set is null and passes this test. The StreamWriter
            // constructor then throws, which is returned as FileWriteError.
            if (_FileName == "") return (int)LogErrors.NoFileNameError;

            try
            {
                if (swLogger == null)
                    swLogger = new StreamWriter(_FileName,_AppendToLogFile);

                swLogger.WriteLine(strLogEntry);

                // With AppendToLogFile false and the file not kept open, every call recreates the
                // file, so only the latest line remains.
                if (!_KeepLogFileOpen)
                {
                    swLogger.Dispose();
                    swLogger = null;
                }

                return (int)LogErrors.NoError;
            }
            catch
            {
                return (int)LogErrors.FileWriteError;
            }
        }
        public int LogToFile_Date(string strLogEntry)
        {
			// DateTime.Now is read once, so all parts come from the same instant.
			DateTime now = DateTime.Now;
			string log = now.ToShortDateString() + "_" +
						now.Hour.ToString("D02") + ":" +
						now.Minute.ToString("D02") + ":" +
						now.Second.ToString("D02")+"."+
						now.Millisecond.ToString("D03")+" :: "+
						strLogEntry;
			Trace.WriteLine(log);
            return LogToFile(log);
        }
        public void StopLogging()
        {
            if (swLogger != null)
            {
                try
                {
                    if (swLogger.BaseStream != null)
                        swLogger.Close();
                }
                catch { }
                swLogger = null;
            }

        }
	    #endregion
    }
}
