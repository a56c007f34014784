using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace VELSATO.Imaging
{
    /// <summary>
    /// Kodiert Bilder als Bytefolge
    /// </summary>
    public static class ImageConversion
    {
        #region public methods
        /// <summary>
        /// Gibt das Bild im Format "JPEG" oder "BMP" kodiert zurück, bei einem anderen Format null.
        /// </summary>
        public static byte[] ImageToByteArray(Image img, string format)
        {
            ImageFormat imgFormat;
            switch (format.ToUpper())
            {
                case "JPEG": imgFormat = ImageFormat.Jpeg; break;
                case "BMP": imgFormat = ImageFormat.Bmp; break;
                default: return null;
            }
            using (MemoryStream ms = new MemoryStream())
            {
                img.Save(ms, imgFormat);
                return ms.ToArray();
            }
        }
        #endregion
    }
}
