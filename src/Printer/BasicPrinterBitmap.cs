/*
 * Holds one image for the card with its position, target size and dithering choice.
 * CXoneComm.CreatePrintDC reads these values, scales the image to the target size, dithers it if
 * asked and draws it onto its canvas.
 */
using System.Drawing;
using VELSATO.Imaging;

namespace VELSATO.Printer
{
    /// <summary>
    /// RGB24 Bitmap, die ins Bitmap gesetzt werden soll, Dither ist noch möglich
    /// </summary>
    public class BasicPrinterBitmap
    {
        // Members
        private uint _PosX;
        private uint _PosY;
        private uint _Width;
        private uint _Height;
        private Bitmap _Bitmap;
        private Ditheringalgorithm _dither;

        /// <summary>
        /// PosX and Width count units of 8 dots, because CreatePrintDC multiplies both by 8: PosX 2
        /// with Width 10 covers dots 16 to 95.
        /// </summary>
        public uint PosX
        { get { return _PosX; } set { _PosX = value; } }

        public uint PosY
        { get { return _PosY; } set { _PosY = value; } }

        public uint Width
        { get {return _Width; } set { _Width = value; } }

        public uint Height
        { get { return _Height; } set { _Height = value; } }

        public Bitmap Bitmap
        { get { return _Bitmap; } set { _Bitmap = value; } }

        public Ditheringalgorithm Dither
        { get { return _dither; } set { _dither = value; } }
    }
}
