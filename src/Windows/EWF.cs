/*
 * Drives the Windows Enhanced Write Filter by running ewfmgr.exe, diskpart, bcdedit, powercfg and
 * dfrgui as hidden child processes and parsing their text output. The constructor writes a
 * diskpart script to script.txt in the working directory, runs it and scans the report for the
 * disk ID and partition offset, which Enable later writes into the registry. Each ewfmgr call
 * passes its output to GetState, which stores the State line in EwfState and maps the Boot Command
 * line to a return code and EwfAction. Failures come back as negative return codes, with the
 * exception text in ErrorMsg, rather than being thrown.
 */
using System;
using System.Diagnostics;

namespace VELSATO
{
    namespace Windows
    {
        public class EWF
        {
            protected string _ErrorMsg = "";
            /// <summary>
            /// The two description fields are the labels searched for in diskpart output; each
            /// value is taken from the rest of the line that follows its label.
            /// </summary>
            protected string _PartitionOffsetDesc = "Offset in Bytes:";
            /// <summary>
            /// Field initializers run before the constructor body, so the constructor's script
            /// always selects disk 0 and partition 1; setting DiskIndex or PartitionIndex
            /// afterwards does not rerun the diskpart query.
            /// </summary>
            protected int _PartitionIndex = 1;
            protected string _DiskIdDesc = "Disk ID";
            protected int _DiskIndex;
            protected string _DiskId = "";
            protected string _PartitionOffset = "";
            /// <summary>
            /// Starts as "NO CMD", the same text DecodeBootCmd stores for a NO_CMD boot command.
            /// </summary>
            protected string _EwfAction = "NO CMD";
            protected string _EwfState = "";
            /// <summary>
            /// Characters trimmed from both ends of a scanned value: quotes, colons, spaces and
            /// line-break characters. For example, once its label is removed, ": 1A2B3C4D\r"
            /// reduces to "1A2B3C4D".
            /// </summary>
            protected char[] TrimChar = {'"', ':', ' ','\r','\n'};

            public string EwfAction { get { return _EwfAction; } }
            public string EwfState { get { return _EwfState; } }
            public string ErrorMsg { get { return _ErrorMsg; } }
            public int DiskIndex {get { return _DiskIndex; } set { _DiskIndex = value; }}
            public int PartitionIndex { get { return _PartitionIndex; } set { _PartitionIndex = value; } }
            public string DiskIdDesc { get { return (_DiskIdDesc); } set { _DiskIdDesc = value; } }
            public string PartitionOffsetDesc { get { return (_PartitionOffsetDesc); } set { _PartitionOffsetDesc = value; } }
            public string DiskId { get { return (_DiskId); } set { _DiskId = value; } }
            public string PartitionOffset { get { return (_PartitionOffset); } set { _PartitionOffset = value; } }

            public EWF()
            {
                _ErrorMsg = "";

                // The diskpart query runs only if the script file was written. A process or parse
                // failure leaves DiskId or PartitionOffset empty and puts its message in ErrorMsg
                // instead of failing construction.
                if(CreateSkript() == 0)
                {
                    try
                    {
                        GetHwInfos();
                    }
                    catch (Exception eh)
                    {
                        _ErrorMsg = eh.Message;
                    }
                }
            }

            /// <summary>
            /// Runs ewfmgr -all and returns GetState's code: 2 for COMMIT, 1 for NO_CMD, 0 for
            /// ENABLE or DISABLE, -1 for anything else. It returns -2 when the process or the
            /// parsing throws; only in that case does this method also set EwfState to "ERROR!".
            /// </summary>
            public virtual int Status()
            {
                int i = 0;

                try 
	            {	        
		            Process psi = new Process();

                    psi.StartInfo.FileName = "ewfmgr.exe";
                    psi.StartInfo.Arguments = "-all";
                    psi.StartInfo.UseShellExecute = false;
                    psi.StartInfo.CreateNoWindow = true;
                    psi.StartInfo.RedirectStandardOutput = true;
                    psi.StartInfo.Verb = "runas";
                    psi.Start();
                    // Reading standard output to the end before WaitForExit keeps the child from
                    // blocking on a full output pipe.
                    string Output = psi.StandardOutput.ReadToEnd();
                    psi.WaitForExit();
                    psi.Dispose();

                    Trace.WriteLine(Output);
                    i = GetState(Output);              
	            }
	            catch (Exception eh)
	            {
                    i = -2;
                    _ErrorMsg = eh.Message;
                    _EwfState = "ERROR!";                 
	            }                

                return (i);
            }

            /// <summary>
            /// Follows the same flow as Status with -commit added; on an exception EwfState keeps
            /// its previous value.
            /// </summary>
            public virtual int Commit()
            {
                int i = 0;

                try
                {
                    Process psi = new Process();

                    psi.StartInfo.FileName = "ewfmgr.exe";
                    psi.StartInfo.Arguments = "-all -commit";
                    psi.StartInfo.UseShellExecute = false;
                    psi.StartInfo.CreateNoWindow = true;
                    psi.StartInfo.RedirectStandardOutput = true;
                    psi.StartInfo.Verb = "runas";
                    psi.Start();
                    string Output = psi.StandardOutput.ReadToEnd();
                    psi.WaitForExit();
                    psi.Dispose();

                    Trace.WriteLine(Output);
                    i = GetState(Output);
                }
                catch (Exception eh)
                {
                    i = -2;
                    _ErrorMsg = eh.Message;
                }

                return (i);
            }

            /// <summary>
            /// Issues -disable. The return code is decoded from the Boot Command line in ewfmgr's
            /// output, so a reported DISABLE gives 0.
            /// </summary>
            public virtual int Disable()
            {
                int i = 0;

                try
                {
                    Process psi = new Process();

                    psi.StartInfo.FileName = "ewfmgr.exe";
                    psi.StartInfo.Arguments = "-all -disable";
                    psi.StartInfo.UseShellExecute = false;
                    psi.StartInfo.CreateNoWindow = true;
                    psi.StartInfo.RedirectStandardOutput = true;
                    psi.StartInfo.Verb = "runas";
                    psi.Start();
                    string Output = psi.StandardOutput.ReadToEnd();
                    psi.WaitForExit();
                    psi.Dispose();

                    Trace.WriteLine(Output);
                    i = GetState(Output);
                }
                catch (Exception eh)
                {
                    i = -2;
                    _ErrorMsg = eh.Message;
                }

                return (i);
            }

            /// <summary>
            /// Passes -commitanddisable -live and decodes the result the same way as Status.
            /// </summary>
            public virtual int CommitAndDisableLive()
            {
                int i = 0;

                try
                {
                    Process psi = new Process();

                    psi.StartInfo.FileName = "ewfmgr.exe";
                    psi.StartInfo.Arguments = "-all -commitanddisable -live";
                    psi.StartInfo.UseShellExecute = false;
                    psi.StartInfo.CreateNoWindow = true;
                    psi.StartInfo.RedirectStandardOutput = true;
                    psi.StartInfo.Verb = "runas";
                    psi.Start();
                    string Output = psi.StandardOutput.ReadToEnd();
                    psi.WaitForExit();
                    psi.Dispose();

                    Trace.WriteLine(Output);
                    i = GetState(Output);
                }
                catch (Exception eh)
                {
                    i = -2;
                    _ErrorMsg = eh.Message;
                }

                return (i);
            }

            /// <summary>
            /// Enable Shadow-Protection
            /// </summary>
            public virtual int Enable()
            {
                // Return codes are: -3 when DiskId is empty, -4 when PartitionOffset is empty, and
                // -2 when a conversion or registry call throws. Otherwise the result comes from
                // the final ewfmgr step. When both values are empty, -4 and its message win
                // because that check comes second.
                int i = 0;


                try
                {
                    if (_DiskId == "")
                    {
                        i = -3;
                        _ErrorMsg = "No DiskID available!";
                    }


                    if (_PartitionOffset == "")
                    {
                        i = -4;
                        _ErrorMsg = "No Partitionoffset available!";
                    }

                    if (i == 0)
                    {
                        Trace.WriteLine("Setting EWF Settings in Registry!");
                        Microsoft.Win32.RegistryKey rk;
                        // DiskId is parsed as hex, so "1A2B3C4D" becomes 0x1A2B3C4D; eight digits
                        // with the top bit set, such as "FFFFFFFF", give a negative int (-1) but
                        // the same 32 bits. The offset is decimal, and a value above int.MaxValue
                        // throws OverflowException, which becomes -2 before any registry write.
                        int DiskSignature = Convert.ToInt32(_DiskId, 16);
                        int Offset = Convert.ToInt32(_PartitionOffset);

                        // Registers Ewf as an upper filter on this device class, after the filters
                        // already listed in the UpperFilters multi-string.
                        rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{71A27CDD-812A-11D0-BEC7-08002BE2092F}");
                        if (rk != null)
                        {
                            // A missing value, or one that is not a multi-string, becomes an empty
                            // array. Ewf is appended only when absent, so {"A"} becomes
                            // {"A","Ewf"} and repeated calls keep a single entry.
                            string[] filters = rk.GetValue("UpperFilters") as string[] ?? new string[0];
                            if (Array.IndexOf(filters, "Ewf") < 0)
                            {
                                Array.Resize(ref filters, filters.Length + 1);
                                filters[filters.Length - 1] = "Ewf";
                            }
                            rk.SetValue("UpperFilters", filters, Microsoft.Win32.RegistryValueKind.MultiString);
                            rk.Close();
                        }
                        else
                        {
                            Trace.WriteLine("SYSTEM\\CurrentControlSet\\Control\\Class\\{71A27CDD-812A-11D0-BEC7-08002BE2092F}\\UpperFilters-Key could not be set!");
                        }
                            

                        rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\Ewf");
                        if (rk != null)
                        {
                            rk.SetValue("ErrorControl", 1);
                            rk.SetValue("Start", 0);
                            rk.SetValue("Type", 1);
                            rk.Close();
                        }
                        else
                        {
                            Trace.WriteLine("SYSTEM\\CurrentControlSet\\Services\\Ewf-Keys could not be set!");
                        }
                            

                        // The single protected-volume entry Volume0 receives the disk signature
                        // and partition offset parsed from diskpart.
                        rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\Ewf\\Parameters\\Protected\\Volume0");
                        if (rk != null)
                        {
                            rk.SetValue("Type", 1);
                            rk.SetValue("Enabled", 1);
                            rk.SetValue("CompareBeforeAlloc", 0);
                            rk.SetValue("DiskSignature", DiskSignature);
                            rk.SetValue("PartitionOffset", Offset);
                            rk.Close();
                        }
                        else
                        {
                            Trace.WriteLine("SYSTEM\\CurrentControlSet\\Services\\Ewf\\Parameters\\Protected\\Volume0-Keys could not be set!");
                        }
                            


                        Trace.WriteLine("Setting extened Settings in Registry!");

                        rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Eventlog", true);

                        if (rk != null)
                        {
                            // Every subkey of Eventlog gets MaxSize 65536. Each subkey is reopened
                            // writable by its full path from LocalMachine, and one that cannot be
                            // opened is only traced.
                            foreach (string s in rk.GetSubKeyNames())
                            {
                                Microsoft.Win32.RegistryKey rk1 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Eventlog\\" + s, true);

                                if (rk1 != null)
                                {
                                    rk1.SetValue("MaxSize", 65536);
                                    rk1.Close();
                                }
                                else
                                {
                                    Trace.WriteLine("SYSTEM\\CurrentControlSet\\Services\\Eventlog\\" + s + " MaxSize-Key could not be set!");
                                }
                            }
                            rk.Close();
                        }
                       
                        

                        // From here the registry steps use OpenSubKey, so a key that does not
                        // exist is traced and skipped rather than created.
                        rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Control\\FileSystem", true);
                        if (rk != null)
                        {
                            rk.SetValue("NtfsDisableLastAccessUpdate", 1);
                            rk.Close();
                        }
                        else
                        {
                            Trace.WriteLine("System\\CurrentControlSet\\Control\\FileSystem\\NtfsDisableLastAccessUpdate-Key could not be set!");
                        }




                        rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Dfrg\\BootOptimizeFunction", true);
                        if (rk != null)
                        {
                            rk.SetValue("Enable", "N");
                            rk.Close();
                        }
                        else
                        {
                            Trace.WriteLine("SOFTWARE\\Microsoft\\Dfrg\\BootOptimizeFunction\\Enable-Key cozld not be set!");
                        }

                        

                        #region BCD 
                        {
                            // Each external-tool step has its own try, so a failure sets that
                            // step's code and message while the later steps still run.
                            try
                            {
                                Trace.WriteLine("Start bcedit!");
                                Process p = new Process();

                                p.StartInfo.FileName = "bcdedit";
                                p.StartInfo.Arguments = "/set {default} bootstatuspolicy ignoreallfailures";
                                p.StartInfo.UseShellExecute = false;
                                p.StartInfo.CreateNoWindow = true;
                                p.StartInfo.RedirectStandardOutput = true;
                                p.StartInfo.Verb = "runas";
                                p.Start();
                                // The output of bcdedit and powercfg is only traced; their exit
                                // codes are not inspected.
                                string output = p.StandardOutput.ReadToEnd();
                                p.WaitForExit();
                                p.Dispose();
                                Trace.WriteLine("bcdedit: " + output);
                            }
                            catch (Exception eh)
                            {
                                i = -7;
                                _ErrorMsg = eh.Message;
                            } 
                        }
                        #endregion

                        #region PowerCfg
                        {                                
                            try
                            {
                                Trace.WriteLine("Start powercfg!");
                                Process p = new Process();

                                p.StartInfo.FileName = "powercfg";
                                p.StartInfo.Arguments = "/hibernate off";
                                p.StartInfo.UseShellExecute = false;
                                p.StartInfo.CreateNoWindow = true;
                                p.StartInfo.RedirectStandardOutput = true;
                                p.StartInfo.Verb = "runas";
                                p.Start();
                                string output = p.StandardOutput.ReadToEnd();
                                p.WaitForExit();
                                p.Dispose();
                                Trace.WriteLine("powercfg: " + output);
                            }
                            catch (Exception eh)
                            {
                                i = -7;
                                _ErrorMsg = eh.Message;
                            }                                
                        }
                        #endregion

                        #region dfrgui
                        {
                            try
                            {
                                Trace.WriteLine("Start dfrgui.exe!");
                                Process p = new Process();

                                p.StartInfo.FileName = "dfrgui.exe";
                                p.StartInfo.Arguments = "";
                                p.StartInfo.UseShellExecute = false;
                                p.StartInfo.CreateNoWindow = true;
                                p.StartInfo.RedirectStandardOutput = true;
                                p.StartInfo.Verb = "runas";
                                p.Start();
                                // dfrgui's output is read and discarded only to drain the pipe;
                                // WaitForExit then blocks until that program closes.
                                p.StandardOutput.ReadToEnd();
                                p.WaitForExit();
                                p.Dispose();
                                Trace.WriteLine("dfrgui.exe started!");
                            }
                            catch (Exception eh)
                            {
                                i = -6;
                                _ErrorMsg = eh.Message;
                            } 
                        }
                        #endregion

                        #region Ewf
                        {
                            // This step always runs last, and it assigns i either the GetState
                            // code or -5. Any -7 or -6 set by the earlier tool steps is therefore
                            // replaced, while their messages stay in ErrorMsg unless overwritten.
                            try
                            {
                                Trace.WriteLine("Start ewfmgr.exe!");
                                Process p = new Process();

                                p.StartInfo.FileName = "ewfmgr.exe";
                                p.StartInfo.Arguments = "-all -enable";
                                p.StartInfo.UseShellExecute = false;
                                p.StartInfo.CreateNoWindow = true;
                                p.StartInfo.RedirectStandardOutput = true;
                                p.StartInfo.Verb = "runas";
                                p.Start();
                                string Output = p.StandardOutput.ReadToEnd();
                                p.WaitForExit();
                                p.Dispose();

                                Trace.WriteLine(Output);
                                i = GetState(Output);
                            }
                            catch (Exception eh)
                            {
                                i = -5;
                                _ErrorMsg = eh.Message;
                            }
                        } 
                        #endregion
                    }
                }
                catch (Exception eh)
                {
                    i = -2;
                    _ErrorMsg = eh.Message;                    
                 }               

                return (i);
            }

            /// <summary>
            /// Issues -nocmd and decodes the result like Status, so a NO_CMD boot command returns
            /// 1.
            /// </summary>
            public virtual int Reset()
            {
                int i = 0;

                try
                {
                    Process psi = new Process();

                    psi.StartInfo.FileName = "ewfmgr.exe";
                    psi.StartInfo.Arguments = "-all -nocmd";
                    psi.StartInfo.UseShellExecute = false;
                    psi.StartInfo.CreateNoWindow = true;
                    psi.StartInfo.RedirectStandardOutput = true;
                    psi.StartInfo.Verb = "runas";
                    psi.Start();
                    string Output = psi.StandardOutput.ReadToEnd();
                    psi.WaitForExit();
                    psi.Dispose();

                    Trace.WriteLine(Output);
                    i = GetState(Output);
                }
                catch (Exception eh)
                {
                    i = -2;
                    _ErrorMsg = eh.Message;
                }

                return (i);
            }

            /// <summary>
            /// Writes four diskpart commands to script.txt in the current directory, overwriting
            /// any older copy. It returns 0, or -2 if writing throws. With the defaults, the lines
            /// are "select disk 0", "select partition 1", "detail disk" and "detail partition",
            /// separated by CRLF.
            /// </summary>
            protected int CreateSkript()
            {
                int i = -1;

                try
                {
                    string skript = "select disk " + _DiskIndex.ToString() + "\r\n" +
                                    "select partition " + _PartitionIndex.ToString() + "\r\n" +
                                    "detail disk\r\n" +
                                    "detail partition";

                    
                    System.IO.StreamWriter sw = new System.IO.StreamWriter("script.txt", false);
                    sw.Write(skript);
                    sw.Dispose();
                    sw = null;

                    i = 0;
                }
                catch
                {
                    i = -2;
                }

                return i;
            }

            /// <summary>
            /// The script must exist before diskpart /s reads it. ScanDiskId throws when its label
            /// is missing, so ScanPartitionOffset is not reached and PartitionOffset stays as it
            /// was.
            /// </summary>
            protected void GetHwInfos()
            {
                Process psi = new Process();

                psi.StartInfo.FileName = "diskpart.exe";
                psi.StartInfo.Arguments = "/s script.txt";
                psi.StartInfo.UseShellExecute = false;
                psi.StartInfo.CreateNoWindow = true;
                psi.StartInfo.RedirectStandardOutput = true;
                psi.StartInfo.Verb = "runas";
                psi.Start();
                string Output = psi.StandardOutput.ReadToEnd();
                psi.WaitForExit();
                psi.Dispose();

                Trace.WriteLine(Output);
                ScanDiskId(Output);
                
                Trace.WriteLine("## DISK ID: " + _DiskId);
                ScanPartitionOffset(Output);
                Trace.WriteLine("## PARTITION OFFSET: " + _PartitionOffset);
            }

            /// <summary>
            /// Takes the text from the first occurrence of DiskIdDesc up to the next '\n' (or '\r'
            /// when there is none), removes the label and trims TrimChar. For example, "Disk ID:
            /// 1A2B3C4D\r\n" gives "Disk ID: 1A2B3C4D\r", then ": 1A2B3C4D\r", then "1A2B3C4D". If
            /// the match has no line break after it, n is -1 and Substring throws
            /// ArgumentOutOfRangeException.
            /// </summary>
            protected void ScanDiskId(string output)
            {
                string s = "";
                _DiskId = "";

                int i = output.IndexOf(_DiskIdDesc);

                if (i >= 0)
                {
                    s = output.Substring(i);
                    int n = s.IndexOf('\n');
                    if (n < 0)
                        n = s.IndexOf('\r');

                    _DiskId = s.Substring(0, n);                    
                     _DiskId = _DiskId.Replace(_DiskIdDesc, "");
                    _DiskId = _DiskId.Trim(TrimChar);                       

                }
                else
                {
                    _DiskId = "";
                    throw new Exception("Disk ID not found!");
                }
            }           

            /// <summary>
            /// Uses the same scan as ScanDiskId with PartitionOffsetDesc; "Offset in Bytes:
            /// 1048576" yields "1048576", which Enable parses as decimal.
            /// </summary>
            protected void ScanPartitionOffset(string output)
            {
                string s = "";
                _PartitionOffset = "";

                int i = output.IndexOf(_PartitionOffsetDesc);

                if (i >= 0)
                {
                    s = output.Substring(i);
                    int n = s.IndexOf('\n');
                    if (n < 0)
                        n = s.IndexOf('\r');

                    _PartitionOffset = s.Substring(0, n);
                    _PartitionOffset = _PartitionOffset.Replace(_PartitionOffsetDesc, "");
                    _PartitionOffset = _PartitionOffset.Trim(TrimChar);  
                    
                   
                }
                else
                {
                    _PartitionOffset = "";
                    throw new Exception("Partition Offset not found!");
                }
            }            

            /// <summary>
            /// Virtual so that a subclass can parse another tool's output. Here a missing State or
            /// Boot Command label throws from ScanLineData, and callers turn that into -2 (or -5 in
            /// Enable).
            /// </summary>
            protected virtual int GetState(string output)
            {
                _EwfState = ScanLineData(output, "State", true);
                Trace.WriteLine("State: " + _EwfState);

                return DecodeBootCmd(output);
            }

            /// <summary>
            /// Matching is case-insensitive through ToUpper. For example, a line "Boot Command
            /// NO_CMD" loses its label and spaces, becomes "NO_CMD" and returns 1. ENABLE and
            /// DISABLE both return 0 and differ only in EwfAction; any other text returns -1 and
            /// sets ErrorMsg.
            /// </summary>
            protected int DecodeBootCmd(string output)
            {
                int i = 0;
                string Cmd = ScanLineData(output, "Boot Command", true);
                Trace.WriteLine("Boot Command: " + Cmd);

                switch (Cmd.ToUpper())
                {                   
                    case "COMMIT":
                        Trace.WriteLine("## STATE: COMMIT");
                        i = 2;
                        _EwfAction = "COMMIT";
                        break;

                    case "NO_CMD":
                        Trace.WriteLine("## STATE: NO_CMD");
                        i = 1;
                        _EwfAction = "NO CMD";
                        break;

                    case "ENABLE":
                        Trace.WriteLine("## STATE: ENABLE");
                        i = 0;
                        _EwfAction = "ENABLE";
                        break;

                    case "DISABLE":
                        Trace.WriteLine("## STATE: DISABLE");
                        i = 0;
                        _EwfAction = "DISABLE";
                        break;

                    default:
                        Trace.WriteLine("## STATE: UNKNOWN");
                        i = -1;
                        _ErrorMsg = "EWF in Unknown State!";
                        _EwfAction = "UNKNOWN STATE";
                        break;
                }

                return i;
            }

            /// <summary>
            /// With SingleLine, the value is the rest of the matching line minus the label and
            /// TrimChar. Without it, everything from the label to the end of the output is
            /// returned, so a caller can scan again within that section. The search is
            /// case-sensitive and stops at the first occurrence. An absent label throws with the
            /// same message whatever Search was.
            /// </summary>
            protected virtual string ScanLineData(string output, string Search, bool SingleLine = true)
            {
                string ret = "";
                string s = "";

                int i = output.IndexOf(Search);

                if (i >= 0)
                {
                    s = output.Substring(i);

                    if (SingleLine)
                    {
                        int n = s.IndexOf('\n');
                        if (n < 0)
                            n = s.IndexOf('\r');

                        ret = s.Substring(0, n);
                        ret = ret.Replace(Search, "");
                        ret = ret.Trim(TrimChar);
                    }
                    else
                    {
                        ret = s;                        
                    }
                }
                else
                {
                    ret = "";
                    throw new Exception("Disk ID not found!");
                }

                return ret;
            }

        }
    }
}
