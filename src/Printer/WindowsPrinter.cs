using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;                   // --> RegistryKey usw..
using System.Diagnostics;                // --> só para o Trace.WriteLine

namespace VELSATO.Printer
{
	/// <summary>
	/// Static helpers that read printer state through WMI (Win32_Printer) and map USB printers to
	/// ports and serial numbers through the registry.
	/// </summary>
	public static class WindowsPrinter
	{
		/// <summary>
		/// Returns the names of all printers whose WorkOffline flag is not "true"; an empty list
		/// means no printer is online.
		/// </summary>
		public static List<string> GetOnlinePrinters()
		{
			// Get a List with Online printers names
            List<string> PrintersOnline = new List<string>();

            ManagementScope ms;                            // Fürs DruckerListing
            ms = new ManagementScope(@"\root\cimv2");
            ms.Connect();
            ManagementObjectSearcher searcher =  new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
            string PrinterName = "";
            foreach (ManagementObject printer in searcher.Get()) 
            {
	            PrinterName = printer["Name"].ToString();
	            // WorkOffline is read as text and compared case-insensitively, so only the value
	            // "true" counts as offline.
	            if (printer["WorkOffline"].ToString().ToLower().Equals("true"))
	            {	// here is where you get the status
		            // printer is not online
		            Trace.WriteLine("The printer " + PrinterName + " is not connected.");
	            }
	            else
	            {
		            // printer is online
		            Trace.WriteLine("The printer " + PrinterName + " is connected.");
		            PrintersOnline.Add(PrinterName);
	            }
            }
            // clean up
            ms = null;
            searcher.Dispose();
            searcher = null;

            return PrintersOnline;       
		}

		/// <summary>
		/// Returns the first online printer whose name contains PrinterNamePart, ignoring case, or
		/// an empty string if none matches.
		/// </summary>
		public static string GetOnlinePrinter(string PrinterNamePart)
		{
			string PrinterName = "";
			// Get a List with Online printers names
			string[] PrintersOnline = GetOnlinePrinters().ToArray();
			
			// Find Named printer, return a first one
			foreach (string SinglePrinterName  in PrintersOnline)
			{
				// An empty PrinterNamePart is contained in every name, so it selects the first
				// online printer.
				if (SinglePrinterName.ToUpper().Contains(PrinterNamePart.ToUpper()))
				{
					PrinterName = SinglePrinterName;
					break;
				}
			}
			// return a Printer Name -> may be empty if fails
			Trace.WriteLine("Online Printer selected: "+ PrinterName);
			return PrinterName;
		}


		/// <summary>
		/// Returns the PortName of the printer whose name matches exactly, or an empty string if
		/// none does.
		/// </summary>
		public static string GetPrinterPort(string PrinterName)
		{
			// Get Windows Port for a Printer Name
            string PrinterPort = "";
            ManagementScope ms;                            // Fürs DruckerListing

            ms = new ManagementScope(@"\root\cimv2");
            ms.Connect();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
            string _PrinterName = "";
            foreach (ManagementObject printer in searcher.Get()) 
            {
	            _PrinterName = printer["Name"].ToString();
	            // The comparison is case-sensitive, and with no break the last matching entry
	            // wins.
	            if ( _PrinterName == PrinterName )
	            {
		            PrinterPort = printer["PortName"].ToString();
	            }
            }
            // clean up
            ms = null;
            searcher.Dispose();
            searcher = null;

            return PrinterPort;		
		}


		/// <summary>
		/// Maps a USB device given by VID, PID and serial number to its USBPRINT port suffix;
		/// returns an empty string when nothing is found or the registry read fails.
		/// </summary>
		public static string GetUsbPortFromSerialNumber(string Vid, string Pid, string SerialNumber)
		{
			string UsbPortAddress = "";
			// compare Device VID+PID+SerialNo to find a Parent ID
			string InfoPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\USB\VID_" + Vid + "&PID_" + Pid + "\\" + SerialNumber;
            string ParentID = "";
			RegistryKey baseKey = null, rk_USBPRINT = null, SubKey = null;
			// Get Registry Value
			try
			{
				// Registry.GetValue returns null when the key itself is missing, which leaves
				// ParentID null for the search below.
				ParentID = (string)Registry.GetValue(InfoPath, "ParentIdPrefix", null);
				// open Key
				string rk_path = @"SYSTEM\CurrentControlSet\Enum\USBPRINT";
				baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default);
				rk_USBPRINT = baseKey.OpenSubKey(rk_path);
				// search Key with same ParentID value	               
				SubKey = RegistryFncs.SearchSubKey(rk_USBPRINT, ParentID);
				if (SubKey != null)
				{
					string strKey = SubKey.ToString();	// Format\\?WIN: String
					// The port address is the text after the last '&' of the matching USBPRINT
					// key's full path.
					UsbPortAddress = strKey.Substring(strKey.LastIndexOf("&") + 1);
				}				
			}
			catch ( Exception ex)
			{
				Trace.WriteLine("Exception Reading Registry: "+ ex.Message);
				UsbPortAddress = "";			
			}
			finally
			{
				// close the opened keys
				foreach (RegistryKey Key in new RegistryKey[] { SubKey, rk_USBPRINT, baseKey })
					if (Key != null)
						Key.Close();
			}
			//
			return UsbPortAddress;
		}



		/// <summary>
		/// Reverse of GetUsbPortFromSerialNumber: finds the USBPRINT key for the port, takes its
		/// instance prefix, and returns the name of the USB device key whose ParentIdPrefix equals
		/// it, which is the serial number.
		/// </summary>
		public static string GetSerialnumberFromUsbPort(string ClassName, string UsbPort)
		{
			// Get Service Information String from Registry
			string ServiceInfoString = "";
			// Colons are removed so a port such as "USB001:" matches the key name text.
			UsbPort = UsbPort.Replace(":", "");
			string ParentID = "";
			RegistryKey baseKey = null, rk_USBPRINT = null, SubKey = null, rk_USB = null, SubKeyUSB = null;
			try
			{
				// open USBPRINT Key
				string rk_path = @"SYSTEM\CurrentControlSet\Enum\USBPRINT\" + ClassName;
				baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default);
				rk_USBPRINT = baseKey.OpenSubKey(rk_path);

				// search Key with UsbPort	               
				SubKey = RegistryFncs.SearchSubKey(rk_USBPRINT, UsbPort);
				if (SubKey != null)
				{
					string strKey = SubKey.ToString();	// Format\\?WIN: String
					// Example: a key ending in "...\7&1A2B&0&USB001" gives ParentID "7&1A2B&0",
					// everything before the last '&'.
					ParentID = strKey.Substring(strKey.LastIndexOf("\\") + 1);
					ParentID = ParentID.Substring(0, ParentID.LastIndexOf("&"));
				}

				// search Key USB with ParentID as parameter in SubKeys "ParentIdPrefix"	               
				if (ParentID != "")
				{                   
                    rk_path = @"SYSTEM\CurrentControlSet\Enum\USB";
                    rk_USB = baseKey.OpenSubKey(rk_path);
                    if (rk_USB != null)
				    {
                        SubKeyUSB = RegistryFncs.SearchSubKeyValue(rk_USB, "ParentIdPrefix", ParentID);
					    // If no USB key has a matching ParentIdPrefix, SubKeyUSB is null, the call
					    // throws, and the catch returns an empty string.
					    string strKeyUsb = SubKeyUSB.ToString();	// Format\\?WIN: String
					    ServiceInfoString = strKeyUsb.Substring(strKeyUsb.LastIndexOf("\\") + 1);
					    Trace.WriteLine("########### FOUND SERIAL ###########");
					    Trace.WriteLine("Result: " + ServiceInfoString);
                    }

				}
			}
			catch ( Exception ex)
			{
				Trace.WriteLine("Exception Reading Registry: "+ ex.Message);
				ServiceInfoString = "";			
			}
			finally
			{
				// close the opened keys
				foreach (RegistryKey Key in new RegistryKey[] { SubKeyUSB, rk_USB, SubKey, rk_USBPRINT, baseKey })
					if (Key != null)
						Key.Close();
			}
			//
			return ServiceInfoString;
        }

    }
}
