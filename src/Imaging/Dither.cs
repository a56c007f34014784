using System.Drawing;

namespace VELSATO.Imaging
{
    /// <summary>
    /// Wandelt ein Bitmap für den Druck um, siehe <see cref="Ditheringalgorithm"/>
    /// </summary>
    public class Dither
    {
        #region public methods
        /// <summary>
        /// Gibt immer ein neues 32 bpp Bitmap zurück: bei Dither_None eine Kopie, bei AminCondDith
        /// eine Floyd-Steinberg Fehlerdiffusion der Helligkeit, die nur schwarze und weiße Pixel enthält.
        /// </summary>
        public Bitmap Dithering(Bitmap bmp, Ditheringalgorithm algorithm)
        {
            int w = bmp.Width;
            int h = bmp.Height;
            byte[] px = BitmapReader.ReadArgb(bmp);
            if (algorithm == Ditheringalgorithm.Dither_None)
                return BitmapReader.WriteArgb(px, w, h);

            // Helligkeit aller Pixel, der Fehler wird auf die noch nicht bearbeiteten Nachbarn verteilt
            int[] lum = new int[w * h];
            for (int i = 0; i < lum.Length; i++)
                lum[i] = BitmapReader.Luminance(px, i * 4);

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    int newVal = lum[i] < 128 ? 0 : 255;
                    int err = lum[i] - newVal;
                    lum[i] = newVal;
                    if (x + 1 < w)
                        lum[i + 1] += err * 7 / 16;
                    if (y + 1 < h)
                    {
                        if (x > 0)
                            lum[i + w - 1] += err * 3 / 16;
                        lum[i + w] += err * 5 / 16;
                        if (x + 1 < w)
                            lum[i + w + 1] += err / 16;
                    }
                    byte c = (byte)newVal;
                    px[i * 4] = c;
                    px[i * 4 + 1] = c;
                    px[i * 4 + 2] = c;
                    px[i * 4 + 3] = 255;
                }
            }
            return BitmapReader.WriteArgb(px, w, h);
        }
        #endregion
    }
}
