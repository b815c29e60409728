using System;
using System.Drawing;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// 快捷键设置：列出 SaShortcutManager 中登记的全部功能，可修改、清除或恢复默认。
    /// Every change goes through SaShortcutManager, which saves it and applies it at once.
    /// </summary>
    internal sealed class SaShortcutSettingsForm : Form
    {
        private readonly ListView _list;
        private readonly TextBox _keyBox;
        private readonly Label _status;
        private readonly EventHandler _bindingsChanged;

        internal SaShortcutSettingsForm()
        {
            Text = "快捷键设置";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Width = 760;
            Height = 520;
            MinimumSize = new Size(620, 400);
            Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Regular, GraphicsUnit.Point);

            _list = new ListView
            {
                Name = "shortcutList",
                Left = 16,
                Top = 16,
                Width = ClientSize.Width - 32,
                Height = ClientSize.Height - 120,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false
            };
            _list.Columns.Add("分组", 90);
            _list.Columns.Add("功能", 150);
            _list.Columns.Add("快捷键", 120);
            _list.Columns.Add("说明", 360);
            _list.SelectedIndexChanged += delegate { ShowSelectedBinding(); };

            Label keyLabel = new Label
            {
                AutoSize = true,
                Left = 16,
                Top = ClientSize.Height - 92,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Text = "新快捷键（选中功能后在此按下组合键）："
            };
            _keyBox = new TextBox
            {
                Left = 16,
                Top = ClientSize.Height - 70,
                Width = 220,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                ReadOnly = true,
                BackColor = SystemColors.Window,
                ShortcutsEnabled = false
            };
            // While the box has focus the shortcut filter lets keys through, so a combination that
            // is already bound reaches the box instead of running its command.
            _keyBox.GotFocus += delegate { SaShortcutManager.Capturing = true; };
            _keyBox.LostFocus += delegate { SaShortcutManager.Capturing = false; };
            _keyBox.KeyDown += KeyBox_KeyDown;

            Button clear = MakeButton("清除", 250);
            clear.Click += delegate { ClearSelected(); };
            Button restore = MakeButton("恢复默认", 344);
            restore.Click += delegate
            {
                if (MessageBox.Show(this, "将全部快捷键恢复为默认设置？", "快捷键设置", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                SaShortcutManager.RestoreDefaults();
                _status.Text = "已恢复全部默认快捷键。";
            };
            Button close = MakeButton("关闭", ClientSize.Width - 108);
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            close.DialogResult = DialogResult.OK;
            CancelButton = close;

            _status = new Label
            {
                Name = "statusLabel",
                AutoSize = false,
                Left = 16,
                Top = ClientSize.Height - 40,
                Width = ClientSize.Width - 140,
                Height = 22,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = SystemColors.GrayText,
                Text = "修改立即生效并保存；清除后该功能不再响应快捷键。"
            };

            Controls.Add(_list);
            Controls.Add(keyLabel);
            Controls.Add(_keyBox);
            Controls.Add(clear);
            Controls.Add(restore);
            Controls.Add(close);
            Controls.Add(_status);

            _bindingsChanged = delegate
            {
                try
                {
                    if (IsDisposed) return;
                    if (InvokeRequired) BeginInvoke((Action)FillList);
                    else FillList();
                }
                catch { }
            };
            SaShortcutManager.BindingsChanged += _bindingsChanged;
            FormClosed += delegate
            {
                SaShortcutManager.BindingsChanged -= _bindingsChanged;
                SaShortcutManager.Capturing = false;
            };
            FillList();
        }

        private Button MakeButton(string text, int left)
        {
            return new Button
            {
                Text = text,
                Left = left,
                Top = ClientSize.Height - 71,
                Width = 88,
                Height = 28,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
        }

        private void FillList()
        {
            string selectedId = SelectedId;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (SaShortcutManager.Command command in SaShortcutManager.GetCommands())
                {
                    string keys = SaShortcutManager.FormatKeys(command.Keys);
                    ListViewItem item = new ListViewItem(new[] { command.Group, command.Title, keys.Length == 0 ? "未设置" : keys, command.Description })
                    {
                        Tag = command.Id
                    };
                    _list.Items.Add(item);
                    if (string.Equals(command.Id, selectedId, StringComparison.OrdinalIgnoreCase)) item.Selected = true;
                }
            }
            finally
            {
                _list.EndUpdate();
            }
            ShowSelectedBinding();
        }

        private string SelectedId
        {
            get { return _list.SelectedItems.Count == 0 ? null : _list.SelectedItems[0].Tag as string; }
        }

        private void ShowSelectedBinding()
        {
            string id = SelectedId;
            _keyBox.Text = id == null ? string.Empty : SaShortcutManager.GetBindingText(id);
        }

        private void KeyBox_KeyDown(object sender, KeyEventArgs e)
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            Keys code = e.KeyCode;
            // A modifier alone is not a shortcut yet; wait for the key that completes it.
            if (code == Keys.ControlKey || code == Keys.ShiftKey || code == Keys.Menu || code == Keys.LWin || code == Keys.RWin) return;
            if (code == Keys.Back || code == Keys.Delete)
            {
                ClearSelected();
                return;
            }
            ChangeSelected(e.KeyData);
        }

        /// <summary>
        /// Binds the selected function to keys. A combination already used elsewhere is refused
        /// with the other function's name, and the old binding stays.
        /// </summary>
        internal bool ChangeSelected(Keys keys)
        {
            string id = SelectedId;
            if (id == null)
            {
                _status.Text = "请先在列表中选择一个功能。";
                return false;
            }
            if ((keys & (Keys.Control | Keys.Alt)) == 0 && !(((keys & Keys.KeyCode) >= Keys.F1) && ((keys & Keys.KeyCode) <= Keys.F24)))
            {
                _status.Text = "快捷键需包含 Ctrl 或 Alt（功能键 F1–F24 除外），以免影响正常输入。";
                ShowSelectedBinding();
                return false;
            }
            string error;
            if (!SaShortcutManager.TrySetBinding(id, keys, out error))
            {
                _status.Text = error;
                ShowSelectedBinding();
                return false;
            }
            _status.Text = "已设置为 " + SaShortcutManager.FormatKeys(keys) + "。";
            return true;
        }

        private void ClearSelected()
        {
            string id = SelectedId;
            if (id == null)
            {
                _status.Text = "请先在列表中选择一个功能。";
                return;
            }
            string error;
            _status.Text = SaShortcutManager.TrySetBinding(id, Keys.None, out error) ? "已清除该功能的快捷键。" : error;
        }
    }
}
