/*
 * Builds the landing and takeoff generator's controls in code: a six-row table sits inside an
 * auto-scrolling panel and holds the environment inputs, the height parameters and the generate
 * buttons. The same viewport can be detached into a host control. In that case the header row is
 * hidden and every row gets a fixed height scaled for DPI. In both modes, resize handlers route
 * through ResizeLandingGeneratorContent, and LandingUiPx scales every pixel value by the form's
 * DPI, clamped to 1–3. Input values persist as key=value lines with Base64-encoded UTF-8 values,
 * and validated business settings are copied into the configured fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.Controls;
using MissionPlanner.Utilities;
using RotateWaypointsPlugin1;

namespace MissionPlanner.Plugins
{
    public partial class LandingPointGeneratorForm : Form
    {
        public void BindWaypointBuffer(IntPtr ptr, int count) {}

        /// <summary>
        /// The root table uses Dock None because ResizeLandingGeneratorContent sets its size by
        /// hand, which lets the scroll host scroll it. Root and viewport are stored so
        /// DetachUiForEmbeddedHost can reuse them. The responsiveUiReady flag stops resize work
        /// until Load has fitted the window to the screen's working area.
        /// </summary>
        private void InitializeComponent()
        {
            Label FieldLabel(string text)
            {
                return new Label
                {
                    Text = text,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(0, 4, 8, 4),
                    AutoSize = false
                };
            }

            TextBox InputBox(string value)
            {
                return new TextBox
                {
                    Text = value,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0, 5, 12, 5)
                };
            }

            Button MakeLegacyDeleteButton(string text)
            {
                return new Button
                {
                    Text = text,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(2, 0, 2, 0),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.Transparent,
                    ForeColor = Color.Red,
                    UseVisualStyleBackColor = false,
                    Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular),
                    Cursor = Cursors.Hand,
                    TabStop = false,
                    FlatAppearance =
                    {
                        BorderSize = 0,
                        MouseOverBackColor = Color.FromArgb(35, Color.Red),
                        MouseDownBackColor = Color.FromArgb(55, Color.Red)
                    }
                };
            }

            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(540, 486);
            this.MinimumSize = Size.Empty;
            this.MaximumSize = Size.Empty;
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.Text = "起降航线生成公测版V2.0";
            this.Padding = new Padding(18);
            this.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.None,
                ColumnCount = 1,
                RowCount = 6,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 106F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 155F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            _embeddedUiRoot = root;

            Panel header = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8)
            };
            Label title = new Label
            {
                Text = "起降航线生成",
                Font = new Font(this.Font, FontStyle.Bold),
                Location = new Point(2, 0),
                AutoSize = true
            };
            title.Font = new Font(title.Font.FontFamily, 13F, FontStyle.Bold);
            Label subtitle = new Label
            {
                Text = "设置环境条件和起降业务参数后生成安全航线",
                ForeColor = SystemColors.GrayText,
                Location = new Point(3, 27),
                AutoSize = true
            };
            TableLayoutPanel legacyDeleteButtons = new TableLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 176,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 4, 0, 14),
                BackColor = Color.Transparent
            };
            legacyDeleteButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            legacyDeleteButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            legacyDeleteButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Button btnLegacyDeleteTakeoff = MakeLegacyDeleteButton("删除起飞");
            Button btnLegacyDeleteLanding = MakeLegacyDeleteButton("删除降落");
            btnLegacyDeleteTakeoff.Click += (s, ev) => DeleteGeneratedRouteFromLegacyWindow(true);
            btnLegacyDeleteLanding.Click += (s, ev) => DeleteGeneratedRouteFromLegacyWindow(false);
            legacyDeleteButtons.Controls.Add(btnLegacyDeleteTakeoff, 0, 0);
            legacyDeleteButtons.Controls.Add(btnLegacyDeleteLanding, 1, 0);
            header.Controls.Add(legacyDeleteButtons);
            header.Controls.Add(title);
            header.Controls.Add(subtitle);
            root.Controls.Add(header, 0, 0);

            // 第二行：环境条件。
            GroupBox envGroup = new GroupBox { Text = "环境条件（可选）", Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 10), Margin = new Padding(0, 0, 0, 10) };
            TableLayoutPanel envLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 7,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            envLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56F));
            envLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            envLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 26F));
            envLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60F));
            envLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60F));
            envLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60F));
            envLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58F));
            envLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            envLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

            _lblWindDirection = FieldLabel("风向");
            _txtWindDirection = InputBox("");
            _lblWindDegreeSymbol = new Label
            {
                Text = "°",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 4, 0, 4)
            };
            _chkHasWind = new CheckBox
            {
                Text = "启用",
                AutoSize = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(4, 5, 0, 3)
            };

            envLayout.Controls.Add(_lblWindDirection, 0, 0);
            envLayout.Controls.Add(_txtWindDirection, 1, 0);
            envLayout.Controls.Add(_lblWindDegreeSymbol, 2, 0);
            envLayout.SetColumnSpan(_chkHasWind, 4);
            envLayout.Controls.Add(_chkHasWind, 3, 0);

            _lblMountain = FieldLabel("障碍");
            _txtMountain1 = InputBox("0");
            _txtMountain2 = InputBox("0");
            _txtMountain3 = InputBox("0");
            _chkHasMountain = new CheckBox
            {
                Text = "启用",
                AutoSize = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(4, 5, 0, 3)
            };

            envLayout.Controls.Add(_lblMountain, 0, 1);
            envLayout.Controls.Add(_txtMountain1, 1, 1);
            envLayout.Controls.Add(_txtMountain2, 3, 1);
            envLayout.Controls.Add(_txtMountain3, 4, 1);
            envLayout.Controls.Add(_chkHasMountain, 6, 1);

            Label mountainUnitHint = new Label
            {
                Text = "长 / 宽 / 高(m)",
                Dock = DockStyle.Fill,
                ForeColor = SystemColors.GrayText,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(2, 5, 2, 3)
            };
            envLayout.Controls.Add(mountainUnitHint, 5, 1);

            envGroup.Controls.Add(envLayout);
            root.Controls.Add(envGroup, 0, 1);

            GroupBox heightGroup = new GroupBox { Text = "起降参数", Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 10), Margin = new Padding(0, 0, 0, 10) };
            TableLayoutPanel heightLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 3,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            heightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            heightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            heightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108F));
            heightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            heightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            heightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            heightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            _lblTakeoffHeight = FieldLabel("起飞高度 (m)");
            _txtTakeoffHeight = InputBox(DefaultTakeoffAltMeters.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            _lblLandingHeight = FieldLabel("降落高度 (m)");
            _txtLandingHeight = InputBox(DefaultLandingAltMeters.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            heightLayout.Controls.Add(_lblTakeoffHeight, 0, 0);
            heightLayout.Controls.Add(_txtTakeoffHeight, 1, 0);
            heightLayout.Controls.Add(_lblLandingHeight, 2, 0);
            heightLayout.Controls.Add(_txtLandingHeight, 3, 0);

            _lblLandingNearDistance = FieldLabel("近进点距离 (m)");
            _txtLandingNearDistance = InputBox(DefaultLandingNearDistanceMeters.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            heightLayout.Controls.Add(_lblLandingNearDistance, 0, 1);
            heightLayout.Controls.Add(_txtLandingNearDistance, 1, 1);
            Label nearDistanceHint = new Label
            {
                Text = "距 Home 的水平距离",
                ForeColor = SystemColors.GrayText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 4, 0, 4)
            };
            heightLayout.SetColumnSpan(nearDistanceHint, 2);
            heightLayout.Controls.Add(nearDistanceHint, 2, 1);
            Label rangeHint = new Label
            {
                Text = "高度规则：普通降落接入点保持任务航高；仅近进点与落点使用“降落高度”。",
                ForeColor = SystemColors.GrayText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Margin = new Padding(0, 5, 0, 0)
            };
            heightLayout.SetColumnSpan(rangeHint, 4);
            heightLayout.Controls.Add(rangeHint, 0, 2);

            heightGroup.Controls.Add(heightLayout);
            root.Controls.Add(heightGroup, 0, 2);

            Label businessHint = new Label
            {
                Text = "自动生成点将写为 WAYPOINT；重复生成会替换当前界面中已有自动起降段。",
                ForeColor = SystemColors.GrayText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(4, 2, 0, 0),
                AutoEllipsis = true
            };
            root.Controls.Add(businessHint, 0, 3);

            _btnMathMode2 = new Button
            {
                Text = "指定模式：设置起飞与降落航点",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 0, 3),
                Height = 42,
                Font = new Font(this.Font, FontStyle.Bold)
            };
            _btnMathMode2.Click += EmbeddedAwareMathMode2_Click;
            root.Controls.Add(_btnMathMode2, 0, 4);

            TableLayoutPanel actionLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));

            _btnGenerate = new Button
            {
                Text = "生成起飞航线",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 8, 0),
                Height = 46
            };
            _btnGenerate.Click += new System.EventHandler(this._btnGenerate_Click);

            _btnGenerateLanding = new Button
            {
                Text = "生成降落航线",
                Dock = DockStyle.Fill,
                Margin = new Padding(8, 4, 0, 0),
                Height = 46
            };
            _btnGenerateLanding.Click += new System.EventHandler(this._btnGenerateLanding_Click);

            actionLayout.Controls.Add(_btnGenerate, 0, 0);
            actionLayout.Controls.Add(_btnGenerateLanding, 1, 0);
            root.Controls.Add(actionLayout, 0, 5);

            // 在响应式 root 上再套一层滚动视口。
            Panel scrollHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            _embeddedUiViewport = scrollHost;
            scrollHost.Controls.Add(root);
            this.Controls.Add(scrollHost);
            this.AcceptButton = _btnGenerate;
            bool responsiveUiReady = false;
            EventHandler resizeUiContent = (s, ev) =>
            {
                if (!responsiveUiReady)
                    return;
                ResizeLandingGeneratorContent(scrollHost, root);
            };
            scrollHost.Resize += resizeUiContent;
            this.Load += (s, ev) =>
            {
                responsiveUiReady = true;
                FitLandingGeneratorToWorkingArea();
                ResizeLandingGeneratorContent(scrollHost, root);
            };
            this.ResumeLayout(false);
        }

        /// <summary>
        /// A true flag deletes the takeoff segment and false deletes the landing segment. The gate
        /// callback falls back to this form when it is handed a null owner. The UI is notified only
        /// when TryDelete reports success.
        /// </summary>
        private void DeleteGeneratedRouteFromLegacyWindow(bool isTakeoff)
        {
            IWin32Window owner = this;
            if (TakeoffLandingRouteDeleteAction.TryDelete(
                isTakeoff,
                owner,
                gateOwner => QuantumAccessGate.EnsureUnlockedOrPromptLogin(gateOwner ?? owner)))
            {
                TakeoffLandingRouteDeleteAction.NotifyUi();
            }
        }

        /// <summary>
        /// Requires InitializeComponent to have run first, otherwise it throws. It sets the
        /// embedded flags so the mode-2 button and resizing switch to host behaviour, then returns
        /// the viewport for the caller to parent.
        /// </summary>
        internal Control DetachUiForEmbeddedHost(Action openMode2)
        {
            if (_embeddedUiViewport == null || _embeddedUiRoot == null)
                throw new InvalidOperationException("起降航线 UI 尚未初始化。");

            _embeddedUiMode = true;
            _embeddedMode2Requested = openMode2;
            // The viewport is removed only while this form is still its parent, so the host's
            // control collection is left alone.
            if (ReferenceEquals(_embeddedUiViewport.Parent, this))
                this.Controls.Remove(_embeddedUiViewport);

            _embeddedUiViewport.Dock = DockStyle.Fill;
            _embeddedUiViewport.Margin = Padding.Empty;
            _embeddedUiViewport.Padding = Padding.Empty;

            // 嵌入宿主时隐藏原标题行，其余各行改为固定高度。
            var embeddedHeader = _embeddedUiRoot.GetControlFromPosition(0, 0);
            if (embeddedHeader != null)
                embeddedHeader.Visible = false;
            // Row 0 gets zero height to collapse the hidden header. Example: at 150% scale, row 1
            // becomes 165 px. The rows sum to 110+144+55×3 = 419 logical pixels, which matches the
            // embedded height used during resizing.
            if (_embeddedUiRoot.RowStyles.Count >= 6)
            {
                _embeddedUiRoot.RowStyles[0] = new RowStyle(SizeType.Absolute, 0F);
                _embeddedUiRoot.RowStyles[1] = new RowStyle(SizeType.Absolute, LandingUiPx(110));
                _embeddedUiRoot.RowStyles[2] = new RowStyle(SizeType.Absolute, LandingUiPx(144));
                _embeddedUiRoot.RowStyles[3] = new RowStyle(SizeType.Absolute, LandingUiPx(55));
                _embeddedUiRoot.RowStyles[4] = new RowStyle(SizeType.Absolute, LandingUiPx(55));
                _embeddedUiRoot.RowStyles[5] = new RowStyle(SizeType.Absolute, LandingUiPx(55));
            }
            // Top and bottom padding of 8 and 13 add the extra 21 logical pixels to the embedded
            // natural height.
            _embeddedUiRoot.Padding = new Padding(LandingUiPx(13), LandingUiPx(8), LandingUiPx(13), LandingUiPx(13));
            _embeddedUiRoot.Margin = Padding.Empty;
            // The handler keeps the root sized as the host resizes, and the direct call sizes it
            // once now.
            _embeddedUiViewport.Resize += EmbeddedUiViewport_Resize;
            ResizeLandingGeneratorContent(_embeddedUiViewport, _embeddedUiRoot);
            return _embeddedUiViewport;
        }

        /// <summary>
        /// Lets the embedded host create the mode-2 parameter form itself.
        /// </summary>
        internal TakeoffLandingMathParameterForm CreateEmbeddedMathMode2Form()
        {
            return CreateMathMode2Form();
        }

        private void EmbeddedUiViewport_Resize(object sender, EventArgs e)
        {
            // Ignored unless embedded mode is on and both controls exist.
            if (!_embeddedUiMode || _embeddedUiViewport == null || _embeddedUiRoot == null)
                return;
            ResizeLandingGeneratorContent(_embeddedUiViewport, _embeddedUiRoot);
        }

        /// <summary>
        /// In embedded mode with a registered callback, the host opens mode 2; otherwise the
        /// standalone window opens.
        /// </summary>
        private void EmbeddedAwareMathMode2_Click(object sender, EventArgs e)
        {
            Action embedded = _embeddedMode2Requested;
            if (_embeddedUiMode && embedded != null)
            {
                embedded();
                return;
            }
            OpenMathMode2Window();
        }
        // Windows 不是所有机型都采用 1920x1080 / 100% DPI。
        // 取 .NET 进程感知 DPI 计算浮窗 UI 尺寸的缩放比例。
        private float GetLandingUiDpiScale()
        {
            try
            {
                using (Graphics graphics = this.CreateGraphics())
                {
                    // Example: 144 DPI gives 1.5.
                    float scale = graphics.DpiX / 96f;
                    if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f)
                        return 1f;
                    // Clamped to 1–3, so 72 DPI yields 1 and 384 DPI yields 3; any exception also
                    // yields 1.
                    return Math.Max(1f, Math.Min(3f, scale));
                }
            }
            catch
            {
                return 1f;
            }
        }

        private int LandingUiPx(int logicalPixels)
        {
            // The scale is read again on every call. Example: 55 at 1.25 is 68.75, which rounds to
            // 69; the result is never below 1.
            return Math.Max(1, (int)Math.Round(logicalPixels * GetLandingUiDpiScale()));
        }

        /// <summary>
        /// Example: a 1920×1040 working area at scale 1.5 gives an 18 px margin and 1884×1004
        /// available. Width is min(834, 1884) = 834, height is min(788, 1004) = 788, the minimum
        /// size is 630×540, and the window is centred.
        /// </summary>
        private void FitLandingGeneratorToWorkingArea()
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // An empty working area leaves the size unchanged.
            if (work.Width <= 0 || work.Height <= 0)
                return;

            int outerMargin = LandingUiPx(12);
            const int DesiredWidth = 556;
            const int DesiredHeight = 525;
            int availableWidth = Math.Max(1, work.Width - outerMargin * 2);
            int availableHeight = Math.Max(1, work.Height - outerMargin * 2);
            // 先用设备无关逻辑像素做窗口布局；最后由系统 DPI 放大。
            // 这样 2K/4K 屏的 125% 与 150% DPI 都不会按 96 DPI 被当成小窗口。
            // 窗口不超过屏幕工作区；内容超过屏幕高度时用底层 AutoScroll 承载。
            int width = Math.Min(LandingUiPx(DesiredWidth), availableWidth);
            int height = Math.Min(LandingUiPx(DesiredHeight), availableHeight);
            // The minimum never exceeds the chosen size, so a small screen cannot push the window
            // past the working area.
            this.MinimumSize = new Size(Math.Min(LandingUiPx(420), width), Math.Min(LandingUiPx(360), height));
            this.Size = new Size(width, height);
            this.Location = new Point(work.Left + Math.Max(0, (work.Width - this.Width) / 2), work.Top + Math.Max(0, (work.Height - this.Height) / 2));
        }

        /// <summary>
        /// Does nothing for null or disposed controls. Root is placed at AutoScrollPosition, whose
        /// offsets are negative while scrolled, so it stays aligned with the current scroll.
        /// </summary>
        private void ResizeLandingGeneratorContent(Panel scrollHost, TableLayoutPanel root)
        {
            if (scrollHost == null || root == null || scrollHost.IsDisposed || root.IsDisposed)
                return;

            if (_embeddedUiMode)
            {
                int embeddedNaturalHeight = LandingUiPx(419) + LandingUiPx(21);
                bool needsEmbeddedVerticalScroll = embeddedNaturalHeight > scrollHost.ClientSize.Height;
                // The vertical scroll bar's width is subtracted only when content is taller than
                // the client area, so the content does not run under the bar.
                int embeddedWidth = scrollHost.ClientSize.Width - (needsEmbeddedVerticalScroll ? SystemInformation.VerticalScrollBarWidth : 0);
                root.Location = scrollHost.AutoScrollPosition;
                // Embedded width is at least 377 logical pixels, and height is always the natural
                // height.
                root.Size = new Size(Math.Max(LandingUiPx(377), Math.Max(1, embeddedWidth)), Math.Max(1, embeddedNaturalHeight));
                return;
            }

            // Example at 100%: a 540×400 client needs vertical scrolling, so root becomes (540
            // minus the bar width)×450, and the extra 50 px scrolls.
            int naturalContentWidth = LandingUiPx(504);
            int naturalContentHeight = LandingUiPx(450);
            bool needsVerticalScroll = naturalContentHeight > scrollHost.ClientSize.Height;
            int contentWidth = scrollHost.ClientSize.Width - (needsVerticalScroll ? SystemInformation.VerticalScrollBarWidth : 0);
            root.Location = scrollHost.AutoScrollPosition;
            // 出现垂直滚动条时扣除其宽度，内容宽高不小于自然尺寸。
            root.Size = new Size(
                Math.Max(naturalContentWidth, Math.Max(1, contentWidth)),
                Math.Max(naturalContentHeight, Math.Max(1, scrollHost.ClientSize.Height)));
        }

        /// <summary>
        /// Prefers UserAppDataPath, then roaming AppData\MissionPlanner when that is blank. It uses
        /// the temp folder if any step throws, including directory creation, and the file name is
        /// the same in every case.
        /// </summary>
        private static string GetLandingUiMemoryFilePath()
        {
            try
            {
                string folder = Application.UserAppDataPath;
                if (string.IsNullOrWhiteSpace(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MissionPlanner");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "RotateWaypointsPlugin1.LandingPointGeneratorForm.ui.ini");
            }
            catch
            {
                return Path.Combine(Path.GetTempPath(), "RotateWaypointsPlugin1.LandingPointGeneratorForm.ui.ini");
            }
        }

        /// <summary>
        /// Base64 keeps '=' and line breaks in user text from breaking the key=value line format;
        /// null is stored as empty.
        /// </summary>
        private static string EncodeUiMemoryValue(string value)
        {
            if (value == null)
                value = string.Empty;
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Null or invalid Base64 returns an empty string instead of throwing.
        /// </summary>
        private static string DecodeUiMemoryValue(string value)
        {
            try
            {
                if (value == null)
                    return string.Empty;
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void SetTextBoxMemory(TextBox box, string value)
        {
            if (box != null)
                box.Text = value ?? string.Empty;
        }

        private static void SetCheckBoxMemory(CheckBox box, string value)
        {
            if (box == null)
                return;
            // Only "1" or "true", compared case-insensitively, checks the box; anything else,
            // including null, unchecks it.
            box.Checked = string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing file leaves current values. Keys are case-insensitive and a later duplicate
        /// overwrites an earlier one. Missing keys leave their control untouched, but an
        /// undecodable value blanks it. Exceptions are swallowed, so values applied before a
        /// failure stay.
        /// </summary>
        private void LoadLandingUiMemory()
        {
            try
            {
                string path = GetLandingUiMemoryFilePath();
                if (!File.Exists(path))
                    return;

                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    int eq = line.IndexOf('=');
                    // Lines with no '=' or an empty key are skipped.
                    if (eq <= 0)
                        continue;
                    string key = line.Substring(0, eq).Trim();
                    // Only the first '=' splits, so Base64 padding stays in the value.
                    string val = line.Substring(eq + 1).Trim();
                    values[key] = DecodeUiMemoryValue(val);
                }

                string v;
                if (values.TryGetValue("WindDirection", out v)) SetTextBoxMemory(_txtWindDirection, v);
                if (values.TryGetValue("HasWind", out v)) SetCheckBoxMemory(_chkHasWind, v);
                if (values.TryGetValue("Mountain1", out v)) SetTextBoxMemory(_txtMountain1, v);
                if (values.TryGetValue("Mountain2", out v)) SetTextBoxMemory(_txtMountain2, v);
                if (values.TryGetValue("Mountain3", out v)) SetTextBoxMemory(_txtMountain3, v);
                if (values.TryGetValue("HasMountain", out v)) SetCheckBoxMemory(_chkHasMountain, v);
                if (values.TryGetValue("TakeoffHeight", out v)) SetTextBoxMemory(_txtTakeoffHeight, v);
                if (values.TryGetValue("LandingHeight", out v)) SetTextBoxMemory(_txtLandingHeight, v);
                if (values.TryGetValue("LandingNearDistance", out v)) SetTextBoxMemory(_txtLandingNearDistance, v);

            }
            catch
            {
                // 记忆文件损坏不影响功能界面使用。
            }
        }

        /// <summary>
        /// Rewrites all nine keys each time and replaces the whole file. Checkboxes are stored as
        /// "1"/"0", and null controls as empty.
        /// </summary>
        private void SaveLandingUiMemory()
        {
            try
            {
                string path = GetLandingUiMemoryFilePath();
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(folder))
                    Directory.CreateDirectory(folder);

                List<string> lines = new List<string>();
                lines.Add("WindDirection=" + EncodeUiMemoryValue(_txtWindDirection != null ? _txtWindDirection.Text : string.Empty));
                lines.Add("HasWind=" + EncodeUiMemoryValue((_chkHasWind != null && _chkHasWind.Checked) ? "1" : "0"));
                lines.Add("Mountain1=" + EncodeUiMemoryValue(_txtMountain1 != null ? _txtMountain1.Text : string.Empty));
                lines.Add("Mountain2=" + EncodeUiMemoryValue(_txtMountain2 != null ? _txtMountain2.Text : string.Empty));
                lines.Add("Mountain3=" + EncodeUiMemoryValue(_txtMountain3 != null ? _txtMountain3.Text : string.Empty));
                lines.Add("HasMountain=" + EncodeUiMemoryValue((_chkHasMountain != null && _chkHasMountain.Checked) ? "1" : "0"));
                lines.Add("TakeoffHeight=" + EncodeUiMemoryValue(_txtTakeoffHeight != null ? _txtTakeoffHeight.Text : string.Empty));
                lines.Add("LandingHeight=" + EncodeUiMemoryValue(_txtLandingHeight != null ? _txtLandingHeight.Text : string.Empty));
                lines.Add("LandingNearDistance=" + EncodeUiMemoryValue(_txtLandingNearDistance != null ? _txtLandingNearDistance.Text : string.Empty));
                File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
            }
            catch
            {
                // 保存失败不影响生成逻辑。
            }
        }

        /// <summary>
        /// Checks the three boxes in order and stops at the first failure with its message. The
        /// configured fields change only when all three pass.
        /// </summary>
        private bool TryReadBusinessSettings(out string error)
        {
            error = "";
            double takeoff;
            if (!TryParseTextBoxDouble(_txtTakeoffHeight, out takeoff) || !TakeoffLandingBusinessRules.IsValidHeight(takeoff))
            {
                error = "起飞高度无效，请输入 0 至 10000 米之间的数值。";
                return false;
            }
            double landing;
            if (!TryParseTextBoxDouble(_txtLandingHeight, out landing) || !TakeoffLandingBusinessRules.IsValidHeight(landing))
            {
                error = "降落高度无效，请输入 0 至 10000 米之间的数值。";
                return false;
            }
            double near;
            if (!TryParseTextBoxDouble(_txtLandingNearDistance, out near) || !TakeoffLandingBusinessRules.IsValidNearPointDistance(near))
            {
                error = "降落近进点距离无效，请输入大于 0 米的数值。";
                return false;
            }

            // Assigned together only after every check passes, so the fields never mix new and
            // stale values.
            _configuredTakeoffHeightMeters = takeoff;
            _configuredLandingHeightMeters = landing;
            _configuredLandingNearDistanceMeters = near;
            return true;
        }
    }
}
