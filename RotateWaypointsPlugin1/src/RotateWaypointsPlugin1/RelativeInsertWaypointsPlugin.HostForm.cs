/*
 * Builds and runs the main toolbox window of a Mission Planner plugin: a left sidebar holding an
 * identity card and four navigation buttons, and a right area with a search bar above a page host
 * that holds the home, account and plugin-settings pages. The constructor builds the layout, shows
 * the home page and starts a 30-second timer that refreshes home status, and the window refreshes
 * that status once more when it is first shown. The Open methods launch individual tools. Several
 * of them first pass through EnsureToolUnlocked, then either ask the plugin to open the tool or
 * show a cached owned form through ShowOwnedForm, with GetMissionPlannerOwner choosing the owner
 * window. Sidebar and search-bar geometry is computed by hand in a layout delegate that runs on
 * resize and on first show, not by docking.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using MissionPlanner;
using MissionPlanner.ArduPilot;
using MissionPlanner.Controls;
using MissionPlanner.Controls.PreFlight;
using MissionPlanner.Utilities;
using MissionPlanner.Maps;
using MissionPlanner.Plugin;
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;

namespace RotateWaypointsPlugin1
{
    public partial class RelativeInsertWaypointsPlugin : MissionPlanner.Plugin.Plugin
    {
        private sealed partial class RiwpHostForm : Form
        {
            /// <summary>
            /// Owning plugin. It may be null: EnsureToolUnlocked then treats tools as unlocked, and
            /// the methods that delegate to the plugin return without doing anything.
            /// </summary>
            private readonly RelativeInsertWaypointsPlugin _plugin;

            /// <summary>
            /// Cached instances for ShowOwnedForm, passed by ref so that a closed or disposed
            /// window is rebuilt on the next open while a live one is only reactivated.
            /// </summary>
            private Form _coordForm;
            private Form _landingForm;

            /// <summary>
            /// _left and _right are not docked; their bounds are set explicitly by the layoutShell
            /// delegate in BuildLayout.
            /// </summary>
            private Panel _left;
            private Panel _right;
            private Panel _topBar;
            private Panel _pageHost;
            private TextBox _searchBox;
            private Panel _pageHome;
            private Panel _pageAccount;
            private Panel _pagePluginSettings;
            private SaPluginOptionsControl _pluginOptionsControl;
            private Label _lblUser;
            private Label _lblPhone;
            private PictureBox _sidebarAvatar;
            private Label _accountEmailLabel;
            private Label _accountStatusLabel;
            private Label _accountOfflineLabel;
            private Label _accountOfflineGraceLabel;
            private ComboBox _accountOfflineGraceCombo;
            private SkinPillButton _accountOfflineGraceApplyButton;
            private Label _accountOfflineGraceHint;
            private SkinPillButton _accountDeviceBadge;
            private SkinPillButton _accountLogoutButton;
            private PictureBox _accountAvatar;
            private Label _homeVersionValue;
            private Label _homeAuthValue;
            private Label _homeOfflineValue;
            private Timer _uiStatusTimer;
            private int _homeStatusRefreshing;
            
            private string _lastAccountAvatarSeed;
            private int _accountAvatarRefreshNonce;
            private int _accountDeviceStatusRefreshing;
            private int _accountOfflineGraceUpdating;
            private int _accountOfflineGraceApplying;
            private int _accountOfflineGraceDesiredDays;
            private int _accountOfflineGracePendingDays;
            private SaLicenseClient.DeviceStatusResult _lastDeviceStatus;
            
            private SkinPillButton _btnNavHome;
            private SkinPillButton _btnNavSim;
            private SkinPillButton _btnNavAccount;
            private SkinPillButton _btnNavPluginSettings;

            [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
            private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int valueSize);

            /// <summary>
            /// DoubleBuffered is a protected property of Control, so it is set through reflection
            /// with NonPublic instance binding to reach panels this form does not subclass. If the
            /// property is not found, the null-conditional call makes this a no-op.
            /// </summary>
            private static void EnableDoubleBuffering(Control c)
            {
                if (c == null) return;
                var prop = typeof(Control).GetProperty("DoubleBuffered",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                prop?.SetValue(c, true, null);
            }

            public RiwpHostForm(RelativeInsertWaypointsPlugin plugin)
            {
                _plugin = plugin;
                AutoScaleMode = AutoScaleMode.Dpi;
                Text = "海螺工具箱";
                FormBorderStyle = FormBorderStyle.Sizable;
                MaximizeBox = true;
                MinimizeBox = true;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(S(980), S(620));
                MinimumSize = new Size(S(820), S(540));
                BackColor = C_Back;
                ForeColor = C_Text;
                DoubleBuffered = true;
                Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Regular);

                // BuildLayout must run before SwitchPage because it creates _pageHome and
                // _btnNavHome; before it runs, both are still null.
                BuildLayout();
                SwitchPage(_pageHome, _btnNavHome);
                
                // Refreshes the home status every 30 000 ms (30 s). The Shown handler below gives
                // an immediate first refresh so the page does not wait a full interval.
                _uiStatusTimer = new Timer() { Interval = 30000 };
                _uiStatusTimer.Tick += delegate { RefreshHomeStatus(); };
                _uiStatusTimer.Start();
                FormClosed += delegate
                {
                    // Stops and disposes the timer when the window closes so its Tick no longer
                    // calls RefreshHomeStatus on a closed form. Any error during disposal is
                    // swallowed.
                    try { if (_uiStatusTimer != null) { _uiStatusTimer.Stop(); _uiStatusTimer.Dispose(); } } catch { }
                };
                Shown += delegate { RefreshHomeStatus(); };
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                try
                {
                    int dark = 1;
                    // Sets window attribute 20 to 1 and, only if that call returns a nonzero
                    // result, retries the same value with attribute 19. Attribute 33 is then set
                    // to 2 regardless. Every failure, including a missing dwmapi.dll, is swallowed
                    // so the window still opens.
                    if (DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int)) != 0)
                    {
                        DwmSetWindowAttribute(Handle, 19, ref dark, sizeof(int));
                    }
                    int corner = 2;
                    DwmSetWindowAttribute(Handle, 33, ref corner, sizeof(int));
                }
                catch { }
            }

            /// <summary>
            /// Gate used before opening a tool. A null plugin counts as unlocked, while any
            /// exception from the plugin's check counts as locked, so a failing check blocks the
            /// tool instead of crashing the form.
            /// </summary>
            private bool EnsureToolUnlocked()
            {
                try
                {
                    return _plugin == null || _plugin.EnsureUnlockedWindow(this);
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Owner for tool windows. GetMissionPlannerOwnerForm falls back to this form instead
            /// of null, so the MainV2.instance branch below is reached only if that call yields
            /// null.
            /// </summary>
            private IWin32Window GetMissionPlannerOwner()
            {
                try
                {
                    Form mpForm = GetMissionPlannerOwnerForm();
                    if (mpForm != null) return mpForm;
                    IWin32Window mpWin = MissionPlanner.MainV2.instance;
                    if (mpWin != null) return mpWin;
                }
                catch { }
                return null;
            }

            /// <summary>
            /// Looks for a live owner in this order: MainV2.instance itself, the form that contains
            /// it, then the plugin host's MainForm. Disposed candidates are skipped. If none
            /// qualifies or an exception is thrown, this form is returned, so the result is never
            /// null.
            /// </summary>
            private Form GetMissionPlannerOwnerForm()
            {
                try
                {
                    var mp = MissionPlanner.MainV2.instance;
                    if (mp != null && !mp.IsDisposed) return mp;

                    Control mpControl = MissionPlanner.MainV2.instance;
                    if (mpControl != null)
                    {
                        var form = mpControl.FindForm();
                        if (form != null && !form.IsDisposed) return form;
                    }

                    if (_plugin != null && _plugin.Host != null)
                    {
                        var hostForm = _plugin.Host.MainForm;
                        if (hostForm != null && !hostForm.IsDisposed) return hostForm;
                    }
                }
                catch { }
                return this;
            }

            /// <summary>
            /// Single-instance opener. It reuses the form held in instance, or calls factory and
            /// stores the result when the cached form is null or disposed. It shows the form with
            /// an owner only when it is not yet visible, then restores it from minimized and brings
            /// it forward. Each focus call is guarded on its own so that one failure does not skip
            /// the rest. Any other error is reported in a message box that includes displayName.
            /// </summary>
            private void ShowOwnedForm(ref Form instance, Func<Form> factory, string displayName)
            {
                try
                {
                    // The unlock check comes before any form is created, so a locked tool never
                    // builds its window.
                    if (!EnsureToolUnlocked()) return;
                    
                    Form f = instance;
                    if (f == null || f.IsDisposed)
                    {
                        f = factory();
                        instance = f;
                    }

                    if (!f.Visible)
                    {
                        IWin32Window owner = GetMissionPlannerOwner();
                        // Calling Show on an already visible form would throw, which is why the
                        // Visible check comes first. Showing with an owner keeps the tool above
                        // that window.
                        if (owner != null) f.Show(owner);
                        else f.Show();
                    }

                    if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
                    try { f.BringToFront(); } catch { }
                    try { f.Activate(); } catch { }
                    try { f.Focus(); } catch { }
                }
                catch (Exception ex)
                {
                    try { MessageBox.Show(this, "打开" + displayName + "失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
                }
            }

            internal void OpenCoordinateConverterTool()
            {
                ShowOwnedForm(ref _coordForm, delegate { return new MPGroundStation.LatLonConverterForm(); }, "坐标系转换");
            }

            /// <summary>
            /// Scans only the top-level items of Mission Planner's main menu. It compares trimmed
            /// text case-insensitively, clicks the first ToolStripMenuItem that matches and returns
            /// true. It returns false when the menu is unavailable, when nothing matches, or when
            /// any exception is thrown.
            /// </summary>
            private bool TryPerformMainMenuItem(string exactText)
            {
                try
                {
                    ToolStripItemCollection items = MissionPlanner.MainV2.instance?.MainMenu?.Items;
                    if (items == null) return false;

                    foreach (ToolStripItem item in items)
                    {
                        ToolStripMenuItem menu = item as ToolStripMenuItem;
                        if (menu == null) continue;

                        if (string.Equals((menu.Text ?? "").Trim(), exactText, StringComparison.OrdinalIgnoreCase))
                        {
                            menu.PerformClick();
                            return true;
                        }
                    }
                }
                catch { }
                return false;
            }

            /// <summary>
            /// Delegates entirely to the plugin, which receives this form; no unlock check is made
            /// here.
            /// </summary>
            internal void OpenRotateTool()
            {
                if (_plugin == null) return;
                _plugin.OpenRotateToolUnified(this);
            }

            internal void OpenWaypointGeneratorTool()
            {
                try
                {
                    if (!EnsureToolUnlocked()) return;
                    // When the plugin is null, a null host is passed instead of throwing, and the
                    // owner comes from GetMissionPlannerOwner.
                    AzimuthDistanceMapOverlayHost.Show(_plugin != null ? _plugin.Host : null, GetMissionPlannerOwner());
                }
                catch (Exception ex)
                {
                    try { MessageBox.Show(this, "打开方位角+距离失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
                }
            }

            internal void OpenCornerIncrementTool()
            {
                try
                {
                    if (!EnsureToolUnlocked()) return;
                    AzimuthDistanceMapOverlayHost.ShowCorner(_plugin != null ? _plugin.Host : null, GetMissionPlannerOwner());
                }
                catch (Exception ex)
                {
                    try { MessageBox.Show(this, "打开夹角增量失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
                }
            }

            /// <summary>
            /// Opens the plugin's planning tool on its Shift page. Unlike the tools that use
            /// EnsureToolUnlocked, any gating is left to the plugin.
            /// </summary>
            internal void OpenWaypointShiftDialog()
            {
                try
                {
                    if (_plugin == null) return;
                    _plugin.OpenWaypointPlanningTool(WaypointPlanningPage.Shift, this);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "打开航点规划工具失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }


            internal void OpenQuickHomeTool()
            {
                try
                {
                    if (!EnsureToolUnlocked()) return;
                    // Uses the owner form directly, since ShowModelessOrActivate takes a Form. The
                    // three trailing arguments are passed as literal zeros. A returned window is
                    // brought forward again in case it already existed behind other windows.
                    var f = QuickHomeRelativeForm.ShowModelessOrActivate(GetMissionPlannerOwnerForm(), 0, 0m, 0);
                    if (f != null)
                    {
                        try { f.BringToFront(); } catch { }
                        try { f.Activate(); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "打开起飞点设置失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            /// <summary>
            /// Same planning tool as OpenWaypointShiftDialog, opened on the TakeoffLanding page.
            /// </summary>
            internal void OpenLandingRouteTool()
            {
                try
                {
                    if (_plugin == null) return;
                    _plugin.OpenWaypointPlanningTool(WaypointPlanningPage.TakeoffLanding, this);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "打开起降航线工作区失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            /// <summary>
            /// Separate single-instance window cached in _landingForm, independent of the planning
            /// tool opened by OpenLandingRouteTool.
            /// </summary>
            internal void OpenLegacyLandingRouteTool()
            {
                ShowOwnedForm(ref _landingForm, delegate { return new MissionPlanner.Plugins.LandingPointGeneratorForm(); }, "旧版起降航线窗口");
            }

            internal void ShowHotkeyHelp()
            {
                try
                {
                    // Modal dialog; the using block disposes it once ShowDialog returns.
                    using (SaShortcutSettingsForm form = new SaShortcutSettingsForm())
                    {
                        form.ShowDialog(this);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "打开快捷键设置失败：\r\n" + ex.Message, "快捷键设置", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            internal void ShowTopBarTools()
            {
                if (_plugin == null) return;
                _plugin.ShowTopBarToolManager(this);
            }

            /// <summary>
            /// Switches to the settings page first, then lets the options control activate itself
            /// if it still exists. Failures are written to the black-box log with the
            /// "PluginOptions" tag, and the user sees only a generic message.
            /// </summary>
            internal void ShowPluginOptions()
            {
                try
                {
                    SwitchPage(_pagePluginSettings, _btnNavPluginSettings);
                    if (_pluginOptionsControl != null && !_pluginOptionsControl.IsDisposed)
                    {
                        _pluginOptionsControl.ActivatePage();
                    }
                }
                catch (Exception ex)
                {
                    try { SaBinaryBlackBoxLog.RecordException("PluginOptions", "Open.Exception", ex); } catch { }
                    MessageBox.Show(this, "打开插件设置失败，请稍后重试。", "插件设置", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            internal void NavigateHomePage()
            {
                SwitchPage(_pageHome, _btnNavHome);
            }

            /// <summary>
            /// Shows the account page and starts an account refresh with false, the same sequence
            /// the account navigation button runs.
            /// </summary>
            internal void NavigateAccountPage()
            {
                SwitchPage(_pageAccount, _btnNavAccount);
                RefreshAccountPanelAsync(false);
            }

            /// <summary>
            /// Creates every shell control in one pass. Controls.Clear first means that calling it
            /// again rebuilds the window from scratch instead of stacking duplicate panels.
            /// </summary>
            private void BuildLayout()
            {
                Controls.Clear();

                _right = new SkinPanel { BackColor = C_Back, Dock = DockStyle.None };
                _left = new SkinPanel
                {
                    BackColor = C_Left,
                    Dock = DockStyle.None,
                    Padding = new Padding(S(13), S(13), S(13), S(13))
                };

                Controls.Add(_left);
                Controls.Add(_right);
                // Keeps the sidebar above the content panel in z-order, so that if the two ever
                // overlap during a resize, the sidebar is drawn on top.
                _left.BringToFront();
                EnableDoubleBuffering(_left);
                EnableDoubleBuffering(_right);

                // 圆角头像卡片：左侧头像，右侧显示授权账户 + 授权版本。
                SkinPanel identity = new SkinPanel
                {
                    BackColor = C_Left,
                    Dock = DockStyle.Top,
                    Height = S(89),
                    Padding = new Padding(S(8), S(8), S(8), S(8))
                };
                // identity is docked Top inside _left. navHost, added later and brought to front,
                // is docked last and fills the space left below it.
                _left.Controls.Add(identity);

		                _sidebarAvatar = new PictureBox
		                {
		                    BackColor = Color.FromArgb(58, 59, 68),
		                    Location = new Point(S(6), S(9)),
		                    Size = new Size(S(55), S(55)),
		                    SizeMode = PictureBoxSizeMode.Zoom,
		                    Cursor = Cursors.Default,
		                    TabStop = false
		                };

	                // Draws a light placeholder circle only while no avatar image is set. The
	                // circle is inset by S(15) on every side, which is why width and height each
	                // lose S(30).
	                _sidebarAvatar.Paint += delegate(object s, PaintEventArgs e)
	                {
	                    if (_sidebarAvatar.Image != null) return;

	                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
	                    using (SolidBrush avatarBrush = new SolidBrush(Color.FromArgb(242, 242, 242)))
	                    {
	                        int d = S(15);
	                        e.Graphics.FillEllipse(
	                            avatarBrush,
	                            d,
	                            d,
	                            _sidebarAvatar.Width - S(30),
	                            _sidebarAvatar.Height - S(30));
                    }
                };

                try
                {
                    // Clips the avatar box to an ellipse of its size at creation time so the
                    // picture shows as a circle. Failure only leaves the box rectangular.
                    _sidebarAvatar.Region = new Region(MakeEllipsePath(new Rectangle(0, 0, _sidebarAvatar.Width, _sidebarAvatar.Height)));
                }
                catch { }

                identity.Controls.Add(_sidebarAvatar);

	                _lblUser = new Label
	                {
	                    AutoSize = false,
	                    Text = "未登录",
	                    Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold),
	                    Location = new Point(S(74), S(MapToolboxGearLeft)),
	                    Size = new Size(S(150), S(26)),
	                    AutoEllipsis = true,
	                    TextAlign = ContentAlignment.MiddleLeft,
	                    ForeColor = C_Text,
	                    BackColor = C_Left,
	                    Cursor = Cursors.Default
	                };
                identity.Controls.Add(_lblUser);

	                _lblPhone = new Label
	                {
	                    AutoSize = false,
	                    Text = string.Empty,
	                    Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Regular),
	                    Location = new Point(S(74), S(MapToolboxGearSize)),
	                    Size = new Size(S(150), S(22)),
	                    AutoEllipsis = true,
	                    TextAlign = ContentAlignment.MiddleLeft,
	                    ForeColor = C_SubText,
	                    BackColor = C_Left,
	                    Cursor = Cursors.Default
	                };

                identity.Controls.Add(_lblPhone);

                // Replaces the label's initial text before the first layout, so the sidebar starts
                // out showing the loading state.
                if (_lblUser != null) _lblUser.Text = "授权状态读取中";

                FlowLayoutPanel navHost = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    BackColor = C_Left,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    Padding = new Padding(0, S(8), 0, 0),
                    Margin = Padding.Empty,
                    AutoScroll = false
                };
                _left.Controls.Add(navHost);
                // Bringing the Fill-docked panel to the front of the z-order makes it dock after
                // the Top-docked identity card, so the two do not overlap.
                navHost.BringToFront();

		                _btnNavHome = MakeNavButton("⌂    主页", 0, 0);
		                _btnNavHome.Click += delegate
		                {
		                    SwitchPage(_pageHome, _btnNavHome);
		                };

		                _btnNavSim = MakeNavButton("✈    航点工具", 0, 0);
		                _btnNavSim.Click += delegate
		                {
		                    // Navigation to the tools view reuses the home page panel but passes
		                    // _btnNavSim, so this button is the one marked active.
		                    SwitchPage(_pageHome, _btnNavSim);
		                };

	                _btnNavAccount = MakeNavButton("◎    账户与授权", 0, 0);
	                _btnNavAccount.Click += delegate
	                {
	                    SwitchPage(_pageAccount, _btnNavAccount);
	                    RefreshAccountPanelAsync(false);
		                };

		                _btnNavPluginSettings = MakeNavButton("⚙    插件设置", 0, 0);
		                // Goes through ShowPluginOptions instead of SwitchPage alone, so the
		                // options control is also activated and any error is logged.
		                _btnNavPluginSettings.Click += delegate
		                {
		                    ShowPluginOptions();
		                };

		                navHost.Controls.AddRange(new Control[]
		                {
		                    _btnNavHome, _btnNavSim, _btnNavAccount, _btnNavPluginSettings
		                });

                // Stretches every nav button to the panel width minus S(2), never below S(150). It
                // also sizes the two identity labels to the card width minus S(86) for the avatar
                // column, never below S(90). layoutShell repeats this work after each shell
                // resize.
                navHost.Resize += delegate
                {
                    int navW = Math.Max(S(150), navHost.ClientSize.Width - S(2));
                    foreach (Control c in navHost.Controls) c.Width = navW;
                    int identityW = Math.Max(S(90), identity.ClientSize.Width - S(76 + 10));
                    _lblUser.Width = identityW;
                    _lblPhone.Width = identityW;
                };

                _topBar = new SkinPanel { BackColor = C_Back, Dock = DockStyle.None, Height = S(68) };
                _pageHost = new SkinPanel { BackColor = C_Back, Dock = DockStyle.None };

                _right.Controls.Add(_pageHost);
                _right.Controls.Add(_topBar);
                _topBar.BringToFront();

                SkinPanel searchHost = new SkinPanel
                {
                    BackColor = C_Item,
                    Height = S(40),
                    Anchor = AnchorStyles.Top
                };
                // The border rectangle is one pixel smaller than the panel so its right and bottom
                // edges fall inside the client area. Math.Max(1, …) keeps the size positive on a
                // collapsed panel. The accent line runs two pixels above the bottom and is inset
                // by S(MapToolboxGearLeft) at both ends.
                searchHost.Paint += delegate(object s, PaintEventArgs e)
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    Rectangle box = new Rectangle(0, 0, Math.Max(1, searchHost.Width - 1), Math.Max(1, searchHost.Height - 1));
                    using (Pen border = new Pen(C_Border))
                    {
                        e.Graphics.DrawRectangle(border, box);
                    }
                    using (Pen accent = new Pen(C_Accent, 2f))
                    {
                        e.Graphics.DrawLine(accent, S(MapToolboxGearLeft), searchHost.Height - 2, searchHost.Width - S(MapToolboxGearLeft), searchHost.Height - 2);
                    }
                };
                _topBar.Controls.Add(searchHost);

                Label icon = new Label
                {
                    AutoSize = false,
                    Text = "⌕",
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = C_Text,
                    BackColor = C_Item,
                    Font = new Font("Segoe UI Symbol", 14f),
                    Location = new Point(S(8), S(4)),
                    Size = new Size(S(30), S(30))
                };
                searchHost.Controls.Add(icon);

                // The text box starts with a placeholder string in the sub-text colour. The focus
                // handlers below swap it for empty text and back, comparing against the same
                // literal.
                _searchBox = new TextBox
                {
                    BorderStyle = BorderStyle.None,
                    BackColor = C_Item,
                    ForeColor = C_SubText,
                    Font = new Font("Microsoft YaHei UI", 10f),
                    Text = "查找设置或功能",
                    Location = new Point(S(42), S(MapToolboxGearLeft))
                };
                // Clears the text only when it equals the placeholder, so text the user typed
                // earlier survives refocusing.
                _searchBox.GotFocus += delegate
                {
                    if (_searchBox.Text == "查找设置或功能")
                    {
                        _searchBox.Text = string.Empty;
                        _searchBox.ForeColor = C_Text;
                    }
                };
                _searchBox.LostFocus += delegate
                {
                    // Whitespace-only input counts as empty and brings the placeholder back.
                    if (string.IsNullOrWhiteSpace(_searchBox.Text))
                    {
                        _searchBox.Text = "查找设置或功能";
                        _searchBox.ForeColor = C_SubText;
                    }
                };
		                _searchBox.KeyDown += delegate(object s, KeyEventArgs e)
		                {
		                    if (e.KeyCode == Keys.Enter)
		                    {
		                        HandleSettingsSearch(_searchBox.Text);
		                        // Suppressing the key press stops Enter from reaching the
		                        // single-line box after the search has been handed off.
		                        e.SuppressKeyPress = true;
		                    }
		                };
                searchHost.Controls.Add(_searchBox);

	                // Re-entrancy guard. Setting _right.Bounds inside layoutShell raises
	                // _right.Resize, which calls layoutShell again; the flag makes that nested
	                // call return at once. The finally block clears the flag even if a step
	                // throws.
	                bool shellArranging = false;
	                Action layoutShell = delegate
	                {
	                    if (shellArranging || IsDisposed) return;
	                    shellArranging = true;
	                    try
	                    {
	                        // 左侧深色导航栏采用“同时考虑绝对宽度与窗口比例”的自适应规则：
	                        // 1) 加上一个十分平滑的绝对宽度渐进项：窗口越宽，左侧栏越宽但增长逐渐减小
	                        // 2) 左侧深色栏最大宽度限制为 300 px，防止过宽时视觉失衡
	                        double phi = 1.618033988749895;
	                        // The proportional term is width / φ³, about width / 4.236, so a
	                        // 1000-pixel client gives about 236.1. widthT moves from 0 at a width
	                        // of S(820) to 1 at S(820) + S(760). The smoothstep t²(3 − 2t) eases
	                        // it: t = 0.5 stays 0.5 and t = 0.25 becomes about 0.156. The result
	                        // is 72 % proportional term plus 28 % of S(218) + S(64)·growth,
	                        // clamped to the S(218)..S(300) range.
	                        double proportionalLeft = ClientSize.Width / (phi * phi * phi);
	                        double widthT = Math.Max(0.0, Math.Min(1.0, (ClientSize.Width - S(820)) / (double)Math.Max(1, S(760))));
	                        double absoluteGrowth = widthT * widthT * (3.0 - 2.0 * widthT);
	                        int leftW = (int)Math.Round(proportionalLeft * 0.72 + (S(218) + S(64) * absoluteGrowth) * 0.28);
	                        leftW = Math.Max(S(218), Math.Min(S(300), leftW));

                        // Both sizes are held to at least 1 so that a minimized or tiny window
                        // never produces zero or negative bounds.
                        int totalH = Math.Max(1, ClientSize.Height);
                        int contentW = Math.Max(1, ClientSize.Width - leftW);

		                        _left.Bounds = new Rectangle(0, 0, leftW, totalH);
		                        _right.Bounds = new Rectangle(leftW, 0, contentW, totalH);
		                        _left.BringToFront();

		                        int topBarH = S(68);
		                        // The top bar takes a fixed S(68) height across the content width,
		                        // and the page host takes everything below it.
		                        _topBar.Bounds = new Rectangle(0, 0, contentW, topBarH);
		                        _pageHost.Bounds = new Rectangle(0, topBarH, contentW, Math.Max(1, totalH - topBarH));
		                        _topBar.BringToFront();

	                        // The search box targets the page width divided by φ, clamped to
	                        // S(360)..S(720). For example, a page width of 800 gives about 494.4,
	                        // which rounds to 494. It is also capped at the page width minus
	                        // S(42), with a floor of S(280), then centred horizontally with a left
	                        // margin of at least S(21).
	                        int pageW = Math.Max(S(420), _right.ClientSize.Width);
	                        int aspectW = (int)Math.Round(pageW / phi);
	                        aspectW = Math.Max(S(360), Math.Min(S(720), aspectW));
	                        searchHost.Width = Math.Min(aspectW, Math.Max(S(280), pageW - S(42)));
	                        searchHost.Location = new Point(Math.Max(S(21), (pageW - searchHost.Width) / 2), S(MapToolboxGearLeft));
		                        // Leaves S(56) of the search bar for the icon and the left inset,
		                        // with the box never narrower than S(120).
		                        _searchBox.Width = Math.Max(S(120), searchHost.ClientSize.Width - S(56));

	                        int navW = Math.Max(S(150), navHost.ClientSize.Width - S(2));
	                        foreach (Control c in navHost.Controls) c.Width = navW;
	                        int identityW = Math.Max(S(90), identity.ClientSize.Width - S(76 + 10));
	                        _lblUser.Width = identityW;
	                        _lblPhone.Width = identityW;
	                    }
	                    finally
	                    {
	                        shellArranging = false;
	                    }
	                };

	                // Layout runs on form resize, on content-panel resize and once when the form
	                // is shown, because the final client size is known only then.
	                Resize += delegate { layoutShell(); };
	                _right.Resize += delegate { layoutShell(); };
		                Shown += delegate { layoutShell(); };

                // The three page panels are built after the delegate is defined but before
                // layoutShell is first called. All three are added to _pageHost at once, and
                // SwitchPage chooses which one is visible.
                _pageHome = BuildHomePage();
                _pageAccount = BuildAccountPage();
	                _pagePluginSettings = BuildPluginSettingsPage();

                _pageHost.Controls.Add(_pageHome);
                _pageHost.Controls.Add(_pageAccount);
	                _pageHost.Controls.Add(_pagePluginSettings);

	                // Applies the initial geometry immediately instead of waiting for the first
	                // Resize event.
	                layoutShell();
	                // 避免“账户待登录/未登录”作为默认显示。
	                if (_lblUser != null) _lblUser.Text = "授权状态读取中";
            }

            /// <summary>
            /// Turns off scrolling on the page root because the options control fills it through
            /// Dock.Fill and presumably manages its own scrolling.
            /// </summary>
            private Panel BuildPluginSettingsPage()
            {
                Panel root = MakePageRoot();
                root.AutoScroll = false;

                _pluginOptionsControl = new SaPluginOptionsControl
                {
                    Dock = DockStyle.Fill,
                    BackColor = C_Back
                };

                root.Controls.Add(_pluginOptionsControl);
                return root;
            }

            /// <summary>
            /// Every nav button shares the same size, S(4) bottom spacing, left-aligned text and
            /// skin colours. The FlowLayoutPanel positions them, and the navHost resize handler and
            /// layoutShell later overwrite their width.
            /// </summary>
            private SkinPillButton MakeNavButton(string text, int x, int y)
            {
		                return new SkinPillButton
		                {
		                    Text = text,
		                    Size = new Size(S(215), S(42)),
	                    // 四个左侧导航同级：主页、航点工具、账户与授权、插件设置
	                    Margin = new Padding(0, 0, 0, S(4)),
	                    Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Regular),
	                    ForeColor = C_Text,
	                    SkinBack = C_Left,
	                    HoverBack = C_ItemHover,
	                    OuterBack = C_Left,
	                    AccentColor = C_Accent,
	                    Radius = 6,
	                    TextAlign = ContentAlignment.MiddleLeft,
	                    Padding = new Padding(S(18), 0, S(8), 0)
	                };
            }
        }
    }
}
