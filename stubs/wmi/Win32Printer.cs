// Stand-in for WMI (System.Management), which Mono does not implement: an app-local
// System.Management.dll with only the members VELSATO's WindowsPrinter calls. It answers
// "SELECT * FROM Win32_Printer" with the CUPS printers, read with lpstat, for tests and the example only.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace System.Management
{
	#region ManagementScope
	/// <summary>
	/// WMI namespace to connect to; CUPS needs no connection, so Connect does nothing.
	/// </summary>
	public class ManagementScope
	{
		private string _Path;

		/// <summary>
		/// Scope for the given namespace path (e.g. \root\cimv2).
		/// </summary>
		public ManagementScope(string path)
		{
			_Path = path;
		}

		/// <summary>
		/// Connects to the namespace; nothing to do for CUPS.
		/// </summary>
		public void Connect()
		{
		}
	}
	#endregion

	#region ManagementObjectSearcher
	/// <summary>
	/// Runs a WMI query; only "SELECT * FROM Win32_Printer" is known, answered from lpstat.
	/// </summary>
	public class ManagementObjectSearcher : System.ComponentModel.Component
	{
		private string _QueryString;

		/// <summary>
		/// Searcher for the given WQL query.
		/// </summary>
		public ManagementObjectSearcher(string queryString)
		{
			_QueryString = queryString;
		}

		/// <summary>
		/// Runs the query: one object per CUPS printer with Name, WorkOffline (not both accepting
		/// and enabled) and PortName (the device URI).
		/// </summary>
		public ManagementObjectCollection Get()
		{
			if (!String.Equals(_QueryString.Trim(), "SELECT * FROM Win32_Printer", StringComparison.OrdinalIgnoreCase))
			{
				throw new NotSupportedException("Query not supported by the stand-in: " + _QueryString);
			}
			Dictionary<string, ManagementObject> printers = new Dictionary<string, ManagementObject>();
			List<ManagementObject> order = new List<ManagementObject>();
			// -p: enabled/disabled, -a: accepting or not, -v: device URI; C locale for fixed texts
			ProcessStartInfo psi = new ProcessStartInfo("lpstat", "-p -a -v");
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.EnvironmentVariables["LC_ALL"] = "C";
			using (Process p = Process.Start(psi))
			{
				string line;
				while ((line = p.StandardOutput.ReadLine()) != null)
				{
					if (line.Length == 0 || Char.IsWhiteSpace(line[0]))
					{
						continue;	// reason lines below "printer X disabled"
					}
					string[] w = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (w[0] == "printer" && w.Length > 2)
					{
						// "printer X is idle.  enabled since ...", "printer X disabled since ..."
						Find(printers, order, w[1])._Enabled = !line.Contains(" disabled since ");
					}
					else if (w[0] == "device" && w.Length > 3 && line.StartsWith("device for "))
					{
						// "device for X: uri"; lpstat drops "file:" of file URIs
						Find(printers, order, w[2].TrimEnd(':'))._Properties["PortName"] = (w[3].StartsWith("/") ? "file:" : "") + w[3];
					}
					else if (w.Length > 1)
					{
						// "X accepting requests since ...", "X not accepting requests since ..."
						Find(printers, order, w[0])._Accepting = (w[1] == "accepting");
					}
				}
				p.WaitForExit();
			}
			foreach (ManagementObject o in order)
			{
				o._Properties["WorkOffline"] = !(o._Enabled && o._Accepting);
			}
			return new ManagementObjectCollection(order);
		}

		/// <summary>
		/// The object for the named printer, created on first sight.
		/// </summary>
		private static ManagementObject Find(Dictionary<string, ManagementObject> printers, List<ManagementObject> order, string name)
		{
			ManagementObject o;
			if (!printers.TryGetValue(name, out o))
			{
				o = new ManagementObject();
				o._Properties["Name"] = name;
				o._Properties["PortName"] = "";
				printers[name] = o;
				order.Add(o);
			}
			return o;
		}
	}
	#endregion

	#region ManagementObjectCollection
	/// <summary>
	/// Result of a query: the ManagementObjects found.
	/// </summary>
	public class ManagementObjectCollection
	{
		private List<ManagementObject> _Objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			_Objects = objects;
		}

		/// <summary>
		/// Enumerates the objects.
		/// </summary>
		public ManagementObjectEnumerator GetEnumerator()
		{
			return new ManagementObjectEnumerator(_Objects);
		}

		/// <summary>
		/// Walks the objects of a collection.
		/// </summary>
		public class ManagementObjectEnumerator : IDisposable
		{
			private List<ManagementObject> _Objects;
			private int _Index = -1;

			internal ManagementObjectEnumerator(List<ManagementObject> objects)
			{
				_Objects = objects;
			}

			/// <summary>
			/// The current object.
			/// </summary>
			public ManagementBaseObject Current
			{
				get { return _Objects[_Index]; }
			}

			/// <summary>
			/// Steps to the next object; false at the end.
			/// </summary>
			public bool MoveNext()
			{
				_Index++;
				return _Index < _Objects.Count;
			}

			/// <summary>
			/// Ends the walk; holds nothing.
			/// </summary>
			public void Dispose()
			{
			}
		}
	}
	#endregion

	#region ManagementBaseObject, ManagementObject
	/// <summary>
	/// One WMI object; its properties are read by name.
	/// </summary>
	public class ManagementBaseObject
	{
		internal Dictionary<string, object> _Properties = new Dictionary<string, object>();
		internal bool _Enabled = true;
		internal bool _Accepting = true;

		/// <summary>
		/// Value of the named property.
		/// </summary>
		public object this[string propertyName]
		{
			get { return _Properties[propertyName]; }
		}
	}

	/// <summary>
	/// A WMI object as a query returns it.
	/// </summary>
	public class ManagementObject : ManagementBaseObject
	{
	}
	#endregion
}
