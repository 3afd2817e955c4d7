/*
 * Installs, or removes, an application from a setup executable, with a command-line entry point
 * and a small WinForms installer window. Main reads the flags and picks one path: finishing an
 * uninstall, starting an uninstall by copying itself to the temp folder and launching that copy, a
 * quiet install, or an interactive install through the form. Each install path unpacks into a
 * fresh temp directory and deletes it afterwards, ignoring delete failures. The form runs
 * Installer.InstallFromSetup on a worker thread, drives a time-based progress bar from a UI timer,
 * and repeats the install while SteamVrRunningException is raised and the user picks Retry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DaldeTor
{
    internal sealed class InstallerForm : Form
    {
        private readonly TextBox _path = new TextBox();
        private readonly Button _install = new Button();
        private readonly Button _browse = new Button();
        private readonly ProgressBar _progress = new ProgressBar();
        private readonly Label _status = new Label();
        /// <summary>
        /// Read by InspectSetup before the form opens; its ArtifactType picks the wording and is
        /// passed on to the install.
        /// </summary>
        private readonly ReleaseManifest _release;
        /// <summary>
        /// Elapsed time drives the progress bar; it is paused while the SteamVR prompt is open, so
        /// the bar holds its place instead of advancing.
        /// </summary>
        private readonly Stopwatch _installClock = new Stopwatch();
        private readonly Timer _progressTimer = new Timer();

        internal InstallerForm(ReleaseManifest release, string defaultDir)
        {
            _release = release;
            // Exact string match; any other artifact type gets the standard product wording.
            bool publicResources = release.ArtifactType == "installer-public-resources";
            string product = publicResources ? "PelviLin 公共资源更新" : "PelviLin";
            Text = product + " 安装程序";
            ClientSize = new Size(640, 230);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            var title = new Label { Left = 24, Top = 20, Width = 590, Height = 28, Text = "安装 " + product, Font = new Font(Font.FontFamily, 14, FontStyle.Bold) };
            var subtitle = new Label { Left = 24, Top = 58, Width = 590, Height = 24,
                Text = publicResources ? "完整替换公共模型与预设，并在提交前完成全部模型缓存。" : "自动干净替换旧版；保留授权身份、设置、日志和用户预设。" };
            _path.SetBounds(24, 92, 500, 25);
            _path.Text = defaultDir;
            _browse.SetBounds(535, 90, 80, 28);
            _browse.Text = "浏览...";
            _browse.Click += delegate
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = _path.Text, Description = "选择安装文件夹" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) _path.Text = dialog.SelectedPath;
            };
            _progress.SetBounds(24, 137, 500, 20);
            // 1000 leaves room above the 850 cap of AnimatedProgress, so the bar visibly jumps to
            // full only on success.
            _progress.Maximum = 1000;
            _progressTimer.Interval = 100;
            // A WinForms Timer ticks on the UI thread, so Value can be set directly; the bar
            // tracks elapsed time, not real install progress.
            _progressTimer.Tick += delegate { _progress.Value = AnimatedProgress(_installClock.Elapsed.TotalSeconds); };
            FormClosed += delegate { _progressTimer.Dispose(); };
            _status.SetBounds(24, 166, 500, 28);
            _status.Text = "准备安装";
            _install.SetBounds(535, 134, 80, 32);
            _install.Text = "安装";
            // Inputs are disabled inside InstallAsync, which keeps a second click from starting a
            // parallel install.
            _install.Click += async delegate { await InstallAsync(); };
            Controls.AddRange(new Control[] { title, subtitle, _path, _browse, _progress, _status, _install });
        }

        private async Task InstallAsync()
        {
            string target = _path.Text.Trim();
            // A blank path returns silently and leaves every control enabled.
            if (string.IsNullOrEmpty(target)) return;
            _install.Enabled = false; _browse.Enabled = false; _path.Enabled = false; _progress.Value = 0; _installClock.Restart(); _progressTimer.Start();
            // A new GUID per run keeps concurrent or leftover setup folders apart; the finally
            // block removes this one.
            string temporary = Path.Combine(Path.GetTempPath(), "PelviLin-setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            try
            {
                InstallOutcome outcome;
                // Loops only when SteamVR blocks the install and the user picks Retry; other
                // exceptions go to the outer catches.
                while (true)
                {
                    try
                    {
                        outcome = await Task.Run(delegate
                        {
                            // Runs on a worker thread, so status goes through SetStatus; both
                            // messages are posted back to back, so the first shows only briefly.
                            SetStatus("正在校验签名安装包...");
                            SetStatus("正在安装...");
                            return Installer.InstallFromSetup(Application.ExecutablePath, temporary, _release.ArtifactType, target, true, null, false);
                        });
                        break;
                    }
                    catch (SteamVrRunningException error)
                    {
                        // Stops both clock and timer so that on Retry the bar resumes from the
                        // same value.
                        _progressTimer.Stop(); _installClock.Stop();
                        var choice = MessageBox.Show(this, error.Message, "请关闭 SteamVR",
                            MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                        // Retry reuses the same temp directory and restarts the clock without
                        // resetting it.
                        if (choice == DialogResult.Retry) { _installClock.Start(); _progressTimer.Start(); continue; }
                        _status.Text = "安装已停止";
                        // Re-enables input for another attempt; the finally block still deletes
                        // the temp directory.
                        _install.Enabled = _browse.Enabled = _path.Enabled = true;
                        return;
                    }
                }
                // Refresh repaints the full bar before the modal message box blocks painting.
                _progressTimer.Stop(); _progress.Value = _progress.Maximum; _status.Text = "安装完成"; _progress.Refresh();
                string message; MessageBoxIcon icon;
                // Checked in order: new driver, updated driver, driver warning, else plain
                // success.
                if (outcome.DriverStatus == "deployed")
                {
                    message = "PelviLin 和 Stars VR 驱动安装成功。现在可以启动 SteamVR。";
                    icon = MessageBoxIcon.Information;
                }
                else if (outcome.DriverStatus == "updated")
                {
                    message = "PelviLin 安装成功，Stars VR 驱动已更新，手柄绑定已保留。";
                    icon = MessageBoxIcon.Information;
                }
                else if (outcome.HasDriverWarning)
                {
                    message = "PelviLin 安装成功。\n\n" + outcome.DriverMessage;
                    icon = MessageBoxIcon.Warning;
                }
                else { message = "PelviLin 安装成功。"; icon = MessageBoxIcon.Information; }
                MessageBox.Show(this, message, "安装完成", MessageBoxButtons.OK, icon);
                Close();
            }
            catch (UpgradeCleanupException error) { _progressTimer.Stop(); MessageBox.Show(this, error.Message, "清理失败", MessageBoxButtons.OK, MessageBoxIcon.Error); Close(); }
            catch (Exception error) { _progressTimer.Stop(); _status.Text = "安装失败"; MessageBox.Show(this, error.Message, "PelviLin 安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error); _install.Enabled = _browse.Enabled = _path.Enabled = true; }
            finally { _progressTimer.Stop(); _installClock.Stop(); try { Directory.Delete(temporary, true); } catch { } }
        }

        /// <summary>
        /// BeginInvoke posts to the UI thread without blocking, so the worker goes straight on to
        /// the install.
        /// </summary>
        private void SetStatus(string value)
        {
            if (InvokeRequired) BeginInvoke((Action<string>)SetStatus, value);
            else _status.Text = value;
        }

        /// <summary>
        /// Clamps seconds to 0..60 and scales linearly to 0..850: 30 s gives 425, 90 s gives 850, a
        /// negative value gives 0.
        /// </summary>
        internal static int AnimatedProgress(double seconds)
        {
            return (int)(Math.Min(60.0, Math.Max(0.0, seconds)) * 850.0 / 60.0);
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Called before the try, so a failure here is not turned into the error dialog or exit
            // code 1.
            EmbeddedDependencies.Register();
            try
            {
                // Unknown arguments are ignored, and a value flag given last is skipped; a
                // non-numeric --parent-pid makes int.Parse throw, which ends in exit code 1.
                string installDir = null; bool quiet = false, noShortcut = false, uninstall = false, finish = false;
                int parentPid = 0;
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--quiet") quiet = true;
                    else if (args[i] == "--no-shortcut") noShortcut = true;
                    else if (args[i] == "--uninstall") uninstall = true;
                    else if (args[i] == "--finish-uninstall") finish = true;
                    else if (args[i] == "--parent-pid" && i + 1 < args.Length) parentPid = int.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
                    else if (args[i] == "--install-dir" && i + 1 < args.Length) installDir = args[++i];
                }
                // Checked before --uninstall, so the relaunched copy always takes this path.
                if (finish)
                {
                    if (string.IsNullOrWhiteSpace(installDir)) throw new ArgumentException("卸载缺少安装目录。");
                    Installer.FinishUninstall(installDir, parentPid); return 0;
                }
                if (uninstall)
                {
                    if (string.IsNullOrWhiteSpace(installDir)) installDir = Installer.DetectInstallDir();
                    if (string.IsNullOrWhiteSpace(installDir)) throw new InvalidDataException("未找到 PelviLin 安装目录。");
                    // --quiet skips confirmation; declining returns 0 without removing anything.
                    if (!quiet && MessageBox.Show("将删除 PelviLin 程序、许可证、身份、设置、日志、用户预设和缓存。是否继续？", "卸载 PelviLin", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return 0;
                    // The temp copy, not this executable, goes on to run FinishUninstall and is
                    // given this process's id.
                    string copy = Path.Combine(Path.GetTempPath(), "PelviLin-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                    File.Copy(Application.ExecutablePath, copy, true);
                    // The test hook adds --quiet; the directory is quoted because Arguments is one
                    // command-line string.
                    var psi = new ProcessStartInfo { FileName = copy, Arguments = "--finish-uninstall " + (InstallerTestHooks.Enabled("PELVILIN_TEST_SKIP_REGISTRY") ? "--quiet " : "") + "--install-dir " + QuoteArgument(installDir) + " --parent-pid " + Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture), UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
                    // If the launch throws or yields no process, the copy is deleted and the error
                    // rethrown to the outer handler.
                    try { using (var launched = Process.Start(psi)) { if (launched == null) throw new InvalidOperationException("无法启动临时 PelviLin 卸载进程。"); } }
                    catch { try { File.Delete(copy); } catch { } throw; }
                    // Returns at once without waiting for the copy to finish.
                    return 0;
                }
                // Install directory falls back from the flag, to a detected install, to the
                // default location.
                if (string.IsNullOrWhiteSpace(installDir)) installDir = Installer.DetectInstallDir();
                if (string.IsNullOrWhiteSpace(installDir)) installDir = Installer.DefaultInstallDir();
                string temporary = Path.Combine(Path.GetTempPath(), "PelviLin-setup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temporary);
                try
                {
                    if (quiet)
                    {
                        // Quiet mode passes a null artifact type and honours --no-shortcut; a
                        // driver warning goes to stderr but the exit code stays 0.
                        var outcome = Installer.InstallFromSetup(Application.ExecutablePath, temporary, null, installDir, !noShortcut, null, true);
                        if (outcome.HasDriverWarning) Console.Error.WriteLine(outcome.DriverMessage);
                        return 0;
                    }
                    // The manifest is read before any UI starts; the form later creates its own
                    // temp directory for the install itself.
                    var release = Installer.InspectSetup(Application.ExecutablePath, temporary);
                    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new InstallerForm(release, installDir)); return 0;
                }
                finally { try { Directory.Delete(temporary, true); } catch { } }
            }
            catch (Exception error)
            {
                // Scans the raw args because quiet is out of scope here; a "--quiet" anywhere,
                // even as a directory value, counts.
                if (Array.IndexOf(args, "--quiet") >= 0) Console.Error.WriteLine(InstallerTestHooks.Enabled("PELVILIN_TEST_VERBOSE_ERRORS") ? error.ToString() : error.Message);
                else MessageBox.Show(error.Message, "PelviLin 安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Quotes one argument by Windows command-line rules: backslashes stay literal except
        /// before a quote or the closing quote. For a\"b the slash before the quote is doubled and
        /// one more is added, giving "a\\\"b"; a trailing backslash in C:\x\ is doubled, giving
        /// "C:\x\\".
        /// </summary>
        internal static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { slashes++; continue; }
                builder.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                builder.Append(c);
                slashes = 0;
            }
            builder.Append('\\', slashes * 2).Append('"');
            return builder.ToString();
        }
    }
}
