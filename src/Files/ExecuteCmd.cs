using System;
using System.Diagnostics;

namespace VELSATO.Files
{
    /// <summary>
    /// Runs a command line through the Windows shell (cmd.exe /c) and waits for its end.
    /// </summary>
    public class ExecuteCmd
    {
        #region Declarations
        private string _Result = "";
        #endregion

        #region Properties
        /// <summary>
        /// Output of the last ExecuteCommandSync.
        /// </summary>
        public string Result
        {
            get { return _Result; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Runs the command and keeps its standard output in Result. Returns the exit code, or -1
        /// when the shell cannot be started.
        /// </summary>
        public int ExecuteCommandSync(string strCommand)
        {
            return Execute(strCommand, true);
        }

        /// <summary>
        /// Runs the command without capturing its output; Result stays as it was.
        /// </summary>
        public int ExecuteCommandSyncNoRedirect(string strCommand)
        {
            return Execute(strCommand, false);
        }

        private int Execute(string strCommand, bool fRedirect)
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = "cmd.exe";
                p.StartInfo.Arguments = "/c " + strCommand;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = fRedirect;
                p.Start();
                if (fRedirect)
                    _Result = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                int iRet = p.ExitCode;
                p.Close();
                return iRet;
            }
            catch (Exception)
            {
                return -1;
            }
        }
        #endregion
    }
}
