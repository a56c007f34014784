using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VELSATO.Interface;
using VELSATO.Printer;
using Xunit;

namespace VELSATO.Tests
{
    /// <summary>
    /// AVRBootLoaderTask over TcpInterface against the printer stand-in, which writes the flashed
    /// bytes to flash.bin in its output directory.
    /// </summary>
    [Collection("IntelHexFile")]
    public class BootLoaderTests : IClassFixture<EasyStandInFixture>, IDisposable
    {
        private readonly PrinterStandInFixture _F;
        private readonly string _Flash;
        private TcpInterface _Port;

        public BootLoaderTests(EasyStandInFixture f)
        {
            _F = f;
            _Flash = Path.Combine(f.OutDir, "flash.bin");
            File.Delete(_Flash);
            File.Delete(Path.Combine(f.OutDir, "boot.txt"));
        }

        /// <summary>
        /// Closes the port only if the test opened one; ProgramRefusesMissingFile never does, so
        /// _Port stays null there.
        /// </summary>
        public void Dispose()
        {
            if (_Port != null)
                _Port.ClosePort();
        }

        /// <summary>
        /// Opens the port to the stand-in printer, with boot.txt options for its boot loader if given.
        /// </summary>
        private void Connect(string bootOptions)
        {
            // Null means no boot.txt, which the constructor has already deleted.
            if (bootOptions != null)
                File.WriteAllText(Path.Combine(_F.OutDir, "boot.txt"), bootOptions);
            _Port = _F.Open();
        }

        /// <summary>
        /// Builds a task that talks to the printer through a PrinterDispatcher set to the
        /// EasyPrinter type on the current port. Connect has to run first, or ComPort is null.
        /// </summary>
        private AVRBootLoaderTask DispatcherTask()
        {
            PrinterDispatcher dispatcher = new PrinterDispatcher();
            dispatcher.Type = PrinterDispatcher.PrinterType.EasyPrinter;
            dispatcher.ComPort = _Port;
            AVRBootLoaderTask task = new AVRBootLoaderTask();
            task.PrinterDispatcher = dispatcher;
            return task;
        }

        /// <summary>
        /// Runs AvrBootloaderProgram with the test HEX file until the task reports lastProgress;
        /// returns the reported progress values.
        /// </summary>
        private List<int> Flash(AVRBootLoaderTask task, int lastProgress)
        {
            List<int> progress = new List<int>();
            ManualResetEvent done = new ManualResetEvent(false);
            task.ProgressChanged += delegate (int p)
            {
                progress.Add(p);
                if (p == lastProgress)
                    done.Set();
            };
            Assert.Equal(0, task.AvrBootloaderProgram(IntelHexFileTests.HexPath));
            Assert.True(done.WaitOne(60000), "no progress " + lastProgress);
            Thread.Sleep(100);
            return progress;
        }

        /// <summary>
        /// The flash image the HEX file gives: its data at their addresses, 0xFF in the gaps.
        /// </summary>
        private static byte[] HexImage()
        {
            IntelHexFile hex = new IntelHexFile();
            hex.LoadFile(IntelHexFileTests.HexPath);
            // Assert.Equal compares whole arrays, so flash.bin must have exactly this length.
            // Bytes that no data record covers stay 0xFF.
            byte[] image = new byte[0x10010];
            for (int i = 0; i < image.Length; i++)
                image[i] = 0xFF;
            // Only data records are copied, NumBytes bytes each at their Address; other record
            // types add nothing to the image.
            foreach (IntelHexFileLine line in hex.HexFileLines)
                if (line.RecordType == IntelHexFile.eRecordType.DataRecord)
                    Array.Copy(line.Data, 0, image, line.Address, line.NumBytes);
            return image;
        }

        [Fact]
        public void FlashWithDispatcherWritesHexDataAndEnds()
        {
            Connect(null);
            List<int> progress = Flash(DispatcherTask(), 101);
            // Eight steps of 12.5 are truncated, so 3 × 12.5 = 37.5 gives 37. Then 101 comes after
            // 100, and Flash waits for 101.
            Assert.Equal(new int[] { 0, 12, 25, 37, 50, 62, 75, 87, 100, 101 }, progress);
            Assert.Equal(HexImage(), File.ReadAllBytes(_Flash));
        }

        [Fact]
        public void FlashWithoutDispatcherWritesHexData()
        {
            Connect(null);
            EasyPrinterComm printer = new EasyPrinterComm();
            printer.ComPort = _Port;
            AVRBootLoaderTask task = new AVRBootLoaderTask();
            task.Printer = printer;
            task.UseDispatcher = false;
            Flash(task, 101);
            Assert.Equal(HexImage(), File.ReadAllBytes(_Flash));
        }

        [Fact]
        public void RefusedDataLineIsSentAgain()
        {
            Connect("refuse 3\n");
            Flash(DispatcherTask(), 101);
            Assert.Equal(HexImage(), File.ReadAllBytes(_Flash));
        }

        [Fact]
        public void Version3LoaderGetsDataWithChecksum()
        {
            // CancelBootloader sits in the finally block, so it runs whether Flash passes or
            // fails.
            Connect("version 3\n");
            AVRBootLoaderTask task = DispatcherTask();
            try
            {
                Flash(task, 101);
            }
            finally
            {
                task.CancelBootloader();
            }
            Assert.Equal(HexImage(), File.ReadAllBytes(_Flash));
        }

        [Fact]
        public void CancelBootloaderStopsTransferAndCancelsLoader()
        {
            Connect(null);
            AVRBootLoaderTask task = DispatcherTask();
            List<string> info = new List<string>();
            // Cancelling from inside the handler at 25 ends the transfer. The next and last value
            // expected is 100, so Flash waits for 100, not 101.
            task.ProgressInfo += delegate (string s) { info.Add(s); };
            task.ProgressChanged += delegate (int p)
            {
                if (p == 25)
                    task.CancelBootloader();
            };
            List<int> progress = Flash(task, 100);
            Assert.Equal(new int[] { 0, 12, 25, 100 }, progress);
            Assert.Contains("Bootloader cancelled by User!", info);
            // The constructor deleted flash.bin, so its absence shows that the cancelled transfer
            // wrote no image.
            Assert.False(File.Exists(_Flash));
        }

        [Fact]
        public void CheckVersionOfRomLoaderReturnsLoaderVersion()
        {
            Connect("version 3\n");
            string version = "x";
            Assert.Equal(0, DispatcherTask().CheckVersionOfRomLoader(ref version));
            // Loader version 3 from boot.txt comes back as "V03".
            Assert.Equal("V03", version);
        }

        [Fact]
        public void UnknownLoaderVersionIsAnError()
        {
            Connect("version 7\n");
            string version = "x";
            // An unknown version gives -1 and clears the ref string, which started as "x".
            Assert.Equal(-1, DispatcherTask().CheckVersionOfRomLoader(ref version));
            Assert.Equal("", version);
            _Port.Send(new byte[] { (byte)'X' }, 1);   // the stand-in leaves its boot loader
        }

        [Fact]
        public void ProgramRefusesMissingFile()
        {
            // No port is opened here; the missing file alone gives -1 and an error message that
            // names the file.
            AVRBootLoaderTask task = new AVRBootLoaderTask();
            Assert.Equal(-1, task.AvrBootloaderProgram(Path.Combine(_F.OutDir, "missing.hex")));
            Assert.Contains("missing.hex", task.ErrorMessage);
        }

        [Fact]
        public void SilentLoaderIsNotStarted()
        {
            // Port 0 lets the system pick a free port. The listener accepts nothing and sends
            // nothing, so the task's attempt to start the boot loader gets no answer.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                _Port = new TcpInterface();
                _Port.Port = "127.0.0.1";
                _Port.TcpPort = ((IPEndPoint)silent.LocalEndpoint).Port;
                _Port.Timeout = 10;
                Assert.Equal(0, _Port.OpenPort());
                AVRBootLoaderTask task = DispatcherTask();
                string version = "x";
                Assert.Equal(-1, task.CheckVersionOfRomLoader(ref version));
                Assert.Equal("", version);
                // The task reports exactly this text when the boot loader cannot be started.
                Assert.Equal("FEHLER: DRALEFEN-U Bootloader kann nicht gestartet werden!", task.ErrorMessage);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
