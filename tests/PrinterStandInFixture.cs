using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using VELSATO.Interface;

namespace VELSATO.Tests
{
    /// <summary>
    /// Runs the stand-in card printer (stubs/printer, built with the tests) on a free loopback port
    /// with its own output folder, collects the lines it prints, and stops it on Dispose. Use it as
    /// a class fixture (CXone model), or derive one that passes another model ("easy").
    /// </summary>
    public class PrinterStandInFixture : IDisposable
    {
        private readonly Process _Process;
        private readonly List<string> _Lines = new List<string>();

        public int Port;
        public string OutDir;

        public PrinterStandInFixture() : this("cxone") { }

        protected PrinterStandInFixture(string model)
        {
            OutDir = Path.Combine(Path.GetTempPath(), "printer-standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(OutDir);
            // tests/bin/CONFIG/net48 -> stubs/printer/bin/CONFIG/net48
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            string exe = Path.Combine(dir.Parent.Parent.Parent.Parent.FullName, "stubs", "printer", "bin", dir.Parent.Name, dir.Name, "PrinterStandIn.exe");
            string args = "\"" + exe + "\" 0 \"" + OutDir + "\" " + model;
            bool mono = Type.GetType("Mono.Runtime") != null;
            ProcessStartInfo psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? args : args.Substring(exe.Length + 3));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            _Process = Process.Start(psi);
            _Process.OutputDataReceived += delegate (object sender, System.Diagnostics.DataReceivedEventArgs e)
            {
                lock (_Lines)
                {
                    if (e.Data != null)
                        _Lines.Add(e.Data);
                    Monitor.PulseAll(_Lines);
                }
            };
            _Process.BeginOutputReadLine();
            string line = WaitForLine("listening ", 0, 30000);
            if (line == null)
                throw new InvalidOperationException("printer stand-in did not start: " + exe);
            Port = int.Parse(line.Substring(10));
        }

        /// <summary>
        /// Lines printed so far; pass it as fromLine to wait only for what follows.
        /// </summary>
        public int LineCount
        {
            get { lock (_Lines) { return _Lines.Count; } }
        }

        /// <summary>
        /// The first line from fromLine on that starts with prefix, null after timeoutMs.
        /// </summary>
        public string WaitForLine(string prefix, int fromLine = 0, int timeoutMs = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (_Lines)
            {
                while (true)
                {
                    for (int i = fromLine; i < _Lines.Count; i++)
                        if (_Lines[i].StartsWith(prefix))
                            return _Lines[i];
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero || _Process.HasExited)
                        return null;
                    Monitor.Wait(_Lines, left);
                }
            }
        }

        /// <summary>
        /// The PNG file of the next card printed after fromLine ("printed card N: PATH"), null if none.
        /// Its record is the .txt file beside it.
        /// </summary>
        public string WaitForCard(int fromLine)
        {
            string line = WaitForLine("printed card ", fromLine);
            return line == null ? null : line.Substring(line.IndexOf(": ") + 2);
        }

        /// <summary>
        /// An open TcpInterface to the stand-in; Timeout in 5 ms ticks.
        /// </summary>
        public TcpInterface Open(int timeout = 400)
        {
            TcpInterface port = new TcpInterface();
            port.Port = "127.0.0.1";
            port.TcpPort = Port;
            port.Timeout = timeout;
            if (port.OpenPort() != 0)
                throw new InvalidOperationException("cannot connect to the printer stand-in");
            return port;
        }

        public void Dispose()
        {
            if (!_Process.HasExited)
                _Process.Kill();
            _Process.WaitForExit(5000);
            _Process.Dispose();
            Directory.Delete(OutDir, true);
        }
    }

    /// <summary>
    /// The stand-in as an Easy printer, for class fixtures.
    /// </summary>
    public class EasyStandInFixture : PrinterStandInFixture
    {
        public EasyStandInFixture() : base("easy") { }
    }
}
