/*
 * Tests run the Unlocker form and the built program against sh children that hold driver files
 * open in a temporary folder, then check the process list, the ending of holders, exit codes and
 * the trace log. The constructor gives each test fresh folders, and Dispose kills any holders
 * still running, restores the current directory and deletes both folders. Hold must finish before
 * the form or program looks for holders, because it waits until the child has become sleep with
 * the file open. Run starts the built assembly under mono with TMPDIR set to the log folder, and
 * the tests read the trace log from there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Unlocker.Tests {
    /// <summary>
    /// Each test works in a folder of its own that stands for the Windows system folder, with
    /// child processes that hold driver files open.
    /// </summary>
    public class UnlockerTests : IDisposable {

        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string logFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string startFolder = Environment.CurrentDirectory;
        /// <summary>
        /// Kept so that Dispose can kill holders that are still running, even after a failed
        /// assertion.
        /// </summary>
        private readonly List<Process> holders = new List<Process>();
        /// <summary>
        /// Not readonly, because SilentModeReturnsOneWhenTheLookupFails points it at a copy of the
        /// program.
        /// </summary>
        private string program = typeof(FileUtil).Assembly.Location;

        public UnlockerTests() {
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(logFolder);
        }

        public void Dispose() {
            foreach (var holder in holders.Where(holder => !holder.HasExited)) {
                holder.Kill();
            }
            Environment.CurrentDirectory = startFolder;
            Directory.Delete(folder, true);
            Directory.Delete(logFolder, true);
        }

        private string Log => Path.Combine(logFolder, "BiPDMSITraceDataLog.txt");

        // Starts a process in the folder that holds the file open, once it has the file
        private Process Hold(string file) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
            File.WriteAllText(Path.Combine(folder, file), "");
            // exec 3< opens the file, relative to the working directory, on descriptor 3. exec
            // sleep then replaces the shell and keeps that descriptor, so the sleep process holds
            // the file for up to 60 seconds.
            var holder = Process.Start(new ProcessStartInfo("sh", "-c 'exec 3<" + file + "; exec sleep 60'") {
                WorkingDirectory = folder, UseShellExecute = false
            });
            holders.Add(holder);
            // Polls /proc/<id>/comm every 10 ms, at most 500 times (about 5 seconds), until the
            // shell has become sleep. After the last try it returns anyway.
            for (int i = 0; i < 500 && File.ReadAllText("/proc/" + holder.Id + "/comm").Trim() != "sleep"; i++) {
                Thread.Sleep(10);
            }
            return holder;
        }

        // Runs the built program as its users do, in the folder, logging to the log folder
        private int Run(params string[] args) {
            // The program path is quoted so a path with spaces stays one argument. The arguments
            // are joined with single spaces.
            var start = new ProcessStartInfo("mono", "\"" + program + "\" " + string.Join(" ", args)) {
                WorkingDirectory = folder, UseShellExecute = false
            };
            start.EnvironmentVariables["TMPDIR"] = logFolder;
            using (var run = Process.Start(start)) {
                run.WaitForExit();
                return run.ExitCode;
            }
        }

        [Fact]
        public void WindowListsTheHolderAndEndsIt() {
            var holder = Hold("BiImgUser.dll");
            // Set before Show, because Show raises Load and so triggers the first lookup.
            Environment.CurrentDirectory = folder;
            using (var form = new Form1(6)) {
                form.Show();
                var list = (ListBox)form.Controls.Find("listProcesses", true).Single();
                // The form shows each entry as "name (id)", so the id in brackets identifies this
                // holder.
                Func<bool> listed = () => list.Items.Cast<object>().Any(item => item.ToString().Contains("(" + holder.Id + ")"));
                Assert.True(listed());

                ((Button)form.Controls.Find("buttonEnd", true).Single()).PerformClick();
                Assert.True(holder.WaitForExit(5000));
                // buttonEnd_Click lists the processes again after killing them, so the ended
                // holder must be gone.
                Assert.False(listed());
            }
        }

        [Fact]
        public void WindowEndsTheOtherHoldersWhenOneHasExited() {
            var ended = new[] { Hold("BiImgUser.dll"), Hold("spool/drivers/x64/3/BuADrvNT.dll") };
            Environment.CurrentDirectory = folder;
            using (var form = new Form1(6)) {
                form.Show();
                var first = ((ListBox)form.Controls.Find("listProcesses", true).Single()).Items[0].ToString();
                // The first listed holder is ended outside the form, so the form's list still has
                // an entry for a process that has exited. The click must still reach the other
                // holder.
                var exited = ended.Single(holder => first.Contains("(" + holder.Id + ")"));
                exited.Kill();
                exited.WaitForExit();

                ((Button)form.Controls.Find("buttonEnd", true).Single()).PerformClick();
                Assert.True(ended.Single(holder => holder != exited).WaitForExit(5000));
            }
        }

        [Fact]
        public void WindowClosedNormallyReturnsZero() {
            Environment.CurrentDirectory = folder;
            // Closes every open form when the message loop goes idle, so the invoked entry point
            // can return.
            EventHandler close = (sender, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(form => form.Close());
            Application.Idle += close;
            try {
                Assert.Equal(0, typeof(FileUtil).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "6" } }));
            } finally {
                Application.Idle -= close;
            }
        }

        [Fact]
        public void SilentModeEndsEveryHolderAndLogsIt() {
            var ended = new[] { Hold("BiImgUser.dll"), Hold("spool/drivers/x64/3/BuADrvNT.dll") };
            Assert.Equal(0, Run("6", "0", "1"));
            Assert.All(ended, holder => Assert.True(holder.WaitForExit(5000)));
            // Both holders run as sleep, so each Kill writes one matching line, two in all.
            Assert.Equal(2, File.ReadAllLines(Log).Count(line => line.Contains("Close process: sleep")));
        }

        [Fact]
        public void LogFlagZeroWritesNoLog() {
            Assert.Equal(0, Run("6", "0", "0"));
            Assert.False(File.Exists(Log));
        }

        [Fact]
        public void SilentModeReturnsOneWhenTheLookupFails() {
            // A copy of the program without librstrtmgr.so beside it cannot look the holders up
            var built = Path.GetDirectoryName(program);
            foreach (var file in new[] { "Unlocker.exe", "libshlwapi.so" }) {
                File.Copy(Path.Combine(built, file), Path.Combine(folder, file));
            }
            // Run now starts the copy in the folder instead of the built program.
            program = Path.Combine(folder, "Unlocker.exe");
            Assert.Equal(1, Run("6", "0", "1"));
            Assert.Contains(File.ReadAllLines(Log), line => line.Contains("Error occurred while checking process"));
        }

        [Fact]
        public void WrongNumberOfArgumentsReturnsOne() {
            // With only two arguments, the test expects exit code 1.
            Assert.Equal(1, Run("6", "0"));
        }

        [Theory]
        [InlineData(1, null, "BuADrvND.dll")]
        [InlineData(1, "1", "BuADrvTD.dll")]
        [InlineData(6, null, "BuADrvNT.dll")]
        [InlineData(6, "1", "BuADrvTS.dll")]
        public void FileListSuffixFollowsTypeAndServerEdition(int type, string server, string driver) {
            // A null value removes the variable. The finally block clears it so other tests run
            // with it unset.
            Environment.SetEnvironmentVariable("OS_ANYSERVER", server);
            try {
                Assert.Contains(FileUtil.LoadFileList(type), name => name.EndsWith("/" + driver));
            } finally {
                Environment.SetEnvironmentVariable("OS_ANYSERVER", null);
            }
        }

    }

}
