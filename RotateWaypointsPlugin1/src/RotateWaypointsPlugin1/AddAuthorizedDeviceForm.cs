using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// "增加授权设备": shows the account's bound and allowed device counts and sends a request
    /// for more device slots to the licence server; its answer is shown as it comes.
    /// </summary>
    internal sealed class AddAuthorizedDeviceForm : Form
    {
        private readonly NumericUpDown _countBox;
        private readonly Button _requestButton;
        private readonly Label _statusLabel;

        public AddAuthorizedDeviceForm(IWin32Window owner, int activeDevices, int maxDevices)
        {
            Text = "增加授权设备";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9.0f);
            ClientSize = new Size(420, 220);
            Controls.Add(new Label
            {
                Left = 24, Top = 20, Width = 372, Height = 44,
                Text = "当前已绑定设备：" + activeDevices.ToString(CultureInfo.InvariantCulture) + " 台\r\n授权设备上限：" + maxDevices.ToString(CultureInfo.InvariantCulture) + " 台"
            });
            Controls.Add(new Label { Text = "增加数量", Left = 24, Top = 74, Width = 80, Height = 22 });
            _countBox = new NumericUpDown { Name = "countBox", Left = 110, Top = 72, Width = 80, Minimum = 1, Maximum = 50, Value = 1 };
            Controls.Add(_countBox);
            _statusLabel = new Label { Name = "statusLabel", Left = 24, Top = 106, Width = 372, Height = 60 };
            Controls.Add(_statusLabel);
            _requestButton = new Button { Name = "requestButton", Text = "提交申请", Left = 206, Top = 172, Width = 100, Height = 30 };
            Button close = new Button { Text = "关闭", Left = 316, Top = 172, Width = 80, Height = 30, DialogResult = DialogResult.Cancel };
            Controls.Add(_requestButton);
            Controls.Add(close);
            CancelButton = close;
            _requestButton.Click += OnRequestClick;
        }

        private async void OnRequestClick(object sender, EventArgs e)
        {
            _requestButton.Enabled = false;
            _statusLabel.Text = "正在提交…";
            QuantumAuthClient.AuthResult result = await QuantumAuthClient.PostDeviceRequestAsync("/api/device/slots/request",
                new Dictionary<string, object> { { "count", (int)_countBox.Value } });
            if (IsDisposed) return;
            _requestButton.Enabled = true;
            _statusLabel.Text = result.Message;
        }
    }
}
