/*
 * Each test gets its own scratch drive folder as the current directory, with PATH pointing first
 * at the repository's stubs and .tools so their tools are found before any others. Tests show
 * SetupForm or SilentUpgradeForm on the UI thread, reach their private controls, flags and
 * handlers through Field and Call, and judge the outcome by labels, installed files, a server that
 * answers and a running desktop process. Dispose stops the registered service, kills any desktop,
 * removes the sc.exe registration file and deletes the drive folder, so one test's install does
 * not carry into the next.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using CampusMeal.Setup;
using Xunit;
using static CampusMeal.Tests.TestSupport;

namespace CampusMeal.Tests
{
    /// <summary>
    /// The setup's forms run the real embedded Install.ps1 into a scratch drive folder, through the
    /// powershell.exe and sc.exe stand-ins, as the README starts them.
    /// </summary>
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// BinDir sits five folders below the repository root.
        /// </summary>
        private static readonly string Repo = Path.GetFullPath(Path.Combine(BinDir, "..", "..", "..", "..", ".."));
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh folder.
        /// </summary>
        private readonly string drive = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "campusmeal-setup-" + Guid.NewGuid().ToString("N"))).FullName;

        static SetupTests()
        {
            // Runs once per class; ":" is the Unix PATH separator, and stubs comes ahead of .tools
            // and the inherited PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + ":" + Path.Combine(Repo, ".tools") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public SetupTests()
        {
            Run("ln", "-s \"" + Path.Combine(Repo, "stubs", "WindowsPowerShell") + "\" \"" + Path.Combine(drive, "WindowsPowerShell") + "\"");
            Directory.SetCurrentDirectory(drive);
        }

        public void Dispose()
        {
            Run("sc.exe", "stop CampusMealServer");
            // pkill matches the full command line; \\. in the C# string becomes \. in the pattern,
            // a literal dot.
            Run("pkill", "-f CampusMeal/CampusMeal\\.exe");
            // Each test installs into its own drive folder, so its service registration goes with it.
            File.Delete(Path.Combine(Path.GetTempPath(), "sc.exe", "CampusMealServer.path"));
            // Leaves the drive folder before deleting it.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(drive, true);
        }

        /// <summary>
        /// pgrep exits with 0 when at least one process matches.
        /// </summary>
        private static bool DesktopRunning() => Run("pgrep", "-f CampusMeal/CampusMeal\\.exe") == 0;

        private static T Control<T>(Form form, string name) => (T)Field(form, name);

        private static Form ShowWizard() => Ui.Get(() => { var form = new SetupForm(); form.Show(); return form; });

        /// <summary>
        /// installationRunning false means the script has ended, with success or failure.
        /// </summary>
        private static bool Finished(Form wizard) => Ui.Get(() => !(bool)Field(wizard, "installationRunning"));

        [Fact]
        public void WizardInstallsStartsTheServiceAndFinishLaunchesTheDesktop()
        {
            var wizard = ShowWizard();
            Ui.Do(Control<Button>(wizard, "installButton").PerformClick);

            // Closing is refused while the script runs.
            Ui.Post(wizard.Close);
            Form refusal = null;
            Assert.True(WaitUntil(() => (refusal = Ui.MessageBox("校园餐管安装程序")) != null, 5000));
            Ui.Do(refusal.Close);
            Assert.False(Ui.Get(() => wizard.IsDisposed));

            // The install script gets up to 60 s.
            Assert.True(WaitUntil(() => Finished(wizard), 60000));
            Assert.Equal("安装完成", Ui.Get(() => Control<Label>(wizard, "progressTitle").Text));
            Assert.Contains("网络版", Ui.Get(() => Control<Label>(wizard, "progressMessage").Text));
            Assert.True(Ui.Get(() => Control<CheckBox>(wizard, "launchAfterInstall").Visible));
            // Installed files are expected under drive/CampusMeal.
            foreach (var file in new[] { "CampusMeal.exe", "CampusMealServer.exe", "runtime/node.exe", "src/server-host.js" })
                Assert.True(File.Exists(Path.Combine(drive, "CampusMeal", file)), file);
            Assert.True(WaitUntil(ServerAnswers, 10000));

            // With launchAfterInstall left as it is, Finish closes the wizard and a desktop
            // process must appear within 5 s.
            Ui.Do(Control<Button>(wizard, "finishButton").PerformClick);
            Assert.True(Ui.Get(() => wizard.IsDisposed));
            Assert.True(WaitUntil(DesktopRunning, 5000));
        }

        [Fact]
        public void AFailedScriptShowsItsMessageAndCodeAndReinstallRunsAgain()
        {
            // A folder where the payload's CampusMeal.exe must go: 7-Zip can't extract it.
            var blocker = Directory.CreateDirectory(Path.Combine(drive, "CampusMeal", "CampusMeal.exe"));
            // The file inside keeps the blocking folder non-empty.
            File.WriteAllText(Path.Combine(blocker.FullName, "keep"), "");
            var wizard = ShowWizard();
            var installButton = Control<Button>(wizard, "installButton");
            Ui.Do(installButton.PerformClick);
            Assert.True(WaitUntil(() => Finished(wizard), 60000));
            Assert.Equal("安装未完成", Ui.Get(() => Control<Label>(wizard, "progressTitle").Text));
            var message = Ui.Get(() => Control<Label>(wizard, "progressMessage").Text);
            Assert.Contains("安装文件解压失败", message);
            // The failure text ends with the script's exit code, here 1, and the install button
            // comes back labelled 重新安装.
            Assert.EndsWith("（错误代码：1）", message);
            Assert.Equal("重新安装", Ui.Get(() => installButton.Visible ? installButton.Text : ""));

            // A worker that ends in an error, as when the temp folder can't be made, shows it the same way.
            Ui.Do(() => Call(typeof(SetupForm), wizard, "InstallationCompleted", null, new RunWorkerCompletedEventArgs(null, new IOException("磁盘已满"), false)));
            Assert.Equal("磁盘已满", Ui.Get(() => Control<Label>(wizard, "progressMessage").Text));

            // With the blocker gone the same wizard installs successfully.
            blocker.Delete(true);
            Ui.Do(installButton.PerformClick);
            Assert.True(WaitUntil(() => Finished(wizard), 60000));
            Assert.Equal("安装完成", Ui.Get(() => Control<Label>(wizard, "progressTitle").Text));
            // Unchecking launchAfterInstall lets Finish close the wizard without starting a
            // desktop.
            Ui.Do(() => { Control<CheckBox>(wizard, "launchAfterInstall").Checked = false; Control<Button>(wizard, "finishButton").PerformClick(); });
        }

        [Fact]
        public void SilentUpgradeInstallsStartsTheDesktopAndCloses()
        {
            // The upgrade runs without any click and the form disposes itself when done; 60 s
            // covers the script.
            var form = Ui.Get(() => { var silent = new SilentUpgradeForm(); silent.Show(); return silent; });
            Assert.True(WaitUntil(() => Ui.Get(() => form.IsDisposed), 60000));
            Assert.True(File.Exists(Path.Combine(drive, "CampusMeal", "CampusMealServer.exe")));
            Assert.True(WaitUntil(ServerAnswers, 10000));
            Assert.True(WaitUntil(DesktopRunning, 5000));
        }

        [Fact]
        public void AFailedSilentUpgradeWarnsAndCloses()
        {
            // A file named CampusMeal occupies the install folder's path, so the upgrade fails.
            File.WriteAllText(Path.Combine(drive, "CampusMeal"), "not a folder");
            var form = Ui.Get(() => { var silent = new SilentUpgradeForm(); silent.Show(); return silent; });
            Form warning = null;
            Assert.True(WaitUntil(() => (warning = Ui.MessageBox("校园餐管升级")) != null, 60000));
            Assert.Contains("（错误代码：1）", Ui.MessageText(warning));
            Ui.Do(warning.Close);
            Assert.True(WaitUntil(() => Ui.Get(() => form.IsDisposed), 5000));

            // A worker that ends in an error warns with its message.
            var upgrade = Ui.Get(() => new SilentUpgradeForm());
            // This form is never shown; the handler is posted because its warning box is modal and
            // must be found and closed from the test thread.
            Ui.Post(() => Call(typeof(SilentUpgradeForm), upgrade, "UpgradeCompleted", null, new RunWorkerCompletedEventArgs(null, new IOException("磁盘已满"), false)));
            Assert.True(WaitUntil(() => (warning = Ui.MessageBox("校园餐管升级")) != null, 5000));
            Assert.Equal("磁盘已满", Ui.MessageText(warning));
            Ui.Do(warning.Close);
        }

        [Fact]
        public void TheResultFileGivesSuccessModeAndMessageAndItsAbsenceIsAFailure()
        {
            var file = Path.Combine(drive, "result.txt");
            // No result file means failure with a fixed message.
            var missing = (InstallResult)Call(typeof(SetupForm), null, "ReadInstallResult", file);
            Assert.False(missing.Success);
            Assert.Equal("安装服务未返回结果。", missing.Message);

            File.WriteAllLines(file, new[] { "success", "网络版", "第一行", "第二行" }, System.Text.Encoding.UTF8);
            var result = (InstallResult)Call(typeof(SetupForm), null, "ReadInstallResult", file);
            Assert.True(result.Success);
            Assert.Equal("网络版", result.ModeName);
            Assert.Equal("第一行" + Environment.NewLine + "第二行", result.Message);

            // Any other first line is a failure, and with nothing after the mode the message is
            // empty.
            File.WriteAllLines(file, new[] { "FAILED", "网络版" });
            result = (InstallResult)Call(typeof(SetupForm), null, "ReadInstallResult", file);
            Assert.False(result.Success);
            Assert.Equal("", result.Message);
        }
    }
}
