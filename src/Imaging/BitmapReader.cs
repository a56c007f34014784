using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VELSATO.Imaging
{
    /// <summary>
    /// Liest Bitmaps beliebigen Pixelformats als 1-Bit Zeilen bzw. als 32 bpp Pixel
    /// </summary>
    public static class BitmapReader
    {
        #region public methods
        /// <summary>
        /// Liefert das Bild als 1-Bit Zeilen von oben nach unten: MSB = linkes Pixel, Bit 1 = helles
        /// Pixel (Helligkeit ab 128), jede Zeile auf ein Vielfaches von 4 Bytes aufgefüllt.
        /// stride erhält die Bytes je Zeile, z.B. 16 Pixel Breite ergibt 4. Rückgabe 0, -1 ohne Bitmap.
        /// </summary>
        public static int ReadBmp2ByteArray(Bitmap bmp, ref byte[] data, ref int width, ref int height, ref int stride)
        {
            if (bmp == null)
                return -1;
            width = bmp.Width;
            height = bmp.Height;
            stride = ((width + 31) / 32) * 4;
            data = new byte[stride * height];
            byte[] px = ReadArgb(bmp);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (Luminance(px, (y * width + x) * 4) >= 128)
                        data[y * stride + x / 8] |= (byte)(0x80 >> (x % 8));
            return 0;
        }
        #endregion

        #region helper functions
        /// <summary>
        /// Pixel als B,G,R,A Bytes ohne Zeilenauffüllung (LockBits 32bppArgb wandelt jedes Format).
        /// </summary>
        internal static byte[] ReadArgb(Bitmap bmp)
        {
            int w = bmp.Width;
            int h = bmp.Height;
            byte[] px = new byte[w * h * 4];
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++)
                Marshal.Copy(new System.IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), px, y * w * 4, w * 4);
            bmp.UnlockBits(bd);
            return px;
        }

        /// <summary>
        /// Neues 32bppArgb Bitmap aus B,G,R,A Bytes ohne Zeilenauffüllung.
        /// </summary>
        internal static Bitmap WriteArgb(byte[] px, int w, int h)
        {
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++)
                Marshal.Copy(px, y * w * 4, new System.IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), w * 4);
            bmp.UnlockBits(bd);
            return bmp;
        }

        /// <summary>
        /// Helligkeit 0..255 des Pixels ab Index i, transparente Pixel gelten als weiß (Karte).
        /// </summary>
        internal static int Luminance(byte[] px, int i)
        {
            int lum = (px[i + 2] * 299 + px[i + 1] * 587 + px[i] * 114) / 1000;
            return (lum * px[i + 3] + 255 * (255 - px[i + 3])) / 255;
        }
        #endregion
    }
}
