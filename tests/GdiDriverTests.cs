using System;
using System.Drawing;
using System.IO;
using System.Text;
using VELSATO.Imaging;
using VELSATO.Interface;
using VELSATO.Printer;
using Xunit;

namespace VELSATO.Tests
{
    /// <summary>
    /// Bitmaps through the GDI stand-in (stubs/gdi) and the printer driver API stand-in (stubs/uapi).
    /// </summary>
    public class GdiDriverTests
    {
        [Fact]
        public void SmartCreatePrintDCGivesRasterLines()
        {
            // left half green, right half yellow: BitBlt maps green to the nearer black, yellow to white
            Bitmap bmp = new Bitmap(16, 80);
            for (int y = 0; y < 80; y++)
                for (int x = 0; x < 16; x++)
                    bmp.SetPixel(x, y, x < 8 ? Color.Lime : Color.Yellow);
            SmartComm smart = new SmartComm();
            smart.AddBitmap(0, 20, bmp, 2, 80, Ditheringalgorithm.Dither_None);
            string cmd = smart.CreatePrintDC("");
            File.Delete("dbmp.bmp");
            File.Delete("Test.bmp");

            // from row 20 to row 100, 2 bytes a row; (char)~b keeps high bits, the low byte is sent
            StringBuilder expected = new StringBuilder("\x1by020");
            for (int i = 0; i < 80; i++)
                expected.Append("\x1bG\x02\uFFFF\uFF00\x1bJ\x01");
            Assert.Equal(expected.ToString(), cmd);
        }

        [Fact]
        public void WindriverOpenPortRefusesNoNameAndOtherDriver()
        {
            Environment.SetEnvironmentVariable("VELSATO_PRINTERS", "Office Laser");
            WindriverInterface port = new WindriverInterface();
            Assert.Equal(-1, port.OpenPort());
            port.Port = "Office Laser";
            Assert.Equal(-7, port.OpenPort());
            port.Port = "Not Installed";
            Assert.Equal(-7, port.OpenPort());
            Assert.False(port.IsOpen);
        }
    }
}
