/*
 * Drives a card printer over a command channel inherited from BasicPrinter. Most public methods
 * check that _comPort is open, build an escape-prefixed ASCII command in strCommand, send it with
 * DataToSend and, where an answer is expected, decode a fixed number of bytes from bRetData.
 * Printing is staged: callers queue bitmaps, print areas and text, then PrintCard builds one
 * command stream from the print-area and erase header, the rendered image and the text commands,
 * and ends it with a form feed. Images are composed on the shared _PrintDC canvas and reduced to 1
 * bpp through GDI. They are then sent either as ESC Q rows or, for newer firmware on a USB port,
 * as zero-run-packed raw rows. The cached firmware number in _Version selects between those two
 * paths, and Close clears it.
 */
using System;
using System.Security.Permissions;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics;

using VELSATO.Interface;
using VELSATO.Imaging;



namespace VELSATO.Printer
{
    /// <summary>
    /// Holds its own text queue and one reusable 768 x 1150 24-bit canvas. The bitmap queue, the
    /// print-area queue and the erase flags it reads (_ListBitmap, _ListPrintArea,
    /// _PrintWithoutErase, _EdgeErase) are inherited members.
    /// </summary>
    public class EasyPrinterComm : BasicPrinter
    {
        private static int SRCCOPY = 0x00CC0020;     /* dest = source					*/
        /// <summary>
        /// Marks the DIB as uncompressed; CopyToBpp stores it in biCompression.
        /// </summary>
        static uint BI_RGB = 0;
        static uint DIB_RGB_COLORS = 0; /* color table in RGBs					*/

    
        #region "BITMAPINFO"
        /// <summary>
        /// Mirrors the Win32 BITMAPINFOHEADER, 40 bytes (hence biSize = 40 in CopyToBpp), followed
        /// by a colour table with room for 256 entries, so the same struct serves both 1 bpp and 8
        /// bpp DIBs. Sequential layout keeps the field order that CreateDIBSection reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFO
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
            /// <summary>
            /// ByValArray with SizeConst 256 marshals the table inline as 1024 bytes. The array
            /// must hold 256 entries when it is passed, which CopyToBpp ensures by allocating
            /// exactly that many.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public uint[] cols;
        };
        #endregion


        #region "GDI32"

        /// <summary>
        /// Native GDI and user32 entry points, called only from CopyToBpp to turn the composed
        /// canvas into a 1 bpp DIB.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern int DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        public static extern int BitBlt(IntPtr hdcDst, int xDst, int yDst, int w, int h, IntPtr hdcSrc, int xSrc, int ySrc, int rop);

        /// <summary>
        /// Returns a DIB handle and writes the address of its pixel memory to bits. CopyToBpp
        /// passes no DC and no section handle, so the system allocates that memory.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint Usage, out IntPtr bits, IntPtr hSection, uint dwOffset);

        #endregion


        /// <summary>
        /// Print-head width in dots; CreatePrintDCEx pads every row to PH_DOTS / 8 = 96 bytes.
        /// </summary>
        const int PH_DOTS = 768;
        /// <summary>
        /// PH_VISIBLE_DOTS / 7 evaluates to 96 and serves as the upper X bound of full-width erase
        /// areas, which are written as two digits.
        /// </summary>
        const int PH_VISIBLE_DOTS = 672;
        const int PH_PRE_DUMMY_DOTS = 0;
        const int PH_POST_DUMMY_DOTS = 0;

        /// <summary>
        /// Size of the _PrintDC canvas. CARD_HEIGHT is also the reference for flipping Y when
        /// bitmaps are drawn, and the upper clamp in SendPrintArea.
        /// </summary>
        const int CARD_WIDTH = 768;
        const int CARD_HEIGHT = 1150;

        /// <summary>
        /// Y range used by SetPrintArea: it is the default area when no print areas are queued, and
        /// PRINTEND also caps queued ones.
        /// </summary>
        const int PRINTSTART = 0;
        const int PRINTEND = 1400;


        #region "Enumerations"
        /// <summary>
        /// Byte codes for the internal option, translated to and from display names by
        /// GetInternalOptionName and GetInternalOptionValue. 0xff is also the fallback in both
        /// directions.
        /// </summary>
        public enum InternalOptions
        {
            SL032_StrongLink =      0x01,
            TWN3_TAGnology =        0x00,
            FL20_GIGATEK =          0xff
        }

        /// <summary>
        /// Selects the erase command in SendEraseArea: NON_PERMANENT sends L1, PERMANENT sends L2,
        /// CARD_EDGE sends L4, and NONE sends the all-zero L0 form.
        /// </summary>
        public enum EasyAreaEraseType
        {
            NONE,
            NON_PERMANENT,
            PERMANENT,
            CARD_EDGE
        }
        #endregion
        
    
        /// <summary>
        /// Text items queued by AddText; PrintText turns them into printer commands during
        /// PrintCard, and InitPrintData empties the list.
        /// </summary>
        protected List<EasyPrinterText> _ListPrinterText;
        /// <summary>
        /// Firmware number parsed from the hex part of the firmware string. 0 means unknown and
        /// makes CheckPrinterVersion query the printer again.
        /// </summary>
        private int _Version;
    
        /// <summary>
        /// Setting a value above 0 makes CheckPrinterVersion skip the firmware query and use this
        /// value directly.
        /// </summary>
        public int PrinterFirmwareVersion
        {
            get { return _Version; }
            set { _Version = value; }
        }


		public EasyPrinterComm()
            : base()
		{
			_ListPrinterText = new List<EasyPrinterText>();
			// One canvas reused by every CreatePrintDC and CreatePrintDCEx call. Each render
			// paints it white first, so nothing carries over from the previous card.
			_PrintDC = new Bitmap(CARD_WIDTH, CARD_HEIGHT, PixelFormat.Format24bppRgb);
			_Version = 0;
			Trace.WriteLine("#### SetFirmware - Version:  0");
		}



		/// <summary>
		/// Finalizer: empties the text queue and disposes the canvas.
		/// </summary>
		~EasyPrinterComm()
		{
			_ListPrinterText.Clear();
			_ListPrinterText = null;
			_PrintDC.Dispose();
		}
        


		#region "BasicPrinter Interface"
		/// <summary>
		/// Does not touch the port and always returns 0.
		/// </summary>
		public override int Open()
		{
			int RetVal = 0;

			return RetVal;
		}


		/// <summary>
		/// Clearing _Version makes the next PrintCard read the firmware again before it chooses an
		/// image path.
		/// </summary>
		public override int Close()
		{
			_Version = 0;
			return 0;
		}


		/// <summary>
		/// Sends ESC * and waits for a 30-byte answer, which is not decoded here. Returns the
		/// DataToSend status, or -1 when the port is closed.
		/// </summary>
		public override int ReadBuildString()
		{
			if (_comPort != null && _comPort.IsOpen)
			{
				// Flushing before each query keeps leftover bytes from an earlier exchange out of
				// the answer that follows.
				_comPort.FlushBuffer();

				strCommand = "";
				strCommand += ASCII_ESC;
				strCommand += "*";

                return DataToSend(strCommand, strCommand.Length, 30, 0, TIMEOUT_DEFAULT);
			}
			else
				return -1;
		}


		/// <summary>
		/// Nulls and then clears the text entries before the base class resets its own print data;
		/// always returns 0.
		/// </summary>
		public override int InitPrintData()
		{
			for (int i = 0; i < _ListPrinterText.Count; i++)
				_ListPrinterText[i] = null;

			_ListPrinterText.Clear();

			base.InitPrintData();

			return 0;
		}

        
        /// <summary>
        /// Shortcut that queues text in the small font, not right-aligned.
        /// </summary>
        public override int AddText(string strText, uint iPosX, uint iPosY, bool bLandscape, bool bRotate180Degrees)
        {
            return AddText(strText, iPosX, iPosY, bLandscape, bRotate180Degrees, PrinterFonts.Small, false);
        }

		/// <summary>
		/// Only queues the text; nothing is sent until PrintCard. PrintText later writes PosX with
		/// at least two digits and PosY with at least four.
		/// </summary>
		public override int AddText(string strText, uint iPosX, uint iPosY, bool bLandscape, bool bRotate180Degrees, PrinterFonts FontSize, bool RightAligned)
		{
			EasyPrinterText newText = new EasyPrinterText();
			newText.Text = strText;
			newText.PosX = iPosX;
			newText.PosY = iPosY;
			newText.Landscape = bLandscape;
			newText.Rotate180Degrees = bRotate180Degrees;
			newText.FontSize = FontSize;
			newText.RightAligned = RightAligned;
			_ListPrinterText.Add(newText);

			return 0;
		}
        


		/// <summary>
		/// Clamps both bounds to 100..CARD_HEIGHT, then sends ESC d with two four-digit numbers.
		/// For example, From = 50 and To = 2000 become 0100 and 1150. No answer is expected.
		/// </summary>
		public override int SendPrintArea(int From, int To)
		{
			From = (From > CARD_HEIGHT) ? CARD_HEIGHT : (From < 100) ? 100 : From;
			To = (To > CARD_HEIGHT) ? CARD_HEIGHT : (To < 100) ? 100 : To;

			if (_comPort != null && _comPort.IsOpen)
			{
				strCommand = "" + ASCII_ESC + "d" + From.ToString("D4") + To.ToString("D4");
                return DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
			}
			else
				return -1;
		}
        


		/// <summary>
		/// Erases the full width, X 0 to 96. With four int arguments, C# picks the four-parameter
		/// overload over the one whose optional bool would be omitted, so this call sends the L1
		/// form.
		/// </summary>
		public override int SendEraseArea(int From, int To)
		{
			return SendEraseArea(From, To, 0, PH_VISIBLE_DOTS / 7);
		}


		/// <summary>
		/// Builds ESC L1 followed by X(2), Y(4), X(2), Y(4). For FromX 0, FromY 100, ToX 96 and ToY
		/// 1150 the payload is L1000100961150.
		/// </summary>
		public int SendEraseArea(int FromY, int ToY, int FromX, int ToX)
		{
			if (_comPort != null && _comPort.IsOpen)
			{
				strCommand = "" + ASCII_ESC + "L1" + FromX.ToString("D2") + FromY.ToString("D4") + ToX.ToString("D2") + ToY.ToString("D4");
                return DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
			}
			else
				return -1;
		}


		/// <summary>
		/// Same layout as the four-parameter overload; bfPermanent changes the type digit from 1 to
		/// 2. A call has to pass bfPermanent explicitly to reach this overload.
		/// </summary>
		public int SendEraseArea(int FromY, int ToY, int FromX, int ToX, bool bfPermanent = false)
		{
			if (_comPort != null && _comPort.IsOpen)
			{

                if (bfPermanent)
                    strCommand = "" + ASCII_ESC + "L2" + FromX.ToString("D2") + FromY.ToString("D4") + ToX.ToString("D2") + ToY.ToString("D4");
                else
                    strCommand = "" + ASCII_ESC + "L1" + FromX.ToString("D2") + FromY.ToString("D4") + ToX.ToString("D2") + ToY.ToString("D4");

				return DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
			}
			else
				return -1;
		}


		/// <summary>
		/// Maps the erase type to the digit after L. NONE, and any value outside the enum, sends a
		/// zero type digit followed by twelve zero digits for the coordinates.
		/// </summary>
		public int SendEraseArea(int FromY, int ToY, int FromX, int ToX, EasyAreaEraseType EType)
		{
			if (_comPort != null && _comPort.IsOpen)
			{
				switch (EType)
				{
					case EasyAreaEraseType.NON_PERMANENT:
						strCommand = "" + ASCII_ESC + "L1" + FromX.ToString("D2") + FromY.ToString("D4") + ToX.ToString("D2") + ToY.ToString("D4");
						break;

					case EasyAreaEraseType.PERMANENT:
						strCommand = "" + ASCII_ESC + "L2" + FromX.ToString("D2") + FromY.ToString("D4") + ToX.ToString("D2") + ToY.ToString("D4");
						break;

					case EasyAreaEraseType.CARD_EDGE:
						strCommand = "" + ASCII_ESC + "L4" + FromX.ToString("D2") + FromY.ToString("D4") + ToX.ToString("D2") + ToY.ToString("D4");
						break;

					default:
						strCommand = "" + ASCII_ESC + "L0000000000000";
						break;
				}

                return DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
			}
			else
				return -1;
		}


		/// <summary>
		/// Queries the erase setting with ESC L3 plus twelve zeros and expects 13 ASCII bytes back.
		/// Returns 0 on success, -2 if the exchange failed and -1 if the port is closed. The ref
		/// arguments change only on success.
		/// </summary>
		public int GetEraseType(ref bool bPermanentErase, ref int FromY, ref int ToY, ref int FromX, ref int ToX)
		{
			int RetVal = -1;

			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();

				strCommand = "" + ASCII_ESC + "L3000000000000";
				RetVal = DataToSend(strCommand, strCommand.Length, 13, 0, TIMEOUT_DEFAULT);

				if (RetVal == 0)
				{
					// Only an answer beginning with '1' counts as permanent; any other first byte
					// gives false.
					if (bRetData[0] == '1')
						bPermanentErase = true;
					else
						bPermanentErase = false;

					// Each field is decoded by subtracting 0x30 from its ASCII digits, most
					// significant first: bytes 1-2 are FromX, 3-6 FromY, 7-8 ToX and 9-12 ToY. The
					// answer 1000100961150 gives permanent, FromX 0, FromY 100, ToX 96, ToY 1150.
					FromX = (bRetData[2] - 0x30) + (10 * (bRetData[1] - 0x30));
					FromY = (bRetData[6] - 0x30) + (10 * (bRetData[5] - 0x30)) +
							(100 * (bRetData[4] - 0x30)) + (1000 * (bRetData[3] - 0x30));
					ToX = (bRetData[8] - 0x30) + (10 * (bRetData[7] - 0x30));
					ToY = (bRetData[12] - 0x30) + (10 * (bRetData[11] - 0x30)) +
							(100 * (bRetData[10] - 0x30)) + (1000 * (bRetData[9] - 0x30));

					return 0;
				}
				else
					return -2;
			}
			else
				return -1;
		}


		/// <summary>
		/// Sends ESC %M with a digit. BLUE_TYPE_1 and any type not listed fall through to digit 1,
		/// the same digit that GetMaterialType reads back as BLUE_TYPE_1.
		/// </summary>
		public override int SetMaterialType(TrwMaterialType MType)
		{
			if (_comPort != null && _comPort.IsOpen)
			{
				switch (MType)
				{
					case TrwMaterialType.BLACK_TYPE_1:
						strCommand = "" + ASCII_ESC + "%M2";
						break;

					case TrwMaterialType.BLACK_TYPE_2:
						strCommand = "" + ASCII_ESC + "%M3";
						break;

					case TrwMaterialType.HIGH_QUALITY:
						strCommand = "" + ASCII_ESC + "%M4";
						break;

					case TrwMaterialType.HIGH_QUALITY_BT1:
						strCommand = "" + ASCII_ESC + "%M5";
						break;

					default:
						strCommand = "" + ASCII_ESC + "%M1";
						break;
				}

                return DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
			}
			else
				return -1;
		}


		/// <summary>
		/// Reads one ASCII digit and maps 1 to 5 back to the types that SetMaterialType sends. Any
		/// other byte sets UNKNOWN_TYPE and returns -2. If the exchange itself fails, MType is left
		/// as it was and the DataToSend status is returned.
		/// </summary>
		public override int GetMaterialType(ref TrwMaterialType MType)
		{
			int RetVal = 0;

			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();
				strCommand = "" + ASCII_ESC + "%m";
                RetVal = DataToSend(strCommand, strCommand.Length, 1, 0, TIMEOUT_DEFAULT);

				if (RetVal == 0)
				{
					if (bRetData[0] == '1')
						MType = TrwMaterialType.BLUE_TYPE_1;
					else if (bRetData[0] == '2')
						MType = TrwMaterialType.BLACK_TYPE_1;
					else if (bRetData[0] == '3')
						MType = TrwMaterialType.BLACK_TYPE_2;
					else if (bRetData[0] == '4')
						MType = TrwMaterialType.HIGH_QUALITY;
					else if (bRetData[0] == '5')
						MType = TrwMaterialType.HIGH_QUALITY_BT1;
					else
					{
						MType = TrwMaterialType.UNKNOWN_TYPE;
						RetVal = -2;
					}
				}
			}
			else
				RetVal = -1;

			return RetVal;
		}


		/// <summary>
		/// Runs in this order: build the print-area and erase header, check the firmware, add the
		/// image, add the queued text, then add a form feed. The packed image path needs a known
		/// firmware whose low 16 bits are at least 0x0408 and a UsbInterface port; every other case
		/// embeds ESC Q rows in the same command string. Only the status of the final send is
		/// returned.
		/// </summary>
		public override int PrintCard()
		{
			int RetVal = 0;

			if (_comPort != null && _comPort.IsOpen)
			{
				string strCmdExtension = "";
				// The header is built first so that, in the inline path, the erase and print range
				// come before the image and text.
				strCmdExtension = SetPrintArea(strCmdExtension);

				int vers = CheckPrinterVersion();

				// CheckPrinterVersion returns 0 only when _Version is known. For example, a
				// firmware string ending in 00000408 gives 0x408, which passes the >= 0x0408 test.
				if (vers == 0 && ((_Version & 0xffff) >= 0x0408) && (ComPort is UsbInterface))
				{
					string PrinterCmdEx = "";
					string strHdCmd = CreatePrintDCEx(ref PrinterCmdEx);
					// Both strings are empty when CreatePrintDCEx found no queued bitmaps; the
					// card is then still printed with text only.
					if ((PrinterCmdEx == "") && (strHdCmd == ""))
						System.Diagnostics.Debug.WriteLine(this.GetType().Name + ".PrintCard: no image created!");
					else
					{
						// ESC |U followed by the packed data length as four raw bytes, most
						// significant first. A length of 5000 (0x1388) is sent as 0x00 0x00 0x13
						// 0x88.
						string PrinterCmdExLen = "\x1b" + "|U";
						PrinterCmdExLen += (char)((strHdCmd.Length & 0xff000000) >> 24);
						PrinterCmdExLen += (char)((strHdCmd.Length & 0x00ff0000) >> 16);
						PrinterCmdExLen += (char)((strHdCmd.Length & 0x0000ff00) >> 8);
						PrinterCmdExLen += (char)(strHdCmd.Length & 0x000000ff);
						
						// Three separate transmissions whose results are not checked: the %y start
						// line, the length header, then the packed rows. The header from
						// SetPrintArea and the text follow later in strCmdExtension, so in this
						// path they reach the printer after the image.
						DataToSend(PrinterCmdEx, PrinterCmdEx.Length, 0, 0, TIMEOUT_DEFAULT);
						DataToSend(PrinterCmdExLen, PrinterCmdExLen.Length, 0, 0, TIMEOUT_DEFAULT);
						DataToSend(strHdCmd, strHdCmd.Length, 0, 0, TIMEOUT_DEFAULT);
					}
				}
				else
				{
					// Taken for older firmware, non-USB ports or an unknown version: the image is
					// appended to strCmdExtension as uncompressed ESC Q rows.
					strCmdExtension = CreatePrintDC(strCmdExtension);
				}

				strCmdExtension = PrintText(strCmdExtension);

				// Form feed 0x0C ends the job.
				strCmdExtension += (char)0x0c;

				RetVal = DataToSend(strCmdExtension, strCmdExtension.Length, 0, 0, TIMEOUT_DEFAULT);
			}
			else
				RetVal = -1;

			return RetVal;
		}


		/// <summary>
		/// The text is cut or space-padded to exactly 80 characters; a 5-character string, for
		/// example, gets 75 spaces. In auto mode only ESC $D0 is sent and the text is dropped;
		/// otherwise ESC $D1 carries all 80 characters.
		/// </summary>
		public override int SetDisplayContent(bool bAuto, string szDisplayData)
		{
			if (_comPort != null && _comPort.IsOpen)
			{
				string strDisplay = szDisplayData;
				if (strDisplay.Length > 80)
					strDisplay = strDisplay.Substring(0, 80);

				while (strDisplay.Length < 80)
					strDisplay += " ";

				strCommand = "";
				if (bAuto)
					strCommand += ASCII_ESC + "$D0";
				else
					strCommand = strCommand + ASCII_ESC + "$D1" + strDisplay;

                return DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
			}
			else
				return -1;
		}


		/// <summary>
		/// Sends ESC § and reads a 10-byte answer. Data is set whether or not the exchange
		/// succeeded, so callers need to check the return value first.
		/// </summary>
		public override int ReadRfidCardNumber(ref string Data)
		{
			int retVal = -1;

			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();

				strCommand = "" + ASCII_ESC + "§";
                retVal = DataToSend(strCommand, strCommand.Length, 10, 0, TIMEOUT_DEFAULT);
				Data = StringUtils.ConvertDataToString(bRetData, 10, false);

				return retVal;
			}
			else
				return retVal;
		}


		/// <summary>
		/// Requests a variable-length answer (VAR_ANSWER_SIZE) and converts iRetLen bytes instead
		/// of a fixed count. Data is again set regardless of the return value.
		/// </summary>
		public override int ReadExtRfidCardNumber(ref string Data)
		{
			int retVal = -1;

			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();

				strCommand = "" + ASCII_ESC + "+";
                retVal = DataToSend(strCommand, strCommand.Length, VAR_ANSWER_SIZE, 0, TIMEOUT_DEFAULT);
				Data = StringUtils.ConvertDataToString(bRetData, iRetLen, false);

				return retVal;
			}
			else
				return retVal;
		}


		/// <summary>
		/// Reads four ASCII characters and parses them as a 16-bit integer, so an answer of -012
		/// gives -12. Value stays 0 unless parsing succeeds, and an unparseable answer returns -1
		/// even though the exchange worked.
		/// </summary>
		public override int GetPrintEnergyPrintheadCorrectionOffset(ref int Value)
		{
			int retVal = -1;
			string strTmpValue = "";

			Value = 0;

			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();

				strCommand = "" + ASCII_ESC + "$oH";
                retVal = DataToSend(strCommand, strCommand.Length, 4, 0, TIMEOUT_DEFAULT);

				if (retVal == 0)
				{
					strTmpValue = StringUtils.ConvertDataToString(bRetData, 4, false);

					try
					{
						Value = Convert.ToInt16(strTmpValue);
					}

					catch
					{
						Value = 0;
						retVal = -1;
					}
				}

				return retVal;
			}
			else
				return retVal;
		}


		/// <summary>
		/// The step count goes out as two raw bytes, high byte first. Only the low 16 bits are
		/// kept, so 300 (0x012C) becomes 0x01 0x2C, and 65836 wraps to the same two bytes.
		/// </summary>
		public override int MoveCardForward(int iSteps)
		{
			if (_comPort != null && _comPort.IsOpen)
			{
				strCommand = "";
                strCommand = strCommand + ASCII_ESC + "j" + (char)((iSteps & 0xff00) >> 8) + (char)(iSteps & 0xff);

                return DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
			}
			else
				return -1;
		}


		/// <summary>
		/// Same step encoding as MoveCardForward, using the k command.
		/// </summary>
		public override int MoveCardBackward(int iSteps)
		{
			if (_comPort != null && _comPort.IsOpen)
			{
				strCommand = "";
                strCommand = strCommand + ASCII_ESC + "k" + (char)((iSteps & 0xff00) >> 8) + (char)(iSteps & 0xff);

                return DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
			}
			else
				return -1;
		}
        

		/// <summary>
		/// Starts the print-head measurement with ESC A0. Response receives the 10-character answer
		/// only when the exchange succeeded and stays empty otherwise. GetPrintheadState reads '*'
		/// in it as still measuring and '-' as failure.
		/// </summary>
		private int StartPrintHeadMeassurement(ref string Response)
		{
			int retVal = -1;

			Response = "";

			if (_comPort != null && _comPort.IsOpen)
			{

				_comPort.FlushBuffer();

				strCommand = "" + ASCII_ESC + "A0";
                retVal = DataToSend(strCommand, strCommand.Length, 10, 0, TIMEOUT_DEFAULT);

				if (retVal == 0)
					Response = StringUtils.ConvertDataToString(bRetData, 10, false);

				return retVal;
			}
			else
				return retVal;
		}

		/// <summary>
		/// Polls for the result with ESC A1 and fills Response the same way as
		/// StartPrintHeadMeassurement.
		/// </summary>
		private int GetPrintHeadMeassurement(ref string Response)
		{
			int retVal = -1;

			Response = "";
			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();

				strCommand = "" + ASCII_ESC + "A1";
                retVal = DataToSend(strCommand, strCommand.Length, 10, 0, TIMEOUT_DEFAULT);
				if (retVal == 0)
					Response = StringUtils.ConvertDataToString(bRetData, 10, false);

				return retVal;
			}
			else
				return retVal;
		}


		/// <summary>
		/// Clamps Value to 0..100 and sends it with at least three digits, so 7 becomes 007 and 150
		/// becomes 100. No answer is expected.
		/// </summary>
		public int SetEraseTemperatur(int Value)
		{
			int retVal = -1;

			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();

				if (Value > 100)
					Value = 100;

				if (Value < 0)
					Value = 0;

				strCommand = "" + ASCII_ESC + "ö1" + Value.ToString("D03");
                retVal = DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);

				return retVal;
			}
			else
				return retVal;
		}
        

		/// <summary>
		/// Starts the measurement, then polls up to 50 times with 250 ms between polls, about 12.5
		/// s in total. Return codes: -1 start failed, -2 start reported '-', -3 no '*' at start, -4
		/// poll failed, -5 poll reported '-', -6 still measuring after the last poll (State keeps
		/// that answer). The other failures set State to "---------".
		/// </summary>
		public override int GetPrintheadState(ref string State)
		{
			int retVal = -1;

			State = "";

			retVal = StartPrintHeadMeassurement(ref State);
			if (retVal == 0)
			{
				// '-' is checked before '*', so an answer holding both counts as a failure.
				if (State.Contains("-"))
				{
					State = "---------";
					retVal = -2;
				}
				else
				{
					if (State.Contains("*"))
					{
						// Der Printhead wird gemessen. Nun wird auf das Ergebnis gepollt
						for (int i = 0; i < 50; i++)
						{
							retVal = GetPrintHeadMeassurement(ref State);
							if (retVal == 0)
							{
								// The codes -6, -5 and -4 do not end the loop, so a later clean
								// answer can still turn the result into 0.
								if (State.Contains("*"))
								{
									// Noch die Messung des Drucktkopfes
									retVal = -6;
								}
								else
								{
									if (State.Contains("-"))
									{
										State = "---------";
										retVal = -5;
									}
									else
									{
										retVal = 0;
										break;
									}
								}
							}
							else
							{
								State = "---------";
								retVal = -4;
							}

							// The 250 ms pause follows every poll except a successful one, which
							// leaves through the break above.
							System.Threading.Thread.Sleep(250);

						}	// for (int i = 0; i < 50; i++)
					}
					else
					{
						State = "---------";
						retVal = -3;
					}
				}
			}
			else
			{
				State = "---------";
				retVal = -1;
			}

			return retVal;
		}


		/// <summary>
		/// Chains several ESC $§ queries into one transmission and reads the combined answer as one
		/// string. Mode 2 sends T and C and expects 12 bytes; mode 1 sends T, N, B, X, H, K and C
		/// for 59 bytes; any other mode sends the same list without C for 50 bytes. Data is set
		/// even when the exchange fails.
		/// </summary>
		public override int ReadRfidCardData(ref string Data, int Mode = 0)
		{
			int retVal = -1;

			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();

				if (Mode == 2)
				{
					strCommand = "" + ASCII_ESC + "$§T";
					strCommand = strCommand + ASCII_ESC + "$§C";
                    retVal = DataToSend(strCommand, strCommand.Length, 12, 0, TIMEOUT_DEFAULT);
					Data = StringUtils.ConvertDataToString(bRetData, 12, true);
				}
				else if (Mode == 1)
				{
					strCommand = "" + ASCII_ESC + "$§T";
					strCommand = strCommand + ASCII_ESC + "$§N";
					strCommand = strCommand + ASCII_ESC + "$§B";
					strCommand = strCommand + ASCII_ESC + "$§X";
					strCommand = strCommand + ASCII_ESC + "$§H";
					strCommand = strCommand + ASCII_ESC + "$§K";
					strCommand = strCommand + ASCII_ESC + "$§C";

                    retVal = DataToSend(strCommand, strCommand.Length, 59, 0, TIMEOUT_DEFAULT);
					Data = StringUtils.ConvertDataToString(bRetData, 59, true);
				}
				else
				{
					strCommand = "" + ASCII_ESC + "$§T";
					strCommand = strCommand + ASCII_ESC + "$§N";
					strCommand = strCommand + ASCII_ESC + "$§B";
					strCommand = strCommand + ASCII_ESC + "$§X";
					strCommand = strCommand + ASCII_ESC + "$§H";
					strCommand = strCommand + ASCII_ESC + "$§K";

                    retVal = DataToSend(strCommand, strCommand.Length, 50, 0, TIMEOUT_DEFAULT);
					Data = StringUtils.ConvertDataToString(bRetData, 50, true);
				}

				return retVal;
			}
			else
				return retVal;
		}

		/// <summary>
		/// Sends ESC $$A, then the block number and key type as single raw characters, then each
		/// key byte. Returns 0 when the 2-byte answer starts with S, -3 for any other answer, -2
		/// when the exchange fails and -1 when the port is closed.
		/// </summary>
		public override int MifareAuthenticate(byte BlockNumber, byte KeyType, byte[] KeyData)
		{
			int retVal = -1;

			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();
				strCommand = "" + ASCII_ESC + "$$A";
				strCommand = strCommand + (char)BlockNumber;
				strCommand = strCommand + (char)KeyType;
				for (int i = 0; i < KeyData.Length; i++)
					strCommand = strCommand + (char)KeyData[i];
                retVal = DataToSend(strCommand, strCommand.Length, 2, 0, TIMEOUT_DEFAULT);

				if (retVal == 0)
				{
					string Data = StringUtils.ConvertDataToString(bRetData, 2, true);

					if (Data.StartsWith("S"))
						retVal = 0;
					else
						retVal = -3;
				}
				else
					retVal = -2;

			}
			return retVal;
		}

		/// <summary>
		/// On success BlockData is replaced by a new 33-byte array holding the raw answer as
		/// received. Returns -2 when the exchange fails and -1 when the port is closed.
		/// </summary>
		public override int MifareRead(byte BlockNumber, ref byte[] BlockData)
		{
			int retVal = -1;
			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();
				strCommand = "" + ASCII_ESC + "$$R";
				strCommand = strCommand + (char)BlockNumber;
                retVal = DataToSend(strCommand, strCommand.Length, 33, 0, TIMEOUT_DEFAULT);
				if (retVal == 0)
				{
					BlockData = new byte[33];
					System.Buffer.BlockCopy(bRetData, 0, BlockData, 0, 33);
					retVal = 0;
				}
				else
					retVal = -2;
			}
			return retVal;
		}

		/// <summary>
		/// Sends the block number and then every byte of BlockData raw; the length is not checked
		/// here. The result codes match those of MifareAuthenticate.
		/// </summary>
		public override int MifareWrite(byte BlockNumber, byte[] BlockData)
		{
			int retVal = -1;
			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();
				strCommand = "" + ASCII_ESC + "$$W";
				strCommand = strCommand + (char)BlockNumber;
				for (int i = 0; i < BlockData.Length; i++)
					strCommand = strCommand + (char)BlockData[i];
                retVal = DataToSend(strCommand, strCommand.Length, 2, 0, TIMEOUT_DEFAULT);
				if (retVal == 0)
				{
					string Data = StringUtils.ConvertDataToString(bRetData, 2, true);

					if (Data.StartsWith("S"))
						retVal = 0;
					else
						retVal = -3;
				}
				else
					retVal = -2;
			}
			return retVal;
		}
		/// <summary>
		/// Expects 17 bytes: a leading S, then a length code compared with the numbers 8 and 14,
		/// not with digit characters. Code 8 takes the UID from characters 8 to 15 and code 14 from
		/// characters 2 to 9. Other codes give -4, a missing S gives -3 and a failed exchange gives
		/// -2.
		/// </summary>
		public override int MifareUid(ref string UidData)
		{
			int retVal = -1;
			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();
				strCommand = "" + ASCII_ESC + "$$U";
                retVal = DataToSend(strCommand, strCommand.Length, 17, 0, TIMEOUT_DEFAULT);
				if (retVal == 0)
				{
					byte[] Data = new byte[17];
					System.Buffer.BlockCopy(bRetData, 0, Data, 0, 17);

					string s = StringUtils.ByteArrayToString(Data);
					if (s[0] == 'S')
					{
						if (s[1] == 8)
						{
							UidData = s.Substring(8, 8);
							retVal = 0;
						}
						else if (s[1] == 14)
						{
							UidData = s.Substring(2, 8);
							retVal = 0;
						}
						else
						{
							UidData = "";
							retVal = -4;
						}

					}
					else
					{
						UidData = "";
						retVal = -3;
					}

				}
				else
					retVal = -2;
			}
			return retVal;
		}


		/// <summary>
		/// STACK_CARD sends %K1; every other mode sends %K0.
		/// </summary>
		public int SetCardCollecterMode(CollecterMode Mode)
		{
			if (_comPort != null && _comPort.IsOpen)
			{
				strCommand = "";

				switch (Mode)
				{
					case CollecterMode.STACK_CARD:
						strCommand = "" + ASCII_ESC + "%K1";
						break;

					default:
						strCommand = "" + ASCII_ESC + "%K0";
						break;
				}

                return DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
			}
			else
				return -1;
		}

		/// <summary>
		/// Sends ESC B and expects no answer; returns -1 when the port is closed.
		/// </summary>
		public int ToggleCardPeripherialPosition()
        {
            if (_comPort != null && _comPort.IsOpen)
            { 
				strCommand = "" + ASCII_ESC + "B";
                return DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
            }
            else
                return -1;
        }

        /// <summary>
        /// The three counter reads share one pattern: an 11-byte answer whose first 10 bytes become
        /// Data, which is set whether or not the exchange succeeded.
        /// </summary>
        public override int ReadCleaningCounter(ref string Data)
        {
            int retVal = -1;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                strCommand = "" + ASCII_ESC + "%CG";

                retVal = DataToSend(strCommand, strCommand.Length, 11, 0, TIMEOUT_DEFAULT);
                Data = StringUtils.ConvertDataToString(bRetData, 10, false);

                return retVal;
            }
            else
                return retVal;
        }


        public override int ReadPrinterCounter(ref string Data)
        {
            int retVal = -1;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                strCommand = "" + ASCII_ESC + "%Cp";

                retVal = DataToSend(strCommand, strCommand.Length, 11, 0, TIMEOUT_DEFAULT);
                Data = StringUtils.ConvertDataToString(bRetData, 10, false);

                return retVal;
            }
            else
                return retVal;
        }


        public override int ReadPrintheadCounter(ref string Data)
        {
            int retVal = -1;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                strCommand = "" + ASCII_ESC + "%Ch";

                retVal = DataToSend(strCommand, strCommand.Length, 11, 0, TIMEOUT_DEFAULT);
                Data = StringUtils.ConvertDataToString(bRetData, 10, false);

                return retVal;
            }
            else
                return retVal;
        }


        /// <summary>
        /// Reset commands expect no answer, so the status comes from DataToSend alone.
        /// </summary>
        public override int ResetAllCounters()
        {
            int retVal = -1;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                strCommand = "" + ASCII_ESC + "%CA";

                retVal = DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
                return retVal;
            }
            else
                return retVal;
        }


		public override int ResetPrintheadCounter()
		{
			int retVal = -1;

			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();
				strCommand = "" + ASCII_ESC + "%CH";

                retVal = DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
                return retVal;
			}
			else
				return retVal;
		}
        
        #region "Sensors"
        /// <summary>
        /// The 2000-byte answer is read as 400 ASCII fields of five characters each. Only the first
        /// Data.Length values are filled, at most 400, and a field that does not parse as a 16-bit
        /// number becomes 0. Data keeps its old contents when the exchange fails.
        /// </summary>
        public int ReadSensorBuffer(ref short[] Data)
        {
            int retVal = -1;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                strCommand = "" + ASCII_ESC + "%SB";

                retVal = DataToSend(strCommand, strCommand.Length, 2000, 0, TIMEOUT_DEFAULT);

                if (retVal == 0)
                {
                    int bufPos = 0;

                    for (int dataPos = 0; dataPos < 400; dataPos++)
                    {
                        if (dataPos < Data.Length)
                        {
                            string strTmpData = "";
                            for (int i = 0; i < 5; i++)
                            {
                                // bufPos advances five bytes per value, so value n starts at byte
                                // 5n; value 3, for example, is read from bytes 15 to 19.
                                strTmpData += (char)bRetData[bufPos++];
                            }

                            try
                            {
                                Data[dataPos] = Convert.ToInt16(strTmpData);
                            }

                            catch 
                            {
                                Data[dataPos] = 0;
                            }
                        }
                    }
                }
            }

            return retVal;
        }


        /// <summary>
        /// Runs the same exchange without decoding the answer and returns only the status.
        /// </summary>
        public int ReadSensorBuffer()
        {
            int retVal = -1;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                strCommand = "" + ASCII_ESC + "%SB";

                retVal = DataToSend(strCommand, strCommand.Length, 2000, 0, TIMEOUT_DEFAULT);
            }

            return retVal;
        }

        
        /// <summary>
        /// Parses one five-character field. On a failed exchange Data is left as passed in; on an
        /// unparseable field it becomes 0.
        /// </summary>
        public int ReadSensorValue(ref short Data)
        {
            int retVal = -1;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                strCommand = "" + ASCII_ESC + "%SA";

                retVal = DataToSend(strCommand, strCommand.Length, 5, 0, TIMEOUT_DEFAULT);

                if (retVal == 0)
                {
                    string strTmpData = "";

                    for (int i = 0; i < 5; i++)
                    {
                        strTmpData += (char)bRetData[i];
                    }

                    try
                    {
                        Data = Convert.ToInt16(strTmpData);
                    }

                    catch
                    {
                        Data = 0;
                    }
                }
            }

            return retVal;
        }


        public int ReadSensorValue()
        {
            int retVal = -1;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                strCommand = "" + ASCII_ESC + "%SA";

                retVal = DataToSend(strCommand, strCommand.Length, 5, 0, TIMEOUT_DEFAULT);
            }

            return retVal;
        }


        /// <summary>
        /// Reads eight five-character fields from a 41-byte answer, using the same filling and
        /// parse rules as ReadSensorBuffer.
        /// </summary>
        public int ReadSensorAreas(ref short[] Data)
        {
            int retVal = -1;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                strCommand = "" + ASCII_ESC + "%SD";

                retVal = DataToSend(strCommand, strCommand.Length, 41, 0, TIMEOUT_DEFAULT);

                if (retVal == 0)
                {
                    int bufPos = 0;
                    
                    for (int dataPos = 0; dataPos < 8; dataPos++)
                    {
                        if (dataPos < Data.Length)
                        {
                            string strTmpData = "";
                            for (int i = 0; i < 5; i++)
                            {
                                strTmpData += (char)bRetData[bufPos++];
                            }

                            try
                            {
                                Data[dataPos] = Convert.ToInt16(strTmpData);
                            }

                            catch
                            {
                                Data[dataPos] = 0;
                            }
                        }
                    }
                }
            }

            return retVal;
        }


        /// <summary>
        /// Reads two five-character fields from an 11-byte answer, using the same rules.
        /// </summary>
        public int ReadSensorBorders(ref short[] Data)
        {
            int retVal = -1;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();
                strCommand = "" + ASCII_ESC + "%SC";

                retVal = DataToSend(strCommand, strCommand.Length, 11, 0, TIMEOUT_DEFAULT);

                if (retVal == 0)
                {
                    int bufPos = 0;

                    for (int dataPos = 0; dataPos < 2; dataPos++)
                    {
                        if (dataPos < Data.Length)
                        {
                            string strTmpData = "";
                            for (int i = 0; i < 5; i++)
                            {
                                strTmpData += (char)bRetData[bufPos++];
                            }

                            try
                            {
                                Data[dataPos] = Convert.ToInt16(strTmpData);
                            }

                            catch
                            {
                                Data[dataPos] = 0;
                            }
                        }
                    }
                }
            }

            return retVal;
        }
        #endregion
        

		/// <summary>
		/// Turns an option byte into its enum name with underscores replaced by spaces. Any
		/// unlisted byte, as well as 0xff itself, yields FL20 GIGATEK.
		/// </summary>
		public override string GetInternalOptionName(byte bOption)
		{
			string strRetVal = "";

			switch (bOption)
			{
				case (byte)InternalOptions.SL032_StrongLink:
					strRetVal = InternalOptions.SL032_StrongLink.ToString().Replace("_", " ");
					break;

				case (byte)InternalOptions.TWN3_TAGnology:
					strRetVal = InternalOptions.TWN3_TAGnology.ToString().Replace("_", " ");
					break;

				case (byte)InternalOptions.FL20_GIGATEK:
				default:
					strRetVal = InternalOptions.FL20_GIGATEK.ToString().Replace("_", " ");
					break;
			}

			return strRetVal;
		}

		/// <summary>
		/// Inverse of GetInternalOptionName: the strings must match those names exactly, case
		/// included, and anything else maps to 0xff.
		/// </summary>
		public override byte GetInternalOptionValue(string Option)
		{
			byte bRetVal = 0xff;

			switch (Option)
			{
				case "SL032 StrongLink":
					bRetVal = (byte)InternalOptions.SL032_StrongLink;
					break;
				case "TWN3 TAGnology":
					bRetVal = (byte)InternalOptions.TWN3_TAGnology;
					break;
				default:
					bRetVal = (byte)InternalOptions.FL20_GIGATEK;
					break;
			}

			return bRetVal;
		}

		/// <summary>
		/// Enum.GetNames lists the names in order of their values, giving TWN3 TAGnology, SL032
		/// StrongLink, FL20 GIGATEK. Each of these strings is accepted by GetInternalOptionValue.
		/// </summary>
		public override string[] GetInternalOptions()
		{
			string[] strRetVal = Enum.GetNames(typeof(InternalOptions));

			for (int i = 0; i < strRetVal.Length; i++)
			{
				strRetVal[i] = strRetVal[i].Replace("_", " ");
			}

			return strRetVal;
		}
        
		/// <summary>
		/// Sends ESC # and converts a 9-byte answer; Data is set regardless of the result.
		/// </summary>
		public override int ReadDirectionDetection(ref string Data)
		{
			int retVal = -1;

			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.FlushBuffer();

				strCommand = "" + ASCII_ESC + "#";
                retVal = DataToSend(strCommand, strCommand.Length, 9, 0, TIMEOUT_DEFAULT);
				Data = StringUtils.ConvertDataToString(bRetData, 9, false);

				return retVal;
			}
			else
				return retVal;
		}


		/// <summary>
		/// Switching on sends ESC %T, and switching off sends the longer ESC %EPS3_AUX_MODE_OFF
		/// text. No answer is expected in either case.
		/// </summary>
		public override int TransparentMode(bool bOn)
		{
			if (_comPort != null && _comPort.IsOpen)
			{
				strCommand = "";
				if (bOn)
					strCommand += ASCII_ESC + "%T";
				else
					strCommand += ASCII_ESC + "%EPS3_AUX_MODE_OFF";

                return DataToSend(strCommand, strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
			}
			else
				return -1;
		}
        
        
        #endregion
        #region "CreatePrintDC"
        
        /// <summary>
        /// Puts b in bits 0-7, r in bits 8-15 and g in bits 16-23. Every caller passes three equal
        /// values, so the channel order has no effect on the palette.
        /// </summary>
        uint MAKERGB(int r, int g, int b)
        {
            return (uint)(((byte)(b) | ((ushort)((byte)(r)) << 8)) | (((uint)(byte)(g)) << 16));
        }

        /// <summary>
        /// Converts a bitmap to a 1 or 8 bpp GDI bitmap, and returns an empty 1 x 1 bitmap for any
        /// other depth. The caller owns the returned bitmap, and the source bitmap is left
        /// unchanged.
        /// </summary>
        Bitmap CopyToBpp(Bitmap b, int bpp)
        {
            if (bpp != 1 && bpp != 8)
                return new Bitmap(1, 1);

            int w = b.Width; 
            int h = b.Height;

            // Create Bitmap with destination bpp ...
            IntPtr hbm_source = b.GetHbitmap();
            BITMAPINFO bmi = new BITMAPINFO();

            bmi.biSize = 40;
            bmi.biWidth = w;
            bmi.biHeight = h;
            bmi.biPlanes = 1;
            bmi.biBitCount = (short)bpp;
            bmi.biCompression = BI_RGB;
            // Row bytes are rounded up to whole bytes for 1 bpp: a width of 100 gives 104 / 8 = 13
            // bytes per row, multiplied by h.
            bmi.biSizeImage = (uint)(((w + 7) & 0xFFFFFFF8) * h / 8);
            bmi.biXPelsPerMeter = 1000000;
            bmi.biYPelsPerMeter = 1000000;

            // 2 palette entries for 1 bpp, 256 for 8 bpp.
            uint ncols = (uint)1 << bpp;
            bmi.biClrUsed = ncols;
            bmi.biClrImportant = ncols;
            bmi.cols = new uint[256];

            // For 1 bpp, index 0 is black and index 1 white; CreatePrintDC later inverts the bytes
            // so that black pixels become set bits.
            if (bpp == 1)
            {
                bmi.cols[0] = MAKERGB(0, 0, 0);
                bmi.cols[1] = MAKERGB(255, 255, 255);
            }
            else
                for (int i = 0; i < ncols; i++)
                    bmi.cols[i] = MAKERGB(i, i, i);

            IntPtr pixptr;
            // Passing no DC works with DIB_RGB_COLORS, because the colour table holds explicit RGB
            // values.
            IntPtr hbm_dest = CreateDIBSection (IntPtr.Zero, ref bmi, DIB_RGB_COLORS, out pixptr, IntPtr.Zero, 0);

            // Copy the pixels ...
            IntPtr dc = GetDC(IntPtr.Zero);
            // Both memory DCs are made compatible with the screen DC. Selecting each bitmap into
            // its own DC lets BitBlt copy between them, and GDI maps every source colour onto the
            // destination palette during that copy.
            IntPtr sdc = CreateCompatibleDC(dc);
            
            SelectObject(sdc, hbm_source);

            IntPtr ddc = CreateCompatibleDC(dc);
            SelectObject(ddc, hbm_dest);

            BitBlt(ddc, 0, 0, w, h, sdc, 0, 0, SRCCOPY);

            // Image.FromHbitmap makes a managed copy, which is why hbm_dest can be deleted below.
            Bitmap newBmp = Image.FromHbitmap(hbm_dest);

            // Cleanup ...
            DeleteDC(sdc);
            DeleteDC(ddc);
            ReleaseDC(IntPtr.Zero, dc);
            DeleteObject(hbm_source);
            DeleteObject(hbm_dest);
            
            return newBmp;
        }

        /// <summary>
        /// Builds the inline image commands. It draws every queued bitmap on the cleared canvas,
        /// crops to their combined extent, and reduces the result to 1 bpp. It then appends an ESC
        /// %y start line plus one ESC Q command per row. With no queued bitmaps strCommand is
        /// returned unchanged.
        /// </summary>
        public override string CreatePrintDC(string strCommand)
        {

            if (_ListBitmap.Count == 0)
                return strCommand;

            // Start values for the extent search: the first bitmap with PosY below 999 sets
            // uiMinY, and uiMaxY only grows from 100.
            uint uiMinY = 999;
            uint uiMaxY = 100;
            uint uiMaxX = 0;

            Graphics g = Graphics.FromImage(_PrintDC);
            // SourceCopy replaces pixels instead of blending them, so the white fill and each
            // drawn bitmap overwrite whatever is under them.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.FillRectangle(Brushes.White, 0, 0, _PrintDC.Width, _PrintDC.Height);

            for (int i = 0; i < _ListBitmap.Count; i++)
            {
                BasicPrinterBitmap bitmap = _ListBitmap[i];

                if (bitmap.PosY < uiMinY)
                    uiMinY = bitmap.PosY;

                if (bitmap.PosY + bitmap.Height > uiMaxY)
                    uiMaxY = bitmap.PosY + bitmap.Height;

                // PosX and Width count bytes of eight dots, so a bitmap at PosX 10 with Width 20
                // reaches dot 240.
                if (bitmap.PosX * 8 + (bitmap.Width * 8) > uiMaxX)
                    uiMaxX = bitmap.PosX * 8 + (bitmap.Width * 8);

                Bitmap tmpBitmap = ImageSizer.ResizeImageBySize(
                                        bitmap.Bitmap,
                                        (int)bitmap.Height, (int)bitmap.Width * 8);

                // Rotate180FlipX amounts to a vertical flip; together with the Y mapping below, it
                // stores the card bottom-up on the canvas.
                tmpBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);

                Dither dither = new Dither();
                Bitmap tmpBitmap2;
                if (bitmap.Dither != Ditheringalgorithm.Dither_None)
                    tmpBitmap2 = dither.Dithering(tmpBitmap, bitmap.Dither);
                else
                    tmpBitmap2 = tmpBitmap.Clone(new Rectangle(0, 0, tmpBitmap.Width, tmpBitmap.Height), tmpBitmap.PixelFormat);

                dither = null;

                tmpBitmap.Dispose();

                // Y is counted from the canvas bottom: a bitmap with PosY 200 and Height 300 is
                // drawn on rows 650 to 949.
                g.DrawImage(tmpBitmap2, bitmap.PosX * 8, CARD_HEIGHT - bitmap.Height - bitmap.PosY);

                tmpBitmap2.Dispose();

            }
            g.Dispose();

            strCommand = strCommand + ASCII_ESC + "%y" + uiMinY.ToString("D4");
            
            // Extents of 768 dots or more are set to the canvas width of 768.
            if (uiMaxX > _PrintDC.Width - 1)
                uiMaxX = (uint)_PrintDC.Width;

            // Continuing the example, uiMinY 200 and uiMaxY 500 give a 300-row crop starting at
            // canvas row 1150 - 500 = 650. The height cap keeps the crop inside the canvas.
            uint uiHeight = uiMaxY - uiMinY;
            if (uiHeight > (_PrintDC.Height - uiMinY) - 1)
                uiHeight = (uint)_PrintDC.Height - uiMinY - 1;

            Bitmap printBmp = _PrintDC.Clone(new Rectangle(0,
                                CARD_HEIGHT - (int)uiMaxY,
                                (int)uiMaxX,
                                (int)uiHeight), _PrintDC.PixelFormat);


            // ReadBmp2ByteArray reads this 1 bpp copy, at eight pixels per byte.
            Bitmap monochromeBitmap = CopyToBpp(printBmp, 1);
            printBmp.Dispose();

            byte[] inputBuffer = null;
            int width = 0;
            int height = 0;
            int stride = 0;
            BitmapReader.ReadBmp2ByteArray(monochromeBitmap, ref inputBuffer, ref width, ref height, ref stride);

            int value = 0;
            string strLine = "";
            for (int h = 0; h < height; h++)
            {
                // Each row is ESC Q, then width / 8 as one character, then the row bytes inverted
                // so that black pixels (palette index 0) become set bits.
                strLine = "" + ASCII_ESC + "Q" + (char)(width / 8);
                for (int w = 0; w < width / 8; w++)
                    strLine += (char)~inputBuffer[value++];

                strCommand += strLine;

                //Make Sure that always all 4 Byte are send 
                while (value % 4 != 0)
                    value++;
            }

            monochromeBitmap.Dispose();

            return strCommand;

        }


        /// <summary>
        /// Builds the packed image for the USB path in PrintCard, using the same rendering and
        /// cropping as CreatePrintDC. PrinterCmdEx receives only the ESC %y start line. The
        /// returned string holds the raw rows, each padded with zero bytes to 96 bytes and then
        /// packed by ZipData. Both strings are empty when no bitmap is queued.
        /// </summary>
        public string CreatePrintDCEx(ref string PrinterCmdEx)
        {
            string strCommand = "";
            PrinterCmdEx = "";
            if (_ListBitmap.Count == 0)
                return strCommand;

            uint uiMinY = 999;
            uint uiMaxY = 100;
            uint uiMaxX = 0;

            Graphics g = Graphics.FromImage(_PrintDC);
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.FillRectangle(Brushes.White, 0, 0, _PrintDC.Width, _PrintDC.Height);

            for (int i = 0; i < _ListBitmap.Count; i++)
            {
                BasicPrinterBitmap bitmap = _ListBitmap[i];

                if (bitmap.PosY < uiMinY)
                    uiMinY = bitmap.PosY;

                if (bitmap.PosY + bitmap.Height > uiMaxY)
                    uiMaxY = bitmap.PosY + bitmap.Height;

                if (bitmap.PosX * 8 + (bitmap.Width * 8) > uiMaxX)
                    uiMaxX = bitmap.PosX * 8 + (bitmap.Width * 8);

                Bitmap tmpBitmap = ImageSizer.ResizeImageBySize(
                                        bitmap.Bitmap,
                                        (int)bitmap.Height, (int)bitmap.Width * 8);

                tmpBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);

                Dither dither = new Dither();
                Bitmap tmpBitmap2;
                if (bitmap.Dither != Ditheringalgorithm.Dither_None)
                    tmpBitmap2 = dither.Dithering(tmpBitmap, bitmap.Dither);
                else
                    tmpBitmap2 = tmpBitmap.Clone(new Rectangle(0, 0, tmpBitmap.Width, tmpBitmap.Height), tmpBitmap.PixelFormat);

                dither = null;

                tmpBitmap.Dispose();

                g.DrawImage(tmpBitmap2, bitmap.PosX * 8, CARD_HEIGHT - bitmap.Height - bitmap.PosY);

                tmpBitmap2.Dispose();

            }
            g.Dispose();

            PrinterCmdEx = PrinterCmdEx + ASCII_ESC + "%y" + uiMinY.ToString("D4");

            if (uiMaxX > _PrintDC.Width - 1)
                uiMaxX = (uint)_PrintDC.Width;

            uint uiHeight = uiMaxY - uiMinY;
            if (uiHeight > (_PrintDC.Height - uiMinY) - 1)
                uiHeight = (uint)_PrintDC.Height - uiMinY - 1;

            Bitmap printBmp = _PrintDC.Clone(new Rectangle(0,
                                CARD_HEIGHT - (int)uiMaxY,
                                (int)uiMaxX,
                                (int)uiHeight), _PrintDC.PixelFormat);


            Bitmap monochromeBitmap = CopyToBpp(printBmp, 1);
            printBmp.Dispose();

            byte[] inputBuffer = null;
            int width = 0;
            int height = 0;
            int stride = 0;
            BitmapReader.ReadBmp2ByteArray(monochromeBitmap, ref inputBuffer, ref width, ref height, ref stride);

            int value = 0;
            byte Bw;
            string strLine = "";
            for (int h = 0; h < height; h++)
            {
                strLine = "";
                for (int w = 0; w < width / 8; w++)
                {
                    // Masking with 0xFF keeps each inverted byte in the range 0..255, so every
                    // character carries exactly one byte.
                    Bw = (byte)((~inputBuffer[value++]) & 0x00FF);
                    strLine += (char)Bw;
                }
				// Padding gives every row the full head width of 96 bytes. A 40-byte row gets 56
				// zero bytes, which ZipData can pack into three.
				while (strLine.Length < PH_DOTS / 8)
					strLine += (char)0x00;

                strCommand += strLine;

				//Make Sure that always all 4 Byte are send 
				while (value % 4 != 0)
					value++;
            }

            monochromeBitmap.Dispose();

            // Packing runs only after all rows are padded, so a run of zeros may span row
            // boundaries.
            ZipData(ref strCommand);

            return strCommand;
        }


        /// <summary>
        /// Replaces every run of 0x00 characters with 0x00 followed by the run length minus one as
        /// two bytes, high byte first. For example, A B 0 0 0 C becomes A B 0 0x00 0x02 C, while a
        /// single zero grows to three bytes. All other characters pass through unchanged.
        /// </summary>
        private void ZipData(ref string strCommand)
        {
            char ZipChar = (char)0x00;

            int iPos = 0;
            int iStart = -1;
            int iEnd = -1;

            // Suche start 2 Zeichen
            while (iPos <= strCommand.Length)
            {
                // iStart stays -1 outside a run, so the first zero after other data opens a new
                // run. The loop runs one step past the end so that a run reaching the last
                // character is closed too.
                if (iPos < strCommand.Length && strCommand[iPos] == ZipChar && iStart < 0)
                {
                    iStart = iPos;
                }

                // A run ends at the first non-zero byte, at the end of the data, or once it passes
                // 0xEFFF bytes so that the count fits in two bytes.
                if (((iStart != -1) && (iPos == strCommand.Length || strCommand[iPos] != ZipChar)) ||
                    ((iStart != -1) && ((iPos - iStart) > 0xefff)))
                {
                    iEnd = iPos;
                    strCommand = strCommand.Remove(iStart, iEnd - iStart);

                    string s = "";
                    s += ZipChar;
                    s += (char)(((iEnd - iStart - 1) & 0xff00) >> 8);
                    s += (char)((iEnd - iStart - 1) & 0xff);

                    strCommand = strCommand.Insert(iStart, s);
                    // iPos moves to the low count byte, and the iPos++ below steps past it. This
                    // way the inserted count bytes, which may themselves be zero, are never read
                    // as a new run.
                    iPos = iStart + 2;
                    iStart = -1;
                    iEnd = -1;
                }
                iPos++;
            }
        }
        #endregion


        #region "Firmware"
        /// <summary>
        /// Sends ESC a and reads a 10-character version string. When WaitForAnswer is set,
        /// everything after the first two characters is parsed as hex into _Version, so 00000408
        /// gives 0x408 and any parse failure gives 0. Version is filled even when the exchange
        /// failed.
        /// </summary>
        public override int GetFirmware(ref string Version)
        {
            int retVal = -1;

            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.FlushBuffer();

                strCommand = "" + ASCII_ESC + "a";
                // A length of 2 covers ESC and the letter a.
                retVal = DataToSend(strCommand, 2, 10, 0, TIMEOUT_DEFAULT);
                Version = StringUtils.ConvertDataToString(bRetData, 10, false);

                if (WaitForAnswer)
                {
                    try
                    {
                        _Version = 0;
                        _Version = Convert.ToInt32(Version.Substring(2), 16);
                    }
                    catch
                    {
                        _Version = 0;
                    }
                }
                Trace.WriteLine("#### GetFirmware - Version: " + Version);
                Trace.WriteLine("#### GetFirmware - _Version: " + _Version.ToString());
            }

            return retVal;
        }

        /// <summary>
        /// Returns 0 at once when _Version is already known; otherwise it queries the firmware and
        /// parses the answer again. -1 means the query failed and -2 that the text after the first
        /// two characters was not hex. Both leave _Version at 0, which keeps PrintCard on the
        /// inline ESC Q path.
        /// </summary>
        private int CheckPrinterVersion()
        {
            int retVal = -1;
            string strTmp = "EP000000";

			Trace.WriteLine("#### CheckPrinterVersion - _Version: " + _Version.ToString());
            if (_Version > 0)
			{
				retVal = 0;
				Trace.WriteLine("#### CheckPrinterVersion - Version: Already known!" + _Version.ToString());
			}
			else
            {
                try
                {
					Trace.WriteLine("#### CheckPrinterVersion - Version: Check New!" + _Version.ToString());
					retVal = GetFirmware(ref strTmp);

                    if (retVal == 0)
                    {
                        _Version = 0;
                        _Version = Convert.ToInt32(strTmp.Substring(2), 16);
                        retVal = 0;
                    }

                    else
                    {
                        _Version = 0;
                        retVal = -1;
                    }
                }

                catch
                {
                    _Version = 0;
                    retVal = -2;
                }
            }
			Trace.WriteLine("#### CheckPrinterVersion - Version ened up: " + _Version.ToString());
			return retVal;
        }
        #endregion



        /// <summary>
        /// Every received answer goes to DoSyncAnswer. When _MessageToStateHandler is set, a
        /// message event also reports the data as text and hex, with error code 1 for a timeout and
        /// 0 otherwise.
        /// </summary>
        protected override void HandleReceivedData(VELSATO.Interface.DataReceivedEventArgs e)
        {
            int Err = 0;

            if (e.TimeoutOccured)
                Err = 1;

			if (_MessageToStateHandler)
			{
				DoSyncAnswer(e);
				DoMessageEvent(this, new PrinterMessageEventArgs(PrinterMessageEventArgs.PrinterMessageType.msgCXone,
					"(" + StringUtils.ConvertDataToString(e.Data, e.BytesReceived, false) + ") :: " + StringUtils.ConvertDataToHexString(e.Data, e.BytesReceived),
					e.Data,
					e.BytesReceived,
					Err));
			}
            else
            {
                DoSyncAnswer(e);
            }
        }


        #region "private Methoden"
        /// <summary>
        /// Builds the header for PrintCard: ESC %d with the four-digit Y range, then either ESC P
        /// when _PrintWithoutErase is set, or an erase command over the combined print areas (L4
        /// when _EdgeErase is set, L1 otherwise). Areas with StartY 200, EndY 400 and StartY 300,
        /// EndY 700 give %d02000700.
        /// </summary>
        private string SetPrintArea(string strCommand)
        {
            // X starts at 96 and Y at PRINTEND, so any queued area lowers the minima; the maxima
            // start at 0.
            uint uiMinX = PH_VISIBLE_DOTS / 7;
            uint uiMaxX = 0;
            uint uiMinY = PRINTEND;
            uint uiMaxY = 0;

            for (int i = 0; i < _ListPrintArea.Count; i++)
            {
                PrintArea printArea = _ListPrintArea[i];

                if (printArea.StartX < uiMinX)
                    uiMinX = printArea.StartX;

                if (printArea.StartY < uiMinY)
                    uiMinY = printArea.StartY;

                if (printArea.EndX > uiMaxX)
                    uiMaxX = printArea.EndX;

                if (printArea.EndY > uiMaxY)
                    uiMaxY = printArea.EndY;
            }

			// Keeps both Y bounds at or below PRINTEND = 1400.
			uiMinY = uiMinY > PRINTEND ? PRINTEND : uiMinY < 0 ? 0 : uiMinY;
			uiMaxY = uiMaxY > PRINTEND ? PRINTEND : uiMaxY < 0 ? 0 : uiMaxY;

			// With no queued areas the loop changes nothing, so the full range of Y 0..1400 and X
			// 0..96 is used.
			if (_ListPrintArea.Count == 0)
			{
				uiMinY = PRINTSTART;
				uiMaxY = PRINTEND;
				uiMinX = 0;
				uiMaxX = PH_VISIBLE_DOTS / 7;
			}

			strCommand = strCommand + ASCII_ESC + "%d" + uiMinY.ToString("D4") + uiMaxY.ToString("D4");

			if (_PrintWithoutErase)
			{
				strCommand = strCommand + ASCII_ESC + "P";
			}
			else
			{
				if (_EdgeErase)
				{
					strCommand = strCommand + ASCII_ESC + "L4" +
						uiMinX.ToString("D2") + uiMinY.ToString("D4") +
						uiMaxX.ToString("D2") + uiMaxY.ToString("D4");
				}
				else
				{
					strCommand = strCommand + ASCII_ESC + "L1" +
						uiMinX.ToString("D2") + uiMinY.ToString("D4") +
						uiMaxX.ToString("D2") + uiMaxY.ToString("D4");
				}
			}

            return strCommand;
        }


        /// <summary>
        /// Appends, for each text item, ESC T or U for rotation, ESC N or O for orientation, and
        /// font letter C, D or E with ESC b and ESC w flags. It then adds the position as %x and
        /// %y, followed by the text itself. Double width sets b1 and double height sets w1. A font
        /// size outside the switch sends no font commands.
        /// </summary>
        private string PrintText(string strCommand)
        {

            for (int i = 0; i < _ListPrinterText.Count; i++)
            {
                EasyPrinterText Text = _ListPrinterText[i];

                if (Text.Rotate180Degrees)
                    strCommand = strCommand + ASCII_ESC + "T";
                else
                    strCommand = strCommand + ASCII_ESC + "U";

                if (Text.Landscape)
                    strCommand = strCommand + ASCII_ESC + "N";
                else
                    strCommand = strCommand + ASCII_ESC + "O";

                switch (Text.FontSize)
                {
                    case PrinterFonts.Small:
                        strCommand = strCommand + ASCII_ESC +
                                    "C" + ASCII_ESC + "b0" + ASCII_ESC + "w0";
                        break;

                    case PrinterFonts.SmallDoubleHeight:
                        strCommand = strCommand + ASCII_ESC +
                                    "C" + ASCII_ESC + "b0" + ASCII_ESC + "w1";
                        break;

                    case PrinterFonts.SmallDoubleWidth:
                        strCommand = strCommand + ASCII_ESC +
                                    "C" + ASCII_ESC + "b1" + ASCII_ESC + "w0";
                        break;

                    case PrinterFonts.SmallDoubleAll:
                        strCommand = strCommand + ASCII_ESC +
                                    "C" + ASCII_ESC + "b1" + ASCII_ESC + "w1";
                        break;

                    case PrinterFonts.Medium:
                        strCommand = strCommand + ASCII_ESC +
                                    "D" + ASCII_ESC + "b0" + ASCII_ESC + "w0";
                        break;

                    case PrinterFonts.MediumDoubleHeight:
                        strCommand = strCommand + ASCII_ESC +
                                    "D" + ASCII_ESC + "b0" + ASCII_ESC + "w1";
                        break;

                    case PrinterFonts.MediumDoubleWidth:
                        strCommand = strCommand + ASCII_ESC +
                                    "D" + ASCII_ESC + "b1" + ASCII_ESC + "w0";
                        break;

                    case PrinterFonts.MediumDoubleAll:
                        strCommand = strCommand + ASCII_ESC +
                                    "D" + ASCII_ESC + "b1" + ASCII_ESC + "w1";
                        break;

                    case PrinterFonts.Large:
                        strCommand = strCommand + ASCII_ESC +
                                    "E" + ASCII_ESC + "b0" + ASCII_ESC + "w0";
                        break;

                    case PrinterFonts.LargeDoubleHeight:
                        strCommand = strCommand + ASCII_ESC +
                                    "E" + ASCII_ESC + "b0" + ASCII_ESC + "w1";
                        break;

                    case PrinterFonts.LargeDoubleWidth:
                        strCommand = strCommand + ASCII_ESC +
                                    "E" + ASCII_ESC + "b1" + ASCII_ESC + "w0";
                        break;

                    case PrinterFonts.LargeDoubleAll:
                        strCommand = strCommand + ASCII_ESC +
                                    "E" + ASCII_ESC + "b1" + ASCII_ESC + "w1";
                        break;
                }

                // PosX is written with at least two digits and PosY with at least four, the same
                // field widths the erase commands use.
                strCommand = strCommand + ASCII_ESC + "%x" + Text.PosX.ToString("D2");
                strCommand = strCommand + ASCII_ESC + "%y" + Text.PosY.ToString("D4");
                strCommand += Text.Text;
            }

            return strCommand;
        }
        #endregion

    }

}
