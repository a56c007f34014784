using System;
using System.Collections.Generic;
using Microsoft.Win32;
using VELSATO.Interface;
using VELSATO.Printer;
using Xunit;

namespace VELSATO.Tests
{
    // CUPS printers added by .ci/run: VelsatoWmiOnline, VelsatoWmiOffline (disabled), VelsatoWmiOther;
    // read through the WMI stand-in stubs/wmi. One collection with the other tests that set VELSATO_PRINTERS.
    [Collection("VELSATO_PRINTERS")]
    public class WindowsPrinterTests
    {
        [Fact]
        public void OnlinePrintersAndPortComeFromCups()
        {
            List<string> online = WindowsPrinter.GetOnlinePrinters();
            Assert.Contains("VelsatoWmiOnline", online);
            Assert.DoesNotContain("VelsatoWmiOffline", online);
            Assert.Equal("VelsatoWmiOnline", WindowsPrinter.GetOnlinePrinter("velsatowmion"));
            Assert.Equal("socket://127.0.0.1:9100", WindowsPrinter.GetPrinterPort("VelsatoWmiOnline"));
        }

        [Fact]
        public void UnknownNamesGiveEmptyAndPortNameIsCaseSensitive()
        {
            Assert.Equal("", WindowsPrinter.GetOnlinePrinter("NoSuchVelsatoPrinter"));
            Assert.Equal("", WindowsPrinter.GetPrinterPort("velsatowmionline"));
        }

        [Fact]
        public void UsbPortAndSerialNumberMapThroughRegistry()
        {
            // Mono's registry emulation keeps key names in lower case, so the names here are lower case;
            // unique names so parallel tests of other classes do not meet them
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string usb = @"SYSTEM\CurrentControlSet\Enum\USB\VID_" + id + "&PID_0010";
            string usbPrint = @"SYSTEM\CurrentControlSet\Enum\USBPRINT\Velsato" + id;
            try
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(usb + @"\sn" + id))
                {
                    k.SetValue("ParentIdPrefix", "7&" + id + "&0");
                }
                Registry.LocalMachine.CreateSubKey(usbPrint + @"\7&" + id + "&0&usb007").Close();
                Assert.Equal("usb007", WindowsPrinter.GetUsbPortFromSerialNumber(id, "0010", "sn" + id));
                Assert.Equal("sn" + id, WindowsPrinter.GetSerialnumberFromUsbPort("Velsato" + id, "usb007:"));
                Assert.Equal("", WindowsPrinter.GetUsbPortFromSerialNumber(id, "0010", "Missing"));
                Assert.Equal("", WindowsPrinter.GetSerialnumberFromUsbPort("Velsato" + id, "usb008"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(usb, false);
                Registry.LocalMachine.DeleteSubKeyTree(usbPrint, false);
            }
        }

        [Fact]
        public void InstalledPrintersAreTheApiCapableOnes()
        {
            // GDI stand-in: the printers with a port in VELSATO_PRINTERS answer the driver API escape
            Environment.SetEnvironmentVariable("VELSATO_PRINTERS", "VelsatoWmiOnline=9;VelsatoWmiOffline=9;VelsatoWmiOther");
            Assert.Equal(new[] { "VelsatoWmiOnline" }, WindriverInterface.GetInstalledPrinters());
            List<string> all = WindriverInterface.GetInstalledPrinters(false);
            all.Sort();
            Assert.Equal(new[] { "VelsatoWmiOffline", "VelsatoWmiOnline" }, all);
        }
    }
}
