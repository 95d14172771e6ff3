/*
 * Runs the server side for real: NodeWatchdog and the server executable under mono start node,
 * POSIX signals sent with kill play crashes and clean stops, and the status file's pid tells which
 * node process is current. Watchdog behaviour is read back from the server log text, and the
 * launcher's private helpers are called by reflection on Program. The task-mode test stops its
 * server in finally because the status-file test begins by asserting that no server answers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using static CampusMeal.Tests.TestSupport;

namespace CampusMeal.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// The server's status file under common application data; its pid names the current node
        /// process.
        /// </summary>
        private static readonly string StatusFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CampusMeal", "server-status.json");

        /// <summary>
        /// int.Parse throws when the file holds no plain pid, since ExtractJsonNumber then returns
        /// null.
        /// </summary>
        private static int StatusPid() => int.Parse((string)Call(typeof(Program), null, "ExtractJsonNumber", File.ReadAllText(StatusFile), "pid"));

        /// <summary>
        /// For example Signal(1234, "TERM") runs kill -TERM 1234.
        /// </summary>
        private static void Signal(int pid, string signal) => Run("kill", "-" + signal + " " + pid);

        /// <summary>
        /// The executable path is quoted so a BinDir with spaces still forms one argument for mono.
        /// </summary>
        private static Process StartServer(string argument) => Process.Start(new ProcessStartInfo("mono",
            "\"" + Path.Combine(BinDir, "CampusMealServer.exe") + "\" " + argument) { UseShellExecute = false });

        [Fact]
        public void WatchdogRestartsNodeAfterACrashAndIdlesAfterACleanExit()
        {
            var log = new ServerLog();
            using (var watchdog = new NodeWatchdog())
            {
                watchdog.Start();
                Assert.True(WaitUntil(ServerAnswers, 10000));
                var first = StatusPid();
                var killedAt = DateTime.UtcNow;
                // SIGKILL gives node no chance to exit cleanly, so the watchdog logs a warning and
                // schedules restart 1 after 5 s.
                Signal(first, "KILL");
                Assert.True(WaitUntil(() => log.Text().Contains("[WARN]"), 3000));
                Assert.Contains("5 秒后重启（第 1 次）", log.Text());
                // A new pid in the status file shows the restart happened; at least 4.5 s must
                // have passed, allowing for timer slack on the 5 s delay.
                Assert.True(WaitUntil(() => ServerAnswers() && StatusPid() != first, 10000));
                Assert.True(DateTime.UtcNow - killedAt >= TimeSpan.FromSeconds(4.5));

                // SIGTERM ends the server with exit code 0: the watchdog goes idle instead of restarting.
                Signal(StatusPid(), "TERM");
                Assert.True(WaitUntil(() => log.Text().Contains("[INFO]"), 5000));
                // 6 s outlasts the 5 s restart delay, so a restart, had one been scheduled, would
                // show by now.
                Thread.Sleep(6000);
                Assert.False(ServerAnswers());
                Assert.DoesNotContain("第 2 次", log.Text());
            }
        }

        [Fact]
        public void MissingRuntimeIsLoggedFatalAndRetriedWithGrowingDelay()
        {
            var log = new ServerLog();
            using (var watchdog = new NodeWatchdog())
            {
                // A nonexistent install root leaves node's runtime missing, so every start fails
                // fatally.
                typeof(NodeWatchdog).GetField("installRoot", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(watchdog, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
                watchdog.Start();
                // Delays grow 5, 10, 30 s; the third notice comes about 5 + 10 = 15 s after start,
                // inside the 20 s wait.
                Assert.True(WaitUntil(() => log.Text().Contains("30 秒后重启（第 3 次）"), 20000));
                var text = log.Text();
                Assert.Contains("[FATAL] 工作进程拉起失败", text);
                Assert.Contains("缺少运行文件", text);
                Assert.Contains("5 秒后重启（第 1 次）", text);
                Assert.Contains("10 秒后重启（第 2 次）", text);
            }
        }

        [Fact]
        public void TaskModeStartsTheServerAndASecondTaskExitsAtOnce()
        {
            var first = StartServer("--task");
            try
            {
                Assert.True(WaitUntil(ServerAnswers, 10000));
                // A second --task process must exit within 5 s while the first keeps running.
                var second = StartServer("--task");
                Assert.True(second.WaitForExit(5000));
                Assert.False(first.HasExited);
            }
            finally
            {
                // Killing the task process is followed by a TERM to node through the status pid
                // and a wait for the server to stop answering.
                first.Kill();
                Signal(StatusPid(), "TERM");
                WaitUntil(() => !ServerAnswers(), 5000);
            }
        }

        [Fact]
        public void StatusFileCountsOnlyALiveNodeProcess()
        {
            // Precondition: no server from another test is running.
            Assert.False(ServerAnswers());
            Directory.CreateDirectory(Path.GetDirectoryName(StatusFile));
            // A pid reused by a process that is not node does not count.
            File.WriteAllText(StatusFile, "{\"pid\": " + Process.GetCurrentProcess().Id + "}");
            Assert.False((bool)Call(typeof(Program), null, "IsServerResponsive"));
            // A node child that idles for 20 s gives a live process with the right name.
            using (var node = Process.Start(new ProcessStartInfo("node", "-e \"setTimeout(() => {}, 20000)\"") { UseShellExecute = false }))
            {
                try
                {
                    File.WriteAllText(StatusFile, "{\"pid\":" + node.Id + "}");
                    // The child is named node once it has exec'd.
                    Assert.True(WaitUntil(() => (bool)Call(typeof(Program), null, "IsServerResponsive"), 3000));
                }
                finally { node.Kill(); }
            }
        }

        /// <summary>
        /// Keys match case-insensitively and spaces may surround the colon, e.g. { "PID" :  42 }
        /// gives "42"; a quoted, negative or missing value, or a missing colon, gives null.
        /// </summary>
        [Theory]
        [InlineData("{\"pid\":123,\"port\":4000}", "pid", "123")]
        [InlineData("{ \"PID\" :  42 }", "pid", "42")]
        [InlineData("{\"pid\":\"123\"}", "pid", null)]
        [InlineData("{\"pid\":-5}", "pid", null)]
        [InlineData("{\"port\":4000}", "pid", null)]
        [InlineData("{\"pid\" 12}", "pid", null)]
        public void ExtractJsonNumberTakesOnlyAPlainRunOfDigits(string json, string key, string expected)
        {
            Assert.Equal(expected, (string)Call(typeof(Program), null, "ExtractJsonNumber", json, key));
        }
    }
}
