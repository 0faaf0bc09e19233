using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The jobs start and end real processes (explorer among them), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileUnlock.Tests
{
    /// <summary>
    /// One test a job, through the program's own classes, with real processes holding a real temp
    /// file or folder.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fileunlock-" + Guid.NewGuid().ToString("N"));
        private readonly string _file;
        private readonly Dictionary<int, Process> _shells = new Dictionary<int, Process>();

        public JobTests()
        {
            Directory.CreateDirectory(_dir);
            _file = Path.Combine(_dir, "held.txt");
            File.WriteAllText(_file, "x");
        }

        public void Dispose()
        {
            foreach (var held in _shells)
            {
                try { Process.GetProcessById(held.Key).Kill(); } catch { }
                held.Value.WaitForExit(5000);
            }
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Runs a command that ends by exec'ing the holder, in the background of a shell that stays
        /// as its parent, as another program's process would be. Returns the holder's pid once it
        /// has started.
        /// </summary>
        private int Run(string command)
        {
            var sh = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"(" + command + ") & echo $!; wait\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = "/"
            });
            int pid = int.Parse(sh.StandardOutput.ReadLine());
            _shells[pid] = sh;
            for (int i = 0; i < 250 && File.ReadAllText("/proc/" + pid + "/comm").Trim() == "sh"; i++) Thread.Sleep(20);
            return pid;
        }

        private int HoldFile()
        {
            return Run("exec sleep 600 3<'" + _file + "'");
        }

        /// <summary>
        /// The shell ends as soon as its holder has ended.
        /// </summary>
        private bool Ended(int holder)
        {
            return _shells[holder].WaitForExit(5000);
        }

        [Fact]
        public void MainWindowShowsTheStartPath()
        {
            using (var form = new FormMain(_dir))
            {
                var box = (TextBox)typeof(FormMain).GetField("_txtPath", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Assert.Equal(_dir, box.Text);
            }
        }

        [Fact]
        public void ScanOfAHeldFileFindsItsHolder()
        {
            var holder = HoldFile();
            var res = Scanner.Scan(_file, true, CancellationToken.None, null);
            var h = Assert.Single(res.Holders);
            Assert.Equal(holder, h.Pid);
            Assert.Equal(new[] { "打开文件", "文件句柄" }, h.Kinds);
            Assert.Equal(1, h.HandleCount);
            Assert.True(h.Killable);

            // Another scan leaves no process handle of its own open.
            int open = Directory.GetFileSystemEntries("/proc/self/fd").Length;
            Scanner.Scan(_file, true, CancellationToken.None, null);
            Assert.Equal(open, Directory.GetFileSystemEntries("/proc/self/fd").Length);
        }

        [Fact]
        public void ScanOfAFolderFindsAProcessWorkingInIt()
        {
            string sub = Path.Combine(_dir, "sub");
            Directory.CreateDirectory(sub);
            var worker = Run("cd '" + sub + "' && exec sleep 600");
            var holder = HoldFile();
            var res = Scanner.Scan(_dir, true, CancellationToken.None, null);
            Assert.Equal(2, res.Holders.Count);
            Assert.Contains("当前目录", res.Holders.Find(h => h.Pid == worker).Kinds);
            Assert.Contains("文件句柄", res.Holders.Find(h => h.Pid == holder).Kinds);
        }

        [Fact]
        public void ScanWithoutDeepScanChecksNoHandles()
        {
            HoldFile();
            var res = Scanner.Scan(_file, false, CancellationToken.None, null);
            Assert.Equal(0, res.HandlesScanned);
            Assert.Equal(new[] { "打开文件" }, Assert.Single(res.Holders).Kinds);
        }

        [Fact]
        public void CancelledScanThrowsAndMissingTargetIsAnError()
        {
            var cts = new CancellationTokenSource();
            cts.Cancel();
            Assert.Throws<OperationCanceledException>(() => Scanner.Scan(_file, true, cts.Token, null));

            var res = Scanner.Scan(Path.Combine(_dir, "missing"), true, CancellationToken.None, null);
            Assert.True(res.Error);
            Assert.StartsWith("找不到这个文件或文件夹", res.ErrorText);
        }

        [Fact]
        public void UnlockEndsKillableHoldersAndSkipsProtectedOnes()
        {
            // A holder named like a protected Windows process is found but never ended.
            var guarded = Run("cd '" + _dir + "' && cp /bin/sleep svchost && exec ./svchost 600 3<'" + _file + "'");
            var holder = HoldFile();
            var res = Scanner.Scan(_file, true, CancellationToken.None, null);
            Assert.Equal(2, res.Holders.Count);

            var logs = UnlockOps.KillHolders(res.Holders);
            Assert.True(Ended(holder));
            Assert.False(_shells[guarded].HasExited);
            Assert.Contains("跳过 svchost.exe（系统关键进程，不能结束）", logs);
        }

        [Fact]
        public void VerifyReportsAHeldFileUntilItsHolderEnds()
        {
            var holder = HoldFile();
            var before = UnlockOps.Verify(_file);
            Assert.Equal(new[] { _file }, before.Locked);
            Assert.False(before.CanModify);

            Process.GetProcessById(holder).Kill();
            Assert.True(Ended(holder));
            var after = UnlockOps.Verify(_file);
            Assert.True(after.CanModify);
            Assert.Equal(1, after.Checked);
        }

        [Fact]
        public void RestartExplorerEndsTheShellAndStartsANewOne()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var explorer = Run("exec '" + Path.Combine(dir, "explorer.exe") + "'");

            var logs = UnlockOps.RestartExplorer();
            var now = Process.GetProcessesByName("explorer");
            try
            {
                Assert.True(Ended(explorer));
                Assert.NotEqual(explorer, Assert.Single(now).Id);
                Assert.Contains("已重新启动资源管理器", logs);
            }
            finally
            {
                foreach (var p in now) p.Kill();
            }
        }

        [Fact]
        public void JsonReportListsTheHolder()
        {
            var holder = HoldFile();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileUnlock.exe");
            var run = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --json \"" + _file + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Without --json the exe would open its window and wait there.
            if (!run.WaitForExit(60000)) run.Kill();
            string json = run.StandardOutput.ReadToEnd();
            Assert.Contains("\"error\":false", json);
            Assert.Contains("\"holders\":[{\"pid\":" + holder + ",", json);
        }
    }
}
