/*
 * Sends printer commands to one concrete driver chosen through the Type property, which creates a
 * CXoneComm, SmartComm, MarsComm or EasyPrinterComm and moves the message subscription onto it.
 * Callers set Type first and then ComPort, because the port setter hands the port straight to the
 * current driver. Each command method checks for a driver and returns -1 when there is none;
 * otherwise it returns the driver's own result. Driver messages reach MsgEvent subscribers through
 * DeliverMessage. A command the dispatcher refuses raises its own message, with the dispatcher as
 * sender.
 */
using System;

namespace VELSATO.Printer
{
	//Printers
	public class PrinterDispatcher
	{
		#region Declarations
		/// <summary>
		/// Current driver. It stays null until Type is set to one of the four known models, and
		/// every command method tests it first.
		/// </summary>
		private BasicPrinter printer = null;

		/// <summary>
		/// UNKNOWN is the initial value and has no case in the Type setter, so selecting it creates
		/// no driver.
		/// </summary>
		public enum PrinterType { UNKNOWN, SMART, CXone, MARS, EasyPrinter }
		private PrinterType _printerType = PrinterType.UNKNOWN;

		/// <summary>
		/// Port last assigned through ComPort, kept so that the getter can return it.
		/// </summary>
		private VELSATO.Interface.BasicInterface _comPort = null;

		public PrinterDispatcher.PrinterType Type
		{
			get {return _printerType; }
			set
			{
				// Assigning the type already selected does nothing, so the existing driver and its
				// subscription are kept rather than rebuilt.
				if (_printerType != value)
				{
					// The old driver is unhooked before it is replaced. A newly created delegate
					// over the same target and method compares equal, so -= removes the earlier
					// subscription.
					if (printer != null)
					   printer.MessageEvent -= new PrinterMessageEventHandler(DeliverMessage);
					
					_printerType = value;
					switch(_printerType)
					{
						case PrinterType.CXone:
							printer = new CXoneComm();
							break;

						case PrinterType.SMART:
							printer = new SmartComm();
							break;

						case PrinterType.MARS:
							printer = new MarsComm();
							break;

                        case PrinterType.EasyPrinter:
                            printer = new EasyPrinterComm();
                            break;
					}

					// From here on, the new driver's messages are forwarded through DeliverMessage
					// to the MsgEvent subscribers.
					printer.MessageEvent += new PrinterMessageEventHandler(DeliverMessage);
				}

			}
		}

		/// <summary>
		/// Gives access to the driver for calls the dispatcher does not wrap; it is null until Type
		/// is set.
		/// </summary>
		public BasicPrinter Printer      {get { return printer;}}
		public VELSATO.Interface.BasicInterface ComPort  
		{
			get { return _comPort;}
			// Type must be set first, because the port is passed to the current driver; Asyncron
			// is set to false on the port before the driver receives it.
			set 
			{
				_comPort = value;
				_comPort.Asyncron = false;
				printer.ComPort = _comPort;
			}
		}
					
		/// <summary>
		/// Private backing delegate. The custom add and remove on MsgEvent let DeliverMessage and
		/// DoCmdNotSupported raise it from inside the class.
		/// </summary>
		event PrinterMessageEventHandler msgEvent;
		public event PrinterMessageEventHandler  MsgEvent
		{
			add { msgEvent += value; }
			remove { msgEvent -= value; }
		}
		
		/// <summary>
		/// Passes the original sender and arguments through unchanged, so subscribers see the
		/// driver as sender; it does nothing when nobody has subscribed.
		/// </summary>
		private void DeliverMessage(object sender, PrinterMessageEventArgs e)
		{
			if (msgEvent != null) msgEvent(sender, e);
		}


		#endregion
		#region ctor / dtor
		public PrinterDispatcher()
		{
		}

		/// <summary>
		/// Removes the dispatcher's handler from the driver's event when the dispatcher is
		/// finalized.
		/// </summary>
		~PrinterDispatcher()
		{
			if (printer != null)
				printer.MessageEvent -= new PrinterMessageEventHandler(DeliverMessage);
		}
		#endregion
		#region methods

		/// <summary>
		/// Returns an empty string rather than null when no driver exists.
		/// </summary>
		protected string GetComString()
		{
			if (printer == null) return "";
			else return printer.ComString;
		}


		/// <summary>
		/// Return convention for all the wrappers below: -1 means no driver was selected, and any
		/// other value comes from the driver.
		/// </summary>
		public int Open()
		{
			if (printer == null) return -1;
				else return printer.Open();
		}
			

		public int Close()
		{
			if (printer == null) return -1;
			else return printer.Close();
	  }

		/// <summary>
		/// Overload for callers that need only the status code; the version text is read into a
		/// local variable and discarded.
		/// </summary>
		public int GetFirmware()
		{
			string Version = "";
			if (printer == null) return -1;
			else return printer.GetFirmware(ref Version);
		}
		
		public int GetFirmware(ref string Version)
		{
			if (printer == null) return -1;
			else return printer.GetFirmware(ref Version);
		}

		public int DisableFeed()
		{
			if (printer == null) return -1;
			else return printer.DisableFeed();
		}

		public int FeedCardFromFrontSlot()
		{
			if (printer == null) return -1;
			else return printer.FeedCardFromFrontSlot();
		}

		public int FeedCardFromHopper()
		{
			if (printer == null) return -1;
			else return printer.FeedCardFromHopper();
		}
		
		public int AbortFeed()
		{
			if (printer == null) return -1;
			else return printer.AbortFeed();
		}

		public int ExitCard()
		{
			if (printer == null) return -1;
			else return printer.ExitCard();
		}

		public int PrintCard()
		{
			if (printer == null) return -1;
			else return printer.PrintCard();
		}

    public int ReadRfidCardNumber(ref string Data)
    {
      if (printer == null) return -1;
        else return printer.ReadRfidCardNumber(ref Data);
    }

    public int ReadExtRfidCardNumber(ref string Data)
    {
      if (printer == null) return -1;
      else return printer.ReadExtRfidCardNumber(ref Data);
    }

		/// <summary>
		/// Always asks the driver for the data with 0 as the second argument.
		/// </summary>
		public int ReadRfidCardData(ref string Data)
		{
			if (printer == null) return -1;
			else return printer.ReadRfidCardData(ref Data, 0);
		}

		public int ReadMagnetData(MagnetTrack Type, ref string Data)
		{
			if (printer == null) return -1;
			else return printer.ReadMagnetData(Type, ref Data);
		}
		
		public int ResetDirectionDetection()
		{
			if (printer == null) return -1;
			else return printer.ResetDirectionDetection();
		}

		/// <summary>
		/// Status-only overload; the detection text is read into a local variable and discarded.
		/// </summary>
		public int ReadDirectionDetection()
		{
			string Data = "";
			if (printer == null) return -1;
				else return printer.ReadDirectionDetection(ref Data);
		}
			
		public int ReadDirectionDetection(ref string Data)
		{
			if (printer == null) return -1;
			else return printer.ReadDirectionDetection(ref Data);
		}
		
		/// <summary>
		/// Status-only overload; the state byte starts at 0 and is discarded after the call.
		/// </summary>
		public int PrinterState()
		{
			byte State = 0;
			if (printer == null) return -1;
				else return printer.PrinterState(ref State);
		}
			
		public int PrinterState(ref byte State)
		{
			if (printer == null) return -1;
			else return printer.PrinterState(ref State);
		}

		public int PrinterReset1()
		{
			if (printer == null) return -1;
			else return printer.PrinterReset1();
		}

		public int PrinterReset2()
		{
			if (printer == null) return -1;
			else return printer.PrinterReset2();
		}

		/// <summary>
		/// For CXone the call never reaches the driver: a not-supported message is raised and -3 is
		/// returned, which differs from the -1 no-driver code.
		/// </summary>
		public int PrinterReset3()
		{
			if (printer == null) return -1;
			else if (_printerType == PrinterType.CXone)
			{
				DoCmdNotSupported();
				return -3;
			}
			else	
				return printer.PrinterReset3();
		}
			
		public int PrinterReboot()
		{
			if (printer == null) return -1;
			else return printer.PrinterReboot();
		}

		/// <summary>
		/// Steps is passed through unchanged; no range check is made here.
		/// </summary>
		public int MoveCardForward(int Steps)
		{
			if (printer == null) return -1;
			else return printer.MoveCardForward(Steps);
		}

		public int MoveCardBackward(int Steps)
		{
			if (printer == null) return -1;
			else return printer.MoveCardBackward(Steps);
		}
		
		public int SetFactoryCardPositionOffset(int Value)
		{
			if (printer == null) return -1;
			else return printer.SetFactoryCardPositionOffset(Value);
		}

		public int GetFactoryCardPositionOffset(ref int Value)
		{
			if (printer == null) return -1;
			else return printer.GetFactoryCardPositionOffset(ref Value);
		}

		public int SetFactoryReCardPositionOffset(int Value)
		{
			if (printer == null) return -1;
			else return printer.SetFactoryReCardPositionOffset(Value);
		}

		public int GetFactoryReCardPositionOffset(ref int Value)
		{
			if (printer == null) return -1;
			else return printer.GetFactoryReCardPositionOffset(ref Value);
		}

		public int SetPrintEnergy(int Value)
		{
			if (printer == null) return -1;
			else return printer.SetPrintEnergy(Value);
		}
		
		public int SetEraseEnergy(int Value)
		{
			if (printer == null) return -1;
			else return printer.SetEraseEnergy(Value);
		}

		public int GetPrintEnergy(ref int Value)
		{
			if (printer == null) return -1;
			else return printer.GetPrintEnergy(ref Value);
		}

		public int SetFactoryPrintEnergy(int Value)
		{
			if (printer == null) return -1;
			else return printer.SetFactoryPrintEnergy(Value);
		}

		public int GetFactoryPrintEnergy(ref int Value)
		{
			if (printer == null) return -1;
			else return printer.GetFactoryPrintEnergy(ref Value);
		}

		public int SetTemporaryPrintEnergy(int Value)
		{
			if (printer == null) return -1;
			else return printer.SetTemporaryPrintEnergy(Value);
		}

		public int SetChipreaderType(byte Value)
		{
			if (printer == null) return -1;
			else return printer.SetChipreaderType(Value);
		}

		public int GetChipreaderType(ref byte Value)
		{
			if (printer == null) return -1;
			else return printer.GetChipreaderType(ref Value);
		}

		public int SetPrinterDefinitionBits(byte Value)
		{
			if (printer == null) return -1;
			else return printer.SetPrinterDefinitionBits(Value);
		}

		public int GetPrinterDefinitionBits(ref byte Value)
		{
			if (printer == null) return -1;
			else return printer.GetPrinterDefinitionBits(ref Value);
		}

    public int SetPrinterDefinitionBitsExt(byte Value)
    {
      if (printer == null) return -1;
        else return printer.SetPrinterDefinitionBitsExt(Value);
    }

    public int GetPrinterDefinitionBitsExt(ref byte Value)
    {
      if (printer == null) return -1;
        else return printer.GetPrinterDefinitionBitsExt(ref Value);
    }

    public int SetPrinterPositionCorrection(int Value)
		{
			if (printer == null) return -1;
			else return printer.SetPrinterPositionCorrection(Value);
		}

		public int GetPrinterPositionCorrection(ref int Value)
		{
			if (printer == null) return -1;
			else return printer.GetPrinterPositionCorrection(ref Value);
		}

		/// <summary>
		/// The ten-digit form suggested by the parameter name is not checked here; the string goes
		/// to the driver as given.
		/// </summary>
		public int SetPrinterSerialNumber(string SerialNumber10Digit)
		{
			if (printer == null) return -1;
			else return printer.SetPrinterSerialNumber(SerialNumber10Digit);
		}
		
		public int GetPrinterSerialNumber(ref string SerialNumber10Digit)
		{
			if (printer == null) return -1;
			else return printer.GetPrinterSerialNumber(ref SerialNumber10Digit);
		}

		public int SetPrinterMAC(string MacNumber12Digit)
		{
			if (printer == null) return -1;
			else return printer.SetPrinterMAC(MacNumber12Digit);
		}
		
		public int GetPrinterMAC(ref string MacNumber12Digit)
		{
			if (printer == null) return -1;
			else return printer.GetPrinterMAC(ref MacNumber12Digit);
		}

		/// <summary>
		/// The IP, gateway and subnet strings are forwarded without parsing, so any format checking
		/// is left to the driver.
		/// </summary>
		public int SetPrinterIP(string IPString)
		{
			if (printer == null) return -1;
			else return printer.SetPrinterIP(IPString);
		}
		
		public int GetPrinterIP(ref string IPString)
		{
			if (printer == null) return -1;
			else return printer.GetPrinterIP(ref IPString);
		}

		public int SetPrinterGW(string GWString)
		{
			if (printer == null) return -1;
			else return printer.SetPrinterGW(GWString);
		}
		
		public int GetPrinterGW(ref string GWString)
		{
			if (printer == null) return -1;
			else return printer.GetPrinterGW(ref GWString);
		}

		public int SetPrinterSubnetMask(string SubnetMask)
		{
			if (printer == null) return -1;
			else return printer.SetPrinterSubnetMask(SubnetMask);
		}
		
		public int GetPrinterSubnetMask(ref string SubnetMask)
		{
			if (printer == null) return -1;
			else return printer.GetPrinterSubnetMask(ref SubnetMask);
		}

		/// <summary>
		/// StartToPrint defaults to false, so printing starts after the data is sent only when the
		/// caller asks for it.
		/// </summary>
		public int SendPrinterData(ref byte[] bData, int iLen, bool StartToPrint = false)
		{
			if (printer == null) return -1;
				else return printer.SendPrinterData(ref bData, iLen, StartToPrint);
		}

    /// <summary>
    /// Same as the overload above, but also forwards iRecLen to the driver.
    /// </summary>
    public virtual int SendPrinterData(ref byte[] bData, int iLen, int iRecLen, bool StartToPrint = false)
    {
      if (printer == null) return -1;
        else return printer.SendPrinterData(ref bData, iLen, iRecLen, StartToPrint);
    }
    
    /// <summary>
    /// iRecLen is passed by reference, so whatever the driver writes into it reaches the caller.
    /// </summary>
    public virtual int ReadPrinterData(ref byte[] bData, int iLen, ref int iRecLen)
		{
			if (printer == null) return -1;
				else return printer.ReadPrinterData(ref bData, iLen, ref iRecLen);
		}

    public virtual int ReadBuildString()
    {
      if (printer == null) return -1;
        else return printer.ReadBuildString();
    }
    
    /// <summary>
    /// Raises an info message with the NOT_AVAILABLE error code, the dispatcher as sender and null
    /// as the third argument; nothing happens when nobody has subscribed.
    /// </summary>
    private void DoCmdNotSupported()
		{
			if (msgEvent != null)
				msgEvent(this, new PrinterMessageEventArgs(PrinterMessageEventArgs.PrinterMessageType.msgInfo,
					"Printercommand not supported!",  null, 0, (int)BasicPrinter.PrinterError.NOT_AVAILABLE));
		}
		#endregion

    /// <summary>
    /// Forwards Channel to the driver and returns the reading through Value; returns -1 when no
    /// driver is selected.
    /// </summary>
    public virtual int GetAdValue(ref int Value, int Channel)
    {
      if (printer == null) return -1;
      else return printer.GetAdValue(ref Value, Channel);
    }
  }
}
