/*
 * Launches and supervises a bundled Node.js server from a console, a scheduled task or a Windows
 * service. Main picks the mode from its arguments and Environment.UserInteractive, and every mode
 * drives the same NodeWatchdog through Start and Stop. The watchdog runs node.exe on
 * server-host.js from a background thread and copies each output and error line into a daily log
 * file. It restarts the server with a growing delay after a nonzero exit or a failed launch, and
 * stops supervising after exit code 0. Stop sets a flag and kills the process tree so the loop can
 * end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace CampusMeal
{
    /// <summary>
    /// Campus Meal server launcher. The real server is the embedded Node.js process; this
    /// native watchdog starts it and restarts it with a backoff delay after any abnormal exit.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // --task is matched case-insensitively anywhere in args, and it forces the non-service
            // path even when the session is not interactive.
            var taskArg = Array.Exists(args, arg => arg.Equals("--task", StringComparison.OrdinalIgnoreCase));

            // Startup-with-Windows task: if the server already answers on any candidate port,
            // exit instead of launching a second instance (which would die on port conflict and
            // could be mistaken for the server being down).
            if (taskArg && IsServerResponsive())
            {
                return;
            }

            // Without --task, the console path is taken for a user-interactive session or an
            // explicit --console; otherwise the process expects to be started by the service
            // control manager.
            var interactive = !taskArg && (Environment.UserInteractive || Array.Exists(args, arg =>
                arg.Equals("--console", StringComparison.OrdinalIgnoreCase)));

            using (var watchdog = new NodeWatchdog())
            {
                if (interactive || taskArg)
                {
                    // Console / scheduled-task mode: run until Ctrl+C (tasks simply never get it).
                    ConsoleCancelEventHandler onCancel = null;
                    // Only the Ctrl+C handler sets this event, so in task mode, or when no handler
                    // could be attached, WaitOne blocks until the process is ended from outside.
                    using (var stopped = new ManualResetEvent(false))
                    {
                        if (Environment.UserInteractive)
                        {
                            try
                            {
                                onCancel = (sender, eventArgs) =>
                                {
                                    // Cancelling keeps the runtime from ending the process at
                                    // once, so control returns to Main and Stop can kill node
                                    // first.
                                    eventArgs.Cancel = true;
                                    stopped.Set();
                                };
                                Console.CancelKeyPress += onCancel;
                            }
                            catch { }
                        }
                        watchdog.Start();
                        if (!taskArg)
                        {
                            try { Console.WriteLine("CampusMeal server watchdog is running. Press Ctrl+C to stop."); } catch { }
                        }
                        stopped.WaitOne();
                        // The using block's Dispose then calls Stop again, which finds no child
                        // and no thread and does nothing more.
                        watchdog.Stop();
                    }
                }
                else
                {
                    // ServiceBase.Run blocks until the service stops, and the service forwards
                    // start and stop to the same watchdog.
                    ServiceBase.Run(new CampusMealWindowsService(watchdog));
                }
            }
        }

        /// <summary>
        /// True when the server's status file names a live process, or any candidate port
        /// answers /api/health with ok:true.
        /// </summary>
        private static bool IsServerResponsive()
        {
            try
            {
                // A pid from the status file counts only if that process still runs and is named
                // node, so a stale file whose pid now belongs to another program is not trusted.
                var statusFile = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "CampusMeal", "server-status.json");
                if (File.Exists(statusFile))
                {
                    var json = File.ReadAllText(statusFile);
                    var pid = ExtractJsonNumber(json, "pid");
                    int p;
                    if (pid != null && int.TryParse(pid, out p) && p > 0)
                    {
                        try
                        {
                            using (var proc = Process.GetProcessById(p))
                            {
                                if (!proc.HasExited && string.Equals(proc.ProcessName, "node", StringComparison.OrdinalIgnoreCase))
                                {
                                    return true;
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // Falls back to probing ports 4000 through 4010 inclusive, eleven in all, with short
            // timeouts so the scan stays brief.
            const int basePort = 4000;
            for (var port = basePort; port <= basePort + 10; port++)
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/health");
                    // With no proxy, the request goes straight to the loopback address instead of
                    // through a configured system proxy.
                    request.Proxy = null;
                    request.Timeout = 600;
                    request.ReadWriteTimeout = 600;
                    request.KeepAlive = false;
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        var body = reader.ReadToEnd();
                        // The body is matched as text for both spacings. An error status, a
                        // timeout or a refused connection lands in the catch and moves the scan to
                        // the next port.
                        if (body.Contains("\"ok\":true") || body.Contains("\"ok\": true")) return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Finds the first case-insensitive match of the quoted key, then the next colon, skips
        /// whitespace and returns the run of digits. For example, {"pid": 1234} gives "1234", while
        /// a quoted or negative value gives null because its first character is not a digit.
        /// </summary>
        private static string ExtractJsonNumber(string json, string key)
        {
            var at = json.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return null;
            var colon = json.IndexOf(':', at);
            if (colon < 0) return null;
            var i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            var start = i;
            while (i < json.Length && char.IsDigit(json[i])) i++;
            return i > start ? json.Substring(start, i - start) : null;
        }
    }

    /// <summary>
    /// The watchdog is owned by Main, which disposes it after ServiceBase.Run returns.
    /// </summary>
    internal sealed class CampusMealWindowsService : ServiceBase
    {
        private readonly NodeWatchdog watchdog;

        public CampusMealWindowsService(NodeWatchdog watchdog)
        {
            this.watchdog = watchdog;
            ServiceName = "CampusMealServer";
            CanStop = true;
            // CanShutdown makes the service receive OnShutdown at system shutdown, which takes the
            // same stop path.
            CanShutdown = true;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            watchdog.Start();
        }

        protected override void OnStop()
        {
            watchdog.Stop();
        }

        protected override void OnShutdown()
        {
            OnStop();
        }
    }

    /// <summary>
    /// sync guards the child and thread fields in Start and also serializes writes to the log file.
    /// </summary>
    internal sealed class NodeWatchdog : IDisposable
    {
        private readonly string installRoot;
        private readonly string logDir;
        private readonly object sync = new object();
        private Process child;
        private Thread watchThread;
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while the watch loop reads it.
        /// </summary>
        private volatile bool stopping;

        public NodeWatchdog()
        {
            installRoot = AppDomain.CurrentDomain.BaseDirectory;
            logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "CampusMeal", "logs");
        }

        public void Start()
        {
            lock (sync)
            {
                // A second Start does nothing while a loop thread is recorded, even one that has
                // already returned after exit code 0. Only a Stop, which clears the field, allows
                // a fresh loop.
                if (watchThread != null) return;
                stopping = false;
                // A background thread does not keep the process alive once Main returns.
                watchThread = new Thread(WatchLoop) { IsBackground = true };
                watchThread.Start();
            }
        }

        public void Stop()
        {
            // The flag is set before the kill, so when RunChild returns the loop returns too,
            // instead of logging a failure and scheduling a restart.
            stopping = true;
            KillChild();
            var thread = watchThread;
            if (thread != null && !thread.Join(10000))
            {
                try { thread.Abort(); } catch { }
            }
            watchThread = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void WatchLoop()
        {
            var rapidFailures = 0;
            while (!stopping)
            {
                // start is set just before RunChild, so a launch that throws, such as for missing
                // files, counts as a near-zero uptime failure.
                var start = DateTime.MinValue;
                var code = -1;
                try
                {
                    start = DateTime.Now;
                    code = RunChild();
                }
                catch (Exception ex)
                {
                    Log("FATAL", "工作进程拉起失败: " + ex);
                    code = -1;
                }

                if (stopping) return;
                if (code == 0)
                {
                    Log("INFO", "工作进程正常退出，守护进程转入空闲。");
                    return;
                }

                // Backoff: successive failures escalate the delay, a run over 60 s resets it.
                var uptime = DateTime.Now - start;
                if (uptime.TotalSeconds > 60) rapidFailures = 0;
                rapidFailures++;
                // Consecutive failures wait 5 s, 10 s, 30 s, then 60 s for the fourth and every
                // later one. A run longer than 60 s resets the counter to 0 before the increment,
                // so the next delay is back to 5 s.
                var delay = rapidFailures == 3 ? 30000
                    : rapidFailures == 2 ? 10000
                    : rapidFailures == 1 ? 5000 : 60000;
                Log("WARN", "工作进程退出（代码 " + code + "），" + (delay / 1000) + " 秒后重启（第 " + rapidFailures + " 次）。");
                // Sleeping in 200 ms steps lets Stop cut a long delay short within about 200 ms.
                for (var waited = 0; waited < delay && !stopping; waited += 200) Thread.Sleep(200);
            }
        }

        private int RunChild()
        {
            var node = Path.Combine(installRoot, "runtime", "node.exe");
            var server = Path.Combine(installRoot, "src", "server-host.js");
            // The thrown exception is caught by WatchLoop, logged as fatal and retried with the
            // same backoff.
            if (!File.Exists(node) || !File.Exists(server))
            {
                throw new InvalidOperationException("缺少运行文件：" + (File.Exists(node) ? server : node));
            }

            var startInfo = new ProcessStartInfo(node)
            {
                Arguments = "\"" + server + "\"",
                WorkingDirectory = installRoot,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using (var process = new Process())
            {
                process.StartInfo = startInfo;
                process.EnableRaisingEvents = true;
                process.OutputDataReceived += (s, e) => { if (e.Data != null) Log("OUT", e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) Log("ERR", e.Data); };
                // child is published under the lock so KillChild can find it, and it is cleared
                // after exit so a later Stop does not target a finished process.
                lock (sync) child = process;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The watch thread blocks here for the server's whole lifetime; this overload also
                // waits for the redirected streams to be read to the end.
                process.WaitForExit();
                lock (sync) child = null;
                return process.ExitCode;
            }
        }

        private void KillChild()
        {
            Process current;
            lock (sync) current = child;
            if (current == null) return;
            try
            {
                // taskkill /T /F ends node and every process it spawned. The direct Kill below
                // covers the case where taskkill could not start or had not finished within 8 s.
                using (var kill = Process.Start(new ProcessStartInfo("taskkill.exe", "/PID " + current.Id + " /T /F")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                })) { if (kill != null) kill.WaitForExit(8000); }
            }
            catch { }
            try { if (!current.HasExited) current.Kill(); } catch { }
        }

        private void Log(string level, string message)
        {
            try
            {
                Directory.CreateDirectory(logDir);
                // The file name uses the local date at the moment each line is written, so lines
                // after midnight go to the next day's file.
                var file = Path.Combine(logDir, "server-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                // Under the lock: node's output and error lines arrive on two threads at once.
                lock (sync) File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message + "\r\n", Encoding.UTF8);
            }
            catch { }
            // The console echo appears only in interactive sessions. Write failures are swallowed
            // here as for the file, so logging never throws into the loop or the output callbacks.
            if (Environment.UserInteractive)
            {
                try { Console.WriteLine("[" + level + "] " + message); } catch { }
            }
        }
    }
}
