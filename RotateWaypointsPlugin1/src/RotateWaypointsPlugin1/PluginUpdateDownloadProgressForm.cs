using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Progress window of the plug-in update. The update runs on a worker task, so every report is
    /// marshalled to the window's UI thread.
    /// </summary>
    internal sealed class PluginUpdateDownloadProgressForm : Form
    {
        private readonly Label _status;
        private readonly ProgressBar _bar;

        internal PluginUpdateDownloadProgressForm()
        {
            Text = "插件自动更新";
            Font = new Font("Microsoft YaHei UI", 9.0f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 96);
            _status = new Label { Left = 16, Top = 16, Width = 388, Height = 34, Text = "正在准备更新…" };
            _bar = new ProgressBar { Left = 16, Top = 58, Width = 388, Height = 20, Minimum = 0, Maximum = 100 };
            Controls.Add(_status);
            Controls.Add(_bar);
        }

        internal void Report(int percent, string text)
        {
            OnUi(delegate
            {
                _bar.Value = Math.Max(_bar.Minimum, Math.Min(_bar.Maximum, percent));
                if (text != null) _status.Text = text;
            });
        }

        /// <summary>The download fills 10–75 % of the bar; an unknown total shows the bytes only.</summary>
        internal void ReportDownload(long received, long total)
        {
            string mb = (received / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture);
            if (total > 0)
                Report(10 + (int)(65 * Math.Min(1.0, received / (double)total)), "正在下载安装器… " + mb + " / " + (total / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB");
            else
                Report(10, "正在下载安装器… " + mb + " MB");
        }

        internal void FailAndClose(string message)
        {
            OnUi(delegate
            {
                MessageBox.Show(this, message, "插件自动更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
            });
        }

        private void OnUi(Action action)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch { }
        }
    }
}
