/*
 * Hosts a web page in a borderless WinForms window that has a custom title bar and a WebView2
 * browser, and downloads and launches installer updates that the page requests. The constructor
 * builds the controls. Shown maximizes the window to the working area and then initializes
 * WebView2, whose web messages drive both window actions and updates. An update-package message
 * queues DownloadAndLaunchUpdate on the thread pool; it stages the installer and either installs
 * at once or, in auto mode, arms an idle timer that later calls InstallPendingUpdate.
 * InstallPendingUpdate first triggers a pre-registered scheduled task and falls back to a shell
 * launch, reporting progress to the page through PostUpdateStatus. Two Interlocked flags keep
 * downloads and installs from overlapping, and closing the window starts any staged, unconfirmed
 * package.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace CampusMealDesktop;

/// <summary>
/// Maximize is tracked by the maximized field rather than WindowState: maximizing sets Bounds to
/// the screen's working area, and WndProc adds resize edges only while the window is not maximized.
/// </summary>
internal sealed class MainWindow : Form
{
    /// <summary>
    /// Shared height of the custom title bar, its buttons and the title label, so they line up.
    /// </summary>
    private const int TitleBarHeight = 56;
    private const int ResizeBorder = 7;
    private const int PreferredMinimumWidth = 720;
    private const int PreferredMinimumHeight = 520;
    /// <summary>
    /// Win32 message and hit-test codes. WndProc returns the Ht values to turn client-area edges
    /// into native resize handles, and HtCaption sent with WmNcLButtonDown starts a native window
    /// move.
    /// </summary>
    private const int WmNcHitTest = 0x0084;
    private const int WmNcLButtonDown = 0x00A1;
    private const int HtCaption = 2;
    private const int HtLeft = 10;
    private const int HtRight = 11;
    private const int HtTop = 12;
    private const int HtTopLeft = 13;
    private const int HtTopRight = 14;
    private const int HtBottom = 15;
    private const int HtBottomLeft = 16;
    private const int HtBottomRight = 17;
    /// <summary>
    /// Read by the auto-install timer: the install starts on the first 30-second tick at which the
    /// user has been idle for 300 s, or at which 900000 ms have passed since the package became
    /// ready.
    /// </summary>
    private const int AutoInstallIdleSeconds = 300;        // 静默 5 分钟后安装
    private const int AutoInstallCheckIntervalMs = 30000;  // 计时检查间隔 30 秒
    private const int AutoInstallMaxDeferMs = 900000;      // 最长顶住 15 分钟
    /// <summary>
    /// Name passed to schtasks /Run; this code only triggers the task and relies on it already
    /// being registered.
    /// </summary>
    private const string UpdateTaskName = "CampusMealUpdate";
    /// <summary>
    /// Page navigated to at startup; its scheme, host and port are also the origin that update
    /// messages must come from.
    /// </summary>
    private readonly string targetUrl;
    /// <summary>
    /// User data folder handed to CoreWebView2Environment.CreateAsync, so the browser profile is
    /// stored there.
    /// </summary>
    private readonly string profilePath;
    private readonly Panel titleBar;
    private readonly PictureBox appIcon;
    private readonly Label titleLabel;
    private readonly Button minimizeButton;
    private readonly Button maximizeButton;
    private readonly Button closeButton;
    private readonly Panel contentPanel;
    private readonly WebView2 browser;
    private readonly Panel loadingPanel;
    private readonly ToolTip windowButtonTips;
    /// <summary>
    /// Rectangle to return to when leaving the custom maximized state; OnWindowShown,
    /// ToggleMaximize, RestoreForDrag and OnDisplaySettingsChanged keep it sized and on screen.
    /// </summary>
    private Rectangle restoreBounds;
    private bool maximized;
    private string pendingUpdateStaged;     // 已 staging 的安装包（Program Files\CampusMeal\_update\setup.exe）
    private string pendingUpdateTemp;       // 下载形成的临时包（%TEMP%\校园餐管更新包.exe）
    /// <summary>
    /// Holds 0 or 1 and is flipped with Interlocked. It is set when a download starts and stays 1
    /// after success, so later package requests only re-post "ready"; failure paths reset it.
    /// </summary>
    private int updateDownloadFlag;
    /// <summary>
    /// Holds 0 or 1 so that only one InstallPendingUpdate proceeds at a time; it is reset when a
    /// launch fails or the 60 s watchdog fires.
    /// </summary>
    private int updateInstallFlag;
    /// <summary>
    /// Thread-pool timer of the auto-install watcher; null means no watcher is running.
    /// </summary>
    private System.Threading.Timer updateIdleTimer;
    /// <summary>
    /// UTC time at which the auto-mode package became ready; MinValue means unset, which the
    /// watcher counts as zero elapsed time.
    /// </summary>
    private DateTime updateReadyAtUtc = DateTime.MinValue;

    /// <summary>
    /// Builds the whole control tree but leaves the browser uninitialized; WebView2 is set up in
    /// OnWindowShown, once the form has a handle and a screen.
    /// </summary>
    public MainWindow(string targetUrl, string profilePath)
    {
        this.targetUrl = targetUrl;
        this.profilePath = profilePath;
        Text = "校园餐管";
        // With no system frame, caption dragging, maximize and edge resizing are all rebuilt below
        // and in WndProc.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Cleared here and then set from the real screen by UpdateMinimumSize once the window is
        // shown.
        MinimumSize = Size.Empty;
        BackColor = Color.FromArgb(37, 99, 235);
        KeyPreview = true;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        // Uses the icon associated with the executable for the form and the title bar picture; if
        // none is found, the default form icon stays.
        var associatedIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        if (associatedIcon is not null) Icon = associatedIcon;
        titleBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = TitleBarHeight,
            BackColor = Color.FromArgb(29, 78, 216),
        };
        appIcon = new PictureBox { Location = new Point(16, 14), Size = new Size(28, 28), SizeMode = PictureBoxSizeMode.StretchImage, Image = Icon?.ToBitmap() };
        titleLabel = new Label
        {
            AutoSize = false,
            Location = new Point(54, 0),
            Height = TitleBarHeight,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
            Text = "校园餐管",
            TextAlign = ContentAlignment.MiddleLeft,
        };
        windowButtonTips = new ToolTip();
        minimizeButton = CreateWindowButton("\uE921", "最小化");
        maximizeButton = CreateWindowButton("\uE922", "最大化");
        closeButton = CreateWindowButton("\uE8BB", "关闭");
        // The close button gets its own hover colour by hand, and MouseLeave sets it back to
        // transparent.
        closeButton.MouseEnter += (_, _) => closeButton.BackColor = Color.FromArgb(196, 43, 28);
        closeButton.MouseLeave += (_, _) => closeButton.BackColor = Color.Transparent;
        minimizeButton.Click += (_, _) => WindowState = FormWindowState.Minimized;
        maximizeButton.Click += (_, _) => ToggleMaximize();
        closeButton.Click += (_, _) => Close();
        // Holds the three 52-pixel buttons side by side at the right edge; 156 is exactly 3 × 52.
        var windowButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 156,
            Height = TitleBarHeight,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
        };
        windowButtons.Controls.Add(minimizeButton);
        windowButtons.Controls.Add(maximizeButton);
        windowButtons.Controls.Add(closeButton);
        titleBar.Controls.Add(appIcon);
        titleBar.Controls.Add(titleLabel);
        titleBar.Controls.Add(windowButtons);
        // Keeps the label clear of the buttons: a 1000-pixel-wide bar gives a 790-pixel label, and
        // the width never drops below 120.
        titleBar.Resize += (_, _) =>
        {
            titleLabel.Width = Math.Max(120, titleBar.ClientSize.Width - 210);
        };
        // The icon, the label and the bar itself all act as a caption: a left-button drag moves
        // the window and a double-click toggles maximize.
        AttachTitleBarEvents(titleBar);
        AttachTitleBarEvents(appIcon);
        AttachTitleBarEvents(titleLabel);
        browser = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.FromArgb(37, 99, 235),
        };
        // Covers the browser until the first successful navigation, because the page only starts
        // loading at the end of InitializeBrowser.
        loadingPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(246, 248, 252),
        };
        var loadingLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "正在启动校园餐管...",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(70, 83, 110),
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular),
        };
        loadingPanel.Controls.Add(loadingLabel);
        contentPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(37, 99, 235),
        };
        contentPanel.Controls.Add(browser);
        contentPanel.Controls.Add(loadingPanel);
        // The browser and the loading panel both fill contentPanel; bringing the loading panel to
        // the front makes it the visible one.
        loadingPanel.BringToFront();
        Controls.Add(contentPanel);
        // Added after contentPanel so that WinForms docks the Top bar first and the Fill panel
        // takes the remaining area.
        Controls.Add(titleBar);
        Shown += OnWindowShown;
        FormClosed += OnWindowClosed;
        // SystemEvents is static and keeps the handler referenced, which is why OnWindowClosed
        // unsubscribes it.
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
    }

    /// <summary>
    /// Builds a flat, borderless title-bar button that shows a font glyph; the tooltip text also
    /// serves as its accessible name.
    /// </summary>
    private Button CreateWindowButton(string glyph, string tooltip)
    {
        var button = new Button
        {
            Width = 52,
            Height = TitleBarHeight,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            TabStop = false,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.White,
            Font = new Font("Segoe MDL2 Assets", 10F, FontStyle.Regular),
            Text = glyph,
            AccessibleName = tooltip,
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(59, 130, 246);
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(23, 58, 170);
        windowButtonTips.SetToolTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// Double-click is wired separately because OnTitleBarMouseDown ignores the second click of a
    /// double-click.
    /// </summary>
    private void AttachTitleBarEvents(Control control)
    {
        control.MouseDoubleClick += (_, args) =>
        {
            if (args.Button == MouseButtons.Left)
                ToggleMaximize();
        };
        control.MouseDown += OnTitleBarMouseDown;
    }

    /// <summary>
    /// Hands the drag to Windows: releasing mouse capture and sending WmNcLButtonDown with
    /// HtCaption makes the system run its normal window-move loop, as if the caption had been
    /// pressed.
    /// </summary>
    private void OnTitleBarMouseDown(object sender, MouseEventArgs args)
    {
        // Returning when Clicks > 1 keeps a double-click from also starting a move, so
        // MouseDoubleClick can toggle maximize.
        if (args.Button != MouseButtons.Left || args.Clicks > 1)
            return;
        // A maximized window is first shrunk under the cursor, so the move starts from the
        // restored size.
        if (maximized)
            RestoreForDrag();
        ReleaseCapture();
        _ = SendMessage(Handle, WmNcLButtonDown, new IntPtr(HtCaption), IntPtr.Zero);
    }

    /// <summary>
    /// Restores from the custom maximized state while keeping the cursor at the same relative
    /// horizontal position, and puts the window at the top of the working area.
    /// </summary>
    private void RestoreForDrag()
    {
        if (!maximized)
            return;
        var cursor = Cursor.Position;
        var screen = Screen.FromPoint(cursor);
        var proposed = CalculateRestoreBounds(screen.WorkingArea);
        // Fraction of the width at which the cursor sits, clamped to 0.15–0.85 so the cursor stays
        // away from the window's corners. Example: a cursor at x = 1500 on a 1920-wide window at
        // Left 0 gives 0.78125.
        var relativeX = Bounds.Width > 0
            ? Math.Max(0.15, Math.Min(0.85, (double)(cursor.X - Bounds.Left) / Bounds.Width))
            : 0.5;
        // Continuing the example, a restored width of 1882 gives left = 1500 − 1470 = 30, which is
        // then clamped to 0..38 so the window stays inside the working area.
        var left = cursor.X - (int)Math.Round(proposed.Width * relativeX);
        left = Math.Max(screen.WorkingArea.Left, Math.Min(left, screen.WorkingArea.Right - proposed.Width));
        restoreBounds = new Rectangle(left, screen.WorkingArea.Top, proposed.Width, proposed.Height);
        Bounds = restoreBounds;
        maximized = false;
        UpdateMaximizeButton();
    }

    /// <summary>
    /// Starts maximized on the screen under the cursor, with restore bounds computed in advance so
    /// the first restore has a size, and only then creates the browser.
    /// </summary>
    private async void OnWindowShown(object sender, EventArgs args)
    {
        var screen = Screen.FromPoint(Cursor.Position);
        UpdateMinimumSize(screen.WorkingArea);
        restoreBounds = CalculateRestoreBounds(screen.WorkingArea);
        maximized = true;
        Bounds = screen.WorkingArea;
        UpdateMaximizeButton();
        await InitializeBrowser();
    }

    private async Task InitializeBrowser()
    {
        // The null first argument leaves the runtime choice to WebView2; the second argument puts
        // the profile in profilePath.
        var environment = await CoreWebView2Environment.CreateAsync(null, profilePath);
        await browser.EnsureCoreWebView2Async(environment);
        // Turns off the context menu, dev tools, status bar and browser shortcut keys so the page
        // behaves like an app window; page zoom stays allowed.
        browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
        browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
        browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        browser.CoreWebView2.Settings.IsZoomControlEnabled = true;
        // Runs for every navigation: a success hides the loading panel and focuses the browser,
        // and a failure shows an error box.
        browser.CoreWebView2.NavigationCompleted += (navigationSender, navigationArgs) =>
        {
            if (navigationArgs.IsSuccess)
            {
                loadingPanel.Visible = false;
                browser.Focus();
            }
            else
            {
                ShowBrowserError("页面加载失败，请检查数据服务后重试。");
            }
        };
        browser.CoreWebView2.ProcessFailed += (_, _) =>
        {
            ShowBrowserError("窗口运行组件异常，请关闭后重新打开校园餐管。");
        };
        // Links that would open a new window go to the default system browser when they are http
        // or https; any other scheme or a malformed URI is dropped. Setting Handled to true keeps
        // WebView2 from opening its own window either way.
        browser.CoreWebView2.NewWindowRequested += (_, args) =>
        {
            try
            {
                var uri = new Uri(args.Uri);
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
            }
            args.Handled = true;
        };
        // Lets the page's own window.close() close the form.
        browser.CoreWebView2.WindowCloseRequested += (_, _) => Close();
        browser.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
        browser.CoreWebView2.Navigate(targetUrl);
    }

    /// <summary>
    /// Dispatches page messages by substring match, not by full JSON parsing. Window-control
    /// requests act on the window; then, only for the target origin, update-install starts the
    /// install and update-package starts a download.
    /// </summary>
    private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        string json;
        try { json = args.WebMessageAsJson; } catch { return; }
        if (string.IsNullOrEmpty(json)) return;
        // A message posted as a string arrives as `"jsonstring"` (a JS-quoted literal) rather than
        // a raw object — strip the outer quotes and unescape before parsing.
        if (json.Length >= 2 && json[0] == '"' && json[json.Length - 1] == '"')
            json = UnescapeJsonStringLiteral(json);
        if (string.IsNullOrEmpty(json)) return;
        // Any message containing window-control is handled here and never reaches the update
        // branches below.
        if (json.IndexOf("window-control", StringComparison.Ordinal) >= 0)
        {
            var action = ExtractJsonString(json, "action");
            if (action == "minimize")
            {
                WindowState = FormWindowState.Minimized;
            }
            else if (action == "maximize")
            {
                ToggleMaximize();
            }
            else if (action == "close")
            {
                Close();
            }
            else if (action == "drag")
            {
                // Mirrors OnTitleBarMouseDown, so an HTML title bar inside the page can drag the
                // window.
                RestoreForDrag();
                ReleaseCapture();
                _ = SendMessage(Handle, WmNcLButtonDown, new IntPtr(HtCaption), IntPtr.Zero);
            }
            return;
        }
        // Update requests are only honoured from the application's own origin.
        string source;
        try { source = args.Source; } catch { return; }
        if (!IsFromTargetOrigin(source)) return;
        if (json.IndexOf("update-install", StringComparison.Ordinal) >= 0)
        {
            // Queued to the thread pool because InstallPendingUpdate can block for several seconds
            // inside RunUpdateViaTask.
            ThreadPool.QueueUserWorkItem(_ => InstallPendingUpdate());
            return;
        }
        if (json.IndexOf("update-package", StringComparison.Ordinal) < 0) return;

        // Never start a second download while one is running or the staged installer is waiting.
        if (Interlocked.CompareExchange(ref updateDownloadFlag, 1, 0) != 0)
        {
            // A previous download is still staged but not installed — re-notify instead of resetting the flag.
            if (!string.IsNullOrEmpty(pendingUpdateStaged) && File.Exists(pendingUpdateStaged))
                PostUpdateStatus("ready", 100, null);
            return;
        }
        var url = ExtractJsonString(json, "url");
        var name = ExtractJsonString(json, "name");
        // Only absolute http or https URLs are accepted; anything else ends the request without a
        // status message.
        if (string.IsNullOrEmpty(url) ||
            (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
             !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
        {
            // Invalid URL — release the flag so a retry is possible.
            Interlocked.Exchange(ref updateDownloadFlag, 0);
            return;
        }
        // A missing name, or one with characters that are invalid in a file name, falls back to a
        // fixed name in the temp folder.
        if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            name = "校园餐管更新包.exe";
        var destination = Path.Combine(Path.GetTempPath(), name);
        // Auto mode is recognized only by the exact text "auto":true, so "auto": true with a space
        // counts as manual mode.
        var autoMode = json.IndexOf("\"auto\":true", StringComparison.Ordinal) >= 0;
        ThreadPool.QueueUserWorkItem(_ => DownloadAndLaunchUpdate(url, destination, autoMode));
    }

    /// <summary>
    /// Compares only the scheme, host and port of the sender with targetUrl, ignoring case; paths
    /// and queries don't matter, and an unparsable URL fails the check.
    /// </summary>
    private bool IsFromTargetOrigin(string source)
    {
        if (string.IsNullOrEmpty(source) ||
            !Uri.TryCreate(source, UriKind.Absolute, out var sourceUri) ||
            !Uri.TryCreate(targetUrl, UriKind.Absolute, out var targetUri))
            return false;
        return Uri.Compare(sourceUri, targetUri, UriComponents.SchemeAndServer,
            UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Runs on a thread-pool thread. It downloads to destination + ".part" with up to five attempts
    /// and byte-range resume, renames the file into place, checks its header, stages a copy, and
    /// then installs or waits. Any failure releases the download flag and reports an error.
    /// </summary>
    private void DownloadAndLaunchUpdate(string url, string destination, bool autoMode)
    {
        try
        {
            // Adds TLS 1.2 to the process-wide set of allowed protocols; failure to set it is
            // ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var part = destination + ".part";
            long existing = 0;
            // A part left by an earlier run may hold another version: start over, resume only within this run.
            if (File.Exists(part)) File.Delete(part);
            const int maxAttempts = 5;
            // On failure the loop sleeps 1500, 3000, 4500 and 6000 ms after attempts 1 to 4; a
            // failure of the fifth attempt rethrows to the outer catch.
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "GET";
                    request.Timeout = 30000;
                    request.ReadWriteTimeout = 30000;
                    request.UserAgent = "campus-meal-updater";
                    // After a failed attempt, existing holds the bytes already in the .part file,
                    // so the next request asks only for the rest.
                    if (existing > 0) request.AddRange(existing);
                    long total = 0;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var responseStream = response.GetResponseStream())
                    {
                        // "started" is posted only when the first attempt gets a response.
                        if (attempt == 0) PostUpdateStatus("started", null, null);
                        var appended = false;
                        // 206 means the server honoured the range: the total is parsed from
                        // Content-Range, so "bytes 1000-9999/10000" gives 10000, and the part file
                        // is appended to.
                        if (response.StatusCode == HttpStatusCode.PartialContent)
                        {
                            var contentRange = response.Headers["Content-Range"] ?? "";
                            var slash = contentRange.LastIndexOf('/');
                            if (slash >= 0 && long.TryParse(contentRange.Substring(slash + 1), out var totalBytes))
                                total = totalBytes;
                            appended = true;
                        }
                        else if (response.StatusCode == HttpStatusCode.OK)
                        {
                            // 200 means the full body is sent again, so the part file is recreated
                            // and counting restarts at zero.
                            existing = 0;
                            // ContentLength is -1 when unknown; total then stays non-positive, and
                            // both progress reporting and the size check are skipped.
                            total = response.ContentLength;
                        }
                        else
                        {
                            throw new InvalidOperationException("下载失败 HTTP " + (int)response.StatusCode);
                        }
                        using (var fileStream = new FileStream(part,
                            appended ? FileMode.Append : FileMode.Create, FileAccess.Write))
                        {
                            var buffer = new byte[81920];
                            long written = existing;
                            int read;
                            int lastReported = -1;
                            var lastProgressAt = DateTime.Now;
                            while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fileStream.Write(buffer, 0, read);
                                written += read;
                                lastProgressAt = DateTime.Now;
                                if (total > 0)
                                {
                                    // Capped at 99 so that 100 is only ever sent with "ready"; 5
                                    // MB of 10 MB gives 50. Only changes are posted, so at most
                                    // about 100 progress messages are sent.
                                    var percent = (int)Math.Min(99, written * 100 / total);
                                    if (percent != lastReported)
                                    {
                                        lastReported = percent;
                                        PostUpdateStatus("progress", percent, null);
                                    }
                                }
                                if ((DateTime.Now - lastProgressAt).TotalSeconds > 30)
                                    throw new TimeoutException("下载停滞超过30秒，自动重试");
                            }
                        }
                    }
                    // A short file fails this attempt; the catch reads its length and the next
                    // attempt resumes from there.
                    if (total > 0 && new FileInfo(part).Length != total)
                        throw new InvalidOperationException("下载不完整，重试");
                    // Removes an older file of the same name so that File.Move can rename the
                    // completed part.
                    if (File.Exists(destination)) File.Delete(destination);
                    File.Move(part, destination);
                    break;
                }
                catch (Exception)
                {
                    if (attempt >= maxAttempts - 1) throw;
                    existing = File.Exists(part) ? new FileInfo(part).Length : 0;
                    Thread.Sleep(1500 * (attempt + 1));
                }
            }
            // 轻量校验：PE 头必须以 "MZ" 开始。
            using (var check = File.OpenRead(destination))
            {
                var h0 = check.ReadByte(); var h1 = check.ReadByte();
                if (h0 != 0x4D || h1 != 0x5A) throw new InvalidOperationException("安装包内容不合法");
            }
            // Stage the installer in a stable location for the silent-install task, and remember
            // the freshly-downloaded package so the manual flow can still start from %TEMP%.
            string staged = null;
            // Copies rather than moves, so the temp file stays available for the shell-launch
            // fallback in InstallPendingUpdate.
            try
            {
                var installDir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles), "CampusMeal", "_update");
                Directory.CreateDirectory(installDir);
                var stagedPath = Path.Combine(installDir, "setup.exe");
                File.Copy(destination, stagedPath, true);
                staged = stagedPath;
            }
            catch
            {
                // Program Files may be read-only on some machines; the task path is optional.
            }
            // Both paths are set before anything in this flow can call InstallPendingUpdate;
            // staged stays null when copying failed.
            pendingUpdateStaged = staged;
            pendingUpdateTemp = destination;
            // Auto mode reports ready and leaves the install to the idle watcher; otherwise the
            // install starts immediately on this worker thread.
            if (autoMode)
            {
                updateReadyAtUtc = DateTime.UtcNow;
                PostUpdateStatus("ready", 100, null);
                StartAutoInstallWatcher();
            }
            else
            {
                InstallPendingUpdate();
            }
        }
        catch (Exception exception)
        {
            // Releasing the flag lets the page request the download again.
            Interlocked.Exchange(ref updateDownloadFlag, 0);
            PostUpdateStatus("error", null, exception.Message ?? "下载失败");
        }
    }

    /// <summary>
    /// Tries the scheduled task on the staged copy first, then launches the temp download through
    /// the shell with "/S". Each failure resets both flags and posts an error. On success the flags
    /// stay set, because the installer is expected to close the app.
    /// </summary>
    private void InstallPendingUpdate()
    {
        if (Interlocked.CompareExchange(ref updateInstallFlag, 1, 0) != 0) return;  // already installing
        // Stops the watcher so its timer cannot call in again while this install runs.
        StopAutoInstallWatcher();
        var staged = pendingUpdateStaged;
        // 直接 schtasks /Run，Windows 调度服务以 SYSTEM 身份执行预注册在 _update/setup.exe 的静默安装。
        // 等不到则回退 UAC 单次提示。
        if (!string.IsNullOrEmpty(staged) && File.Exists(staged) && RunUpdateViaTask(staged))
        {
            PostUpdateStatus("launched-silent", null, null);
            // 60s 内若应用仍未被安装器关闭，就判定安装启动失败并告知用户。
            System.Threading.Timer watchdog = null;
            // One-shot timer that nothing here cancels, so it reports failure whenever 60 s pass;
            // the closure disposes the timer, which is assigned long before it fires.
            watchdog = new System.Threading.Timer(_ =>
            {
                watchdog?.Dispose();
                Interlocked.Exchange(ref updateInstallFlag, 0);
                Interlocked.Exchange(ref updateDownloadFlag, 0);
                PostUpdateStatus("error", null, "自动安装未能启动（计划任务动作失效），可稍后重试或运行安装包手动升级");
            }, null, 60000, Timeout.Infinite);
            return; // 静默安装随后由计划任务启动；应用稍后由安装器关闭
        }
        // Prefers the temp download and uses the staged copy only when the temp file is gone.
        var fallback = !string.IsNullOrEmpty(pendingUpdateTemp) && File.Exists(pendingUpdateTemp)
            ? pendingUpdateTemp
            : staged;
        if (string.IsNullOrEmpty(fallback) || !File.Exists(fallback))
        {
            Interlocked.Exchange(ref updateInstallFlag, 0);
            Interlocked.Exchange(ref updateDownloadFlag, 0);
            PostUpdateStatus("error", null, "更新安装包不存在，请稍后重试");
            return;
        }
        PostUpdateStatus("launched-uac", null, null);
        try
        {
            // UseShellExecute hands the launch to the shell, which lets an installer that requires
            // elevation raise the system prompt.
            Process.Start(new ProcessStartInfo(fallback) { UseShellExecute = true, Arguments = "/S" });
        }
        catch (Exception exception)
        {
            Interlocked.Exchange(ref updateInstallFlag, 0);
            Interlocked.Exchange(ref updateDownloadFlag, 0);
            // Native error 1223 is the one this branch reports as the user dismissing the
            // authorization prompt; other exceptions report their own message.
            string message = (exception is System.ComponentModel.Win32Exception w && w.NativeErrorCode == 1223)
                ? "已取消系统授权提示，更新中止"
                : "安装器启动失败：" + exception.Message;
            PostUpdateStatus("error", null, message);
        }
    }

    // Called on app exit: if a ready installer is pending the user has not confirmed, start
    // the installer — an exit means they no longer want to keep the app open.
    // Reuses the install flag so this cannot overlap a user-confirmed install.
    private void TryInstallPendingOnExit()
    {
        // A plain read with no Interlocked; InstallPendingUpdate still makes the atomic check, and
        // this read only skips a needless call.
        if (updateInstallFlag != 0) return;
        var staged = pendingUpdateStaged;
        // Only the staged copy counts here, so if staging failed, exiting installs nothing.
        if (string.IsNullOrEmpty(staged) || !File.Exists(staged)) return;
        // Runs synchronously inside FormClosed, so triggering the task and polling for the process
        // (up to a 15 s wait plus about 8 s of polling) happen before closing finishes.
        InstallPendingUpdate();
    }

    /// <summary>
    /// The first check runs 30 s after start and then every 30 s; calling this again while a timer
    /// exists does nothing.
    /// </summary>
    private void StartAutoInstallWatcher()
    {
        if (updateIdleTimer != null) return;
        updateIdleTimer = new System.Threading.Timer(_ =>
        {
            if (updateInstallFlag != 0) return;  // 已经在安装
            // A user who stays active is never idle for 300 s, so the install then starts at about
            // the 30th tick, once 900000 ms have passed since ready.
            var idle = GetIdleSeconds();
            var elapsed = updateReadyAtUtc == DateTime.MinValue
                ? 0
                : (DateTime.UtcNow - updateReadyAtUtc).TotalMilliseconds;
            if (idle >= AutoInstallIdleSeconds || elapsed >= AutoInstallMaxDeferMs)
            {
                // Stopped before installing so that a later tick cannot trigger the install a
                // second time.
                StopAutoInstallWatcher();
                InstallPendingUpdate();
            }
        }, null, AutoInstallCheckIntervalMs, AutoInstallCheckIntervalMs);
    }

    /// <summary>
    /// The field is cleared before disposing, so StartAutoInstallWatcher can create a fresh timer
    /// afterwards; errors from Dispose are ignored.
    /// </summary>
    private void StopAutoInstallWatcher()
    {
        var timer = updateIdleTimer;
        updateIdleTimer = null;
        if (timer != null)
        {
            try { timer.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Seconds since the last keyboard or mouse input; it returns 0 when GetLastInputInfo fails,
    /// which leaves only the max-defer limit to trigger an install.
    /// </summary>
    private static int GetIdleSeconds()
    {
        // cbSize must be set to the struct size before the call.
        var info = new LastInputInfo { cbSize = Marshal.SizeOf(typeof(LastInputInfo)) };
        // Example across the wrap: TickCount 5000 and dwTime 4294962296 (−5000 as int) differ by
        // 10000 ms, which gives 10 s.
        if (!GetLastInputInfo(ref info)) return 0;
        // GetTickCount 的 32 位计数每 49.7 天回绕——Environment.TickCount 保持同一周期，
        // 按无符号差值计算即可跨越回绕点。
        return unchecked((int)((uint)(Environment.TickCount - (int)info.dwTime) / 1000u));
    }

    // 通过 Windows 原生计划任务 CampusMealUpdate（以 SYSTEM 执行）静默安装 staged 安装包。
    // /Run 触发后轮询约 8s 确认 setup.exe 已被拉起。
    private bool RunUpdateViaTask(string stagedExe)
    {
        // Any unexpected exception counts as "not launched", so the caller falls back to the shell
        // launch.
        try
        {
            // 记录触发前已存在的同名安装器 PID，以免把旧进程当成本次启动。
            var before = new HashSet<int>();
            foreach (var p in Process.GetProcessesByName("setup"))
                before.Add(p.Id);

            // schtasks /Run only asks the scheduler to start the task; whether the installer
            // actually started is checked by the polling below.
            var startInfo = new ProcessStartInfo("schtasks", "/Run /TN " + UpdateTaskName)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var run = Process.Start(startInfo))
            {
                if (run == null) return false;
                // Waits up to 15 s. A nonzero exit code means the trigger failed, while a schtasks
                // that is still running is not treated as a failure.
                run.WaitForExit(15000);
                if (run.HasExited && run.ExitCode != 0) return false;
            }

            string expectedPath = null;
            // Normalized so it can be compared with the normalized MainModule path below.
            try { expectedPath = Path.GetFullPath(stagedExe); } catch { expectedPath = stagedExe; }
            // 计划任务以 SYSTEM 拉起安装器；轮询直到出现触发后新启动的 setup 进程。
            for (var i = 0; i < 16; i++)
            {
                // Sixteen rounds of 500 ms, about 8 s in total.
                Thread.Sleep(500);
                Process[] current;
                try { current = Process.GetProcessesByName("setup"); }
                catch { continue; }
                foreach (var proc in current)
                {
                    try
                    {
                        // 触发前已存在的老进程（含脏残留），跳过以免被当成"启动成功"。
                        if (before.Contains(proc.Id)) continue;

                        var active = true;
                        try
                        {
                            // MainModule can throw Win32Exception for processes whose modules
                            // cannot be read, which the catch below handles.
                            var processPath = Path.GetFullPath(proc.MainModule.FileName);
                            active = string.Equals(
                                processPath,
                                expectedPath,
                                StringComparison.OrdinalIgnoreCase);
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                            // SYSTEM 进程路径可能不可读；进程名已与本次计划任务匹配，按活动更新处理。
                            active = true;
                        }
                        // Returns on the first new setup process whose path matches or cannot be
                        // read; finally disposes every Process object, even on return.
                        if (active) return true;
                    }
                    finally
                    {
                        proc.Dispose();
                    }
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Callers run on thread-pool threads, so the post is marshalled to the UI thread with
    /// BeginInvoke. Nothing is sent before the handle exists, after disposal, or before the WebView
    /// is ready.
    /// </summary>
    private void PostUpdateStatus(string status, int? percent, string message)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(new MethodInvoker(() =>
            {
                if (browser.CoreWebView2 == null) return;
                // The JSON is built by hand; percent is left out when null and message when empty,
                // e.g. {"type":"update-status","status":"progress","percent":50}.
                var detail = new StringBuilder("{\"type\":\"update-status\",\"status\":\"");
                detail.Append(EscapeJson(status)).Append('"');
                if (percent.HasValue) detail.Append(",\"percent\":").Append(percent.Value);
                if (!string.IsNullOrEmpty(message))
                    detail.Append(",\"message\":\"").Append(EscapeJson(message)).Append('"');
                detail.Append('}');
                // Sent as a string, so the page receives JSON text that it has to parse itself.
                browser.CoreWebView2.PostWebMessageAsString(detail.ToString());
            }));
        }
        catch
        {
        }
    }

    // Turn a JS double-quoted string literal back into its raw text by stripping the outer
    // quotes and resolving backslash escapes.
    private static string UnescapeJsonStringLiteral(string literal)
    {
        // Decodes characters 1 to Length−2 and assumes the caller has already checked the outer
        // quotes; for example, the literal "a\"b" becomes a"b.
        var end = literal.Length - 1;
        var value = new StringBuilder(literal.Length);
        for (var index = 1; index < end; index++)
        {
            var ch = literal[index];
            // Escapes other than n, t, r and u keep the escaped character, so \" and \\ become "
            // and \; a backslash as the last inner character is copied unchanged.
            if (ch == '\\' && index + 1 < end)
            {
                index++;
                var esc = literal[index];
                if (esc == 'n') value.Append('\n');
                else if (esc == 't') value.Append('\t');
                else if (esc == 'r') value.Append('\r');
                else if (esc == 'u' && index + 4 < end) { value.Append((char)Convert.ToInt32(literal.Substring(index + 1, 4), 16)); index += 4; }
                else value.Append(esc);
            }
            else value.Append(ch);
        }
        return value.ToString();
    }

    /// <summary>
    /// Finds the first "key": and reads the quoted string after it. The colon must be followed
    /// directly by a quote, so "action":"drag" gives drag, while "action": "drag" or a non-string
    /// value gives an empty string.
    /// </summary>
    private static string ExtractJsonString(string json, string key)
    {
        var needle = "\"" + key + "\":";
        var at = json.IndexOf(needle, StringComparison.Ordinal);
        if (at < 0) return "";
        at += needle.Length;
        if (at >= json.Length || json[at] != '"') return "";
        at++;
        var value = new StringBuilder();
        // Stops at the first unescaped quote; when there is no closing quote, the rest of the text
        // is returned.
        for (; at < json.Length && json[at] != '"'; at++)
        {
            if (json[at] == '\\' && at + 1 < json.Length)
            {
                at++;
                var ch = json[at];
                if (ch == 'n') value.Append('\n');
                else if (ch == 't') value.Append('\t');
                else if (ch == 'r') value.Append('\r');
                else if (ch == 'u' && at + 4 < json.Length)
                {
                    value.Append((char)Convert.ToInt32(json.Substring(at + 1, 4), 16));
                    at += 4;
                }
                else value.Append(ch);
            }
            else
            {
                value.Append(json[at]);
            }
        }
        return value.ToString();
    }

    /// <summary>
    /// Escapes quotes and backslashes and turns newlines into \n; carriage returns and tabs are
    /// dropped rather than escaped, and null becomes an empty string.
    /// </summary>
    private static string EscapeJson(string value)
    {
        var escaped = new StringBuilder();
        var text = value ?? "";
        foreach (var ch in text)
        {
            if (ch == '"' || ch == '\\') escaped.Append('\\');
            if (ch == '\n') escaped.Append("\\n");
            else if (ch == '\r' || ch == '\t') continue;
            else escaped.Append(ch);
        }
        return escaped.ToString();
    }

    /// <summary>
    /// Queued with BeginInvoke so the modal box opens on the UI thread after the WebView2 event
    /// handler has returned.
    /// </summary>
    private void ShowBrowserError(string message)
    {
        if (IsDisposed) return;
        BeginInvoke(new MethodInvoker(() =>
        {
            MessageBox.Show(this, message, "校园餐管", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }));
    }

    /// <summary>
    /// Switches between restoreBounds and the working area of the screen the window is on; leaving
    /// maximize just puts restoreBounds back.
    /// </summary>
    private void ToggleMaximize()
    {
        if (maximized)
        {
            maximized = false;
            Bounds = restoreBounds;
        }
        else
        {
            // Saved before FitToScreen, which saves Bounds again while maximized is still false,
            // so both saves hold the same rectangle.
            restoreBounds = Bounds;
            FitToScreen(Screen.FromControl(this));
        }
        UpdateMaximizeButton();
    }

    /// <summary>
    /// Enters the custom maximized state on the given screen, making sure restoreBounds first holds
    /// a usable size.
    /// </summary>
    private void FitToScreen(Screen screen)
    {
        UpdateMinimumSize(screen.WorkingArea);
        if (!maximized && Width > 0 && Height > 0)
            restoreBounds = Bounds;
        // Falls back to the computed default when no positive size was ever recorded.
        if (restoreBounds.Width <= 0 || restoreBounds.Height <= 0)
            restoreBounds = CalculateRestoreBounds(screen.WorkingArea);
        maximized = true;
        Bounds = screen.WorkingArea;
        UpdateMaximizeButton();
    }

    /// <summary>
    /// Caps the preferred 720×520 minimum at the working area, so a smaller screen can still hold
    /// the window.
    /// </summary>
    private void UpdateMinimumSize(Rectangle workArea)
    {
        MinimumSize = new Size(
            Math.Min(PreferredMinimumWidth, workArea.Width),
            Math.Min(PreferredMinimumHeight, workArea.Height));
    }

    /// <summary>
    /// The default restored size is 98% × 96% of the working area, centred, and never below 720×520
    /// unless the area itself is smaller. Example: a 1920×1040 area at the origin gives 1882×998 at
    /// (19, 21).
    /// </summary>
    private static Rectangle CalculateRestoreBounds(Rectangle workArea)
    {
        var targetWidth = Math.Min(PreferredMinimumWidth, workArea.Width);
        var targetHeight = Math.Min(PreferredMinimumHeight, workArea.Height);
        var width = Math.Min(workArea.Width, Math.Max(targetWidth, (int)Math.Round(workArea.Width * 0.98)));
        var height = Math.Min(workArea.Height, Math.Max(targetHeight, (int)Math.Round(workArea.Height * 0.96)));
        var left = workArea.Left + Math.Max(0, (workArea.Width - width) / 2);
        var top = workArea.Top + Math.Max(0, (workArea.Height - height) / 2);
        return new Rectangle(left, top, width, height);
    }

    /// <summary>
    /// Shows the restore glyph and name while maximized, and the maximize ones otherwise.
    /// </summary>
    private void UpdateMaximizeButton()
    {
        if (maximizeButton is null) return;
        maximizeButton.Text = maximized ? "\uE923" : "\uE922";
        maximizeButton.AccessibleName = maximized ? "还原" : "最大化";
    }

    /// <summary>
    /// After a display change, re-fits a maximized window to the new working area, or shrinks and
    /// shifts the restored window into it.
    /// </summary>
    private void OnDisplaySettingsChanged(object sender, EventArgs args)
    {
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new MethodInvoker(() =>
        {
            var screen = Screen.FromControl(this);
            UpdateMinimumSize(screen.WorkingArea);
            if (maximized)
            {
                FitToScreen(screen);
            }
            else
            {
                var area = screen.WorkingArea;
                var width = Math.Min(restoreBounds.Width > 0 ? restoreBounds.Width : PreferredMinimumWidth, area.Width);
                var height = Math.Min(restoreBounds.Height > 0 ? restoreBounds.Height : PreferredMinimumHeight, area.Height);
                // Example: a restored window at Left 2000 and 1200 wide, on an area that shrank to
                // 1366 wide, keeps its width and moves to left = min(2000, 166) = 166.
                var left = Math.Max(area.Left, Math.Min(restoreBounds.Left, area.Right - width));
                var top = Math.Max(area.Top, Math.Min(restoreBounds.Top, area.Bottom - height));
                restoreBounds = new Rectangle(left, top, width, height);
                Bounds = restoreBounds;
            }
        }));
    }

    /// <summary>
    /// Unsubscribes the static event and stops the watcher first, then may start the installer, and
    /// disposes the browser and other resources last.
    /// </summary>
    private void OnWindowClosed(object sender, FormClosedEventArgs args)
    {
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        StopAutoInstallWatcher();
        // A staged-but-unconfirmed installer must not be abandoned by an exit.
        TryInstallPendingOnExit();
        browser.Dispose();
        windowButtonTips.Dispose();
        if (appIcon.Image != null)
            appIcon.Image.Dispose();
    }

    /// <summary>
    /// Only while not maximized does it run the default hit test and then report points within 7
    /// pixels of an edge as edges or corners, so Windows resizes the borderless form.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        if (message.Msg == WmNcHitTest && !maximized)
        {
            base.WndProc(ref message);
            // In a client area 1000 pixels wide, x ≤ 7 counts as left and x ≥ 993 as right; corner
            // checks come first, so they win over edges.
            var point = PointToClient(Cursor.Position);
            var left = point.X <= ResizeBorder;
            var right = point.X >= ClientSize.Width - ResizeBorder;
            var top = point.Y <= ResizeBorder;
            var bottom = point.Y >= ClientSize.Height - ResizeBorder;
            if (left && top) message.Result = (IntPtr)HtTopLeft;
            else if (right && top) message.Result = (IntPtr)HtTopRight;
            else if (left && bottom) message.Result = (IntPtr)HtBottomLeft;
            else if (right && bottom) message.Result = (IntPtr)HtBottomRight;
            else if (left) message.Result = (IntPtr)HtLeft;
            else if (right) message.Result = (IntPtr)HtRight;
            else if (top) message.Result = (IntPtr)HtTop;
            else if (bottom) message.Result = (IntPtr)HtBottom;
            // Returns so that the base handler is not called a second time.
            return;
        }
        base.WndProc(ref message);
    }

    /// <summary>
    /// ReleaseCapture and SendMessage start the native move used by both the title bar and the
    /// page's drag action.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr parameter, IntPtr data);

    /// <summary>
    /// Layout passed to GetLastInputInfo; dwTime receives the tick count of the last input.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo { public int cbSize; public uint dwTime; }

    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool GetLastInputInfo(ref LastInputInfo plii);
}
