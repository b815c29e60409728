using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    public partial class RelativeInsertWaypointsPlugin : MissionPlanner.Plugin.Plugin
    {
        private sealed partial class RiwpHostForm : Form
        {
            // 深色主题：与插件设置页（SaPluginOptionsControl）同一套配色。
            private static readonly Color C_Back = Color.FromArgb(32, 33, 40);
            private static readonly Color C_Left = Color.FromArgb(24, 25, 31);
            private static readonly Color C_Text = Color.FromArgb(244, 244, 244);
            private static readonly Color C_SubText = Color.FromArgb(184, 184, 192);
            private static readonly Color C_Item = Color.FromArgb(43, 44, 52);
            private static readonly Color C_ItemHover = Color.FromArgb(52, 53, 62);
            private static readonly Color C_Accent = Color.FromArgb(37, 120, 162);
            private static readonly Color C_Border = Color.FromArgb(67, 68, 78);

            private const string LoggedOutText = "未登录";

            /// <summary>
            /// Pages are docked on top of each other in _pageHost; only the chosen one is visible,
            /// and only the matching nav button is drawn as selected.
            /// </summary>
            private void SwitchPage(Panel page, SkinPillButton nav)
            {
                if (page == null || page.IsDisposed) return;
                foreach (Control c in _pageHost.Controls)
                    c.Visible = ReferenceEquals(c, page);
                page.BringToFront();
                foreach (SkinPillButton b in new[] { _btnNavHome, _btnNavSim, _btnNavAccount, _btnNavPluginSettings })
                    if (b != null) b.Selected = ReferenceEquals(b, nav);
                if (ReferenceEquals(page, _pageHome)) RefreshHomeStatus();
            }

            private Panel MakePageRoot()
            {
                return new SkinPanel
                {
                    Dock = DockStyle.Fill,
                    BackColor = C_Back,
                    AutoScroll = true,
                    Visible = false,
                    Padding = new Padding(S(34), S(8), S(34), S(21))
                };
            }

            private static GraphicsPath MakeEllipsePath(Rectangle bounds)
            {
                GraphicsPath path = new GraphicsPath();
                path.AddEllipse(bounds);
                return path;
            }

            private static Label MakeLabel(string text, float size, FontStyle style, Color color, int height)
            {
                return new Label
                {
                    AutoSize = false,
                    Height = S(height),
                    Dock = DockStyle.Top,
                    Text = text,
                    Font = new Font("Microsoft YaHei UI", size, style),
                    ForeColor = color,
                    BackColor = C_Back,
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true
                };
            }

            /// <summary>
            /// Docked children stack from the top in the order they are added: each one is brought
            /// to the front, so it docks after (below) the ones before it.
            /// </summary>
            private static void AddStacked(Control parent, params Control[] controls)
            {
                foreach (Control c in controls)
                {
                    parent.Controls.Add(c);
                    c.BringToFront();
                }
            }

            private static Label MakeStatusValue(Control row, string caption, int x)
            {
                row.Controls.Add(new Label
                {
                    AutoSize = false,
                    Text = caption,
                    Location = new Point(x, 0),
                    Size = new Size(S(64), S(26)),
                    Font = new Font("Microsoft YaHei UI", 9f),
                    ForeColor = C_SubText,
                    BackColor = C_Back,
                    TextAlign = ContentAlignment.MiddleLeft
                });
                Label value = new Label
                {
                    AutoSize = false,
                    Text = "读取中…",
                    Location = new Point(x + S(64), 0),
                    Size = new Size(S(170), S(26)),
                    Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold),
                    ForeColor = C_Text,
                    BackColor = C_Back,
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true
                };
                row.Controls.Add(value);
                return value;
            }

            private SkinPillButton MakeActionButton(string text, int width)
            {
                return new SkinPillButton
                {
                    Text = text,
                    Size = new Size(S(width), S(34)),
                    Margin = new Padding(0, 0, S(8), 0),
                    Font = new Font("Microsoft YaHei UI", 9.5f),
                    ForeColor = C_Text,
                    SkinBack = C_Item,
                    HoverBack = C_ItemHover,
                    OuterBack = C_Back,
                    AccentColor = C_Accent,
                    Radius = 8,
                    TextAlign = ContentAlignment.MiddleCenter
                };
            }

            /// <summary>
            /// 主页：状态行（版本、授权、离线授权）、顶部栏与快捷键设置入口，以及每个工具一张卡片。
            /// A card runs the same opener as the tool's top-bar item, so the licence gate runs first.
            /// </summary>
            private Panel BuildHomePage()
            {
                Panel root = MakePageRoot();

                Panel status = new Panel { Dock = DockStyle.Top, Height = S(30), BackColor = C_Back };
                _homeVersionValue = MakeStatusValue(status, "版本", 0);
                _homeAuthValue = MakeStatusValue(status, "授权", S(240));
                _homeOfflineValue = MakeStatusValue(status, "离线授权", S(480));

                FlowLayoutPanel actions = new FlowLayoutPanel
                {
                    Dock = DockStyle.Top,
                    Height = S(50),
                    BackColor = C_Back,
                    WrapContents = false,
                    Padding = new Padding(0, S(8), 0, S(8))
                };
                SkinPillButton topBar = MakeActionButton("顶部栏工具…", 130);
                topBar.Click += delegate { ShowTopBarTools(); };
                SkinPillButton hotkeys = MakeActionButton("快捷键设置…", 130);
                hotkeys.Click += delegate { ShowHotkeyHelp(); };
                actions.Controls.Add(topBar);
                actions.Controls.Add(hotkeys);

                FibonacciCardPanel cards = new FibonacciCardPanel { Dock = DockStyle.Top, BackColor = C_Back };
                SaShortcutManager.Command[] commands = SaShortcutManager.GetCommands();
                foreach (TopBarToolDefinition definition in TopBarToolDefinitions)
                {
                    TopBarToolDefinition d = definition;
                    SaShortcutManager.Command command = commands.FirstOrDefault(c => string.Equals(c.Id, d.Id, StringComparison.OrdinalIgnoreCase));
                    ToolCard card = new ToolCard
                    {
                        Name = "card:" + d.Id,
                        Text = d.Text,
                        Description = command != null ? command.Description : string.Empty,
                        Shortcut = SaShortcutManager.GetBindingText(d.Id)
                    };
                    card.Click += delegate { d.OpenAction(this); };
                    cards.Controls.Add(card);
                }
                // A shortcut changed in the settings window shows on its card at once.
                EventHandler bindingsChanged = delegate
                {
                    try
                    {
                        if (IsDisposed) return;
                        BeginInvoke((Action)(() =>
                        {
                            foreach (ToolCard card in cards.Controls.OfType<ToolCard>())
                            {
                                card.Shortcut = SaShortcutManager.GetBindingText(card.Name.Substring("card:".Length));
                                card.Invalidate();
                            }
                        }));
                    }
                    catch { }
                };
                SaShortcutManager.BindingsChanged += bindingsChanged;
                FormClosed += delegate { SaShortcutManager.BindingsChanged -= bindingsChanged; };

                AddStacked(root,
                    MakeLabel("主页", 25f, FontStyle.Regular, C_Text, 52),
                    MakeLabel("航点工具与插件状态", 9.5f, FontStyle.Regular, C_SubText, 26),
                    status,
                    actions,
                    MakeLabel("航点工具", 13f, FontStyle.Bold, C_Text, 36),
                    cards);
                return root;
            }

            /// <summary>
            /// 账户与授权：当前账号、授权与离线授权状态、设备状态，以及登录 / 退出登录。
            /// </summary>
            private Panel BuildAccountPage()
            {
                Panel root = MakePageRoot();

                Panel identity = new Panel { Dock = DockStyle.Top, Height = S(96), BackColor = C_Back };
                _accountAvatar = new PictureBox
                {
                    Location = new Point(0, S(8)),
                    Size = new Size(S(72), S(72)),
                    BackColor = Color.FromArgb(58, 59, 68)
                };
                try { _accountAvatar.Region = new Region(MakeEllipsePath(new Rectangle(0, 0, _accountAvatar.Width, _accountAvatar.Height))); } catch { }
                _accountAvatar.Paint += delegate(object s, PaintEventArgs e)
                {
                    // The first letter of the account stands in for a picture; a dot when signed out.
                    string seed = _lastAccountAvatarSeed;
                    string initial = string.IsNullOrEmpty(seed) ? "·" : seed.Substring(0, 1).ToUpperInvariant();
                    using (Font f = new Font("Microsoft YaHei UI", 22f, FontStyle.Bold))
                        TextRenderer.DrawText(e.Graphics, initial, f, _accountAvatar.ClientRectangle, C_Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                };
                identity.Controls.Add(_accountAvatar);

                _accountEmailLabel = new Label
                {
                    AutoSize = false,
                    Location = new Point(S(90), S(12)),
                    Size = new Size(S(420), S(32)),
                    Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold),
                    ForeColor = C_Text,
                    BackColor = C_Back,
                    Text = LoggedOutText,
                    AutoEllipsis = true
                };
                identity.Controls.Add(_accountEmailLabel);

                _accountDeviceBadge = new SkinPillButton
                {
                    Location = new Point(S(90), S(50)),
                    Size = new Size(S(260), S(28)),
                    Font = new Font("Microsoft YaHei UI", 9f),
                    ForeColor = C_SubText,
                    SkinBack = C_Item,
                    HoverBack = C_Item,
                    OuterBack = C_Back,
                    Radius = 14,
                    Cursor = Cursors.Default,
                    TabStop = false,
                    Text = "设备：未登录"
                };
                identity.Controls.Add(_accountDeviceBadge);

                _accountStatusLabel = MakeLabel("授权状态读取中", 10.5f, FontStyle.Regular, C_Text, 30);
                _accountOfflineLabel = MakeLabel(string.Empty, 9.5f, FontStyle.Regular, C_SubText, 48);
                _accountOfflineLabel.TextAlign = ContentAlignment.TopLeft;

                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = S(50), BackColor = C_Back, WrapContents = false, Padding = new Padding(0, S(8), 0, S(8)) };
                _accountLogoutButton = MakeActionButton("登录", 130);
                _accountLogoutButton.Click += async delegate { await LoginOrLogoutAsync(); };
                SkinPillButton refresh = MakeActionButton("刷新状态", 110);
                refresh.Click += async delegate { await RefreshAccountPanelAsync(true); };
                actions.Controls.Add(_accountLogoutButton);
                actions.Controls.Add(refresh);

                AddStacked(root,
                    MakeLabel("账户与授权", 25f, FontStyle.Regular, C_Text, 52),
                    MakeLabel("登录后在本设备完成授权，即可使用全部航点工具。", 9.5f, FontStyle.Regular, C_SubText, 26),
                    identity,
                    _accountStatusLabel,
                    _accountOfflineLabel,
                    actions);
                return root;
            }

            /// <summary>
            /// Reads the sign-in state, the revocation guard's verdict and the local (offline)
            /// licence decision on a worker thread, then shows them on the home page, the account
            /// page and the sidebar. A refresh already running makes this call a no-op.
            /// </summary>
            private void RefreshHomeStatus()
            {
                if (IsDisposed || Interlocked.Exchange(ref _homeStatusRefreshing, 1) == 1) return;
                Task.Run(() =>
                {
                    string email = string.Empty, auth, offline;
                    bool loggedIn = false;
                    try
                    {
                        QuantumAuthState.Reload();
                        loggedIn = QuantumAuthState.IsLoggedIn;
                        email = loggedIn ? (QuantumAuthState.Email ?? string.Empty) : string.Empty;
                        auth = !loggedIn ? LoggedOutText : (QuantumRevocationGuard.TryFastBusinessAllowedNoPrompt() ? "已授权" : "已登录，未授权");
                        SaLicenseClient.OfflineLicenseDecision decision = SaLicenseClient.EvaluateLocalOfflineLicense();
                        offline = decision.Allowed
                            ? "有效" + (decision.AuthorizationExpiresAtUtc > DateTime.MinValue ? "，至 " + decision.AuthorizationExpiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : string.Empty)
                            : (string.IsNullOrWhiteSpace(decision.Message) ? "不可用（" + decision.Reason + "）" : decision.Message);
                    }
                    catch (Exception ex)
                    {
                        auth = "读取失败";
                        offline = ex.Message;
                    }

                    Action show = () =>
                    {
                        try
                        {
                            _homeVersionValue.Text = SaClientBuildInfo.ProductVersion;
                            _homeAuthValue.Text = auth;
                            _homeOfflineValue.Text = offline;
                            _accountStatusLabel.Text = "授权状态：" + auth;
                            _accountOfflineLabel.Text = "离线授权：" + offline;
                            _lblUser.Text = loggedIn ? email : LoggedOutText;
                            _lblPhone.Text = auth;
                        }
                        catch { }
                    };
                    try
                    {
                        if (!IsDisposed && IsHandleCreated) BeginInvoke(show);
                        else if (!IsDisposed) show();
                    }
                    catch { }
                    finally
                    {
                        Interlocked.Exchange(ref _homeStatusRefreshing, 0);
                    }
                });
            }

            /// <summary>
            /// Shows the account and asks the server for this device's status (once per window,
            /// or again when forced). The server's answer, allowed or not, is shown as it came.
            /// </summary>
            private async Task RefreshAccountPanelAsync(bool forceDeviceStatus)
            {
                RefreshHomeStatus();
                bool loggedIn;
                string email;
                try
                {
                    QuantumAuthState.Reload();
                    loggedIn = QuantumAuthState.IsLoggedIn;
                    email = loggedIn ? (QuantumAuthState.Email ?? string.Empty) : string.Empty;
                }
                catch
                {
                    loggedIn = false;
                    email = string.Empty;
                }

                _accountEmailLabel.Text = loggedIn ? email : LoggedOutText;
                _accountLogoutButton.Text = loggedIn ? "退出登录" : "登录";
                if (!string.Equals(_lastAccountAvatarSeed, email, StringComparison.Ordinal))
                {
                    _lastAccountAvatarSeed = email;
                    _accountAvatar.Invalidate();
                }
                if (!loggedIn)
                {
                    _lastDeviceStatus = null;
                    _accountDeviceBadge.Text = "设备：未登录";
                    return;
                }
                if (_lastDeviceStatus != null && !forceDeviceStatus)
                {
                    ShowDeviceStatus(_lastDeviceStatus);
                    return;
                }
                if (Interlocked.Exchange(ref _accountDeviceStatusRefreshing, 1) == 1) return;
                try
                {
                    string token;
                    if (!QuantumAuthState.TryGetBackgroundToken(false, out token)) return;
                    _accountDeviceBadge.Text = "设备：查询中…";
                    SaLicenseClient.DeviceStatusResult status = await SaLicenseClient.CheckCurrentDeviceStatusAsync(token, SaLicenseClient.GetPreferredOfflineGraceDays());
                    _lastDeviceStatus = status;
                    if (!IsDisposed) ShowDeviceStatus(status);
                }
                catch (Exception ex)
                {
                    try { SaBinaryBlackBoxLog.RecordException("Account", "DeviceStatus.Exception", ex); } catch { }
                }
                finally
                {
                    Interlocked.Exchange(ref _accountDeviceStatusRefreshing, 0);
                }
            }

            private void ShowDeviceStatus(SaLicenseClient.DeviceStatusResult status)
            {
                _accountDeviceBadge.Text = status.Allowed
                    ? "设备：已授权"
                    : "设备：未授权（" + (string.IsNullOrWhiteSpace(status.Reason) ? "HTTP " + status.StatusCode.ToString(CultureInfo.InvariantCulture) : status.Reason) + "）";
            }

            /// <summary>
            /// Signed out: the plug-in's own login window. Signed in: logout clears the session and
            /// the cached unlock, so every tool asks the gate again.
            /// </summary>
            private async Task LoginOrLogoutAsync()
            {
                try
                {
                    QuantumAuthState.Reload();
                    if (QuantumAuthState.IsLoggedIn)
                    {
                        if (MessageBox.Show(this, "确定退出登录？本机的登录与授权信息将被清除。", "账户与授权", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                        await QuantumAuthState.LogoutAsync();
                        _unlocked = false;
                        try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", false); } catch { }
                        _lastDeviceStatus = null;
                    }
                    else
                    {
                        using (QuantumLoginForm login = new QuantumLoginForm())
                        {
                            login.StartPosition = FormStartPosition.CenterParent;
                            login.ShowDialog(this);
                        }
                    }
                }
                catch (Exception ex)
                {
                    try { SaBinaryBlackBoxLog.RecordException("Account", "LoginOrLogout.Exception", ex); } catch { }
                }
                if (!IsDisposed) await RefreshAccountPanelAsync(true);
            }

            /// <summary>
            /// 查找设置或功能：pages and settings come first, then the tools by their name,
            /// command id and description. The first match is opened the way its own button
            /// opens it (tools through their gated openers).
            /// </summary>
            private void HandleSettingsSearch(string text)
            {
                string query = (text ?? string.Empty).Trim();
                if (query.Length == 0 || query == "查找设置或功能") return;

                List<KeyValuePair<string, Action>> entries = new List<KeyValuePair<string, Action>>
                {
                    new KeyValuePair<string, Action>("主页 首页 状态 版本", NavigateHomePage),
                    new KeyValuePair<string, Action>("账户与授权 账号 登录 退出登录 设备 离线授权", NavigateAccountPage),
                    new KeyValuePair<string, Action>("插件设置 后台支持 客服 消息 黑匣子 诊断 日志 回传", ShowPluginOptions),
                    new KeyValuePair<string, Action>("快捷键设置 热键 按键", ShowHotkeyHelp),
                    new KeyValuePair<string, Action>("顶部栏工具 菜单栏 工具栏", ShowTopBarTools)
                };
                SaShortcutManager.Command[] commands = SaShortcutManager.GetCommands();
                foreach (TopBarToolDefinition definition in TopBarToolDefinitions)
                {
                    TopBarToolDefinition d = definition;
                    SaShortcutManager.Command command = commands.FirstOrDefault(c => string.Equals(c.Id, d.Id, StringComparison.OrdinalIgnoreCase));
                    entries.Add(new KeyValuePair<string, Action>(d.Text + " " + d.Id + " " + (command != null ? command.Description : string.Empty), () => d.OpenAction(this)));
                }

                foreach (KeyValuePair<string, Action> entry in entries)
                {
                    bool match = entry.Key.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Any(k =>
                        k.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || query.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!match) continue;
                    entry.Value();
                    return;
                }
                MessageBox.Show(this, "未找到与“" + query + "”相关的设置或功能。", "查找设置或功能", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            /// <summary>
            /// Rounded button drawn on OuterBack: SkinBack normally, HoverBack under the mouse or
            /// when selected, with an accent bar on the left while selected.
            /// </summary>
            private sealed class SkinPillButton : Control
            {
                private bool _hover;
                private bool _selected;

                public Color SkinBack { get; set; }
                public Color HoverBack { get; set; }
                public Color OuterBack { get; set; }
                public Color AccentColor { get; set; }
                public int Radius { get; set; }
                public ContentAlignment TextAlign { get; set; }

                public bool Selected
                {
                    get { return _selected; }
                    set { _selected = value; Invalidate(); }
                }

                public SkinPillButton()
                {
                    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
                    Cursor = Cursors.Hand;
                    TabStop = true;
                    SkinBack = C_Item;
                    HoverBack = C_ItemHover;
                    OuterBack = C_Back;
                    AccentColor = C_Accent;
                    ForeColor = C_Text;
                    Radius = 6;
                    TextAlign = ContentAlignment.MiddleCenter;
                }

                protected override void OnMouseEnter(EventArgs e)
                {
                    _hover = true;
                    Invalidate();
                    base.OnMouseEnter(e);
                }

                protected override void OnMouseLeave(EventArgs e)
                {
                    _hover = false;
                    Invalidate();
                    base.OnMouseLeave(e);
                }

                protected override void OnTextChanged(EventArgs e)
                {
                    Invalidate();
                    base.OnTextChanged(e);
                }

                protected override void OnKeyDown(KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
                    {
                        OnClick(EventArgs.Empty);
                        e.Handled = true;
                    }
                    base.OnKeyDown(e);
                }

                protected override void OnPaint(PaintEventArgs e)
                {
                    e.Graphics.Clear(OuterBack);
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    Rectangle box = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
                    Color fill = !Enabled ? Color.FromArgb(58, 58, 61) : (_hover || _selected ? HoverBack : SkinBack);
                    using (GraphicsPath path = RoundPath(box, Radius))
                    using (SolidBrush brush = new SolidBrush(fill))
                        e.Graphics.FillPath(brush, path);
                    if (_selected)
                    {
                        using (SolidBrush accent = new SolidBrush(AccentColor))
                            e.Graphics.FillRectangle(accent, 0, Height / 4, S(3), Height / 2);
                    }

                    TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
                    string align = TextAlign.ToString();
                    if (align.EndsWith("Center", StringComparison.Ordinal)) flags |= TextFormatFlags.HorizontalCenter;
                    else if (align.EndsWith("Right", StringComparison.Ordinal)) flags |= TextFormatFlags.Right;
                    Rectangle textBox = new Rectangle(Padding.Left, Padding.Top, Math.Max(1, Width - Padding.Horizontal), Math.Max(1, Height - Padding.Vertical));
                    TextRenderer.DrawText(e.Graphics, Text ?? string.Empty, Font, textBox, Enabled ? ForeColor : Color.FromArgb(136, 136, 136), flags);
                }

                private static GraphicsPath RoundPath(Rectangle r, int radius)
                {
                    GraphicsPath path = new GraphicsPath();
                    int d = Math.Max(1, Math.Min(radius * 2, Math.Min(r.Width, r.Height)));
                    path.AddArc(r.X, r.Y, d, d, 180, 90);
                    path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
                    path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
                    path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
                    path.CloseFigure();
                    return path;
                }
            }

            /// <summary>A tool card on the home page: name, description and current shortcut.</summary>
            private sealed class ToolCard : Control
            {
                private bool _hover;

                public string Description { get; set; }
                public string Shortcut { get; set; }

                public ToolCard()
                {
                    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
                    Cursor = Cursors.Hand;
                    Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
                }

                protected override void OnMouseEnter(EventArgs e)
                {
                    _hover = true;
                    Invalidate();
                    base.OnMouseEnter(e);
                }

                protected override void OnMouseLeave(EventArgs e)
                {
                    _hover = false;
                    Invalidate();
                    base.OnMouseLeave(e);
                }

                protected override void OnPaint(PaintEventArgs e)
                {
                    Graphics g = e.Graphics;
                    g.Clear(C_Back);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    Rectangle box = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
                    using (SolidBrush brush = new SolidBrush(_hover ? C_ItemHover : C_Item))
                        g.FillRectangle(brush, box);
                    using (Pen pen = new Pen(_hover ? C_Accent : C_Border))
                        g.DrawRectangle(pen, box);

                    int pad = S(16);
                    TextRenderer.DrawText(g, Text ?? string.Empty, Font, new Rectangle(pad, pad, Width - 2 * pad, S(30)), C_Text, TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                    using (Font small = new Font("Microsoft YaHei UI", 9f))
                    {
                        TextRenderer.DrawText(g, Description ?? string.Empty, small, new Rectangle(pad, pad + S(36), Width - 2 * pad, Height - pad * 2 - S(60)), C_SubText, TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                        string keys = string.IsNullOrWhiteSpace(Shortcut) ? "未设置快捷键" : Shortcut;
                        TextRenderer.DrawText(g, keys, small, new Rectangle(pad, Height - pad - S(20), Width - 2 * pad, S(20)), C_Accent, TextFormatFlags.Right | TextFormatFlags.NoPrefix);
                    }
                }
            }

            private sealed partial class FibonacciCardPanel : Panel
            {
                private bool _layingOut;
                private readonly Dictionary<Control, Rectangle> _targets = new Dictionary<Control, Rectangle>();
                private readonly System.Windows.Forms.Timer _timer;

                /// <summary>
                /// Cards added or removed are placed at once; a resize moves them to their new
                /// places over a few 15 ms ticks.
                /// </summary>
                public FibonacciCardPanel()
                {
                    SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
                    _timer = new System.Windows.Forms.Timer { Interval = 15 };
                    _timer.Tick += AnimateTick;
                    Resize += delegate { RecalculateTargets(false); };
                    ControlAdded += delegate { RecalculateTargets(true); };
                    ControlRemoved += delegate { RecalculateTargets(true); };
                    Disposed += delegate { _timer.Stop(); _timer.Dispose(); };
                }
            }
        }
    }
}
