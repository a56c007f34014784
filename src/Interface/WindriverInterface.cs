using System;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;           // --> für DLLImport
using System.Drawing.Printing;
using VELSATO.Printer;							// --> List Printers

namespace VELSATO.Interface
{
	/// <summary>
	/// Talks to a printer through its Windows driver: a device context is checked for the driver
	/// API escape, then a session from dralefen-uapi.dll carries raw send and read calls.
	/// </summary>
	public class WindriverInterface : BasicInterface
	{
		// these defines are native Windows
		private const int QUERYESCSUPPORT = 8;
		private const int ESC_IS_API_CAPABLE = 9001;

		// these are driver API specific
		private const int ERROR_SUCCESS = 0;
		/// <summary>
		/// Negative return codes of this class; driver API failures are shifted by
		/// API_ERROR_OFFSET.
		/// </summary>
		private const int VELSATO_TIMEOUT = -1;
		private const int VELSATO_ERROR = -2;
		private const int VELSATO_PRINTER_ERROR = -3;
		private const int VELSATO_DRIVER_NOTCOMPLIANT = -4;		
		private const int VELSATO_OPENPRINTER_ERROR = -5;		
		private const int VELSATO_REMOTECOMM_ERROR = -6;
		private const int VELSATO_LOCALCOMM_ERROR = -7;
		private const int VELSATO_SPOOLER_NOT_EMPTY = -8;
		private const int VELSATO_REMOTECOMM_IN_USE = -9;
        private const int VELSATO_LOCALCOMM_IN_USE = -10;

        // offset to APi error
		private const int API_ERROR_OFFSET = -2000;

        //
        private Boolean _IsOpen;
        private IntPtr _hPrinterDC;
        private IntPtr _hPrinterSession;
        private System.Threading.Timer _timerReceive;
        /// <summary>
        /// True while a background receive is running; ClosePort waits on it before releasing the
        /// session.
        /// </summary>
        private bool _WaitBusy;


		// Win32 API Stuff
		[DllImport("gdi32.dll")]
		static extern IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData);

		[DllImport("gdi32.dll")]
		static extern bool DeleteDC(IntPtr hdc);

		[DllImport("gdi32.dll")]
		static extern int ExtEscape(IntPtr hdc, int nEscape, int cbInput, ref int InData, int cbOutput, IntPtr lpszOutData);

		// the following are parts of the driver API DLL
		[DllImport("dralefen-uapi.dll")]
		static extern int EnableCommunications(IntPtr hdc, ref IntPtr Session);

		[DllImport("dralefen-uapi.dll")]
		static extern int DisableCommunications(IntPtr Session);

		[DllImport("dralefen-uapi.dll")]
		static extern int SendData(IntPtr Session, byte[] Data, int DataLen);

		[DllImport("dralefen-uapi.dll")]
		static extern int ReadData(IntPtr Session, byte[] Data, int MinDataLen, int DataLen, ref int DataReadLen);


		public WindriverInterface()
		{
			InitializeData();			
		}

		public WindriverInterface(object MyParent)
		{
			InitializeData();			
			Parent = MyParent;
		}

		~WindriverInterface()
        {
            Dispose(false);
		}


		private void InitializeData()
		{
			// initialize local data
			_IsOpen = false;
			_portName = "";
			_hPrinterDC = IntPtr.Zero;
			_hPrinterSession = IntPtr.Zero;
			_timerReceive = null;
		}


        /// <summary>
        /// Runs from Dispose and from the finalizer, so ClosePort must be safe to call on handles
        /// that are already zero.
        /// </summary>
        protected override void Dispose(bool fDisposing)
        {
            base.Dispose(fDisposing);
            ClosePort();
        }


		/// <summary>
		/// Opens the driver session for the printer held in _portName; returns 0 on success, -1
		/// when no name is set, or the code from InitializePrinterDriver.
		/// </summary>
		public override int OpenPort()
		{
			int nRet = 0;			
			try
			{
				if (_portName == "")
				{
					// no Printer found
					this.DoLogging("Port not found! (" + _portName + ")");
					nRet = -1;					
				}

				if (nRet == ERROR_SUCCESS)
				{
					// a session of an earlier OpenPort is released before its handles are replaced
					ClosePort();
					// initialize Printer Driver and open port
					nRet = InitializePrinterDriver(_portName);
					if (nRet == ERROR_SUCCESS)
					{
						// initialize class port data
						_IsOpen = true;
						_mBytesToReceive = 0;
						_mBytesReceivedUntilNow = 0;
						DoLogging("Port opend! (" + _portName + ")");
					}
				}
			}
			catch
			{
				// Error
				this.ClosePort();				
				nRet = VELSATO_ERROR;
			}			
			return nRet;
		}

		public override void ClosePort()
		{					
				// Waits so the session is not disabled while ReceiveDataFromWinDriver is still
				// reading from it; this blocks forever if a read never returns.
				while (_WaitBusy)
				{
					System.Threading.Thread.Sleep(250);
				}
				_IsOpen = false;

				// The session is disabled before the device context it was opened on is deleted.
				if ( _hPrinterSession != System.IntPtr.Zero )
				{
					DisableCommunications( _hPrinterSession );
					_hPrinterSession = System.IntPtr.Zero;
				}
				if (_hPrinterDC != System.IntPtr.Zero)
				{
					DeleteDC(_hPrinterDC);
					_hPrinterDC = System.IntPtr.Zero;
				}			
		}


		/// <summary>
		/// Sends a request and, if the send succeeds, starts an asynchronous read of iBytesToRecv
		/// bytes, or up to a CR when it is -1; the reply arrives through DoDataReceived.
		/// </summary>
		public override int SendWithReceive(byte[] bDataToSend, int iBytesToSend,  int iBytesToRecv)
		{
			int iRetVal = -1;

			if (_IsOpen)
			{
				_mBytesToReceive = iBytesToRecv;
				_mBytesReceivedUntilNow = 0;
				this.mTimeout = false;

				
				// The driver gets a copy of exactly iBytesToSend bytes; bDataToSend must be at
				// least that long or BlockCopy throws outside the try.
				byte[] local = new byte[iBytesToSend];
				Buffer.BlockCopy(bDataToSend, 0, local, 0, iBytesToSend);
				try
				{
					DoLogging("----------------------- UDP SEND ------------------------");
					DoLogging("SEND Recv of " + iBytesToSend.ToString() + " Bytes Started!");
					DoLogging("SEND Recv Hex: " + StringUtils.ConvertDataToHexString(bDataToSend, iBytesToSend));
					DoLogging("SEND Recv Asc: " + StringUtils.ConvertDataToString(bDataToSend, iBytesToSend, true));					
					// set data to Driver port
					iRetVal = SendDataPacket(ref local, iBytesToSend);

					if (iRetVal == 0)
					{
						// Start receiving Thread
						StartReceive();
					}
					DoLogging("SEND Recv Ended!");
					DoLogging("---------------------------------------------------------");
				}
				catch (Exception ex)
				{					
					DoLogging("SEND Recv ended with an exception!");
					DoLogging("ExceptionMsg: " + ex.Message);
					DoLogging("---------------------------------------------------------");
					iRetVal = -1;
				}			
			}
			return iRetVal;
		}

		/// <summary>
		/// iTimeout is not passed on; the call behaves like the overload without it.
		/// </summary>
		public override int SendWithReceive(byte[] bDataToSend, int iBytesToSend, int iBytesToRecv, int iTimeout)
		{
			return SendWithReceive(bDataToSend, iBytesToSend, iBytesToRecv);
		}


		/// <summary>
		/// Sends without waiting for a reply; returns 0 on success and -5 or -1 on failure.
		/// </summary>
		public override int Send(byte[] bDataToSend, int iBytesToSend)
		{
			int iRetVal = -1;
			// clear local data
			_mBytesToReceive = 0;
			_mBytesReceivedUntilNow = 0;			

			if (_IsOpen)
			{
				byte[] local = new byte[iBytesToSend];
				Buffer.BlockCopy(bDataToSend, 0, local, 0, iBytesToSend);
				try
				{
					DoLogging("----------------------- UDP SEND ------------------------");
					DoLogging("SEND of " + iBytesToSend.ToString() + " Bytes Started!");
					DoLogging("SEND Hex: " + StringUtils.ConvertDataToHexString(bDataToSend, iBytesToSend));
					DoLogging("SEND Asc: " + StringUtils.ConvertDataToString(bDataToSend, iBytesToSend, true));										
					// set data to Driver port
					iRetVal = SendDataPacket(ref local, iBytesToSend);
					DoLogging("SEND ended!");
					DoLogging("---------------------------------------------------------");
				}
				catch (Exception ex)
				{
					DoLogging("SEND ended with an exception!");
					DoLogging("ExceptionMsg: " + ex.Message);
					DoLogging("---------------------------------------------------------");
					iRetVal = -1;
				}
				// SendDataPacket returns 0 on success, so this only changes the result when
				// iBytesToSend is 0.
				if (iRetVal == iBytesToSend)
				{
						iRetVal = 0;
				}
			}
			return iRetVal;
		}


		/// <summary>
		/// Returns 0 when SendData reports success and -5 on any other result or on an exception.
		/// </summary>
		private int SendDataPacket(ref byte[] SendBuffer, int iBytesToSend)
		{
			int retVal = 0;

			try
			{
				// set data to Driver port
                retVal = SendData( _hPrinterSession, SendBuffer, iBytesToSend );

                if ( retVal != ERROR_SUCCESS )
				{
					retVal = -5;

					DoLogging("Fehler beim senden: " + retVal.ToString() );
				}
			}
			catch (Exception ex)
			{
				retVal = -5;
				DoLogging("SEND ended with an exception!");
				DoLogging("ExceptionMsg: " + ex.Message);
				DoLogging("---------------------------------------------------------");
			}
			return retVal;
		}


		/// <summary>
		/// Sends the buffer in chunks of 250 bytes with a 1 ms pause between them; only the result
		/// of the last chunk is returned. Example: 600 bytes go as 250, 250 and 100.
		/// </summary>
		private int SendDataPacketParts(ref byte[] SendBuffer, int iBytesToSend)
		{
			int retVal = 0;

			int BytesToSend = iBytesToSend;
			int Offset = 0;

			byte[] Local = new byte[250];
			while (true)
			{
				if (BytesToSend < 250)
				{		// Rest senden
					try
					{
						Buffer.BlockCopy(SendBuffer, Offset, Local, 0, BytesToSend);							
						 retVal = SendData( _hPrinterSession, Local, BytesToSend);						

						if (retVal != ERROR_SUCCESS)
						{
							retVal = -5;

							DoLogging("Fehler beim senden: " + retVal.ToString() );
						}
					}
					catch (Exception ex)
					{
						retVal = -5;
						DoLogging("SEND ended with an exception!");
						DoLogging("ExceptionMsg: " + ex.Message);
						DoLogging("---------------------------------------------------------");
					}

				}
				else
				{
					try
					{
						Buffer.BlockCopy(SendBuffer, Offset, Local, 0, 250);						
                        retVal = SendData(_hPrinterSession, Local, 250);						

						if (retVal != ERROR_SUCCESS)
						{
							retVal = -5;

							DoLogging("Fehler beim senden: " + retVal.ToString() );
						}
					}
					catch (Exception ex)
					{
						retVal = -5; 
						DoLogging("SEND ended with an exception!");
						DoLogging("ExceptionMsg: " + ex.Message);
						DoLogging("---------------------------------------------------------");
					}
				}
				Offset += 250;
				BytesToSend -= 250;

				if (BytesToSend <= 0)
				{
					break;
				}
				Thread.Sleep(1);
			}
			Local = null;
			//
			return retVal;
		}

		//
		protected override bool GetComOpen()
		{
			return _IsOpen;
		}



		/// <summary>
		/// Creates a device context for the named printer, checks that its driver supports the API
		/// escape, and opens a communication session; returns 0, -4, or API_ERROR_OFFSET plus the
		/// API error, and clears both handles on failure.
		/// </summary>
		private int InitializePrinterDriver(string PrinterName)
		{
			// wird aus der der Open-Methode heraus aufgerufen
			// Parameter: Name des regitrierten Windows-Druckers
			int nRet = 0;

			// get device Context 
			// create Printer instance with device context for Windows-Printer
			_hPrinterDC = CreateDC(null, PrinterName, null, IntPtr.Zero);

			// try to validate driver as API capable driver
			int Result = ESC_IS_API_CAPABLE;
			// QUERYESCSUPPORT asks whether the driver handles escape ESC_IS_API_CAPABLE; a result
			// of zero or less means it does not.
			int nRetVal = WindriverInterface.ExtEscape(_hPrinterDC, QUERYESCSUPPORT, Marshal.SizeOf( Result.GetType() ), ref Result, 0, System.IntPtr.Zero);
			if (nRetVal <= 0)
			{								
				// kein passender Windows-Driver gefunden
				DoLogging("No compatible driver found! (" + _portName + ")" );
				nRet = VELSATO_DRIVER_NOTCOMPLIANT;				
			}

			// Printerdriver seems to be OK
			if (nRet == ERROR_SUCCESS)
			{							
				// initialize driver with real printer session
				_hPrinterSession = IntPtr.Zero;
				nRetVal = WindriverInterface.EnableCommunications(_hPrinterDC, ref _hPrinterSession);
				DoLogging("API Result: " + nRetVal.ToString());

				if (nRetVal != ERROR_SUCCESS)
				{
					// create Error from returned API
					nRet = API_ERROR_OFFSET + nRetVal;
				}				
			}
			
			if (nRet != ERROR_SUCCESS)
			{
				// Fehler: Clean-up
				if (_hPrinterDC != IntPtr.Zero)
				{
					DeleteDC(_hPrinterDC);
				}
				_hPrinterDC = IntPtr.Zero;
				_hPrinterSession = IntPtr.Zero;				
			}
			return nRet;
		}


		// receiving functions
		//
		private void StartReceive()
		{
			_WaitBusy = true;
			// A one-shot timer runs the read on a thread-pool thread after 1 ms; _WaitBusy is set
			// first so ClosePort already waits for it.
			_timerReceive = new System.Threading.Timer(this.ReceiveFunc, null, 1, System.Threading.Timeout.Infinite);
		}


		private void ReceiveFunc(object state)
		{
			if (_timerReceive != null)
			{
				_timerReceive.Dispose();
				_timerReceive = null;
			}
			//
			ReceiveDataFromWinDriver();
		}


		/// <summary>
		/// Reads from the driver into RingBuffer until a complete reply can be passed on. A
		/// _mBytesToReceive of -1 means read up to a CR (0x0D); any other value means read exactly
		/// that many bytes. A read error reports a timeout through DoDataReceived.
		/// </summary>
		private int ReceiveDataFromWinDriver()
		{
            int nBytesRead = -1;
			int iRet = 0;
            bool mRepeat = true;

            while ((iRet == 0) && (mRepeat != false))
			{
                if (_mBytesToReceive == -1)
                {
                    // Read any available Data until CR received				
                    byte[] cachedBuffer1 = new byte[4096];
                    // MinDataLen 1 returns as soon as any data is present.
                    iRet = ReadData(_hPrinterSession, cachedBuffer1, 1, 4096, ref nBytesRead);

                    DebugLog(cachedBuffer1);
                    if (iRet == 0)
                    {
                        // Daten im Ringbuffer ablegen
                        iRet = RingBuffer.AddData(cachedBuffer1, nBytesRead);
                    }

                    if (iRet == 0)
                    {
                        // Daten aus dem Ringbuffer lesen
                        byte[] cachedBuffer2 = new byte[4096];
                        // The loop repeats until a CR-terminated block is available in the ring
                        // buffer.
                        int nRead = RingBuffer.ReadDataUntilSeperator(ref cachedBuffer2, 0x0D);
                        if (nRead > 0)
                        {
                            DoDataReceived(-1, nRead, cachedBuffer2, false);
                            mRepeat = false;
                        }
                    }
                    else
                    {
                        // TimeoutFehler den Ringbuffer senden; Teildaten ohne CR verwerfen
                        RingBuffer.FlushBuffer();
                        _mBytesToReceive = 0;
                        DoDataReceived(-1, 0, null, true);
                        mRepeat = false;
                        break;
                    }
                }
                else
                {
                    // Read All Data from Printer
                    if (RingBuffer.DataCount < _mBytesToReceive)
                    {
                        byte[] cachedBuffer1 = new byte[4096];
                        iRet = ReadData(_hPrinterSession, cachedBuffer1, _mBytesToReceive, 4096, ref nBytesRead);

                        DebugLog(cachedBuffer1);

                        if (iRet == 0)
                        {
                            iRet = RingBuffer.AddData(cachedBuffer1, nBytesRead);
                        }
                    }

                    if (iRet == 0)
                    {
                        // Transfer the received data buffer to the parent
                        if (RingBuffer.DataCount >= _mBytesToReceive)
                        {

                            byte[] cachedBuffer2 = new byte[_mBytesToReceive];
                            int nRead = RingBuffer.ReadData(ref cachedBuffer2, _mBytesToReceive);

                            if (nRead == 0)
                            {
                                DoDataReceived(_mBytesToReceive, _mBytesToReceive, cachedBuffer2, false);
                                mRepeat = false;
                            }
                        }
                    }
                    else
                    {
                        // Timeoutfehler den Ringbuffer senden
                        byte[] cachedBuffer2 = new byte[1];
                        _mBytesToReceive = 0;
                        DoDataReceived(-1, 0, cachedBuffer2, true);
                        mRepeat = false;
                        break;

                    }
                }
            }
            // Cleared on every exit path of the loop so ClosePort can go on.
            _WaitBusy = false;
			return iRet;
		}


        private static void DebugLog(byte[] bData)
        {
        }


		//
		// Printer helper functions
		static public List<string> GetInstalledPrinters(bool bfOnlyOnline = true)    // by default only the API capable Online Printers are listed
		{            
			// was list of printer names
			List<string> strPrinters = new List<string>();
			// list of all system printer
			List<string> strAllPrinters = new List<string>();		
			// list of available printer
			List<string> strAvailablePrinters = new List<string>();

	
			try
			{
				foreach (string SystemPrinterName in PrinterSettings.InstalledPrinters)
				{	
					// all printer names
					strAllPrinters.Add(SystemPrinterName);	
				}

				// only API capable printers 
				for (int i = 0; i < strAllPrinters.Count; ++i)
				{
					if (CheckIsEscPrinter(strAllPrinters[i]))
					{
						// add Printer to List
						strAvailablePrinters.Add(strAllPrinters[i]);	
					}
				}

				// only online Printers
				List<string> strOnlinePrinters = WindowsPrinter.GetOnlinePrinters();
				if ( bfOnlyOnline )
				{
					// compare
					strPrinters = CheckOnlinePrinter( strAvailablePrinters, strOnlinePrinters ); // Check offline Printer
				}
				else
				{                    
					strPrinters = strAvailablePrinters;  
				}
			}
			catch
			{
				if (strPrinters != null)
				{
					strPrinters.Clear();
				}
				if (strAllPrinters != null)
				{
					strAllPrinters.Clear();
				}
				if (strAvailablePrinters != null)
				{
					strAvailablePrinters.Clear();
				}
			}		
			return strPrinters;			
		}


		//
		static private List<string> CheckOnlinePrinter(List<string> strEscPrinters, List<string> strOnlinePrinters)
		{
			List<string> strAvailablePrinters = new List<string>();

			for (int i = 0; i < strEscPrinters.Count; ++i)
			{
				for (int j = 0; j < strOnlinePrinters.Count; ++j)
				{
					if (strEscPrinters[i].ToUpper() == strOnlinePrinters[j].ToUpper()) 
					{
						// add Printer to List
						strAvailablePrinters.Add(strEscPrinters[i]);
					}
				}
			}
			return strAvailablePrinters;
		}


		/// <summary>
		/// Opens a temporary device context only to ask for the API escape, and always deletes it
		/// before returning.
		/// </summary>
		static private bool CheckIsEscPrinter(string PrinterName)
		{
			// check if the printer is an ESC capable printer
			bool retVal = false;

			// get device Context 
			// create Printer instance with device context for Windows-Printer
			IntPtr hPrinter = WindriverInterface.CreateDC(null, PrinterName, null, IntPtr.Zero);

			// try to validate driver as API capable driver
			int Result = ESC_IS_API_CAPABLE;
			int nRetVal = WindriverInterface.ExtEscape(hPrinter, QUERYESCSUPPORT, Marshal.SizeOf(Result.GetType()), ref Result, 0, System.IntPtr.Zero);
			if (nRetVal <= 0)
			{
				retVal = false;
			}
			else
			{
				retVal = true;
			}
			WindriverInterface.DeleteDC(hPrinter);
			hPrinter = IntPtr.Zero;

			return retVal;
		}



        /// <summary>
        /// Reads synchronously on the calling thread with the same rules as the asynchronous
        /// receive; iTimeout is not used.
        /// </summary>
        public override int Receive(int iBytesToRecv, int iTimeout = 0)
        {
            int iRetVal = -1;
            if (_IsOpen)
            {
                _mBytesToReceive = iBytesToRecv;
                _mBytesReceivedUntilNow = 0;
                this.mTimeout = false;

                iRetVal = ReceiveDataFromWinDriver();
            }
            return iRetVal;
        }
	}
}
