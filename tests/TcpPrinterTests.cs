/*
 * Drives TcpInterface and the printer drivers, through PrinterDispatcher or directly, against the
 * fixture printer on a TCP port. A few tests use their own TcpListener thread to control reply
 * timing and size. StandInTests supplies helpers to connect and to read card records. Tests read
 * results from DataReceived events signalled through AutoResetEvent, from ref parameters, from the
 * fixture's log lines, and from the card record the fixture writes as an image with a txt listing
 * beside it. Most tests collect values first and assert after disposing the port, so the port is
 * closed even when an assertion fails. PrinterStateTests runs a BasicPrinterState subclass through
 * a three-step command chain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VELSATO.Imaging;
using VELSATO.Interface;
using VELSATO.Printer;
using Xunit;
using PT = VELSATO.Printer.PrinterDispatcher.PrinterType;

namespace VELSATO.Tests
{
    /// <summary>
    /// Shared steps: a dispatcher of the given type on an open port to the stand-in, waiting for
    /// answers; the record of a printed card.
    /// </summary>
    public abstract class StandInTests
    {
        protected readonly PrinterStandInFixture _F;
        protected StandInTests(PrinterStandInFixture f) { _F = f; }

        /// <summary>
        /// Type is set before ComPort. When a test later changes Type, it assigns ComPort again
        /// before the next command.
        /// </summary>
        protected PrinterDispatcher Connect(out TcpInterface port, PT type = PT.CXone)
        {
            port = _F.Open();
            PrinterDispatcher d = new PrinterDispatcher();
            d.Type = type;
            d.ComPort = port;
            d.Printer.WaitForAnswer = true;
            return d;
        }

        protected string[] PrintedCard(int fromLine)
        {
            // WaitForCard returns the card image's path; the text listing sits beside it with a
            // .txt extension.
            return File.ReadAllLines(Path.ChangeExtension(_F.WaitForCard(fromLine), ".txt"));
        }

        protected static bool Black(Bitmap b, int x, int y)
        {
            // A brightness threshold rather than exact ARGB equality, so any dark pixel counts as
            // black.
            return b.GetPixel(x, y).GetBrightness() < 0.5;
        }
    }

    public class TcpInterfaceTests : StandInTests, IClassFixture<PrinterStandInFixture>
    {
        public TcpInterfaceTests(PrinterStandInFixture f) : base(f) { }

        private static byte[] B(string s)
        {
            byte[] b = null;
            StringUtils.StringToByteArray(s, ref b);
            return b;
        }

        [Fact]
        public void SendsAndReceivesFixedAndCrTerminatedAnswers()
        {
            List<string> answers = new List<string>();
            AutoResetEvent got = new AutoResetEvent(false);
            using (TcpInterface port = _F.Open())
            {
                port.DataReceived += delegate (object s, DataReceivedEventArgs e)
                {
                    // With true, control bytes appear as "<hex>", so a trailing CR reads "<0D>".
                    answers.Add(StringUtils.ConvertDataToString(e.Data, e.BytesReceived, true));
                    got.Set();
                };
                // Send expects no answer. Only the three SendWithReceive calls add entries, which
                // is why the list ends with three.
                Assert.Equal(0, port.Send(B("\x1b" + "c"), 2));
                Assert.Equal(0, port.SendWithReceive(B("\x1b" + "a"), 2, 10));
                Assert.True(got.WaitOne(5000));
                // -1 reads up to the carriage return, and the CR stays in the answer.
                Assert.Equal(0, port.SendWithReceive(B("\x1b%oc"), 4, -1));
                Assert.True(got.WaitOne(5000));
                // One byte is expected, so the answer is the single control byte shown as "<09>".
                Assert.Equal(0, port.SendWithReceive(B("\x1a"), 1, 1, 100));
                Assert.True(got.WaitOne(5000));
            }
            Assert.Equal(new[] { "CX01.05.12", "+031<0D>", "<09>" }, answers.ToArray());
        }

        [Fact]
        public void SilentPrinterGivesTimeout()
        {
            DataReceivedEventArgs answer = null;
            AutoResetEvent got = new AutoResetEvent(false);
            using (TcpInterface port = _F.Open(20))
            {
                port.DataReceived += delegate (object s, DataReceivedEventArgs e) { answer = e; got.Set(); };
                // ESC 3 ejects the card and has no answer
                Assert.Equal(0, port.SendWithReceive(B("\x1b" + "3"), 2, 10));
                Assert.True(got.WaitOne(5000));
            }
            // answer is read after the using block. The event has already set it before WaitOne
            // returned.
            Assert.True(answer.TimeoutOccured);
            Assert.Equal(0, answer.BytesReceived);
        }

        [Fact]
        public void ReplyInTwoPiecesIsHandedOnWhole()
        {
            // Port 0 lets the OS pick a free port; LocalEndpoint reports the number chosen.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Thread printer = new Thread(delegate ()
            {
                using (TcpClient c = l.AcceptTcpClient())
                {
                    NetworkStream s = c.GetStream();
                    // "|" marks where each reply is split into two writes 40 ms apart. The
                    // interface must join "CX01" with ".05.12" into 10 bytes, and "+0" with "31\r"
                    // up to the CR.
                    foreach (string reply in new[] { "CX01|.05.12", "+0|31\r" })
                    {
                        // Each command is two bytes, so both are consumed before its reply is
                        // written.
                        s.ReadByte();   // ESC and the command letter
                        s.ReadByte();
                        foreach (string piece in reply.Split('|'))
                        {
                            s.Write(B(piece), 0, piece.Length);
                            Thread.Sleep(40);
                        }
                    }
                    // Blocks until the client closes, so the server does not end the connection
                    // while answers are still expected.
                    s.ReadByte();   // until the port closes
                }
            });
            printer.Start();
            List<DataReceivedEventArgs> answers = new List<DataReceivedEventArgs>();
            AutoResetEvent got = new AutoResetEvent(false);
            using (TcpInterface port = new TcpInterface())
            {
                port.Port = "127.0.0.1";
                port.TcpPort = ((IPEndPoint)l.LocalEndpoint).Port;
                port.DataReceived += delegate (object s, DataReceivedEventArgs e) { answers.Add(e); got.Set(); };
                Assert.Equal(0, port.OpenPort());
                Assert.Equal(0, port.SendWithReceive(B("\x1b" + "a"), 2, 10));
                Assert.True(got.WaitOne(5000));
                Assert.Equal(0, port.SendWithReceive(B("\x1b" + "b"), 2, -1));
                Assert.True(got.WaitOne(5000));
            }
            // Join returns because leaving the using block closed the port and ended the pending
            // ReadByte.
            printer.Join();
            l.Stop();
            // Each split reply arrives as exactly one event.
            Assert.Equal(new[] { "CX01.05.12", "+031<0D>" }, answers.ConvertAll(e => StringUtils.ConvertDataToString(e.Data, e.BytesReceived, true)).ToArray());
        }

        [Fact]
        public void ReplyLongerThanTheReadBufferIsHandedOn()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Thread printer = new Thread(delegate ()
            {
                using (TcpClient c = l.AcceptTcpClient())
                {
                    NetworkStream s = c.GetStream();
                    s.ReadByte();
                    // 5000 bytes with 'y' last. Index 4999 proves that the end of the reply
                    // arrived in the same event.
                    s.Write(B(new string('x', 4999) + "y"), 0, 5000);
                    s.ReadByte();   // until the port closes
                }
            });
            printer.Start();
            DataReceivedEventArgs answer = null;
            AutoResetEvent got = new AutoResetEvent(false);
            using (TcpInterface port = new TcpInterface())
            {
                port.Port = "127.0.0.1";
                port.TcpPort = ((IPEndPoint)l.LocalEndpoint).Port;
                port.DataReceived += delegate (object s, DataReceivedEventArgs e) { answer = e; got.Set(); };
                Assert.Equal(0, port.OpenPort());
                // A 1-byte send that expects 5000 bytes back.
                Assert.Equal(0, port.SendWithReceive(B("\x1b"), 1, 5000));
                Assert.True(got.WaitOne(5000));
            }
            printer.Join();
            l.Stop();
            Assert.False(answer.TimeoutOccured);
            Assert.Equal(5000, answer.BytesReceived);
            Assert.Equal((byte)'y', answer.Data[4999]);
        }

        [Fact]
        public void OpenRefusedWhenNothingListens()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // Taking a port from a listener and then stopping it gives a port where a connection
            // is refused.
            int free = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            TcpInterface port = new TcpInterface();
            port.Port = "127.0.0.1";
            port.TcpPort = free;
            // A refused connection returns -2, and the port stays closed. A send on the closed
            // port returns -1.
            Assert.Equal(-2, port.OpenPort());
            Assert.False(port.IsOpen);
            Assert.Equal(-1, port.SendWithReceive(B("\x1b" + "a"), 2, 10));
        }
    }

    public class PrinterDispatcherTests : StandInTests, IClassFixture<PrinterStandInFixture>
    {
        public PrinterDispatcherTests(PrinterStandInFixture f) : base(f) { }

        [Fact]
        public void ForwardsCommandsToTheChosenDriver()
        {
            TcpInterface port = _F.Open();
            // Asyncron is set before the dispatcher gets the port. The assertion below shows that
            // it reads false after the dispatcher has used the port.
            port.Asyncron = true;
            PrinterDispatcher d = new PrinterDispatcher();
            d.Type = PT.CXone;
            d.ComPort = port;
            d.Printer.WaitForAnswer = true;
            List<PrinterMessageEventArgs> msgs = new List<PrinterMessageEventArgs>();
            d.MsgEvent += delegate (object s, PrinterMessageEventArgs e) { msgs.Add(e); };
            string version = "";
            // r is kept and asserted only after the port is disposed.
            int r = d.GetFirmware(ref version);
            port.Dispose();
            Assert.Equal(0, r);
            Assert.IsType<CXoneComm>(d.Printer);
            Assert.Same(port, d.Printer.ComPort);
            Assert.False(port.Asyncron);
            Assert.Equal("CX01.05.12", version);
            // The first message raised by the CXone driver carries the msgCXone type.
            Assert.Equal(PrinterMessageEventArgs.PrinterMessageType.msgCXone, msgs[0].MessageType);
        }

        [Fact]
        public void WithoutPrinterEveryCallGivesMinusOne()
        {
            PrinterDispatcher d = new PrinterDispatcher();
            byte state = 0;
            string data = "";
            // With no Type and no ComPort set, every forwarded call returns -1.
            Assert.Equal(-1, d.GetFirmware());
            Assert.Equal(-1, d.PrinterState(ref state));
            Assert.Equal(-1, d.PrintCard());
            Assert.Equal(-1, d.ReadRfidCardNumber(ref data));
            Assert.Equal(-1, d.PrinterReset3());
        }

        [Fact]
        public void PrinterReset3RefusedForCXone()
        {
            TcpInterface port;
            PrinterDispatcher d = Connect(out port);
            List<PrinterMessageEventArgs> msgs = new List<PrinterMessageEventArgs>();
            d.MsgEvent += delegate (object s, PrinterMessageEventArgs e) { msgs.Add(e); };
            int from = _F.LineCount;
            // For CXone this reset returns -3 and reports error -4 in its message. The same call
            // returns 0 once the type is EasyPrinter, and the fixture logs "reset".
            Assert.Equal(-3, d.PrinterReset3());
            Assert.Equal(-4, msgs[0].ErrorNumber);
            d.Type = PT.EasyPrinter;
            d.ComPort = port;
            Assert.Equal(0, d.PrinterReset3());
            Assert.NotNull(_F.WaitForLine("reset", from));
            port.Dispose();
        }
    }

    public class BasicPrinterTests : StandInTests, IClassFixture<PrinterStandInFixture>
    {
        public BasicPrinterTests(PrinterStandInFixture f) : base(f) { }

        [Fact]
        public void FeedsMovesAndEjectsCard()
        {
            TcpInterface port;
            PrinterDispatcher d = Connect(out port);
            // Start values are the opposite of the expected results (0xFF where the result should
            // be 0, 0 where bits should be set), so a ref the call never writes fails the
            // assertions.
            byte empty = 0xFF, fed = 0, ejected = 0xFF;
            d.PrinterState(ref empty);
            Assert.Equal(0, d.FeedCardFromHopper());
            Assert.Equal(0, d.MoveCardForward(20540));
            Assert.Equal(0, d.MoveCardBackward(24930));
            d.PrinterState(ref fed);
            Assert.Equal(0, d.ExitCard());
            d.PrinterState(ref ejected);
            // These results are not checked. Only the reboot, firmware and direction reads that
            // follow are.
            d.FeedCardFromFrontSlot();
            d.AbortFeed();
            d.DisableFeed();
            d.PrinterReset1();
            d.PrinterReset2();
            Assert.Equal(0, d.PrinterReboot());
            string version = "", dir = "";
            Assert.Equal(0, d.GetFirmware(ref version));
            Assert.Equal(0, d.ReadDirectionDetection(ref dir));
            // The log line confirms that the backward move reached the fixture with its distance
            // unchanged.
            Assert.NotNull(_F.WaitForLine("card moved backward 24930"));
            port.Dispose();
            Assert.Equal(0, empty & BasicPrinter.CXM_CARD_IN_PRINT_POS);
            Assert.Equal(BasicPrinter.CXM_CARD_IN_PRINT_POS | BasicPrinter.CXM_PHOTO_SENSOR_PRINT_POS, fed);
            Assert.Equal(0, ejected);
            Assert.Equal("CX01.05.12", version);
            Assert.Equal("DIR:FRNT", dir);
        }

        [Fact]
        public void PrintWithoutCardSetsErrorUntilReset()
        {
            TcpInterface port;
            PrinterDispatcher d = Connect(out port);
            byte state = 0, after = 0xFF;
            string error = "", cleared = "";
            // With the card ejected, printing empty data puts the printer in error state with
            // "E003". PrinterReset1 then clears the state to 0 and the error number to "0000".
            d.ExitCard();
            d.Printer.InitPrintData();
            d.PrintCard();
            d.PrinterState(ref state);
            d.Printer.ReadErrorNumber(ref error);
            d.PrinterReset1();
            d.PrinterState(ref after);
            d.Printer.ReadErrorNumber(ref cleared);
            port.Dispose();
            Assert.Equal(BasicPrinter.CXM_ERROR, state);
            Assert.Equal("E003", error);
            Assert.Equal(0, after);
            Assert.Equal("0000", cleared);
        }

        [Fact]
        public void SetValuesReadBackClamped()
        {
            TcpInterface port;
            PrinterDispatcher d = Connect(out port);
            int card = 0, re = 0, head = 0, chip = 0, energy = 0, temp = 0, factory = 0, corr = 0;
            byte reader = 0, bits = 0, bitsExt = 0;
            string serial = "", mac = "", ip = "", gw = "", mask = "";
            d.SetFactoryCardPositionOffset(-120);
            d.GetFactoryCardPositionOffset(ref card);
            d.SetFactoryReCardPositionOffset(7);
            d.GetFactoryReCardPositionOffset(ref re);
            // Head offset 600 reads back as 500, and chipcard offset -700 as -500. Card offsets
            // -120 and 7 come back unchanged.
            d.Printer.SetFactoryHeadPositionOffset(600);
            d.Printer.GetFactoryHeadPositionOffset(ref head);
            d.Printer.SetChipcardPositionOffset(-700);
            d.Printer.GetChipcardPositionOffset(ref chip);
            d.SetPrintEnergy(150);
            d.SetEraseEnergy(-20);
            // The temporary energy 25 is read before the reboot. After the reboot the stored print
            // energy of 150 reads back as 100.
            d.SetTemporaryPrintEnergy(25);
            d.GetPrintEnergy(ref temp);
            d.PrinterReboot();
            d.GetPrintEnergy(ref energy);
            d.SetFactoryPrintEnergy(-5);
            d.GetFactoryPrintEnergy(ref factory);
            // Position correction 60 reads back as 50.
            d.SetPrinterPositionCorrection(60);
            d.GetPrinterPositionCorrection(ref corr);
            d.SetChipreaderType(3);
            d.GetChipreaderType(ref reader);
            d.SetPrinterDefinitionBits(0x2B);
            d.GetPrinterDefinitionBits(ref bits);
            d.SetPrinterDefinitionBitsExt(0x81);
            d.GetPrinterDefinitionBitsExt(ref bitsExt);
            // The serial number comes back zero-padded to 10 digits ("0000012345"), and the
            // 11-character MAC padded to 12.
            d.SetPrinterSerialNumber("12345");
            d.GetPrinterSerialNumber(ref serial);
            d.SetPrinterMAC("0050C2E9412");
            d.GetPrinterMAC(ref mac);
            d.SetPrinterIP("10.1.2.3");
            d.GetPrinterIP(ref ip);
            d.SetPrinterGW("10.1.2.254");
            d.GetPrinterGW(ref gw);
            d.SetPrinterSubnetMask("255.255.0.0");
            Assert.Equal(-3, d.SetPrinterSubnetMask("255.255.0"));
            d.GetPrinterSubnetMask(ref mask);
            port.Dispose();
            Assert.Equal(new[] { -120, 7, 500, -500 }, new[] { card, re, head, chip });
            Assert.Equal(new[] { 25, 100, -5, 50 }, new[] { temp, energy, factory, corr });
            Assert.Equal(new byte[] { 3, 0x2B, 0x81 }, new[] { reader, bits, bitsExt });
            Assert.Equal(new[] { "0000012345", "00050C2E9412", "10.1.2.3", "10.1.2.254", "255.255.0.0" },
                new[] { serial, mac, ip, gw, mask });
        }

        [Fact]
        public void ReadsMagnetTrackJisIIAndAdValue()
        {
            TcpInterface port;
            PrinterDispatcher d = Connect(out port);
            string track = "", none = "", other = "x";
            int ad = 0;
            d.ExitCard();
            // Without a card, JIS II reads "000" and still returns 0.
            Assert.Equal(0, d.ReadMagnetData(MagnetTrack.JIS_II, ref none));
            d.FeedCardFromHopper();
            Assert.Equal(0, d.ReadMagnetData(MagnetTrack.JIS_II, ref track));
            // ISO track 1 returns -2 and clears the string; other starts as "x" so the test can
            // see it was overwritten.
            Assert.Equal(-2, d.ReadMagnetData(MagnetTrack.ISO_Track1, ref other));
            Assert.Equal(0, d.GetAdValue(ref ad, 12));
            d.ExitCard();
            port.Dispose();
            Assert.Equal("000", none);
            Assert.Equal("012940123456789", track);
            Assert.Equal("", other);
            Assert.Equal(844, ad);
        }

        [Fact]
        public void MaterialTypeNamesBothWays()
        {
            // Every listed name maps to a value and back to the same name. An unknown name maps to
            // UNKNOWN_TYPE.
            foreach (string name in BasicPrinter.GetMaterialTypes())
                Assert.Equal(name, BasicPrinter.GetMaterialTypeName(BasicPrinter.GetMaterialTypeValue(name)));
            Assert.Equal("HIGH QUALITY BT1", BasicPrinter.GetMaterialTypeName(TrwMaterialType.HIGH_QUALITY_BT1));
            Assert.Equal(TrwMaterialType.UNKNOWN_TYPE, BasicPrinter.GetMaterialTypeValue("blue type 1"));
        }

        [Fact]
        public void AnswersOfAReplacedPortNoLongerReachThePrinter()
        {
            CXoneComm p = new CXoneComm();
            int messages = 0;
            p.MessageEvent += delegate (object s, PrinterMessageEventArgs e) { messages++; };
            AutoResetEvent got = new AutoResetEvent(false);
            using (TcpInterface old = _F.Open())
            {
                p.ComPort = old;
                // Once ComPort is replaced, answers on the old port raise no MessageEvent on the
                // driver, so messages stays 0.
                p.ComPort = new TcpInterface();
                old.DataReceived += delegate (object s, DataReceivedEventArgs e) { got.Set(); };
                Assert.Equal(0, old.SendWithReceive(new byte[] { 0x1B, (byte)'a' }, 2, 10));
                Assert.True(got.WaitOne(5000));
            }
            Assert.Equal(0, messages);
        }

        [Fact]
        public void FailedSendOfPrintDataIsReported()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            TcpInterface port = new TcpInterface();
            port.Port = "127.0.0.1";
            port.TcpPort = ((IPEndPoint)l.LocalEndpoint).Port;
            Assert.Equal(0, port.OpenPort());
            Socket printer = l.AcceptSocket();
            // Linger on with zero timeout makes Close reset the connection instead of closing it
            // gracefully. The 200 ms sleep lets the reset reach the client before the send.
            printer.LingerState = new LingerOption(true, 0);
            printer.Close();   // the printer resets the connection
            l.Stop();
            Thread.Sleep(200);
            CXoneComm p = new CXoneComm();
            p.ComPort = port;
            byte[] data = new byte[] { 1, 2, 3 };
            Assert.NotEqual(0, p.SendPrinterData(ref data, 3));
        }
    }

    public class CXonePrintTests : StandInTests, IClassFixture<PrinterStandInFixture>
    {
        public CXonePrintTests(PrinterStandInFixture f) : base(f) { }

        [Fact]
        public void PrintsCardWithAreaTextsAndBitmap()
        {
            TcpInterface port;
            PrinterDispatcher d = Connect(out port);
            BasicPrinter p = d.Printer;
            Bitmap square = new Bitmap(32, 32);   // black, with a white 16x16 hole
            using (Graphics g = Graphics.FromImage(square))
            {
                g.Clear(Color.Black);
                g.FillRectangle(Brushes.White, 8, 8, 16, 16);
            }
            d.FeedCardFromHopper();
            p.InitPrintData();
            // The record shows both a print area and an erase area over y 180-420.
            p.AddPrintArea(2, 40, 180, 420);
            p.AddText("Small", 4, 150, false, false);
            // For LargeDoubleAll with these flags, the record shows font E, wide, high and turned.
            p.AddText("Big", 4, 300, false, true, PrinterFonts.LargeDoubleAll, false);
            // 32 rows placed at y 200 cover y 200-231. The pixel checks put the bitmap at card x
            // 32-63 for x argument 4.
            p.AddBitmap(4, 200, square, 4, 32, Ditheringalgorithm.Dither_None);
            int from = _F.LineCount;
            Assert.Equal(0, d.PrintCard());
            string png = _F.WaitForCard(from);
            port.Dispose();
            Assert.Equal(new[] { "print area y 180-420", "erase area y 180-420", "text x 4 y 150 font C \"Small\"",
                "text x 4 y 300 font E wide high turned \"Big\"", "raster 32 rows y 200-231" }, PrintedCard(from));
            using (Bitmap card = new Bitmap(png))
            {
                // (34,202) and (62,229) lie in the black frame. The 16×16 hole covers card x 40-55
                // and y 208-223, so (48,216) is white, as are (30,210), (65,210) and (48,197)
                // outside the bitmap.
                Assert.True(Black(card, 34, 202) && Black(card, 62, 229));
                Assert.False(Black(card, 48, 216) || Black(card, 30, 210) || Black(card, 48, 197) || Black(card, 65, 210));
            }
        }

        [Fact]
        public void PartialEraseSendsEnclosingRectangle()
        {
            TcpInterface port;
            PrinterDispatcher d = Connect(out port);
            BasicPrinter p = d.Printer;
            d.FeedCardFromHopper();
            p.InitPrintData();
            p.AddPrintArea(2, 20, 180, 300, false);
            // Adding a partial area sends one rectangle enclosing both: x from 2 to 40 and y from
            // 180 to 420. The print area line reads y 100-999.
            p.AddPrintArea(10, 40, 250, 420, true);
            int from = _F.LineCount;
            d.PrintCard();
            string[] card = PrintedCard(from);
            port.Dispose();
            Assert.Equal(new[] { "print area y 100-999", "partial erase x 2-40 y 180-420" }, card);
        }
    }

    public class EasyPrinterTests : StandInTests, IClassFixture<EasyStandInFixture>
    {
        public EasyPrinterTests(EasyStandInFixture f) : base(f) { }

        private EasyPrinterComm Connect(out TcpInterface port)
        {
            // Calls the base helper with the Easy type and casts the driver it created.
            return (EasyPrinterComm)Connect(out port, PT.EasyPrinter).Printer;
        }

        /// <summary>
        /// Each call feeds a card, prints one fixed text in a fixed area with the given erase
        /// flags, and returns only the record lines of this print.
        /// </summary>
        private string[] Print(EasyPrinterComm p, bool edge, bool noErase)
        {
            p.FeedCardFromHopper();
            p.InitPrintData();
            p.EdgeErase = edge;
            p.SetPrintWithoutErase(noErase);
            p.AddPrintArea(10, 60, 200, 500);
            p.AddText("Hello", 5, 300, false, false, PrinterFonts.MediumDoubleHeight, false);
            int from = _F.LineCount;
            Assert.Equal(0, p.PrintCard());
            return PrintedCard(from);
        }

        [Fact]
        public void PrintsCardWithText()
        {
            TcpInterface port;
            EasyPrinterComm p = Connect(out port);
            string[] card = Print(p, false, false);
            port.Dispose();
            // The Easy record writes erase y values zero-padded to four digits (0200-0500).
            // MediumDoubleHeight shows as font D high.
            Assert.Equal(new[] { "print area y 200-500", "erase x 10-60 y 0200-0500", "text x 5 y 300 font D high \"Hello\"" }, card);
            Assert.Equal(0x412, p.PrinterFirmwareVersion);
        }

        [Fact]
        public void EraseModesOfPrintAndArea()
        {
            TcpInterface port;
            EasyPrinterComm p = Connect(out port);
            string[] edge = Print(p, true, false);
            string[] none = Print(p, false, true);
            bool permanent = false;
            int fromY = 0, toY = 0, fromX = 0, toX = 0;
            // A PERMANENT erase area reads back exactly. The two-argument form reads back as
            // non-permanent, with x 0-96. NONE reads back all zeros.
            p.SendEraseArea(150, 900, 2, 96, EasyPrinterComm.EasyAreaEraseType.PERMANENT);
            Assert.Equal(0, p.GetEraseType(ref permanent, ref fromY, ref toY, ref fromX, ref toX));
            Assert.True(permanent);
            Assert.Equal(new[] { 150, 900, 2, 96 }, new[] { fromY, toY, fromX, toX });
            p.SendEraseArea(100, 800);
            p.GetEraseType(ref permanent, ref fromY, ref toY, ref fromX, ref toX);
            Assert.False(permanent);
            Assert.Equal(new[] { 100, 800, 0, 96 }, new[] { fromY, toY, fromX, toX });
            p.SendEraseArea(0, 0, 0, 0, EasyPrinterComm.EasyAreaEraseType.NONE);
            p.GetEraseType(ref permanent, ref fromY, ref toY, ref fromX, ref toX);
            port.Dispose();
            Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { fromY, toY, fromX, toX });
            // Each record's second line names the erase mode: edge erase for the first print, no
            // erase for the second.
            Assert.Equal("edge erase x 10-60 y 0200-0500", edge[1]);
            Assert.Equal("print without erase", none[1]);
        }

        [Fact]
        public void MaterialDisplayAndTransparentMode()
        {
            TcpInterface port;
            EasyPrinterComm p = Connect(out port);
            TrwMaterialType type = TrwMaterialType.UNKNOWN_TYPE;
            string ext = "", silent = "x", back = "";
            p.SetMaterialType(TrwMaterialType.BLACK_TYPE_2);
            Assert.Equal(0, p.GetMaterialType(ref type));
            int from = _F.LineCount;
            p.SetDisplayContent(false, "Insert card");
            Assert.NotNull(_F.WaitForLine("display: Insert card", from));
            // With true, the text argument is not shown; the fixture logs "display: auto".
            p.SetDisplayContent(true, "ignored");
            Assert.NotNull(_F.WaitForLine("display: auto", from));
            p.ReadExtRfidCardNumber(ref ext);
            // The short timeout makes the read in transparent mode end quickly with an empty
            // result. silent starts as "x" so the empty result shows it was cleared.
            port.Timeout = 40;
            p.TransparentMode(true);
            p.ReadExtRfidCardNumber(ref silent);
            p.TransparentMode(false);
            p.ReadExtRfidCardNumber(ref back);
            port.Dispose();
            Assert.Equal(TrwMaterialType.BLACK_TYPE_2, type);
            Assert.Equal("04A23B1C5D6E80\r", ext);
            Assert.Equal("", silent);
            Assert.Equal(ext, back);
        }

        [Fact]
        public void RfidAndMifare()
        {
            TcpInterface port;
            PrinterDispatcher d = Connect(out port, PT.EasyPrinter);
            EasyPrinterComm p = (EasyPrinterComm)d.Printer;
            string number = "", data = "", all = "", uid = "", ext = "";
            byte[] key = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, wrong = { 1, 2, 3, 4, 5, 6 };
            byte[] block = new byte[16], read = null;
            block[0] = 0xCA; block[15] = 0xFE;
            p.ReadRfidCardNumber(ref number);
            Assert.Equal(0, d.ReadExtRfidCardNumber(ref ext));
            p.ReadRfidCardData(ref data, 2);
            p.ReadRfidCardData(ref all, 1);
            // A wrong key fails with -3, and so does a write before any successful authentication.
            Assert.Equal(-3, p.MifareAuthenticate(4, 0x60, wrong));
            Assert.Equal(-3, p.MifareWrite(5, block));
            Assert.Equal(0, p.MifareAuthenticate(4, 0x60, key));
            Assert.Equal(0, p.MifareWrite(5, block));
            Assert.Equal(0, p.MifareRead(5, ref read));
            // Block 8 lies in the next sector of a MIFARE Classic card, outside the sector
            // authenticated through block 4, so the write is refused with -3.
            Assert.Equal(-3, p.MifareWrite(8, block));
            Assert.Equal(0, p.MifareUid(ref uid));
            port.Dispose();
            Assert.Equal("0077740828", number);
            Assert.Equal("04A23B1C5D6E80\r", ext);
            Assert.Equal("MF<0D>CS3F7A12<0D>", data);
            Assert.StartsWith("MF<0D>0077740828<0D>", all);
            // The block read back carries the written first and last bytes, 0xCA and 0xFE.
            Assert.Equal("SCA0000000000000000000000000000FE", StringUtils.ByteArrayToString(read));
            Assert.Equal("04A23B1C", uid);
        }

        [Fact]
        public void SensorsCountersAndPrinthead()
        {
            TcpInterface port;
            EasyPrinterComm p = Connect(out port);
            short value = 0;
            short[] buffer = new short[400], areas = new short[8], borders = new short[2];
            string head = "", printed = "", headCount = "", cleaning = "", direction = "";
            int correction = 0;
            Assert.Equal(0, p.ReadSensorValue(ref value));
            Assert.Equal(0, p.ReadSensorBuffer(ref buffer));
            Assert.Equal(0, p.ReadSensorAreas(ref areas));
            Assert.Equal(0, p.ReadSensorBorders(ref borders));
            // After all counters are reset, one print is made and then the printhead counter is
            // reset. The printer counter reads 1, the head counter 0 and the cleaning counter 1.
            p.ResetAllCounters();
            Print(p, false, false);
            p.ResetPrintheadCounter();
            p.ReadPrinterCounter(ref printed);
            p.ReadPrintheadCounter(ref headCount);
            p.ReadCleaningCounter(ref cleaning);
            Assert.Equal(0, p.GetPrintheadState(ref head));
            p.GetPrintEnergyPrintheadCorrectionOffset(ref correction);
            p.ReadDirectionDetection(ref direction);
            port.Dispose();
            Assert.Equal(95, value);
            Assert.Equal(new short[] { 95, 96 }, new[] { buffer[0], buffer[1] });
            Assert.Equal(874, buffer[200]);
            Assert.Equal(new short[] { 150, 850 }, borders);
            Assert.Equal(new[] { "0000000001", "0000000000", "0000000001" }, new[] { printed, headCount, cleaning });
            Assert.Equal("R=1853 OHM", head);
            Assert.Equal(12, correction);
            Assert.Equal("DIR:FRNT\r", direction);
        }

        [Fact]
        public void InternalOptionNames()
        {
            EasyPrinterComm p = new EasyPrinterComm();
            foreach (string name in p.GetInternalOptions())
                Assert.Equal(name, p.GetInternalOptionName(p.GetInternalOptionValue(name)));
            // Option names round-trip through their values. 0x55 has a fixed name, and an unknown
            // name maps to 0xFF.
            Assert.Equal("FL20 GIGATEK", p.GetInternalOptionName(0x55));
            Assert.Equal(0xFF, p.GetInternalOptionValue("unknown"));
        }
    }

    public class PrinterStateTests : StandInTests, IClassFixture<PrinterStandInFixture>
    {
        public PrinterStateTests(PrinterStandInFixture f) : base(f) { }

        /// <summary>
        /// A job as callers write one: firmware, then state, then data the printer does not answer.
        /// </summary>
        private class Job : BasicPrinterState
        {
            public readonly List<string> Steps = new List<string>();
            public readonly List<int> Errors = new List<int>();
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public int Thread = -1;

            public Job(PrinterDispatcher d)
            {
                PrinterDisp = d;
                MessageFilter = PrinterMessageEventArgs.PrinterMessageType.msgCXone;
            }

            /// <summary>
            /// The state is set before the command, so the first answer's message finds state 1.
            /// </summary>
            protected override void StartCommand()
            {
                _AutoState = 1;
                _printerDispatcher.GetFirmware();
            }

            protected override void StateHandler(object sender, PrinterMessageEventArgs e)
            {
                Thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
                Steps.Add(_AutoState + ":" + StringUtils.ConvertDataToString(e.Data, e.DataCount, true));
                // State 1 (firmware answer) sends PrinterState. State 2 (state answer) sends an
                // eject that gets no answer. State 3, reached on the eject's timeout, signals
                // Done. Steps holds one entry per state as "state:data".
                if (_AutoState == 1)
                    _printerDispatcher.PrinterState();
                else if (_AutoState == 2)
                {
                    // a loaded machine may take a second to answer; only the unanswered eject times out soon
                    _printerDispatcher.ComPort.Timeout = 20;
                    byte[] eject = { 0x1B, (byte)'3' };
                    _printerDispatcher.SendPrinterData(ref eject, 2, 1);
                }
                else
                    Done.Set();
                // The increment follows the dispatch, so the command sent in state n is answered
                // in state n + 1.
                _AutoState++;
            }

            protected override void ErrorHandler(object sender, PrinterMessageEventArgs e)
            {
                Errors.Add(e.ErrorNumber);
            }
        }

        [Fact]
        public void SubclassHandlesMessagesOnTimerThread()
        {
            TcpInterface port = _F.Open(2000);
            PrinterDispatcher d = new PrinterDispatcher();
            d.Type = PT.CXone;
            d.ComPort = port;
            d.FeedCardFromHopper();
            Job job = new Job(d);
            // The job starts by calling StartCommand; the fixture's answers then drive
            // StateHandler.
            job.StartPrintJob();
            bool done = job.Done.WaitOne(30000);
            job.StopPrintJob();
            int steps = job.Steps.Count;
            // The firmware request after StopPrintJob must not reach StateHandler, which the
            // unchanged step count checks after a 500 ms wait.
            d.GetFirmware();
            System.Threading.Thread.Sleep(500);
            port.Dispose();
            Assert.True(done);
            Assert.False(job.Run);
            Assert.Equal(new[] { "1:CX01.05.12", "2:<09>", "3:" }, job.Steps.ToArray());
            // One error numbered 1 is reported during the job; the unanswered eject's step records
            // no data ("3:").
            Assert.Equal(new[] { 1 }, job.Errors.ToArray());
            // Messages are handled on a thread other than the test's own.
            Assert.NotEqual(System.Threading.Thread.CurrentThread.ManagedThreadId, job.Thread);
            Assert.Equal(steps, job.Steps.Count);
        }
    }
}
