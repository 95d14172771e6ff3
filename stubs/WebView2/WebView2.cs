// Stand-in for Microsoft.Web.WebView2 (WinForms control and Core), whose Edge runtime is Windows-only.
// Only the members MainWindow uses. Navigate fetches the URL over HTTP, shows the document's text in
// the control and raises NavigationCompleted. Each line on standard input is one act of the page: a
// JSON value is a message it posted, "window.open URL" asks for a new window and "window.close"
// closes it. PostWebMessageAsString writes the message as one line to standard output. Events are
// raised on the UI thread.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label page = new Label { Dock = DockStyle.Fill, Padding = new Padding(24), Font = new Font(FontFamily.GenericSansSerif, 14F) };

        public WebView2() { Controls.Add(page); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment argument is ignored and the core exists before the task returns,
            // unlike the real control, which initialises asynchronously with the given environment
            // and raises CoreWebView2InitializationCompleted.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void ShowDocument(string text) => page.Text = text;

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// browserExecutableFolder is ignored and only the user data folder is created, unlike the
        /// real CreateAsync, which uses that folder to find the WebView2 runtime and fails when
        /// none is found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json, string source) { WebMessageAsJson = json; Source = source; }
        public string WebMessageAsJson { get; }
        public string Source { get; }
    }

    public class CoreWebView2
    {
        // Standard input is read by one thread for the process; each line goes to the open views.
        private static readonly List<CoreWebView2> Open = new List<CoreWebView2>();
        private static Thread pageReader;
        private readonly WinForms.WebView2 control;
        private string source = "";

        internal CoreWebView2(WinForms.WebView2 control)
        {
            this.control = control;
            lock (Open)
            {
                Open.Add(this);
                if (pageReader == null)
                {
                    pageReader = new Thread(ReadPageActs) { IsBackground = true, Name = "WebView2 page" };
                    pageReader.Start();
                }
            }
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        /// <summary>
        /// Handlers added here are discarded and never called, while the real CoreWebView2 raises
        /// ProcessFailed when a browser or renderer process fails.
        /// </summary>
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed { add { } remove { } }
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri)
        {
            source = uri;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string text;
                bool success;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Proxy = null;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        text = reader.ReadToEnd();
                        success = (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
                    }
                }
                catch (WebException exception)
                {
                    text = exception.Message;
                    success = false;
                }
                text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, "<[^>]*>", "\n"), "\\s*\n\\s*", "\n")).Trim();
                OnUiThread(() =>
                {
                    control.ShowDocument(text);
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
                });
            });
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Console.Out.WriteLine(webMessageAsString);
            Console.Out.Flush();
        }

        internal void Close()
        {
            lock (Open) Open.Remove(this);
        }

        private void OnUiThread(Action action)
        {
            try
            {
                if (!control.IsDisposed && control.IsHandleCreated) control.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Act(string line)
        {
            // Handled is never read after NewWindowRequested, so no window opens either way,
            // unlike the real control, which opens a popup when no handler sets Handled or
            // NewWindow.
            if (line.StartsWith("window.open ", StringComparison.Ordinal))
                OnUiThread(() => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(line.Substring(12).Trim())));
            else if (line == "window.close")
                OnUiThread(() => WindowCloseRequested?.Invoke(this, null));
            else
                OnUiThread(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(line, source)));
        }

        private static void ReadPageActs()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                CoreWebView2[] views;
                lock (Open) views = Open.ToArray();
                foreach (var view in views) view.Act(line);
            }
        }
    }
}
