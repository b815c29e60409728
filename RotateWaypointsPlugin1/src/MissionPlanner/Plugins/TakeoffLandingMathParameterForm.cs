/*
 * Builds a Windows Forms dialog that edits a takeoff-and-landing route profile, asks an injected
 * asynchronous provider for a preview of both routes, and passes an adopted preview to one of two
 * injected write callbacks. Any input change drops the prepared preview. A preview is adopted only
 * when it is valid and both routes succeeded, and a write is refused unless a key built from the
 * current inputs equals the key of the profile that produced the preview. The same control tree
 * either stays in the form, in a wide or compact scrolling layout chosen by width, or is detached
 * by DetachUiForEmbeddedHost into a host that supplies map-preview and close callbacks. Nested
 * editors for the two sections, the airspace constraint and the avoidance points feed
 * TryBuildProfile, and ApplyProfile pushes a profile back into them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MissionPlanner.Plugins
{
    /// <summary>
    /// Owns the preview lifecycle. _lastPreview and _lastPreviewProfile are set together only when
    /// a finished run is adopted, and ClearPreparedPreview clears them together and disposes the
    /// old preview. Every control change that can alter the result calls ClearPreparedPreview, so
    /// the write buttons never act on a preview built from inputs that were edited later.
    /// </summary>
    internal sealed class TakeoffLandingMathParameterForm : Form
    {
        /// <summary>
        /// Called with a Clone of the built profile and the run's cancellation token.
        /// PreviewButton_Click disposes the returned preview unless it is adopted, so the provider
        /// should hand back a preview the form may own.
        /// </summary>
        private readonly Func<TakeoffLandingMathProfile, CancellationToken, Task<TakeoffLandingMathPreview>> _previewProvider;
        /// <summary>
        /// The write callbacks return true when the write succeeded. They receive the adopted
        /// preview and a Clone of the profile that produced it, not the current inputs; a false
        /// result or an exception leaves the preview writable.
        /// </summary>
        private readonly Func<TakeoffLandingMathPreview, TakeoffLandingMathProfile, bool> _writeTakeoff;
        private readonly Func<TakeoffLandingMathPreview, TakeoffLandingMathProfile, bool> _writeLanding;
        private readonly SectionEditor _takeoffEditor;
        private readonly SectionEditor _landingEditor;
        private readonly AirspaceConstraintEditor _airspaceEditor;
        private readonly AvoidancePointLauncher _avoidanceEditor;
        /// <summary>
        /// Shared point count for both sections. Its ValueChanged handler copies the value into
        /// both section editors and drops the preview, because the section editors' own count boxes
        /// are hidden or read-only.
        /// </summary>
        private readonly NumericUpDown _specifiedWaypointCount;
        private readonly Label _statusTitle;
        private readonly Label _statusDetail;
        private readonly Label _accelerationStatus;
        private readonly ProgressBar _progressBar;
        private readonly CheckBox _hasWind;
        private readonly NumericUpDown _windDirectionDegrees;
        private readonly NumericUpDown _takeoffHeightMeters;
        private readonly NumericUpDown _landingHeightMeters;
        /// <summary>
        /// Kept as text, unlike the other numeric inputs, so its allowed range comes from the
        /// business rule that TryBuildProfile checks, not from control limits.
        /// </summary>
        private readonly TextBox _landingNearDistanceMeters;
        private readonly CheckBox _preserveLandingApproachAltitudeOnWriteback;
        private readonly TakeoffLandingRoutePreviewControl _routePreview;
        private readonly Button _previewButton;
        private readonly Button _cancelPreviewButton;
        private readonly Button _writeTakeoffButton;
        private readonly Button _writeLandingButton;
        /// <summary>
        /// The adopted preview. It is non-null only when it was valid, had both routes computed and
        /// both succeeded. Its per-route written flags decide which write button SetPreviewRunning
        /// enables.
        /// </summary>
        private TakeoffLandingMathPreview _lastPreview;
        /// <summary>
        /// Non-null only while a preview run is in progress. The run's finally block nulls the
        /// field before disposing the source, so later cancel calls see null instead of a disposed
        /// object.
        /// </summary>
        private CancellationTokenSource _previewCancellation;
        private bool _previewRunning;
        /// <summary>
        /// Close handshake: a close request during a run sets _closeAfterPreviewStops and is
        /// cancelled. When the run ends, the finally block clears that flag, sets
        /// _closingAfterPreviewStops and posts Close, and FormClosing then lets this second close
        /// through.
        /// </summary>
        private bool _closeAfterPreviewStops;
        private bool _closingAfterPreviewStops;
        private TakeoffLandingMathProfile _lastPreviewProfile;
        /// <summary>
        /// Re-entrancy guard for the shared count's ValueChanged handler. ApplyProfile also sets
        /// it, so loading a profile neither rebuilds editor rows twice nor clears the preview and
        /// overwrites the status.
        /// </summary>
        private bool _synchronizingPointCount;
        /// <summary>
        /// Set true by DetachUiForEmbeddedHost. Nothing in this class sets it back, so once
        /// detached the embedded layout branch and the host callbacks stay in use.
        /// </summary>
        private bool _embeddedHostMode;
        private Action _embeddedCloseRequested;
        /// <summary>
        /// Host callbacks stored on detach. Each of the four map callbacks is invoked inside
        /// try/catch, so an exception in the host never interrupts preview, clear, reset or write
        /// handling here.
        /// </summary>
        private Action<TakeoffLandingMathPreview> _embeddedMapPreviewShow;
        private Action _embeddedMapPreviewClear;
        private Func<bool> _embeddedMapPreviewReset;
        private Action<TakeoffLandingMathOperation> _embeddedMapPreviewWritten;
        /// <summary>
        /// The scrolling panel that is handed to a host, and the root table inside it that the
        /// layout closure rearranges; both are assigned once in the constructor.
        /// </summary>
        private Panel _embeddedViewport;
        private TableLayoutPanel _embeddedRoot;
        /// <summary>
        /// The layout closure built in the constructor, kept so DetachUiForEmbeddedHost can run it
        /// outside the Load handler.
        /// </summary>
        private Action _applyResponsiveLayout;
        /// <summary>
        /// False until Load or detaching. Until then viewport resizes skip the layout closure, and
        /// the closure also returns at once, so the constructor's partly built tree is never
        /// rearranged early.
        /// </summary>
        private bool _responsiveUiReady;
        /// <summary>
        /// These two values are not edited in the UI. ApplyProfile loads them from the profile with
        /// clamps of 1..32 and 32..4096, and TryBuildProfile copies them into every built profile,
        /// so they take part in the profile key.
        /// </summary>
        private int _candidateAttemptLimit = 10;
        private int _hybridCandidateBatchSize = 512;

        /// <summary>
        /// Builds the full control tree in its wide-layout arrangement, wires the events, then
        /// applies initialProfile, or the default profile when it is null. The final arrangement is
        /// not chosen here: the Load handler or DetachUiForEmbeddedHost runs the responsive layout
        /// closure defined below.
        /// </summary>
        public TakeoffLandingMathParameterForm(
            TakeoffLandingMathProfile initialProfile,
            Func<TakeoffLandingMathProfile, CancellationToken, Task<TakeoffLandingMathPreview>> previewProvider,
            Func<TakeoffLandingMathPreview, TakeoffLandingMathProfile, bool> writeTakeoff,
            Func<TakeoffLandingMathPreview, TakeoffLandingMathProfile, bool> writeLanding)
        {
            // Local factory for the two flat, borderless delete buttons in the title area. TabStop
            // is off, so keyboard focus skips them, and the hover and pressed colours are
            // translucent versions of the red text colour.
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
                    Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, FontStyle.Regular),
                    Cursor = Cursors.Hand,
                    TabStop = false,
                    FlatAppearance =
                    {
                        BorderSize = 0,
                        MouseOverBackColor = Color.FromArgb(35, Color.Red),
                        MouseDownBackColor = Color.FromArgb(55, Color.Red),
                    },
                };
            }

            // All three callbacks are required; a null one throws ArgumentNullException before any
            // control is created.
            _previewProvider = previewProvider ?? throw new ArgumentNullException("previewProvider");
            _writeTakeoff = writeTakeoff ?? throw new ArgumentNullException("writeTakeoff");
            _writeLanding = writeLanding ?? throw new ArgumentNullException("writeLanding");

            Text = "智能起降航线 - 指定模式";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // Size limits are cleared here; FitMathWindowToWorkingArea sets the real minimum and
            // size when the form loads.
            MinimumSize = Size.Empty;
            MaximumSize = Size.Empty;
            ClientSize = new Size(1380, 800);
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // Dock is None because in both standalone layouts root is sized and positioned by hand
            // inside the scrolling viewport, so it can be larger than the window and scroll. The
            // embedded layout switches it to Fill.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.None,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(16),
            };
            // Wide layout: a 58/42 split between parameters and route preview, with a fixed
            // 88-pixel header row, a filling middle row and a fixed 62-pixel button row.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
            // Stored so DetachUiForEmbeddedHost can check that construction finished before it
            // detaches the tree.
            _embeddedRoot = root;

            TableLayoutPanel header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 390F));
            Panel titlePanel = new Panel { Dock = DockStyle.Fill };
            Label title = new Label
            {
                Text = "智能起降航线 · 指定模式",
                Font = new System.Drawing.Font(this.Font.FontFamily, 14F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(0, 5),
            };
            Label subtitle = new Label
            {
                Text = "设置每条路线的航点数量和飞行参数，系统会同时生成起飞与降落航线。",
                ForeColor = SystemColors.GrayText,
                AutoSize = false,
                AutoEllipsis = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Location = new Point(2, 42),
                Height = 32,
            };
            // Holds the two delete buttons docked to the right edge of titlePanel. The subtitle is
            // absolutely placed, so its width is adjusted by hand in the Resize handler below to
            // stop it running under this bar.
            TableLayoutPanel legacyDeleteBar = new TableLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 176,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 4, 0, 14),
                BackColor = Color.Transparent,
            };
            legacyDeleteBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            legacyDeleteBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            legacyDeleteBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Button deleteTakeoffBesideLegacy = MakeLegacyDeleteButton("删除起飞");
            Button deleteLandingBesideLegacy = MakeLegacyDeleteButton("删除降落");
            // Both buttons call the same routine, with true for takeoff and false for landing. The
            // delete acts on the mission, not on the preview held by this form.
            deleteTakeoffBesideLegacy.Click += (a, b) => DeleteGeneratedRouteFromLegacySpecifiedWindow(true);
            deleteLandingBesideLegacy.Click += (a, b) => DeleteGeneratedRouteFromLegacySpecifiedWindow(false);
            legacyDeleteBar.Controls.Add(deleteTakeoffBesideLegacy, 0, 0);
            legacyDeleteBar.Controls.Add(deleteLandingBesideLegacy, 1, 0);
            titlePanel.Controls.Add(legacyDeleteBar);
            titlePanel.Controls.Add(title);
            titlePanel.Controls.Add(subtitle);
            // Example: a title panel 600 pixels wide gives a subtitle of 600 − 176 − 12 = 412
            // pixels; the floor keeps it at 80 or more.
            titlePanel.Resize += (a, b) => subtitle.Width = Math.Max(80, titlePanel.ClientSize.Width - legacyDeleteBar.Width - 12);
            header.Controls.Add(titlePanel, 0, 0);

            GroupBox waypointInput = new GroupBox
            {
                Text = "每条路线航点数量",
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 6, 12, 8),
                Margin = new Padding(12, 0, 0, 0),
            };
            TableLayoutPanel waypointInputLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0),
            };
            waypointInputLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74F));
            waypointInputLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
            waypointInputLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Label waypointCountLabel = new Label
            {
                Text = "航点数",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new System.Drawing.Font(this.Font.FontFamily, 9F, FontStyle.Bold),
            };
            waypointInputLayout.Controls.Add(waypointCountLabel, 0, 0);
            // Whole numbers 1..128, default 5. NormalizeSectionPointCount uses the same upper
            // limit of 128, so a count loaded from a profile can never exceed what this box can
            // show.
            _specifiedWaypointCount = Number(1M, 128M, 0, 5M, 1M);
            _specifiedWaypointCount.Font = new System.Drawing.Font(this.Font.FontFamily, 12F, FontStyle.Bold);
            _specifiedWaypointCount.TextAlign = HorizontalAlignment.Center;
            waypointInputLayout.Controls.Add(_specifiedWaypointCount, 1, 0);
            Label waypointCountHint = new Label
            {
                Text = "起飞和降落分别生成相同数量",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = SystemColors.GrayText,
                AutoEllipsis = true,
            };
            waypointInputLayout.Controls.Add(waypointCountHint, 2, 0);
            waypointInput.Controls.Add(waypointInputLayout);
            header.Controls.Add(waypointInput, 1, 0);
            root.Controls.Add(header, 0, 0);
            root.SetColumnSpan(header, 2);

            TableLayoutPanel left = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 8, 0),
            };
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 61F));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 39F));
            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            _takeoffEditor = new SectionEditor("起飞");
            _landingEditor = new SectionEditor("降落");
            _airspaceEditor = new AirspaceConstraintEditor();
            // Any airspace edit makes the prepared preview stale, so it is dropped, the write
            // buttons go off and the status asks for a new preview.
            _airspaceEditor.ConstraintChanged += (a, b) =>
            {
                ClearPreparedPreview();
                SetStatus("空域限制已更新", "请重新生成预览，9.3 将从限制段终点继续规划至任务航点。", SystemColors.ControlText);
            };
            _avoidanceEditor = new AvoidancePointLauncher(this);
            // Raised only after the avoidance dialog closes with OK; the preview is dropped even
            // if the values did not change.
            _avoidanceEditor.ConstraintChanged += (a, b) =>
            {
                ClearPreparedPreview();
                SetStatus("避让点已更新", "请重新生成预览；起飞和降落避让点只作为模式二附加约束，不修改原起降算法。", SystemColors.ControlText);
            };
            // Copies the shared count into both section editors, which rebuild their distance
            // rows, then drops the preview. The guard flag stops re-entry and lets ApplyProfile
            // set this value without triggering any of it.
            _specifiedWaypointCount.ValueChanged += (a, b) =>
            {
                if (_synchronizingPointCount) return;
                _synchronizingPointCount = true;
                try
                {
                    // ToInt32 is exact because the control has zero decimal places.
                    int value = decimal.ToInt32(_specifiedWaypointCount.Value);
                    _takeoffEditor.SetUserPointCount(value);
                    _landingEditor.SetUserPointCount(value);
                    ClearPreparedPreview();
                    SetStatus("设置已更新", "请重新生成预览以查看新的航线。", SystemColors.ControlText);
                }
                finally
                {
                    _synchronizingPointCount = false;
                }
            };
            TabPage takeoffPage = new TabPage("起飞设置") { Padding = new Padding(8) };
            TabPage landingPage = new TabPage("降落设置") { Padding = new Padding(8) };
            TabPage airspacePage = new TabPage("空域限制（可选）") { Padding = new Padding(8) };
            TabPage avoidancePage = new TabPage("避让点（可选）") { Padding = new Padding(8) };
            takeoffPage.Controls.Add(_takeoffEditor);
            landingPage.Controls.Add(_landingEditor);
            airspacePage.Controls.Add(_airspaceEditor);
            avoidancePage.Controls.Add(_avoidanceEditor);
            tabs.TabPages.Add(takeoffPage);
            tabs.TabPages.Add(landingPage);
            tabs.TabPages.Add(airspacePage);
            tabs.TabPages.Add(avoidancePage);
            // The avoidance tab is never actually selected: the switch is cancelled and the modal
            // editor opens instead, so the tab acts as a button and the previous tab stays
            // visible.
            tabs.Selecting += (sender, e) =>
            {
                if (!ReferenceEquals(e.TabPage, avoidancePage)) return;
                e.Cancel = true;
                _avoidanceEditor.OpenEditorDialog();
            };
            left.Controls.Add(tabs, 0, 0);

            GroupBox settingsGroup = new GroupBox
            {
                Text = "飞行与生成设置",
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
            };
            TableLayoutPanel settingsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Margin = new Padding(0),
            };
            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            _hasWind = new CheckBox
            {
                Text = "考虑风向（来向）",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = false,
            };
            // Range 0..359.999 with three decimals. ApplyProfile clamps saved values into it, so a
            // saved 360 loads as 359.999.
            _windDirectionDegrees = Number(0M, 359.999M, 3, 0M, 1M);
            // The direction box can be edited only while wind is checked.
            _hasWind.CheckedChanged += (a, b) => _windDirectionDegrees.Enabled = _hasWind.Checked;
            TableLayoutPanel windPanel = CreateParameterRow();
            windPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            windPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            windPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28F));
            windPanel.Controls.Add(_hasWind, 0, 0);
            windPanel.Controls.Add(_windDirectionDegrees, 1, 0);
            windPanel.Controls.Add(UnitLabel("°"), 2, 0);

            // Heights take 0..10000 m with three decimals and defaults of 40 and 50; the
            // near-distance text box starts at 200.
            _takeoffHeightMeters = Number(0M, 10000M, 3, 40M, 1M);
            _landingHeightMeters = Number(0M, 10000M, 3, 50M, 1M);
            _landingNearDistanceMeters = EditableDistanceBox(200D);
            TableLayoutPanel businessPanel = CreateParameterRow();
            // Seven columns: three label/field pairs and a last 190-pixel column for the altitude
            // checkbox. The loop adds label widths of 86, 86 and 104 pixels, each followed by a
            // field column taking a third of the remaining width.
            businessPanel.ColumnCount = 7;
            for (int i = 0; i < 3; i++)
            {
                businessPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, i == 2 ? 104F : 86F));
                businessPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            }
            businessPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            Label takeoffHeightLabel = UnitLabel("起飞高度 (m)");
            Label landingHeightLabel = UnitLabel("降落高度 (m)");
            Label landingNearDistanceLabel = UnitLabel("接近距离 (m)");
            businessPanel.Controls.Add(takeoffHeightLabel, 0, 0);
            businessPanel.Controls.Add(_takeoffHeightMeters, 1, 0);
            businessPanel.Controls.Add(landingHeightLabel, 2, 0);
            businessPanel.Controls.Add(_landingHeightMeters, 3, 0);
            businessPanel.Controls.Add(landingNearDistanceLabel, 4, 0);
            businessPanel.Controls.Add(_landingNearDistanceMeters, 5, 0);
            _preserveLandingApproachAltitudeOnWriteback = new CheckBox
            {
                Text = "降落保持任务航高",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = false,
                Margin = new Padding(8, 0, 0, 0),
            };
            businessPanel.Controls.Add(_preserveLandingApproachAltitudeOnWriteback, 6, 0);

            TableLayoutPanel accelerationPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0),
            };
            accelerationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
            accelerationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            accelerationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Label accelerationCaptionLabel = UnitLabel("计算加速");
            accelerationPanel.Controls.Add(accelerationCaptionLabel, 0, 0);
            Label accelerationModeLabel = new Label
            {
                Text = "自动选择",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new System.Drawing.Font(this.Font.FontFamily, 9F, FontStyle.Bold),
            };
            accelerationPanel.Controls.Add(accelerationModeLabel, 1, 0);
            // This text is replaced after every preview by GetFriendlyAccelerationStatus and reset
            // by ApplyProfile and by the standalone layouts.
            _accelerationStatus = new Label
            {
                Text = "兼容所有电脑；没有可用显卡时会自动继续计算。",
                ForeColor = SystemColors.GrayText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
            };
            accelerationPanel.Controls.Add(_accelerationStatus, 2, 0);

            TableLayoutPanel actionPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0),
            };
            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
            Label previewHint = new Label
            {
                Text = "生成过程只更新右侧预览，不会修改当前任务。",
                ForeColor = SystemColors.GrayText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
            };
            actionPanel.Controls.Add(previewHint, 0, 0);
            _previewButton = new Button
            {
                Text = "生成航线预览",
                Dock = DockStyle.Fill,
                Margin = new Padding(6, 3, 4, 3),
                Font = new System.Drawing.Font(this.Font, FontStyle.Bold),
            };
            // Starts disabled. SetPreviewRunning enables it while a run is active and, in embedded
            // mode, while an adopted preview still has an unwritten route whose map edits can be
            // reset.
            _cancelPreviewButton = new Button { Text = "取消", Dock = DockStyle.Fill, Enabled = false, Margin = new Padding(4, 3, 0, 3) };
            _previewButton.Click += PreviewButton_Click;
            // One handler serves both roles: it cancels during a run and resets map edits
            // afterwards in embedded mode.
            _cancelPreviewButton.Click += CancelOrResetPreview_Click;
            actionPanel.Controls.Add(_previewButton, 1, 0);
            actionPanel.Controls.Add(_cancelPreviewButton, 2, 0);

            Panel statusPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = SystemColors.Window,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(12, 9, 12, 8),
                Margin = new Padding(0, 4, 0, 0),
            };
            _statusTitle = new Label
            {
                Text = "尚未生成预览",
                Font = new System.Drawing.Font(this.Font.FontFamily, 10F, FontStyle.Bold),
                ForeColor = SystemColors.ControlText,
                AutoSize = true,
                Location = new Point(12, 9),
            };
            // Width follows the status panel through its Resize handler; 720 is only the starting
            // width.
            _statusDetail = new Label
            {
                Text = "设置完成后点击“生成航线预览”。",
                ForeColor = SystemColors.GrayText,
                AutoEllipsis = true,
                AutoSize = false,
                Location = new Point(12, 33),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Size = new Size(720, 38),
            };
            // Marquee bar shown only while SetPreviewRunning(true) is in effect.
            _progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 24,
                Visible = false,
                Height = 5,
                Dock = DockStyle.Bottom,
            };
            statusPanel.Controls.Add(_statusTitle);
            statusPanel.Controls.Add(_statusDetail);
            statusPanel.Controls.Add(_progressBar);
            // Example: a status panel whose client area is 500 pixels wide gives a detail width of
            // 474; never below 120.
            statusPanel.Resize += (a, b) => _statusDetail.Width = Math.Max(120, statusPanel.ClientSize.Width - 26);

            settingsLayout.Controls.Add(windPanel, 0, 0);
            settingsLayout.Controls.Add(businessPanel, 0, 1);
            settingsLayout.Controls.Add(accelerationPanel, 0, 2);
            settingsLayout.Controls.Add(actionPanel, 0, 3);
            settingsLayout.Controls.Add(statusPanel, 0, 4);
            settingsGroup.Controls.Add(settingsLayout);
            left.Controls.Add(settingsGroup, 0, 1);

            root.Controls.Add(left, 0, 1);

            GroupBox routeGroup = new GroupBox
            {
                Text = "航线预览",
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                Margin = new Padding(8, 0, 0, 0),
            };
            // The in-form preview, used only in standalone mode. Once embedded, ApplyPreview and
            // ClearPreparedPreview go to the host map callbacks instead, and this control is not
            // placed in the embedded layout.
            _routePreview = new TakeoffLandingRoutePreviewControl { Dock = DockStyle.Fill };
            routeGroup.Controls.Add(_routePreview);
            root.Controls.Add(routeGroup, 1, 1);

            TableLayoutPanel buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
            };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
            // Both write buttons start disabled. Only SetPreviewRunning enables them, and
            // ClearPreparedPreview turns them off again.
            _writeTakeoffButton = new Button
            {
                Text = "写入起飞航线",
                Dock = DockStyle.Fill,
                Enabled = false,
                Margin = new Padding(0, 8, 8, 0),
                Font = new System.Drawing.Font(this.Font, FontStyle.Bold),
            };
            _writeLandingButton = new Button
            {
                Text = "写入降落航线",
                Dock = DockStyle.Fill,
                Enabled = false,
                Margin = new Padding(8, 8, 8, 0),
                Font = new System.Drawing.Font(this.Font, FontStyle.Bold),
            };
            Button saveButton = new Button { Text = "保存设置", Dock = DockStyle.Fill, Margin = new Padding(8, 8, 8, 0) };
            Button closeButton = new Button { Text = "关闭", Dock = DockStyle.Fill, Margin = new Padding(8, 8, 0, 0) };
            // Each write button passes its operation. WritePreparedPreview checks everything again
            // instead of relying on the button having been enabled.
            _writeTakeoffButton.Click += (a, b) => WritePreparedPreview(TakeoffLandingMathOperation.Takeoff);
            _writeLandingButton.Click += (a, b) => WritePreparedPreview(TakeoffLandingMathOperation.Landing);
            saveButton.Click += (a, b) => SaveCurrentProfile();
            // Close goes to the host's close callback when embedded, otherwise it closes the form.
            closeButton.Click += EmbeddedCloseButton_Click;
            buttons.Controls.Add(_writeTakeoffButton, 0, 0);
            buttons.Controls.Add(_writeLandingButton, 1, 0);
            buttons.Controls.Add(saveButton, 2, 0);
            buttons.Controls.Add(closeButton, 3, 0);
            root.Controls.Add(buttons, 0, 2);
            root.SetColumnSpan(buttons, 2);

            // Scrolling container that holds root. This panel, not the form, is what
            // DetachUiForEmbeddedHost gives to a host.
            Panel viewport = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Margin = new Padding(0),
                Padding = new Padding(0),
            };
            _embeddedViewport = viewport;
            viewport.Controls.Add(root);
            Controls.Add(viewport);

            // State captured by both closures: which arrangement was applied last, and two
            // containers that are built on the first embedded layout and reused afterwards.
            bool responsiveLayoutInitialized = false;
            bool compactLayout = false;
            bool embeddedLayout = false;
            Panel embeddedParametersViewport = null;
            TableLayoutPanel embeddedPreviewLayout = null;
            // Embedded only: derives label and field widths from the parameters viewport and
            // pushes them into the three editors and the three settings rows. Example at 96 DPI
            // with 600 pixels available: label round(600 × 0.236…) = 142 clamped to 118, field
            // round(600 × 0.528…) = 317 clamped to 288; 118 + 288 + 21 fits in 600, so the widths
            // are 118 and 288.
            Action applyEmbeddedResponsiveFieldGeometry = () =>
            {
                if (!_embeddedHostMode
                    || embeddedParametersViewport == null
                    || embeddedParametersViewport.IsDisposed)
                {
                    return;
                }

                int surfaceWidth = Math.Max(1, embeddedParametersViewport.ClientSize.Width);
                // A visible vertical scroll bar takes width away from the fields.
                int scrollBar = embeddedParametersViewport.VerticalScroll.Visible
                    ? SystemInformation.VerticalScrollBarWidth
                    : 0;
                const int fieldGap = 21;
                // Never below 320 logical pixels, so a very narrow host makes the parameters
                // overflow and scroll instead of shrinking them further.
                int availableFieldWidth = Math.Max(MathUiPx(320), surfaceWidth - scrollBar - MathUiPx(fieldGap));
                int minimumLabelWidth = MathUiPx(89);
                int preferredLabelWidth = MathUiPx(118);
                int minimumFieldWidth = MathUiPx(233);
                int minimumCompactFieldWidth = MathUiPx(180);
                int preferredFieldWidth = MathUiPx(288);
                int responsiveGap = MathUiPx(fieldGap);
                int desiredLabelWidth = (int)Math.Round(availableFieldWidth * 0.2360679774997897);
                desiredLabelWidth = Math.Max(
                    minimumLabelWidth,
                    Math.Min(preferredLabelWidth, desiredLabelWidth));
                int desiredFieldWidth = (int)Math.Round(availableFieldWidth * 0.5278640450004206);
                desiredFieldWidth = Math.Max(minimumFieldWidth, Math.Min(preferredFieldWidth, desiredFieldWidth));
                int widthAfterLabel = availableFieldWidth - desiredLabelWidth - responsiveGap;
                // The field gets its desired width if that fits after the label and gap, otherwise
                // the remainder, held at 180 or more. If label, field and gap still exceed the
                // space, the field shrinks to the remainder with a floor of 140. Example with 320
                // available: label 89, remainder 320 − 89 − 21 = 210, field 210, total exactly
                // 320, so no further shrink.
                int fieldWidth = Math.Min(desiredFieldWidth, widthAfterLabel);
                fieldWidth = Math.Max(Math.Min(minimumFieldWidth, Math.Max(minimumCompactFieldWidth, widthAfterLabel)), fieldWidth);
                fieldWidth = Math.Max(minimumCompactFieldWidth, fieldWidth);
                if (desiredLabelWidth + fieldWidth + responsiveGap > availableFieldWidth)
                {
                    fieldWidth = Math.Max(MathUiPx(140), availableFieldWidth - desiredLabelWidth - responsiveGap);
                }

                _takeoffEditor.SetEmbeddedCompactLayout(desiredLabelWidth, fieldWidth);
                _landingEditor.SetEmbeddedCompactLayout(desiredLabelWidth, fieldWidth);
                _airspaceEditor.SetEmbeddedCompactLayout(desiredLabelWidth, fieldWidth);

                // The label and field columns of the business rows follow the editors, so all
                // labels and fields line up down the page.
                if (businessPanel.ColumnStyles.Count >= 3)
                {
                    businessPanel.ColumnStyles[0].SizeType = SizeType.Absolute;
                    businessPanel.ColumnStyles[0].Width = desiredLabelWidth;
                    businessPanel.ColumnStyles[1].SizeType = SizeType.Absolute;
                    businessPanel.ColumnStyles[1].Width = fieldWidth;
                    businessPanel.ColumnStyles[2].SizeType = SizeType.Percent;
                    businessPanel.ColumnStyles[2].Width = 100F;
                }

                // windPanel gets its fourth column only in the embedded rebuild, so this count
                // check skips it if the closure runs before that rebuild.
                if (windPanel.ColumnStyles.Count >= 4)
                {
                    int suffixWidth = MathUiPx(fieldGap);
                    windPanel.ColumnStyles[0].SizeType = SizeType.Absolute;
                    windPanel.ColumnStyles[0].Width = desiredLabelWidth;
                    windPanel.ColumnStyles[1].SizeType = SizeType.Absolute;
                    // The direction box gives up a 21-logical-pixel column to the degree unit
                    // label, but keeps at least 120.
                    windPanel.ColumnStyles[1].Width = Math.Max(MathUiPx(120), fieldWidth - suffixWidth);
                    windPanel.ColumnStyles[2].SizeType = SizeType.Absolute;
                    windPanel.ColumnStyles[2].Width = suffixWidth;
                    windPanel.ColumnStyles[3].SizeType = SizeType.Percent;
                    windPanel.ColumnStyles[3].Width = 100F;
                }

                if (accelerationPanel.ColumnStyles.Count >= 3)
                {
                    accelerationPanel.ColumnStyles[0].SizeType = SizeType.Absolute;
                    accelerationPanel.ColumnStyles[0].Width = desiredLabelWidth;
                    accelerationPanel.ColumnStyles[1].SizeType = SizeType.Absolute;
                    // The mode caption is short, so its column is capped at 144 logical pixels
                    // even when fields are wider.
                    accelerationPanel.ColumnStyles[1].Width = Math.Min(fieldWidth, MathUiPx(144));
                    accelerationPanel.ColumnStyles[2].SizeType = SizeType.Percent;
                    accelerationPanel.ColumnStyles[2].Width = 100F;
                }
            };
            // Chooses and applies one of three arrangements: embedded (one column, no title or
            // in-form preview), compact (one stacked column when the viewport is narrower than
            // 1060 logical pixels) or wide (two columns). The control tree is rearranged only when
            // the arrangement changes; every call then sizes root.
            Action applyResponsiveLayout = () =>
            {
                if (!_responsiveUiReady || viewport.IsDisposed || root.IsDisposed) return;
                // Example at 144 DPI, a scale of 1.5: the breakpoint is 1590 device pixels.
                int breakpoint = MathUiPx(1060);
                bool compact = viewport.ClientSize.Width < breakpoint;
                if (!responsiveLayoutInitialized || compact != compactLayout || _embeddedHostMode != embeddedLayout)
                {
                    // Layout is suspended on the three tables while controls move, and resumed in
                    // finally even if a step throws.
                    root.SuspendLayout();
                    header.SuspendLayout();
                    buttons.SuspendLayout();
                    try
                    {
                        if (_embeddedHostMode)
                        {
                            // Created on the first embedded layout. Its Resize handler keeps the
                            // parameters surface size and the field widths in step with the host.
                            if (embeddedParametersViewport == null)
                            {
                                embeddedParametersViewport = new Panel
                                {
                                    Dock = DockStyle.Fill,
                                    AutoScroll = true,
                                    Margin = Padding.Empty,
                                    Padding = Padding.Empty,
                                };
                                embeddedParametersViewport.Resize += (a, b) =>
                                {
                                    ResizeEmbeddedMathParameters(embeddedParametersViewport, left);
                                    applyEmbeddedResponsiveFieldGeometry();
                                };
                            }
                            if (embeddedPreviewLayout == null)
                            {
                                embeddedPreviewLayout = new TableLayoutPanel
                                {
                                    Dock = DockStyle.Fill,
                                    ColumnCount = 1,
                                    RowCount = 2,
                                    Margin = Padding.Empty,
                                    Padding = Padding.Empty,
                                };
                                embeddedPreviewLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                                // Two fixed rows at the bottom: the preview/cancel pair and the
                                // write/save bar.
                                embeddedPreviewLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(42)));
                                embeddedPreviewLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(42)));
                            }

                            viewport.AutoScroll = false;
                            root.Dock = DockStyle.Fill;
                            root.Padding = new Padding(MathUiPx(8), MathUiPx(5), MathUiPx(8), MathUiPx(8));
                            root.Margin = Padding.Empty;
                            // Clears root's children without disposing them. header and routeGroup
                            // are not added back, so the title and the in-form preview are absent
                            // in this arrangement.
                            root.Controls.Clear();
                            root.ColumnCount = 1;
                            root.RowCount = 4;
                            root.ColumnStyles.Clear();
                            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                            root.RowStyles.Clear();
                            // Rows: waypoint count (47), scrolling parameters (fill), status (47),
                            // and the two button rows (84, i.e. two rows of 42).
                            root.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(47)));
                            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                            root.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(47)));
                            root.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(84)));

                            header.Visible = false;
                            titlePanel.Visible = false;

                            waypointInput.Text = "每条路线航点数量";
                            waypointInput.Margin = new Padding(0, 0, 0, MathUiPx(3));
                            waypointInput.Padding = new Padding(MathUiPx(8), MathUiPx(2), MathUiPx(8), MathUiPx(5));
                            // The hint is taken out and the label text changed to say that takeoff
                            // and landing share the count.
                            waypointInputLayout.Controls.Remove(waypointCountHint);
                            waypointInputLayout.ColumnCount = 3;
                            waypointInputLayout.RowCount = 1;
                            waypointInputLayout.ColumnStyles.Clear();
                            waypointInputLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, MathUiPx(118)));
                            waypointInputLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, MathUiPx(89)));
                            waypointInputLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                            waypointCountHint.Visible = false;
                            waypointCountLabel.Text = "起飞 / 降落相同";
                            waypointInputLayout.SetCellPosition(waypointCountLabel, new TableLayoutPanelCellPosition(0, 0));
                            waypointInputLayout.SetCellPosition(_specifiedWaypointCount, new TableLayoutPanelCellPosition(1, 0));
                            _specifiedWaypointCount.Font = new System.Drawing.Font(this.Font.FontFamily, 10F, FontStyle.Bold);
                            _specifiedWaypointCount.Dock = DockStyle.Fill;
                            _specifiedWaypointCount.Margin = new Padding(MathUiPx(4), MathUiPx(1), MathUiPx(13), MathUiPx(2));

                            root.Controls.Add(waypointInput, 0, 0);
                            root.Controls.Add(embeddedParametersViewport, 0, 1);
                            root.Controls.Add(statusPanel, 0, 2);
                            root.Controls.Add(embeddedPreviewLayout, 0, 3);
                            // left is moved into the scrolling parameters panel only once; later
                            // passes find it already there.
                            if (!ReferenceEquals(left.Parent, embeddedParametersViewport))
                            {
                                if (left.Parent != null) left.Parent.Controls.Remove(left);
                                embeddedParametersViewport.Controls.Add(left);
                            }
                            // Dock None because ResizeEmbeddedMathParameters sets its size, which
                            // gives it a minimum height that can scroll.
                            left.Dock = DockStyle.None;
                            left.Margin = Padding.Empty;
                            left.RowStyles.Clear();
                            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                            // The settings group gets a fixed 233-logical-pixel row and the tabs
                            // take the rest.
                            left.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(233)));

                            // Starting widths for the editors;
                            // applyEmbeddedResponsiveFieldGeometry replaces them further down once
                            // the viewport width is known.
                            int businessLabelWidth = MathUiPx(104);
                            int businessFieldWidth = MathUiPx(233);
                            _takeoffEditor.SetEmbeddedCompactLayout(businessLabelWidth, businessFieldWidth);
                            _landingEditor.SetEmbeddedCompactLayout(businessLabelWidth, businessFieldWidth);
                            _airspaceEditor.SetEmbeddedCompactLayout(businessLabelWidth, businessFieldWidth);
                            ResizeEmbeddedMathParameters(embeddedParametersViewport, left);

                            settingsGroup.Padding = new Padding(MathUiPx(5), MathUiPx(3), MathUiPx(5), MathUiPx(5));
                            businessPanel.SuspendLayout();
                            try
                            {
                                // The business fields are restacked as one label/field pair per
                                // row across four rows, with the altitude checkbox spanning the
                                // label and field columns.
                                businessPanel.ColumnCount = 3;
                                businessPanel.RowCount = 4;
                                businessPanel.Padding = Padding.Empty;
                                businessPanel.ColumnStyles.Clear();
                                businessPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, businessLabelWidth));
                                businessPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, businessFieldWidth));
                                businessPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                                businessPanel.RowStyles.Clear();
                                businessPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(34)));
                                businessPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(34)));
                                businessPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(34)));
                                businessPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(34)));
                                businessPanel.SetCellPosition(takeoffHeightLabel, new TableLayoutPanelCellPosition(0, 0));
                                businessPanel.SetCellPosition(_takeoffHeightMeters, new TableLayoutPanelCellPosition(1, 0));
                                businessPanel.SetCellPosition(landingHeightLabel, new TableLayoutPanelCellPosition(0, 1));
                                businessPanel.SetCellPosition(_landingHeightMeters, new TableLayoutPanelCellPosition(1, 1));
                                businessPanel.SetCellPosition(landingNearDistanceLabel, new TableLayoutPanelCellPosition(0, 2));
                                businessPanel.SetCellPosition(_landingNearDistanceMeters, new TableLayoutPanelCellPosition(1, 2));
                                businessPanel.SetColumnSpan(_landingNearDistanceMeters, 1);
                                businessPanel.SetCellPosition(_preserveLandingApproachAltitudeOnWriteback, new TableLayoutPanelCellPosition(0, 3));
                                businessPanel.SetColumnSpan(_preserveLandingApproachAltitudeOnWriteback, 2);
                                _takeoffHeightMeters.Margin = new Padding(MathUiPx(5), MathUiPx(4), MathUiPx(5), MathUiPx(4));
                                _landingHeightMeters.Margin = new Padding(MathUiPx(5), MathUiPx(4), MathUiPx(5), MathUiPx(4));
                                _landingNearDistanceMeters.Margin = new Padding(MathUiPx(5), MathUiPx(4), MathUiPx(5), MathUiPx(4));
                                _preserveLandingApproachAltitudeOnWriteback.Margin = new Padding(MathUiPx(5), MathUiPx(2), MathUiPx(5), MathUiPx(2));
                            }
                            finally
                            {
                                businessPanel.ResumeLayout(true);
                            }
                            // The long acceleration text is hidden in embedded mode; only the
                            // caption and the mode remain.
                            _accelerationStatus.Visible = false;

                            windPanel.ColumnCount = 4;
                            windPanel.Padding = Padding.Empty;
                            windPanel.ColumnStyles.Clear();
                            windPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, businessLabelWidth));
                            windPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Math.Max(MathUiPx(120), businessFieldWidth - MathUiPx(21))));
                            windPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, MathUiPx(21)));
                            windPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

                            accelerationPanel.ColumnCount = 3;
                            accelerationPanel.Padding = Padding.Empty;
                            accelerationPanel.ColumnStyles.Clear();
                            accelerationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, businessLabelWidth));
                            accelerationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, MathUiPx(126)));
                            accelerationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                            accelerationPanel.Controls.Clear();
                            accelerationPanel.Controls.Add(accelerationCaptionLabel, 0, 0);
                            accelerationPanel.Controls.Add(accelerationModeLabel, 1, 0);

                            // actionPanel and statusPanel leave settingsLayout: the status goes to
                            // root row 2 and the actions go to the bottom panel.
                            if (actionPanel.Parent != null) actionPanel.Parent.Controls.Remove(actionPanel);
                            if (!ReferenceEquals(statusPanel.Parent, root))
                            {
                                if (statusPanel.Parent != null) statusPanel.Parent.Controls.Remove(statusPanel);
                                root.Controls.Add(statusPanel, 0, 2);
                            }
                            settingsLayout.Controls.Remove(actionPanel);
                            settingsLayout.Controls.Remove(statusPanel);
                            // settingsLayout keeps only the wind, business and acceleration rows.
                            settingsLayout.RowCount = 3;
                            settingsLayout.RowStyles.Clear();
                            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(34)));
                            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(136)));
                            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(34)));
                            settingsLayout.SetCellPosition(windPanel, new TableLayoutPanelCellPosition(0, 0));
                            settingsLayout.SetCellPosition(businessPanel, new TableLayoutPanelCellPosition(0, 1));
                            settingsLayout.SetCellPosition(accelerationPanel, new TableLayoutPanelCellPosition(0, 2));
                            // Runs after windPanel has its four columns, so the field geometry
                            // also reaches the wind row.
                            applyEmbeddedResponsiveFieldGeometry();

                            previewHint.Visible = false;
                            actionPanel.Controls.Clear();
                            actionPanel.ColumnCount = 2;
                            actionPanel.RowCount = 1;
                            actionPanel.ColumnStyles.Clear();
                            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                            actionPanel.RowStyles.Clear();
                            actionPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                            actionPanel.Controls.Add(_previewButton, 0, 0);
                            actionPanel.Controls.Add(_cancelPreviewButton, 1, 0);
                            _previewButton.Dock = DockStyle.Fill;
                            _cancelPreviewButton.Dock = DockStyle.Fill;
                            _previewButton.Margin = new Padding(0, MathUiPx(3), MathUiPx(4), MathUiPx(3));
                            _cancelPreviewButton.Margin = new Padding(MathUiPx(4), MathUiPx(3), 0, MathUiPx(3));

                            // The bottom bar becomes three equal columns: write takeoff, write
                            // landing, save. Close is hidden because the host owns closing.
                            buttons.Controls.Clear();
                            buttons.ColumnCount = 3;
                            buttons.RowCount = 1;
                            buttons.ColumnStyles.Clear();
                            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3333F));
                            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3333F));
                            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3334F));
                            buttons.RowStyles.Clear();
                            buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                            buttons.Controls.Add(_writeTakeoffButton, 0, 0);
                            buttons.Controls.Add(_writeLandingButton, 1, 0);
                            buttons.Controls.Add(saveButton, 2, 0);
                            _writeTakeoffButton.Margin = new Padding(0, MathUiPx(3), MathUiPx(3), MathUiPx(3));
                            _writeLandingButton.Margin = new Padding(MathUiPx(3), MathUiPx(3), MathUiPx(3), MathUiPx(3));
                            closeButton.Visible = false;
                            saveButton.Dock = DockStyle.Fill;
                            saveButton.Margin = new Padding(MathUiPx(3), MathUiPx(3), 0, MathUiPx(3));
                            saveButton.Font = new System.Drawing.Font(this.Font.FontFamily, 9F, FontStyle.Regular);

                            embeddedPreviewLayout.Controls.Clear();
                            embeddedPreviewLayout.Controls.Add(actionPanel, 0, 0);
                            embeddedPreviewLayout.Controls.Add(buttons, 0, 1);

                            statusPanel.Margin = new Padding(0, MathUiPx(3), 0, MathUiPx(3));
                            statusPanel.Padding = new Padding(MathUiPx(8), MathUiPx(4), MathUiPx(8), MathUiPx(4));
                            _statusTitle.Location = new Point(MathUiPx(8), MathUiPx(3));
                            _statusTitle.Font = new System.Drawing.Font(this.Font.FontFamily, 9F, FontStyle.Bold);
                            _statusDetail.Location = new Point(MathUiPx(8), MathUiPx(22));
                            _statusDetail.Height = MathUiPx(20);
                            // A success text from an adopted preview is kept; otherwise a hint
                            // about the host map replaces the standalone hint.
                            _statusDetail.Text = _lastPreview != null && _lastPreview.IsValid
                                ? _statusDetail.Text
                                : "生成后将在 Mission Planner 地图显示青色起飞线和橙色降落线；T/L 航点可直接拖动。";
                        }
                        else if (compact)
                        {
                            // Compact: title, parameters, route preview and buttons stacked in one
                            // column at fixed heights of 88, 560, 320 and 62 logical pixels, with
                            // root scrolling inside the viewport.
                            viewport.AutoScroll = true;
                            root.Dock = DockStyle.None;
                            header.Visible = true;
                            titlePanel.Visible = true;
                            root.RowCount = 4;
                            // routeGroup moves from column 1 down to row 2, and the header and
                            // buttons drop to a single-column span.
                            root.SetCellPosition(buttons, new TableLayoutPanelCellPosition(0, 3));
                            root.SetColumnSpan(buttons, 1);
                            root.SetCellPosition(routeGroup, new TableLayoutPanelCellPosition(0, 2));
                            root.SetCellPosition(left, new TableLayoutPanelCellPosition(0, 1));
                            root.SetCellPosition(header, new TableLayoutPanelCellPosition(0, 0));
                            root.SetColumnSpan(header, 1);
                            root.ColumnCount = 1;
                            root.ColumnStyles.Clear();
                            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                            root.RowStyles.Clear();
                            header.ColumnCount = 2;
                            header.SetCellPosition(titlePanel, new TableLayoutPanelCellPosition(0, 0));
                            header.SetCellPosition(waypointInput, new TableLayoutPanelCellPosition(1, 0));
                            header.RowCount = 1;
                            header.ColumnStyles.Clear();
                            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                            // The header's count box column is narrower here (330) than in the
                            // wide layout (390).
                            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, MathUiPx(330)));
                            header.RowStyles.Clear();
                            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                            titlePanel.Margin = Padding.Empty;
                            waypointInput.Margin = new Padding(MathUiPx(12), 0, 0, 0);
                            _accelerationStatus.Visible = true;
                            _accelerationStatus.Text = "兼容所有电脑；没有可用显卡时会自动继续计算。";
                            accelerationPanel.ColumnCount = 3;
                            accelerationPanel.ColumnStyles.Clear();
                            accelerationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
                            accelerationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
                            accelerationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                            accelerationPanel.Controls.Clear();
                            accelerationPanel.Controls.Add(accelerationCaptionLabel, 0, 0);
                            accelerationPanel.Controls.Add(accelerationModeLabel, 1, 0);
                            accelerationPanel.Controls.Add(_accelerationStatus, 2, 0);
                            previewHint.Visible = true;
                            previewHint.Text = "生成过程只更新右侧预览，不会修改当前任务。";
                            actionPanel.Controls.Clear();
                            actionPanel.ColumnCount = 3;
                            actionPanel.RowCount = 1;
                            actionPanel.ColumnStyles.Clear();
                            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
                            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
                            actionPanel.RowStyles.Clear();
                            actionPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                            actionPanel.Controls.Add(previewHint, 0, 0);
                            actionPanel.Controls.Add(_previewButton, 1, 0);
                            actionPanel.Controls.Add(_cancelPreviewButton, 2, 0);
                            _previewButton.Margin = new Padding(6, 3, 4, 3);
                            _cancelPreviewButton.Margin = new Padding(4, 3, 0, 3);
                            // statusPanel is added back to settingsLayout only if another parent
                            // holds it.
                            if (!ReferenceEquals(statusPanel.Parent, settingsLayout)) settingsLayout.Controls.Add(statusPanel, 0, 4);
                            settingsLayout.SetCellPosition(actionPanel, new TableLayoutPanelCellPosition(0, 3));
                            settingsLayout.SetCellPosition(statusPanel, new TableLayoutPanelCellPosition(0, 4));
                            settingsLayout.RowCount = 5;
                            settingsLayout.RowStyles.Clear();
                            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
                            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
                            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
                            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
                            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                            buttons.ColumnCount = 4;
                            buttons.SetCellPosition(_writeTakeoffButton, new TableLayoutPanelCellPosition(0, 0));
                            buttons.SetCellPosition(_writeLandingButton, new TableLayoutPanelCellPosition(1, 0));
                            buttons.SetCellPosition(saveButton, new TableLayoutPanelCellPosition(2, 0));
                            buttons.SetCellPosition(closeButton, new TableLayoutPanelCellPosition(3, 0));
                            buttons.RowCount = 1;
                            buttons.ColumnStyles.Clear();
                            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
                            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
                            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
                            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
                            buttons.RowStyles.Clear();
                            buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                            closeButton.Text = "关闭";
                            _writeTakeoffButton.Margin = new Padding(0, MathUiPx(8), MathUiPx(8), 0);
                            _writeLandingButton.Margin = new Padding(MathUiPx(8), MathUiPx(8), MathUiPx(8), 0);
                            saveButton.Margin = new Padding(MathUiPx(8), MathUiPx(8), MathUiPx(8), 0);
                            closeButton.Margin = new Padding(MathUiPx(8), MathUiPx(8), 0, 0);
                            // Four fixed rows; their sum is what the idealHeight of 1030 further
                            // down reserves for the compact layout.
                            root.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(88)));
                            root.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(560)));
                            root.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(320)));
                            root.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(62)));
                            left.Margin = new Padding(0, 0, 0, MathUiPx(8));
                            routeGroup.Margin = new Padding(0, MathUiPx(8), 0, 0);
                        }
                        else
                        {
                            // Wide: restores the constructor's two-column arrangement, with header
                            // and buttons spanning both columns and the header count box at 390
                            // logical pixels.
                            viewport.AutoScroll = true;
                            root.Dock = DockStyle.None;
                            header.Visible = true;
                            titlePanel.Visible = true;
                            header.ColumnCount = 2;
                            header.SetCellPosition(titlePanel, new TableLayoutPanelCellPosition(0, 0));
                            header.SetCellPosition(waypointInput, new TableLayoutPanelCellPosition(1, 0));
                            header.RowCount = 1;
                            header.ColumnStyles.Clear();
                            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, MathUiPx(390)));
                            header.RowStyles.Clear();
                            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                            titlePanel.Margin = Padding.Empty;
                            waypointInput.Margin = new Padding(MathUiPx(12), 0, 0, 0);
                            _accelerationStatus.Visible = true;
                            _accelerationStatus.Text = "兼容所有电脑；没有可用显卡时会自动继续计算。";
                            accelerationPanel.ColumnCount = 3;
                            accelerationPanel.ColumnStyles.Clear();
                            accelerationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
                            accelerationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
                            accelerationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                            accelerationPanel.Controls.Clear();
                            accelerationPanel.Controls.Add(accelerationCaptionLabel, 0, 0);
                            accelerationPanel.Controls.Add(accelerationModeLabel, 1, 0);
                            accelerationPanel.Controls.Add(_accelerationStatus, 2, 0);
                            previewHint.Visible = true;
                            previewHint.Text = "生成过程只更新右侧预览，不会修改当前任务。";
                            actionPanel.Controls.Clear();
                            actionPanel.ColumnCount = 3;
                            actionPanel.RowCount = 1;
                            actionPanel.ColumnStyles.Clear();
                            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
                            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
                            actionPanel.RowStyles.Clear();
                            actionPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                            actionPanel.Controls.Add(previewHint, 0, 0);
                            actionPanel.Controls.Add(_previewButton, 1, 0);
                            actionPanel.Controls.Add(_cancelPreviewButton, 2, 0);
                            _previewButton.Margin = new Padding(6, 3, 4, 3);
                            _cancelPreviewButton.Margin = new Padding(4, 3, 0, 3);
                            if (!ReferenceEquals(statusPanel.Parent, settingsLayout)) settingsLayout.Controls.Add(statusPanel, 0, 4);
                            settingsLayout.SetCellPosition(actionPanel, new TableLayoutPanelCellPosition(0, 3));
                            settingsLayout.SetCellPosition(statusPanel, new TableLayoutPanelCellPosition(0, 4));
                            settingsLayout.RowCount = 5;
                            settingsLayout.RowStyles.Clear();
                            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
                            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
                            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
                            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
                            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                            buttons.ColumnCount = 4;
                            buttons.SetCellPosition(_writeTakeoffButton, new TableLayoutPanelCellPosition(0, 0));
                            buttons.SetCellPosition(_writeLandingButton, new TableLayoutPanelCellPosition(1, 0));
                            buttons.SetCellPosition(saveButton, new TableLayoutPanelCellPosition(2, 0));
                            buttons.SetCellPosition(closeButton, new TableLayoutPanelCellPosition(3, 0));
                            buttons.RowCount = 1;
                            buttons.ColumnStyles.Clear();
                            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
                            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
                            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
                            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
                            buttons.RowStyles.Clear();
                            buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                            closeButton.Text = "关闭";
                            _writeTakeoffButton.Margin = new Padding(0, MathUiPx(8), MathUiPx(8), 0);
                            _writeLandingButton.Margin = new Padding(MathUiPx(8), MathUiPx(8), MathUiPx(8), 0);
                            saveButton.Margin = new Padding(MathUiPx(8), MathUiPx(8), MathUiPx(8), 0);
                            closeButton.Margin = new Padding(MathUiPx(8), MathUiPx(8), 0, 0);
                            root.ColumnCount = 2;
                            root.SetCellPosition(header, new TableLayoutPanelCellPosition(0, 0));
                            root.SetColumnSpan(header, 2);
                            root.SetCellPosition(left, new TableLayoutPanelCellPosition(0, 1));
                            root.SetCellPosition(routeGroup, new TableLayoutPanelCellPosition(1, 1));
                            root.SetCellPosition(buttons, new TableLayoutPanelCellPosition(0, 2));
                            root.SetColumnSpan(buttons, 2);
                            root.RowCount = 3;
                            root.ColumnStyles.Clear();
                            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
                            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
                            root.RowStyles.Clear();
                            root.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(88)));
                            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                            root.RowStyles.Add(new RowStyle(SizeType.Absolute, MathUiPx(62)));
                            left.Margin = new Padding(0, 0, MathUiPx(8), 0);
                            routeGroup.Margin = new Padding(MathUiPx(8), 0, 0, 0);
                        }
                        // Recorded only after a complete rebuild, so the next call skips
                        // rearranging when nothing changed.
                        compactLayout = compact;
                        embeddedLayout = _embeddedHostMode;
                        responsiveLayoutInitialized = true;
                    }
                    finally
                    {
                        buttons.ResumeLayout(true);
                        header.ResumeLayout(true);
                        root.ResumeLayout(true);
                    }
                }
                // Embedded: root simply fills the host viewport. The manual sizing below is only
                // for the scrolling standalone layouts.
                if (_embeddedHostMode)
                {
                    root.Location = Point.Empty;
                    if (root.Dock != DockStyle.Fill) root.Dock = DockStyle.Fill;
                    return;
                }
                // Standalone: root takes at least the ideal size (720 × 1030 compact, 1000 × 720
                // wide, in logical pixels) and otherwise fills the viewport. Example at scale 1
                // with a 900 × 600 viewport: compact is chosen, 1030 > 600 so a scroll bar is
                // expected, and with a 17-pixel bar root becomes 883 × 1030.
                int idealWidth = MathUiPx(compact ? 720 : 1000);
                int idealHeight = MathUiPx(compact ? 1030 : 720);
                bool scrollbarWillBeVisible = idealHeight > viewport.ClientSize.Height;
                int preferredWidth = viewport.ClientSize.Width
                    - (scrollbarWillBeVisible ? SystemInformation.VerticalScrollBarWidth : 0);
                // AutoScrollPosition is zero or negative, so placing root there keeps the current
                // scroll offset when root is resized.
                root.Location = viewport.AutoScrollPosition;
                root.Size = new Size(
                    Math.Max(idealWidth, Math.Max(1, preferredWidth)),
                    Math.Max(idealHeight, Math.Max(1, viewport.ClientSize.Height)));
            };

            _applyResponsiveLayout = applyResponsiveLayout;
            // Resizes before Load are ignored.
            viewport.Resize += (a, b) => { if (_responsiveUiReady) applyResponsiveLayout(); };
            // Load marks the UI ready, fits the window to the screen, then applies the first
            // layout in that order, so the layout sees the final window size.
            Load += (a, b) =>
            {
                _responsiveUiReady = true;
                FitMathWindowToWorkingArea();
                applyResponsiveLayout();
            };
            // At this point no layout has run; ApplyProfile sets the shared count under its guard
            // and the airspace editor loads without raising changes, so the status set next is the
            // first one shown.
            ApplyProfile(initialProfile ?? TakeoffLandingMathProfile.CreateDefault());
            SetStatus("尚未生成预览", "设置完成后点击“生成航线预览”。", SystemColors.ControlText);
            // Hooked last, so closing handles cancellation of a run and saves valid inputs.
            FormClosing += TakeoffLandingMathParameterForm_FormClosing;
        }
        /// <summary>
        /// Sizes the embedded parameters surface inside its scrolling viewport. The surface is at
        /// least 470 logical pixels high, so it scrolls when the host is shorter. Its width is the
        /// viewport width less a scroll bar, when the 470 exceeds the viewport height, and less the
        /// value named excessHeight. Example at scale 1 with a 400 × 300 viewport and a 17-pixel
        /// bar: 470 &gt; 300, width 400 − 17 − 2 = 381, height 470.
        /// </summary>
        private void ResizeEmbeddedMathParameters(Panel viewport, TableLayoutPanel surface)
        {
            // Returns quietly when either control is missing or disposed, because this runs from a
            // Resize handler.
            if (viewport == null || surface == null || viewport.IsDisposed || surface.IsDisposed)
            {
                return;
            }

            int embeddedSurfaceHeight = MathUiPx(470);
            int scrollbar = embeddedSurfaceHeight > viewport.ClientSize.Height
                ? SystemInformation.VerticalScrollBarWidth
                : 0;
            int excessHeight = MathUiPx(2);
            int width = viewport.ClientSize.Width - scrollbar - excessHeight;
            width = Math.Max(1, width);
            surface.AutoSize = false;
            surface.MinimumSize = Size.Empty;
            surface.MaximumSize = Size.Empty;
            // Placed at AutoScrollPosition so a resize keeps the current scroll offset.
            surface.Location = viewport.AutoScrollPosition;
            surface.Size = new Size(
                width,
                Math.Max(embeddedSurfaceHeight, Math.Max(1, viewport.ClientSize.Height)));
        }

        /// <summary>
        /// Switches the form into embedded mode and returns its scrolling viewport for a host to
        /// parent. The form itself is not closed; it keeps the state and handlers and stays the
        /// owner of the preview. The returned control is already laid out in its embedded
        /// arrangement. Throws InvalidOperationException if the viewport or root is missing.
        /// </summary>
        internal Control DetachUiForEmbeddedHost(
            Action closeRequested,
            Action<TakeoffLandingMathPreview> showMapPreview,
            Action clearMapPreview,
            Func<bool> resetMapPreview,
            Action<TakeoffLandingMathOperation> markMapPreviewWritten)
        {
            if (_embeddedViewport == null || _embeddedRoot == null)
            {
                throw new InvalidOperationException("指定模式 UI 尚未初始化。");
            }
            _embeddedHostMode = true;
            _embeddedCloseRequested = closeRequested;
            _embeddedMapPreviewShow = showMapPreview;
            _embeddedMapPreviewClear = clearMapPreview;
            _embeddedMapPreviewReset = resetMapPreview;
            _embeddedMapPreviewWritten = markMapPreviewWritten;
            if (_cancelPreviewButton != null)
            {
                // In embedded mode this button means "discard map changes" when idle, and it stays
                // disabled until an adopted preview exists.
                _cancelPreviewButton.Text = "放弃修改";
                _cancelPreviewButton.Enabled = false;
            }

            // Prepare every child while it is still detached, then expose one complete control.
            if (ReferenceEquals(_embeddedViewport.Parent, this))
            {
                Controls.Remove(_embeddedViewport);
            }
            _embeddedViewport.Dock = DockStyle.Fill;
            _embeddedViewport.Margin = Padding.Empty;
            _embeddedViewport.Padding = Padding.Empty;
            // Readiness is set here so the layout runs without waiting for the form's Load.
            _responsiveUiReady = true;
            if (_applyResponsiveLayout != null)
            {
                _applyResponsiveLayout();
            }
            return _embeddedViewport;
        }

        /// <summary>
        /// Requests cancellation of a running preview and asks the host to clear its map preview,
        /// swallowing failures of either. _lastPreview and the write buttons are left as they are;
        /// the run itself ends through PreviewButton_Click's cancellation handling.
        /// </summary>
        internal void CancelEmbeddedPreview()
        {
            // Read once into a local, because the run's finally block can set the field to null.
            var cancellation = _previewCancellation;
            if (cancellation != null)
            {
                try { cancellation.Cancel(); } catch { }
            }
            if (_embeddedMapPreviewClear != null)
            {
                try { _embeddedMapPreviewClear(); } catch { }
            }
        }

        /// <summary>
        /// The close button is hidden in embedded mode, but the handler still routes to the host
        /// callback when one is set.
        /// </summary>
        private void EmbeddedCloseButton_Click(object sender, EventArgs e)
        {
            Action requested = _embeddedCloseRequested;
            if (_embeddedHostMode && requested != null)
            {
                requested();
                return;
            }
            Close();
        }

        /// <summary>
        /// Measures horizontal DPI against 96 using a Graphics created for this form on each call.
        /// Non-finite or non-positive scales and any exception give 1; otherwise the scale is
        /// clamped to 1..3, so 120 DPI gives 1.25, 72 DPI gives 1 and 384 DPI gives 3.
        /// </summary>
        private float GetMathUiDpiScale()
        {
            try
            {
                using (Graphics graphics = this.CreateGraphics())
                {
                    float scale = graphics.DpiX / 96F;
                    if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0F) return 1F;
                    return Math.Max(1F, Math.Min(3F, scale));
                }
            }
            catch
            {
                return 1F;
            }
        }

        /// <summary>
        /// Converts logical pixels to device pixels with rounding and a floor of 1; for example, 21
        /// at scale 1.25 gives round(26.25) = 26.
        /// </summary>
        private int MathUiPx(int logicalPixels)
        {
            return Math.Max(1, (int)Math.Round(logicalPixels * GetMathUiDpiScale()));
        }

        /// <summary>
        /// Fits the window into the working area of its screen with a 12-logical-pixel margin on
        /// each side and centres it. Example at scale 1 on a 1366 × 728 area: available 1342 × 704,
        /// size 1342 × 704, minimum size 620 × 420, left edge 12 pixels in from the area's left.
        /// </summary>
        private void FitMathWindowToWorkingArea()
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // An empty working area leaves size and position unchanged.
            if (work.Width <= 0 || work.Height <= 0) return;
            int margin = MathUiPx(12);
            int availableWidth = Math.Max(1, work.Width - margin * 2);
            int availableHeight = Math.Max(1, work.Height - margin * 2);
            int width = Math.Min(MathUiPx(1380), availableWidth);
            int height = Math.Min(MathUiPx(800), availableHeight);
            // The minimum size never exceeds the chosen size, so a small screen cannot force the
            // window past its edges.
            this.MinimumSize = new Size(Math.Min(MathUiPx(620), width), Math.Min(MathUiPx(420), height));
            this.Size = new Size(width, height);
            this.Location = new Point(
                work.Left + Math.Max(0, (work.Width - this.Width) / 2),
                work.Top + Math.Max(0, (work.Height - this.Height) / 2));
        }

        /// <summary>
        /// Saves only inputs that pass TryBuildProfile; a validation error is shown in softened
        /// form, and any exception from the store shows one generic failure message.
        /// </summary>
        private void SaveCurrentProfile()
        {
            TakeoffLandingMathProfile profile;
            string error;
            if (!TryBuildProfile(out profile, out error))
            {
                MessageBox.Show(MakeFriendlyError(error), "设置有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                TakeoffLandingMathProfileStore.Save(profile);
                MessageBox.Show("当前设置已保存。", "保存完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception)
            {
                MessageBox.Show("设置暂时无法保存，请稍后重试。", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs one preview at a time. It builds and validates the profile, drops the old preview,
        /// gives the provider a Clone with a fresh seed, and adopts the result only if both routes
        /// succeeded. Whatever happens, the finally block disposes an unadopted result and the
        /// cancellation source, and restores the button state unless the form is gone.
        /// </summary>
        private async void PreviewButton_Click(object sender, EventArgs e)
        {
            // A second click while running is ignored.
            if (_previewRunning) return;
            TakeoffLandingMathProfile profile;
            string error;
            // Invalid input shows as a failed preview carrying the validation error, after the old
            // preview is dropped.
            if (!TryBuildProfile(out profile, out error))
            {
                ClearPreparedPreview();
                ApplyPreview(new TakeoffLandingMathPreview { IsValid = false, Error = error });
                return;
            }
            ClearPreparedPreview();
            QuantumHybridComputeService.Shared.BeginCalculation(true);
            // Each run gets a new nonzero seed. BuildProfileKey leaves the seed out, so the fresh
            // seed does not make the adopted preview look stale at write time.
            profile.CalculationSeed = CreateFreshCalculationSeed();
            _previewCancellation = new CancellationTokenSource();
            SetPreviewRunning(true);
            SetStatus("正在生成起飞和降落航线", "每条路线 " + profile.Takeoff.UserDistancePointCount.ToString(CultureInfo.InvariantCulture) + " 个航点。系统会自动选择合适的计算方式，请稍候。", SystemColors.ControlText);
            _accelerationStatus.Text = "正在检测可用的计算设备……";
            TakeoffLandingMathPreview computedPreview = null;
            bool previewAdopted = false;
            try
            {
                // The provider gets its own Clone. After the await, a disposed form is left alone;
                // the return still passes through the finally block.
                computedPreview = await _previewProvider(profile.Clone(), _previewCancellation.Token);
                if (IsDisposed || Disposing) return;
                ApplyPreview(computedPreview);
                // Any result is shown by ApplyPreview, but only one that is valid with both routes
                // computed and succeeded is adopted; any other result is disposed in finally.
                if (computedPreview != null &&
                    computedPreview.IsValid &&
                    computedPreview.RoutesComputed &&
                    computedPreview.TakeoffSucceeded &&
                    computedPreview.LandingSucceeded)
                {
                    _lastPreview = computedPreview;
                    // This Clone is what WritePreparedPreview compares with the current inputs and
                    // passes to the write callbacks.
                    _lastPreviewProfile = profile.Clone();
                    previewAdopted = true;
                    RefreshWriteButtons();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation by the cancel button, by CancelEmbeddedPreview or by a close
                // request ends here with a cancelled status.
                if (!IsDisposed && !Disposing)
                {
                    ApplyPreview(new TakeoffLandingMathPreview { IsValid = false, Error = "本次生成已取消，当前任务没有被修改。" });
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing)
                {
                    ApplyPreview(new TakeoffLandingMathPreview { IsValid = false, Error = MakeFriendlyError(ex.Message) });
                }
            }
            finally
            {
                // Only an unadopted result is disposed; an adopted one is disposed later by
                // ClearPreparedPreview.
                if (!previewAdopted && computedPreview != null) computedPreview.Dispose();
                // The field is cleared before the source is disposed, so cancel paths reading the
                // field never see a disposed source.
                var oldCancellation = _previewCancellation;
                _previewCancellation = null;
                if (oldCancellation != null) oldCancellation.Dispose();
                if (!IsDisposed && !Disposing)
                {
                    SetPreviewRunning(false);
                    // A close requested during the run is carried out now. The flag makes
                    // FormClosing let this close through, and BeginInvoke runs it after this
                    // handler has returned.
                    if (_closeAfterPreviewStops)
                    {
                        _closeAfterPreviewStops = false;
                        _closingAfterPreviewStops = true;
                        try { BeginInvoke((Action)Close); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// During a run it only requests cancellation; the run's own handlers update the status.
        /// When idle it resets map edits in embedded mode and otherwise does nothing.
        /// </summary>
        private void CancelOrResetPreview_Click(object sender, EventArgs e)
        {
            if (_previewRunning)
            {
                var cancellation = _previewCancellation;
                if (cancellation != null) { try { cancellation.Cancel(); } catch { } }
                return;
            }

            // Reset applies only in embedded mode with an adopted preview. The host reports
            // whether anything changed, and a throwing host counts as not reset.
            if (_embeddedHostMode && _lastPreview != null && _embeddedMapPreviewReset != null)
            {
                bool reset = false;
                try { reset = _embeddedMapPreviewReset(); } catch { }
                if (reset)
                {
                    SetStatus("已放弃地图调整", "预览航点已恢复为本次生成时的原始位置；当前任务仍未修改。", SystemColors.ControlText);
                }
                else
                {
                    SetStatus("预览未修改", "当前地图预览已经是本次生成的原始位置。", SystemColors.ControlText);
                }
            }
        }

        /// <summary>
        /// The single place that derives button states from _previewRunning and _lastPreview, so it
        /// is called again after every change to either of them.
        /// </summary>
        private void SetPreviewRunning(bool running)
        {
            _previewRunning = running;
            _previewButton.Enabled = !running;
            _progressBar.Visible = running;
            // True only when idle with an adopted preview that passed all four checks.
            bool preview = !running && _lastPreview != null &&
                _lastPreview.IsValid && _lastPreview.RoutesComputed &&
                _lastPreview.TakeoffSucceeded && _lastPreview.LandingSucceeded;
            if (_embeddedHostMode)
            {
                _cancelPreviewButton.Text = running ? "取消计算" : "放弃修改";
                // Map edits can be discarded while at least one route of the adopted preview is
                // still unwritten.
                bool canResetMapChanges = preview &&
                    (_lastPreview == null || !_lastPreview.TakeoffWritten || !_lastPreview.LandingWritten);
                _cancelPreviewButton.Enabled = running || canResetMapChanges;
            }
            else
            {
                _cancelPreviewButton.Text = "取消";
                _cancelPreviewButton.Enabled = running;
            }
            // A write button is enabled only for an adopted preview whose route is not yet
            // written; after MarkWritten, RefreshWriteButtons turns that button off.
            _writeTakeoffButton.Enabled = preview && !_lastPreview.TakeoffWritten;
            _writeLandingButton.Enabled = preview && !_lastPreview.LandingWritten;
        }

        /// <summary>
        /// Recomputes button states without changing whether a run is active.
        /// </summary>
        private void RefreshWriteButtons()
        {
            SetPreviewRunning(_previewRunning);
        }
        /// <summary>
        /// Shows a preview in the host map when embedded, otherwise in the in-form control, then
        /// sets the status. A null preview, an invalid one and one with a failed route each get
        /// their own failure status, checked in that order; only a full success reports point
        /// counts.
        /// </summary>
        private void ApplyPreview(TakeoffLandingMathPreview preview)
        {
            if (_embeddedHostMode && _embeddedMapPreviewShow != null)
            {
                try { _embeddedMapPreviewShow(preview); } catch { }
            }
            else if (_routePreview != null)
            {
                _routePreview.SetPreview(preview);
            }
            // Refreshed on every preview, success or failure, from the compute service's last
            // status.
            _accelerationStatus.Text = GetFriendlyAccelerationStatus();
            if (preview == null)
            {
                SetStatus("未能生成预览", "请检查当前任务后重试。", Color.Firebrick);
                return;
            }
            if (!preview.IsValid)
            {
                SetStatus("暂时无法生成航线", MakeFriendlyError(preview.Error), Color.Firebrick);
                return;
            }
            if (!preview.RoutesComputed || !preview.TakeoffSucceeded || !preview.LandingSucceeded)
            {
                SetStatus("暂时无法同时生成两条航线", "请适当增加航点数量，或调整间距、坡度和飞行高度后重试。", Color.Firebrick);
                return;
            }
            // Uses the actual count when it is positive, else the requested count; for example, 0
            // actual and 5 requested shows 5.
            int takeoffPoints = preview.TakeoffActualUserDistancePoints > 0 ? preview.TakeoffActualUserDistancePoints : preview.TakeoffRequestedControlledPoints;
            int landingPoints = preview.LandingActualUserDistancePoints > 0 ? preview.LandingActualUserDistancePoints : preview.LandingRequestedControlledPoints;
            SetStatus("航线已生成", "起飞 " + takeoffPoints.ToString(CultureInfo.InvariantCulture) + " 个航点，降落 " + landingPoints.ToString(CultureInfo.InvariantCulture) + (_embeddedHostMode ? " 个航点。预览已显示在 Mission Planner 地图；可直接拖动 T/L 航点调整，确认后再写入。" : " 个航点。请在右侧确认路线后写入。"), Color.ForestGreen);
        }

        /// <summary>
        /// Sets the status title and detail. In embedded mode the standard text, red and green
        /// colours are replaced by lighter shades and the detail gets a fixed grey; any other
        /// colour is used unchanged.
        /// </summary>
        private void SetStatus(string title, string detail, Color color)
        {
            Color displayColor = color;
            if (_embeddedHostMode)
            {
                if (color == SystemColors.ControlText || color == SystemColors.WindowText || color == Color.Black)
                {
                    displayColor = Color.WhiteSmoke;
                }
                else if (color == Color.Firebrick)
                {
                    displayColor = Color.FromArgb(255, 118, 118);
                }
                else if (color == Color.ForestGreen)
                {
                    displayColor = Color.FromArgb(174, 214, 86);
                }
            }

            if (_statusTitle != null)
            {
                // A blank title becomes a generic title and a blank detail becomes empty.
                _statusTitle.Text = string.IsNullOrWhiteSpace(title) ? "状态" : title;
                _statusTitle.ForeColor = displayColor;
            }
            if (_statusDetail != null)
            {
                _statusDetail.Text = string.IsNullOrWhiteSpace(detail) ? string.Empty : detail;
                if (_embeddedHostMode) _statusDetail.ForeColor = Color.FromArgb(176, 180, 184);
            }
        }

        /// <summary>
        /// Turns the compute service's last status text into a short message. With the
        /// enabled-acceleration marker, the device name after it is extracted; otherwise a status
        /// naming GPU counts as accelerated unless it also contains the fallback, unavailable or
        /// failure word; every other status, empty included, reports the compatible path.
        /// </summary>
        private static string GetFriendlyAccelerationStatus()
        {
            string status = QuantumHybridComputeService.Shared.LastStatus ?? string.Empty;
            int acceleratedIndex = status.IndexOf("硬件加速已启用：", StringComparison.OrdinalIgnoreCase);
            if (acceleratedIndex >= 0)
            {
                // Takes the text after the marker, cuts it at the first full-width opening
                // parenthesis when text comes before it, and strips a known prefix. Example: the
                // marker followed by "CUDAAccelerator: Device A（…）" gives "Device A".
                string device = status.Substring(acceleratedIndex + "硬件加速已启用：".Length).Trim();
                int parenthesisIndex = device.IndexOf('（');
                if (parenthesisIndex > 0) device = device.Substring(0, parenthesisIndex).Trim();
                device = CleanDeviceDisplayName(device);
                return string.IsNullOrWhiteSpace(device) ? "已启用硬件加速。" : "已启用硬件加速：" + device;
            }
            if (status.IndexOf("GPU", StringComparison.OrdinalIgnoreCase) >= 0 &&
                status.IndexOf("回退", StringComparison.OrdinalIgnoreCase) < 0 &&
                status.IndexOf("不可用", StringComparison.OrdinalIgnoreCase) < 0 &&
                status.IndexOf("失败", StringComparison.OrdinalIgnoreCase) < 0) return "已启用硬件加速。";
            return "已自动使用兼容计算方式。";
        }

        /// <summary>
        /// Strips the first matching accelerator prefix, ignoring case, then leading spaces,
        /// colons, dashes and brackets. Blank input gives an empty string.
        /// </summary>
        private static string CleanDeviceDisplayName(string device)
        {
            if (string.IsNullOrWhiteSpace(device)) return string.Empty;
            string result = device.Trim();
            string[] prefixes = new string[] { "CUDAAccelerator", "CLAccelerator", "OpenCLAccelerator", "CudaAccelerator", "Accelerator" };
            for (int i = 0; i < prefixes.Length; i++)
            {
                if (result.StartsWith(prefixes[i], StringComparison.OrdinalIgnoreCase))
                {
                    result = result.Substring(prefixes[i].Length).TrimStart(' ', ':', '-', '[', ']');
                    break;
                }
            }
            // Names over 96 characters are cut to 96 plus an ellipsis.
            if (result.Length > 96) return result.Substring(0, 96) + "…";
            return result;
        }

        /// <summary>
        /// Turns raw validation or exception text into a short message. Blank text gives a generic
        /// hint. Text mentioning cancellation gives the cancelled message. Text containing any
        /// listed internal term gives one generic no-route message. Anything else has line breaks
        /// flattened, a few terms renamed and is capped at 180 characters.
        /// </summary>
        private static string MakeFriendlyError(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "请检查当前任务和设置后重试。";
            string text = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Cancellation is checked first, so a cancelled message is reported as cancelled even
            // if it also contains internal terms.
            if (text.IndexOf("取消", StringComparison.OrdinalIgnoreCase) >= 0) return "本次生成已取消，当前任务没有被修改。";
            // Matching ignores case and works on substrings; for example, a message containing
            // "ILGPU" also contains "GPU", and "Angle" matches inside longer words.
            string[] internalWords = new string[] { "9.3", "GPU", "CPU", "ILGPU", "CUDA", "OpenCL", "Verify", "Hard", "Angle", "candidate", "seed", "Dreq", "NaN", "Infinity", "v=", "路径预算", "数学模型", "数学引擎", "求解器", "候选" };
            for (int i = 0; i < internalWords.Length; i++)
            {
                if (text.IndexOf(internalWords[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return "当前设置下暂时没有找到合适的起飞和降落航线。请调整航点数量、间距或坡度后重试。";
            }
            // Renames a few terms to the UI's wording, then caps the length: a 200-character
            // message becomes its first 180 characters plus an ellipsis.
            text = text.Replace("模式二", "指定模式").Replace("参数错误", "设置有误").Replace("起飞参数", "起飞设置").Replace("降落参数", "降落设置");
            return text.Length <= 180 ? text : text.Substring(0, 180) + "……";
        }

        /// <summary>
        /// Delegates deletion to TakeoffLandingRouteDeleteAction.TryDelete with a gate callback
        /// that uses this form as owner when it is given null, and calls NotifyUi only when
        /// TryDelete returns true. The prepared preview here is left unchanged.
        /// </summary>
        private void DeleteGeneratedRouteFromLegacySpecifiedWindow(bool isTakeoff)
        {
            IWin32Window owner = this;
            if (RotateWaypointsPlugin1.TakeoffLandingRouteDeleteAction.TryDelete(
                isTakeoff,
                owner,
                gateOwner => RotateWaypointsPlugin1.QuantumAccessGate.EnsureUnlockedOrPromptLogin(gateOwner ?? owner)))
            {
                RotateWaypointsPlugin1.TakeoffLandingRouteDeleteAction.NotifyUi();
            }
        }

        /// <summary>
        /// Validates the current inputs, then refuses unless an adopted preview exists, its profile
        /// key matches the current key, the chosen route is not yet written and it succeeded. After
        /// a Yes confirmation it saves the current profile, ignoring failures, calls the write
        /// callback with the preview and a Clone of the preview's profile, and on success marks
        /// that route written.
        /// </summary>
        private void WritePreparedPreview(TakeoffLandingMathOperation operation)
        {
            TakeoffLandingMathProfile currentProfile;
            string error;
            if (!TryBuildProfile(out currentProfile, out error))
            {
                MessageBox.Show(MakeFriendlyError(error), "设置有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Guards the case where no preview has been adopted since the last change.
            if (_lastPreview == null || _lastPreviewProfile == null || !_lastPreview.IsValid || !_lastPreview.RoutesComputed)
            {
                MessageBox.Show("请先生成航线预览，确认右侧路线后再执行写入。", "需要先预览", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string currentKey = BuildProfileKey(currentProfile);
            string previousKey = BuildProfileKey(_lastPreviewProfile);
            // The two keys are compared ordinally; any difference, even one per-point distance,
            // drops the preview and asks for a new one.
            if (!string.Equals(currentKey, previousKey, StringComparison.Ordinal))
            {
                ClearPreparedPreview();
                MessageBox.Show("设置已经改变，原预览已失效。请重新生成预览后再写入。", "预览已失效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A route already written from this preview is refused, while the other one stays
            // writable.
            if (operation == TakeoffLandingMathOperation.Takeoff && _lastPreview.TakeoffWritten)
            {
                MessageBox.Show("本次预览的起飞航线已经写入。降落航线仍可直接写入。", "起飞已写入", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (operation == TakeoffLandingMathOperation.Landing && _lastPreview.LandingWritten)
            {
                MessageBox.Show("本次预览的降落航线已经写入。起飞航线仍可直接写入。", "降落已写入", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (operation == TakeoffLandingMathOperation.Takeoff && !_lastPreview.TakeoffSucceeded)
            {
                MessageBox.Show("当前起飞航线不可写入，请重新生成预览。", "无法写入起飞航线", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (operation == TakeoffLandingMathOperation.Landing && !_lastPreview.LandingSucceeded)
            {
                MessageBox.Show("当前降落航线不可写入，请重新生成预览。", "无法写入降落航线", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string label = operation == TakeoffLandingMathOperation.Takeoff ? "起飞" : "降落";
            // The default button is No, so pressing Enter does not write.
            DialogResult confirm = MessageBox.Show("确认将当前" + label + "航线写入任务吗？\n\n写入前，当前任务尚未被修改。", "确认写入" + label + "航线", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;
            // Settings are saved before writing, and a save failure does not stop the write.
            try { TakeoffLandingMathProfileStore.Save(currentProfile); } catch { }
            try
            {
                // The preview's own profile is passed, not currentProfile; the keys are equal, but
                // only the preview's profile carries the seed used for the run.
                TakeoffLandingMathProfile profile = _lastPreviewProfile.Clone();
                bool ok = operation == TakeoffLandingMathOperation.Takeoff
                    ? _writeTakeoff(_lastPreview, profile)
                    : _writeLanding(_lastPreview, profile);
                // A false result keeps the preview, so the user can retry without generating
                // again.
                if (!ok)
                {
                    SetStatus(label + "航线未写入", "当前预览仍然保留，可以再次尝试。", Color.Firebrick);
                    return;
                }
                // Marks only this operation; the other route stays writable from the same preview.
                _lastPreview.MarkWritten(operation);
                if (_embeddedHostMode && _embeddedMapPreviewWritten != null)
                {
                    try { _embeddedMapPreviewWritten(operation); } catch { }
                }
                RefreshWriteButtons();
                SetStatus(
                    label + "航线已写入",
                    _lastPreview.TakeoffWritten && _lastPreview.LandingWritten
                        ? "起飞和降落航线均已写入完成。"
                        : "另一条航线仍可直接写入，不需要重新生成。",
                    Color.ForestGreen);
            }
            catch (Exception)
            {
                // An exception from the callback shows a dialog and keeps the preview; the route
                // is not marked written unless the callback returned true and MarkWritten ran.
                MessageBox.Show("写入失败，请检查当前任务后重试。", "写入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Mixes two words of a new GUID with the low 32 bits of the UTC tick count and the
        /// environment tick count by XOR. A result of zero is replaced with 1, so the seed is never
        /// zero.
        /// </summary>
        private static int CreateFreshCalculationSeed()
        {
            byte[] bytes = Guid.NewGuid().ToByteArray();
            int value = BitConverter.ToInt32(bytes, 0)
                ^ BitConverter.ToInt32(bytes, 4)
                ^ (int)DateTime.UtcNow.Ticks
                ^ Environment.TickCount;
            return value == 0 ? 1 : value;
        }
        /// <summary>
        /// Drops and disposes the adopted preview, clears whichever preview view is in use, and
        /// disables the write buttons. The cancel button is left alone during a run, so
        /// cancellation stays available.
        /// </summary>
        private void ClearPreparedPreview()
        {
            // The fields are cleared before Dispose, so nothing sees a disposed preview through
            // them.
            var oldPreview = _lastPreview;
            _lastPreview = null;
            _lastPreviewProfile = null;
            if (oldPreview != null) oldPreview.Dispose();
            if (_embeddedHostMode && _embeddedMapPreviewClear != null)
            {
                try { _embeddedMapPreviewClear(); } catch { }
            }
            else if (_routePreview != null) _routePreview.SetPreview(null);
            if (_writeTakeoffButton != null) _writeTakeoffButton.Enabled = false;
            if (_writeLandingButton != null) _writeLandingButton.Enabled = false;
            if (_cancelPreviewButton != null && !_previewRunning)
            {
                _cancelPreviewButton.Enabled = false;
                if (_embeddedHostMode) _cancelPreviewButton.Text = "放弃修改";
            }
        }

        /// <summary>
        /// Serializes every input that affects a preview into a string joined with "|", using the
        /// invariant culture. Doubles use "R", so distinct values give distinct text; booleans and
        /// enums are added as digits. The calculation seed is not part of the key. A null profile
        /// gives an empty string.
        /// </summary>
        internal static string BuildProfileKey(TakeoffLandingMathProfile profile)
        {
            if (profile == null) return string.Empty;
            List<string> parts = new List<string>();
            parts.Add(profile.CandidateAttemptLimit.ToString(CultureInfo.InvariantCulture));
            parts.Add(profile.EnableHybridGpu ? "1" : "0");
            parts.Add(profile.HybridCandidateBatchSize.ToString(CultureInfo.InvariantCulture));
            parts.Add(profile.HasWind ? "1" : "0");
            parts.Add(profile.WindDirectionDegrees.ToString("R", CultureInfo.InvariantCulture));
            parts.Add(profile.TakeoffHeightMeters.ToString("R", CultureInfo.InvariantCulture));
            parts.Add(profile.LandingHeightMeters.ToString("R", CultureInfo.InvariantCulture));
            parts.Add(profile.LandingNearDistanceMeters.ToString("R", CultureInfo.InvariantCulture));
            parts.Add(profile.PreserveLandingApproachAltitudeOnWriteback ? "1" : "0");
            // Sections add one entry per distance, so the key length depends on the point count.
            AppendSectionKey(parts, profile.Takeoff);
            AppendSectionKey(parts, profile.Landing);
            AppendAirspaceKey(parts, profile.TakeoffAirspace);
            AppendAvoidanceKey(parts, "TO", profile.TakeoffAvoidance);
            AppendAvoidanceKey(parts, "LD", profile.LandingAvoidance);
            return string.Join("|", parts.ToArray());
        }

        /// <summary>
        /// A null section adds a single "&lt;null&gt;" marker. Enums are added by their integer
        /// value, and every distance is appended, NaN as "NaN", so unparsed grid text also takes
        /// part in the comparison.
        /// </summary>
        private static void AppendSectionKey(List<string> parts, TakeoffLandingMathSection section)
        {
            if (section == null)
            {
                parts.Add("<null>");
                return;
            }
            parts.Add(section.MaxSlopePercent.ToString("R", CultureInfo.InvariantCulture));
            parts.Add(((int)section.PointBudgetMode).ToString(CultureInfo.InvariantCulture));
            parts.Add(section.UserDistancePointCount.ToString(CultureInfo.InvariantCulture));
            parts.Add(section.RepairPointLimit.ToString(CultureInfo.InvariantCulture));
            parts.Add(((int)section.DistanceMode).ToString(CultureInfo.InvariantCulture));
            parts.Add(section.UniformDistanceMeters.ToString("R", CultureInfo.InvariantCulture));
            for (int i = 0; i < section.DistancesMeters.Count; i++)
                parts.Add(section.DistancesMeters[i].ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A null constraint is keyed as a newly constructed one, so null and a default constraint
        /// give the same key.
        /// </summary>
        private static void AppendAirspaceKey(List<string> parts, TakeoffLandingAirspaceConstraint constraint)
        {
            constraint = constraint ?? new TakeoffLandingAirspaceConstraint();
            parts.Add(constraint.Enabled ? "A1" : "A0");
            parts.Add(constraint.OutboundBearingDegrees.ToString("R", CultureInfo.InvariantCulture));
            parts.Add(constraint.OutboundDistanceMeters.ToString("R", CultureInfo.InvariantCulture));
            parts.Add(constraint.LoiterTurns.ToString(CultureInfo.InvariantCulture));
            parts.Add(constraint.LoiterRadiusMeters.ToString("R", CultureInfo.InvariantCulture));
            parts.Add(constraint.LoiterClockwise ? "CW" : "CCW");
            parts.Add(constraint.ExitBearingDegrees.ToString("R", CultureInfo.InvariantCulture));
            parts.Add(constraint.ExitDistanceMeters.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The prefix keeps takeoff and landing entries apart; a null prefix falls back to "AV".
        /// </summary>
        private static void AppendAvoidanceKey(List<string> parts, string prefix, TakeoffLandingAvoidancePointConstraint constraint)
        {
            constraint = constraint ?? new TakeoffLandingAvoidancePointConstraint();
            parts.Add((prefix ?? "AV") + (constraint.Enabled ? "1" : "0"));
            parts.Add(constraint.BearingDegrees.ToString("R", CultureInfo.InvariantCulture));
            parts.Add(constraint.DistanceMeters.ToString("R", CultureInfo.InvariantCulture));
            parts.Add(constraint.AltitudeMeters.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Collects all controls into a new profile. The shared count overrides each section's own
        /// count, the near distance must parse and pass the business rule, and the profile's own
        /// TryValidate gives the final verdict and error text. On failure profile may be null or
        /// partly filled and error describes the problem.
        /// </summary>
        private bool TryBuildProfile(out TakeoffLandingMathProfile profile, out string error)
        {
            var takeoff = _takeoffEditor.BuildSection();
            var landing = _landingEditor.BuildSection();
            // The shared count trims or pads each section's distance list to match before
            // validation.
            int userPointCount = decimal.ToInt32(_specifiedWaypointCount.Value);
            NormalizeSectionPointCount(takeoff, userPointCount);
            NormalizeSectionPointCount(landing, userPointCount);
            double landingNearDistance;
            // Empty or unparsable text fails here, as do values the business rule rejects; both
            // give the same message.
            if (!TryReadEditableDistance(_landingNearDistanceMeters, out landingNearDistance)
                || !RotateWaypointsPlugin1.TakeoffLandingBusinessRules.IsValidNearPointDistance(landingNearDistance))
            {
                profile = null;
                error = "降落近进点距离必须大于 0 且不超过 100000 米。";
                return false;
            }
            profile = new TakeoffLandingMathProfile
            {
                CandidateAttemptLimit = _candidateAttemptLimit,
                EnableHybridGpu = true,
                HybridCandidateBatchSize = _hybridCandidateBatchSize,
                HasWind = _hasWind.Checked,
                WindDirectionDegrees = decimal.ToDouble(_windDirectionDegrees.Value),
                TakeoffHeightMeters = decimal.ToDouble(_takeoffHeightMeters.Value),
                LandingHeightMeters = decimal.ToDouble(_landingHeightMeters.Value),
                LandingNearDistanceMeters = landingNearDistance,
                PreserveLandingApproachAltitudeOnWriteback = _preserveLandingApproachAltitudeOnWriteback.Checked,
                TakeoffAirspace = _airspaceEditor.BuildConstraint(),
                TakeoffAvoidance = _avoidanceEditor.BuildTakeoffConstraint(),
                LandingAvoidance = _avoidanceEditor.BuildLandingConstraint(),
                Takeoff = takeoff,
                Landing = landing,
            };
            // The profile's own error text is returned unchanged; callers soften it with
            // MakeFriendlyError.
            return profile.TryValidate(out error);
        }

        /// <summary>
        /// Loads a profile into the controls from a Clone, clamping each value into its control's
        /// range so out-of-range saved values are clamped, not rejected. The takeoff section's
        /// count becomes the shared count, and both sections are normalized to it before the
        /// editors receive them.
        /// </summary>
        private void ApplyProfile(TakeoffLandingMathProfile profile)
        {
            TakeoffLandingMathProfile safe = profile.Clone();
            // Example: a saved attempt limit of 0 loads as 1 and a batch size of 10000 loads as
            // 4096.
            _candidateAttemptLimit = Math.Max(1, Math.Min(32, safe.CandidateAttemptLimit));
            _hybridCandidateBatchSize = Math.Max(32, Math.Min(4096, safe.HybridCandidateBatchSize));
            _accelerationStatus.Text = "兼容所有电脑；没有可用显卡时会自动继续计算。";
            _hasWind.Checked = safe.HasWind;
            _windDirectionDegrees.Value = ClampDecimal(safe.WindDirectionDegrees, _windDirectionDegrees.Minimum, _windDirectionDegrees.Maximum);
            // Set directly because CheckedChanged does not fire when the loaded value equals the
            // current one.
            _windDirectionDegrees.Enabled = _hasWind.Checked;
            _takeoffHeightMeters.Value = ClampDecimal(safe.TakeoffHeightMeters, _takeoffHeightMeters.Minimum, _takeoffHeightMeters.Maximum);
            _landingHeightMeters.Value = ClampDecimal(safe.LandingHeightMeters, _landingHeightMeters.Minimum, _landingHeightMeters.Maximum);
            _landingNearDistanceMeters.Text = FormatEditableDistance(safe.LandingNearDistanceMeters);
            _preserveLandingApproachAltitudeOnWriteback.Checked = safe.PreserveLandingApproachAltitudeOnWriteback;
            // A missing takeoff section or a count below 1 gives a shared count of 1. A saved
            // count of 200 becomes 128 through both the normalizing step and the control clamp.
            int userPointCount = safe.Takeoff == null ? 1 : Math.Max(1, safe.Takeoff.UserDistancePointCount);
            NormalizeSectionPointCount(safe.Takeoff, userPointCount);
            NormalizeSectionPointCount(safe.Landing, userPointCount);
            // The guard stops the shared count's handler from clearing the preview or overwriting
            // the status while loading.
            _synchronizingPointCount = true;
            try
            {
                _specifiedWaypointCount.Value = ClampDecimal(userPointCount, _specifiedWaypointCount.Minimum, _specifiedWaypointCount.Maximum);
                _takeoffEditor.ApplySection(safe.Takeoff);
                _landingEditor.ApplySection(safe.Landing);
                _airspaceEditor.ApplyConstraint(safe.TakeoffAirspace);
                _avoidanceEditor.ApplyConstraints(safe.TakeoffAvoidance, safe.LandingAvoidance);
            }
            finally
            {
                _synchronizingPointCount = false;
            }
        }

        /// <summary>
        /// Forces a section to exactly count distance entries, with count clamped to 0..128. Extra
        /// entries are removed from the end and missing ones are filled with the section's uniform
        /// distance. A null section is ignored.
        /// </summary>
        private static void NormalizeSectionPointCount(TakeoffLandingMathSection section, int count)
        {
            if (section == null) return;
            count = Math.Max(0, Math.Min(128, count));
            section.UserDistancePointCount = count;
            double uniform = section.UniformDistanceMeters;
            // Example: three distances, count 5 and uniform 400 give the three old values followed
            // by 400 and 400. A non-positive or non-finite uniform pads with 550.
            if (uniform <= 0D || double.IsNaN(uniform) || double.IsInfinity(uniform)) uniform = 550D;
            while (section.DistancesMeters.Count > count) section.DistancesMeters.RemoveAt(section.DistancesMeters.Count - 1);
            while (section.DistancesMeters.Count < count) section.DistancesMeters.Add(uniform);
        }

        /// <summary>
        /// The first close during a run is cancelled and turned into a cancellation request; the
        /// run's finally block closes the form afterwards. Every other close cancels any leftover
        /// token, drops the preview and saves inputs that pass validation, ignoring all errors.
        /// </summary>
        private void TakeoffLandingMathParameterForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            var cancellation = _previewCancellation;
            if (_previewRunning && !_closingAfterPreviewStops)
            {
                // Keep the window open until the running calculation has observed cancellation;
                // it is closed automatically once the preview task has finished.
                e.Cancel = true;
                // Both buttons are disabled so nothing new starts while the form waits for the run
                // to stop.
                _closeAfterPreviewStops = true;
                if (cancellation != null) cancellation.Cancel();
                _previewButton.Enabled = false;
                _cancelPreviewButton.Enabled = false;
                SetStatus("正在安全停止计算", "计算线程退出后窗口会自动关闭。", SystemColors.ControlText);
                return;
            }
            else if (cancellation != null)
            {
                // Not running, but a token still exists: it is cancelled anyway.
                cancellation.Cancel();
            }

            ClearPreparedPreview();
            try
            {
                TakeoffLandingMathProfile profile;
                string error;
                // Only inputs that pass validation are saved; invalid ones are skipped without a
                // message.
                if (TryBuildProfile(out profile, out error)) TakeoffLandingMathProfileStore.Save(profile);
            }
            catch { }
        }

        /// <summary>
        /// A one-row, three-column table without styles; callers add the ColumnStyles and may
        /// change the column count.
        /// </summary>
        private static TableLayoutPanel CreateParameterRow()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = 3,
                Margin = new Padding(0),
                Padding = new Padding(0),
            };
        }

        /// <summary>
        /// Label used both for units and for field captions; long text is cut with an ellipsis
        /// instead of wrapping.
        /// </summary>
        private static Label UnitLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(2, 4, 2, 4),
                AutoEllipsis = true,
            };
        }

        /// <summary>
        /// Minimum and Maximum are set before Value in the initializer, so defaults above the
        /// control's default maximum of 100, such as 550 or 10000, are accepted. A value outside
        /// min..max would still throw from the Value setter.
        /// </summary>
        private static NumericUpDown Number(decimal min, decimal max, int decimals, decimal value, decimal increment)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Value = value,
                Increment = increment,
                Dock = DockStyle.Fill,
                ThousandsSeparator = true,
                Margin = new Padding(4),
            };
        }

        private static TextBox EditableDistanceBox(double value)
        {
            // A plain text box keeps the raw text; it is validated only when the profile is built.
            return new TextBox
            {
                Text = FormatEditableDistance(value),
                Dock = DockStyle.Fill,
                TextAlign = HorizontalAlignment.Right,
                Margin = new Padding(4),
                MaxLength = 32,
                ReadOnly = false,
                TabStop = true,
            };
        }

        /// <summary>
        /// Non-finite values fall back to 200, and at most three decimals are written, with no
        /// group separators; for example, 200.12345 gives "200.123" and 200 gives "200".
        /// </summary>
        private static string FormatEditableDistance(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) value = 200D;
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An empty or whitespace-only box returns false. Plain invariant text, as
        /// FormatEditableDistance writes it, is tried first; then the current culture, and the
        /// invariant culture with group separators only if that fails.
        /// </summary>
        private static bool TryReadEditableDistance(TextBox box, out double value)
        {
            // Empty or whitespace-only text returns false with value 0.
            value = 0D;
            if (box == null) return false;
            string text = (box.Text ?? string.Empty).Trim();
            if (text.Length == 0) return false;
            // NumberStyles.Float already allows surrounding white space, a leading sign, a decimal
            // point and an exponent, so the later tries differ mainly in culture and in accepting
            // group separators. Example on an en-US system: "1,200" fails this try and the
            // current-culture try reads it as 1200.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
            if (double.TryParse(
                    text,
                    NumberStyles.Float
                        | NumberStyles.AllowLeadingWhite
                        | NumberStyles.AllowTrailingWhite
                        | NumberStyles.AllowLeadingSign
                        | NumberStyles.AllowDecimalPoint
                        | NumberStyles.AllowThousands
                        | NumberStyles.AllowExponent,
                    CultureInfo.CurrentCulture,
                    out value))
            {
                return true;
            }
            // Accept invariant input on non-invariant systems.
            return double.TryParse(
                text,
                NumberStyles.Float
                    | NumberStyles.AllowLeadingWhite
                    | NumberStyles.AllowTrailingWhite
                    | NumberStyles.AllowLeadingSign
                    | NumberStyles.AllowDecimalPoint
                    | NumberStyles.AllowThousands
                    | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Clamps a whole number into a control's range; for example, 200 with a maximum of 128
        /// gives 128.
        /// </summary>
        private static decimal ClampDecimal(int value, decimal minimum, decimal maximum)
        {
            decimal decimalValue = value;
            if (decimalValue < minimum) return minimum;
            if (decimalValue > maximum) return maximum;
            return decimalValue;
        }

        /// <summary>
        /// NaN, infinities and values outside decimal's range make Convert.ToDecimal throw, and the
        /// minimum is used instead; for example, NaN loads as 0 into a 0..10000 box.
        /// </summary>
        private static decimal ClampDecimal(double value, decimal minimum, decimal maximum)
        {
            decimal decimalValue;
            try { decimalValue = Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
            catch { decimalValue = minimum; }
            if (decimalValue < minimum) return minimum;
            if (decimalValue > maximum) return maximum;
            return decimalValue;
        }

        /// <summary>
        /// Edits the optional takeoff airspace constraint: bearing and distance of the first leg,
        /// loiter turns, radius and direction, then bearing and distance of the exit leg. The
        /// toggle button owns the enabled flag. ConstraintChanged fires on toggling and, only while
        /// enabled, on value edits, but never during ApplyConstraint.
        /// </summary>
        private sealed class AirspaceConstraintEditor : UserControl
        {
            private readonly Button _toggleButton;
            private readonly Panel _editorPanel;
            private readonly NumericUpDown _outboundBearing;
            private readonly NumericUpDown _outboundDistance;
            private readonly NumericUpDown _loiterTurns;
            private readonly NumericUpDown _loiterRadius;
            private readonly ComboBox _loiterDirection;
            private readonly NumericUpDown _exitBearing;
            private readonly NumericUpDown _exitDistance;
            private readonly Label _stateLabel;
            private readonly TableLayoutPanel _rootLayout;
            private readonly TableLayoutPanel _topLayout;
            private readonly TableLayoutPanel _editorGrid;
            private readonly Label _topHint;
            private readonly Label _sequenceHint;
            private readonly Label _exampleHint;
            /// <summary>
            /// Set by the first SetEmbeddedCompactLayout call; later calls only change widths.
            /// </summary>
            private bool _embeddedCompactApplied;
            /// <summary>
            /// The stored enabled flag; the editor panel's Enabled state and the toggle text mirror
            /// it.
            /// </summary>
            private bool _enabled;
            /// <summary>
            /// True while ApplyConstraint writes into the controls, so their change events raise
            /// nothing.
            /// </summary>
            private bool _updating;

            public event EventHandler ConstraintChanged;

            public AirspaceConstraintEditor()
            {
                Dock = DockStyle.Fill;

                _rootLayout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 4,
                    Padding = new Padding(8),
                    AutoScroll = true,
                };
                TableLayoutPanel root = _rootLayout;
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 178F));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

                _topLayout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 3,
                    RowCount = 1,
                    Margin = new Padding(0),
                };
                TableLayoutPanel top = _topLayout;
                top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
                top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128F));
                top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                _toggleButton = new Button
                {
                    Text = "启用起飞空域限制",
                    Dock = DockStyle.Fill,
                    Font = new System.Drawing.Font(Font.FontFamily, 9F, FontStyle.Bold),
                    Margin = new Padding(0, 3, 8, 3),
                };
                // Each click flips the flag and raises ConstraintChanged, even while every value
                // is unchanged.
                _toggleButton.Click += (a, b) => SetEnabled(!_enabled, true);
                top.Controls.Add(_toggleButton, 0, 0);
                _stateLabel = new Label
                {
                    Text = "当前：未启用",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = SystemColors.GrayText,
                };
                top.Controls.Add(_stateLabel, 1, 0);
                _topHint = new Label
                {
                    Text = "每次打开默认关闭；未启用时保持原来的普通指定模式。",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = SystemColors.GrayText,
                    AutoEllipsis = true,
                };
                top.Controls.Add(_topHint, 2, 0);
                root.Controls.Add(top, 0, 0);

                _sequenceHint = new Label
                {
                    Text = "量化顺序：从真实 Home 垂直起飞到设定高度 → 按第一方向平飞 → 在该点盘旋 → 按第二方向平飞 → 由独立 9.3 引擎从限制段终点继续规划到任务航点1。空域控制点不占用上方 N 个模型航点。",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = SystemColors.GrayText,
                    AutoEllipsis = true,
                };
                root.Controls.Add(_sequenceHint, 0, 1);

                _editorPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    BorderStyle = BorderStyle.FixedSingle,
                    Padding = new Padding(10),
                    Margin = new Padding(0, 4, 0, 4),
                };
                _editorGrid = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 6,
                    RowCount = 3,
                    Margin = new Padding(0),
                };
                TableLayoutPanel grid = _editorGrid;
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116F));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));

                // Bearings take 0..359.999 degrees, distances 0.001..2000000 m, turns 1..100 and
                // radius 0.001..100000 m; ApplyConstraint clamps loaded values into these ranges.
                _outboundBearing = TakeoffLandingMathParameterForm.Number(0M, 359.999M, 3, 135M, 1M);
                _outboundDistance = TakeoffLandingMathParameterForm.Number(0.001M, 2000000M, 3, 800M, 10M);
                _loiterTurns = TakeoffLandingMathParameterForm.Number(1M, 100M, 0, 5M, 1M);
                _loiterRadius = TakeoffLandingMathParameterForm.Number(0.001M, 100000M, 3, 120M, 5M);
                _loiterDirection = Choice("顺时针", "逆时针");
                _loiterDirection.SelectedIndex = 0;
                _exitBearing = TakeoffLandingMathParameterForm.Number(0M, 359.999M, 3, 270M, 1M);
                _exitDistance = TakeoffLandingMathParameterForm.Number(0.001M, 2000000M, 3, 300M, 10M);

                grid.Controls.Add(LabelFor("第一平飞方向 (°)"), 0, 0);
                grid.Controls.Add(_outboundBearing, 1, 0);
                grid.Controls.Add(LabelFor("第一平飞距离 (m)"), 2, 0);
                grid.Controls.Add(_outboundDistance, 3, 0);
                grid.Controls.Add(LabelFor("方向口径"), 4, 0);
                grid.Controls.Add(new Label
                {
                    Text = "0=N，90=E，180=S，270=W",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = SystemColors.GrayText,
                    AutoEllipsis = true,
                }, 5, 0);
                grid.Controls.Add(LabelFor("盘旋圈数"), 0, 1);
                grid.Controls.Add(_loiterTurns, 1, 1);
                grid.Controls.Add(LabelFor("盘旋半径 (m)"), 2, 1);
                grid.Controls.Add(_loiterRadius, 3, 1);
                grid.Controls.Add(LabelFor("盘旋方向"), 4, 1);
                grid.Controls.Add(_loiterDirection, 5, 1);
                grid.Controls.Add(LabelFor("第二平飞方向 (°)"), 0, 2);
                grid.Controls.Add(_exitBearing, 1, 2);
                grid.Controls.Add(LabelFor("第二平飞距离 (m)"), 2, 2);
                grid.Controls.Add(_exitDistance, 3, 2);
                grid.Controls.Add(new Label
                {
                    Text = "完成限制段后",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new System.Drawing.Font(Font.FontFamily, 9F, FontStyle.Bold),
                }, 4, 2);
                grid.Controls.Add(new Label
                {
                    Text = "9.3 自动衔接任务航点1",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Color.DarkGreen,
                    AutoEllipsis = true,
                }, 5, 2);

                _editorPanel.Controls.Add(grid);
                root.Controls.Add(_editorPanel, 0, 2);
                _exampleHint = new Label
                {
                    Text = "示例：SE=135°、800m、盘旋5圈、W=270°、300m。盘旋将写入标准 LOITER_TURNS 任务命令；退出后才进入 9.3 计算的安全接入航线。",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.TopLeft,
                    ForeColor = SystemColors.GrayText,
                    AutoEllipsis = true,
                    Padding = new Padding(0, 8, 0, 0),
                };
                root.Controls.Add(_exampleHint, 0, 3);

                // All six numeric boxes share one change path; the direction combo box is wired
                // separately below.
                foreach (NumericUpDown control in new NumericUpDown[]
                {
                    _outboundBearing,
                    _outboundDistance,
                    _loiterTurns,
                    _loiterRadius,
                    _exitBearing,
                    _exitDistance,
                })
                {
                    control.ValueChanged += (a, b) => OnConstraintValueChanged();
                }
                _loiterDirection.SelectedIndexChanged += (a, b) => OnConstraintValueChanged();
                Controls.Add(root);
                // Starts disabled without raising ConstraintChanged.
                SetEnabled(false, false);
            }

            /// <summary>
            /// Switches the editor to the single-column embedded arrangement on the first call and
            /// afterwards only updates the column widths. Labels are held at 86 or more and fields
            /// at 180 or more.
            /// </summary>
            internal void SetEmbeddedCompactLayout(int labelWidth, int fieldWidth)
            {
                labelWidth = Math.Max(86, labelWidth);
                fieldWidth = Math.Max(180, fieldWidth);
                if (_embeddedCompactApplied)
                {
                    ApplyEmbeddedCompactWidths(labelWidth, fieldWidth);
                    return;
                }
                _embeddedCompactApplied = true;
                SuspendLayout();
                _rootLayout.SuspendLayout();
                _topLayout.SuspendLayout();
                _editorGrid.SuspendLayout();
                try
                {
                    _rootLayout.Padding = new Padding(4, 4, 4, 4);
                    _rootLayout.AutoScroll = true;
                    _rootLayout.RowCount = 3;
                    _rootLayout.RowStyles.Clear();
                    _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
                    _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 258F));
                    _rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

                    _topLayout.ColumnCount = 3;
                    _topLayout.ColumnStyles.Clear();
                    _topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 178F));
                    _topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
                    _topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                    _toggleButton.Margin = new Padding(0, 3, 8, 3);
                    _topHint.Visible = false;

                    _sequenceHint.Text = "方向口径：0=N，90=E，180=S，270=W";
                    _sequenceHint.AutoEllipsis = true;
                    _sequenceHint.Padding = new Padding(4, 5, 0, 0);
                    _exampleHint.Visible = false;

                    _editorPanel.Padding = new Padding(8);
                    _editorPanel.Margin = new Padding(0, 3, 0, 3);
                    // Clearing the grid drops the original labels; new labels are made for the
                    // seven-row arrangement with one field per row, and the compass hint moves
                    // into the sequence label below.
                    _editorGrid.Controls.Clear();
                    _editorGrid.ColumnCount = 3;
                    _editorGrid.RowCount = 7;
                    _editorGrid.ColumnStyles.Clear();
                    _editorGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
                    _editorGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, fieldWidth));
                    _editorGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                    _editorGrid.RowStyles.Clear();
                    for (int i = 0; i < 7; i++) _editorGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
                    _editorGrid.Controls.Add(LabelFor("第一平飞方向 (°)"), 0, 0);
                    _editorGrid.Controls.Add(_outboundBearing, 1, 0);
                    _editorGrid.Controls.Add(LabelFor("第一平飞距离 (m)"), 0, 1);
                    _editorGrid.Controls.Add(_outboundDistance, 1, 1);
                    _editorGrid.Controls.Add(LabelFor("盘旋圈数"), 0, 2);
                    _editorGrid.Controls.Add(_loiterTurns, 1, 2);
                    _editorGrid.Controls.Add(LabelFor("盘旋半径 (m)"), 0, 3);
                    _editorGrid.Controls.Add(_loiterRadius, 1, 3);
                    _editorGrid.Controls.Add(LabelFor("盘旋方向"), 0, 4);
                    _editorGrid.Controls.Add(_loiterDirection, 1, 4);
                    _editorGrid.Controls.Add(LabelFor("第二平飞方向 (°)"), 0, 5);
                    _editorGrid.Controls.Add(_exitBearing, 1, 5);
                    _editorGrid.Controls.Add(LabelFor("第二平飞距离 (m)"), 0, 6);
                    _editorGrid.Controls.Add(_exitDistance, 1, 6);
                    foreach (Control control in new Control[]
                    {
                        _outboundBearing, _outboundDistance, _loiterTurns, _loiterRadius,
                        _loiterDirection, _exitBearing, _exitDistance
                    })
                    {
                        control.Dock = DockStyle.Fill;
                        control.Margin = new Padding(5, 4, 5, 4);
                    }

                    // The root keeps three rows: toggle bar, field grid and compass hint; the
                    // example hint is hidden.
                    _rootLayout.Controls.Clear();
                    _rootLayout.Controls.Add(_topLayout, 0, 0);
                    _rootLayout.Controls.Add(_editorPanel, 0, 1);
                    _rootLayout.Controls.Add(_sequenceHint, 0, 2);
                }
                finally
                {
                    _editorGrid.ResumeLayout(true);
                    _topLayout.ResumeLayout(true);
                    _rootLayout.ResumeLayout(true);
                    ResumeLayout(true);
                }
                // Runs after layout has resumed, so the widths are fitted against the current
                // ClientSize.
                ApplyEmbeddedCompactWidths(labelWidth, fieldWidth);
            }

            /// <summary>
            /// Fits label and field into the editor width. Example: client width 360 gives a total
            /// of 326; label 118 and field 288 need 427, so the field shrinks to max(140, 326 − 118
            /// − 21) = 187.
            /// </summary>
            private void ApplyEmbeddedCompactWidths(int labelWidth, int fieldWidth)
            {
                // Does nothing before the embedded arrangement exists.
                if (!_embeddedCompactApplied || _editorGrid.ColumnStyles.Count < 3) return;
                labelWidth = Math.Max(86, labelWidth);
                fieldWidth = Math.Max(180, fieldWidth);
                int totalWidth = Math.Max(280, ClientSize.Width - 34);
                const int gap = 21;
                if (labelWidth + fieldWidth + gap > totalWidth)
                {
                    fieldWidth = Math.Max(140, totalWidth - labelWidth - gap);
                }
                _editorGrid.ColumnStyles[0].SizeType = SizeType.Absolute;
                _editorGrid.ColumnStyles[0].Width = labelWidth;
                _editorGrid.ColumnStyles[1].SizeType = SizeType.Absolute;
                _editorGrid.ColumnStyles[1].Width = fieldWidth;
                _editorGrid.ColumnStyles[2].SizeType = SizeType.Percent;
                _editorGrid.ColumnStyles[2].Width = 100F;
            }

            /// <summary>
            /// Reads every value even while disabled; Enabled tells consumers whether to use them.
            /// Any combo index other than 1, including −1 when nothing is selected, counts as
            /// clockwise.
            /// </summary>
            public TakeoffLandingAirspaceConstraint BuildConstraint()
            {
                return new TakeoffLandingAirspaceConstraint
                {
                    Enabled = _enabled,
                    OutboundBearingDegrees = decimal.ToDouble(_outboundBearing.Value),
                    OutboundDistanceMeters = decimal.ToDouble(_outboundDistance.Value),
                    LoiterTurns = decimal.ToInt32(_loiterTurns.Value),
                    LoiterRadiusMeters = decimal.ToDouble(_loiterRadius.Value),
                    LoiterClockwise = _loiterDirection.SelectedIndex != 1,
                    ExitBearingDegrees = decimal.ToDouble(_exitBearing.Value),
                    ExitDistanceMeters = decimal.ToDouble(_exitDistance.Value),
                };
            }

            /// <summary>
            /// Loads a constraint into the controls without raising ConstraintChanged. A null
            /// constraint loads the values of a newly constructed one, and each value is clamped
            /// into its control's range.
            /// </summary>
            public void ApplyConstraint(TakeoffLandingAirspaceConstraint constraint)
            {
                constraint = constraint ?? new TakeoffLandingAirspaceConstraint();
                _updating = true;
                try
                {
                    _outboundBearing.Value = TakeoffLandingMathParameterForm.ClampDecimal(
                        constraint.OutboundBearingDegrees,
                        _outboundBearing.Minimum,
                        _outboundBearing.Maximum);
                    _outboundDistance.Value = TakeoffLandingMathParameterForm.ClampDecimal(
                        constraint.OutboundDistanceMeters,
                        _outboundDistance.Minimum,
                        _outboundDistance.Maximum);
                    _loiterTurns.Value = TakeoffLandingMathParameterForm.ClampDecimal(
                        constraint.LoiterTurns,
                        _loiterTurns.Minimum,
                        _loiterTurns.Maximum);
                    _loiterRadius.Value = TakeoffLandingMathParameterForm.ClampDecimal(
                        constraint.LoiterRadiusMeters,
                        _loiterRadius.Minimum,
                        _loiterRadius.Maximum);
                    _loiterDirection.SelectedIndex = constraint.LoiterClockwise ? 0 : 1;
                    _exitBearing.Value = TakeoffLandingMathParameterForm.ClampDecimal(
                        constraint.ExitBearingDegrees,
                        _exitBearing.Minimum,
                        _exitBearing.Maximum);
                    _exitDistance.Value = TakeoffLandingMathParameterForm.ClampDecimal(
                        constraint.ExitDistanceMeters,
                        _exitDistance.Minimum,
                        _exitDistance.Maximum);
                    // Applied with notify false while _updating is set, so loading raises no
                    // change event.
                    SetEnabled(constraint.Enabled, false);
                }
                finally
                {
                    _updating = false;
                }
            }

            /// <summary>
            /// Updates the flag, the panel's Enabled state and the toggle and state texts. It
            /// raises ConstraintChanged only when asked to and not while loading.
            /// </summary>
            private void SetEnabled(bool enabled, bool notify)
            {
                _enabled = enabled;
                _editorPanel.Enabled = enabled;
                _toggleButton.Text = enabled ? "停用起飞空域限制" : "启用起飞空域限制";
                _stateLabel.Text = enabled ? "当前：已启用" : "当前：未启用";
                _stateLabel.ForeColor = enabled ? Color.DarkGreen : SystemColors.GrayText;
                if (notify && !_updating) RaiseChanged();
            }

            /// <summary>
            /// Value edits while disabled raise nothing, since a disabled constraint does not
            /// affect the key's use downstream; the key still records the values.
            /// </summary>
            private void OnConstraintValueChanged()
            {
                if (_updating || !_enabled) return;
                RaiseChanged();
            }

            private void RaiseChanged()
            {
                EventHandler handler = ConstraintChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }

            /// <summary>
            /// This factory does not select an item; the constructor selects index 0 itself.
            /// </summary>
            private static ComboBox Choice(params string[] values)
            {
                ComboBox box = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(4),
                };
                box.Items.AddRange(values);
                return box;
            }

            private static Label LabelFor(string text)
            {
                return new Label
                {
                    Text = text,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(4),
                    AutoEllipsis = true,
                };
            }
        }

        /// <summary>
        /// Tab content that keeps the takeoff and landing avoidance constraints and edits them only
        /// through a modal dialog. Constraints are Cloned on the way in and out. ConstraintChanged
        /// fires after every OK from the dialog, whether or not the values differ.
        /// </summary>
        private sealed class AvoidancePointLauncher : UserControl
        {
            /// <summary>
            /// Owner window for the modal dialog.
            /// </summary>
            private readonly Form _owner;
            private readonly Button _openButton;
            private readonly Label _summary;
            private TakeoffLandingAvoidancePointConstraint _takeoff;
            private TakeoffLandingAvoidancePointConstraint _landing;

            public event EventHandler ConstraintChanged;

            public AvoidancePointLauncher(Form owner)
            {
                _owner = owner;
                _takeoff = new TakeoffLandingAvoidancePointConstraint();
                _landing = new TakeoffLandingAvoidancePointConstraint();
                Dock = DockStyle.Fill;

                TableLayoutPanel root = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 4,
                    Padding = new Padding(12),
                };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 94F));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

                _openButton = new Button
                {
                    Text = "打开避让点设置…",
                    Dock = DockStyle.Fill,
                    Font = new Font(Font.FontFamily, 10F, FontStyle.Bold),
                    Margin = new Padding(0, 4, 0, 4),
                };
                _openButton.Click += OpenEditor;
                root.Controls.Add(_openButton, 0, 0);

                Label note = new Label
                {
                    Text = "起飞与降落避让点完全独立。这里只把固定避让点作为模式二约束交给现有 9.3；不修改起飞/降落算法、点数、坡度、风向或原任务图形。",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = SystemColors.GrayText,
                };
                root.Controls.Add(note, 0, 1);

                _summary = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    BorderStyle = BorderStyle.FixedSingle,
                    Padding = new Padding(10),
                    AutoEllipsis = true,
                };
                root.Controls.Add(_summary, 0, 2);

                root.Controls.Add(new Label
                {
                    Text = "方向采用航向角：0°=N，45°=NE，90°=E，135°=SE，180°=S，225°=SW，270°=W，315°=NW。任意 0～360° 角度均可输入。",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.TopLeft,
                    ForeColor = SystemColors.GrayText,
                    Padding = new Padding(2, 8, 2, 2),
                }, 0, 3);

                Controls.Add(root);
                UpdateSummary();
            }

            /// <summary>
            /// Hands out a Clone, so the built profile and this editor do not share an object; a
            /// null field gives a new default constraint.
            /// </summary>
            public TakeoffLandingAvoidancePointConstraint BuildTakeoffConstraint()
            {
                return (_takeoff ?? new TakeoffLandingAvoidancePointConstraint()).Clone();
            }

            public TakeoffLandingAvoidancePointConstraint BuildLandingConstraint()
            {
                return (_landing ?? new TakeoffLandingAvoidancePointConstraint()).Clone();
            }

            public void ApplyConstraints(
                TakeoffLandingAvoidancePointConstraint takeoff,
                TakeoffLandingAvoidancePointConstraint landing)
            {
                // Nulls load as newly constructed constraints; no change event is raised.
                _takeoff = (takeoff ?? new TakeoffLandingAvoidancePointConstraint()).Clone();
                _landing = (landing ?? new TakeoffLandingAvoidancePointConstraint()).Clone();
                UpdateSummary();
            }

            /// <summary>
            /// Entry point used by the tab Selecting handler, which opens the dialog instead of
            /// showing the tab.
            /// </summary>
            public void OpenEditorDialog()
            {
                OpenEditor(this, EventArgs.Empty);
            }

            private void OpenEditor(object sender, EventArgs e)
            {
                using (TakeoffLandingAvoidancePointForm editor = new TakeoffLandingAvoidancePointForm(_takeoff, _landing))
                {
                    // Cancel or closing the dialog leaves the stored constraints untouched and
                    // raises nothing.
                    if (editor.ShowDialog(_owner) != DialogResult.OK) return;
                    _takeoff = editor.TakeoffConstraint.Clone();
                    _landing = editor.LandingConstraint.Clone();
                    UpdateSummary();
                    EventHandler handler = ConstraintChanged;
                    if (handler != null) handler(this, EventArgs.Empty);
                }
            }

            private void UpdateSummary()
            {
                // One line per stage, takeoff first, joined with a line break.
                _summary.Text = BuildLine("起飞", _takeoff, "真实 Home → 避让点 → 原任务航点1") + Environment.NewLine
                    + BuildLine("降落", _landing, "原任务末点 → 避让点 → Home");
            }

            /// <summary>
            /// Returns a disabled line for a disabled or null constraint, otherwise bearing,
            /// distance and altitude with three decimals in the invariant culture, followed by the
            /// route text. Example: enabled, 135, 800 and 50 give "135.000° / 800.000m / 高度
            /// 50.000m" after the stage label.
            /// </summary>
            private static string BuildLine(string label, TakeoffLandingAvoidancePointConstraint value, string route)
            {
                value = value ?? new TakeoffLandingAvoidancePointConstraint();
                if (!value.Enabled) return label + "避让点：未启用";
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}避让点：{1:F3}° / {2:F3}m / 高度 {3:F3}m；{4}",
                    label,
                    value.BearingDegrees,
                    value.DistanceMeters,
                    value.AltitudeMeters,
                    route);
            }
        }

        /// <summary>
        /// Modal dialog with one group per stage. OK validates both constraints and only then
        /// publishes them through TakeoffConstraint and LandingConstraint, which remain null when
        /// the dialog is cancelled.
        /// </summary>
        private sealed class TakeoffLandingAvoidancePointForm : Form
        {
            private CheckBox _takeoffEnabled;
            private NumericUpDown _takeoffBearing;
            private NumericUpDown _takeoffDistance;
            private NumericUpDown _takeoffAltitude;
            private CheckBox _landingEnabled;
            private NumericUpDown _landingBearing;
            private NumericUpDown _landingDistance;
            private NumericUpDown _landingAltitude;

            public TakeoffLandingAvoidancePointConstraint TakeoffConstraint { get; private set; }
            public TakeoffLandingAvoidancePointConstraint LandingConstraint { get; private set; }

            public TakeoffLandingAvoidancePointForm(
                TakeoffLandingAvoidancePointConstraint takeoff,
                TakeoffLandingAvoidancePointConstraint landing)
            {
                Text = "模式二 · 避让点设置";
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ClientSize = new Size(690, 450);
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

                // The inputs are Cloned and nulls replaced, so the dialog reads starting values
                // without touching the caller's objects.
                takeoff = (takeoff ?? new TakeoffLandingAvoidancePointConstraint()).Clone();
                landing = (landing ?? new TakeoffLandingAvoidancePointConstraint()).Clone();
                TableLayoutPanel root = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Padding = new Padding(14),
                };
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));

                GroupBox takeoffGroup = CreateStageGroup(
                    "起飞避让点",
                    "量化基准：真实 Home。9.3 将把避让点作为固定 Entry，原任务航点1作为 Next；原任务图形不修改。",
                    takeoff,
                    out _takeoffEnabled,
                    out _takeoffBearing,
                    out _takeoffDistance,
                    out _takeoffAltitude);
                GroupBox landingGroup = CreateStageGroup(
                    "降落避让点",
                    "量化基准：原任务末点。避让点作为固定末任务点，随后继续使用原 9.3 降落规划到 Home。",
                    landing,
                    out _landingEnabled,
                    out _landingBearing,
                    out _landingDistance,
                    out _landingAltitude);
                root.Controls.Add(takeoffGroup, 0, 0);
                root.Controls.Add(landingGroup, 0, 1);

                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    Padding = new Padding(0, 8, 0, 0),
                };
                // OK runs Confirm instead of closing directly, so invalid input keeps the dialog
                // open. Cancel closes through its DialogResult, and Enter and Escape are mapped to
                // these two buttons.
                Button okButton = new Button { Text = "确定", Width = 96, Height = 32 };
                Button cancelButton = new Button { Text = "取消", Width = 96, Height = 32, DialogResult = DialogResult.Cancel };
                okButton.Click += Confirm;
                buttons.Controls.Add(okButton);
                buttons.Controls.Add(cancelButton);
                root.Controls.Add(buttons, 0, 2);

                AcceptButton = okButton;
                CancelButton = cancelButton;
                Controls.Add(root);
            }

            /// <summary>
            /// Builds one stage's grid and returns its four inputs through out parameters: the
            /// checkbox in row 0 with the altitude box beside it, bearing and distance in row 1,
            /// and the description across row 2. Starting values are clamped into each box's range.
            /// </summary>
            private static GroupBox CreateStageGroup(
                string title,
                string description,
                TakeoffLandingAvoidancePointConstraint value,
                out CheckBox enabled,
                out NumericUpDown bearing,
                out NumericUpDown distance,
                out NumericUpDown altitude)
            {
                GroupBox group = new GroupBox { Text = title, Dock = DockStyle.Fill, Padding = new Padding(12) };
                TableLayoutPanel grid = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 4,
                    RowCount = 3,
                };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108F));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108F));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66.667F));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

                enabled = new CheckBox
                {
                    Text = "启用",
                    Checked = value.Enabled,
                    Dock = DockStyle.Fill,
                    Font = new Font(group.Font.FontFamily, 9F, FontStyle.Bold),
                };
                grid.Controls.Add(enabled, 0, 0);
                grid.Controls.Add(LabelForAvoidance("方向（°）"), 0, 1);
                // Bearing 0..359.999, distance 0.001..2000000 m, altitude 0..10000 m.
                bearing = AvoidanceNumber(0M, 359.999M, 3, value.BearingDegrees, 1M);
                grid.Controls.Add(bearing, 1, 1);
                grid.Controls.Add(LabelForAvoidance("距离（m）"), 2, 1);
                distance = AvoidanceNumber(0.001M, 2000000M, 3, value.DistanceMeters, 10M);
                grid.Controls.Add(distance, 3, 1);

                altitude = AvoidanceNumber(0M, 10000M, 3, value.AltitudeMeters, 1M);
                FlowLayoutPanel altitudePanel = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false,
                    Margin = new Padding(0),
                };
                altitudePanel.Controls.Add(new Label
                {
                    Text = "高度（m）",
                    AutoSize = true,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(0, 6, 6, 0),
                });
                // The altitude box has a fixed width inside a flow panel, so it sits right after
                // its caption instead of filling the cell.
                altitude.Width = 126;
                altitude.Dock = DockStyle.None;
                altitudePanel.Controls.Add(altitude);
                grid.Controls.Add(altitudePanel, 1, 0);
                grid.SetColumnSpan(altitudePanel, 3);

                grid.Controls.Add(new Label
                {
                    Text = description + " 方向支持任意角度；示例 SE=135°、SW=225°。高度使用 Mission Planner 当前相对高度语义。",
                    Dock = DockStyle.Fill,
                    ForeColor = SystemColors.GrayText,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(2, 4, 2, 0),
                }, 0, 2);
                // The description is found by its cell position right after being added, so it can
                // span all four columns.
                grid.SetColumnSpan(grid.GetControlFromPosition(0, 2), 4);
                group.Controls.Add(grid);
                return group;
            }

            /// <summary>
            /// Builds both constraints from the controls and validates them. Only when both pass
            /// are they published and the dialog closed with OK; otherwise the first error is shown
            /// and nothing changes.
            /// </summary>
            private void Confirm(object sender, EventArgs e)
            {
                TakeoffLandingAvoidancePointConstraint takeoff = new TakeoffLandingAvoidancePointConstraint
                {
                    Enabled = _takeoffEnabled.Checked,
                    BearingDegrees = decimal.ToDouble(_takeoffBearing.Value),
                    DistanceMeters = decimal.ToDouble(_takeoffDistance.Value),
                    AltitudeMeters = decimal.ToDouble(_takeoffAltitude.Value),
                };
                TakeoffLandingAvoidancePointConstraint landing = new TakeoffLandingAvoidancePointConstraint
                {
                    Enabled = _landingEnabled.Checked,
                    BearingDegrees = decimal.ToDouble(_landingBearing.Value),
                    DistanceMeters = decimal.ToDouble(_landingDistance.Value),
                    AltitudeMeters = decimal.ToDouble(_landingAltitude.Value),
                };
                string error;
                // Short-circuit: a takeoff error is shown first, and landing is checked only once
                // takeoff passes.
                if (!takeoff.TryValidate("起飞", out error) || !landing.TryValidate("降落", out error))
                {
                    MessageBox.Show(error, "避让点设置有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                TakeoffConstraint = takeoff;
                LandingConstraint = landing;
                // Setting DialogResult on a modal form already ends the dialog; Close follows it.
                DialogResult = DialogResult.OK;
                Close();
            }

            /// <summary>
            /// Clamps a double into the box's range before creating it; NaN, infinities and values
            /// outside decimal's range fall back to the minimum instead of throwing.
            /// </summary>
            private static NumericUpDown AvoidanceNumber(decimal min, decimal max, int decimals, double value, decimal increment)
            {
                decimal decimalValue;
                try { decimalValue = (decimal)value; } catch { decimalValue = min; }
                if (decimalValue < min) decimalValue = min;
                if (decimalValue > max) decimalValue = max;
                return new NumericUpDown
                {
                    Minimum = min,
                    Maximum = max,
                    DecimalPlaces = decimals,
                    Value = decimalValue,
                    Increment = increment,
                    ThousandsSeparator = true,
                    Width = 150,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(4),
                };
            }

            private static Label LabelForAvoidance(string text)
            {
                return new Label
                {
                    Text = text,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(4),
                };
            }
        }
        /// <summary>
        /// Editor for one route section: target slope, distance mode, uniform distance and a grid
        /// with one reference distance per point. The point count comes from the form through
        /// SetUserPointCount. RebuildRows keeps the grid row count equal to it, and _updating stops
        /// control events from rebuilding rows while values are applied.
        /// </summary>
        private sealed class SectionEditor : UserControl
        {
            private readonly TableLayoutPanel _root;
            private readonly Label _slopeLabel;
            private readonly Label _pointCountLabel;
            private readonly Label _distanceModeLabel;
            private readonly Label _uniformDistanceLabel;
            private readonly Label _structureHint;
            private readonly NumericUpDown _slopePercent;
            private readonly NumericUpDown _userPointCount;
            private readonly ComboBox _distanceMode;
            private readonly NumericUpDown _uniformDistance;
            private readonly DataGridView _distanceGrid;
            /// <summary>
            /// True while ApplySection or SetUserPointCount writes into the controls; the three
            /// change handlers do nothing then.
            /// </summary>
            private bool _updating;
            /// <summary>
            /// Set by the first SetEmbeddedCompactLayout call; it also turns on
            /// UpdateEmbeddedGridHeight.
            /// </summary>
            private bool _embeddedCompactApplied;

            public SectionEditor(string caption)
            {
                Dock = DockStyle.Fill;

                _root = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 4,
                    RowCount = 4,
                    Padding = new Padding(8),
                };
                TableLayoutPanel root = _root;
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126F));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126F));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

                // The slope is limited to just under 15%, with six decimals and a step of 0.001.
                _slopePercent = Number(0M, 14.999999M, 6, 10M, 0.001M);
                _userPointCount = Number(1M, 128M, 0, 5M, 1M);
                _userPointCount.Enabled = false; // 统一航点数量由窗口顶部提供，两条路线使用完全相同的指定点数。
                _userPointCount.ReadOnly = true;
                // Index 0 means uniform spacing and index 1 per-point spacing; BuildSection and
                // ApplySection rely on this order.
                _distanceMode = Choice("统一间距", "逐点设置");
                // Uniform distance takes 0.001..2000000 m, default 550, which is also the padding
                // value NormalizeSectionPointCount uses when a section has none.
                _uniformDistance = Number(0.001M, 2000000M, 6, 550M, 1M);
                _slopeLabel = LabelFor(caption + "目标坡度 (%)，必须 < 15");
                _pointCountLabel = LabelFor(caption + "航点数");
                _distanceModeLabel = LabelFor("航点间距");
                _uniformDistanceLabel = LabelFor("统一间距 (m)");
                root.Controls.Add(_slopeLabel, 0, 0);
                root.Controls.Add(_slopePercent, 1, 0);
                root.Controls.Add(_pointCountLabel, 2, 0);
                root.Controls.Add(_userPointCount, 3, 0);
                root.Controls.Add(_distanceModeLabel, 0, 1);
                root.Controls.Add(_distanceMode, 1, 1);
                root.Controls.Add(_uniformDistanceLabel, 2, 1);
                root.Controls.Add(_uniformDistance, 3, 1);

                _structureHint = new Label
                {
                    Text = "坡度点是 9.3 独立结构点，不占用航点数量，也不参与 N 个指定点的间距搜索；目标坡度允许 0% 至小于 15%，15% 及以上直接拒绝。",
                    ForeColor = SystemColors.GrayText,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true,
                };
                root.SetColumnSpan(_structureHint, 4);
                root.Controls.Add(_structureHint, 0, 2);

                _distanceGrid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    AllowUserToResizeRows = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.CellSelect,
                    MultiSelect = false,
                    BackgroundColor = SystemColors.Window,
                };
                // Row numbers are read-only; only the distance column is ever edited, and only in
                // per-point mode.
                _distanceGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "PointNumber", HeaderText = "航点序号", ReadOnly = true, FillWeight = 35F });
                _distanceGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "DistanceMeters", HeaderText = "参考间距 (m)", FillWeight = 65F });
                root.SetColumnSpan(_distanceGrid, 4);
                root.Controls.Add(_distanceGrid, 0, 3);

                // Each handler checks _updating, so programmatic loads do not rebuild rows midway.
                _userPointCount.ValueChanged += (a, b) => { if (!_updating) RebuildRows(true); };
                _distanceMode.SelectedIndexChanged += (a, b) => { if (!_updating) UpdateDistanceMode(); };
                _uniformDistance.ValueChanged += (a, b) => { if (!_updating && _distanceMode.SelectedIndex == 0) RebuildRows(true); };

                Controls.Add(_root);
                // Set before the first rebuild, so the grid starts in uniform mode, read-only.
                _distanceMode.SelectedIndex = 0;
                RebuildRows(true);
            }

            /// <summary>
            /// On the first call, switches the editor to a three-column embedded arrangement,
            /// hiding the point count and the hint; later calls only update widths. Labels are held
            /// at 72 or more and fields at 140 or more.
            /// </summary>
            internal void SetEmbeddedCompactLayout(int labelWidth, int fieldWidth)
            {
                labelWidth = Math.Max(72, labelWidth);
                fieldWidth = Math.Max(140, fieldWidth);
                if (_embeddedCompactApplied)
                {
                    ApplyEmbeddedCompactWidths(labelWidth, fieldWidth);
                    return;
                }
                _embeddedCompactApplied = true;
                _root.SuspendLayout();
                try
                {
                    // Clearing and re-adding keeps the same control instances, so their values and
                    // events survive the rearrangement.
                    _root.Controls.Clear();
                    _root.ColumnCount = 3;
                    _root.RowCount = 5;
                    _root.Padding = new Padding(8, 4, 8, 5);
                    _root.ColumnStyles.Clear();
                    _root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
                    _root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, fieldWidth));
                    _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                    _root.RowStyles.Clear();
                    _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
                    _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
                    _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
                    _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 160F));
                    _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

                    _slopeLabel.Text = "目标坡度 (%)";
                    _slopeLabel.AutoEllipsis = true;
                    _distanceModeLabel.AutoEllipsis = true;
                    _uniformDistanceLabel.AutoEllipsis = true;
                    _slopePercent.Margin = new Padding(5, 4, 5, 4);
                    _distanceMode.Margin = new Padding(5, 4, 5, 4);
                    _uniformDistance.Margin = new Padding(5, 4, 5, 4);
                    _root.Controls.Add(_slopeLabel, 0, 0);
                    _root.Controls.Add(_slopePercent, 1, 0);
                    _root.Controls.Add(_distanceModeLabel, 0, 1);
                    _root.Controls.Add(_distanceMode, 1, 1);
                    _root.Controls.Add(_uniformDistanceLabel, 0, 2);
                    _root.Controls.Add(_uniformDistance, 1, 2);
                    _root.Controls.Add(_distanceGrid, 0, 3);
                    _root.SetColumnSpan(_distanceGrid, 2);

                    // In this arrangement the grid has fixed header and row heights, so
                    // UpdateEmbeddedGridHeight can compute the height of its row.
                    _distanceGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                    _distanceGrid.ScrollBars = ScrollBars.Vertical;
                    _distanceGrid.Margin = new Padding(4, 4, 5, 4);
                    _distanceGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                    _distanceGrid.ColumnHeadersHeight = 27;
                    _distanceGrid.RowTemplate.Height = 24;
                    DataGridViewColumn pointColumn = _distanceGrid.Columns["PointNumber"];
                    DataGridViewColumn distanceColumn = _distanceGrid.Columns["DistanceMeters"];
                    if (pointColumn != null)
                    {
                        pointColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                        pointColumn.MinimumWidth = 78;
                        pointColumn.Width = Math.Min(96, Math.Max(78, labelWidth - 12));
                    }
                    if (distanceColumn != null)
                    {
                        distanceColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                        distanceColumn.MinimumWidth = 80;
                    }
                    // Sets the grid row height for the current row count right away.
                    UpdateEmbeddedGridHeight();
                    _pointCountLabel.Visible = false;
                    _userPointCount.Visible = false;
                    _structureHint.Visible = false;
                }
                finally
                {
                    _root.ResumeLayout(true);
                }
                ApplyEmbeddedCompactWidths(labelWidth, fieldWidth);
            }

            /// <summary>
            /// Updates the label and field column widths and sizes the point number column; it does
            /// nothing before the embedded arrangement exists.
            /// </summary>
            private void ApplyEmbeddedCompactWidths(int labelWidth, int fieldWidth)
            {
                if (!_embeddedCompactApplied || _root.ColumnStyles.Count < 3) return;
                labelWidth = Math.Max(72, labelWidth);
                fieldWidth = Math.Max(140, fieldWidth);
                _root.SuspendLayout();
                try
                {
                    _root.ColumnStyles[0].SizeType = SizeType.Absolute;
                    _root.ColumnStyles[0].Width = labelWidth;
                    _root.ColumnStyles[1].SizeType = SizeType.Absolute;
                    _root.ColumnStyles[1].Width = fieldWidth;
                    _root.ColumnStyles[2].SizeType = SizeType.Percent;
                    _root.ColumnStyles[2].Width = 100F;
                    DataGridViewColumn pointColumn = _distanceGrid.Columns["PointNumber"];
                    if (pointColumn != null)
                    {
                        pointColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                        pointColumn.MinimumWidth = 78;
                        // Example: label 118 gives a point column of min(104, max(82, 110)) = 104;
                        // label 72 gives 82.
                        pointColumn.Width = Math.Min(104, Math.Max(82, labelWidth - 8));
                    }
                    DataGridViewColumn distanceColumn = _distanceGrid.Columns["DistanceMeters"];
                    if (distanceColumn != null)
                    {
                        distanceColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                        distanceColumn.MinimumWidth = 80;
                    }
                }
                finally
                {
                    _root.ResumeLayout(true);
                }
            }

            /// <summary>
            /// Gives the grid's row room for up to six rows plus the header and 10 pixels, with a
            /// floor of 96. Example: 5 rows give 27 + 5 × 24 + 10 = 157; 1 row gives 61, raised to
            /// 96; 10 rows are counted as 6, giving 181.
            /// </summary>
            private void UpdateEmbeddedGridHeight()
            {
                if (!_embeddedCompactApplied || _root.RowStyles.Count < 4) return;
                int visibleRows = Math.Min(Math.Max(1, _distanceGrid.Rows.Count), 6);
                int rowHeight = _distanceGrid.RowTemplate.Height > 0 ? _distanceGrid.RowTemplate.Height : 24;
                int requested = (_distanceGrid.ColumnHeadersVisible ? _distanceGrid.ColumnHeadersHeight : 0)
                    + visibleRows * rowHeight + 10;
                _root.RowStyles[3].SizeType = SizeType.Absolute;
                _root.RowStyles[3].Height = Math.Max(96, requested);
            }

            /// <summary>
            /// Sets the count without re-entering the change handler. It returns at once when the
            /// clamped value is unchanged, so the rows are not rebuilt. The previous _updating
            /// value is restored, so a call made while ApplySection is running keeps that state.
            /// </summary>
            public void SetUserPointCount(int count)
            {
                decimal value = Clamp(count, _userPointCount.Minimum, _userPointCount.Maximum);
                if (_userPointCount.Value == value) return;
                bool oldUpdating = _updating;
                _updating = true;
                try
                {
                    _userPointCount.Value = value;
                    RebuildRows(true);
                }
                finally
                {
                    _updating = oldUpdating;
                }
            }

            /// <summary>
            /// Reads the controls into a new section with the exact-count budget mode and no repair
            /// points. One distance is recorded per point in either mode, read from the grid;
            /// missing rows give NaN.
            /// </summary>
            public TakeoffLandingMathSection BuildSection()
            {
                TakeoffLandingMathSection section = new TakeoffLandingMathSection
                {
                    MaxSlopePercent = decimal.ToDouble(_slopePercent.Value),
                    PointBudgetMode = TakeoffLandingPointBudgetMode.ExactUserDistancePointCount,
                    UserDistancePointCount = decimal.ToInt32(_userPointCount.Value),
                    RepairPointLimit = 0,
                    DistanceMode = _distanceMode.SelectedIndex == 0
                        ? TakeoffLandingDistanceMode.Uniform
                        : TakeoffLandingDistanceMode.PerPoint,
                    UniformDistanceMeters = decimal.ToDouble(_uniformDistance.Value),
                };
                section.DistancesMeters.Clear();
                for (int i = 0; i < section.UserDistancePointCount; i++)
                {
                    double value;
                    string text = Convert.ToString(i < _distanceGrid.Rows.Count ? _distanceGrid.Rows[i].Cells["DistanceMeters"].Value : null, CultureInfo.InvariantCulture);
                    // Unparsable text is recorded as NaN and left for profile validation. Only the
                    // invariant format is accepted here, so "1,5" becomes NaN.
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) value = double.NaN;
                    section.DistancesMeters.Add(value);
                }
                return section;
            }

            /// <summary>
            /// Loads a section into the controls with events suppressed. Values are clamped into
            /// control ranges, rows are rebuilt without keeping old text, and then each row gets
            /// the section's distance or, past the end of the list, the uniform distance. A null
            /// section is ignored.
            /// </summary>
            public void ApplySection(TakeoffLandingMathSection section)
            {
                if (section == null) return;
                _updating = true;
                try
                {
                    _slopePercent.Value = Clamp(section.MaxSlopePercent, _slopePercent.Minimum, _slopePercent.Maximum);
                    _userPointCount.Value = Clamp(section.UserDistancePointCount, _userPointCount.Minimum, _userPointCount.Maximum);
                    _distanceMode.SelectedIndex = section.DistanceMode != TakeoffLandingDistanceMode.Uniform ? 1 : 0;
                    _uniformDistance.Value = Clamp(section.UniformDistanceMeters, _uniformDistance.Minimum, _uniformDistance.Maximum);
                    RebuildRows(false);
                    for (int i = 0; i < _distanceGrid.Rows.Count; i++)
                    {
                        double value = i < section.DistancesMeters.Count ? section.DistancesMeters[i] : section.UniformDistanceMeters;
                        // Written with "R" in the invariant culture, so BuildSection parses the
                        // same double back.
                        _distanceGrid.Rows[i].Cells["DistanceMeters"].Value = value.ToString("R", CultureInfo.InvariantCulture);
                    }
                    UpdateDistanceMode();
                }
                finally
                {
                    _updating = false;
                }
            }

            /// <summary>
            /// Rebuilds the grid to the current point count. With preserveExisting, rows keep their
            /// previous non-blank text by position and only new or blank rows get the uniform
            /// distance; without it every row starts from the uniform distance. Example: three rows
            /// of 100, 200 and 300 rebuilt to five keep those and add two rows of the uniform
            /// value.
            /// </summary>
            private void RebuildRows(bool preserveExisting)
            {
                int count = decimal.ToInt32(_userPointCount.Value);
                List<string> oldValues = new List<string>();
                if (preserveExisting)
                {
                    for (int i = 0; i < _distanceGrid.Rows.Count; i++) oldValues.Add(Convert.ToString(_distanceGrid.Rows[i].Cells["DistanceMeters"].Value, CultureInfo.InvariantCulture));
                }
                _distanceGrid.Rows.Clear();
                for (int i = 0; i < count; i++)
                {
                    string value = i < oldValues.Count && !string.IsNullOrWhiteSpace(oldValues[i]) ? oldValues[i] : _uniformDistance.Value.ToString(CultureInfo.InvariantCulture);
                    _distanceGrid.Rows.Add((i + 1).ToString(CultureInfo.InvariantCulture), value);
                }
                UpdateEmbeddedGridHeight();
                UpdateDistanceMode();
            }

            /// <summary>
            /// The grid is editable only in per-point mode and the uniform box only in uniform
            /// mode.
            /// </summary>
            private void UpdateDistanceMode()
            {
                bool individual = _distanceMode.SelectedIndex == 1;
                _uniformDistance.Enabled = !individual;
                _distanceGrid.Enabled = individual;
                _distanceGrid.ReadOnly = !individual;
            }

            private static NumericUpDown Number(decimal min, decimal max, int decimals, decimal value, decimal increment)
            {
                return new NumericUpDown
                {
                    Minimum = min,
                    Maximum = max,
                    DecimalPlaces = decimals,
                    Value = value,
                    Increment = increment,
                    Dock = DockStyle.Fill,
                    ThousandsSeparator = true,
                    Margin = new Padding(4),
                };
            }

            private static ComboBox Choice(params string[] items)
            {
                ComboBox box = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(4),
                };
                box.Items.AddRange(items);
                box.SelectedIndex = 0;
                return box;
            }

            private static Label LabelFor(string text)
            {
                return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(4) };
            }

            /// <summary>
            /// Clamps a double into a control's range; the decimal conversion throws for NaN,
            /// infinities and out-of-range values, and the minimum is used then.
            /// </summary>
            private static decimal Clamp(double value, decimal minimum, decimal maximum)
            {
                decimal d;
                try { d = (decimal)value; } catch { d = minimum; }
                if (d < minimum) return minimum;
                if (d > maximum) return maximum;
                return d;
            }

            private static decimal Clamp(int value, decimal minimum, decimal maximum)
            {
                decimal d = value;
                if (d < minimum) return minimum;
                if (d > maximum) return maximum;
                return d;
            }
        }
    }
}
