/*
 * Runs the serial and USB interfaces and the SmartComm driver against the printer fixture through
 * a pseudo-terminal. The fixture starts a relay process that links a pty file to the fixture's TCP
 * port, and each test opens that pty as its serial port. The Polled interface subclasses attach a
 * DataWaitingPoll timer that calls the base interface's received-data handler whenever bytes are
 * waiting. Answers reach the tests through DataReceived into a blocking collection, or through
 * printer message events gathered in a locked list that is polled for a text. xUnit creates a new
 * test-class instance per test, so each test gets its own port object and disposes it afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Threading;
using VELSATO.Imaging;
using VELSATO.Interface;
using VELSATO.Printer;
using DataReceivedEventArgs = VELSATO.Interface.DataReceivedEventArgs;
using Xunit;

namespace VELSATO.Tests
{
    /// <summary>
    /// Mono never raises SerialPort.DataReceived: while data waits, a 1 ms timer raises the
    /// port's received-data handler as the driver would. Nothing else of the transport changes.
    /// </summary>
    internal static class DataWaitingPoll
    {
        /// <summary>
        /// Ticks begin 1 ms after creation and repeat every 1 ms until the returned timer is
        /// disposed.
        /// </summary>
        public static Timer Start(SerialPort port, SerialDataReceivedEventHandler handler)
        {
            object busy = new object();
            return new Timer(delegate
            {
                // Timer callbacks can overlap on pool threads. TryEnter skips a tick while the
                // previous one still runs, so the handler is never entered twice at once for this
                // port.
                if (!Monitor.TryEnter(busy))
                    return;
                try
                {
                    // The handler receives the port as sender and null event args. A tick before
                    // OpenPort, or after closing, does nothing because IsOpen is checked first.
                    if (port.IsOpen && port.BytesToRead > 0)
                        handler(port, null);
                }
                catch (Exception) { }   // closed meanwhile
                finally { Monitor.Exit(busy); }
            }, null, 1, 1);
        }
    }

    public class PolledSerialInterface : SerialInterface
    {
        private readonly Timer _Poll;
        /// <summary>
        /// The base class's port object and handler are hooked in the constructor, before any test
        /// sets Port or opens it.
        /// </summary>
        public PolledSerialInterface() { _Poll = DataWaitingPoll.Start(comPort, comPort_DataReceived); }
        /// <summary>
        /// The timer is disposed first, so no tick reaches the handler while ClosePort runs.
        /// </summary>
        protected override void Dispose(bool fDisposing) { _Poll.Dispose(); ClosePort(); base.Dispose(fDisposing); }
    }

    public class PolledUsbInterface : UsbInterface
    {
        private readonly Timer _Poll;
        public PolledUsbInterface() { _Poll = DataWaitingPoll.Start(comPort, comPort_DataReceived); }
        protected override void Dispose(bool fDisposing) { _Poll.Dispose(); ClosePort(); base.Dispose(fDisposing); }
    }

    /// <summary>
    /// The printer stand-in and a pty pair (socat) whose other end is connected to its loopback
    /// port; Tty is the pty to open as the serial port.
    /// </summary>
    public class SerialPrinterFixture : PrinterStandInFixture, IDisposable
    {
        /// <summary>
        /// Path of the pty link inside the fixture's output directory. Tests assign it to the
        /// interface's Port.
        /// </summary>
        public readonly string Tty;
        private readonly Process _Socat;

        public SerialPrinterFixture() : this("cxone") { }

        protected SerialPrinterFixture(string model) : base(model)
        {
            Tty = Path.Combine(OutDir, "ttyV0");
            // The relay creates a pty linked at Tty and connects its other end to the fixture's
            // port. raw and echo=0 keep bytes unchanged and stop the pty from echoing commands
            // back as answers.
            ProcessStartInfo psi = new ProcessStartInfo("socat", "pty,link=" + Tty + ",raw,echo=0 tcp:127.0.0.1:" + Port);
            psi.UseShellExecute = false;
            _Socat = Process.Start(psi);
            // The loop waits at most 100 × 50 ms = 5 s for the link to appear. If it never
            // appears, the constructor still returns, and opening the port fails in the test.
            for (int i = 0; i < 100 && !File.Exists(Tty); i++)
                Thread.Sleep(50);
        }

        /// <summary>
        /// The class lists IDisposable itself, so the interface call maps to this hiding method
        /// rather than the base one. The relay is stopped and awaited before the base fixture is
        /// torn down.
        /// </summary>
        public new void Dispose()
        {
            if (!_Socat.HasExited)
                _Socat.Kill();
            _Socat.WaitForExit();
            base.Dispose();
        }
    }

    public sealed class EasySerialPrinterFixture : SerialPrinterFixture
    {
        /// <summary>
        /// Selects the "easy" model of the base fixture; the constructor chain starts the relay the
        /// same way as for the default model.
        /// </summary>
        public EasySerialPrinterFixture() : base("easy") { }
    }

    public class UsbEasyPrinterTests : IClassFixture<EasySerialPrinterFixture>
    {
        private readonly EasySerialPrinterFixture _Fx;

        public UsbEasyPrinterTests(EasySerialPrinterFixture fx)
        {
            _Fx = fx;
        }

        [Fact]
        public void CompressedPrintOverUsbShowsTheBitmap()
        {
            using (PolledUsbInterface port = new PolledUsbInterface())
            using (Bitmap bmp = new Bitmap(64, 64))
            {
                port.Port = _Fx.Tty;
                Assert.Equal(0, port.OpenPort());
                EasyPrinterComm easy = new EasyPrinterComm();
                easy.ComPort = port;
                easy.WaitForAnswer = true;
                Assert.Equal(0, easy.FeedCardFromFrontSlot());
                Graphics g = Graphics.FromImage(bmp);
                g.Clear(Color.White);
                // the top 8 rows, sent last, stay blank: the block ends in one long zero run
                g.FillRectangle(Brushes.Black, 0, 8, 32, 56);   // left half
                g.FillRectangle(Brushes.Black, 32, 8, 32, 8);   // and a bar below the blank rows
                g.Dispose();
                easy.InitPrintData();
                easy.AddBitmap(0, 200, bmp, 8, 64, Ditheringalgorithm.Dither_None);
                // Taking the line count before printing lets WaitForCard consider only lines
                // written by this print.
                int from = _Fx.LineCount;
                Assert.Equal(0, easy.PrintCard());
                string card = _Fx.WaitForCard(from);
                // The firmware version is known to the driver once the print session has run.
                Assert.Equal(0x412, easy.PrinterFirmwareVersion);
                // The record lists the bitmap's 64 rows from y 263 down to y 200, so bitmap row 0
                // is sent last.
                Assert.Contains("raster 64 rows y 263-200", File.ReadAllText(Path.ChangeExtension(card, "txt")));
                using (Bitmap printed = new Bitmap(card))
                {
                    // Bitmap row r lands at card y 200 + r. y 203 falls in the blank rows 0-7, y
                    // 208 and 230 in the black left half, and (50, 211) in the bar on rows 8-15. y
                    // 199 and 264 lie just outside rows 200-263.
                    Assert.Equal(Color.Black.ToArgb(), printed.GetPixel(10, 230).ToArgb());
                    Assert.Equal(Color.White.ToArgb(), printed.GetPixel(50, 230).ToArgb());
                    Assert.Equal(Color.Black.ToArgb(), printed.GetPixel(50, 211).ToArgb());
                    Assert.Equal(Color.White.ToArgb(), printed.GetPixel(10, 203).ToArgb());
                    Assert.Equal(Color.Black.ToArgb(), printed.GetPixel(10, 208).ToArgb());
                    Assert.Equal(Color.White.ToArgb(), printed.GetPixel(10, 199).ToArgb());
                    Assert.Equal(Color.White.ToArgb(), printed.GetPixel(10, 264).ToArgb());
                }
            }
        }
    }

    public class SerialInterfaceTests : IClassFixture<SerialPrinterFixture>, IDisposable
    {
        private readonly SerialPrinterFixture _Fx;
        private readonly PolledSerialInterface _Port = new PolledSerialInterface();
        /// <summary>
        /// DataReceived fires on a timer thread. The blocking collection hands each answer to the
        /// test thread in arrival order.
        /// </summary>
        private readonly BlockingCollection<DataReceivedEventArgs> _Answers = new BlockingCollection<DataReceivedEventArgs>();

        public SerialInterfaceTests(SerialPrinterFixture fx)
        {
            _Fx = fx;
            _Port.Port = fx.Tty;
            _Port.DataReceived += delegate (object sender, DataReceivedEventArgs e) { _Answers.Add(e); };
        }

        public void Dispose()
        {
            _Port.Dispose();
        }

        private DataReceivedEventArgs Next()
        {
            DataReceivedEventArgs e;
            // Fails the test after 5 s with no answer instead of blocking forever.
            Assert.True(_Answers.TryTake(out e, 5000), "no answer");
            return e;
        }

        private static byte[] Esc(string command)
        {
            byte[] b = null;
            // StringToByteArray fills the array through the ref parameter. ESC is prepended to the
            // command letter.
            StringUtils.StringToByteArray("\x1b" + command, ref b);
            return b;
        }

        private static string Text(DataReceivedEventArgs e)
        {
            // With false, control bytes stay as characters, so an answer keeps its trailing "\r".
            // The TCP tests pass true, which shows them as "<0D>".
            return StringUtils.ConvertDataToString(e.Data, e.BytesReceived, false);
        }

        [Fact]
        public void SynchronousAnswersOfFixedLengthAndUpToCarriageReturn()
        {
            _Port.ComBaudRate = 19200;
            _Port.ComParity = Parity.Even;   // a pty keeps no parity: not seen below
            // The stty output checks that the baud rate and RequestToSend reached the pty, as
            // 19200 baud and crtscts flow control.
            Assert.Equal(0, _Port.OpenPortHS(Handshake.RequestToSend));
            ProcessStartInfo psi = new ProcessStartInfo("stty", "-a -F " + _Fx.Tty);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            string stty = Process.Start(psi).StandardOutput.ReadToEnd();
            Assert.Contains("speed 19200 baud", stty);
            Assert.Contains(" crtscts", stty);

            // Sends 2 bytes and expects a fixed 10 bytes, the length of "CX01.05.12".
            Assert.Equal(0, _Port.SendWithReceive(Esc("a"), 2, 10));
            DataReceivedEventArgs e = Next();
            Assert.False(e.TimeoutOccured);
            Assert.Equal("CX01.05.12", Text(e));
            // -1 asks for an answer up to the carriage return. BytesToReceive keeps that -1 in the
            // event.
            Assert.Equal(0, _Port.SendWithReceive(Esc("*"), 2, -1));
            e = Next();
            Assert.Equal(-1, e.BytesToReceive);
            Assert.Equal("EP0412 build 2015-03-18 10:22\r", Text(e));
        }

        [Fact]
        public void AsynchronousModePassesEveryByteOn()
        {
            // In asynchronous mode each arriving chunk may raise its own event, so the test joins
            // the pieces until all 10 characters are there.
            _Port.Asyncron = true;
            Assert.Equal(0, _Port.OpenPort());
            Assert.Equal(0, _Port.Send(Esc("a"), 2));
            string answer = "";
            while (answer.Length < 10)
                answer += Text(Next());
            Assert.Equal("CX01.05.12", answer);
        }

        [Fact]
        public void SilentPrinterGivesTimeout()
        {
            _Port.Timeout = 200;
            Assert.Equal(0, _Port.OpenPortHS(Handshake.None));
            Stopwatch watch = Stopwatch.StartNew();
            // With a 200 ms Timeout, the event must report a timeout, no bytes received, and at
            // least 200 ms elapsed.
            Assert.Equal(0, _Port.SendWithReceive(new byte[] { 0 }, 1, 10));   // a byte the printer drops
            DataReceivedEventArgs e = Next();
            Assert.True(e.TimeoutOccured);
            Assert.Equal(0, e.BytesReceived);
            Assert.True(watch.ElapsedMilliseconds >= 200);
        }

        [Fact]
        public void TimeoutBeforeCarriageReturnLeavesNothingForTheNextAnswer()
        {
            Assert.Equal(0, _Port.OpenPort());
            // "CX01.05.12" has no CR: a timeout after 2 s (5 ms ticks, slower on a loaded machine)
            Assert.Equal(0, _Port.SendWithReceive(Esc("a"), 2, -1));
            DataReceivedEventArgs e;
            // Waits up to 30 s because the CR timeout runs slower on a loaded machine.
            Assert.True(_Answers.TryTake(out e, 30000) && e.TimeoutOccured);
            Assert.Equal(0, _Port.SendWithReceive(Esc("*"), 2, -1));
            // If the ten unterminated bytes had been kept, they would prefix this answer, and the
            // equality would fail.
            Assert.Equal("EP0412 build 2015-03-18 10:22\r", Text(Next()));
        }

        [Fact]
        public void ComStringOfUsbPortIsItsNameAlone()
        {
            // The USB interface is never opened here; only its ComString is compared.
            using (UsbInterface usb = new UsbInterface())
            {
                usb.Port = _Fx.Tty;
                EasyPrinterComm onUsb = new EasyPrinterComm();
                onUsb.ComPort = usb;
                CXoneComm onSerial = new CXoneComm();
                _Port.ComBaudRate = 19200;
                onSerial.ComPort = _Port;
                Assert.Equal(_Fx.Tty, onUsb.ComString);
                // A USB port's ComString is the bare path, while a serial port's ComString appends
                // ":" and the baud rate, here 19200.
                Assert.Equal(_Fx.Tty + ":19200", onSerial.ComString);
            }
        }

        [Fact]
        public void MissingPortIsRefused()
        {
            _Port.Port = Path.Combine(_Fx.OutDir, "ttyMissing");
            // A path with no device gives -1 from OpenPort and leaves the port closed. A later
            // send on it also returns -1.
            Assert.Equal(-1, _Port.OpenPort());
            Assert.False(_Port.IsOpen);
            Assert.Equal(-1, _Port.SendWithReceive(new byte[] { 0x1b, (byte)'a' }, 2, 10));
        }
    }

    public class SmartSerialTests : IClassFixture<SerialPrinterFixture>, IDisposable
    {
        private readonly SerialPrinterFixture _Fx;
        private readonly PolledSerialInterface _Port = new PolledSerialInterface();
        private readonly SmartComm _Smart = new SmartComm();
        private readonly List<string> _Messages = new List<string>();

        public SmartSerialTests(SerialPrinterFixture fx)
        {
            _Fx = fx;
            _Port.Port = fx.Tty;
            // Each test instance opens its own asynchronous port at 115200 baud before the test
            // body runs.
            _Port.ComBaudRate = 115200;
            _Port.Asyncron = true;
            Assert.Equal(0, _Port.OpenPort());
            _Smart.ComPort = _Port;
            _Smart.MessageEvent += delegate (object sender, PrinterMessageEventArgs e)
            {
                lock (_Messages)
                    _Messages.Add(e.Message);
            };
        }

        public void Dispose()
        {
            _Port.Dispose();
        }

        /// <summary>
        /// Polls up to 100 × 50 ms = 5 s for any collected message containing the text, under the
        /// same lock the event handler takes.
        /// </summary>
        private bool Seen(string text)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (_Messages)
                    foreach (string m in _Messages)
                        if (m.Contains(text))
                            return true;
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>
        /// Runs one command and waits for its answer's message, so the next command's state does
        /// not take the answer.
        /// </summary>
        private void Step(Func<int> command, string answer)
        {
            // Clearing first keeps a message left over from an earlier step from satisfying this
            // step's check.
            lock (_Messages)
                _Messages.Clear();
            Assert.Equal(0, command());
            Assert.True(Seen(answer), answer);
        }

        [Fact]
        public void SerialHandshakeThenFirmwareStatusAndReset()
        {
            string version = "";
            byte state = 0;
            Step(delegate { return _Smart.GetFirmware(ref version); }, "Firmware (SMART01.07) received!");
            // The serial-number message arrives during the firmware exchange. It is checked
            // without clearing, so the step's messages are still present.
            Assert.True(Seen("New Serialnumber received!"));
            Step(delegate { return _Smart.PrinterState(ref state); }, "Status-Answer {OK} received!");
            Assert.True(Seen("Error: 0x00 no error"));
            // A method group passes as Func<int> directly, because PrinterReset1 takes no
            // arguments and returns int.
            Step(_Smart.PrinterReset1, "RESET OK!");
        }

        [Fact]
        public void CardPrintStartIsAcknowledged()
        {
            string dd = "";
            Step(_Smart.ResetDirectionDetection, ":: 0x06 0x");
            Step(_Smart.FeedCardFromFrontSlot, SmartComm.STATE_FEED_READY);
            Step(delegate { return _Smart.ReadDirectionDetection(ref dd); }, "Direction Detection Value (000000001) received!");
            _Smart.InitPrintData();
            _Smart.AddPrintArea(2, 40, 100, 300);
            _Smart.AddText("Hello", 5, 120, false, false, PrinterFonts.Medium, false);
            Step(_Smart.PrintCard, "Status-Answer {PRINT-START} received!");
            Assert.True(Seen(SmartComm.STATE_PRINT_DONE));
            // The record echoes AddPrintArea's last two arguments (100 300), the text at x 05 and
            // y 120, and "rows 0" because no bitmap was added.
            Assert.Equal("area 100 300\ntext 05 120 Hello\nrows 0\n", File.ReadAllText(Path.Combine(_Fx.OutDir, "smart-print.txt")));
        }

        [Fact]
        public void PrintWithoutCardIsRefusedWithItsErrorText()
        {
            // Ejecting first leaves no card, so the following print is refused.
            Step(_Smart.ExitCard, SmartComm.STATE_TICKET_EJECTED);
            _Smart.InitPrintData();
            _Smart.AddText("Hello", 5, 120, false, false, PrinterFonts.Medium, false);
            Step(_Smart.PrintCard, "Status-Answer {NOK} received!");
            Assert.True(Seen("Error: 0x08 Print error: no ticket in printer (print job)"));
        }
    }
}
