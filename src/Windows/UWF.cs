/*
 * Controls the Unified Write Filter on volume C: through uwfmgr.exe, overriding the ewfmgr-based
 * methods while reusing the base class's state fields and text scanning. The base constructor
 * still writes and runs the diskpart script before this constructor queries the current status.
 * Enable and Disable run uwfmgr, ignore what it prints and report the result of a fresh Status
 * call; Commit, Reset and CommitAndDisableLive run nothing and return -1. GetState reads the
 * volume state of the current and the next session instead of decoding a boot command, and
 * ScanLineData returns an empty string for a missing label instead of throwing.
 */
using System;
using System.Diagnostics;

namespace VELSATO
{
    namespace Windows
    {
        public class UWF : EWF
        {
            public UWF()
            {
                Trace.WriteLine("*****************");
                Trace.WriteLine("UWF ---- UWF()");
                Trace.WriteLine("*****************");

                // Status is virtual, so this calls the uwfmgr override; the return value is
                // discarded and the outcome is kept only in EwfState, EwfAction and ErrorMsg.
                this.Status();
            }

            /// <summary>
            /// Returns -1 without running any command.
            /// </summary>
            public override int Commit()
            {
                return -1;
            }

            public override int Enable()
            {
                int i = 0;

                Trace.WriteLine("*****************");
                Trace.WriteLine("UWF ---- Enable()");
                Trace.WriteLine("*****************");
                


                try
                {
                    Process psi = new Process();

                    psi.StartInfo.FileName = "uwfmgr.exe";
                    psi.StartInfo.Arguments = "volume protect C:";
                    psi.StartInfo.UseShellExecute = false;
                    psi.StartInfo.CreateNoWindow = true;
                    psi.StartInfo.RedirectStandardOutput = true;
                    psi.StartInfo.RedirectStandardError = true;
                    // uwfmgr's redirected streams are decoded as UTF-16 (Encoding.Unicode). Both
                    // streams are read to the end before WaitForExit, and their text is not used.
                    psi.StartInfo.StandardOutputEncoding = System.Text.Encoding.Unicode;
                    psi.StartInfo.StandardErrorEncoding = System.Text.Encoding.Unicode;
                    psi.StartInfo.Verb = "runas";
                    psi.Start();
                    string Output = psi.StandardOutput.ReadToEnd();
                    string Error = psi.StandardError.ReadToEnd();
                    psi.WaitForExit();
                    psi.Dispose();

                    // The return code comes from querying the configuration again, so it is 0 when
                    // get-config runs or -2 on an exception, not a result of the protect command
                    // itself.
                    i = this.Status();
                }
                catch (Exception eh)
                {
                    i = -2;
                    _ErrorMsg = eh.Message;
                }

                
                return (i);
            }

            public override int Disable()
            {
                int i = 0;

                Trace.WriteLine("*****************");
                Trace.WriteLine("UWF ---- Disable()");
                Trace.WriteLine("*****************");

                try
                {
                    Process psi = new Process();

                    psi.StartInfo.FileName = "uwfmgr.exe";
                    psi.StartInfo.Arguments = "volume unprotect C:";
                    psi.StartInfo.UseShellExecute = false;
                    psi.StartInfo.CreateNoWindow = true;
                    psi.StartInfo.RedirectStandardOutput = true;
                    psi.StartInfo.RedirectStandardError = true;
                    psi.StartInfo.StandardOutputEncoding = System.Text.Encoding.Unicode;
                    psi.StartInfo.StandardErrorEncoding = System.Text.Encoding.Unicode;
                    psi.StartInfo.Verb = "runas";
                    psi.Start();
                    string Output = psi.StandardOutput.ReadToEnd();
                    string Error = psi.StandardError.ReadToEnd();
                    psi.WaitForExit();
                    psi.Dispose();

                    // As in Enable, the result reflects the following Status query rather than the
                    // unprotect command.
                    i = this.Status();
                }
                catch (Exception eh)
                {
                    i = -2;
                    _ErrorMsg = eh.Message;
                }

                
                return (i);
            }

            public override int Reset()
            {
                return -1;
            }

            /// <summary>
            /// Returns 0 whenever uwfmgr runs and its output is scanned, because this GetState
            /// always returns 0; -2 comes only from an exception while starting the process,
            /// reading from it or scanning.
            /// </summary>
            public override int Status()
            {
                int i = 0;

                Trace.WriteLine("*****************");
                Trace.WriteLine("UWF ---- Status()");
                Trace.WriteLine("*****************");

                try
                {
                    Process psi = new Process();

                    psi.StartInfo.FileName = "uwfmgr.exe";
                    psi.StartInfo.Arguments = "volume get-config C:";
                    psi.StartInfo.UseShellExecute = false;
                    psi.StartInfo.CreateNoWindow = true;
                    psi.StartInfo.RedirectStandardOutput = true;
                    psi.StartInfo.RedirectStandardError = true;
                    psi.StartInfo.StandardOutputEncoding = System.Text.Encoding.Unicode;
                    psi.StartInfo.StandardErrorEncoding = System.Text.Encoding.Unicode;
                    psi.StartInfo.Verb = "runas";
                    psi.Start();
                    string Output = psi.StandardOutput.ReadToEnd();
                    string Error = psi.StandardError.ReadToEnd();
                    psi.WaitForExit();
                    psi.Dispose();
                                       
                    i = GetState(Output);
                }
                catch (Exception eh)
                {
                    i = -2;
                    _ErrorMsg = eh.Message;
                }

                return i;
            }

            public override int CommitAndDisableLive()
            {
                return -1;
            }

            /// <summary>
            /// Cuts the output at "Current Session Settings" and takes the first "Volume state:"
            /// line after it as EwfState, then does the same from "Next Session Settings" for
            /// EwfAction. For example, a section containing "Volume state:  Protected" yields
            /// "Protected". A missing header gives an empty section and so an empty value.
            /// </summary>
            protected override int GetState(string output)
            {
                Trace.WriteLine("*****************");
                Trace.WriteLine("UWF ---- GetState()");
                Trace.WriteLine("*****************");

                Trace.WriteLine(output);
                Trace.WriteLine("*****************");
                Trace.WriteLine("*****************");
                                              
                string s1 = ScanLineData(output, "Current Session Settings", false);
                _EwfState = ScanLineData(s1, "Volume state:", true);
                Trace.WriteLine("_EwfState: " + _EwfState);

                
                string s2 = ScanLineData(output, "Next Session Settings", false);
                _EwfAction = ScanLineData(s2, "Volume state:", true);
                Trace.WriteLine("_EwfAction: " + _EwfAction);

                return 0;
            }

            /// <summary>
            /// Works like the base scan, but an absent Search returns "" instead of throwing.
            /// Because "".IndexOf of a non-empty label is -1, chained calls on an empty section
            /// also return "". A match with no following line break still throws from Substring,
            /// which Status reports as -2.
            /// </summary>
            protected override string ScanLineData(string output, string Search, bool SingleLine = true)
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
                }

                return ret;
            }

        }
    }
}
