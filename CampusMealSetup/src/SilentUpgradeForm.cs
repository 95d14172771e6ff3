/*
 * Shows a borderless progress window that runs the embedded installer with no user choices, then
 * starts the installed application and closes itself. When the window is first shown, a
 * BackgroundWorker writes the payload, the 7-Zip executable and the script into a fresh temp
 * folder, runs the script hidden under PowerShell and reads the result file it leaves. Along the
 * way the worker posts status text to the UI thread. The completion handler runs on the UI thread
 * and turns any error or missing result into a failure. On success and on failure alike, it tries
 * to start the application and then closes the form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.ComponentModel;
using System.Windows.Forms;

namespace CampusMeal.Setup {
    // 静默升级窗口：除更新进度外不显示任何选项
    internal sealed class SilentUpgradeForm : Form {
        /// <summary>
        /// Must stay identical to the names in SetupForm; both forms extract and run the same
        /// payload.
        /// </summary>
        private const string PayloadResource = "CampusMeal.Setup.Payload.7z";
        private const string SevenZipResource = "CampusMeal.Setup.SevenZip.exe";
        private const string ScriptResource = "CampusMeal.Setup.Install.ps1";

        private Label statusLabel;
        private ProgressBar progressBar;
        /// <summary>
        /// Created in OnShown, so it stays null until the window has been shown once.
        /// </summary>
        private BackgroundWorker worker;
        private readonly Color textColor = Color.FromArgb(34, 45, 66);
        private readonly Color mutedColor = Color.FromArgb(101, 113, 140);

        public SilentUpgradeForm() {
            // No border means no close button. The form closes itself once the upgrade ends.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // With no border, Size is the whole window, and the child controls use fixed pixel
            // positions inside it.
            Size = new Size(460, 150);
            BackColor = Color.White;

            Label title = new Label();
            title.Text = "校园餐管正在升级";
            title.Font = new Font("Microsoft YaHei", 13F, FontStyle.Bold);
            title.ForeColor = textColor;
            title.Location = new Point(32, 22);
            title.Size = new Size(380, 30);
            Controls.Add(title);

            statusLabel = new Label();
            statusLabel.Text = "正在读取安装信息…";
            statusLabel.Font = new Font("Microsoft YaHei", 9F);
            statusLabel.ForeColor = mutedColor;
            statusLabel.Location = new Point(34, 58);
            statusLabel.Size = new Size(380, 22);
            Controls.Add(statusLabel);

            progressBar = new ProgressBar();
            // Marquee, because the script reports only its end state and no intermediate progress.
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 28;
            progressBar.Location = new Point(34, 92);
            progressBar.Size = new Size(390, 18);
            Controls.Add(progressBar);
        }

        /// <summary>
        /// Started here and not in the constructor so that the window is visible and its handle
        /// exists before SetStatus calls BeginInvoke.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            worker = new BackgroundWorker();
            worker.DoWork += RunSilentUpgrade;
            worker.RunWorkerCompleted += UpgradeCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Same steps as SetupForm.RunInstallation, plus status text for each stage.
        /// </summary>
        private void RunSilentUpgrade(object sender, DoWorkEventArgs e) {
            // Posted with BeginInvoke, so the label may change only after the temp folder below
            // already exists.
            SetStatus("正在解压升级文件…");
            // The GUID gives every run its own folder, so files from an earlier run are never
            // reused.
            string tempDir = Path.Combine(Path.GetTempPath(), "CampusMealSetup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            try {
                string payload = Path.Combine(tempDir, "payload.7z");
                string sevenZip = Path.Combine(tempDir, "7zr.exe");
                string script = Path.Combine(tempDir, "Install.ps1");
                string result = Path.Combine(tempDir, "result.txt");
                // A missing resource throws here, and the catch below turns it into a failure
                // result carrying that message.
                ExtractResource(PayloadResource, payload);
                ExtractResource(SevenZipResource, sevenZip);
                ExtractResource(ScriptResource, script);

                SetStatus("正在安装程序文件并配置数据服务…");
                string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "WindowsPowerShell", "v1.0", "powershell.exe");
                int exitCode;
                // -ExecutionPolicy Bypass applies only to this process. Each path is quoted
                // because the temp folder may contain spaces.
                using (Process process = Process.Start(new ProcessStartInfo {
                    FileName = shell,
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -File " + Quote(script) +
                        " -PackagePath " + Quote(payload) +
                        " -SevenZip " + Quote(sevenZip) +
                        " -Hosted" +
                        " -ResultPath " + Quote(result),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                })) {
                    if (process == null) throw new InvalidOperationException("无法启动安装服务。");
                    // Waits with no timeout. Only the worker thread blocks, and the form keeps
                    // painting.
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }

                // The result file is read even on a nonzero exit code, so the script's own message
                // is kept. For example, message "X" with code 3 becomes "X（错误代码：3）".
                InstallResult installResult = ReadInstallResult(result);
                if (exitCode != 0) {
                    installResult.Success = false;
                    installResult.Message = string.IsNullOrWhiteSpace(installResult.Message)
                        ? "安装未完成，错误代码：" + exitCode + "。"
                        : installResult.Message + "（错误代码：" + exitCode + "）";
                }
                e.Result = installResult;
            } catch (Exception ex) {
                // Catches every failure, including a missing resource or a process that could not
                // start, so DoWork itself never throws from inside the try.
                e.Result = new InstallResult { Success = false, Message = ex.Message, ModeName = "" };
            } finally {
                // Cleanup errors are ignored, so the folder may remain in the temp directory.
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }

        private void UpgradeCompleted(object sender, RunWorkerCompletedEventArgs e) {
            // Reading e.Result while e.Error is set would throw, so e.Result is read only when
            // there is no error.
            InstallResult result = e.Error == null ? e.Result as InstallResult : null;
            if (e.Error != null) result = new InstallResult { Success = false, Message = e.Error.Message };
            if (result == null) result = new InstallResult { Success = false, Message = "升级程序未返回结果。" };

            // A failed upgrade offers no retry. It reports the error, still starts the application
            // if its exe is present, then closes.
            if (!result.Success) {
                progressBar.Visible = false;
                statusLabel.Text = "升级失败";
                // The message box is modal, so the launch and the close wait until the user
                // dismisses it.
                MessageBox.Show(this, result.Message, "校园餐管升级", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                TryStartLauncher();
                Close();
                return;
            }

            // On success no message box appears. The application starts at once, and the window
            // stays up only long enough to show this text.
            statusLabel.Text = "升级完成，正在启动校园餐管…";
            TryStartLauncher();
            // 短暂停留后自动关闭
            Timer closeTimer = new Timer { Interval = 1200 };
            // Stops and disposes the timer before closing, so Close runs only on the first tick.
            closeTimer.Tick += delegate { closeTimer.Stop(); closeTimer.Dispose(); Close(); };
            closeTimer.Start();
        }

        /// <summary>
        /// Called from the worker thread. BeginInvoke queues the change to the UI thread without
        /// waiting, and a failure to post is swallowed so status text never aborts the upgrade.
        /// </summary>
        private void SetStatus(string text) {
            try {
                // The delegate captures text and sets the label on the UI thread.
                MethodInvoker update = delegate { statusLabel.Text = text; };
                // BeginInvoke throws if the window handle is gone, for example after the form is
                // disposed. The catch absorbs that.
                BeginInvoke(update);
            } catch { }
        }

        /// <summary>
        /// Starts the application only if the exe exists. Errors are ignored because this runs
        /// after both success and failure.
        /// </summary>
        private void TryStartLauncher() {
            try {
                string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "CampusMeal", "CampusMeal.exe");
                // Shell execution starts the application as a separate process that keeps running
                // after this form closes.
                if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            } catch { }
        }

        private static void ExtractResource(string resourceName, string destinationPath) {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceName)) {
                if (stream == null) throw new InvalidOperationException("安装程序资源不完整：" + resourceName);
                // File.Create truncates any existing file at the destination.
                using (FileStream output = File.Create(destinationPath)) stream.CopyTo(output);
            }
        }

        /// <summary>
        /// Same file format as SetupForm.ReadInstallResult; the two must change together.
        /// </summary>
        private static InstallResult ReadInstallResult(string resultPath) {
            if (!File.Exists(resultPath)) {
                return new InstallResult { Success = false, Message = "安装服务未返回结果。", ModeName = "" };
            }
            string[] lines = File.ReadAllLines(resultPath, Encoding.UTF8);
            // The first line is the status, compared case-insensitively. For example, the lines
            // "success", "M", "a", "b" give Success true, ModeName "M" and Message "a", a newline,
            // then "b".
            bool success = lines.Length > 0 && string.Equals(lines[0], "SUCCESS", StringComparison.OrdinalIgnoreCase);
            return new InstallResult {
                Success = success,
                ModeName = lines.Length > 1 ? lines[1] : "",
                Message = lines.Length > 2 ? string.Join(Environment.NewLine, lines, 2, lines.Length - 2) : ""
            };
        }

        private static string Quote(string value) {
            // Wraps the value in double quotes and escapes inner quotes with a backslash. For
            // example, a"b becomes "a\"b", and null becomes "".
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }
    }
}
