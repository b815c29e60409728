/*
 * Shows a warning dialog that the user can silence for 24 hours, keeping the silence deadline as
 * UTC ticks in a small text file. ShowWarningWithDailySuppress first asks ShouldSuppress, which
 * reads the stored deadline and deletes the file once it has passed. Otherwise it moves to the UI
 * thread if needed and shows DailySuppressNoticeForm. When the user closes that form with the
 * ignore button, SuppressForStrict24Hours writes a new deadline of now plus 24 hours. Every file
 * read, write and delete takes the same lock, and read or dialog failures lead to the warning
 * being shown rather than hidden.
 */
using MissionPlanner;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    internal static class QuantumPopupSuppressor
    {
        /// <summary>
        /// Lock shared by the read, write and clear helpers so concurrent callers in this process
        /// don't interleave access to the store file.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private const int SuppressHours = 24;

        /// <summary>
        /// Returns true only while a stored deadline for key lies in the future. A blank key,
        /// missing file, missing entry, unparsable value or any exception gives false. Example: a
        /// stored value of now plus 1 hour gives true; a value of now minus 1 second gives false
        /// and removes the file.
        /// </summary>
        public static bool ShouldSuppress(string key)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(key))
                    return false;

                long untilTicks;
                if (!TryReadSuppressUntilTicks(key, out untilTicks))
                    return false;

                // Compared against UTC ticks, matching the UTC deadline written by
                // SuppressForStrict24Hours, so a change of local time zone doesn't move the
                // deadline.
                long nowTicks = DateTime.UtcNow.Ticks;
                if (untilTicks > nowTicks)
                    return true;

                // 已超过 24 小时，清掉旧记录。
                ClearSuppress(key);
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shows the warning unless key is currently suppressed; the ignore button starts a fresh
        /// 24-hour suppression. It may be called from a background thread.
        /// </summary>
        public static void ShowWarningWithDailySuppress(
            IWin32Window owner,
            string message,
            string caption,
            string key,
            MessageBoxIcon icon)
        {
            if (ShouldSuppress(key))
                return;

            // 该提示可能由后台调度线程触发；如果是 WinForms 控件，
            // 统一切回该控件/主窗体所属的 UI 线程显示，避免跨线程操作异常。
            try
            {
                Control invokeOwner = owner as Control;
                // Falls back to the main window when owner is not a control or has no handle yet,
                // because Invoke needs a control whose handle exists.
                if ((invokeOwner == null || !invokeOwner.IsHandleCreated) && MainV2.instance != null)
                    invokeOwner = MainV2.instance;

                if (invokeOwner != null && invokeOwner.IsHandleCreated && invokeOwner.InvokeRequired)
                {
                    // Invoke blocks this thread until the dialog is closed on the UI thread. The
                    // nested call runs there with InvokeRequired false, checks suppression again
                    // and shows the dialog, owned by the control's form when it has one.
                    invokeOwner.Invoke((Action)delegate
                    {
                        IWin32Window uiOwner = invokeOwner.FindForm();
                        ShowWarningWithDailySuppress(uiOwner ?? owner, message, caption, key, icon);
                    });
                    return;
                }
            }
            catch
            {
                // 如果 owner 已释放或不是控件，继续尝试作为普通窗口显示。
            }

            DialogResult result;
            try
            {
                using (DailySuppressNoticeForm form = new DailySuppressNoticeForm(message, caption, icon))
                {
                    // ShowDialog blocks until the form closes; only the ignore button returns
                    // Ignore, while OK, Enter, Escape and the close box do not.
                    result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
                }
            }
            catch
            {
                // 兜底：若自定义窗体创建失败，仍然弹出原始提示，保证授权提示不会消失。
                MessageBox.Show(owner, message, caption, MessageBoxButtons.OK, icon);
                // The plain message box has no ignore choice, so this path never records a
                // suppression.
                return;
            }

            if (result == DialogResult.Ignore)
                SuppressForStrict24Hours(key);
        }

        /// <summary>
        /// Stores a deadline of now plus SuppressHours in UTC. For example, ignoring at 10:00 UTC
        /// suppresses until 10:00 UTC the next day. Blank keys and write errors are skipped
        /// silently, so the warning simply shows again next time.
        /// </summary>
        private static void SuppressForStrict24Hours(string key)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(key))
                    return;

                long untilTicks = DateTime.UtcNow.AddHours(SuppressHours).Ticks;
                WriteSuppressUntilTicks(key, untilTicks);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Store file path: a fixed subfolder of the per-user local application data folder, or of
        /// the application base directory when that folder can't be resolved.
        /// </summary>
        private static string StorePath
        {
            get
            {
                string baseDir;
                try
                {
                    baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }
                catch
                {
                    baseDir = null;
                }

                if (string.IsNullOrWhiteSpace(baseDir))
                    baseDir = AppDomain.CurrentDomain.BaseDirectory;

                return Path.Combine(baseDir, "RotateWaypointsPlugin1", "auth_popup_suppress.txt");
            }
        }

        /// <summary>
        /// Scans key=value lines and uses the first line whose key matches ignoring case and
        /// surrounding spaces. Lines with no '=' or starting with '=' are skipped. The result is
        /// the TryParse result for that value, so a garbled number gives false with untilTicks 0.
        /// Read exceptions propagate to ShouldSuppress, which turns them into false.
        /// </summary>
        private static bool TryReadSuppressUntilTicks(string key, out long untilTicks)
        {
            untilTicks = 0;
            lock (SyncRoot)
            {
                string path = StorePath;
                if (!File.Exists(path))
                    return false;

                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string raw in lines)
                {
                    string line = raw ?? "";
                    int idx = line.IndexOf('=');
                    if (idx <= 0)
                        continue;

                    string itemKey = line.Substring(0, idx).Trim();
                    if (!string.Equals(itemKey, key, StringComparison.OrdinalIgnoreCase))
                        continue;

                    string value = line.Substring(idx + 1).Trim();
                    return long.TryParse(value, out untilTicks);
                }

                return false;
            }
        }

        /// <summary>
        /// Creates the folder if needed, then replaces the whole file with one line for this key,
        /// so an entry stored for any other key is dropped. The key is trimmed, matching the
        /// trimming done when reading.
        /// </summary>
        private static void WriteSuppressUntilTicks(string key, long untilTicks)
        {
            lock (SyncRoot)
            {
                string path = StorePath;
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // 只为当前 key 写一行，保持文件简洁。
                string line = key.Trim() + "=" + untilTicks.ToString(CultureInfo.InvariantCulture);
                File.WriteAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Deletes the whole store file rather than one entry, whatever the key; because writes
        /// leave a single line, this removes the expired record. If the delete fails, the stale
        /// entry stays and is retried on the next check.
        /// </summary>
        private static void ClearSuppress(string key)
        {
            lock (SyncRoot)
            {
                string path = StorePath;
                if (!File.Exists(path))
                    return;

                // 简单实现：过期后删除文件，避免留下无效记录。
                try
                {
                    File.Delete(path);
                }
                catch
                {
                    // ignore
                }
            }
        }

        // 自绘提示窗口，避免使用 WinForms 默认 8.25pt 字体；标题仍保留为“提示”。
        private sealed class DailySuppressNoticeForm : Form
        {
            /// <summary>
            /// Builds a fixed-size dialog on a two-column, three-row table. The top row holds the
            /// icon and the read-only, scrollable message. The note and the buttons sit below the
            /// message column. A blank caption or message gets a default text.
            /// </summary>
            public DailySuppressNoticeForm(string message, string caption, MessageBoxIcon icon)
            {
                Text = string.IsNullOrWhiteSpace(caption) ? "提示" : caption;
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                // 满足需求：初始宽度不小于 520，高度不小于 300。
                Width = 520;
                Height = 300;
                BackColor = Color.White;
                Font = new Font("Microsoft YaHei UI", 9.0f);

                TableLayoutPanel root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.ColumnCount = 2;
                root.RowCount = 3;
                root.Padding = new Padding(16);
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // 明确行高，保证按钮行不会被挤压显示不完整。
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                // The first row takes whatever height remains, after a 34-pixel note row and a
                // 46-pixel button row.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));

                PictureBox iconBox = new PictureBox();
                iconBox.Width = 32;
                iconBox.Height = 32;
                iconBox.Margin = new Padding(0, 3, 10, 0);
                iconBox.SizeMode = PictureBoxSizeMode.CenterImage;
                iconBox.Image = GetIconBitmap(icon);

                TextBox body = new TextBox();
                body.Multiline = true;
                body.ReadOnly = true;
                body.ScrollBars = ScrollBars.Vertical;
                body.BorderStyle = BorderStyle.None;
                body.BackColor = Color.White;
                body.Dock = DockStyle.Fill;
                body.Text = string.IsNullOrWhiteSpace(message) ? "当前无法连接服务器，请联网后重新校验授权。" : message;

                Label note = new Label();
                note.Text = "点击“今日不弹出”后，将从现在开始严格 24 小时内不再弹出此类离线/联网校验提示。";
                note.AutoSize = false;
                note.Dock = DockStyle.Fill;
                note.TextAlign = ContentAlignment.MiddleLeft;
                note.ForeColor = Color.FromArgb(96, 96, 96);

                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Fill;
                // Right-to-left flow puts the first-added OK button at the right edge, with the
                // ignore button to its left.
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.Padding = new Padding(0, 8, 0, 0);

                Button ok = new Button();
                ok.Text = "确定";
                ok.Width = 88;
                ok.Height = 30;
                ok.DialogResult = DialogResult.OK;

                Button ignore = new Button();
                ignore.Text = "今日不弹出";
                ignore.Width = 112;
                ignore.Height = 30;
                ignore.DialogResult = DialogResult.Ignore;
                ignore.Margin = new Padding(8, 0, 0, 0);

                buttons.Controls.Add(ok);
                buttons.Controls.Add(ignore);

                root.Controls.Add(iconBox, 0, 0);
                root.Controls.Add(body, 1, 0);
                root.Controls.Add(note, 1, 1);
                root.Controls.Add(buttons, 1, 2);

                Controls.Add(root);
                AcceptButton = ok;
                // Enter and Escape both close with OK, so keyboard dismissal never starts a
                // suppression.
                CancelButton = ok;
            }

            /// <summary>
            /// Maps the message box icon to a system icon, treating None and any other unlisted
            /// value as Information. It returns null on failure, which leaves the picture box
            /// empty.
            /// </summary>
            private static Bitmap GetIconBitmap(MessageBoxIcon icon)
            {
                try
                {
                    Icon systemIcon;
                    switch (icon)
                    {
                        case MessageBoxIcon.Error:
                            systemIcon = SystemIcons.Error;
                            break;
                        case MessageBoxIcon.Warning:
                            systemIcon = SystemIcons.Warning;
                            break;
                        case MessageBoxIcon.Question:
                            systemIcon = SystemIcons.Question;
                            break;
                        default:
                            systemIcon = SystemIcons.Information;
                            break;
                    }

                    return systemIcon.ToBitmap();
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
