/*
 * Drives a card printer over a serial port by building one string of ESC commands per card and
 * sending it in a single DataToSend call. AddText queues texts, while bitmaps and print areas come
 * from the base class lists. PrintCard appends, in order, the erase and area commands from
 * SetPrintArea, the text commands from PrintText, the raster rows from CreatePrintDC and a form
 * feed. CreatePrintDC renders all bitmaps onto the 672 by 990 dot canvas _PrintDC and sends the
 * covered rows as 1-bit data. Replies are cached through DoSyncAnswer and raised as msgCXone
 * messages.
 */
using System.IO.Ports;
using VELSATO.Interface;
using System.Drawing;
using System.Collections.Generic;
using BelveTec;

namespace VELSATO.Printer
{
    /// <summary>
    /// Simple RS232-Protokoll für O* One Printer
    /// </summary>
    public class CXoneComm
        : BasicPrinter
    {
        private const int PH_DOTS = 672; //!< Anzahl Dots je Zeile

        private const int PH_VISIBLE_DOTS = 576; //!< sichtbare Zeile
        private const int PH_PRE_DUMMY_DOTS = 0; //!< Dummyzeilen am Zeilenanfang
        private const int PH_POST_DUMMY_DOTS = 0; //!< Dummyzeilen am Zeilenende

        /// <summary>
        /// CARD_WIDTH and CARD_HEIGHT size _PrintDC, so they bound every rendered bitmap.
        /// CARD_HEIGHT is also the upper clamp for the print area's top row.
        /// </summary>
        private const int CARD_WIDTH = 672; //!< maximale Kartenbreite in Dots
        private const int CARD_HEIGHT = 990; //!< maximale Kartenhöhe in Dots

        private const int PRINTSTART = 0;

        private const int PRINTEND = 999;


        // interal members
        protected List<EasyPrinterText> _ListPrinterText;
       

        #region creator/destructor
        /// <summary>
        /// Kartendrucker-Basisklasse
        /// </summary>
        public CXoneComm()
            : base()
        {
            // _PrintDC is allocated once per instance and reused for every card; CreatePrintDC
            // whitens it before drawing.
            _ListPrinterText = new List<EasyPrinterText>();
			_PrintDC = new System.Drawing.Bitmap(CARD_WIDTH, CARD_HEIGHT, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        }

        ~CXoneComm()
        {
            _ListPrinterText.Clear();
            _ListPrinterText = null;
			_PrintDC.Dispose();
        }
        #endregion
        #region override Actions
        /// <summary>
        /// Open and Close do no port work here and return 0. PrintCard only sends when _comPort is
        /// already open.
        /// </summary>
        public override int Open()
        {
            return 0;
        }

        public override int Close()
        {
            return 0;
        }
        /// <summary>
        /// initialisiert alle Druckdateninformationent
        /// </summary>
        public override int InitPrintData()
        {
            for (int i = 0; i < _ListPrinterText.Count; i++)
                _ListPrinterText[i] = null;
            _ListPrinterText.Clear();
            base.InitPrintData();
            return 0;
        }

        public override int AddText(string strText, uint iPosX, uint iPosY, bool bLandscape, bool bRotate180Degrees)
        {
            return AddText(strText, iPosX, iPosY, bLandscape, bRotate180Degrees, PrinterFonts.Small, false);
        }

        /// <summary>
        /// The text is only stored, and nothing is sent until PrintCard. Returns 0 in every case.
        /// </summary>
        public override int AddText(string strText, uint iPosX, uint iPosY, bool bLandscape, bool bRotate180Degrees, PrinterFonts FontSize, bool RightAligned)
        {
            EasyPrinterText _pt = new EasyPrinterText();
            _pt.Text = strText;
            _pt.PosX = iPosX;
            _pt.PosY = iPosY;
            _pt.Landscape = bLandscape;
            _pt.Rotate180Degrees = bRotate180Degrees;
            _pt.FontSize = FontSize;
            _pt.RightAligned = RightAligned;
            _ListPrinterText.Add(_pt);
            return 0;
        }
        #endregion
        #region overrided helper functions

        public override int PrintCard()
        {
            int _iRet = 0;
            // With no open port nothing is built, and PrintCard returns NOT_OPENED.
            if (_comPort != null && _comPort.IsOpen)
            {
                string _strCommand = "";

                // Each step appends to the string it receives, so the printer gets the area
                // commands before text and graphics.
                _strCommand = SetPrintArea(_strCommand);
                _strCommand = PrintText(_strCommand);
                _strCommand = CreatePrintDC(_strCommand);

				// formfeed
				_strCommand += (char)0x0C;

                DataToSend(_strCommand, _strCommand.Length, 0, 0, TIMEOUT_DEFAULT);
            }
            else
                _iRet = (int)PrinterError.NOT_OPENED;

            return _iRet;
        }


        /// <summary>
        /// Returns the input unchanged when no bitmaps are queued. Otherwise it finds the rows and
        /// width the bitmaps cover and draws them all onto the whitened canvas. It then cuts that
        /// band as a 1-bit bitmap and appends ESC y with the top row, followed by one ESC G row and
        /// ESC J 1 for each pixel row.
        /// </summary>
        public override string CreatePrintDC(string strCommand)
        {
            if (_ListBitmap.Count == 0)
            {
                // nix zu tun
                return strCommand;
            }
            // get start point
            //               init values with inverse values
            uint _iTop = PRINTEND;
            // Top starts high and bottom low, so the loop narrows them to the bitmaps' bounds, and
            // bottom never ends below 100. Example: one bitmap with PosX 2, Width 10, PosY 150 and
            // Height 200 gives top 150, bottom 350 and a right edge of (2 + 10) * 8 = 96 dots.
            uint _iBottom = PRINTSTART + 100;
            uint _iRight = 0;
            for (int i = 0; i < _ListBitmap.Count; i++)
            {
                BasicPrinterBitmap _bitmap = _ListBitmap[i];
                if (_bitmap.PosY < _iTop)
                    _iTop = _bitmap.PosY;
                if (_bitmap.PosY + _bitmap.Height > _iBottom)
                    _iBottom = _bitmap.PosY + _bitmap.Height;

                if (_bitmap.PosX * 8 + _bitmap.Width * 8 > _iRight)
                    _iRight = _bitmap.PosX * 8 + _bitmap.Width * 8;
            }

            // PrintDC Graphicsobjekt holen
            System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(_PrintDC);
            // alles löschen
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            // SourceCopy with a white fill resets every pixel, so nothing from the previous card
            // remains.
            graphics.FillRectangle(Brushes.White, 0, 0, _PrintDC.Width, _PrintDC.Height);
            // Bitmap(s) einfügen               
            for (int i = 0; i < _ListBitmap.Count; i++)
            {
                BasicPrinterBitmap _bitmap = _ListBitmap[i];

                // anpassen Bitmap auf Zielgröße
                Bitmap _bmpResize = Imaging.ImageSizer.ResizeImageBySize(_bitmap.Bitmap, (int)_bitmap.Height, ((int)_bitmap.Width)*8);

                // Dithering
                Imaging.Dither _dither = new Imaging.Dither();
                Bitmap _bmpDither;
                // Without dithering a copy is made, so the disposals that follow always apply to
                // two separate bitmaps.
                if (_bitmap.Dither != Imaging.Ditheringalgorithm.Dither_None)
                    _bmpDither = _dither.Dithering(_bmpResize, _bitmap.Dither);
                else
                    _bmpDither = _bmpResize.Clone(new Rectangle(0,0 , _bmpResize.Width, _bmpResize.Height), _bmpResize.PixelFormat);
                _dither = null;
                // Bitmap selbst nicht mehr benötigt
                _bmpResize.Dispose();
                
                graphics.DrawImage(_bmpDither, _bitmap.PosX * 8, _bitmap.PosY);
                // Bitmap selbst nicht mehr benötigt
                _bmpDither.Dispose();
            }
            // Graphicsobjekt nicht mehr benötigt
            graphics.Dispose();

            // Cliparea definieren aus Grafikkram
            uint _bitmapHeight;
            Bitmap _bitmap1;

            // Evakuieren-Kram
            strCommand = strCommand + ASCII_ESC + "y" + _iTop.ToString("D3");

            // targetrange checken                
            if (_iRight > _PrintDC.Width - 1)
                _iRight = (uint)_PrintDC.Width;
            _bitmapHeight = _iBottom - _iTop;
            // The band must end before the canvas's last row: a top of 150 allows at most 990 -
            // 150 - 1 = 839 rows.
            if (_bitmapHeight > _PrintDC.Height - _iTop - 1)
                _bitmapHeight = (uint)_PrintDC.Height - _iTop - 1;

            // Ausschnitt beschaffen
            _bitmap1 = _PrintDC.Clone(new Rectangle(0, (int)_iTop, (int)_iRight, (int)_bitmapHeight), System.Drawing.Imaging.PixelFormat.Format1bppIndexed);

            // wir gehen den sicher Weg, und nehmen nur 1-Bit Bitmaps
            byte[] _pixelArray = null;
            int _width = 0;
            int _height = 0;
            int _stride = 0;
            Imaging.BitmapReader.ReadBmp2ByteArray(_bitmap1, ref _pixelArray, ref _width, ref _height, ref _stride);
            int _index = 0;

            string _strProtokol = "";
            for (int j = 0; j < _height; j++)
            {
                // Each row starts with ESC G and a byte count of width / 8. The right edge is
                // always a multiple of 8 (672 included), so the division drops no pixels: 96 dots
                // give count 12 followed by 12 data bytes.
                _strProtokol = ASCII_ESC + ("G") + ((char)(_width / 8));

                for (int i = 0; i < _width / 8; i++)
                    _strProtokol += ((char)((~_pixelArray[_index++])));
                strCommand += _strProtokol;
                
                strCommand = strCommand + ASCII_ESC + "J" + (char)1;
                // Skips to the next multiple of 4, matching bitmap rows padded to 4 bytes: an
                // 80-dot row uses 10 bytes, and the next row starts at index 12.
                while (_index % 4 != 0)
                    _index++;
            }
            _bitmap1.Dispose();
            return strCommand;
        }
        #endregion

        #region helper functions
        /// <summary>
        /// Merges all PrintArea entries into one rectangle and appends erase and area commands. If
        /// any area asks for PartialErase, it sends a fixed ESC d100999 and ESC $a2 with the merged
        /// rectangle. Otherwise it sends ESC d and ESC e with the merged rows and ESC $a followed
        /// by eleven zeros.
        /// </summary>
        private string SetPrintArea(string strCommand)
        {
            // Left starts at 72, so a StartX above 72 is never taken; right starts at 0.
            int _iLeft = 72; // need maximum width!
            int _iRight = 0;
            int _iTop = PRINTEND;
            int _iBottom = 0;

            bool _bPartial = false;
            for (int i = 0; i < _ListPrintArea.Count; i++)
            {
                PrintArea _pa = _ListPrintArea[i];
                if (_pa.StartX < _iLeft)
                    _iLeft = (int)_pa.StartX;
                if (_pa.StartY < _iTop)
                    _iTop = (int)_pa.StartY;

                if (_pa.EndX > _iRight)
                    _iRight = (int)_pa.EndX;
                if (_pa.EndY > _iBottom)
                    _iBottom = (int)_pa.EndY;

                _bPartial |= _pa.PartialErase;
            }
            int startX = _iLeft - 2;
            int endX = _iRight + 2;

            int startY = _iTop - 10;
            int endY = _iBottom + 10;

            // plausibilitätscheck
            startX = (startX > 72) ? 72 : ((startX < 0) ? 0 : startX);
            endX = (endX > 72) ? 72 : ((endX < 0) ? 0 : _iRight);

            // Top is clamped to 100..990 and bottom to 100..999, which keeps their D3 texts at
            // three digits.
            _iTop = (_iTop > CARD_HEIGHT) ? CARD_HEIGHT : ((_iTop < 100) ? 100 : _iTop);
            _iBottom = (_iBottom > PRINTEND) ? PRINTEND : ((_iBottom < 100) ? 100 : _iBottom);

            startY = (startY > PRINTEND) ? CARD_HEIGHT : ((startY < 100) ? 100 : startY);
            endY = (endY > PRINTEND) ? PRINTEND : ((endY < 100) ? 100 : endY);
            // With no areas, the clamps above leave top at 990 and bottom at 100, so fixed
            // defaults replace them: rows 100 to 999 and columns 0 to 72.
            if (_ListPrintArea.Count == 0)
            {
                // Standardbereich: womöglich bitmaps gebruacht...
                _iTop = 100;
                _iBottom = PRINTEND;
                _iLeft = 0;
                _iRight = 72;
            }

            if (_bPartial)
            {
                strCommand += ASCII_ESC + "d100999";
                // Example: one partial area with StartX 5, StartY 200, EndX 40 and EndY 400 gives
                // ESC $a2 followed by 05 200 40 400, without spaces.
                strCommand += ASCII_ESC + "$a2" + _iLeft.ToString("D2") + _iTop.ToString("D3") + _iRight.ToString("D2") + _iBottom.ToString("D3");
            }
            else
            {
                // The same area without PartialErase gives ESC d200400, ESC $a with eleven zeros,
                // and ESC e200400.
                strCommand += ASCII_ESC + "d" + _iTop.ToString("D3") + _iBottom.ToString("D3");
                strCommand += ASCII_ESC + "$a00000000000";
                strCommand += ASCII_ESC + "e" + _iTop.ToString("D3") + _iBottom.ToString("D3");
            }
            return strCommand;
        }

        /// <summary>
        /// For each queued text it appends the rotation (T for 180 degrees, else U), the
        /// orientation (N for landscape, else O), the font letter C, D or E with the b and w
        /// digits, the position, and then the raw text.
        /// </summary>
        private string PrintText(string strCommand)
        {
            for (int i = 0; i < _ListPrinterText.Count; i++)
            {
                EasyPrinterText _pt = _ListPrinterText[i];
                if (_pt.Rotate180Degrees)
                    strCommand += ASCII_ESC + ("T");
                else
                    strCommand += ASCII_ESC + ("U");

                if (_pt.Landscape)
                    strCommand += ASCII_ESC + ("N");
                else
                    strCommand += ASCII_ESC + ("O");
                // DoubleWidth variants send b1, DoubleHeight variants send w1, and DoubleAll
                // variants send both. A font value not listed sends no font commands at all.
                switch (_pt.FontSize)
                {
                    case PrinterFonts.Small:
                        strCommand += ASCII_ESC + ("C") + ASCII_ESC + ("b0") + ASCII_ESC + ("w0");
                        break;
                    case PrinterFonts.SmallDoubleHeight:
                        strCommand += ASCII_ESC + ("C") + ASCII_ESC + ("b0") + ASCII_ESC + ("w1");
                        break;
                    case PrinterFonts.SmallDoubleWidth:
                        strCommand += ASCII_ESC + ("C") + ASCII_ESC + ("b1") + ASCII_ESC + ("w0");
                        break;
                    case PrinterFonts.SmallDoubleAll:
                        strCommand += ASCII_ESC + ("C") + ASCII_ESC + ("b1") + ASCII_ESC + ("w1");
                        break;
                    case PrinterFonts.Medium:
                        strCommand += ASCII_ESC + ("D") + ASCII_ESC + ("b0") + ASCII_ESC + ("w0");
                        break;
                    case PrinterFonts.MediumDoubleHeight:
                        strCommand += ASCII_ESC + ("D") + ASCII_ESC + ("b0") + ASCII_ESC + ("w1");
                        break;
                    case PrinterFonts.MediumDoubleWidth:
                        strCommand += ASCII_ESC + ("D") + ASCII_ESC + ("b1") + ASCII_ESC + ("w0");
                        break;
                    case PrinterFonts.MediumDoubleAll:
                        strCommand += ASCII_ESC + ("D") + ASCII_ESC + ("b1") + ASCII_ESC + ("w1");
                        break;
                    case PrinterFonts.Large:
                        strCommand += ASCII_ESC + ("E") + ASCII_ESC + ("b0") + ASCII_ESC + ("w0");
                        break;
                    case PrinterFonts.LargeDoubleHeight:
                        strCommand += ASCII_ESC + ("E") + ASCII_ESC + ("b0") + ASCII_ESC + ("w1");
                        break;
                    case PrinterFonts.LargeDoubleWidth:
                        strCommand += ASCII_ESC + ("E") + ASCII_ESC + ("b1") + ASCII_ESC + ("w0");
                        break;
                    case PrinterFonts.LargeDoubleAll:
                        strCommand += ASCII_ESC + ("E") + ASCII_ESC + ("b1") + ASCII_ESC + ("w1");
                        break;
                    default: break;
                }
                // Example: PosX 7 and PosY 250 give ESC x07 and ESC y250. An X of 100 or more, or
                // a Y of 1000 or more, gives a longer field, since D2 and D3 only pad.
                strCommand += ASCII_ESC + ("x") + _pt.PosX.ToString("D2");
                strCommand += ASCII_ESC + ("y") + _pt.PosY.ToString("D3");
                strCommand += _pt.Text;
            }
            return strCommand;
        }
        #endregion

        /// <summary>
        /// wertet empfangene Daten aus
        /// </summary>
        protected override void HandleReceivedData(DataReceivedEventArgs e)
        {
            // A timeout becomes error number 1, which BasicPrinterState.HandlePrinterMessage
            // routes to ErrorHandler. The message text shows the received bytes both as characters
            // and as hex.
            int _MsgTimeout = 0;
            if (e.TimeoutOccured)
                _MsgTimeout = 1;

            // Antwort klassenspezifisch zwischenspeichern
            DoSyncAnswer(e);

            // Antwortevent auslösen, Fehler wird extern bearbeitet
            DoMessageEvent(this, 
                new PrinterMessageEventArgs(
                PrinterMessageEventArgs.PrinterMessageType.msgCXone,
                "(" + StringUtils.ConvertDataToString(e.Data, e.BytesReceived, false) + ") :: " + StringUtils.ConvertDataToHexString(e.Data, e.BytesReceived),
                e.Data,
                e.BytesReceived,
                _MsgTimeout
                ));
        }
    }
}
