using System;
using VELSATO.Interface;
using VELSATO.Network;

namespace VELSATO.Tests
{
    /// <summary>
    /// Run by NetworkTests inside their own network namespace: "info" prints what NetworkInfo
    /// finds, "printers" what GetPrintersOnInterface gives for each return type; its lines start
    /// with "probe " (the pings print between them).
    /// </summary>
    internal static class NetnsProbe
    {
        private static void Main(string[] args)
        {
            if (args[0] == "info")
            {
                foreach (NetworkInfo.Adapter a in NetworkInfo.GetNetworkInfo())
                    Console.WriteLine(string.Join(" ", "probe", a.Name, a.IP, a.Subnet, a.Gateway, a.MAC, a.Active));
                return;
            }
            Console.WriteLine("probe IP " + Show(TcpInterface.GetPrintersOnInterface()));
            Console.WriteLine("probe MAC " + Show(TcpInterface.GetPrintersOnInterface(TcpInterface.PrinterInfoType.StringMACArray)));
            TcpInterface.PrinterInfo[] p = (TcpInterface.PrinterInfo[])TcpInterface.GetPrintersOnInterface(TcpInterface.PrinterInfoType.PrinterInfoArray);
            Console.WriteLine("probe INFO " + (p == null ? "null" : p.Length + " " + p[0].IP + " " + p[0].MAC));
        }

        private static string Show(object o)
        {
            return o == null ? "null" : string.Join(",", (string[])o);
        }
    }
}
