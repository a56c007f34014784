using System;
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace VELSATO.Tests
{
    /// <summary>
    /// The tests' own network namespaces (root, iproute2): NAME-pc is the PC, its only adapter
    /// eth0 192.0.2.1/29 (default route via the printer); NAME-prn is the stand-in printer host
    /// 192.0.2.2 with MAC 00:50:C2:E9:40:01 on a bridge that also holds NAME-oth, a host 192.0.2.3
    /// with another MAC. No traffic leaves them; they are deleted at the end.
    /// </summary>
    public class NetworkNamespaces : IDisposable
    {
        private readonly string _Name = "velsato-" + Process.GetCurrentProcess().Id;

        public NetworkNamespaces()
        {
            string setup =
                "netns add {0}-pc;netns add {0}-prn;netns add {0}-oth;" +
                "link add eth0 netns {0}-pc address 02:00:5e:10:00:01 type veth peer name pc netns {0}-prn;" +
                "link add eth0 netns {0}-oth address 02:00:5e:10:00:03 type veth peer name oth netns {0}-prn;" +
                "-n {0}-prn link add br0 address 00:50:c2:e9:40:01 type bridge;" +
                "-n {0}-prn link set pc master br0 up;-n {0}-prn link set oth master br0 up;" +
                "-n {0}-prn link set br0 up;-n {0}-prn addr add 192.0.2.2/29 dev br0;" +
                "-n {0}-oth link set eth0 up;-n {0}-oth addr add 192.0.2.3/29 dev eth0;" +
                "-n {0}-pc link set lo up;-n {0}-pc link set eth0 up;-n {0}-pc addr add 192.0.2.1/29 dev eth0;" +
                "-n {0}-pc route add default via 192.0.2.2";
            try
            {
                string output;
                foreach (string cmd in string.Format(setup, _Name).Split(';'))
                    Assert.Equal(0, Ip(cmd, out output));
            }
            catch
            {
                Dispose();
                throw;
            }
            WindowsStubs.OnPath();
        }

        public void Dispose()
        {
            string output;
            foreach (string ns in new string[] { "-pc", "-prn", "-oth" })
                Ip("netns del " + _Name + ns, out output);
        }

        /// <summary>
        /// Runs NetnsProbe (job "info" or "printers") in the PC namespace, the stand-in cmd.exe
        /// first on PATH, and returns its "probe " lines.
        /// </summary>
        public string[] Probe(string job)
        {
            string output;
            string exe = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetnsProbe.exe");
            Assert.Equal(0, Ip("netns exec " + _Name + "-pc mono " + exe + " " + job, out output));
            List<string> lines = new List<string>();
            foreach (string line in output.Split('\n'))
                if (line.StartsWith("probe "))
                    lines.Add(line);
            return lines.ToArray();
        }

        /// <summary>
        /// Runs ip with the arguments; returns its exit code and standard output.
        /// </summary>
        private static int Ip(string args, out string output)
        {
            Process p = new Process();
            p.StartInfo.FileName = "ip";
            p.StartInfo.Arguments = args;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.Start();
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    public class NetworkTests : IClassFixture<NetworkNamespaces>
    {
        private readonly NetworkNamespaces _Ns;

        public NetworkTests(NetworkNamespaces ns)
        {
            _Ns = ns;
        }

        [Fact]
        public void GetNetworkInfoListsTheAdapters()
        {
            Assert.Equal(new string[] {
                "probe lo 127.0.0.1 255.0.0.0   False",
                "probe eth0 192.0.2.1 255.255.255.248 192.0.2.2 02005E100001 True" }, _Ns.Probe("info"));
        }

        [Fact]
        public void GetPrintersOnInterfaceFindsOnlyThePrinter()
        {
            Assert.Equal(new string[] {
                "probe IP 192.0.2.2",
                "probe MAC 00-50-C2-E9-40-01",
                "probe INFO 1 192.0.2.2 00-50-C2-E9-40-01" }, _Ns.Probe("printers"));
        }
    }
}
