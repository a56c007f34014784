/*
 * Drives MarsComm against a native unit whose state lives in a temporary folder named by
 * MARS_STANDIN_DIR. An empty file "slot" there offers a card, and PrintCard writes card.bmp and
 * card.txt there, which the tests read to check placement and job settings. xUnit builds a new
 * instance for every test, so each test gets its own folder and MarsComm, and Dispose closes the
 * unit and removes the folder and the debug images. Besides 0 for success, the tests pin -4 for
 * calls the unit doesn't support and separate codes for a closed unit or a missing card.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using VELSATO.Imaging;
using VELSATO.Printer;
using Xunit;

namespace VELSATO.Tests
{
    /// <summary>
    /// MarsComm over the native stand-in of RIC250R_API.dll (stubs/mars), which works in the folder
    /// named by MARS_STANDIN_DIR; the file "slot" there is a card offered at the slot.
    /// </summary>
    public class MarsTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each instance's folder apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "mars-" + Guid.NewGuid().ToString("N"));
        private readonly MarsComm _mars = new MarsComm();

        /// <summary>
        /// These libc calls take a name with a backslash literally, which Dispose and the
        /// blocked-image test need.
        /// </summary>
        [DllImport("libc", EntryPoint = "unlink")]
        private static extern int Unlink(string path);

        [DllImport("libc", EntryPoint = "mkdir")]
        private static extern int MakeDir(string path, int mode);

        [DllImport("libc", EntryPoint = "rmdir")]
        private static extern int RemoveDir(string path);

        public MarsTests()
        {
            Directory.CreateDirectory(_dir);
            // Set before any MarsComm call, since the unit finds its folder through it;
            // OpenFailsWithoutUnit clears it again.
            Environment.SetEnvironmentVariable("MARS_STANDIN_DIR", _dir);
        }

        public void Dispose()
        {
            // Close's return code is ignored, because a test may have closed the unit already or
            // never opened it.
            _mars.Close();
            Directory.Delete(_dir, true);
            // CreateCardBitmap saves its debug images as files named .\*.bmp in the working directory;
            // File.Delete would map the backslash under MONO_IOMAP and miss them
            foreach (string pattern in new string[] { "*ZoomedBmp.bmp", "*CardBmp*.bmp" })
                foreach (string f in Directory.GetFiles(Environment.CurrentDirectory, pattern))
                    Unlink(f);
        }

        private void OfferCard()
        {
            File.WriteAllText(Path.Combine(_dir, "slot"), "");
        }

        [Fact]
        public void PrintsCardWithBitmapTextsAndArea()
        {
            OfferCard();
            // 0xFF is not the expected value, so a match shows that PrinterState wrote it.
            byte state = 0xFF;
            Assert.Equal(0, _mars.Open());
            Assert.Equal(0, _mars.FeedCardFromFrontSlot());
            Assert.Equal(0, _mars.PrinterState(ref state));
            // After feeding from the front slot, the card sits at the back photo sensor position.
            Assert.Equal(BasicPrinter.CXM_PHOTO_SENSOR_BACK_POS, state);

            Bitmap bmp = new Bitmap(100, 100);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Black, 0, 0, 50, 100);
            }
            // Placed at x 10, y 20, the image covers x 10 to 109 and y 20 to 119, with its black
            // half at x 10 to 59.
            _mars.AddBitmap(10, 20, bmp, 100, 100, Ditheringalgorithm.Dither_None);
            _mars.AddText("HELLO", 30, 40, false, false, 2, 1, 3);
            _mars.AddText("Card 2", 30, 80, true, true, 9, 1, 0);
            _mars.AddPrintArea(56, 368, 50, 625);
            Assert.Equal(0, _mars.PrintCard());

            using (Bitmap card = new Bitmap(Path.Combine(_dir, "card.bmp")))
            {
                Assert.Equal(new Size(312, 575), card.Size);
                // (30, 70) lies in the black half, (80, 70) in the white half, (5, 70) left of the
                // image and (30, 150) below it, so the card keeps the coordinates given to
                // AddBitmap.
                Assert.Equal(Color.Black.ToArgb(), card.GetPixel(30, 70).ToArgb());
                Assert.Equal(Color.White.ToArgb(), card.GetPixel(80, 70).ToArgb());
                Assert.Equal(Color.White.ToArgb(), card.GetPixel(5, 70).ToArgb());
                Assert.Equal(Color.White.ToArgb(), card.GetPixel(30, 150).ToArgb());
            }
            string[] job = File.ReadAllLines(Path.Combine(_dir, "card.txt"));
            // The job file records the area, both texts and the settings, and the "Card 2" line
            // carries 4 where AddText was given 9. The rotate, density, tph and emode lines appear
            // even though the test never sets them.
            Assert.Contains("area 0 56 368 50 625", job);
            Assert.Contains("text 0 1 30 40 2 1 3 HELLO", job);
            Assert.Contains("text 1 2 30 80 4 1 0 Card 2", job);
            Assert.Contains("rotate 180", job);
            Assert.Contains("density 22", job);
            Assert.Contains("tph 2300 6", job);
            Assert.Contains("emode 0 1", job);

            Assert.Equal(0, _mars.ExitCard());
            Assert.Equal(0, _mars.PrinterState(ref state));
            // After ExitCard no sensor reports a card, so the state is 0.
            Assert.Equal(0, state);
            Assert.Equal(0, _mars.Close());
        }

        [Fact]
        public void OffsetAndEnergyGiveOneUnsupportedCallsMinusFour()
        {
            OfferCard();
            Assert.Equal(0, _mars.Open());
            Assert.Equal(0, _mars.FeedCardFromFrontSlot());
            Assert.Equal(0, _mars.SetMifareOffset(9));
            Assert.Equal(0, _mars.SetPrintEnergy(-9));
            Assert.Equal(0, _mars.PrintCard());
            // Offset 9 shows up as rf 19 in the job, and energy -9 is accepted with a return of 0.
            Assert.Contains("rf 19", File.ReadAllLines(Path.Combine(_dir, "card.txt")));

            string version = "x";
            string data = "";
            byte[] bytes = new byte[1];
            Assert.Equal(-4, _mars.GetFirmware(ref version));
            // version starts as "x" to show that the call clears it even when it returns -4.
            Assert.Equal("", version);
            Assert.Equal(-4, _mars.FeedCardFromHopper());
            Assert.Equal(-4, _mars.ResetDirectionDetection());
            Assert.Equal(-4, _mars.ReadDirectionDetection(ref data));
            Assert.Equal(-4, _mars.PrinterReset3());
            Assert.Equal(-4, _mars.PrinterReboot());
            Assert.Equal(-4, _mars.SendPrinterData(ref bytes, 1));
        }

        [Fact]
        public void RefusesWhenClosedOrWithoutCard()
        {
            byte state = 0;
            // Before Open, the calls give these codes: PrintCard -12, FeedCardFromFrontSlot -1,
            // PrinterState and SetMifareOffset 9999, and Close -2.
            Assert.Equal(-12, _mars.PrintCard());
            Assert.Equal(-1, _mars.FeedCardFromFrontSlot());
            Assert.Equal(9999, _mars.PrinterState(ref state));
            Assert.Equal(9999, _mars.SetMifareOffset(0));
            Assert.Equal(-2, _mars.Close());

            Assert.Equal(0, _mars.Open());
            // A second Open on a unit that is already open gives -1.
            Assert.Equal(-1, _mars.Open());
            // no card offered: the unit times out (-13)
            Assert.Equal(9987, _mars.FeedCardFromFrontSlot());
            Assert.Equal(9897, _mars.MoveCardForward(10));
            // ExitCard succeeds with no card in the unit; PrintCard then gives -9 and writes no
            // job.
            Assert.Equal(0, _mars.ExitCard());
            Assert.Equal(-9, _mars.PrintCard());
            Assert.False(File.Exists(Path.Combine(_dir, "card.txt")));
        }

        [Fact]
        public void CardIsPrintedWhereDebugImagesCannotBeSaved()
        {
            // a folder stands where CreateCardBitmap saves its first debug image
            string blocked = Path.Combine(Environment.CurrentDirectory, @".\ZoomedBmp.bmp");
            // Combine keeps the backslash as part of the file name, and 0x1ED is mode octal 755.
            Assert.Equal(0, MakeDir(blocked, 0x1ED));
            try
            {
                OfferCard();
                Assert.Equal(0, _mars.Open());
                Assert.Equal(0, _mars.FeedCardFromFrontSlot());
                Bitmap bmp = new Bitmap(100, 100);
                using (Graphics g = Graphics.FromImage(bmp))
                    g.Clear(Color.Black);
                _mars.AddBitmap(10, 20, bmp, 100, 100, Ditheringalgorithm.Dither_None);
                // Printing succeeds even though the debug image can't be saved where the folder
                // stands.
                Assert.Equal(0, _mars.PrintCard());
            }
            finally
            {
                // Removed here in finally, since Dispose only unlinks files.
                RemoveDir(blocked);
            }
            // Checked after the folder is gone; because the whole bitmap is black, (30, 70) must
            // be black.
            using (Bitmap card = new Bitmap(Path.Combine(_dir, "card.bmp")))
                Assert.Equal(Color.Black.ToArgb(), card.GetPixel(30, 70).ToArgb());
        }

        [Fact]
        public void ResetClosesTheUnitForTheNextOpen()
        {
            Assert.Equal(0, _mars.Open());
            // The Open after PrinterReset1 gives 0, not the -1 of a second Open, so the reset
            // leaves the unit closed.
            Assert.Equal(0, _mars.PrinterReset1());
            Assert.Equal(0, _mars.Open());
        }

        [Fact]
        public void OpenFailsWithoutUnit()
        {
            // Without MARS_STANDIN_DIR, Open gives -1; Dispose still deletes the folder made in
            // the constructor.
            Environment.SetEnvironmentVariable("MARS_STANDIN_DIR", null);
            Assert.Equal(-1, _mars.Open());
        }
    }
}
