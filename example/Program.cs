/*
 * Prints one test card on a network printer given on the command line, with CXone as the default
 * driver type. It reports firmware and state, feeds a card, prints an area, a text and a ring
 * bitmap, reports the state again and ejects the card. The exit code is 2 for too few arguments, 1
 * when the connection fails, and otherwise PrintCard's result.
 */
using System;
using System.Drawing;
using VELSATO.Imaging;
using VELSATO.Interface;
using VELSATO.Printer;

namespace VELSATO.Example
{
    /// <summary>
    /// Prints one card: Example.exe HOST PORT [CXone|EasyPrinter]. Connects a TcpInterface to the
    /// printer, selects the driver through PrinterDispatcher, reads firmware and state, feeds a card,
    /// prints a print area, a text and a small bitmap, and ejects the card.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe HOST PORT [CXone|EasyPrinter]");
                return 2;
            }
            TcpInterface port = new TcpInterface();
            port.Port = args[0];
            // int.Parse throws on a port that is not a number, so bad input ends the program with
            // an exception rather than exit code 1.
            port.TcpPort = int.Parse(args[1]);
            if (port.OpenPort() != 0)
            {
                Console.WriteLine("cannot connect to " + args[0] + ":" + args[1]);
                return 1;
            }

            PrinterDispatcher printer = new PrinterDispatcher();
            // Enum.Parse is case-sensitive here, so the third argument must match a PrinterType
            // name exactly.
            printer.Type = args.Length > 2 ? (PrinterDispatcher.PrinterType)Enum.Parse(typeof(PrinterDispatcher.PrinterType), args[2]) : PrinterDispatcher.PrinterType.CXone;
            printer.ComPort = port;
            printer.Printer.WaitForAnswer = true;

            string firmware = "";
            byte state = 0;
            printer.GetFirmware(ref firmware);
            printer.PrinterState(ref state);
            // X2 gives two hex digits, e.g. state 5 prints as 0x05.
            Console.WriteLine("firmware " + firmware + ", state 0x" + state.ToString("X2"));

            // a small bitmap: a ring
            Bitmap logo = new Bitmap(64, 64);
            using (Graphics g = Graphics.FromImage(logo))
            {
                g.Clear(Color.White);
                g.FillEllipse(Brushes.Black, 4, 4, 56, 56);
                // The white inner disc (18 to 46) over the black one (4 to 60) leaves a black ring
                // 14 pixels wide.
                g.FillEllipse(Brushes.White, 18, 18, 28, 28);
            }

            printer.FeedCardFromHopper();
            BasicPrinter p = printer.Printer;
            p.InitPrintData();
            p.AddPrintArea(2, 70, 140, 520);
            p.AddText("VELSATO example card", 4, 160, false, false, PrinterFonts.Medium, false);
            p.AddBitmap(4, 220, logo, 8, 64, Ditheringalgorithm.Dither_None);
            int result = printer.PrintCard();
            printer.PrinterState(ref state);
            Console.WriteLine("printed: " + result + ", state 0x" + state.ToString("X2"));
            printer.ExitCard();
            port.ClosePort();
            return result;
        }
    }
}
