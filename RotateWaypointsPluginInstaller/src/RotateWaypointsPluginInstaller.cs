/*
 * Installs a plugin into a directory that holds MissionPlanner.exe, through a small WinForms
 * dialog driven by command-line options. Main parses the arguments into InstallerStartupOptions,
 * passes them to InstallerForm, and returns the form's ExitCode once the window closes. The form
 * copies the directory into a text box, validates it, and runs InstallerEngine.Install on a worker
 * task, then shows the returned InstallResult on the UI thread. In auto-update mode, input is
 * disabled once the form is shown. InstallerUpdateSession.WaitForOriginalMissionPlannerExit runs
 * off the UI thread, the install follows without prompts, WriteSuccess or WriteFailure records the
 * outcome, and the form closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RotateWaypointsPluginInstaller
{
    /// <summary>
    /// Option bag filled only by Parse. Any option that is absent keeps its default: null for
    /// strings, false, or 0.
    /// </summary>
    internal sealed class InstallerStartupOptions
    {
        internal string MissionPlannerDirectory;
        internal bool AutoUpdate;
        internal string FromVersion;
        internal string ToVersion;
        internal int WaitPid;
        /// <summary>
        /// Parsed with long.TryParse, so a missing or non-numeric value leaves 0.
        /// </summary>
        internal long WaitStartTicks;
        internal string PackageSha256;
        internal string SafeVersionFile;
        internal string SafePackageShaFile;
        internal string ResultFile;

        /// <summary>
        /// Scans the arguments once, left to right, and matches flag names without regard to case.
        /// Unknown tokens are skipped. A repeated flag overwrites the earlier value. A null array
        /// gives all defaults, and a null element is treated as an empty string. For example,
        /// ["--mp-dir", "D:\MP", "--wait-pid=42", "--auto-update"] sets MissionPlannerDirectory to
        /// "D:\MP", WaitPid to 42 and AutoUpdate to true.
        /// </summary>
        internal static InstallerStartupOptions Parse(string[] args)
        {
            InstallerStartupOptions options = new InstallerStartupOptions();
            if (args == null)
            {
                return options;
            }

            for (int index = 0; index < args.Length; index++)
            {
                string current = args[index] ?? string.Empty;
                string value;
                if (string.Equals(current, "--auto-update", StringComparison.OrdinalIgnoreCase))
                {
                    options.AutoUpdate = true;
                }
                else if (TryReadValue(args, ref index, current, "--mp-dir", out value))
                {
                    options.MissionPlannerDirectory = value;
                }
                else if (TryReadValue(args, ref index, current, "--from-version", out value))
                {
                    options.FromVersion = value;
                }
                else if (TryReadValue(args, ref index, current, "--to-version", out value))
                {
                    options.ToVersion = value;
                }
                else if (TryReadValue(args, ref index, current, "--wait-pid", out value))
                {
                    // int.TryParse writes 0 when it fails. "--wait-pid=abc", or the flag with no
                    // value after it, both leave WaitPid at 0.
                    int.TryParse(value, out options.WaitPid);
                }
                else if (TryReadValue(args, ref index, current, "--wait-start-ticks", out value))
                {
                    long.TryParse(value, out options.WaitStartTicks);
                }
                else if (TryReadValue(args, ref index, current, "--package-sha256", out value))
                {
                    options.PackageSha256 = value;
                }
                else if (TryReadValue(args, ref index, current, "--safe-version-file", out value))
                {
                    options.SafeVersionFile = value;
                }
                else if (TryReadValue(args, ref index, current, "--safe-package-sha-file", out value))
                {
                    options.SafePackageShaFile = value;
                }
                else if (TryReadValue(args, ref index, current, "--result-file", out value))
                {
                    options.ResultFile = value;
                }
            }

            return options;
        }

        /// <summary>
        /// Accepts both the "name=value" and the "name value" forms. Returns true whenever the
        /// token names this flag, even when no value follows. In that case value stays null and the
        /// caller stores null.
        /// </summary>
        private static bool TryReadValue(string[] args, ref int index, string current, string name, out string value)
        {
            value = null;
            // Matching on name plus "=" keeps a longer flag that merely starts with the same text
            // from being taken as this one.
            string inline = name + "=";
            if (current.StartsWith(inline, StringComparison.OrdinalIgnoreCase))
            {
                // The inline value is trimmed, so "--to-version= 2.1 " yields "2.1".
                value = current.Substring(inline.Length).Trim();
                return true;
            }

            if (!string.Equals(current, name, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The flag is the last argument, so there is nothing to consume. This still counts as
            // a match with a null value.
            if (index + 1 >= args.Length)
            {
                return true;
            }

            // The next token is taken as the value whatever it looks like, even if it begins with
            // "--".
            index++;
            value = (args[index] ?? string.Empty).Trim();
            return true;
        }
    }

    internal static class Program
    {
        /// <summary>
        /// WinForms and the folder browser dialog need a single-threaded apartment on the main
        /// thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            InstallerStartupOptions options = InstallerStartupOptions.Parse(args);
            using (InstallerForm form = new InstallerForm(options))
            {
                Application.Run(form);
                // Application.Run returns only after the form closes, so this reads the final
                // outcome: 0 after a successful install, otherwise 1.
                return form.ExitCode;
            }
        }
    }

    internal sealed class InstallerForm : Form
    {
        private readonly TextBox _pathBox;
        private readonly Button _browseButton;
        private readonly Button _installButton;
        private readonly Button _launchButton;
        private readonly Label _statusLabel;
        private readonly ProgressBar _progress;
        private readonly Label _detailLabel;
        /// <summary>
        /// Set only after a successful install. LaunchButton_Click does nothing while it is empty.
        /// </summary>
        private string _installedMpDirectory;
        private readonly InstallerStartupOptions _startupOptions;
        /// <summary>
        /// Guards the automatic update so it starts at most once, even if the Shown handler runs
        /// again.
        /// </summary>
        private bool _autoInstallStarted;

        internal int ExitCode
        {
            get;
            private set;
        }

        /// <summary>
        /// A null argument is replaced by default options, so later code reads _startupOptions
        /// without null checks.
        /// </summary>
        internal InstallerForm(InstallerStartupOptions startupOptions)
        {
            _startupOptions = startupOptions ?? new InstallerStartupOptions();
            // Starts as failure. Closing the window, or any early exit before a successful
            // install, therefore reports 1.
            ExitCode = 1;
            // Title, heading and subtitle texts all depend on AutoUpdate. The layout uses fixed
            // pixel positions inside a 700 by 365 client area.
            Text = _startupOptions.AutoUpdate
                ? "航点工具插件更新"
                : "航点工具插件安装器";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ClientSize = new Size(700, 365);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            Label title = new Label
            {
                AutoSize = false,
                Location = new Point(30, 24),
                Size = new Size(640, 36),
                Font = new Font("Microsoft YaHei UI", 17F, FontStyle.Bold, GraphicsUnit.Point),
                Text = _startupOptions.AutoUpdate
                    ? "正在更新 Rotate Waypoints Plugin"
                    : "Rotate Waypoints Plugin 安装器"
            };
            Controls.Add(title);

            Label subtitle = new Label
            {
                AutoSize = false,
                Location = new Point(32, 64),
                Size = new Size(630, 42),
                ForeColor = Color.DimGray,
                Text = _startupOptions.AutoUpdate
                    ? "更新程序会一次性更新插件、版本指定器和授权安全组件，并保留现有授权。\r\n更新过程中不会使用“只替换一个 DLL”的旧方式。"
                    : "请选择 Mission Planner 主程序所在目录。安装器会一次性安装插件、版本指定器和授权安全组件。\r\n安装完成后无需再让插件从 AppData 临时释放安全程序。"
            };
            Controls.Add(subtitle);

            Label pathLabel = new Label
            {
                AutoSize = true,
                Location = new Point(32, 126),
                Text = "Mission Planner 安装目录："
            };
            Controls.Add(pathLabel);

            _pathBox = new TextBox
            {
                Location = new Point(35, 151),
                Size = new Size(518, 27)
            };
            Controls.Add(_pathBox);

            _browseButton = new Button
            {
                Location = new Point(566, 149),
                Size = new Size(100, 31),
                Text = "浏览..."
            };
            _browseButton.Click += BrowseButton_Click;
            Controls.Add(_browseButton);

            _statusLabel = new Label
            {
                AutoSize = false,
                Location = new Point(35, 201),
                Size = new Size(630, 25),
                Text = "请选择 Mission Planner 目录。",
                ForeColor = Color.FromArgb(70, 70, 70)
            };
            Controls.Add(_statusLabel);

            _progress = new ProgressBar
            {
                Location = new Point(35, 232),
                Size = new Size(630, 18),
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };
            Controls.Add(_progress);

            _detailLabel = new Label
            {
                AutoSize = false,
                Location = new Point(35, 261),
                Size = new Size(630, 44),
                ForeColor = Color.DimGray,
                Text = "安装内容：插件 + 版本指定器 + 授权安全组件\r\n位置：<Mission Planner>\\plugins\\"
            };
            Controls.Add(_detailLabel);

            _installButton = new Button
            {
                Location = new Point(430, 315),
                Size = new Size(112, 34),
                Text = "开始安装",
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold, GraphicsUnit.Point)
            };
            _installButton.Click += InstallButton_Click;
            Controls.Add(_installButton);

            _launchButton = new Button
            {
                Location = new Point(554, 315),
                Size = new Size(112, 34),
                Text = "启动 MP",
                Enabled = false
            };
            _launchButton.Click += LaunchButton_Click;
            Controls.Add(_launchButton);
            // The update is started from Shown rather than from the constructor, so the window is
            // already visible when the work begins.
            Shown += InstallerForm_Shown;
        }

        private void InstallerForm_Shown(object sender, EventArgs e)
        {
            // A directory given on the command line takes priority over auto-discovery.
            if (!string.IsNullOrWhiteSpace(_startupOptions.MissionPlannerDirectory))
            {
                _pathBox.Text = _startupOptions.MissionPlannerDirectory;
                _statusLabel.Text = _startupOptions.AutoUpdate
                    ? "已接收到 Mission Planner 更新目标，正在准备完整更新。"
                    : "已指定 Mission Planner 目录。";
            }
            else
            {
                // Only the first candidate is used, because of the break. An empty sequence leaves
                // the box and the status text unchanged.
                foreach (string candidate in InstallerEngine.FindLikelyMissionPlannerDirectories())
                {
                    _pathBox.Text = candidate;
                    _statusLabel.Text = "已自动发现 Mission Planner。请确认路径后开始安装。";
                    break;
                }
            }

            // Locks the inputs and hides both buttons, so the user cannot change the path or start
            // a second install during an update.
            if (_startupOptions.AutoUpdate && !_autoInstallStarted)
            {
                _autoInstallStarted = true;
                _browseButton.Enabled = false;
                _pathBox.Enabled = false;
                _installButton.Visible = false;
                _launchButton.Visible = false;
                // BeginInvoke queues the update on the UI thread to run after this handler
                // returns, so the form can finish showing first.
                BeginInvoke(new Action(BeginAutomaticUpdate));
            }
        }

        /// <summary>
        /// Runs on the UI thread. Only the wait runs on a worker task, so controls are touched only
        /// after the await. The lambda turns the boolean result into null on success or into the
        /// wait's message on failure.
        /// </summary>
        private async void BeginAutomaticUpdate()
        {
            _statusLabel.Text = "正在等待 Mission Planner 正常关闭…";
            _progress.Style = ProgressBarStyle.Marquee;
            _progress.MarqueeAnimationSpeed = 28;

            string waitFailure = await Task.Run<string>(delegate
            {
                string message;
                return InstallerUpdateSession.WaitForOriginalMissionPlannerExit(
                    _startupOptions,
                    out message
                ) ? null : message;
            });

            // On a failed wait the marquee is stopped, the failure is recorded for the caller
            // through WriteFailure, and a warning is shown. The form then closes with ExitCode
            // still 1, and no install is tried.
            if (!string.IsNullOrWhiteSpace(waitFailure))
            {
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.MarqueeAnimationSpeed = 0;
                _progress.Value = 0;
                ExitCode = 1;
                InstallerUpdateSession.WriteFailure(_startupOptions, waitFailure);
                MessageBox.Show(
                    this,
                    waitFailure,
                    "更新已取消",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                Close();
                return;
            }

            // Passing true skips the reinstall prompt and closes the form when the install
            // finishes.
            InstallSelectedDirectory(true);
        }

        /// <summary>
        /// The dialog opens at the typed path only if that directory exists. The status shows a
        /// validation result, but InstallSelectedDirectory validates again before it installs.
        /// </summary>
        private void BrowseButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "请选择 MissionPlanner.exe 所在目录";
                dialog.ShowNewFolderButton = false;
                if (Directory.Exists(_pathBox.Text))
                {
                    dialog.SelectedPath = _pathBox.Text;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _pathBox.Text = dialog.SelectedPath;
                    string message;
                    _statusLabel.Text = InstallerEngine.ValidateMissionPlannerDirectory(dialog.SelectedPath, out message)
                        ? "已找到 MissionPlanner.exe，可以安装。"
                        : message;
                }
            }
        }

        private void InstallButton_Click(object sender, EventArgs e)
        {
            InstallSelectedDirectory(false);
        }

        /// <summary>
        /// Shared by the manual button and the automatic update. automaticUpdate removes the
        /// reinstall prompt, writes the result through InstallerUpdateSession, and closes the form
        /// at the end.
        /// </summary>
        private async void InstallSelectedDirectory(bool automaticUpdate)
        {
            string validationMessage;
            if (!InstallerEngine.ValidateMissionPlannerDirectory(_pathBox.Text, out validationMessage))
            {
                MessageBox.Show(this, validationMessage, "路径无效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // In update mode there is no user to correct the path, so the form closes with
                // ExitCode 1.
                if (automaticUpdate)
                {
                    Close();
                }
                return;
            }

            string destDllPath = Path.Combine(_pathBox.Text.Trim(), "plugins", "RotateWaypointsPlugin1.dll");
            // An existing plugin DLL is asked about only in manual mode. Any answer other than Yes
            // returns before anything is changed.
            if (!automaticUpdate && File.Exists(destDllPath))
            {
                DialogResult result = MessageBox.Show(
                    this,
                    "检测到该 Mission Planner 已安装航点工具。\r\n\r\n继续将执行“修复/重新安装”，统一替换插件、版本指定器和授权安全组件。\r\n不会删除现有授权文件。是否继续？",
                    "检测到已安装插件",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                );
                if (result != DialogResult.Yes)
                {
                    return;
                }
            }

            SetBusy(true);
            _statusLabel.Text = automaticUpdate ? "正在安装完整更新，请稍候..." : "正在安装，请稍候...";
            _progress.Style = ProgressBarStyle.Marquee;
            _progress.MarqueeAnimationSpeed = 28;

            // The trimmed path is copied into a local before Task.Run, so the worker never reads
            // the TextBox from another thread.
            string selectedDirectory = _pathBox.Text.Trim();
            InstallResult result2 = await Task.Run(() => InstallerEngine.Install(selectedDirectory));

            _progress.Style = ProgressBarStyle.Continuous;
            _progress.MarqueeAnimationSpeed = 0;
            // No percentage is reported during the install. The bar shows a marquee while busy and
            // then jumps to 100 on success or to 0 on failure.
            _progress.Value = result2.Success ? 100 : 0;
            SetBusy(false);

            if (result2.Success)
            {
                // The only place ExitCode becomes 0.
                ExitCode = 0;
                // Stores the trimmed directory that was actually installed, which enables the
                // launch button. Later edits to the text box do not change it.
                _installedMpDirectory = selectedDirectory;
                _launchButton.Enabled = true;
                _statusLabel.Text = automaticUpdate ? "完整更新安装完成。" : result2.Message;
                _statusLabel.ForeColor = Color.FromArgb(0, 110, 55);
                // Builds three lines from the result. The hash goes through ShortHash so a full
                // SHA-256 string does not overflow the label.
                _detailLabel.Text =
                    "插件：" + result2.InstalledDllPath + "\r\n" +
                    "安全/更新组件：" + result2.InstalledRuntimeDirectory +
                    "（" + result2.InstalledRuntimeComponentCount + " 个）\r\n" +
                    "插件版本：" + result2.PluginVersion + "    SHA-256：" + ShortHash(result2.InstalledSha256);
                // In update mode the success result and the installed version are written first.
                // After a 350 ms pause and the confirmation box, the form closes. In manual mode
                // the form stays open so the launch button can be used.
                if (automaticUpdate)
                {
                    InstallerUpdateSession.WriteSuccess(
                        _startupOptions,
                        result2.PluginVersion
                    );
                    _statusLabel.Text = "更新完成。";
                    await Task.Delay(350);
                    MessageBox.Show(
                        this,
                        "完整更新已经安装完成，现有授权已保留。\r\n\r\n请重新打开 Mission Planner。",
                        "更新完成",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                    Close();
                    return;
                }

                MessageBox.Show(
                    this,
                    "安装完成。\r\n\r\n" +
                    "插件、版本指定器和授权安全组件已经一次性安装完成。\r\n" +
                    "安全/更新组件数量：" + result2.InstalledRuntimeComponentCount + "\r\n" +
                    "插件版本：" + result2.PluginVersion + "\r\n\r\n" +
                    "如果使用 1.3.77，直接启动即可；其他版本首次使用时按提示选择 Mission Planner 版本。",
                    "安装完成",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
            else
            {
                // Failure keeps ExitCode at 1 and shows the engine's message both in the detail
                // label and in an error box.
                ExitCode = 1;
                _statusLabel.Text = automaticUpdate ? "更新安装失败。" : "安装失败。";
                _statusLabel.ForeColor = Color.Firebrick;
                _detailLabel.Text = result2.Message;
                if (automaticUpdate)
                {
                    InstallerUpdateSession.WriteFailure(_startupOptions, result2.Message);
                }
                MessageBox.Show(
                    this,
                    result2.Message,
                    automaticUpdate ? "更新失败" : "安装失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );

                // Only update mode closes on failure. The manual dialog stays open so the user can
                // change the path and try again.
                if (automaticUpdate)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Launches from the directory recorded by the last successful install, not from the text
        /// box. It checks that the executable still exists, because the form can stay open long
        /// after the install.
        /// </summary>
        private void LaunchButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_installedMpDirectory))
                {
                    return;
                }

                string exePath = Path.Combine(_installedMpDirectory, "MissionPlanner.exe");
                if (!File.Exists(exePath))
                {
                    MessageBox.Show(this, "MissionPlanner.exe 已不存在。", "无法启动", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = exePath;
                info.WorkingDirectory = _installedMpDirectory;
                // Shell execution starts the program as a separate process, with its own folder as
                // the working directory. Any exception is shown in a message box instead of being
                // thrown.
                info.UseShellExecute = true;
                Process.Start(info);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "启动 Mission Planner 失败：" + ex.Message, "无法启动", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Turning busy on also disables launch. Turning it off does not enable launch again, which
        /// the success path does itself right after this call.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _installButton.Enabled = !busy;
            _browseButton.Enabled = !busy;
            _pathBox.Enabled = !busy;
            if (busy)
            {
                _launchButton.Enabled = false;
            }
        }

        /// <summary>
        /// Blank input gives a placeholder text. Strings of up to 20 characters are returned
        /// unchanged. A 64-character hex digest returns its first 20 characters followed by "...".
        /// </summary>
        private static string ShortHash(string hash)
        {
            if (string.IsNullOrWhiteSpace(hash))
            {
                return "未知";
            }
            if (hash.Length <= 20)
            {
                return hash;
            }
            return hash.Substring(0, 20) + "...";
        }
    }

    /// <summary>
    /// Filled by InstallerEngine.Install and read on the UI thread. Success picks the branch, and
    /// Message is shown on failure and in the manual success status. The path, version, hash and
    /// component count fields feed the detail label and the completion box.
    /// </summary>
    internal sealed class InstallResult
    {
        internal bool Success { get; set; }
        internal string Message { get; set; }
        internal string InstalledDllPath { get; set; }
        internal string InstalledSha256 { get; set; }
        internal string PluginVersion { get; set; }
        internal string InstalledSelectorPath { get; set; }
        internal string InstalledRuntimeDirectory { get; set; }
        internal int InstalledRuntimeComponentCount { get; set; }
    }

}
