/*
 * Shared helpers for the test suite: polling waits, running external commands, probing a local
 * health endpoint, reaching non-public members by reflection, and reading the server log from the
 * point a reader was made. One background STA thread runs a message loop, and windows are created
 * and queried there through Invoke or BeginInvoke. On first use, Page replaces the process-wide
 * console input and output: text queued with Act is what ReadLine returns, and each newline-ended
 * write becomes an entry in Received. Site binds an HttpListener to a loopback port picked by a
 * probe and serves requests one at a time on a background thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// The server's port, the desktop's UI thread and the drive folder are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CampusMeal.Tests
{
    internal static class TestSupport
    {
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Polls every 100 ms until the condition holds or the deadline passes. The final check
        /// after the loop means a timeout of 0 still evaluates the condition once.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMs)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>Runs a command to its end and gives its exit code.</summary>
        public static int Run(string file, string arguments)
        {
            // Output is read to its end before waiting, so a child that fills the pipe buffer
            // cannot stall while the test waits for it to exit.
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static bool ServerAnswers()
        {
            // Only a WebException counts as no answer; a reply that lacks "ok":true also gives
            // false.
            try
            {
                using (var client = new WebClient())
                    return client.DownloadString("http://127.0.0.1:4000/api/health").Contains("\"ok\":true");
            }
            catch (WebException) { return false; }
        }

        /// <summary>
        /// Searches only instance non-public fields declared on the runtime type, so private fields
        /// of a base class are not found.
        /// </summary>
        public static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        /// <summary>
        /// Searches static and instance members alike; pass null as the target for a static method.
        /// An overloaded name makes GetMethod throw AmbiguousMatchException.
        /// </summary>
        public static object Call(Type type, object target, string name, params object[] args) =>
            type.GetMethod(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
    }

    /// <summary>Reads what the server launcher appends to today's log after this reader was made.</summary>
    internal sealed class ServerLog
    {
        /// <summary>
        /// The date is fixed when the reader is made, so a run that crosses midnight keeps reading
        /// the earlier day's file.
        /// </summary>
        private readonly string file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CampusMeal", "logs", "server-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        private readonly long start;

        /// <summary>
        /// Because the starting length is remembered here, Text returns only bytes written
        /// afterwards. A file that did not exist yet is read from its beginning.
        /// </summary>
        public ServerLog() { start = File.Exists(file) ? new FileInfo(file).Length : 0; }

        public string Text()
        {
            if (!File.Exists(file)) return "";
            // FileShare.ReadWrite lets the file be opened while the launcher still holds it open
            // for writing.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = start;
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }
    }
}

namespace CampusMeal.Tests
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Windows.Forms;

    /// <summary>One UI thread for every window the tests open, as a program has.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Set on first use of Ui. Start blocks until the control's handle exists, so Invoke works
        /// immediately.
        /// </summary>
        private static readonly Control Marshal = Start();

        private static Control Start()
        {
            Control control = null;
            using (var ready = new ManualResetEvent(false))
            {
                // The control must be created on this thread so Invoke marshals to it.
                // Application.Run then pumps messages for it and for every form opened through Do
                // or Post.
                var thread = new Thread(() =>
                {
                    control = new Control();
                    control.CreateControl();
                    ready.Set();
                    Application.Run();
                }) { IsBackground = true };
                // Windows Forms needs a single-threaded apartment.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.WaitOne();
            }
            return control;
        }

        /// <summary>
        /// Blocks the caller until func returns on the UI thread, and rethrows any exception func
        /// raises.
        /// </summary>
        public static T Get<T>(Func<T> func) => (T)Marshal.Invoke(func);

        public static void Do(Action action) => Marshal.Invoke(action);

        /// <summary>For an action that opens a modal dialog, which Do would wait for.</summary>
        public static void Post(Action action) => Marshal.BeginInvoke(action);

        /// <summary>The message box the program shows with this caption, or null.</summary>
        public static Form MessageBox(string caption) => Get(() =>
        {
            // Application.OpenForms is read on the UI thread, which is why this loop runs inside
            // Get.
            foreach (Form form in Application.OpenForms)
                if (form.GetType().Name == "MessageBoxForm" && form.Text == caption) return form;
            return null;
        });

        public static string MessageText(Form box) => (string)box.GetType()
            .GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
    }

    /// <summary>The page side of the WebView2 stand-in: its standard input and output.</summary>
    internal sealed class Page : TextWriter
    {
        public static readonly Page Instance = new Page();
        private readonly BlockingCollection<string> acts = new BlockingCollection<string>();
        private readonly List<string> received = new List<string>();
        private readonly StringBuilder line = new StringBuilder();

        /// <summary>
        /// Creating the single instance redirects Console for the whole process, which happens the
        /// first time Instance is touched.
        /// </summary>
        private Page()
        {
            Console.SetIn(new Reader(acts));
            Console.SetOut(this);
        }

        public override Encoding Encoding => Encoding.UTF8;

        public void Act(string text) => acts.Add(text);

        public string[] Received() { lock (received) return received.ToArray(); }

        public void Clear() { lock (received) received.Clear(); }

        public bool WaitFor(string text, int timeoutMs) =>
            TestSupport.WaitUntil(() => Array.Exists(Received(), l => l.Contains(text)), timeoutMs);

        /// <summary>
        /// TextWriter's other Write overloads end up here. Carriage returns are dropped, so "a\r\n"
        /// is stored as "a", and text after the last newline waits in line until a newline arrives.
        /// </summary>
        public override void Write(char value)
        {
            lock (received)
            {
                if (value == '\n') { received.Add(line.ToString()); line.Clear(); }
                else if (value != '\r') line.Append(value);
            }
        }

        private sealed class Reader : TextReader
        {
            private readonly BlockingCollection<string> acts;
            public Reader(BlockingCollection<string> acts) { this.acts = acts; }
            /// <summary>
            /// Take blocks until Act adds text, so code reading console input waits for the test.
            /// </summary>
            public override string ReadLine() => acts.Take();
        }
    }

    /// <summary>A local HTTP server on a free loopback port.</summary>
    internal sealed class Site : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;

        public Site(Action<HttpListenerContext> handle)
        {
            // Binding to port 0 makes the system choose a free port, which is released before
            // HttpListener claims it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, which ends the loop and
                    // its thread.
                    try { context = listener.GetContext(); } catch { return; }
                    // A handler exception is swallowed so later requests are still served. In that
                    // case the response is not closed here.
                    try { handle(context); context.Response.Close(); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public static void Send(HttpListenerContext context, byte[] body)
        {
            // Setting the length first sends a fixed-length body instead of chunked encoding.
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose() => listener.Close();
    }
}
