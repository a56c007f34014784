// STAND-IN: this program stands in for the rewritable-card printer (a device this machine lacks).
// It listens on a loopback TCP port and answers what the drivers send; for tests and the example only.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PrinterStandIn
{
    /// <summary>
    /// Usage: PrinterStandIn.exe PORT [OUTPUT_DIR [MODEL]]. Prints "listening PORT" when ready (PORT 0
    /// picks a free one). MODEL is cxone (default) or easy. One connection at a time; the printer's
    /// state lives for the whole run. Each printed card is written as OUTPUT_DIR/card-N.png and .txt.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            string outDir = args.Length > 1 ? args[1] : ".";
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening " + ((IPEndPoint)listener.LocalEndpoint).Port);
            Device device = new Device(outDir);
            if (args.Length > 2)
                device.Model = args[2];
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                NetworkStream stream = client.GetStream();
                device.Output = stream;
                byte[] buf = new byte[65536];
                try
                {
                    int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                        device.Receive(buf, n);
                }
                catch (Exception e)
                {
                    Console.WriteLine("connection: " + e.Message);
                }
                client.Close();
                device.Disconnected();
                Console.WriteLine("disconnected");
            }
        }
    }

    /// <summary>
    /// The printer: collects the received bytes and hands them to the protocol that is active.
    /// Each protocol part (partial class in its own file) consumes whole commands from _In and
    /// returns how many bytes it took, 0 when the command is not complete yet.
    /// </summary>
    public partial class Device
    {
        public System.IO.Stream Output;
        private readonly string _OutDir;
        private readonly List<byte> _In = new List<byte>();

        public Device(string outDir)
        {
            _OutDir = outDir;
        }

        /// <summary>
        /// What a closed connection left unfinished is dropped.
        /// </summary>
        public void Disconnected()
        {
            _In.Clear();
            _Pending = "";
        }

        public void Receive(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
                _In.Add(data[i]);
            int used;
            do
            {
                used = 0;
                if (_In.Count == 0)
                    break;
                if (_BootMode || (_In[0] == 0x1B && _In.Count > 1 && _In[1] == (byte)'>'))
                    used = BootCommand();   // ESC > < 1 starts the boot loader
                else if (_In[0] == 0x02)
                    used = SmartFrame();
                else if (_In[0] == 0x1B || _In[0] == 0x1A || _In[0] == 0x0C)
                    used = EscCommand();    // also the state query 0x1A and the form feed that prints
                else
                    used = 1;   // a byte outside any command is dropped
                if (used > 0)
                    _In.RemoveRange(0, used);
            } while (used > 0);
        }

        /// <summary>
        /// Sends an answer in one write after a short delay, as the device would.
        /// </summary>
        public void Reply(byte[] answer)
        {
            Thread.Sleep(10);
            Output.Write(answer, 0, answer.Length);
            Output.Flush();
        }

        public void Reply(string answer)
        {
            byte[] b = new byte[answer.Length];
            for (int i = 0; i < answer.Length; i++)
                b[i] = (byte)answer[i];
            Reply(b);
        }
    }
}
