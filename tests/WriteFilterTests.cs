/*
 * Tests the EWF and UWF write-filter classes by having them run the command-line tools kept under
 * the stubs/windows folder, which OnPath puts first on PATH. The constructor gives each test its
 * own state folder and points VELSATO_STUB_STATE at it. SetState writes ewf.state or uwf.state
 * there before the filter object is built, so each test chooses the state the tools report. The
 * tests check return codes, the state and action strings, and, for EWF Enable, the registry values
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using VELSATO.Windows;
using Xunit;

namespace VELSATO.Tests
{
    /// <summary>
    /// Finds the stand-in Windows tools (stubs/windows) and puts them first on this process's PATH,
    /// which the processes the code starts inherit.
    /// </summary>
    internal static class WindowsStubs
    {
        /// <summary>
        /// Walks up from the base directory to the first ancestor that holds a "stubs" folder, then
        /// returns its "windows" subfolder.
        /// </summary>
        internal static string OnPath()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            dir = Path.Combine(dir, "stubs", "windows");
            // The lock keeps the read, check and write of PATH together when test classes call
            // this in parallel. The StartsWith check stops repeated calls from stacking copies of
            // the folder.
            lock (typeof(WindowsStubs))
            {
                string path = Environment.GetEnvironmentVariable("PATH");
                if (!path.StartsWith(dir + Path.PathSeparator))
                    Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
            }
            return dir;
        }
    }

    /// <summary>
    /// EWF and UWF against the stand-ins ewfmgr.exe, diskpart.exe, uwfmgr.exe, bcdedit, powercfg
    /// and dfrgui.exe; each test starts with a fresh filter state in its own folder.
    /// </summary>
    public class WriteFilterTests : IDisposable
    {
        private readonly string _State = Path.Combine(Path.GetTempPath(), "velsato-wf-" + Guid.NewGuid().ToString("N"));

        public WriteFilterTests()
        {
            Directory.CreateDirectory(_State);
            // Environment variables are process-wide, and the tools the code starts inherit this
            // one.
            Environment.SetEnvironmentVariable("VELSATO_STUB_STATE", _State);
            WindowsStubs.OnPath();
        }

        public void Dispose()
        {
            Directory.Delete(_State, true);
            // The path is relative to the working directory; File.Delete does nothing when the
            // file is absent, so tests that never create it still clean up.
            File.Delete("script.txt");
        }

        private void SetState(string file, string state)
        {
            File.WriteAllText(Path.Combine(_State, file), state);
        }

        [Fact]
        public void ConstructionScansDiskIdAndOffset()
        {
            EWF ewf = new EWF();
            Assert.Equal("5E0F1A2C", ewf.DiskId);
            Assert.Equal("1048576", ewf.PartitionOffset);
        }

        [Fact]
        public void StatusReportsStateAndNoCommand()
        {
            EWF ewf = new EWF();
            // With no state file written, Status returns 1 and reports DISABLED with no pending
            // command.
            Assert.Equal(1, ewf.Status());
            Assert.Equal("DISABLED", ewf.EwfState);
            Assert.Equal("NO CMD", ewf.EwfAction);
        }

        [Fact]
        public void EnableWritesRegistryAndAsksToEnable()
        {
            string cls = "SYSTEM\\CurrentControlSet\\Control\\Class\\{71A27CDD-812A-11D0-BEC7-08002BE2092F}";
            string vol = "SYSTEM\\CurrentControlSet\\Services\\Ewf\\Parameters\\Protected\\Volume0";
            // Keys that do not exist yet are removed afterwards, deepest first; one that holds
            // keys of another test meanwhile (shared registry) is left.
            List<string> created = new List<string>();
            // For each key, prefixes are tried from the full path toward the root; every missing
            // prefix is recorded until one that exists is found.
            foreach (string key in new string[] { vol, cls })
            {
                string[] parts = key.Split('\\');
                for (int n = parts.Length; n > 0; n--)
                {
                    string sub = string.Join("\\", parts, 0, n);
                    RegistryKey rk = Registry.LocalMachine.OpenSubKey(sub);
                    if (rk != null) { rk.Close(); break; }
                    // The two keys can share a missing prefix, so duplicates are skipped.
                    if (!created.Contains(sub)) created.Add(sub);
                }
            }
            try
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(cls))
                    k.SetValue("UpperFilters", new string[] { "VolSnap" }, RegistryValueKind.MultiString);
                EWF ewf = new EWF();
                Assert.Equal(0, ewf.Enable());
                Assert.Equal("ENABLE", ewf.EwfAction);
                Assert.Equal(new string[] { "VolSnap", "Ewf" }, Registry.LocalMachine.OpenSubKey(cls).GetValue("UpperFilters"));
                Assert.Equal(0, Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Ewf").GetValue("Start"));
                RegistryKey v = Registry.LocalMachine.OpenSubKey(vol);
                // DiskSignature is expected as the integer whose hex digits are the DiskId string,
                // and PartitionOffset as the integer form of the offset string.
                Assert.Equal(0x5E0F1A2C, v.GetValue("DiskSignature"));
                Assert.Equal(1048576, v.GetValue("PartitionOffset"));
                Assert.Equal(1, v.GetValue("Enabled"));
            }
            finally
            {
                // A subkey path is always longer than its parent's, so longest-first deletes
                // children before parents. DeleteSubKey throws InvalidOperationException on a key
                // that still has subkeys, which leaves keys another test is using.
                created.Sort(delegate (string a, string b) { return b.Length - a.Length; });
                foreach (string sub in created)
                    try { Registry.LocalMachine.DeleteSubKey(sub, false); } catch (InvalidOperationException) { }
            }
        }

        [Fact]
        public void EnableRefusesWithoutDiskIdOrOffset()
        {
            EWF ewf = new EWF();
            ewf.DiskId = "";
            // An empty DiskId gives -3. When both values are empty, -4 is returned, so the offset
            // is checked first.
            Assert.Equal(-3, ewf.Enable());
            ewf.PartitionOffset = "";
            Assert.Equal(-4, ewf.Enable());
            Assert.Equal("No Partitionoffset available!", ewf.ErrorMsg);
        }

        [Fact]
        public void DisableAsksToDisable()
        {
            // The state file holds the current state and the pending command, separated by a
            // space.
            SetState("ewf.state", "ENABLED NO_CMD");
            EWF ewf = new EWF();
            Assert.Equal(0, ewf.Disable());
            Assert.Equal("ENABLED", ewf.EwfState);
            Assert.Equal("DISABLE", ewf.EwfAction);
        }

        [Fact]
        public void CommitIsPending()
        {
            SetState("ewf.state", "ENABLED NO_CMD");
            // Commit on an enabled filter returns 2.
            Assert.Equal(2, new EWF().Commit());
        }

        [Fact]
        public void CommitAndDisableLiveDisablesAtOnce()
        {
            SetState("ewf.state", "ENABLED NO_CMD");
            EWF ewf = new EWF();
            // Returns 1 and the same object already reports DISABLED, with no reboot step.
            Assert.Equal(1, ewf.CommitAndDisableLive());
            Assert.Equal("DISABLED", ewf.EwfState);
        }

        [Fact]
        public void ResetClearsPendingCommand()
        {
            SetState("ewf.state", "ENABLED COMMIT");
            EWF ewf = new EWF();
            // Reset returns 1 and clears the pending COMMIT to "NO CMD".
            Assert.Equal(1, ewf.Reset());
            Assert.Equal("NO CMD", ewf.EwfAction);
        }

        [Fact]
        public void UnknownBootCommandGivesMinusOne()
        {
            // An unrecognised pending command makes Status return -1 and set the action to
            // "UNKNOWN STATE".
            SetState("ewf.state", "ENABLED SET_LEVEL");
            EWF ewf = new EWF();
            Assert.Equal(-1, ewf.Status());
            Assert.Equal("UNKNOWN STATE", ewf.EwfAction);
        }

        [Fact]
        public void UwfStatusReportsCurrentAndNextSession()
        {
            // For UWF the first word is the current session and the second is the next one; they
            // map to EwfState and EwfAction.
            SetState("uwf.state", "Protected Unprotected");
            UWF uwf = new UWF();
            Assert.Equal(0, uwf.Status());
            Assert.Equal("Protected", uwf.EwfState);
            Assert.Equal("Unprotected", uwf.EwfAction);
        }

        [Fact]
        public void UwfEnableProtectsNextSession()
        {
            // With no state file both sessions report Unprotected; Enable changes only the next
            // session.
            UWF uwf = new UWF();
            Assert.Equal(0, uwf.Enable());
            Assert.Equal("Unprotected", uwf.EwfState);
            Assert.Equal("Protected", uwf.EwfAction);
        }

        [Fact]
        public void UwfDisableUnprotectsNextSession()
        {
            SetState("uwf.state", "Protected Protected");
            UWF uwf = new UWF();
            Assert.Equal(0, uwf.Disable());
            Assert.Equal("Protected", uwf.EwfState);
            Assert.Equal("Unprotected", uwf.EwfAction);
        }

        [Fact]
        public void UwfCommitResetAndLiveAreUnsupported()
        {
            // UWF has no commit, reset or live-disable operation, and each returns -1.
            UWF uwf = new UWF();
            Assert.Equal(-1, uwf.Commit());
            Assert.Equal(-1, uwf.Reset());
            Assert.Equal(-1, uwf.CommitAndDisableLive());
        }
    }
}
