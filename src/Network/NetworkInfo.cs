/*
 * Lists every network interface the system reports as an Adapter record holding its name, MAC,
 * first gateway, IPv4 address and mask, and whether it is up. Each step is traced with a time
 * stamp.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Diagnostics;
using System.Net.NetworkInformation;             // --> NetworkInterface, PhysicalAddress usw..   

namespace VELSATO.Network
{
	public static class NetworkInfo
	{
		/// <summary>
		/// Fields stay null when the interface has no gateway or no IPv4 address; MAC becomes empty
		/// instead of null.
		/// </summary>
		public class Adapter
		{
			public string Name;
			public string IP;
			public string Subnet;
			public string Gateway;
			public string MAC;
			public bool Active;
		} 


		public static List<Adapter> GetNetworkInfo()
		{
			List<Adapter> NetInfo = new List<Adapter>(); 

			LogMsg("Interfaces scanning...");
			NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
			LogMsg("Interfaces scanned");
			LogMsg("~~~~~~~~~~~~~~~~~~~~~~~");

			foreach (NetworkInterface n in adapters)
			{
				LogMsg("New Adapter: "+ n.Name);

				Adapter A = new Adapter();

                if (n.Name != null)
                {
	                A.Name = n.Name;
                }
                PhysicalAddress addr = n.GetPhysicalAddress();
				if (addr != null)
				{
					A.MAC = addr.ToString();			
				}
				else
				{
					A.MAC = "";
				}

				GatewayIPAddressInformationCollection gatewayCollection = n.GetIPProperties().GatewayAddresses;				

				// Only the first gateway is kept, even if the interface lists several.
				if (gatewayCollection.Count > 0)
				{
					A.Gateway = gatewayCollection[0].Address.ToString();
				}
				// IPv6 entries are skipped, and each later IPv4 entry overwrites the earlier one,
				// so an interface with two IPv4 addresses reports the last.
				foreach (UnicastIPAddressInformation ip in n.GetIPProperties().UnicastAddresses)
				{
					if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						if (ip.IPv4Mask != null)
						{
							A.Subnet = ip.IPv4Mask.ToString();
						}
						if (ip.Address != null)
						{
							A.IP = ip.Address.ToString();
						}
					}
				}
				// Any status other than Up, such as Dormant or Unknown, counts as inactive.
				if (n.OperationalStatus == OperationalStatus.Up)
				{
					A.Active = true;
				}
				else
				{
					A.Active = false;					
				}
				NetInfo.Add(A);
				LogMsg("New Adapter added!!!");
				LogMsg("~~~~~~~~~~~~~~~~~~~~~~~");
			}
			
			
			return NetInfo;
		}



		private static void LogMsg(string Message)
		{
			Trace.WriteLine(DateTime.Now.ToLongTimeString() + " :: "+ Message);
		}

	}
}
