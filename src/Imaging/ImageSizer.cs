using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace VELSATO.Imaging
{
    /// <summary>
    /// Skaliert Bitmaps; Achtung: die Höhe wird vor der Breite übergeben
    /// </summary>
    public static class ImageSizer
    {
        /// <summary>Randpixel, um die die Quelle vor dem Skalieren erweitert wird</summary>
        private const int PAD = 2;

        #region public methods
        /// <summary>
        /// Skaliert das Bild unter Beibehaltung des Seitenverhältnisses so, dass es in die Box
        /// height x width passt, z.B. 200x100 in 300x300 ergibt 300x150.
        /// </summary>
        public static Bitmap ZoomImageBySize(Bitmap bmp, int height, int width)
        {
            double scale = Math.Min((double)width / bmp.Width, (double)height / bmp.Height);
            int w = Math.Max(1, (int)Math.Round(bmp.Width * scale));
            int h = Math.Max(1, (int)Math.Round(bmp.Height * scale));
            return ResizeImageBySize(bmp, h, w);
        }

        /// <summary>
        /// Skaliert das Bild genau auf height x width (neues 32 bpp Bitmap).
        /// </summary>
        public static Bitmap ResizeImageBySize(Bitmap bmp, int height, int width)
        {
            // Quelle mit PAD wiederholten Randpixeln, sonst mischt der Filter am Rand Transparenz ein
            int w = bmp.Width;
            int h = bmp.Height;
            int pw = w + 2 * PAD;
            byte[] px = BitmapReader.ReadArgb(bmp);
            byte[] padded = new byte[pw * (h + 2 * PAD) * 4];
            for (int y = 0; y < h + 2 * PAD; y++)
                for (int x = 0; x < pw; x++)
                {
                    int sx = Math.Min(w - 1, Math.Max(0, x - PAD));
                    int sy = Math.Min(h - 1, Math.Max(0, y - PAD));
                    Array.Copy(px, (sy * w + sx) * 4, padded, (y * pw + x) * 4, 4);
                }

            Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Bitmap src = BitmapReader.WriteArgb(padded, pw, h + 2 * PAD))
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(src, new Rectangle(0, 0, width, height), PAD, PAD, w, h, GraphicsUnit.Pixel);
            }
            // libgdiplus (Mono) keeps what Graphics drew on a 32bppArgb bitmap in a surface of its own that
            // undoes a later RotateFlip (EasyPrinterComm): hand out a copy that was never drawn on
            using (result)
                return BitmapReader.WriteArgb(BitmapReader.ReadArgb(result), width, height);
        }
        #endregion
    }
}
