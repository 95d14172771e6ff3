/*
 * A Windows Forms installer that chooses between a silent form and an interactive wizard based on
 * command-line switches. The interactive SetupForm stacks an options page and a hidden progress
 * page in the same area between a header and a footer, and the install button swaps them and
 * starts a BackgroundWorker. The worker copies three embedded resources into a fresh temp folder,
 * runs the PowerShell script with the archive and extractor paths, and reads back a result file
 * the script writes. InstallationCompleted then shows success or failure on the UI thread. The
 * installationRunning flag is set by StartInstallation, cleared by InstallationCompleted, and
 * checked by ConfirmClosing so the window cannot close mid-install.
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
    internal static class Program {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for clipboard,
        /// drag-and-drop and common dialogs.
        /// </summary>
        [STAThread]
        private static void Main(string[] args) {
            // Both calls must come before the first window is created;
            // SetCompatibleTextRenderingDefault throws if a window already exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Each argument must equal one of the four switches exactly, ignoring case, so "/s"
            // counts but "/SILENT=1" does not; a null array is treated as interactive.
            bool silent = args != null && Array.Exists(args, a =>
                a.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("-S", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/VERYSILENT", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/SILENT", StringComparison.OrdinalIgnoreCase));
            // Returning here means SetupForm is never constructed in silent mode.
            if (silent) {
                Application.Run(new SilentUpgradeForm());
                return;
            }
            Application.Run(new SetupForm());
        }
    }

    /// <summary>
    /// Carries the outcome from the worker thread to the UI thread through e.Result; the fields are
    /// mutable so RunInstallation can override Success and Message after parsing the script's file.
    /// </summary>
    internal sealed class InstallResult
    {
        public bool Success;
        public string Message;
        public string ModeName;
    }

    internal sealed class SetupForm : Form {
        private const string SetupVersion = "2.13";
        /// <summary>
        /// Manifest resource names are matched exactly; a missing payload, extractor or script
        /// makes ExtractResource throw, while a missing icon only falls back.
        /// </summary>
        private const string PayloadResource = "CampusMeal.Setup.Payload.7z";
        private const string SevenZipResource = "CampusMeal.Setup.SevenZip.exe";
        private const string ScriptResource = "CampusMeal.Setup.Install.ps1";
        private const string IconResource = "CampusMeal.Setup.Icon.png";

        /// <summary>
        /// The options and progress panels occupy the same rectangle, and only one of them is
        /// visible at a time.
        /// </summary>
        private Panel optionsPanel;
        private Panel progressPanel;
        private Panel footerPanel;
        private Button installButton;
        private Button cancelButton;
        private Label progressTitle;
        private Label progressMessage;
        private ProgressBar progressBar;
        private CheckBox launchAfterInstall;
        private Button finishButton;
        private BackgroundWorker installerWorker;
        /// <summary>
        /// True from StartInstallation until InstallationCompleted; ConfirmClosing reads it to
        /// refuse closing.
        /// </summary>
        private bool installationRunning;

        private readonly Color brandColor = Color.FromArgb(29, 78, 216);
        private readonly Color accentColor = Color.FromArgb(59, 130, 246);
        private readonly Color textColor = Color.FromArgb(34, 45, 66);
        private readonly Color mutedColor = Color.FromArgb(101, 113, 140);

        public SetupForm() {
            Text = "校园餐管安装程序";
            StartPosition = FormStartPosition.CenterScreen;
            // The height is the sum of the fixed parts: 118 header + 330 page + 72 footer = 520.
            ClientSize = new Size(620, 520);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F);
            // Scaling is off so the hard-coded pixel positions, such as the pages' y of 118
            // matching the header height, stay aligned.
            AutoScaleMode = AutoScaleMode.None;

            Icon executableIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // A null icon leaves the default form icon, and BuildHeader then has no fallback
            // image.
            if (executableIcon != null) Icon = executableIcon;

            BuildHeader(executableIcon);
            BuildOptionsPage();
            BuildProgressPage();
            BuildFooter();

            // One worker is created and reused for every attempt; DoWork runs on a pool thread,
            // and RunWorkerCompleted returns to the UI thread because RunWorkerAsync is called
            // from it.
            installerWorker = new BackgroundWorker();
            installerWorker.DoWork += RunInstallation;
            installerWorker.RunWorkerCompleted += InstallationCompleted;
            FormClosing += ConfirmClosing;
        }

        private void BuildHeader(Icon executableIcon) {
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 118;
            header.BackColor = brandColor;

            PictureBox icon = new PictureBox();
            icon.Location = new Point(30, 27);
            icon.Size = new Size(64, 64);
            icon.SizeMode = PictureBoxSizeMode.Zoom;
            // The embedded PNG is preferred, then the executable's icon; if neither exists the
            // picture box stays empty.
            Image resourceIcon = LoadEmbeddedImage(IconResource);
            if (resourceIcon != null) icon.Image = resourceIcon;
            else if (executableIcon != null) icon.Image = executableIcon.ToBitmap();

            Label title = new Label();
            title.AutoSize = false;
            title.Location = new Point(112, 28);
            title.Size = new Size(450, 34);
            title.Font = new Font("Microsoft YaHei UI", 17F, FontStyle.Bold);
            title.ForeColor = Color.White;
            title.Text = "安装校园餐管";

            Label subtitle = new Label();
            subtitle.AutoSize = false;
            subtitle.Location = new Point(114, 66);
            subtitle.Size = new Size(440, 24);
            subtitle.Font = new Font("Microsoft YaHei UI", 9F);
            subtitle.ForeColor = Color.FromArgb(205, 216, 248);
            subtitle.Text = "网络版  V" + SetupVersion;

            // A 4-pixel strip docked to the header's bottom edge.
            Panel accent = new Panel();
            accent.Dock = DockStyle.Bottom;
            accent.Height = 4;
            accent.BackColor = accentColor;

            header.Controls.Add(icon);
            header.Controls.Add(title);
            header.Controls.Add(subtitle);
            header.Controls.Add(accent);
            Controls.Add(header);
        }

        private void BuildOptionsPage() {
            optionsPanel = new Panel();
            optionsPanel.Location = new Point(0, 118);
            optionsPanel.Size = new Size(620, 330);
            optionsPanel.BackColor = Color.White;

            Label heading = NewLabel("安装说明",
                new Point(34, 24), new Size(540, 28), 13F, FontStyle.Bold, textColor);

            Label description = NewLabel(
                "网络版统一安装，无需选择单机版、局域网版或服务器版。",
                new Point(35, 57), new Size(545, 22), 9F, FontStyle.Regular, mutedColor);

            Label benefitList = NewLabel(
                "· 安装后本机负责本学校的数据存储，打开即用。\r\n· 数据自动上传云端并在多台电脑间同步，无需另装客户端。\r\n· 断网可继续使用，联网后自动同步。\r\n· 首次打开请注册学校名称并设置管理员账号密码，每所学校数据独立分开。\r\n\r\n安装完成后桌面会出现“校园餐管”快捷方式。",
                new Point(36, 100), new Size(540, 180), 10F, FontStyle.Regular, textColor);

            optionsPanel.Controls.Add(heading);
            optionsPanel.Controls.Add(description);
            optionsPanel.Controls.Add(benefitList);
            Controls.Add(optionsPanel);
        }

        private void BuildProgressPage() {
            progressPanel = new Panel();
            progressPanel.Location = new Point(0, 118);
            progressPanel.Size = new Size(620, 330);
            progressPanel.BackColor = Color.White;
            // Hidden until StartInstallation swaps it in for the options page.
            progressPanel.Visible = false;

            progressTitle = NewLabel("正在准备安装",
                new Point(40, 46), new Size(540, 34), 14F, FontStyle.Bold, textColor);
            progressMessage = NewLabel("正在检查安装文件，请稍候。",
                new Point(41, 92), new Size(538, 48), 9.5F, FontStyle.Regular, mutedColor);

            progressBar = new ProgressBar();
            progressBar.Location = new Point(42, 158);
            progressBar.Size = new Size(536, 20);
            // Marquee ignores Value; InstallationCompleted switches to Blocks so a Value of 0 or
            // 100 becomes visible.
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 28;

            launchAfterInstall = new CheckBox();
            launchAfterInstall.Location = new Point(42, 213);
            launchAfterInstall.Size = new Size(230, 25);
            launchAfterInstall.Text = "安装完成后启动校园餐管";
            launchAfterInstall.Checked = true;
            // Shown only after a successful install, and read by FinishInstallation.
            launchAfterInstall.Visible = false;

            progressPanel.Controls.Add(progressTitle);
            progressPanel.Controls.Add(progressMessage);
            progressPanel.Controls.Add(progressBar);
            progressPanel.Controls.Add(launchAfterInstall);
            Controls.Add(progressPanel);
        }

        private void BuildFooter() {
            footerPanel = new Panel();
            footerPanel.Dock = DockStyle.Bottom;
            footerPanel.Height = 72;
            footerPanel.BackColor = Color.FromArgb(247, 249, 252);

            Panel line = new Panel();
            line.Dock = DockStyle.Top;
            line.Height = 1;
            line.BackColor = Color.FromArgb(222, 228, 240);

            cancelButton = new Button();
            cancelButton.Location = new Point(380, 18);
            cancelButton.Size = new Size(100, 36);
            cancelButton.Text = "取消";
            cancelButton.UseVisualStyleBackColor = true;
            // Closing from here still passes through ConfirmClosing, although the button is also
            // disabled while installing.
            cancelButton.Click += delegate { Close(); };

            // The install and finish buttons share the same location; the code keeps only one of
            // them visible at a time.
            installButton = new Button();
            installButton.Location = new Point(495, 18);
            installButton.Size = new Size(100, 36);
            installButton.Text = "开始安装";
            installButton.BackColor = brandColor;
            installButton.ForeColor = Color.White;
            installButton.FlatStyle = FlatStyle.Flat;
            installButton.FlatAppearance.BorderSize = 0;
            installButton.Click += StartInstallation;

            finishButton = new Button();
            finishButton.Location = new Point(495, 18);
            finishButton.Size = new Size(100, 36);
            finishButton.Text = "完成";
            finishButton.BackColor = brandColor;
            finishButton.ForeColor = Color.White;
            finishButton.FlatStyle = FlatStyle.Flat;
            finishButton.FlatAppearance.BorderSize = 0;
            finishButton.Visible = false;
            finishButton.Click += FinishInstallation;

            footerPanel.Controls.Add(line);
            footerPanel.Controls.Add(cancelButton);
            footerPanel.Controls.Add(installButton);
            footerPanel.Controls.Add(finishButton);
            Controls.Add(footerPanel);
            // Enter starts the install until a success moves AcceptButton to the finish button;
            // Esc triggers cancel.
            AcceptButton = installButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Every call creates its own Font, so labels share no font objects.
        /// </summary>
        private Label NewLabel(string text, Point location, Size size, float fontSize, FontStyle style, Color color) {
            return new Label {
                AutoSize = false,
                Location = location,
                Size = size,
                Font = new Font("Microsoft YaHei UI", fontSize, style),
                ForeColor = color,
                Text = text
            };
        }

        /// <summary>
        /// Serves both the first attempt and "reinstall" after a failure. Hiding installButton
        /// keeps a second click from calling RunWorkerAsync while the worker is busy, which would
        /// throw.
        /// </summary>
        private void StartInstallation(object sender, EventArgs e) {
            // Set before the worker starts so a close request during startup is already refused.
            installationRunning = true;
            optionsPanel.Visible = false;
            progressPanel.Visible = true;
            installButton.Visible = false;
            cancelButton.Enabled = false;
            progressTitle.Text = "正在安装校园餐管";
            progressMessage.Text = "正在复制程序文件并配置系统服务，请稍候。";
            progressBar.Style = ProgressBarStyle.Marquee;
            installerWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread and must not touch controls. Every path inside the try sets
        /// e.Result; a failure to make the temp folder reaches InstallationCompleted as e.Error.
        /// </summary>
        private void RunInstallation(object sender, DoWorkEventArgs e)
        {
            // The 32-digit GUID gives each attempt its own folder, so a retry never reuses files
            // from a failed run; the finally below removes it.
            string tempDir = Path.Combine(Path.GetTempPath(), "CampusMealSetup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            try {
                // These paths are passed to the script as arguments, and the script writes the
                // result file, which is read after it exits.
                string payload = Path.Combine(tempDir, "payload.7z");
                string sevenZip = Path.Combine(tempDir, "7zr.exe");
                string script = Path.Combine(tempDir, "Install.ps1");
                string result = Path.Combine(tempDir, "result.txt");
                ExtractResource(PayloadResource, payload);
                ExtractResource(SevenZipResource, sevenZip);
                ExtractResource(ScriptResource, script);

                // PowerShell is addressed by its full path under the system folder rather than
                // looked up through PATH.
                string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "WindowsPowerShell", "v1.0", "powershell.exe");
                int exitCode;
                // ExecutionPolicy Bypass lets the extracted script run for this process only;
                // UseShellExecute must be false for CreateNoWindow to take effect, and every path
                // goes through Quote because the temp path may contain spaces.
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
                    // This blocks only the worker thread, with no timeout, so the form stays in
                    // the running state until the script exits.
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }

                // The result file is read even on a nonzero exit so the script's own message
                // survives. A nonzero code forces failure: with code 3 and no message the text
                // becomes the default message ending in 3, and otherwise the code is appended to
                // the script's message in parentheses.
                InstallResult installResult = ReadInstallResult(result);
                if (exitCode != 0) {
                    installResult.Success = false;
                    installResult.Message = string.IsNullOrWhiteSpace(installResult.Message)
                        ? "安装未完成，错误代码：" + exitCode + "。"
                        : installResult.Message + "（错误代码：" + exitCode + "）";
                }
                e.Result = installResult;
            } catch (Exception ex) {
                // Failures in extraction, process start or reading the result file become a failed
                // result carrying the exception text.
                e.Result = new InstallResult { Success = false, Message = ex.Message, ModeName = "" };
            } finally {
                // Cleanup is best effort; an error here is swallowed so it cannot replace the
                // result already stored in e.Result.
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }

        /// <summary>
        /// File.Create overwrites any existing file; a null stream means the name is not in the
        /// assembly manifest.
        /// </summary>
        private static void ExtractResource(string resourceName, string destinationPath) {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceName)) {
                if (stream == null) throw new InvalidOperationException("安装程序资源不完整：" + resourceName);
                using (FileStream output = File.Create(destinationPath)) stream.CopyTo(output);
            }
        }

        private static Image LoadEmbeddedImage(string resourceName) {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceName)) {
                if (stream == null) return null;
                // The image is copied into a new Bitmap because an image from Image.FromStream
                // needs its stream kept open, and the copy lets both the stream and the temporary
                // image be disposed.
                using (Image image = Image.FromStream(stream)) return new Bitmap(image);
            }
        }

        private static InstallResult ReadInstallResult(string resultPath) {
            if (!File.Exists(resultPath)) {
                return new InstallResult { Success = false, Message = "安装服务未返回结果。", ModeName = "" };
            }
            string[] lines = File.ReadAllLines(resultPath, Encoding.UTF8);
            bool success = lines.Length > 0 && string.Equals(lines[0], "SUCCESS", StringComparison.OrdinalIgnoreCase);
            return new InstallResult {
                Success = success,
                ModeName = lines.Length > 1 ? lines[1] : "",
                Message = lines.Length > 2 ? string.Join(Environment.NewLine, lines, 2, lines.Length - 2) : ""
            };
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes embedded quotes; null becomes an
        /// empty quoted string. For example, C:\a b\x.ps1 becomes "C:\a b\x.ps1".
        /// </summary>
        private static string Quote(string value) {
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }

        private void InstallationCompleted(object sender, RunWorkerCompletedEventArgs e) {
            installationRunning = false;
            // e.Result is read only when e.Error is null, because reading Result on a faulted
            // worker rethrows the error.
            InstallResult result = e.Error == null ? e.Result as InstallResult : null;
            if (e.Error != null) result = new InstallResult { Success = false, Message = e.Error.Message };
            // Covers a null result or one of another type.
            if (result == null) result = new InstallResult { Success = false, Message = "安装程序未返回结果。" };

            // On failure the progress page stays up with a red message and an empty bar, and the
            // install button returns as "reinstall", which restarts the whole process in a new
            // temp folder.
            if (!result.Success) {
                progressTitle.Text = "安装未完成";
                progressMessage.Text = result.Message;
                progressMessage.ForeColor = Color.FromArgb(174, 47, 47);
                progressBar.Style = ProgressBarStyle.Blocks;
                progressBar.Value = 0;
                installButton.Visible = true;
                installButton.Text = "重新安装";
                cancelButton.Enabled = true;
                return;
            }

            progressTitle.Text = "安装完成";
            progressMessage.ForeColor = mutedColor;
            progressMessage.Text = "校园餐管已按“" + result.ModeName + "”安装到本机。";
            progressBar.Style = ProgressBarStyle.Blocks;
            // 100 fills the bar, since the Maximum is left at its default of 100.
            progressBar.Value = 100;
            launchAfterInstall.Visible = true;
            finishButton.Visible = true;
            // With cancel hidden, the way forward is the finish button or closing the window, and
            // ConfirmClosing no longer blocks because the flag is already cleared.
            cancelButton.Visible = false;
            AcceptButton = finishButton;
        }

        private void FinishInstallation(object sender, EventArgs e) {
            if (launchAfterInstall.Checked) {
                // The launch path is fixed under Program Files and is not taken from the script's
                // result; a failed start is reported as a warning and the form still closes.
                string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "CampusMeal", "CampusMeal.exe");
                try { Process.Start(exe); }
                catch (Exception ex) {
                    MessageBox.Show(this, "校园餐管已安装，但启动失败：" + ex.Message, "校园餐管安装程序",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            Close();
        }

        private void ConfirmClosing(object sender, FormClosingEventArgs e) {
            // Cancels every close request while the worker runs, including the title-bar close
            // button and Alt+F4, and explains why in a message box.
            if (installationRunning) {
                e.Cancel = true;
                MessageBox.Show(this, "正在配置程序和数据服务，请等待安装完成。", "校园餐管安装程序",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
