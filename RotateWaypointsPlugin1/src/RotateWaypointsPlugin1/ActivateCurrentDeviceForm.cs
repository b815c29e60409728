using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// "激活本设备": asks the licence server to bind this device to the signed-in account; on
    /// success the signed licence for this device is fetched, which is what unlocks.
    /// </summary>
    internal sealed class ActivateCurrentDeviceForm : Form
    {
        private readonly Button _activateButton;
        private readonly Label _statusLabel;

        public ActivateCurrentDeviceForm()
        {
            Text = "激活本设备";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9.0f);
            ClientSize = new Size(420, 210);
            string device = SaLicenseClient.GetRequestDeviceOrEmpty();
            Controls.Add(new Label
            {
                Left = 24, Top = 20, Width = 372, Height = 60,
                Text = "将当前电脑绑定到已登录账号。激活会占用一个授权设备名额。\r\n设备标识：" +
                    (string.IsNullOrWhiteSpace(device) ? "暂时无法读取" : SaBinaryBlackBoxLog.Fingerprint(device))
            });
            _statusLabel = new Label { Name = "statusLabel", Left = 24, Top = 86, Width = 372, Height = 64 };
            Controls.Add(_statusLabel);
            _activateButton = new Button { Name = "activateButton", Text = "激活本设备", Left = 206, Top = 160, Width = 100, Height = 30 };
            Button close = new Button { Text = "关闭", Left = 316, Top = 160, Width = 80, Height = 30, DialogResult = DialogResult.Cancel };
            Controls.Add(_activateButton);
            Controls.Add(close);
            CancelButton = close;
            _activateButton.Click += OnActivateClick;
        }

        private async void OnActivateClick(object sender, EventArgs e)
        {
            _activateButton.Enabled = false;
            _statusLabel.Text = "正在激活…";
            QuantumAuthClient.AuthResult result = await QuantumAuthClient.PostDeviceRequestAsync("/api/device/activate", new Dictionary<string, object>());
            if (IsDisposed) return;
            _activateButton.Enabled = true;
            _statusLabel.Text = result.Message;
            if (result.Ok) DialogResult = DialogResult.OK;
        }
    }
}
