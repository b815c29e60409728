using System;
using System.Drawing;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Modal sign-in dialog. The typed account and password go to the licence server through
    /// QuantumAuthClient; the server's answer is shown in the status line. DialogResult.OK only
    /// after the server accepted the sign-in.
    /// </summary>
    internal sealed class QuantumLoginForm : Form
    {
        private readonly TextBox _emailBox;
        private readonly TextBox _passwordBox;
        private readonly Button _loginButton;
        private readonly Button _cancelButton;
        private readonly Label _statusLabel;

        public QuantumLoginForm()
        {
            Text = "账号登录";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9.0f);
            ClientSize = new Size(380, 230);

            Controls.Add(new Label { Text = "账号（邮箱）", Left = 24, Top = 22, Width = 100, Height = 22 });
            _emailBox = new TextBox { Name = "emailBox", Left = 128, Top = 20, Width = 226 };
            Controls.Add(_emailBox);
            Controls.Add(new Label { Text = "密码", Left = 24, Top = 60, Width = 100, Height = 22 });
            _passwordBox = new TextBox { Name = "passwordBox", Left = 128, Top = 58, Width = 226, UseSystemPasswordChar = true };
            Controls.Add(_passwordBox);
            _statusLabel = new Label { Name = "statusLabel", Left = 24, Top = 96, Width = 330, Height = 72, ForeColor = Color.FromArgb(180, 40, 40) };
            Controls.Add(_statusLabel);
            _loginButton = new Button { Name = "loginButton", Text = "登录", Left = 168, Top = 180, Width = 88, Height = 30 };
            _cancelButton = new Button { Name = "cancelButton", Text = "取消", Left = 266, Top = 180, Width = 88, Height = 30, DialogResult = DialogResult.Cancel };
            Controls.Add(_loginButton);
            Controls.Add(_cancelButton);
            AcceptButton = _loginButton;
            CancelButton = _cancelButton;
            _loginButton.Click += OnLoginClick;
        }

        private async void OnLoginClick(object sender, EventArgs e)
        {
            _loginButton.Enabled = false;
            _statusLabel.ForeColor = Color.DimGray;
            _statusLabel.Text = "正在登录…";
            QuantumAuthClient.AuthResult result;
            try
            {
                result = await QuantumAuthClient.LoginAsync(_emailBox.Text, _passwordBox.Text);
            }
            catch (Exception ex)
            {
                result = new QuantumAuthClient.AuthResult { Message = "登录失败：" + ex.Message };
            }
            if (IsDisposed) return;
            _passwordBox.Text = string.Empty;
            _loginButton.Enabled = true;
            _statusLabel.ForeColor = result.Ok ? Color.FromArgb(30, 120, 60) : Color.FromArgb(180, 40, 40);
            _statusLabel.Text = result.Message;
            if (result.Ok)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
