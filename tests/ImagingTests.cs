/*
 * Checks two imaging helpers on their own: BitmapReader, which turns a 1-bit bitmap into packed
 * rows with stride padding, and Dither, which reduces a gray ramp to pure black and white. No
 * printer and no shared state are involved, so the tests need no collection.
 */
using System.Drawing;
using System.Drawing.Imaging;
using VELSATO.Imaging;
using Xunit;

namespace VELSATO.Tests
{
    public class ImagingTests
    {
        [Fact]
        public void BitmapReaderGivesPaddedOneBitRowsAsCXoneReadsThem()
        {
            Bitmap canvas = new Bitmap(16, 2, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(canvas))
            {
                g.FillRectangle(Brushes.White, 0, 0, 16, 2);
                g.FillRectangle(Brushes.Black, 0, 0, 8, 2);
            }
            // CXoneComm cuts its canvas with Clone(..., Format1bppIndexed) before reading it
            Bitmap cut = canvas.Clone(new Rectangle(0, 0, 16, 2), PixelFormat.Format1bppIndexed);
            byte[] data = null;
            int width = 0, height = 0, stride = 0;

            Assert.Equal(0, BitmapReader.ReadBmp2ByteArray(cut, ref data, ref width, ref height, ref stride));
            Assert.Equal(16, width);
            Assert.Equal(2, height);
            // 16 pixels fill 2 bytes and each row is padded to a 4-byte stride: 0x00 for the black
            // half, 0xFF for the white half, then two zero bytes, once for each row. Black is a 0
            // bit here.
            Assert.Equal(new byte[] { 0x00, 0xFF, 0, 0, 0x00, 0xFF, 0, 0 }, data);
        }

        [Fact]
        public void DitheredGradientIsOnlyBlackAndWhite()
        {
            Bitmap gradient = new Bitmap(64, 8, PixelFormat.Format24bppRgb);
            // x * 4 runs from 0 to 252, a ramp that stays within a byte.
            for (int x = 0; x < 64; x++)
                for (int y = 0; y < 8; y++)
                    gradient.SetPixel(x, y, Color.FromArgb(x * 4, x * 4, x * 4));

            Bitmap result = new Dither().Dithering(gradient, Ditheringalgorithm.AminCondDith);

            int black = 0, white = 0;
            for (int x = 0; x < 64; x++)
                for (int y = 0; y < 8; y++)
                {
                    Color c = result.GetPixel(x, y);
                    if (c.R == 0 && c.G == 0 && c.B == 0) black++;
                    else if (c.R == 255 && c.G == 255 && c.B == 255) white++;
                }
            // Every pixel must be pure black or white, and each shade must cover more than 100 of
            // the 512 pixels, so the ramp is not flattened to one colour.
            Assert.Equal(64 * 8, black + white);
            Assert.True(black > 100 && white > 100);
        }
    }
}
