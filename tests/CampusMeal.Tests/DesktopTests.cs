/*
 * Drives a real MainWindow on the UI thread through the Ui helper, loading from a local HTTP Site
 * that answers "/" with a tiny page and every other path with a test's own handler or, by default,
 * the server executable's bytes as the installer. The strings given to Page.Instance.Act follow
 * the page acts that the WebView2 stub reads from standard input, and the replies the window posts
 * are checked with WaitFor and Received. Private members such as buttons, panels, timers, flags
 * and static helpers are reached by name through Field and Call, so renaming any of them in
 * MainWindow breaks these tests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CampusMealDesktop;
using Xunit;
using static CampusMeal.Tests.TestSupport;

namespace CampusMeal.Tests
{
    public class DesktopTests
    {
        // A real executable, so that starting it works: with /S the server launcher only says it wants a service host.
        private static readonly byte[] Installer = File.ReadAllBytes(Path.Combine(BinDir, "CampusMealServer.exe"));

        /// <summary>MainWindow as Program makes it, pointed at a local site, shown and loaded.</summary>
        private sealed class Desktop : IDisposable
        {
            /// <summary>
            /// Created and shown on the UI thread; every later read of it goes through Ui.Get or
            /// Ui.Do.
            /// </summary>
            public readonly MainWindow Window;
            public readonly Site Site;

            /// <summary>
            /// serve, when given, answers every path except "/"; load false points the window at a
            /// dead address so its first navigation fails instead of waiting for the page.
            /// </summary>
            public Desktop(Action<HttpListenerContext> serve = null, bool load = true)
            {
                // Relative paths resolve under the scratch Drive folder while the window runs.
                Directory.SetCurrentDirectory(Drive);
                Page.Instance.Clear();
                // The lambda reads Site only when a request arrives, after the assignment has
                // completed, so it can refer to the Site it is being passed to.
                Site = new Site(context =>
                {
                    if (context.Request.Url.AbsolutePath == "/") Site.Send(context, Encoding.UTF8.GetBytes("<title>校园餐管</title><p>ok</p>"));
                    else if (serve != null) serve(context);
                    else Site.Send(context, Installer);
                });
                // Nothing listens on port 1, so in the stub GetResponse throws,
                // NavigationCompleted reports IsSuccess false and the window shows its load error.
                var url = load ? Site.Url : "http://127.0.0.1:1/";
                Window = Ui.Get(() =>
                {
                    var window = new MainWindow(url, Path.Combine(Drive, "WebView2"));
                    window.Show();
                    return window;
                });
                // A hidden loading panel marks the page as loaded; this waits up to 10 s for it.
                if (load) Assert.True(WaitUntil(() => !Ui.Get(() => ((Control)Field(Window, "loadingPanel")).Visible), 10000));
            }

            public Rectangle Bounds => Ui.Get(() => Window.Bounds);

            /// <summary>
            /// button names a private Button field of MainWindow, such as closeButton; PerformClick
            /// runs its handler on the UI thread.
            /// </summary>
            public void Click(string button) => Ui.Do(((Button)Field(Window, button)).PerformClick);

            public void Update(string url, bool auto, string name = null) =>
                Page.Instance.Act("{\"type\":\"update-package\",\"url\":\"" + url + "\",\"name\":\"" + (name ?? Guid.NewGuid().ToString("N") + ".exe") + "\",\"auto\":" + (auto ? "true" : "false") + "}");

            /// <summary>An auto update downloaded and reported ready, waiting to install.</summary>
            public void ReadyUpdate()
            {
                // 15 s allows for the download before the ready status is posted.
                Update(Site.Url + "setup.exe", true);
                Assert.True(Page.Instance.WaitFor("\"status\":\"ready\"", 15000));
            }

            public void Dispose()
            {
                // Tests that press close leave the window already disposed, so Close is called
                // only while it is still open.
                Ui.Do(() => { if (!Window.IsDisposed) Window.Close(); });
                Site.Dispose();
            }
        }

        /// <summary>
        /// One scratch folder per test run, shared by every test in the class.
        /// </summary>
        private static readonly string Drive = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "campusmeal-drive-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Where tests expect the downloaded installer to be staged, named setup.exe whatever name
        /// the message carried.
        /// </summary>
        private static string Staged => Path.Combine(Drive, "CampusMeal", "_update", "setup.exe");
        private static Rectangle WorkingArea => Ui.Get(() => Screen.PrimaryScreen.WorkingArea);

        /// <summary>
        /// Calls a protected Control handler such as OnMouseDown by reflection, as if the mouse
        /// event had come from Windows.
        /// </summary>
        private static void Raise(Control control, string handler, MouseEventArgs args) => Ui.Do(() => Call(typeof(Control), control, handler, args));

        [Fact]
        public void WindowOpensMaximizedAndItsTitleBarAndEdgesWork()
        {
            using (var desktop = new Desktop())
            {
                var window = desktop.Window;
                // The window starts maximized to the primary screen's working area.
                Assert.Equal(WorkingArea, desktop.Bounds);
                // On a maximized window the maximize button restores it to a smaller rectangle
                // inside the working area.
                desktop.Click("maximizeButton");
                var restored = desktop.Bounds;
                Assert.NotEqual(WorkingArea, restored);
                Assert.True(WorkingArea.Contains(restored));

                // A restored window resizes from its edges: the hit test names the corner under the cursor.
                // The window manager settles the window and the pointer asynchronously: ask until it has.
                Func<IntPtr> hitTestAtCorner = () => Ui.Get(() =>
                {
                    // Puts the cursor 2 px inside the bottom-right corner of the client area; the
                    // message's lParam is zero, so the expected answer can only come from the live
                    // cursor position.
                    Cursor.Position = window.PointToScreen(new Point(window.ClientSize.Width - 2, window.ClientSize.Height - 2));
                    var hitTest = new object[] { Message.Create(window.Handle, 0x0084, IntPtr.Zero, IntPtr.Zero) };
                    // WndProc takes its Message by ref, so reflection copies the updated struct
                    // back into hitTest[0]; that copy is where Result is read.
                    typeof(MainWindow).GetMethod("WndProc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(window, hitTest);
                    return ((Message)hitTest[0]).Result;
                });
                // 17 is the Win32 hit-test code for the bottom-right sizing corner; retrying for 3
                // s lets the cursor move settle.
                Assert.True(WaitUntil(() => hitTestAtCorner() == (IntPtr)17, 3000));

                // A double-click on the title maximizes again; dragging the title restores the window under the cursor.
                var title = (Control)Field(window, "titleLabel");
                Raise(title, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0));
                Assert.True(WaitUntil(() => desktop.Bounds == WorkingArea, 3000));
                // Mouse down on the title of a maximized window restores it at the remembered
                // size, with its top at the working area's top.
                Raise(title, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                Assert.True(WaitUntil(() => desktop.Bounds.Size == restored.Size && desktop.Bounds.Top == WorkingArea.Top, 3000));

                // A display change refits a maximized window to the working area.
                desktop.Click("maximizeButton");
                // Shrinks the bounds while the window is still maximized, then raises the
                // display-change handler with a null sender.
                Ui.Do(() => window.Bounds = new Rectangle(0, 0, 400, 300));
                Ui.Do(() => Call(typeof(MainWindow), window, "OnDisplaySettingsChanged", null, EventArgs.Empty));
                Assert.True(WaitUntil(() => desktop.Bounds == WorkingArea, 3000));

                desktop.Click("minimizeButton");
                Assert.True(WaitUntil(() => Ui.Get(() => window.WindowState) == FormWindowState.Minimized, 3000));
                desktop.Click("closeButton");
                // The close button has disposed the window by the time the click returns.
                Assert.True(Ui.Get(() => window.IsDisposed));
            }
        }

        [Fact]
        public void PageLoadHidesTheLoadingPanelAndAFailedLoadShowsTheError()
        {
            // The Desktop constructor itself asserts that the loading panel hides; the empty block
            // only creates and disposes it.
            using (new Desktop())
            {
            }
            using (var desktop = new Desktop(load: false))
            {
                Form box = null;
                // Polling for 10 s covers the background fetch that fails before the message box
                // appears.
                Assert.True(WaitUntil(() => (box = Ui.MessageBox("校园餐管")) != null, 10000));
                Assert.Contains("页面加载失败", Ui.MessageText(box));
                Ui.Do(box.Close);
                // After a failed load the loading panel stays on screen.
                Assert.True(Ui.Get(() => ((Control)Field(desktop.Window, "loadingPanel")).Visible));
            }
        }

        [Fact]
        public void PageWindowControlMessagesWorkAsObjectsAndAsStrings()
        {
            using (var desktop = new Desktop())
            {
                // maximize toggles: on the maximized window it restores, and sent again as a JSON
                // string literal with escaped quotes it maximizes back, so both message forms
                // reach the same handler.
                Page.Instance.Act("{\"type\":\"window-control\",\"action\":\"maximize\"}");
                Assert.True(WaitUntil(() => desktop.Bounds != WorkingArea, 3000));
                Page.Instance.Act("\"{\\\"type\\\":\\\"window-control\\\",\\\"action\\\":\\\"maximize\\\"}\"");
                Assert.True(WaitUntil(() => desktop.Bounds == WorkingArea, 3000));
                // drag on a maximized window restores it, as dragging the title bar does.
                Page.Instance.Act("{\"type\":\"window-control\",\"action\":\"drag\"}");
                Assert.True(WaitUntil(() => desktop.Bounds != WorkingArea, 3000));
                Page.Instance.Act("{\"type\":\"window-control\",\"action\":\"minimize\"}");
                Assert.True(WaitUntil(() => Ui.Get(() => desktop.Window.WindowState) == FormWindowState.Minimized, 3000));
                // close also arrives in string form and disposes the window.
                Page.Instance.Act("\"{\\\"type\\\":\\\"window-control\\\",\\\"action\\\":\\\"close\\\"}\"");
                Assert.True(WaitUntil(() => Ui.Get(() => desktop.Window.IsDisposed), 3000));
            }
        }

        [Fact]
        public void UpdatePackageDownloadsStagesAndStartsTheInstaller()
        {
            using (var desktop = new Desktop())
            {
                // Removes any installer staged by an earlier test, so the byte comparison at the
                // end checks this run's download.
                File.Delete(Staged);
                // A file: URL is sent first; the checks below require that it brings no error
                // status.
                desktop.Update("file:///tmp/setup.exe", false);
                desktop.Update(desktop.Site.Url + "setup.exe", false);
                // launched-uac is the reply awaited once the installer has been started; 15 s
                // covers the download.
                Assert.True(Page.Instance.WaitFor("launched-uac", 15000));
                var statuses = string.Join("\n", Page.Instance.Received());
                Assert.Contains("\"status\":\"started\"", statuses);
                Assert.Contains("\"status\":\"progress\"", statuses);
                // Gives a late error reply a second to arrive before asserting there is none.
                Thread.Sleep(1000);
                Assert.DoesNotContain(Page.Instance.Received(), line => line.Contains("\"status\":\"error\""));
                Assert.Equal(Installer, File.ReadAllBytes(Staged));
            }
        }

        [Fact]
        public void AutoUpdateReportsReadyAgainOnARepeatAndInstallsOnceItsDeferralIsOver()
        {
            using (var desktop = new Desktop())
            {
                desktop.ReadyUpdate();
                // Clearing first means the ready awaited next must answer the repeated message,
                // not the earlier report.
                Page.Instance.Clear();
                desktop.Update(desktop.Site.Url + "setup.exe", true);
                Assert.True(Page.Instance.WaitFor("\"status\":\"ready\"", 5000));

                // The idle count comes from the X server and grows while nobody touches the machine.
                var idle = (int)Call(typeof(MainWindow), null, "GetIdleSeconds");
                Thread.Sleep(1100);
                // Holds only while no input reaches the machine during the 1.1 s sleep.
                Assert.True((int)Call(typeof(MainWindow), null, "GetIdleSeconds") >= idle + 1);

                // 15 minutes after ready the next check installs, idle or not.
                Assert.False(Array.Exists(Page.Instance.Received(), line => line.Contains("launched")));
                // Backdating ready by 16 minutes puts it past the 15-minute limit; Change(0,
                // Timeout.Infinite) then fires the idle timer once, right away, instead of after
                // its period.
                typeof(MainWindow).GetField("updateReadyAtUtc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(desktop.Window, DateTime.UtcNow.AddMinutes(-16));
                ((System.Threading.Timer)Field(desktop.Window, "updateIdleTimer")).Change(0, Timeout.Infinite);
                Assert.True(Page.Instance.WaitFor("launched-uac", 5000));
            }
        }

        [Fact]
        public void UpdateInstallMessageInstallsTheReadyUpdateNow()
        {
            using (var desktop = new Desktop())
            {
                desktop.ReadyUpdate();
                // update-install starts the ready update at once, with no idle wait.
                Page.Instance.Act("{\"type\":\"update-install\"}");
                Assert.True(Page.Instance.WaitFor("launched-uac", 5000));
            }
        }

        [Fact]
        public void ClosingWithAReadyUpdateStartsItsInstall()
        {
            using (var desktop = new Desktop())
            {
                desktop.ReadyUpdate();
                // The flag reads 0 with the update ready and 1 once the close button has been
                // pressed.
                Assert.Equal(0, (int)Field(desktop.Window, "updateInstallFlag"));
                desktop.Click("closeButton");
                Assert.Equal(1, (int)Field(desktop.Window, "updateInstallFlag"));
            }
        }

        [Fact]
        public void PageWindowOpenLeavesTheWindowAndWindowCloseClosesIt()
        {
            using (var desktop = new Desktop())
            {
                // Neither window.open, for a web page or a file: URL, closes or replaces the
                // window: the maximize that follows still restores it.
                Page.Instance.Act("window.open https://example.org/");
                Page.Instance.Act("window.open file:///etc/passwd");
                Page.Instance.Act("{\"type\":\"window-control\",\"action\":\"maximize\"}");
                Assert.True(WaitUntil(() => desktop.Bounds != WorkingArea, 5000));
                Page.Instance.Act("window.close");
                Assert.True(WaitUntil(() => Ui.Get(() => desktop.Window.IsDisposed), 3000));
            }
        }

        [Fact]
        public void AFileThatIsNotAnExecutableIsReportedAndNotStaged()
        {
            // Every non-root path, setup.exe included, returns an HTML page, so the downloaded
            // file is not an executable.
            using (var desktop = new Desktop(context => Site.Send(context, Encoding.ASCII.GetBytes("<html>not found</html>"))))
            {
                File.Delete(Staged);
                desktop.Update(desktop.Site.Url + "setup.exe", false);
                // The error reply carries 安装包内容不合法, and nothing is left at the staging path.
                Assert.True(Page.Instance.WaitFor("\"status\":\"error\"", 15000));
                Assert.Contains(Page.Instance.Received(), line => line.Contains("安装包内容不合法"));
                Assert.False(File.Exists(Staged));
            }
        }

        [Fact]
        public void AnInterruptedDownloadResumesWithARangeRequestButNotAPartLeftByAnEarlierRun()
        {
            string range = null;
            var requests = 0;
            // The first setup.exe request promises the full length, sends half and aborts. Later
            // ones answer a Range header with 206 and the rest, e.g. for a 1000-byte installer
            // "bytes=500-" gives Content-Range bytes 500-999/1000 and the 500 bytes from offset
            // 500; without Range the whole file is sent. The counter is shared by both Desktop
            // blocks and "/" never reaches serve, so only one request in the whole test is cut
            // short.
            Action<HttpListenerContext> serve = context =>
            {
                if (Interlocked.Increment(ref requests) == 1)
                {
                    // Promise the whole file, send half, then drop the connection.
                    context.Response.ContentLength64 = Installer.Length;
                    context.Response.OutputStream.Write(Installer, 0, Installer.Length / 2);
                    context.Response.OutputStream.Flush();
                    context.Response.Abort();
                    return;
                }
                range = context.Request.Headers["Range"];
                if (range == null) { Site.Send(context, Installer); return; }
                var from = long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", "bytes " + from + "-" + (Installer.Length - 1) + "/" + Installer.Length);
                context.Response.ContentLength64 = Installer.Length - from;
                context.Response.OutputStream.Write(Installer, (int)from, (int)(Installer.Length - from));
            };
            using (var desktop = new Desktop(serve))
            {
                File.Delete(Staged);
                desktop.Update(desktop.Site.Url + "setup.exe", false);
                Assert.True(Page.Instance.WaitFor("launched-uac", 20000));
                // The resume asked for a range, and not from byte 0, so the first half was kept.
                Assert.StartsWith("bytes=", range);
                Assert.NotEqual("bytes=0-", range);
                Assert.Equal(Installer, File.ReadAllBytes(Staged));
            }

            // Half of an earlier version's download under the same name is not resumed.
            var stale = new byte[Installer.Length / 2];
            // The first two bytes match an executable header and the rest are zeros, so resuming
            // this part would stage a file that differs from Installer, which the last assertion
            // would catch.
            stale[0] = (byte)'M'; stale[1] = (byte)'Z';
            // The part sits in the temp folder under the name sent below plus .part.
            File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "stale.exe.part"), stale);
            using (var desktop = new Desktop(serve))
            {
                desktop.Update(desktop.Site.Url + "setup.exe", false, "stale.exe");
                Assert.True(Page.Instance.WaitFor("launched-uac", 20000));
                Assert.Equal(Installer, File.ReadAllBytes(Staged));
            }
        }

        [Fact]
        public void UpdateMessagesCountOnlyFromTheAppsOwnOrigin()
        {
            Func<string, bool> fromTarget = source => Ui.Get(() =>
            {
                var window = new MainWindow("http://127.0.0.1:4000/", Path.Combine(Drive, "WebView2"));
                try { return (bool)Call(typeof(MainWindow), window, "IsFromTargetOrigin", source); }
                finally { window.Dispose(); }
            });
            // Path and query don't matter; a different port, scheme or host fails, and so does an
            // empty source.
            Assert.True(fromTarget("http://127.0.0.1:4000/pages/settings?x=1"));
            Assert.False(fromTarget("http://127.0.0.1:4001/"));
            Assert.False(fromTarget("https://127.0.0.1:4000/"));
            Assert.False(fromTarget("http://localhost.evil.example:4000/"));
            Assert.False(fromTarget(""));
        }

        [Theory]
        [InlineData("\"{\\\"type\\\":\\\"window-control\\\"}\"", "{\"type\":\"window-control\"}")]
        [InlineData("\"a\\nb\\t\\u6821\\\\\"", "a\nb\t校\\")]
        [InlineData("\"\"", "")]
        public void StringPostedMessagesAreUnescaped(string literal, string expected)
        {
            Assert.Equal(expected, (string)Call(typeof(MainWindow), null, "UnescapeJsonStringLiteral", literal));
        }

        [Theory]
        [InlineData("{\"url\":\"http://h/a\\\"b\\u0041\",\"x\":1}", "url", "http://h/a\"bA")]
        [InlineData("{\"url\": \"http://h/\"}", "url", "")]
        [InlineData("{\"auto\":true}", "auto", "")]
        [InlineData("{\"name\":\"x\"}", "url", "")]
        public void JsonStringsAreExtractedOnlyFromCompactQuotedValues(string json, string key, string expected)
        {
            Assert.Equal(expected, (string)Call(typeof(MainWindow), null, "ExtractJsonString", json, key));
        }
    }
}
