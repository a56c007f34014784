/*
 * Sends bitmaps and text through the card-printer classes and checks what comes out: SmartComm's
 * command string for a bitmap, an Easy-type printer over TCP that the fixture's printer process
 * renders as a PNG and a text record, and WindriverInterface, which finds a printer's port by name
 * in VELSATO_PRINTERS. Connect, PrintedCard and _F come from the StandInTests base. Each printing
 * test reads _F.LineCount before PrintCard, so the waits see only the lines written for that card.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using VELSATO.Imaging;
using VELSATO.Interface;
using VELSATO.Printer;
using Xunit;
using PT = VELSATO.Printer.PrinterDispatcher.PrinterType;

namespace VELSATO.Tests
{
    /// <summary>
    /// Bitmaps through the GDI stand-in (stubs/gdi); the Windows printer driver path through it and
    /// the driver API stand-in (stubs/uapi). One class: the tests set VELSATO_PRINTERS for the process.
    /// </summary>
    [Collection("VELSATO_PRINTERS")]
    public class GdiDriverTests : StandInTests, IClassFixture<EasyStandInFixture>
    {
        public GdiDriverTests(EasyStandInFixture f) : base(f) { }

        [Fact]
        public void SmartCreatePrintDCGivesRasterLines()
        {
            // left half green, right half yellow: BitBlt maps green to the nearer black, yellow to white
            Bitmap bmp = new Bitmap(16, 80);
            // 16 pixels make 2 bytes a row, the count passed to AddBitmap and used in the expected
            // rows.
            for (int y = 0; y < 80; y++)
                for (int x = 0; x < 16; x++)
                    bmp.SetPixel(x, y, x < 8 ? Color.Lime : Color.Yellow);
            SmartComm smart = new SmartComm();
            // Placed at x 0, y 20; the 2 and 80 match the 2 bytes a row and the 80 rows expected
            // below.
            smart.AddBitmap(0, 20, bmp, 2, 80, Ditheringalgorithm.Dither_None);
            string cmd = smart.CreatePrintDC("");
            File.Delete("dbmp.bmp");
            File.Delete("Test.bmp");

            // from row 20 to row 100, 2 bytes a row; (char)~b keeps high bits, the low byte is sent
            StringBuilder expected = new StringBuilder("\x1by020");
            // Every row is alike, so one group repeats 80 times: the left byte 0xFF is the eight
            // black dots of the green half, and the right byte 0x00 is the eight white dots of the
            // yellow half.
            for (int i = 0; i < 80; i++)
                expected.Append("\x1bG\x02\uFFFF\uFF00\x1bJ\x01");
            Assert.Equal(expected.ToString(), cmd);
        }

        [Fact]
        public void EasyPrintsBitmapOverTcp()
        {
            // a black bar on top and a black left edge: shows the card's orientation
            Bitmap bmp = new Bitmap(32, 60);
            // 32 pixels wide gives the 4 bytes a row passed to AddBitmap, and 60 rows placed at y
            // 40 cover card rows 40 to 99.
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Black, 0, 0, 32, 10);
                g.FillRectangle(Brushes.Black, 0, 0, 8, 60);
            }
            TcpInterface port;
            BasicPrinter p = Connect(out port, PT.EasyPrinter).Printer;
            p.FeedCardFromHopper();
            p.InitPrintData();
            p.AddBitmap(0, 40, bmp, 4, 60, Ditheringalgorithm.Dither_None);
            int from = _F.LineCount;
            Assert.Equal(0, p.PrintCard());
            // The PNG path comes from the printed-card line, and the port is closed before the
            // image is read.
            string png = _F.WaitForCard(from);
            port.Dispose();
            Assert.Contains("raster 60 rows y 99-40", PrintedCard(from));
            using (Bitmap card = new Bitmap(png))
            {
                // The top bar (bitmap rows 0 to 9) lands at card y 40 to 49, so (20, 42) is black;
                // the left edge (columns 0 to 7) still holds at card y 95, which is bitmap row 55.
                Assert.True(Black(card, 20, 42) && Black(card, 3, 95));
                // These points are white: (20, 60) inside the image, (30, 98) right of the edge,
                // (20, 38) above the image, and (34, 45), which lies past the 32 columns though
                // level with the bar.
                Assert.False(Black(card, 20, 60) || Black(card, 30, 98) || Black(card, 20, 38) || Black(card, 34, 45));
            }
        }

        [Fact]
        public void WindriverCarriesEasyJob()
        {
            // Entries are separated by ';', and only "Card Printer" carries a port after '='; the
            // lowercase name given below still opens it.
            Environment.SetEnvironmentVariable("VELSATO_PRINTERS", "Office Laser;Card Printer=" + _F.Port);
            WindriverInterface port = new WindriverInterface();
            port.Port = "card printer";
            Assert.Equal(0, port.OpenPort());
            PrinterDispatcher d = new PrinterDispatcher();
            d.Type = PT.EasyPrinter;
            d.ComPort = port;
            // With WaitForAnswer set, the queries below read their replies, and the asserts at the
            // end check those replies.
            d.Printer.WaitForAnswer = true;
            string firmware = "";
            byte state = 0;
            int offset = 0;
            d.Printer.GetFirmware(ref firmware);
            d.FeedCardFromHopper();
            d.Printer.PrinterState(ref state);
            d.Printer.GetFactoryCardPositionOffset(ref offset);   // answer ends with CR
            d.Printer.InitPrintData();
            d.Printer.AddText("Driver", 5, 300, false, false);
            int from = _F.LineCount;
            Assert.Equal(0, d.PrintCard());
            // Read before the port is disposed; from limits it to this card's lines.
            string[] card = PrintedCard(from);
            port.Dispose();
            Assert.False(port.IsOpen);
            Assert.Equal("EP00000412", firmware);
            Assert.Equal(0x09, state);
            Assert.Equal(31, offset);
            Assert.Contains("text x 5 y 300 font C \"Driver\"", card);
        }

        [Fact]
        public void WindriverOpenPortRefusesNoNameAndOtherDriver()
        {
            Environment.SetEnvironmentVariable("VELSATO_PRINTERS", "Office Laser;Card Printer=" + _F.Port);
            WindriverInterface port = new WindriverInterface();
            // With no Port name set, OpenPort gives -1; a listed name without '=' and a port, and
            // a name that is not listed, both give -4, and none of them leaves the port open.
            Assert.Equal(-1, port.OpenPort());
            port.Port = "Office Laser";
            Assert.Equal(-4, port.OpenPort());
            port.Port = "Not Installed";
            Assert.Equal(-4, port.OpenPort());
            Assert.False(port.IsOpen);
        }
    }
}
