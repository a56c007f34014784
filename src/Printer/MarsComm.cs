/*
 * Drives a card printer through a native device library. A handle opened once by Open is passed to
 * every device call. Most operations map the library result to 0 on success, -1 when no handle is
 * held, or 10000 plus the library code; several return -4 without calling the device. Printing is
 * staged: callers queue bitmaps, print areas and text entries, then PrintCard composes the bitmaps
 * into a dithered 1-bit image, streams it to the device in chunks, queues text and areas, sends
 * head, density and erase settings, and starts the print. PrinterState reads the sensors and hands
 * its result to a one-shot timer that raises a message event from shared fields.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using VELSATO.Interface;
using VELSATO.Imaging;

namespace VELSATO.Printer
{
    public class MarsComm : BasicPrinter
    {
        #region Attributes
        /// <summary>
        /// The numeric values equal both the indexes and the entries of _CardTypeTab, so
        /// (uint)CardTypes.X is a valid value for the CardType property.
        /// </summary>
        public enum CardTypes : ulong
        {
            StandardMaterial = 0,
            Mitsubishi_TRF135Wam = 1
        };

        /// <summary>
        /// Values line up with _EraseModeTab in the same way; the constructor's default EraseMode
        /// of 1 corresponds to Slower_HQ.
        /// </summary>
        public enum EraseModes : ulong
        {
            Fast = 0,
            Slower_HQ = 1
        };

        /// <summary>
        /// Both tables map an index from the CardType or EraseMode property to the value passed to
        /// unit_e_mode; an index above 1 throws inside PrintCard and is reported as -101.
        /// </summary>
        public uint[] _CardTypeTab = new uint[] { 0, 1 };
        public uint[] _EraseModeTab = new uint[] { 0, 1 };
        /// <summary>
        /// Thirteen entries, indexed by the Density property in PrintCard (valid 0 to 12) and by
        /// SetPrintEnergy as 6 minus the energy value, so energy +6 picks the first entry and -6
        /// the last.
        /// </summary>
        private uint[] _DensityTab = new uint[] { 22, 21, 20, 19, 18, 17, 16, 15, 14, 13, 12, 11, 10 };
        /// <summary>
        /// Thirteen entries indexed by the Adjust property; the selected entry is the second
        /// argument of unit_tph_resist_set, and the default Adjust of 0 picks the first entry.
        /// </summary>
        private uint[] _AdjustTab = new uint[] { 6, 5, 4, 3, 2, 1, 0, 129, 130, 131, 132, 133, 134 };
        /// <summary>
        /// Seven entries, selected by SetMifareOffset after it clamps its argument to 0..6.
        /// </summary>
        private byte[] _MifareOffset = new byte[] { 13, 14, 15, 16, 17, 18, 19 };

        /// <summary>
        /// The print area is the card size minus a border on each side: 424 - 2×56 = 312 and 675 -
        /// 2×50 = 575. CreateCardBitmap draws on a canvas of exactly 312 × 575.
        /// </summary>
        public static int CARD_200_SIZE_X = 424;
        public static int CARD_200_SIZE_Y = 675;
        public static int CARD_200_BORDER_X = 56;
        public static int CARD_200_BORDER_Y = 50;
        public static int CARD_200_PRINTAREA_X = 312;       // 56 -> 368 (425 - 56 == 369), 50 -> 625 (675-50 = 625)
        public static int CARD_200_PRINTAREA_Y = 575; 

        /// <summary>
        /// Same relation as the 200 group: 636 - 2×84 = 468 and 1011 - 2×74 = 863.
        /// </summary>
        public static int CARD_300_SIZE_X = 636;
        public static int CARD_300_SIZE_Y = 1011;
        public static int CARD_300_BORDER_X = 84;
        public static int CARD_300_BORDER_Y = 74;
        public static int CARD_300_PRINTAREA_X = 468;       // 84 -> 552, 74 -> 937
        public static int CARD_300_PRINTAREA_Y = 863; 

        /// <summary>
        /// The print area sizes in millimetres match the 200 group at 200 pixels per inch: 312 ×
        /// 25.4 / 200 = 39.624 and 575 × 25.4 / 200 = 73.025.
        /// </summary>
        public static double PRINTAREA_X_MM = 39.624;
        public static double PRINTAREA_Y_MM = 73.025;
        public static double CARD_X_MM = 53.90;
        public static double CARD_Y_MM = 85.60;

        /// <summary>
        /// The library's return codes. Callers compare against Success (1) and wrap failures as
        /// 10000 plus the code. ParamError is also substituted when a library call throws, which in
        /// wrapped form gives 10000 - 101 = 9899.
        /// </summary>
        private enum MarsErrors
        {
            Success = 1,                            //  1 = SUCCESS, 
            DevError = -1,                          // -1 = Device Error, 
            FuncError = -2,                         // -2 = Function Error, 
            BufError = -3,
            ProcError = -4,                         // a) Process Error
            ComSendError = -11,                     // c) Communication Data Transmit Error
            ComRecvError = -12,                     // d) Communication Data Receive Error
            ComRecvTimeout = -13,                   // e) Communication Data Receive Timeout Error
            ParamError = -101                       // g) Function argument fault
        };

        /// <summary>
        /// Print settings, read only by PrintCard and sent to the device just before printing.
        /// _Adjust, _Density, _CardType and _EraseMode are indexes into the tables above;
        /// _TphResist is passed as it is.
        /// </summary>
        private uint _TphResist;
        private uint _Adjust;
        private uint _Density;
        private uint _CardType;
        private uint _EraseMode;

        /// <summary>
        /// Shared receive state: PrinterState writes _RecData, _DataLen and _Error, and
        /// TimerWorkCallbackFunc reads them later on a thread-pool thread.
        /// </summary>
        private Timer timerWork = null;
        private byte[] _RecData;
        private byte[] _Sensor;
        private int _DataLen;
        private int _Error;

        /// <summary>
        /// Filled by AddText and emptied by InitPrintData. Each entry's list position becomes the
        /// index passed to prn_character_format and prn_character_data.
        /// </summary>
        protected List<MarsPrinterText> _ListPrinterText;

        #endregion Attributes
        #region Properties

        /// <summary>
        /// None of these setters checks its range; an out-of-table value only shows up when
        /// PrintCard runs, as -101.
        /// </summary>
        public uint TphResist
        {
            set { _TphResist = value; }
            get { return _TphResist; }
        }

        public uint Adjust
        {
            set { _Adjust = value; }
            get { return _Adjust; }
        }
        public uint Density
        {
            set { _Density = value; }
            get { return _Density; }
        }
        public uint CardType
        {
            set { _CardType = value; }
            get { return _CardType; }
        }
        public uint EraseMode
        {
            set { _EraseMode = value; }
            get { return _EraseMode; }
        }
        #endregion Properties
        #region Connection - DLL-Import - Work on DLL

        [DllImport("RIC250R_API.dll")]
        private static extern IntPtr OpenDevice(UInt32 dwCOMType, string lpDeviceName, UInt32 dwCOMBps, UInt32 dwCOMParity);

        [DllImport("RIC250R_API.dll")]
        private static extern int CloseDevice(IntPtr hDevice);

        [DllImport("RIC250R_API.dll")]
        private static extern int unit_sens(IntPtr hDevice);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_card_cancel(IntPtr hDevice);

        [DllImport("RIC250R_API.dll")]
        private static extern int unit_sensor(IntPtr hDevice, byte[] pbData);

        [DllImport("RIC250R_API.dll")]
        private static extern IntPtr ChangeCOMState(IntPtr hDevice, UInt32 dwCOMBps, UInt32 dwCOMParity);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_position_rf(IntPtr hDevice, UInt32 dwAdjust);

        // Sending data - Formatting and writing data to the buffer  

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_initialization(IntPtr hDevice);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_initialization_of_format(IntPtr hDevice);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_character_format(IntPtr hDevice, UInt32 dwIndex, UInt32 CardDirection, UInt32 dwXPoint, UInt32 dwYPoint, UInt32 dwXZoom, UInt32 dwYZoom, UInt32 dwPitch);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_print_area_format(IntPtr hDevice, UInt32 dwIndex, UInt32 dwXPointStart, UInt32 dwXPointEnd, UInt32 dwYPointStart, UInt32 dwYPointEnd);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_character_data(IntPtr hDevice, UInt32 dwIndex, string lpData, UInt32 dwDataSize);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_exhaust(IntPtr hDevice);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_cleaning(IntPtr hDevice, UInt32 dwMode);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_transport(IntPtr hDevice, UInt32 dwDirection, UInt32 dwValue);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_print_area_init(IntPtr hDevice);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_print1(IntPtr hDevice, UInt32 dwMode);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_exhaust_mode(IntPtr hDevice, UInt32 dwMode);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_insert_mode(IntPtr hDevice, UInt32 dwMode);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_insert_rf(IntPtr hDevice, UInt32 dwMode);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_density(IntPtr hDevice, UInt32 dwMode);

        [DllImport("RIC250R_API.dll")]
        private static extern int unit_tph_resist_set(IntPtr hDevice, UInt32 dwTphResist, UInt32 dwAdjustValue);

        [DllImport("RIC250R_API.dll")]
        private static extern int unit_e_mode(IntPtr hDevice, UInt32 dwCardType, UInt32 dwEraseMode);

        [DllImport("RIC250R_API.dll")]
        private static extern int rf_start(IntPtr hDevice);

        [DllImport("RIC250R_API.dll")]
        private static extern int rf_reset(IntPtr hDevice);

        [DllImport("RIC250R_API.dll")]
        private static extern int rf_stop(IntPtr hDevice);

        [DllImport("RIC250R_API.dll")]
        private static extern int rf_read(IntPtr hDevice, UInt32 dwRecord, byte[] pbData);

        [DllImport("RIC250R_API.dll")]
        private static extern int rf_sec_read(IntPtr hDevice, UInt32 dwSector, byte[] pbData);

        [DllImport("RIC250R_API.dll")]
        private static extern int rf_write(IntPtr hDevice, UInt32 dwRecord, byte[] pbData);

        [DllImport("RIC250R_API.dll")]
        private static extern int rf_card_no_get(IntPtr hDevice, byte[] pbSerialNumber);

        [DllImport("RIC250R_API.dll")]
        private static extern int rf_asic_key_load(IntPtr hDevice, UInt32 dwSector, byte[] pbKeyA, byte[] pbKeyB);

        [DllImport("RIC250R_API.dll")]
        private static extern int rf_use_key_ab_set(IntPtr hDevice, UInt32 dwUseKey);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_imgbuf_180deg(IntPtr hDevice);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_imgbuf_clr(IntPtr hDevice);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_graphic_format(IntPtr hDevice, UInt32 dwIndex, UInt32 dwDataSize, UInt32 dwXPoint, UInt32 dwYPoint);

        [DllImport("RIC250R_API.dll")]
        private static extern int prn_graphic_data(IntPtr hDevice, UInt32 dwIndex, UInt32 dwDataCount, byte[] pbData, UInt32 dwDataSize);

        /// <summary>
        /// IntPtr.Zero means no device is open; every device method checks this value or passes it
        /// straight to the library.
        /// </summary>
        public IntPtr hPrinter { get { return _hPrinter; } }

        private IntPtr _hPrinter;

        /// <summary>
        /// One-shot callback: it disposes its own timer, then reports. On success it sends _RecData
        /// with _DataLen and code 0. On failure it sends one zero byte with length 0 and code 10000
        /// + _Error. PrinterState has already stored 10000 + retval, so a library code of -13
        /// arrives as 19987.
        /// </summary>
        private void TimerWorkCallbackFunc(object state)
        {
            timerWork.Dispose();
            if (_Error == 0)
            {
                DoMessageEvent(this, new PrinterMessageEventArgs(PrinterMessageEventArgs.PrinterMessageType.msgCXone, "(" + StringUtils.ConvertDataToString(_RecData, _DataLen, false) + ") :: " + StringUtils.ConvertDataToHexString(_RecData, _DataLen), _RecData, _DataLen, 0));
            }
            else
            {
                _RecData[0] = 0;
                DoMessageEvent(this, new PrinterMessageEventArgs(PrinterMessageEventArgs.PrinterMessageType.msgCXone, "(" + StringUtils.ConvertDataToString((byte)0) + ") :: " + StringUtils.ConvertDataToHexString((byte)0), _RecData, 0, 10000 + _Error));
            }
        }

        private void StartReceive()
        {
            // A due time of 50 ms with an infinite period makes the callback run exactly once.
            // Each call replaces timerWork with a new timer.
            timerWork = new Timer(new TimerCallback(TimerWorkCallbackFunc), null, 50, Timeout.Infinite);
        }

        #endregion Connection - DLL-Import - Work on DLL

        /// <summary>
        /// The handle starts at zero, so Open must succeed before any device call. The 255-byte
        /// receive buffer and the 3-byte sensor buffer are reused by every PrinterState call.
        /// </summary>
        public MarsComm()
        {
            _ListPrinterText = new List<MarsPrinterText>();
            _hPrinter = IntPtr.Zero;

            _DataLen = 0;
            _Error = 0;
            _RecData = new byte[255];
            _Sensor = new byte[3];

            // Initalize all parameters
            _TphResist = 2300;
            _Adjust = 0;
            _Density = 0;
            _CardType = 0;
            _EraseMode = 1;
        }

        /// <summary>
        /// Drops managed references and zeroes the handle field only. The device is released solely
        /// through Close or PrinterReset1.
        /// </summary>
        ~MarsComm()
        {
            _ListPrinterText.Clear(); _ListPrinterText = null;
            _RecData = null;
            _Sensor = null;
            _RecData = null;
            _Sensor = null;

            _hPrinter = IntPtr.Zero;
        }

        protected override string GetComString()
        {
            // The handle's numeric value as text, or an empty string while closed.
            string strCom = "";
            if (_hPrinter != IntPtr.Zero)
                strCom = _hPrinter.ToString();
            return strCom;
        }

        public bool IsOpen()
        {
            // Only tests the stored handle against zero; the device itself is not queried.
            bool bOpen = true;

            if (_hPrinter == IntPtr.Zero)
                bOpen = false;

            return bOpen;
        }

        public override int Open()
        {
            // A second Open while a handle is held returns -1 without touching the device. An
            // exception from OpenDevice is treated like a null handle. Only a positive handle
            // counts as success.
            if (_hPrinter == IntPtr.Zero)
            {
                try
                {
                    _hPrinter = OpenDevice(2, "", 0, 0);    // COM
                }
                catch
                {
                    _hPrinter = IntPtr.Zero;
                }

                if ((int)_hPrinter == -1)
                {
                    return -1;  //Error
                }
                else if ((int)_hPrinter == 0)  //NULL
                {
                    return -1;
                }
                else if ((int)_hPrinter > 0)
                {
                    //Cancel card that is hold in unit
                    prn_card_cancel(_hPrinter);
                    prn_exhaust(_hPrinter);
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
                return -1;   //Machine is already open 
        }

        public override int Close()
        {
            // Returns -2 when nothing is open, so callers can tell a double close apart from the
            // -1 used for other not-open cases.
            if (_hPrinter != IntPtr.Zero)
            {
                CloseDevice(_hPrinter);
                _hPrinter = IntPtr.Zero;
                return 0;
            }
            else
            {
                return -2;  //port was already closed
            }
        }
        //
        public override int GetFirmware(ref string Version)
        {
            // No device query is made: Version is emptied and -4 is returned.
            Version = "";
            return -4;
        }
        //
        public override int FeedCardFromFrontSlot()
        {
            // Any library result of 1 or higher is accepted. A failure code such as -13 returns
            // 9987, and an exception returns 9899.
            if (_hPrinter != IntPtr.Zero)
            {
                int retval = 0;
                try
                {
                    retval = prn_insert_rf(_hPrinter, 0);
                }
                catch
                {
                    retval = (int)(MarsErrors.ParamError);
                }
                if (retval >= 1)
                {
                    return 0;
                }
                else
                {
                    return 10000 + retval;
                }
            }
            else
                return -1;   //Error
        }
        //
        public override int FeedCardFromHopper()
        {
            // Returns -4 without calling the device.
            return -4;
        }
        //
        public override int AbortFeed()
        {
            // Unlike FeedCardFromFrontSlot, only a result of exactly 1 counts as success here.
            if (_hPrinter != IntPtr.Zero)
            {
                int retval = 0;
                try
                {
                    retval = prn_card_cancel(_hPrinter);
                }
                catch
                {
                    retval = (int)(MarsErrors.ParamError);
                }
                if (retval == 1)
                {
                    return 0;
                }
                else
                {
                    return 10000 + retval;
                }
            }
            else
                return -1;   //Error
        }
        //
        public override int ExitCard()
        {
            if (_hPrinter != IntPtr.Zero)
            {
                int retval = 0;
                try
                {
                    retval = prn_exhaust(_hPrinter);
                }
                catch
                {
                    retval = (int)(MarsErrors.ParamError);
                }
                // A result of 1 or higher, or the -103 case, returns 0; any other code returns
                // 10000 plus that code.
                if (retval >= 1 ||
                    retval == -103
                    )       // Already empty in the station
                {
                    return 0;
                }
                else
                {
                    return 10000 + retval;
                }
            }
            else
                return -1;   //Error
        }

        //
        public override int PrintCard()
        {
            // Returns 0 or a step code that is not offset by 10000: -12 buffer clear, -11 graphic
            // format, -10 graphic chunk, -2 and -1 text format and data, -4 and -3 area init and
            // format, -5 head resistance, -6 rotation, -7 density, -8 erase mode, -9 print, or
            // -101 on an exception.
            int iRet = 0;

            // Set if any queued text asks for it; the rotation is then applied once, to the image
            // buffer as a whole, after the areas and head settings have been sent.
            bool bRotate180 = false;

            try
            {
                // A failed buffer clear skips everything and returns -12.
                if (prn_imgbuf_clr(_hPrinter) >= 0)  // Initial Image Buffer
                {
                    #region "Print Background Image"
                    if (iRet == 0)
                    {
                        // The composed card is serialized as a BMP file image, and those bytes are
                        // what is sent to the device.
                        Bitmap myBitmap = CreateCardBitmap();

                        byte[] myImage = ImageConversion.ImageToByteArray(myBitmap, "BMP");

                        long lImageSize = myImage.Length;
                        long loffset = 0;
                        long writecount;
                        if (myImage != null)
                        {
                            System.Diagnostics.Trace.WriteLine("lImageSize: " + myImage.Length.ToString());
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("lImageSize: No Image Buffer at all!");
                        }
                        // Declares the total byte count of graphic 0 at position 0,0 before any
                        // data chunk is sent.
                        int rv = prn_graphic_format(_hPrinter, 0, (UInt32)myImage.Length, 0, 0);
                        System.Diagnostics.Trace.WriteLine("prn_graphic_format: " + rv.ToString());
                        if (rv >= 0)
                        {
                            // Chunks are 248 bytes (256 - 8). The third argument of
                            // prn_graphic_data is 0 for the first chunk and 1 for later ones.
                            // Example: 1000 bytes runs i = 0..4 (1000 / 248 = 4) and sends 248,
                            // 248, 248, 248 and then 8 bytes.
                            byte[] myArr = new byte[256 - 8];

                            for (short i = 0; i <= (lImageSize / (256 - 8)) && iRet == 0; i++)
                            {
                                writecount = ((lImageSize - loffset) > (256 - 8) ? (256 - 8) : lImageSize - loffset);
                                // The buffer is reused across chunks, so after a short final chunk
                                // it still holds stale bytes past writecount; only writecount is
                                // declared to the library.
                                System.Buffer.BlockCopy(myImage, (int)loffset, myArr, 0, (int)writecount);
                                if (prn_graphic_data(_hPrinter, 0, (UInt32)(i == 0 ? 0 : 1), myArr, (UInt32)writecount) >= 0)
                                    loffset += writecount;
                                else
                                    iRet = -10;
                            }
                        }
                        else
                        {
                            iRet = -11;
                        }
                    }
                    #endregion "Print Background Image"


                    //Print Character String
                    int i2 = 0;
                    // This loop runs even after an image error. A failure sets -1 or -2 but the
                    // loop keeps going, so a later failure replaces an earlier code. Landscape
                    // text is sent with direction 2, otherwise 1.
                    for (; i2 < _ListPrinterText.Count; i2++)
                    {
                        MarsPrinterText pt = _ListPrinterText[i2];
                        bRotate180 |= pt.Rotate180Degrees;
                        if (prn_character_format(_hPrinter, (UInt32)i2, (UInt32)(pt.Landscape ? 2 : 1), pt.PosX, pt.PosY, pt.TextXZoom, pt.TextYZoom, pt.TextPitch) >= 0)
                        {
                            if (prn_character_data(_hPrinter, (UInt32)i2, pt.Text, (UInt32)(pt.Text.Length)) < 0)
                                iRet = -1;
                        }
                        else
                            iRet = -2;
                    }

                    //Print Area
                    if (iRet == 0)
                    {
                        // The area list is re-initialized on the device first; each PrintArea is
                        // then sent with its list position as its index.
                        if (prn_print_area_init(_hPrinter) >= 0)
                        {
                            for (int i = 0; i < _ListPrintArea.Count; i++)
                            {
                                PrintArea pa = _ListPrintArea[i];
                                if (prn_print_area_format(_hPrinter, (UInt32)(i), pa.StartX, pa.EndX, pa.StartY, pa.EndY) < 0)
                                    iRet = -3;
                            }
                        }
                        else
                            iRet = -4;
                    }

                    // MITSUBISHI	TRF131WAu		...		800
                    // CAN-S		ASP440004-AH		...		700, 800, 2000, 2200
                    if (iRet == 0)
                    {
                        // Indexing _AdjustTab with an Adjust above 12 throws, and the outer catch
                        // turns that into -101.
                        if (unit_tph_resist_set(hPrinter, _TphResist, _AdjustTab[_Adjust]) < 0)
                        {
                            iRet = -5;
                        }
                    }

                    if (iRet == 0)
                    {
                        if (bRotate180)
                        {
                            if (prn_imgbuf_180deg(_hPrinter) < 0)
                            {
                                iRet = -6;
                            }
                        }
                    }

                    if (iRet == 0)
                    {
                        // The density comes from the Density property. A value sent earlier by
                        // SetPrintEnergy is therefore sent again from this table at print time.
                        if (prn_density(hPrinter, _DensityTab[_Density]) < 0)
                        {
                            iRet = -7;
                        }
                    }

                    // MITSUBISHI	TRF135WAM
                    if (iRet == 0)
                    {
                        // Both lookups throw for an index above 1, which ends up as -101.
                        if (unit_e_mode(hPrinter, _CardTypeTab[_CardType], _EraseModeTab[_EraseMode]) < 0)
                        {
                            iRet = -8;
                        }
                    }

                    if (iRet == 0)
                    {
                        // Mode 0 starts printing after all of the data and settings above are in
                        // place. Each step runs only while iRet is still 0.
                        if (prn_print1(_hPrinter, 0) < 0)
                        {
                            iRet = -9;
                        }
                    }
                }
                else
                    iRet = -12;
            }
            catch
            {
                iRet = (int)(MarsErrors.ParamError);
            }
            return iRet;
        }


        #region Card Creation / Image Creation

        public Bitmap CreateCardBitmap()
        {
            // Canvas is 312 × 575. Bitmaps are drawn at their own PosX and PosY, in list order.
            Bitmap bmp = new Bitmap(CARD_200_PRINTAREA_X, CARD_200_PRINTAREA_Y, PixelFormat.Format32bppArgb);

            // This default applies only when no bitmap is queued; otherwise the Dither of the last
            // bitmap in the list is used for the whole card.
            Ditheringalgorithm eConditionedDithering = Ditheringalgorithm.AminCondDith;

            try
            {
                for (int i = 0; i < _ListBitmap.Count; i++)
                {
                    BasicPrinterBitmap bitmap = _ListBitmap[i];
                    eConditionedDithering = bitmap.Dither;

                    Bitmap myBmp = (Bitmap)bitmap.Bitmap.Clone();
                    int myWidth = (int)(bitmap.Width);
                    int myHeight = (int)(bitmap.Height);

                    // Clips to the canvas. Example: PosX 100 with Width 250 gives 312 - 100 = 212.
                    if (bitmap.PosX + bitmap.Width > CARD_200_PRINTAREA_X)
                    {
                        myWidth = CARD_200_PRINTAREA_X - (int)(bitmap.PosX);
                    }
                    if (bitmap.PosY + bitmap.Height > CARD_200_PRINTAREA_Y)
                    {
                        myHeight = CARD_200_PRINTAREA_Y - (int)(bitmap.PosY);
                    }
                    // The arguments are passed height first, then width.
                    myBmp = VELSATO.Imaging.ImageSizer.ZoomImageBySize(myBmp, myHeight, myWidth);
                    // The debug images are left out where the working directory takes no files.
                    try { myBmp.Save(@".\ZoomedBmp.bmp"); } catch { }


                    Graphics g;
                    g = Graphics.FromImage(bmp);
                    // The white fill happens only before the first bitmap. Later bitmaps draw over
                    // earlier ones, and with an empty list the canvas is never filled.
                    if (i == 0)
                        g.FillRectangle(Brushes.White, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    g.DrawImage(myBmp, new Rectangle((int)(bitmap.PosX), (int)(bitmap.PosY), myBmp.Width, myBmp.Height));
                    try { bmp.Save(@".\CardBmp_" + i.ToString("D02") + ".bmp"); } catch { }
                    g.Dispose();
                    myBmp.Dispose();
                }

                VELSATO.Imaging.Dither dither = new VELSATO.Imaging.Dither();
                bmp = dither.Dithering(bmp, eConditionedDithering);
                try { bmp.Save(@".\CardBmpDither.bmp"); } catch { }
                // Reduced to 1 bit per pixel after dithering; this monochrome bitmap is what
                // PrintCard serializes and sends.
                bmp = bmp.CopyToBpp(1);
                try { bmp.Save(@".\CardBmpMono.bmp"); } catch { }
            }
            catch
            {
                // Any failure during composition yields a blank 1-bit bitmap of the same size, so
                // PrintCard goes on with an empty background instead of failing.
                bmp = new Bitmap(CARD_200_PRINTAREA_X, CARD_200_PRINTAREA_Y, PixelFormat.Format32bppArgb);
                bmp = bmp.CopyToBpp(1);
            }
            return bmp;
        }
        #endregion Card Creation / Image Creation


        public override int ResetDirectionDetection()
        {
            // Returns -4 without calling the device.
            return -4;
        }
        //
        public override int ReadDirectionDetection(ref string Data)
        {
            // Returns -4 without calling the device, and Data is left unchanged.
            return -4;
        }
        //
        public override int PrinterState(ref byte State)
        {
            // ret starts at 0, so the clear branches change nothing. The result has 0x02 set when
            // sensor bit 0x01 is clear, and 0x04 set when sensor bit 0x02 is clear. Example: a
            // sensor byte of 0x01 gives 0x04.
            int ret = 0;
            int retval = 0;
            try
            {
                retval = unit_sensor(_hPrinter, _Sensor);
                if (retval == 1)
                {
                    if ((_Sensor[0] & 0x01) != 0)
                    {
                        ret &= ~0x02;
                    }
                    else
                    {
                        ret |= 0x02;
                    }
                    if ((_Sensor[0] & 0x02) != 0)
                    {
                        ret &= ~0x04;
                    }
                    else
                    {
                        ret |= 0x04;
                    }

                    State = (byte)(ret);
                    _RecData[0] = (byte)(ret);
                    _DataLen = 1;

                    _Error = 0;
                }
                else
                {
                    _RecData[0] = 0;
                    _DataLen = 0;
                    _Error = 10000 + retval;
                }
                // The event is raised about 50 ms later on the timer thread, after this method has
                // returned. When unit_sensor throws, no timer is started and -101 is returned
                // without an event.
                StartReceive();
            }
            catch
            {
                _Error = (int)(MarsErrors.ParamError);
            }
            return _Error;
        }

        //
        public override int PrinterReset1()
        {
            if (_hPrinter != IntPtr.Zero)
            {
                int retval = 0;
                try
                {
                    // Only a result of 1 or higher takes the success path.
                    retval = prn_initialization(_hPrinter);
                }
                catch
                {
                    retval = (int)(MarsErrors.ParamError);
                }
                if (retval >= 1)
                {
                    // After a successful initialization the device is closed, so IsOpen reports
                    // closed and Open will ask for a new handle.
                    CloseDevice(_hPrinter);
                    _hPrinter = IntPtr.Zero;
                    return 0;
                }
                else
                {
                    return 10000 + retval;
                }
            }
            else
                return (int)(MarsErrors.DevError);      // Not Open
        }
        //
        public override int PrinterReset3()
        {
            // Returns -4 without calling the device.
            return -4;
        }
        //
        public override int PrinterReboot()
        {
            // Returns -4 without calling the device.
            return -4;
        }
        public override int MoveCardForward(int iSteps)
        {
            if (_hPrinter != IntPtr.Zero)
            {
                int retval = 0;
                try
                {
                    // Direction 0 moves forward; MoveCardBackward sends 1. Only a result of
                    // exactly 1 counts as success.
                    retval = prn_transport(_hPrinter, 0, (uint)iSteps);
                }
                catch
                {
                    retval = (int)(MarsErrors.ParamError);
                }
                if (retval == 1)
                {
                    return 0;
                }
                else
                {
                    return 10000 + retval;
                }
            }
            else
                return -1;   //Error
        }

        public override int MoveCardBackward(int iSteps)
        {
            if (_hPrinter != IntPtr.Zero)
            {
                int retval = 0;
                try
                {
                    retval = prn_transport(_hPrinter, 1, (uint)iSteps);
                }
                catch
                {
                    retval = (int)(MarsErrors.ParamError);
                }
                if (retval == 1)
                {
                    return 0;
                }
                else
                {
                    return 10000 + retval;
                }
            }
            else
                return -1;   //Error
        }

        public override int SendPrinterData(ref byte[] bData, int iLen, bool StartToPrint = false)
        {
            // Returns -4 without sending anything; the data and flag are ignored.
            return -4;
        }

        public virtual int SetMifareOffset(int Value)
        {
            int retval = 0;
            // Clamped to 0..6 to match the seven table entries: 9 becomes 6 (the last entry) and
            // -3 becomes 0. There is no handle check.
            if (Value < 0)
            {
                Value = 0;
            }
            else if (Value > 6)
            {
                Value = 6;
            }

            try
            {
                retval = prn_position_rf(_hPrinter, _MifareOffset[Value]);
            }
            catch
            {
                retval = (int)(MarsErrors.ParamError);
            }
            // Only exactly 1 counts as success and gives 0; anything else is returned as 10000
            // plus the code.
            if (retval != 1)
            {
                retval = 10000 + retval;
            }
            else
                retval = 0;
            return retval;
        }
        public override int SetPrintEnergy(int Value)
        {
            // Clamped to -6..6, then mapped to index 6 - Value. For example, +6 gives index 0
            // (22), 0 gives index 6 (16) and -6 gives index 12 (10). The density is sent at once,
            // but PrintCard later sends the Density property's value.
            if (Value < -6)
            {
                Value = -6;
            }
            else if (Value > 6)
            {
                Value = 6;
            }

            int iRet = 0;

            try
            {
                iRet = prn_density(_hPrinter, _DensityTab[((-1) * Value) + 6]);
            }
            catch
            {
                iRet = (int)(MarsErrors.ParamError);
            }
            // As with the offset, success (1) gives 0.
            if (iRet != 1)
            {
                iRet = 10000 + iRet;
            }
            else
                iRet = 0;
            return iRet;
        }

        public override int InitPrintData()
        {
            // Entries are nulled and the list is cleared before the base class resets its own
            // queued data.
            for (int i = 0; i < _ListPrinterText.Count; i++)
                _ListPrinterText[i] = null;
            _ListPrinterText.Clear();
            
            base.InitPrintData();
            return 0;
        }

        public int AddText(string strText, UInt32 iPosX, UInt32 iPosY, bool bLandscape, bool bRotate180Degrees, UInt32 XZoom, UInt32 YZoom, UInt32 Pitch)
        {
            MarsPrinterText pt = new MarsPrinterText();
            pt.Text = strText;
            pt.PosX = iPosX;
            pt.PosY = iPosY;
            pt.Landscape = bLandscape;
            pt.Rotate180Degrees = bRotate180Degrees;
            // The parameters are unsigned, so only the upper bounds take effect: zoom is capped at
            // 4 and pitch at 16. The data length later sent is Text.Length, a character count.
            pt.TextXZoom = XZoom < 0 ? 0 : XZoom > 4 ? 4 : XZoom;
            pt.TextYZoom = YZoom < 0 ? 0 : YZoom > 4 ? 4 : YZoom;
            pt.TextPitch = Pitch < 0 ? 0 : Pitch > 16 ? 16 : Pitch;
            _ListPrinterText.Add(pt);

            return 0;
        }
    }


    /// <summary>
    /// Adds zoom and pitch to the base text entry. PrintCard sends these values unchanged to
    /// prn_character_format; AddText is the only place they are clamped, so setting the properties
    /// directly skips that.
    /// </summary>
    public class MarsPrinterText : BasicPrinterText
    {
        #region Attributes
        private UInt32 _TextXZoom;
        private UInt32 _TextYZoom;
        private UInt32 _TextPitch;
        #endregion Attributes

        #region Properties
        public UInt32 TextYZoom
        {
            get { return _TextYZoom; }
            set { _TextYZoom = value; }
        }

        public UInt32 TextXZoom
        {
            get { return _TextXZoom; }
            set { _TextXZoom = value; }
        }

        public UInt32 TextPitch
        {
            get { return _TextPitch; }
            set { _TextPitch = value; }
        }
        #endregion Properties
    }

}
