/*
 * Copies a bitmap of any pixel format into a new indexed bitmap of 1 or 8 bpp. It builds a gray
 * palette, reads the source as 32 bpp pixels through BitmapReader and writes the result row by
 * row. At 8 bpp each pixel's luminance becomes its byte; at 1 bpp a bit is set, leftmost pixel in
 * the MSB, when the luminance is 128 or more.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VELSATO.Imaging
{
    /// <summary>
    /// Erweiterungen für System.Drawing.Bitmap
    /// </summary>
    public static class BitmapExtensions
    {
        #region public methods
        /// <summary>
        /// Kopie mit 1 bpp (Palette schwarz/weiß, hell ab Helligkeit 128) oder 8 bpp (Graustufen);
        /// jede andere Farbtiefe ergibt ein 1x1 Bitmap.
        /// </summary>
        public static Bitmap CopyToBpp(this Bitmap b, int bpp)
        {
            if (bpp != 1 && bpp != 8)
                return new Bitmap(1, 1);
            int w = b.Width;
            int h = b.Height;
            Bitmap result = new Bitmap(w, h, bpp == 1 ? PixelFormat.Format1bppIndexed : PixelFormat.Format8bppIndexed);
            ColorPalette pal = result.Palette;
            for (int i = 0; i < pal.Entries.Length; i++)
            {
                // Spreads the palette evenly from black to white; two entries give 0 and 255.
                int c = i * 255 / (pal.Entries.Length - 1);
                pal.Entries[i] = Color.FromArgb(c, c, c);
            }
            // Palette returns a copy, so the changed entries take effect only when assigned back.
            result.Palette = pal;

            byte[] px = BitmapReader.ReadArgb(b);
            BitmapData bd = result.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, result.PixelFormat);
            byte[] row = new byte[bd.Stride];
            for (int y = 0; y < h; y++)
            {
                // Bits are ORed in at 1 bpp, so each row must start from zero.
                System.Array.Clear(row, 0, row.Length);
                for (int x = 0; x < w; x++)
                {
                    int lum = BitmapReader.Luminance(px, (y * w + x) * 4);
                    if (bpp == 8)
                        row[x] = (byte)lum;
                    else if (lum >= 128)
                        row[x / 8] |= (byte)(0x80 >> (x % 8));
                }
                Marshal.Copy(row, 0, new System.IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), row.Length);
            }
            result.UnlockBits(bd);
            return result;
        }
        #endregion
    }
}
