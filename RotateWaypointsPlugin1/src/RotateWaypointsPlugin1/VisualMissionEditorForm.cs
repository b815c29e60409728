/*
 * Hosts a WinForms editor for the Mission Planner flight-plan rows around a set of selected grid
 * rows, using action buttons and per-command forms instead of raw command parameters. The
 * constructor turns the selected rows into a span through the grid binding. It lists that span on
 * the left, puts a preview in the middle and builds the edit panel on the right. All edits go into
 * hidden draft controls: a command combo, a frame combo and seven slot text boxes. The preview
 * reads these through a shared draft pointer. LoadRow fills the draft from a row, the action
 * buttons and setting panels rewrite it, and ApplyCurrent hands it to the binding to write back. A
 * loading flag mutes change handlers while code fills the draft, and a dirty flag drives the
 * unsaved-change prompts on row switch and close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Business-oriented Mission Planner mission visualization and editing form.
    ///
    /// This UI intentionally does not expose MAVLink command numbers or raw P1–P7
    /// parameters as the main experience.  MAVCommand enum values and normalized
    /// p1–p7 slots are only internal buffers used by the Mission Planner grid and
    /// the 3D preview engine.
    /// </summary>
    internal sealed class VisualMissionEditorForm : Form
    {
        /// <summary>
        /// Dark palette shared by every control the form builds. MakeButton and SetToggleAppearance
        /// use the same accent and panel pairs, so a selected toggle looks exactly like an accent
        /// button.
        /// </summary>
        private static readonly Color UiBack = Color.FromArgb(31, 33, 36);
        private static readonly Color UiPanel = Color.FromArgb(39, 41, 45);
        private static readonly Color UiPanel2 = Color.FromArgb(47, 49, 54);
        private static readonly Color UiText = Color.FromArgb(238, 240, 242);
        private static readonly Color UiMuted = Color.FromArgb(178, 184, 190);
        private static readonly Color UiAccent = Color.FromArgb(139, 195, 31);
        private static readonly Color UiAccent2 = Color.FromArgb(110, 160, 20);
        private static readonly Color UiSelected = Color.FromArgb(0, 120, 215);
        private static readonly Color UiInput = Color.FromArgb(58, 60, 64);

        /// <summary>
        /// Wraps the planner's mission grid. Every read of rows, every check of command
        /// availability and every write-back goes through this object.
        /// </summary>
        private readonly VisualMissionGridBinding _binding;
        private readonly VisualMissionCommandCatalog _catalog;
        /// <summary>
        /// Rows shown in the left list, built by the binding from the anchor rows. The constructor
        /// refuses to continue when it is empty, so later code can assume at least one entry.
        /// </summary>
        private readonly List<VisualMissionRowRef> _span;
        /// <summary>
        /// Grid rows the user actually selected, kept as a set so duplicates collapse. Used to pick
        /// the first row to edit and to draw the anchor marker in the list.
        /// </summary>
        private readonly HashSet<DataGridViewRow> _anchorRows;

        // Hidden MP-bound editors. Visible controls never show these names/values directly.
        private ComboBox _command;
        private ComboBox _frame;
        /// <summary>
        /// Seven draft parameter boxes indexed 0 to 6. The raw-value dialog labels them P1 to P4,
        /// Lat/X, Lon/Y and Alt/Z. Each box is one shared instance that AddTextSetting moves into
        /// whichever setting panel currently shows that slot.
        /// </summary>
        private readonly TextBox[] _slotBoxes = new TextBox[7];
        /// <summary>
        /// Gives the preview live access to the same command combo and slot boxes, plus the row
        /// being edited, so it can draw unsaved values.
        /// </summary>
        private VisualMissionDraftPointer _draftPointer;

        private ListBox _rows;
        private Label _currentTitle;
        private Label _currentSummary;
        private FlowLayoutPanel _actionButtons;
        private FlowLayoutPanel _businessHost;
        private Label _status;
        private VisualMissionPreviewControl _preview;
        private Button _play;
        private ComboBox _vehicleSelector;
        private ContextMenuStrip _allCommandMenu;
        /// <summary>
        /// Maps each action key given to AddActionButton to its button. UpdateActionButtonState
        /// highlights buttons through this map, and RefreshVehicleActionAvailability relabels the
        /// takeoff and land buttons through it. Ordinal comparison matches the exact keys.
        /// </summary>
        private readonly Dictionary<string, Button> _actionButtonMap =
            new Dictionary<string, Button>(StringComparer.Ordinal);

        /// <summary>
        /// Row whose values are loaded into the draft, or null before the first LoadRow. Every save
        /// writes to this row.
        /// </summary>
        private VisualMissionRowRef _current;
        /// <summary>
        /// Set while code fills the draft controls or moves the list selection. Change handlers
        /// return early when it is set, so loading does not mark the draft dirty and does not
        /// re-enter row switching.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True once the draft differs from the loaded row through user action. It is cleared by
        /// LoadRow and by a successful ApplyCurrent, and it triggers the confirmation prompts on
        /// row switch and on close.
        /// </summary>
        private bool _dirty;

        internal VisualMissionEditorForm(MissionPlanner.GCSViews.FlightPlanner planner, IList<DataGridViewRow> anchorRows)
        {
            // Both the binding and the catalog are created before any control, because building
            // the hidden combos and action buttons already queries them.
            _binding = new VisualMissionGridBinding(planner);
            _catalog = VisualMissionCommandCatalog.LoadCurrent();
            _anchorRows = new HashSet<DataGridViewRow>();
            if (anchorRows != null)
            {
                // Only non-null, already committed rows of the binding's own grid count as
                // anchors. Rows from another grid or the grid's blank new-row are dropped here.
                for (int i = 0; i < anchorRows.Count; i++)
                {
                    DataGridViewRow r = anchorRows[i];
                    if (r != null && !r.IsNewRow && r.DataGridView == _binding.Grid) _anchorRows.Add(r);
                }
            }
            // The set is copied into a list because BuildSpan takes a list. The set's enumeration
            // order decides the list order.
            List<DataGridViewRow> anchorList = new List<DataGridViewRow>(_anchorRows.Count);
            foreach (DataGridViewRow r in _anchorRows) anchorList.Add(r);
            _span = _binding.BuildSpan(anchorList);
            // A selection with no editable mission rows aborts construction with an exception, so
            // no empty form is ever shown.
            if (_span.Count == 0)
                throw new InvalidOperationException("框选范围没有可编辑的 Mission Planner 任务行。");

            Text = "任务指令可视化";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            MinimizeBox = true;
            MaximizeBox = true;
            MinimumSize = new Size(1120, 700);
            Size = new Size(1320, 790);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = UiBack;
            ForeColor = UiText;
            KeyPreview = true;

            // The hidden draft controls must exist before the panels, because the editor panel's
            // buttons and the draft pointer both reference them.
            BuildHiddenDraftControls();

            // Three columns: a fixed 225-pixel row list, a preview that takes the remaining width,
            // and a fixed 365-pixel editor. Below them sits a 42-pixel strip holding the status
            // text and the close button.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 3;
            root.RowCount = 2;
            root.BackColor = UiBack;
            root.Margin = Padding.Empty;
            root.Padding = Padding.Empty;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 225F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 365F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            Controls.Add(root);

            root.Controls.Add(BuildLeftPanel(), 0, 0);
            root.Controls.Add(BuildPreviewPanel(), 1, 0);
            root.Controls.Add(BuildEditorPanel(), 2, 0);

            _status = new Label();
            _status.Dock = DockStyle.Fill;
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.Padding = new Padding(12, 0, 0, 0);
            _status.ForeColor = UiMuted;
            _status.BackColor = UiBack;
            root.Controls.Add(_status, 0, 1);
            // The status label spans the list and preview columns. The third column of the bottom
            // row is left for the footer holding the close button.
            root.SetColumnSpan(_status, 2);

            Panel footer = new Panel();
            footer.Dock = DockStyle.Fill;
            footer.BackColor = UiBack;
            Button close = MakeButton("关闭", 82, 29, false);
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // An x of 271 plus the button's 82-pixel width keeps the close button inside the
            // 365-pixel footer column. The right anchor keeps it there when the column resizes.
            close.Location = new Point(271, 6);
            close.Click += delegate { Close(); };
            footer.Controls.Add(close);
            root.Controls.Add(footer, 2, 1);

            // The pointer is attached only after BuildPreviewPanel has created the preview. It
            // shares the live combo and slot array rather than copies, so later edits are visible
            // to the preview without extra calls.
            _draftPointer = new VisualMissionDraftPointer();
            _draftPointer.Command = _command;
            _draftPointer.Slots = _slotBoxes;
            _preview.AttachDraftPointer(_draftPointer);

            // Handlers are wired after all controls exist. Selecting the first row is deferred to
            // the Shown event, so nothing is loaded while the form is still being constructed.
            _rows.SelectedIndexChanged += Rows_SelectedIndexChanged;
            FormClosing += VisualMissionEditorForm_FormClosing;
            Shown += VisualMissionEditorForm_Shown;

            UpdateStatus("选择左侧航点，再点右侧动作按钮。只有点击“保存到航点”才写回 MP。", false);
        }

        /// <summary>
        /// Builds the invisible combos and text boxes that hold the draft. Each one's change
        /// handler honours the loading flag and marks the draft dirty only for user-driven changes.
        /// </summary>
        private void BuildHiddenDraftControls()
        {
            _command = new ComboBox();
            _command.DropDownStyle = ComboBoxStyle.DropDownList;
            _command.Visible = false;
            // The command list comes from the grid's command column, so the draft can only hold
            // command names the grid itself accepts.
            BindCommandSource(_command);
            _command.SelectedIndexChanged += delegate
            {
                if (_loading) return;
                _dirty = true;
                RenderBusinessEditor();
                UpdateActionButtonState();
                // The preview may not exist yet when this fires, hence the null check. A command
                // change always tells the preview with the flag set to true.
                if (_preview != null) _preview.NotifyDraftChanged(true);
            };

            _frame = new ComboBox();
            _frame.DropDownStyle = ComboBoxStyle.DropDownList;
            _frame.Visible = false;
            BindFrameSource(_frame);
            _frame.SelectedIndexChanged += delegate
            {
                if (_loading) return;
                _dirty = true;
                // A frame change only needs the altitude-reference buttons recoloured. The
                // business editor and the preview are left alone.
                RefreshFrameButtons();
            };

            for (int i = 0; i < _slotBoxes.Length; i++)
            {
                // The loop index is copied into a local so each handler captures its own slot
                // number rather than the shared loop variable.
                int slot = i;
                TextBox slotBox = new TextBox();
                slotBox.Visible = false;
                slotBox.BorderStyle = BorderStyle.FixedSingle;
                slotBox.BackColor = UiInput;
                slotBox.ForeColor = UiText;
                slotBox.TextChanged += delegate
                {
                    if (_loading) return;
                    _dirty = true;
                    // The flag passed to the preview is true only for slots 4 and 5, the two the
                    // raw-value view labels Lat/X and Lon/Y.
                    if (_preview != null) _preview.NotifyDraftChanged(slot == 4 || slot == 5);
                };
                _slotBoxes[i] = slotBox;
            }
        }

        /// <summary>
        /// Builds the left column: a title, a note and an owner-drawn list of the span rows.
        /// Rows_DrawItem paints the list text.
        /// </summary>
        private Control BuildLeftPanel()
        {
            TableLayoutPanel left = new TableLayoutPanel();
            left.Dock = DockStyle.Fill;
            left.ColumnCount = 1;
            left.RowCount = 3;
            left.BackColor = UiPanel;
            left.Padding = new Padding(10, 10, 10, 10);
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Label title = new Label();
            title.Text = "框选的航点";
            title.Dock = DockStyle.Fill;
            title.ForeColor = UiText;
            title.Font = new Font(Font, FontStyle.Bold);
            title.TextAlign = ContentAlignment.MiddleLeft;
            left.Controls.Add(title, 0, 0);

            Label note = new Label();
            note.Text = "● 你框选到的航点\r\n中间动作会一起显示";
            note.Dock = DockStyle.Fill;
            note.ForeColor = UiMuted;
            note.TextAlign = ContentAlignment.MiddleLeft;
            left.Controls.Add(note, 0, 1);

            _rows = new ListBox();
            _rows.Dock = DockStyle.Fill;
            // IntegralHeight is off so the list fills its docked cell exactly instead of snapping
            // to whole 31-pixel items.
            _rows.IntegralHeight = false;
            _rows.DrawMode = DrawMode.OwnerDrawFixed;
            _rows.ItemHeight = 31;
            _rows.BorderStyle = BorderStyle.None;
            _rows.BackColor = UiPanel2;
            _rows.ForeColor = UiText;
            // The list items are the row reference objects themselves. Selection handlers and the
            // draw routine cast them back, and reference equality identifies the current row.
            for (int i = 0; i < _span.Count; i++) _rows.Items.Add(_span[i]);
            _rows.DrawItem += Rows_DrawItem;
            left.Controls.Add(_rows, 0, 2);

            return left;
        }

        /// <summary>
        /// Builds the middle column: a toolbar with the vehicle selector, home, play and speed
        /// controls, and the preview control below it. It wires the toolbar to the preview and
        /// keeps the takeoff and land choice in step with the chosen vehicle.
        /// </summary>
        private Control BuildPreviewPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 1;
            panel.RowCount = 2;
            panel.Padding = new Padding(10);
            panel.BackColor = UiBack;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            FlowLayoutPanel toolbar = new FlowLayoutPanel();
            toolbar.Dock = DockStyle.Fill;
            toolbar.WrapContents = false;
            toolbar.FlowDirection = FlowDirection.LeftToRight;
            toolbar.BackColor = UiBack;
            toolbar.Padding = new Padding(2, 5, 0, 0);

            Label vehicleLabel = new Label();
            vehicleLabel.Text = "任务固件/载具：";
            vehicleLabel.AutoSize = true;
            vehicleLabel.ForeColor = UiText;
            vehicleLabel.Margin = new Padding(0, 7, 3, 0);
            toolbar.Controls.Add(vehicleLabel);

            _vehicleSelector = new ComboBox();
            _vehicleSelector.DropDownStyle = ComboBoxStyle.DropDownList;
            _vehicleSelector.Width = 194;
            _vehicleSelector.Height = 28;
            _vehicleSelector.BackColor = UiInput;
            _vehicleSelector.ForeColor = UiText;
            // Item order must stay aligned with ResolveVehicleKind, which maps these indexes 0 to
            // 9 to vehicle kinds. Index 0 means follow the loaded firmware.
            _vehicleSelector.Items.AddRange(new object[] {
                "自动（MP 当前固件）",
                "固定翼 Plane",
                "垂直起降固定翼 VTOL / QuadPlane",
                "多旋翼 Copter",
                "直升机 Helicopter",
                "车辆 Rover",
                "船艇 Boat",
                "潜航器 Sub",
                "跟踪器 Tracker",
                "PX4 / 其他"
            });
            // Set before the SelectedIndexChanged handler below is attached, so this initial
            // choice runs none of that handler's work.
            _vehicleSelector.SelectedIndex = 0;
            toolbar.Controls.Add(_vehicleSelector);

            Button home = MakeButton("回到 H", 70, 28, false);
            home.Margin = new Padding(9, 0, 2, 0);
            toolbar.Controls.Add(home);

            _play = MakeButton("播放", 66, 28, true);
            _play.Margin = new Padding(2, 0, 2, 0);
            toolbar.Controls.Add(_play);

            ComboBox speed = new ComboBox();
            speed.DropDownStyle = ComboBoxStyle.DropDownList;
            speed.Width = 64;
            speed.Height = 28;
            speed.BackColor = UiInput;
            speed.ForeColor = UiText;
            speed.Items.AddRange(new object[] { "1x", "2x", "5x", "10x" });
            speed.SelectedIndex = 1;
            speed.Margin = new Padding(6, 0, 0, 0);
            toolbar.Controls.Add(speed);

            Label help = new Label();
            help.Text = "预览从 H 开始；起飞命令按所选固件写入 MP";
            help.AutoSize = true;
            help.ForeColor = UiMuted;
            help.Margin = new Padding(10, 7, 0, 0);
            toolbar.Controls.Add(help);

            panel.Controls.Add(toolbar, 0, 0);

            // The preview gets the same binding, catalog and span as the form, so it draws the
            // same rows the list shows.
            _preview = new VisualMissionPreviewControl(_binding, _catalog, _span);
            _preview.Dock = DockStyle.Fill;
            panel.Controls.Add(_preview, 0, 1);

            _play.Click += delegate
            {
                _preview.TogglePlay();
                // The play button caption follows the preview's actual state after the toggle
                // rather than flipping blindly.
                _play.Text = _preview.IsPlaying ? "暂停" : "播放";
            };
            home.Click += delegate
            {
                _preview.ResetPreview();
                _play.Text = "播放";
            };
            speed.SelectedIndexChanged += delegate
            {
                // Index order matches the items 1x, 2x, 5x and 10x. For example, index 2 sends a
                // rate of 5.
                switch (speed.SelectedIndex)
                {
                    case 0: _preview.SetPlaybackRate(1F); break;
                    case 1: _preview.SetPlaybackRate(2F); break;
                    case 2: _preview.SetPlaybackRate(5F); break;
                    case 3: _preview.SetPlaybackRate(10F); break;
                }
            };
            // Changing the vehicle resets the preview and re-evaluates which takeoff and land
            // commands are allowed. If the draft currently holds a takeoff or land variant, it is
            // swapped to the one the new vehicle resolves to. For example, picking the VTOL entry
            // while TAKEOFF is selected switches the draft to VTOL_TAKEOFF if the grid offers it,
            // and resets simple defaults because the command changed.
            _vehicleSelector.SelectedIndexChanged += delegate
            {
                _preview.SetVehicleKind(ResolveVehicleKind(_vehicleSelector.SelectedIndex));
                _preview.ResetPreview();
                _play.Text = "播放";
                RefreshVehicleActionAvailability();
                string selectedCommand = GetSelectedCommand();
                if (selectedCommand == "TAKEOFF" || selectedCommand == "VTOL_TAKEOFF")
                {
                    string desired = ResolveTakeoffCommandForSelectedVehicle();
                    // No swap happens when the vehicle allows no takeoff (null result) or already
                    // matches. In that case the existing command stays in the draft even though
                    // its button gets disabled.
                    if (!string.IsNullOrEmpty(desired) && !string.Equals(selectedCommand, desired, StringComparison.Ordinal))
                        ChooseCommand(desired, true);
                }
                else if (selectedCommand == "LAND" || selectedCommand == "VTOL_LAND")
                {
                    string desiredLand = ResolveLandCommandForSelectedVehicle();
                    if (!string.IsNullOrEmpty(desiredLand) && !string.Equals(selectedCommand, desiredLand, StringComparison.Ordinal))
                        ChooseCommand(desiredLand, true);
                }
            };
            // Initial preview kind matches selector index 0, since setting that index did not run
            // the change handler.
            _preview.SetVehicleKind(VisualMissionVehicleKind.Auto);
            return panel;
        }

        /// <summary>
        /// Builds the right column from top to bottom: title, summary, the fixed action buttons, a
        /// menu of every grid command, the per-command settings host, and the save, revert and
        /// raw-view buttons.
        /// </summary>
        private Control BuildEditorPanel()
        {
            FlowLayoutPanel right = new FlowLayoutPanel();
            right.Dock = DockStyle.Fill;
            right.FlowDirection = FlowDirection.TopDown;
            right.WrapContents = false;
            right.AutoScroll = true;
            right.Padding = new Padding(13, 12, 13, 12);
            right.BackColor = UiPanel;

            _currentTitle = new Label();
            _currentTitle.Text = "选择一个航点";
            _currentTitle.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
            _currentTitle.ForeColor = UiText;
            _currentTitle.AutoSize = false;
            _currentTitle.Size = new Size(325, 30);
            _currentTitle.TextAlign = ContentAlignment.MiddleLeft;
            right.Controls.Add(_currentTitle);

            _currentSummary = new Label();
            _currentSummary.Text = "";
            _currentSummary.ForeColor = UiMuted;
            _currentSummary.AutoSize = false;
            _currentSummary.Size = new Size(325, 24);
            _currentSummary.TextAlign = ContentAlignment.MiddleLeft;
            _currentSummary.Margin = new Padding(0, 0, 0, 6);
            right.Controls.Add(_currentSummary);

            Label actionsTitle = new Label();
            actionsTitle.Text = "点一个动作就可以设置";
            actionsTitle.Font = new Font(Font, FontStyle.Bold);
            actionsTitle.ForeColor = UiText;
            actionsTitle.AutoSize = false;
            actionsTitle.Size = new Size(325, 25);
            actionsTitle.TextAlign = ContentAlignment.MiddleLeft;
            right.Controls.Add(actionsTitle);
            _actionButtons = new FlowLayoutPanel();
            _actionButtons.Width = 330;
            _actionButtons.Height = 170;
            _actionButtons.WrapContents = true;
            _actionButtons.BackColor = UiPanel;
            _actionButtons.Margin = new Padding(0, 2, 0, 6);
            // Plain command names go straight to ChooseCommand. Keys wrapped in double underscores
            // stand for a family of commands, resolved in IsActionAvailable and in the button's
            // click handler.
            AddActionButton("飞到这里", "WAYPOINT");
            AddActionButton("起飞", "TAKEOFF");
            AddActionButton("降落", "LAND");
            AddActionButton("盘旋", "__LOITER__");
            AddActionButton("返航", "RETURN_TO_LAUNCH");
            AddActionButton("循环", "DO_JUMP");
            AddActionButton("调速度", "DO_CHANGE_SPEED");
            AddActionButton("等待", "__WAIT__");
            right.Controls.Add(_actionButtons);

            Button more = MakeButton("更多功能…", 325, 34, false);
            more.Margin = new Padding(0, 0, 0, 10);
            // Built once from the command list at construction. Later availability changes do not
            // rebuild it, but ChooseCommand still rejects any command the binding reports as
            // unavailable.
            _allCommandMenu = BuildAllCommandMenu();
            more.Click += delegate
            {
                if (_allCommandMenu != null)
                    _allCommandMenu.Show(more, new Point(0, more.Height));
            };
            right.Controls.Add(more);

            // Auto-sizing host that RenderBusinessEditor empties and refills for each command.
            _businessHost = new FlowLayoutPanel();
            _businessHost.Width = 330;
            _businessHost.AutoSize = true;
            _businessHost.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _businessHost.FlowDirection = FlowDirection.TopDown;
            _businessHost.WrapContents = false;
            _businessHost.BackColor = UiPanel;
            _businessHost.Margin = new Padding(0, 0, 0, 8);
            right.Controls.Add(_businessHost);

            Button apply = MakeButton("保存到这个航点", 325, 40, true);
            apply.Font = new Font(Font, FontStyle.Bold);
            apply.Margin = new Padding(0, 8, 0, 4);
            // Saving keeps the same row selected. The next button below saves and then advances
            // one row in the list.
            apply.Click += delegate { ApplyCurrent(false); };
            right.Controls.Add(apply);

            Button applyNext = MakeButton("保存并编辑下一条", 158, 31, false);
            applyNext.Click += delegate { ApplyCurrent(true); };
            Button revert = MakeButton("撤销未保存修改", 158, 31, false);
            // Revert simply reloads the current row from the grid. This discards the draft and
            // clears the dirty flag.
            revert.Click += delegate { LoadRow(_current); };
            FlowLayoutPanel two = new FlowLayoutPanel();
            two.Width = 330;
            two.Height = 36;
            two.WrapContents = false;
            two.Margin = new Padding(0, 0, 0, 6);
            two.Controls.Add(applyNext);
            two.Controls.Add(revert);
            right.Controls.Add(two);

            Button raw = MakeButton("查看 MP 原始值", 150, 27, false);
            raw.ForeColor = UiMuted;
            raw.Click += delegate { ShowRawMapping(); };
            right.Controls.Add(raw);

            RefreshVehicleActionAvailability();
            return right;
        }

        /// <summary>
        /// Creates one action button. Its key is stored in Tag and in the button map. The enabled
        /// state is computed once here; only the takeoff and land buttons are re-evaluated later,
        /// when the vehicle changes.
        /// </summary>
        private void AddActionButton(string text, string actionKey)
        {
            Button button = MakeButton(text, 158, 36, false);
            button.Tag = actionKey;
            button.Enabled = IsActionAvailable(actionKey);
            button.Margin = new Padding(2, 2, 2, 2);
            button.Click += delegate
            {
                string action = Convert.ToString(button.Tag) ?? string.Empty;
                // Loiter, wait, takeoff and land keys do not name a single command, so each goes
                // through a chooser that picks the concrete command. Every other key is used as
                // the command name.
                if (action == "__LOITER__") ChooseLoiterAction();
                else if (action == "__WAIT__") ChooseWaitAction();
                else if (action == "TAKEOFF") ChooseTakeoffForSelectedVehicle();
                else if (action == "LAND") ChooseLandForSelectedVehicle();
                else ChooseCommand(action, true);
            };
            _actionButtons.Controls.Add(button);
            _actionButtonMap[actionKey] = button;
        }

        /// <summary>
        /// Central button factory. Accent buttons get the green fill with dark text, and all others
        /// get the panel fill. The same colour pairs are reused by SetToggleAppearance.
        /// </summary>
        private Button MakeButton(string text, int width, int height, bool accent)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = width;
            button.Height = height;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = accent ? UiAccent : UiPanel2;
            button.ForeColor = accent ? Color.FromArgb(25, 35, 15) : UiText;
            button.Cursor = Cursors.Hand;
            button.UseVisualStyleBackColor = false;
            button.FlatAppearance.BorderColor = accent ? UiAccent2 : Color.FromArgb(72, 75, 80);
            button.FlatAppearance.BorderSize = 1;
            return button;
        }

        private Label MakeSectionLabel(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.Font = new Font(Font, FontStyle.Bold);
            label.ForeColor = UiText;
            label.AutoSize = false;
            label.Width = 325;
            label.Height = 26;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Margin = new Padding(0, 2, 0, 2);
            return label;
        }

        private Label MakeHint(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.ForeColor = UiMuted;
            label.AutoSize = false;
            label.Width = 325;
            label.Height = 36;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Margin = new Padding(0, 0, 0, 4);
            return label;
        }

        /// <summary>
        /// Shows one draft slot as a captioned input. It returns null and adds nothing when the
        /// slot is hidden or outside 0 to 6. Otherwise the shared slot box is detached from any
        /// earlier parent and moved into a fresh panel. The box shrinks from 300 to 238 pixels when
        /// a unit is given, leaving room for the unit label at x 252.
        /// </summary>
        private Panel AddTextSetting(string label, int slot, string unit, bool show)
        {
            if (!show || slot < 0 || slot >= _slotBoxes.Length) return null;

            Panel panel = new Panel();
            panel.Width = 325;
            panel.Height = 56;
            panel.BackColor = UiPanel2;
            panel.Margin = new Padding(0, 2, 0, 4);

            Label caption = new Label();
            caption.Text = label;
            caption.ForeColor = UiText;
            caption.Location = new Point(9, 5);
            caption.Size = new Size(300, 19);
            panel.Controls.Add(caption);

            TextBox box = _slotBoxes[slot];
            // A control can have only one parent, so the box is removed from its previous panel
            // before being added to this one.
            if (box.Parent != null) box.Parent.Controls.Remove(box);
            box.Visible = true;
            box.Location = new Point(9, 26);
            box.Size = new Size(string.IsNullOrEmpty(unit) ? 300 : 238, 25);
            box.BackColor = UiInput;
            box.ForeColor = UiText;
            panel.Controls.Add(box);

            if (!string.IsNullOrEmpty(unit))
            {
                Label unitLabel = new Label();
                unitLabel.Text = unit;
                unitLabel.ForeColor = UiMuted;
                unitLabel.Location = new Point(252, 29);
                unitLabel.Size = new Size(64, 20);
                unitLabel.TextAlign = ContentAlignment.MiddleLeft;
                panel.Controls.Add(unitLabel);
            }

            _businessHost.Controls.Add(panel);
            return panel;
        }

        /// <summary>
        /// Rebuilds the settings host for the command in the draft, falling back to the row's saved
        /// command when no draft command is selected. It dispatches to one builder per command
        /// family, and any other command goes to the generic builder.
        /// </summary>
        private void RenderBusinessEditor()
        {
            if (_businessHost == null) return;
            // All slot boxes are first detached and hidden. Clearing the host discards the old
            // panels, so this ensures that only the boxes re-added by the builder below are
            // visible afterwards.
            for (int i = 0; i < _slotBoxes.Length; i++)
            {
                if (_slotBoxes[i] != null && _slotBoxes[i].Parent != null)
                    _slotBoxes[i].Parent.Controls.Remove(_slotBoxes[i]);
                if (_slotBoxes[i] != null) _slotBoxes[i].Visible = false;
            }

            _businessHost.SuspendLayout();
            try
            {
                _businessHost.Controls.Clear();
                // With no current row the host stays empty. The return still runs the finally
                // block, so layout is always resumed.
                if (_current == null) return;

                string command = GetSelectedCommand();
                if (string.IsNullOrEmpty(command)) command = _current.Command;
                // The summary is refreshed here as well as in LoadRow, so switching commands
                // through buttons or the menu updates the summary line straight away.
                _currentSummary.Text = "当前动作：" + _catalog.GetChineseCommandName(command);

                if (command == "WAYPOINT" || command == "SPLINE_WAYPOINT")
                    BuildWaypointEditor(command);
                else if (command == "TAKEOFF" || command == "VTOL_TAKEOFF")
                    BuildTakeoffEditor(command);
                else if (command == "LAND" || command == "VTOL_LAND")
                    BuildLandEditor(command);
                else if (command == "LOITER_TIME" || command == "LOITER_TURNS" || command == "LOITER_UNLIM" || command == "LOITER_TO_ALT")
                    BuildLoiterEditor(command);
                else if (command == "RETURN_TO_LAUNCH")
                    BuildNoParameterEditor("返航", "飞行器将按照当前固件的返航逻辑返回 H 点。这里不需要填写参数。");
                else if (command == "DO_JUMP")
                    BuildJumpEditor();
                else if (command == "DO_CHANGE_SPEED")
                    BuildSpeedEditor();
                else if (command == "CONDITION_DELAY")
                    BuildWaitEditor();
                else
                    BuildGenericChineseEditor(command);
            }
            finally
            {
                _businessHost.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Waypoint form. For the virtual takeoff placeholder row it shows only the altitude slot
        /// and the reference buttons, because the code treats its position as the home point. For
        /// other rows it offers the arrival wait only when slot 0's label contains "Delay", then
        /// altitude in slot 6.
        /// </summary>
        private void BuildWaypointEditor(string command)
        {
            VisualMissionCommandDefinition def = _catalog.GetOrRaw(command);
            if (_current != null && _current.IsVirtualTakeoffPoint)
            {
                _businessHost.Controls.Add(MakeSectionLabel("虚拟起飞点 A"));
                _businessHost.Controls.Add(MakeHint("这是自动起飞生成的 MP 虚拟占位点。0/0 不是实际位置；预览和飞行衔接位置固定按 H 点处理。"));
                AddTextSetting("起飞衔接高度", 6, def.GetDisplayUnit(6, "米"), HasSlot(def, 6));
                AddAltitudeModeButtons(def);
                return;
            }
            _businessHost.Controls.Add(MakeSectionLabel("飞到这个航点"));
            _businessHost.Controls.Add(MakeHint("位置直接使用 MP 地图里的当前航点，不需要再输入经纬度。"));
            if ((def.SlotLabels[0] ?? string.Empty).IndexOf("Delay", StringComparison.OrdinalIgnoreCase) >= 0)
                AddTextSetting("到达后等待", 0, "秒", true);
            AddTextSetting("飞行高度", 6, def.GetDisplayUnit(6, "米"), HasSlot(def, 6));
            AddAltitudeModeButtons(def);
        }

        /// <summary>
        /// Takeoff form: target altitude in slot 6. Slot 0 is shown as a climb angle only when the
        /// catalog labels it with "Pitch". All other slots are left untouched.
        /// </summary>
        private void BuildTakeoffEditor(string command)
        {
            _businessHost.Controls.Add(MakeSectionLabel(command == "VTOL_TAKEOFF" ? "垂直起飞" : "起飞"));
            _businessHost.Controls.Add(MakeHint("只设置容易理解的起飞参数，其余 MP 参数保持原值。"));
            VisualMissionCommandDefinition def = _catalog.GetOrRaw(command);
            AddTextSetting("目标高度", 6, def.GetDisplayUnit(6, "米"), HasSlot(def, 6));
            if ((def.SlotLabels[0] ?? string.Empty).IndexOf("Pitch", StringComparison.OrdinalIgnoreCase) >= 0)
                AddTextSetting("起飞爬升角度", 0, "度", true);
            AddAltitudeModeButtons(def);
        }

        /// <summary>
        /// Landing form. Slot 0 is exposed as an abort altitude only when its label contains
        /// "Abort", and slot 6 only when the catalog defines it.
        /// </summary>
        private void BuildLandEditor(string command)
        {
            _businessHost.Controls.Add(MakeSectionLabel(command == "VTOL_LAND" ? "垂直降落" : "降落"));
            _businessHost.Controls.Add(MakeHint("降落位置就是当前航点。一般情况下直接保存即可。"));
            VisualMissionCommandDefinition def = _catalog.GetOrRaw(command);
            if ((def.SlotLabels[0] ?? string.Empty).IndexOf("Abort", StringComparison.OrdinalIgnoreCase) >= 0)
                AddTextSetting("中止降落高度（0 表示不设置）", 0, "米", true);
            if (HasSlot(def, 6)) AddTextSetting("目标高度", 6, def.GetDisplayUnit(6, "米"), true);
            AddAltitudeModeButtons(def);
        }

        /// <summary>
        /// Loiter form. A row of mode buttons switches between loiter variants, and the current one
        /// is highlighted. Slot 0 holds seconds for the time variant or turns for the turns
        /// variant. A radius slot is found by label, direction buttons follow, and the slot 6
        /// altitude is captioned as target altitude only for the climb-to-altitude variant.
        /// </summary>
        private void BuildLoiterEditor(string command)
        {
            _businessHost.Controls.Add(MakeSectionLabel("盘旋设置"));
            FlowLayoutPanel modes = new FlowLayoutPanel();
            modes.Width = 325;
            modes.Height = 40;
            modes.WrapContents = false;
            modes.Margin = new Padding(0, 0, 0, 4);
            modes.BackColor = UiPanel;
            AddLoiterModeButton(modes, "按时间", "LOITER_TIME", command == "LOITER_TIME");
            AddLoiterModeButton(modes, "按圈数", "LOITER_TURNS", command == "LOITER_TURNS");
            AddLoiterModeButton(modes, "一直盘旋", "LOITER_UNLIM", command == "LOITER_UNLIM");
            if (_binding.IsCommandAvailable("LOITER_TO_ALT"))
                AddLoiterModeButton(modes, "盘到高度", "LOITER_TO_ALT", command == "LOITER_TO_ALT");
            _businessHost.Controls.Add(modes);

            VisualMissionCommandDefinition def = _catalog.GetOrRaw(command);
            if (command == "LOITER_TIME") AddTextSetting("盘旋多久", 0, "秒", HasSlot(def, 0));
            else if (command == "LOITER_TURNS") AddTextSetting("盘旋圈数", 0, "圈", HasSlot(def, 0));

            int radiusSlot = def.FindSlotContaining("Radius");
            if (radiusSlot >= 0) AddTextSetting("盘旋半径", radiusSlot, def.GetDisplayUnit(radiusSlot, "米"), true);

            int directionSlot = FindDirectionSlot(def);
            // Direction is shown when the command has a labelled direction slot. For the turns
            // variant without one, the sign of the radius slot is used instead, so the buttons are
            // bound to that slot.
            bool showDirection = (directionSlot >= 0) || (command == "LOITER_TURNS" && radiusSlot >= 0);
            if (showDirection) AddDirectionButtons(directionSlot, command == "LOITER_TURNS" ? radiusSlot : -1);

            AddTextSetting(command == "LOITER_TO_ALT" ? "目标高度" : "盘旋高度", 6, def.GetDisplayUnit(6, "米"), HasSlot(def, 6));
            AddAltitudeModeButtons(def);
        }

        /// <summary>
        /// One loiter mode button. It is disabled when the grid lacks that command, and a click
        /// runs ChooseCommand, which resets defaults if the variant actually changes.
        /// </summary>
        private void AddLoiterModeButton(FlowLayoutPanel panel, string text, string command, bool selected)
        {
            Button button = MakeButton(text, 79, 34, selected);
            button.Enabled = _binding.IsCommandAvailable(command);
            button.Tag = command;
            button.Margin = new Padding(1);
            button.Click += delegate { ChooseCommand(Convert.ToString(button.Tag), true); };
            panel.Controls.Add(button);
        }

        /// <summary>
        /// Clockwise and counter-clockwise toggle. If a direction slot exists, the buttons write 1
        /// or -1 into it. Otherwise they flip the sign of the given radius slot through
        /// ForceSlotSign. The initial highlight comes from the sign of whichever slot is used.
        /// </summary>
        private void AddDirectionButtons(int directionSlot, int signedRadiusSlot)
        {
            Label label = MakeSectionLabel("盘旋方向");
            label.Height = 22;
            _businessHost.Controls.Add(label);
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Width = 325;
            panel.Height = 40;
            panel.WrapContents = false;
            panel.BackColor = UiPanel;
            panel.Margin = new Padding(0, 0, 0, 4);

            Button cw = MakeButton("顺时针", 158, 34, false);
            Button ccw = MakeButton("逆时针", 158, 34, false);
            cw.Margin = new Padding(1);
            ccw.Margin = new Padding(1);

            double raw = 1.0;
            int sourceSlot = directionSlot >= 0 ? directionSlot : signedRadiusSlot;
            // TryReadSlot sets the output to 0 before trying, so an unreadable slot, or no slot at
            // all (-1), reads as 0 and shows clockwise.
            TryReadSlot(sourceSlot, out raw);
            bool negative = raw < 0.0;
            SetToggleAppearance(cw, !negative);
            SetToggleAppearance(ccw, negative);

            cw.Click += delegate
            {
                if (directionSlot >= 0) _slotBoxes[directionSlot].Text = "1";
                else ForceSlotSign(signedRadiusSlot, 1);
                SetToggleAppearance(cw, true);
                SetToggleAppearance(ccw, false);
            };
            ccw.Click += delegate
            {
                if (directionSlot >= 0) _slotBoxes[directionSlot].Text = "-1";
                else ForceSlotSign(signedRadiusSlot, -1);
                SetToggleAppearance(cw, false);
                SetToggleAppearance(ccw, true);
            };

            panel.Controls.Add(cw);
            panel.Controls.Add(ccw);
            _businessHost.Controls.Add(panel);
        }

        /// <summary>
        /// Keeps the slot's magnitude and applies the requested sign. An unreadable or near-zero
        /// value becomes 50 first. For example, "-30" with sign 1 becomes "30", and "0" with sign
        /// -1 becomes "-50". The result is formatted with up to three decimals in the current
        /// culture.
        /// </summary>
        private void ForceSlotSign(int slot, int sign)
        {
            if (slot < 0 || slot >= _slotBoxes.Length) return;
            double value;
            if (!TryReadSlot(slot, out value) || Math.Abs(value) < 0.000001) value = 50.0;
            value = Math.Abs(value) * (sign < 0 ? -1.0 : 1.0);
            _slotBoxes[slot].Text = value.ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Jump form. A drop-down lists every grid row, and the choice is written to slot 0 as a
        /// 1-based row number. For example, choosing the row with index 4 writes "5". The repeat
        /// count goes in slot 1.
        /// </summary>
        private void BuildJumpEditor()
        {
            _businessHost.Controls.Add(MakeSectionLabel("循环一段航线"));
            _businessHost.Controls.Add(MakeHint("选择要跳回的航点，再填写重复次数。"));
            Panel jumpPanel = new Panel();
            jumpPanel.Width = 325;
            jumpPanel.Height = 58;
            jumpPanel.BackColor = UiPanel2;
            jumpPanel.Margin = new Padding(0, 2, 0, 4);
            Label caption = new Label();
            caption.Text = "循环回到";
            caption.ForeColor = UiText;
            caption.Location = new Point(9, 5);
            caption.Size = new Size(300, 19);
            jumpPanel.Controls.Add(caption);

            ComboBox target = new ComboBox();
            target.DropDownStyle = ComboBoxStyle.DropDownList;
            target.Location = new Point(9, 26);
            target.Size = new Size(300, 26);
            target.BackColor = UiInput;
            target.ForeColor = UiText;
            int currentValue = 0;
            double currentRaw;
            // Slot 0 is read as a 1-based target row number. A fractional value is rounded, and a
            // value matching no row leaves the first list entry selected.
            if (TryReadSlot(0, out currentRaw)) currentValue = (int)Math.Round(currentRaw);
            int selected = -1;
            for (int i = 0; i < _binding.Grid.Rows.Count; i++)
            {
                VisualMissionRowRef r = _binding.GetRowRef(i);
                if (r == null) continue;
                VisualMissionJumpTarget item = new VisualMissionJumpTarget(r, _catalog);
                target.Items.Add(item);
                if (i + 1 == currentValue) selected = target.Items.Count - 1;
            }
            if (selected >= 0) target.SelectedIndex = selected;
            else if (target.Items.Count > 0) target.SelectedIndex = 0;
            // The handler is attached after the initial selection, so opening the form does not
            // rewrite slot 0 or mark the draft dirty. Only a user change does.
            target.SelectedIndexChanged += delegate
            {
                VisualMissionJumpTarget t = target.SelectedItem as VisualMissionJumpTarget;
                if (t != null && t.Row != null) _slotBoxes[0].Text = (t.Row.RowIndex + 1).ToString(CultureInfo.CurrentCulture);
            };
            jumpPanel.Controls.Add(target);
            _businessHost.Controls.Add(jumpPanel);
            AddTextSetting("重复次数", 1, "次", true);
        }

        /// <summary>
        /// Speed form. When slot 0 exists, its speed type is shown as toggle buttons instead of a
        /// number, then slot 1 holds the target speed and slot 2 an optional throttle.
        /// </summary>
        private void BuildSpeedEditor()
        {
            _businessHost.Controls.Add(MakeSectionLabel("改变后续速度"));
            VisualMissionCommandDefinition def = _catalog.GetOrRaw("DO_CHANGE_SPEED");
            if (HasSlot(def, 0))
            {
                Label label = MakeSectionLabel("速度类型");
                label.Height = 22;
                _businessHost.Controls.Add(label);
                FlowLayoutPanel panel = new FlowLayoutPanel();
                panel.Width = 325;
                panel.Height = 40;
                panel.WrapContents = false;
                panel.BackColor = UiPanel;
                panel.Margin = new Padding(0, 0, 0, 4);

                double raw;
                TryReadSlot(0, out raw);
                // Under the copter speed semantics from the registry, slot 0 values 0, 2 and 3 map
                // to the horizontal, climb and descent buttons. Each match allows a tolerance of
                // 0.5, so 2.2 still lights the climb button.
                if (MpMissionSemanticRegistry.IsModernCopterSpeedSemantics())
                {
                    Button horizontal = MakeButton("水平速度", 103, 34, false);
                    Button climb = MakeButton("上升速度", 103, 34, false);
                    Button descent = MakeButton("下降速度", 103, 34, false);
                    horizontal.Margin = new Padding(1);
                    climb.Margin = new Padding(1);
                    descent.Margin = new Padding(1);
                    SetToggleAppearance(horizontal, Math.Abs(raw - 0.0) < 0.5);
                    SetToggleAppearance(climb, Math.Abs(raw - 2.0) < 0.5);
                    SetToggleAppearance(descent, Math.Abs(raw - 3.0) < 0.5);
                    horizontal.Click += delegate
                    {
                        _slotBoxes[0].Text = "0";
                        SetToggleAppearance(horizontal, true); SetToggleAppearance(climb, false); SetToggleAppearance(descent, false);
                    };
                    climb.Click += delegate
                    {
                        _slotBoxes[0].Text = "2";
                        SetToggleAppearance(horizontal, false); SetToggleAppearance(climb, true); SetToggleAppearance(descent, false);
                    };
                    descent.Click += delegate
                    {
                        _slotBoxes[0].Text = "3";
                        SetToggleAppearance(horizontal, false); SetToggleAppearance(climb, false); SetToggleAppearance(descent, true);
                    };
                    panel.Controls.Add(horizontal);
                    panel.Controls.Add(climb);
                    panel.Controls.Add(descent);
                }
                else
                {
                    Button air = MakeButton("空速", 158, 34, false);
                    Button ground = MakeButton("地速", 158, 34, false);
                    air.Margin = new Padding(1);
                    ground.Margin = new Padding(1);
                    // Otherwise slot 0 is read as two states: a magnitude below 0.5 selects the
                    // air-speed button, and anything else selects ground speed, which writes 1.
                    SetToggleAppearance(air, Math.Abs(raw) < 0.5);
                    SetToggleAppearance(ground, Math.Abs(raw) >= 0.5);
                    air.Click += delegate { _slotBoxes[0].Text = "0"; SetToggleAppearance(air, true); SetToggleAppearance(ground, false); };
                    ground.Click += delegate { _slotBoxes[0].Text = "1"; SetToggleAppearance(air, false); SetToggleAppearance(ground, true); };
                    panel.Controls.Add(air);
                    panel.Controls.Add(ground);
                }
                _businessHost.Controls.Add(panel);
            }
            AddTextSetting("目标速度", 1, def.GetDisplayUnit(1, "米/秒"), HasSlot(def, 1));
            if (HasSlot(def, 2)) AddTextSetting("油门（0 表示保持自动）", 2, "%", true);
        }

        /// <summary>
        /// Wait form with only the seconds value in slot 0.
        /// </summary>
        private void BuildWaitEditor()
        {
            _businessHost.Controls.Add(MakeSectionLabel("等待一段时间"));
            _businessHost.Controls.Add(MakeHint("任务到这里后先等待，时间到了再继续下一条。"));
            AddTextSetting("等待多久", 0, "秒", true);
        }

        private void BuildNoParameterEditor(string title, string hint)
        {
            _businessHost.Controls.Add(MakeSectionLabel(title));
            _businessHost.Controls.Add(MakeHint(hint));
        }

        /// <summary>
        /// Fallback form for any command without its own builder. It shows every slot the catalog
        /// labels, with the catalog's translated caption and a unit from the definition. The unit
        /// guessed from the caption is used only as the fallback.
        /// </summary>
        private void BuildGenericChineseEditor(string command)
        {
            _businessHost.Controls.Add(MakeSectionLabel(_catalog.GetChineseCommandName(command)));
            _businessHost.Controls.Add(MakeHint("这是高级功能，只显示 MP 对这个命令真正使用的参数。"));
            VisualMissionCommandDefinition def = _catalog.GetOrRaw(command);
            bool any = false;
            for (int i = 0; i < 7; i++)
            {
                if (!HasSlot(def, i)) continue;
                any = true;
                string label = _catalog.GetChineseSlotLabel(command, i);
                string unitHint = def.GetDisplayUnit(i, InferUnit(label));
                AddTextSetting(label, i, unitHint, true);
            }
            if (!any) _businessHost.Controls.Add(MakeHint("这个命令没有需要填写的参数，直接保存即可。"));
            AddAltitudeModeButtons(def);
        }

        /// <summary>
        /// Adds the three altitude-reference toggles. They appear only when slot 6 exists and the
        /// definition marks it as an altitude. Each button's Tag holds the frame value it selects:
        /// 3 for the relative-to-takeoff button, 0 for the sea-level button and 10 for the terrain
        /// button. Their fixed names let RefreshFrameButtons find them again.
        /// </summary>
        private void AddAltitudeModeButtons(VisualMissionCommandDefinition def)
        {
            if (def == null || !HasSlot(def, 6) || !def.IsAltitudeSlot(6)) return;
            Label label = MakeSectionLabel("高度参考");
            label.Height = 22;
            _businessHost.Controls.Add(label);
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Width = 325;
            panel.Height = 72;
            panel.WrapContents = true;
            panel.BackColor = UiPanel;
            panel.Margin = new Padding(0, 0, 0, 4);
            Button relative = MakeButton("相对起飞点", 158, 31, false);
            Button absolute = MakeButton("海拔高度", 158, 31, false);
            Button terrain = MakeButton("相对地形", 158, 31, false);
            relative.Tag = 3; absolute.Tag = 0; terrain.Tag = 10;
            relative.Name = "frameRelative"; absolute.Name = "frameAbsolute"; terrain.Name = "frameTerrain";
            relative.Click += FrameButton_Click;
            absolute.Click += FrameButton_Click;
            terrain.Click += FrameButton_Click;
            panel.Controls.Add(relative);
            panel.Controls.Add(absolute);
            panel.Controls.Add(terrain);
            _businessHost.Controls.Add(panel);
            RefreshFrameButtons();
        }

        /// <summary>
        /// Pushes the clicked button's frame value into the hidden frame combo and marks the draft
        /// dirty. Any conversion or selection exception is swallowed, which leaves the draft
        /// unchanged.
        /// </summary>
        private void FrameButton_Click(object sender, EventArgs e)
        {
            Button button = sender as Button;
            if (button == null || button.Tag == null) return;
            try
            {
                int value = Convert.ToInt32(button.Tag, CultureInfo.InvariantCulture);
                SelectFrameValue(value);
                _dirty = true;
                RefreshFrameButtons();
            }
            catch { }
        }

        /// <summary>
        /// Recolours whichever frame buttons the host currently contains to match the draft frame.
        /// When no frame can be read, it highlights the relative button by treating the value as 3.
        /// </summary>
        private void RefreshFrameButtons()
        {
            if (_businessHost == null) return;
            int current;
            if (!TryGetCurrentFrame(out current)) current = 3;
            Button relative = FindNestedButton(_businessHost, "frameRelative");
            Button absolute = FindNestedButton(_businessHost, "frameAbsolute");
            Button terrain = FindNestedButton(_businessHost, "frameTerrain");
            if (relative != null) SetToggleAppearance(relative, current == 3);
            if (absolute != null) SetToggleAppearance(absolute, current == 0);
            if (terrain != null) SetToggleAppearance(terrain, current == 10);
        }

        /// <summary>
        /// Depth-first search of the control tree that returns the first button with the exact
        /// name, or null.
        /// </summary>
        private static Button FindNestedButton(Control root, string name)
        {
            if (root == null) return null;
            for (int i = 0; i < root.Controls.Count; i++)
            {
                Control c = root.Controls[i];
                Button b = c as Button;
                if (b != null && String.Equals(b.Name, name, StringComparison.Ordinal)) return b;
                Button nested = FindNestedButton(c, name);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Reads the draft frame as an int, trying the combo's value, then its item, then the
        /// current row's saved frame. Boxed ints are used directly, and anything else is parsed
        /// from its invariant string form. It returns false when nothing parses or an exception
        /// occurs.
        /// </summary>
        private bool TryGetCurrentFrame(out int value)
        {
            value = 0;
            try
            {
                object raw = _frame.SelectedValue ?? _frame.SelectedItem ?? (_current != null ? _current.FrameValue : null);
                if (raw == null) return false;
                if (raw is int) { value = (int)raw; return true; }
                return Int32.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out value);
            }
            catch { }
            return false;
        }

        private void SetToggleAppearance(Button button, bool selected)
        {
            if (button == null) return;
            button.BackColor = selected ? UiAccent : UiPanel2;
            button.ForeColor = selected ? Color.FromArgb(25, 35, 15) : UiText;
            button.FlatAppearance.BorderColor = selected ? UiAccent2 : Color.FromArgb(72, 75, 80);
        }

        /// <summary>
        /// Decides whether an action button starts enabled. Loiter and wait need any of their
        /// command variants. Takeoff and land need a command resolved for the chosen vehicle. Any
        /// other key must be a command the grid offers.
        /// </summary>
        private bool IsActionAvailable(string actionKey)
        {
            if (actionKey == "__LOITER__") return HasAnyLoiterCommand();
            if (actionKey == "__WAIT__") return _binding.IsCommandAvailable("CONDITION_DELAY") || _binding.IsCommandAvailable("DELAY");
            if (actionKey == "TAKEOFF") return !string.IsNullOrEmpty(ResolveTakeoffCommandForSelectedVehicle());
            if (actionKey == "LAND") return !string.IsNullOrEmpty(ResolveLandCommandForSelectedVehicle());
            return _binding.IsCommandAvailable(actionKey);
        }

        /// <summary>
        /// Re-evaluates only the takeoff and land buttons after a vehicle change. Each is disabled
        /// when no command resolves, and its caption switches to the vertical variant when the VTOL
        /// command is chosen.
        /// </summary>
        private void RefreshVehicleActionAvailability()
        {
            Button takeoff;
            Button land;
            if (_actionButtonMap.TryGetValue("TAKEOFF", out takeoff))
            {
                string command = ResolveTakeoffCommandForSelectedVehicle();
                takeoff.Enabled = !string.IsNullOrEmpty(command);
                takeoff.Text = String.Equals(command, "VTOL_TAKEOFF", StringComparison.Ordinal) ? "垂直起飞" : "起飞";
            }
            if (_actionButtonMap.TryGetValue("LAND", out land))
            {
                string command = ResolveLandCommandForSelectedVehicle();
                land.Enabled = !string.IsNullOrEmpty(command);
                land.Text = String.Equals(command, "VTOL_LAND", StringComparison.Ordinal) ? "垂直降落" : "降落";
            }
        }

        private void ChooseTakeoffForSelectedVehicle()
        {
            string command = ResolveTakeoffCommandForSelectedVehicle();
            if (string.IsNullOrEmpty(command))
            {
                UpdateStatus("当前选择的固件/载具没有可写入的 MP 起飞任务指令。", true);
                return;
            }
            ChooseCommand(command, true);
        }

        private void ChooseLandForSelectedVehicle()
        {
            string command = ResolveLandCommandForSelectedVehicle();
            if (string.IsNullOrEmpty(command))
            {
                UpdateStatus("当前选择的固件/载具没有可写入的 MP 降落任务指令。", true);
                return;
            }
            ChooseCommand(command, true);
        }

        /// <summary>
        /// Chooses the takeoff command for the selected vehicle. Auto follows the loaded firmware.
        /// The explicit VTOL choice accepts only VTOL_TAKEOFF. Rover, boat, sub and tracker get
        /// none. Every other kind gets TAKEOFF when the grid offers it.
        /// </summary>
        private string ResolveTakeoffCommandForSelectedVehicle()
        {
            VisualMissionVehicleKind kind = GetSelectedVehicleKind();
            // “自动”跟随 MP 当前加载的任务/飞控固件，不再偷偷把地面车辆或跟踪器强行当成飞机。
            // 只有固定翼计划明确开启 Q_ENABLE 时，才把飞机的 TAKEOFF 切换为 VTOL_TAKEOFF。
            if (kind == VisualMissionVehicleKind.Auto)
            {
                if (IsCurrentFirmwareNonFlying()) return null;
                if (IsCurrentPlaneVtolConfigured() && _binding.IsCommandAvailable("VTOL_TAKEOFF")) return "VTOL_TAKEOFF";
                return _binding.IsCommandAvailable("TAKEOFF") ? "TAKEOFF" : null;
            }
            if (kind == VisualMissionVehicleKind.Vtol)
                return _binding.IsCommandAvailable("VTOL_TAKEOFF") ? "VTOL_TAKEOFF" : null;
            if (kind == VisualMissionVehicleKind.Rover || kind == VisualMissionVehicleKind.Boat ||
                kind == VisualMissionVehicleKind.Sub || kind == VisualMissionVehicleKind.Tracker)
                return null;
            return _binding.IsCommandAvailable("TAKEOFF") ? "TAKEOFF" : null;
        }

        /// <summary>
        /// Same decision as for takeoff, applied to LAND and VTOL_LAND.
        /// </summary>
        private string ResolveLandCommandForSelectedVehicle()
        {
            VisualMissionVehicleKind kind = GetSelectedVehicleKind();
            if (kind == VisualMissionVehicleKind.Auto)
            {
                if (IsCurrentFirmwareNonFlying()) return null;
                if (IsCurrentPlaneVtolConfigured() && _binding.IsCommandAvailable("VTOL_LAND")) return "VTOL_LAND";
                return _binding.IsCommandAvailable("LAND") ? "LAND" : null;
            }
            if (kind == VisualMissionVehicleKind.Vtol)
                return _binding.IsCommandAvailable("VTOL_LAND") ? "VTOL_LAND" : null;
            if (kind == VisualMissionVehicleKind.Rover || kind == VisualMissionVehicleKind.Boat ||
                kind == VisualMissionVehicleKind.Sub || kind == VisualMissionVehicleKind.Tracker)
                return null;
            return _binding.IsCommandAvailable("LAND") ? "LAND" : null;
        }

        private VisualMissionVehicleKind GetSelectedVehicleKind()
        {
            // A missing selector, which can happen while panels are still being built, counts as
            // index 0 and therefore as Auto.
            return ResolveVehicleKind(_vehicleSelector != null ? _vehicleSelector.SelectedIndex : 0);
        }

        private bool IsCurrentFirmwareNonFlying()
        {
            // 自动模式按“任务固件/飞控类型”判定，而不是按机头外观猜测。
            // ArduRover/Sub/Tracker/Gimbal 应禁用飞行类任务动作。
            string fw = _catalog.FirmwareName ?? string.Empty;
            // Exact, case-sensitive firmware name match. An unknown or empty name is treated as a
            // flying vehicle.
            return String.Equals(fw, "ArduRover", StringComparison.Ordinal) ||
                   String.Equals(fw, "ArduSub", StringComparison.Ordinal) ||
                   String.Equals(fw, "ArduTracker", StringComparison.Ordinal) ||
                   String.Equals(fw, "Gimbal", StringComparison.Ordinal);
        }

        private bool IsCurrentPlaneVtolConfigured()
        {
            // 只把明确的存量 Q_ENABLE 视为“固定翼说明书里的 VTOL”依据。
            // 若固件未加载或参数缺失，保守地回退为普通 TAKEOFF/LAND。
            if (!String.Equals(_catalog.FirmwareSection, "APM", StringComparison.Ordinal)) return false;
            try
            {
                if (MissionPlanner.MainV2.comPort == null ||
                    MissionPlanner.MainV2.comPort.MAV == null ||
                    MissionPlanner.MainV2.comPort.MAV.param == null ||
                    !MissionPlanner.MainV2.comPort.MAV.param.ContainsKey("Q_ENABLE"))
                    return false;
                // Any non-zero Q_ENABLE value on the connected vehicle counts as VTOL. A missing
                // connection, a missing parameter table or any exception falls back to false.
                return MissionPlanner.MainV2.comPort.MAV.param["Q_ENABLE"].Value != 0.0;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Keeps the current loiter variant if one is already selected. Otherwise it prefers the
        /// time variant, then turns, then unlimited. ChooseCommand ignores the last choice if even
        /// that is unavailable.
        /// </summary>
        private void ChooseLoiterAction()
        {
            string current = GetSelectedCommand();
            if (current != "LOITER_TIME" && current != "LOITER_TURNS" && current != "LOITER_UNLIM" && current != "LOITER_TO_ALT")
            {
                if (_binding.IsCommandAvailable("LOITER_TIME")) current = "LOITER_TIME";
                else if (_binding.IsCommandAvailable("LOITER_TURNS")) current = "LOITER_TURNS";
                else current = "LOITER_UNLIM";
            }
            ChooseCommand(current, true);
        }

        /// <summary>
        /// Prefers CONDITION_DELAY. Only CONDITION_DELAY gets the dedicated wait form and a
        /// 5-second default; DELAY is shown by the generic form.
        /// </summary>
        private void ChooseWaitAction()
        {
            if (_binding.IsCommandAvailable("CONDITION_DELAY")) ChooseCommand("CONDITION_DELAY", true);
            else ChooseCommand("DELAY", true);
        }

        /// <summary>
        /// Single entry point for switching the draft command. Unavailable or empty commands are
        /// ignored. Selection and default-filling run under the loading flag so the per-control
        /// handlers stay quiet. Dirty is then set only if the command actually changed, and the
        /// form, buttons and preview are refreshed every time, even when reselecting the same
        /// command.
        /// </summary>
        private void ChooseCommand(string command, bool resetSimpleDefaults)
        {
            if (String.IsNullOrEmpty(command) || !_binding.IsCommandAvailable(command)) return;
            bool changed = !String.Equals(GetSelectedCommand(), command, StringComparison.Ordinal);
            _loading = true;
            try
            {
                SelectCommandValue(command);
                if (changed && resetSimpleDefaults) PrepareFriendlyDefaults(command);
            }
            finally { _loading = false; }
            if (changed) _dirty = true;
            RenderBusinessEditor();
            UpdateActionButtonState();
            _preview.NotifyDraftChanged(true);
        }

        /// <summary>
        /// Fills simple defaults after a command change. Slots 0 to 3 are zeroed, then each known
        /// command gets friendly values. Slots 4 to 6 keep their values, except that landing sets
        /// slot 6 to 0.
        /// </summary>
        private void PrepareFriendlyDefaults(string command)
        {
            for (int i = 0; i < 4; i++) _slotBoxes[i].Text = "0";
            if (command == "LOITER_TIME")
            {
                _slotBoxes[0].Text = "30";
                VisualMissionCommandDefinition def = _catalog.GetOrRaw(command);
                int dirSlot = FindDirectionSlot(def);
                if (dirSlot >= 0) _slotBoxes[dirSlot].Text = "1";
            }
            else if (command == "LOITER_TURNS")
            {
                _slotBoxes[0].Text = "1";
                VisualMissionCommandDefinition def = _catalog.GetOrRaw(command);
                // The 50-unit default goes into slot 2 only when that slot's label mentions a
                // radius, so other layouts keep the zero.
                if ((def.SlotLabels[2] ?? string.Empty).IndexOf("Radius", StringComparison.OrdinalIgnoreCase) >= 0)
                    _slotBoxes[2].Text = "50";
            }
            else if (command == "LOITER_UNLIM")
            {
                VisualMissionCommandDefinition def = _catalog.GetOrRaw(command);
                int dirSlot = FindDirectionSlot(def);
                if (dirSlot >= 0) _slotBoxes[dirSlot].Text = "1";
            }
            else if (command == "LAND" || command == "VTOL_LAND")
            {
                _slotBoxes[6].Text = "0";
            }
            else if (command == "DO_JUMP")
            {
                // The default jump target is the current row's 0-based index read as a 1-based
                // number, never below 1. For example, the row with index 4, listed as #5, defaults
                // to target 4, the row listed as #4. The row with index 0 defaults to 1. The
                // repeat count defaults to 1.
                int defaultTarget = _current != null ? Math.Max(1, _current.RowIndex) : 1;
                _slotBoxes[0].Text = defaultTarget.ToString(CultureInfo.CurrentCulture);
                _slotBoxes[1].Text = "1";
            }
            else if (command == "CONDITION_DELAY")
            {
                _slotBoxes[0].Text = "5";
            }
            else if (command == "DO_CHANGE_SPEED")
            {
                // Speed type defaults to horizontal (0) under the copter semantics and to ground
                // speed (1) otherwise. The target speed starts at 10.
                _slotBoxes[0].Text = MpMissionSemanticRegistry.IsModernCopterSpeedSemantics() ? "0" : "1";
                _slotBoxes[1].Text = "10";
            }
        }

        /// <summary>
        /// Highlights the action button matching the draft command. Loiter variants map to the
        /// loiter key and the delay commands to the wait key, and all other buttons are cleared.
        /// </summary>
        private void UpdateActionButtonState()
        {
            string command = GetSelectedCommand();
            string key = command;
            if (command == "LOITER_TIME" || command == "LOITER_TURNS" || command == "LOITER_UNLIM" || command == "LOITER_TO_ALT") key = "__LOITER__";
            else if (command == "CONDITION_DELAY" || command == "DELAY") key = "__WAIT__";
            foreach (KeyValuePair<string, Button> pair in _actionButtonMap)
                SetToggleAppearance(pair.Value, String.Equals(pair.Key, key, StringComparison.Ordinal));
        }

        /// <summary>
        /// Once the form is visible, selects the first list entry that is an anchor row, or entry 0
        /// if none is. The selection is set under the loading flag so the change handler does not
        /// run, and the row is then loaded directly.
        /// </summary>
        private void VisualMissionEditorForm_Shown(object sender, EventArgs e)
        {
            if (_rows.Items.Count <= 0) return;
            int idx = 0;
            for (int i = 0; i < _rows.Items.Count; i++)
            {
                VisualMissionRowRef r = _rows.Items[i] as VisualMissionRowRef;
                if (r != null && r.Row != null && _anchorRows.Contains(r.Row)) { idx = i; break; }
            }
            _loading = true;
            try { _rows.SelectedIndex = idx; }
            finally { _loading = false; }
            LoadRow(_rows.Items[idx] as VisualMissionRowRef);
        }

        /// <summary>
        /// Owner-draw for the row list. Each entry shows a diamond for the virtual takeoff point, a
        /// dot for an anchor row and spaces otherwise, followed by the 1-based row number and the
        /// translated command name. For example, an anchor waypoint with index 2 draws "● #3"
        /// followed by its name.
        /// </summary>
        private void Rows_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _rows.Items.Count) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush back = new SolidBrush(selected ? UiSelected : UiPanel2))
                e.Graphics.FillRectangle(back, e.Bounds);
            VisualMissionRowRef row = _rows.Items[e.Index] as VisualMissionRowRef;
            bool anchor = row != null && row.Row != null && _anchorRows.Contains(row.Row);
            bool virtualTakeoff = row != null && row.IsVirtualTakeoffPoint;
            string action = virtualTakeoff ? "虚拟起飞点 A" : row != null ? _catalog.GetChineseCommandName(row.Command) : string.Empty;
            string text = (virtualTakeoff ? "◆ " : anchor ? "● " : "   ")
                          + (row != null ? "#" + (row.RowIndex + 1).ToString(CultureInfo.InvariantCulture) + "  " : string.Empty)
                          + action;
            using (SolidBrush txt = new SolidBrush(UiText))
                e.Graphics.DrawString(text, e.Font, txt, e.Bounds.Left + 7, e.Bounds.Top + 7);
        }

        /// <summary>
        /// Handles a user row switch. When the draft is dirty, the user can save (Yes), discard
        /// (No) or stay (Cancel). Cancel, or a save that fails, puts the list selection back on the
        /// current row under the loading flag, so this handler does not run again.
        /// </summary>
        private void Rows_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loading) return;
            VisualMissionRowRef next = _rows.SelectedItem as VisualMissionRowRef;
            // Reselecting the row already being edited does nothing, which avoids a prompt when
            // the selection is restored programmatically.
            if (next == null || object.ReferenceEquals(next, _current)) return;
            if (_dirty && _current != null)
            {
                DialogResult r = MessageBox.Show(this,
                    "第 " + (_current.RowIndex + 1).ToString(CultureInfo.CurrentCulture) + " 航点还有未保存修改。\r\n\r\n“是”保存后切换，“否”放弃修改。",
                    "切换航点", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (r == DialogResult.Cancel)
                {
                    _loading = true;
                    try { _rows.SelectedItem = _current; }
                    finally { _loading = false; }
                    return;
                }
                if (r == DialogResult.Yes && !ApplyCurrent(false))
                {
                    _loading = true;
                    try { _rows.SelectedItem = _current; }
                    finally { _loading = false; }
                    return;
                }
            }
            LoadRow(next);
        }

        /// <summary>
        /// Copies a row into the draft and makes it current. Command, slots and frame are set under
        /// the loading flag and dirty is cleared. The editor, the button highlights and the status
        /// text are refreshed only after the flag is lowered.
        /// </summary>
        private void LoadRow(VisualMissionRowRef row)
        {
            if (row == null) return;
            _loading = true;
            try
            {
                _current = row;
                // The pointer's row is updated together with the current row so the preview draws
                // the draft against the row being edited.
                if (_draftPointer != null) _draftPointer.Row = row;
                SelectCommandValue(row.Command);
                for (int i = 0; i < 7; i++) _slotBoxes[i].Text = row.GetSlotText(i);
                SelectFrameValue(row.FrameValue);
                if (row.IsVirtualTakeoffPoint)
                {
                    _currentTitle.Text = "虚拟起飞点 A";
                    _currentSummary.Text = "位置固定在 H 点，用于自动起飞航线衔接";
                }
                else
                {
                    _currentTitle.Text = "第 " + (row.RowIndex + 1).ToString(CultureInfo.CurrentCulture) + " 航点";
                    _currentSummary.Text = "当前动作：" + _catalog.GetChineseCommandName(row.Command);
                }
                _preview.SetEditedRow(row);
                _dirty = false;
            }
            finally { _loading = false; }
            RenderBusinessEditor();
            UpdateActionButtonState();
            UpdateStatus(row.IsVirtualTakeoffPoint ? "已识别虚拟起飞点 A；其可视化位置固定在 H 点。" : "正在设置第 " + (row.RowIndex + 1).ToString(CultureInfo.CurrentCulture) + " 航点。", false);
        }

        /// <summary>
        /// Writes the draft to the current row through the binding, using the draft frame or
        /// falling back to the row's saved frame. On failure it shows the binding's error and
        /// returns false, keeping the draft and its dirty state. On success it rebuilds the
        /// preview, then either advances the list selection or reloads the row from the grid.
        /// </summary>
        private bool ApplyCurrent(bool moveNext)
        {
            if (_current == null) return false;
            object frame = _frame.SelectedValue ?? _frame.SelectedItem ?? _current.FrameValue;
            string error;
            if (!_binding.ApplyRow(_current, _draftPointer, frame, out error))
            {
                UpdateStatus(error ?? "写入失败。", true);
                MessageBox.Show(this, error ?? "写入 Mission Planner 失败。", "任务指令可视化", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            _dirty = false;
            _preview.Rebuild();
            _preview.SetEditedRow(_current);
            UpdateStatus("已保存到 Mission Planner 原航点列表。", false);
            // Moving the selection runs Rows_SelectedIndexChanged. Dirty is already cleared, so no
            // prompt appears and the next row is loaded. On the last row it falls through to
            // reloading the current one.
            if (moveNext && _rows.SelectedIndex >= 0 && _rows.SelectedIndex + 1 < _rows.Items.Count)
                _rows.SelectedIndex = _rows.SelectedIndex + 1;
            else LoadRow(_current);
            // The list is repainted because a saved command change alters the name drawn for this
            // row.
            _rows.Invalidate();
            return true;
        }

        /// <summary>
        /// Builds the "more" menu with one submenu per catalog category. Submenus are created in
        /// the order categories first appear, and each item stores its command in Tag. Blank
        /// entries and "UNKNOWN" are skipped, and a click goes through ChooseCommand like any other
        /// action.
        /// </summary>
        private ContextMenuStrip BuildAllCommandMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            Dictionary<string, ToolStripMenuItem> groups = new Dictionary<string, ToolStripMenuItem>(StringComparer.Ordinal);
            foreach (string command in EnumerateAvailableCommands())
            {
                if (String.IsNullOrWhiteSpace(command) || command == "UNKNOWN") continue;
                string category = _catalog.GetCommandCategory(command);
                ToolStripMenuItem group;
                if (!groups.TryGetValue(category, out group))
                {
                    group = new ToolStripMenuItem(category);
                    groups.Add(category, group);
                    menu.Items.Add(group);
                }
                ToolStripMenuItem item = new ToolStripMenuItem(_catalog.GetChineseCommandName(command));
                item.Tag = command;
                item.Click += delegate
                {
                    string selected = Convert.ToString(item.Tag);
                    ChooseCommand(selected, true);
                };
                group.DropDownItems.Add(item);
            }
            return menu;
        }

        /// <summary>
        /// Lazily lists the grid command column's values, from its data source when that is
        /// enumerable, otherwise from its item list. Empty strings are skipped, and the column is
        /// re-read on every enumeration.
        /// </summary>
        private IEnumerable<string> EnumerateAvailableCommands()
        {
            DataGridViewComboBoxColumn column = _binding.CommandColumn;
            if (column == null) yield break;
            IEnumerable source = column.DataSource as IEnumerable;
            if (source != null)
            {
                foreach (object item in source)
                {
                    string command = Convert.ToString(item);
                    if (!String.IsNullOrEmpty(command)) yield return command;
                }
            }
            else
            {
                for (int i = 0; i < column.Items.Count; i++)
                {
                    string command = Convert.ToString(column.Items[i]);
                    if (!String.IsNullOrEmpty(command)) yield return command;
                }
            }
        }

        /// <summary>
        /// Fills the hidden command combo with each distinct command name once, using an ordinal
        /// comparison.
        /// </summary>
        private void BindCommandSource(ComboBox combo)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string command in EnumerateAvailableCommands())
            {
                if (seen.Add(command)) combo.Items.Add(command);
            }
        }

        /// <summary>
        /// Mirrors the grid's frame column into the hidden combo. A bound column is wrapped in a
        /// separate BindingSource with the same display and value members, so the combo keeps its
        /// own selection position. An unbound column's items are copied one by one.
        /// </summary>
        private void BindFrameSource(ComboBox combo)
        {
            DataGridViewComboBoxColumn source = _binding.FrameColumn;
            if (source != null && source.DataSource != null)
            {
                BindingSource copy = new BindingSource();
                copy.DataSource = source.DataSource;
                combo.DisplayMember = source.DisplayMember;
                combo.ValueMember = source.ValueMember;
                combo.DataSource = copy;
            }
            else if (source != null)
            {
                for (int i = 0; i < source.Items.Count; i++) combo.Items.Add(source.Items[i]);
            }
        }

        /// <summary>
        /// Returns the draft command name, or an empty string when the combo is missing or nothing
        /// is selected.
        /// </summary>
        private string GetSelectedCommand()
        {
            if (_command == null) return string.Empty;
            return Convert.ToString(_command.SelectedItem) ?? string.Empty;
        }

        /// <summary>
        /// Selects the exact ordinal match. A name not in the combo leaves the previous selection
        /// unchanged.
        /// </summary>
        private void SelectCommandValue(string command)
        {
            if (String.IsNullOrEmpty(command)) return;
            for (int i = 0; i < _command.Items.Count; i++)
            {
                if (String.Equals(Convert.ToString(_command.Items[i]), command, StringComparison.Ordinal))
                {
                    _command.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// For a bound combo the frame is matched by value member. Otherwise items are compared as
        /// strings. No match leaves the previous frame selected.
        /// </summary>
        private void SelectFrameValue(object frame)
        {
            if (_frame == null) return;
            if (_frame.DataSource != null) { _frame.SelectedValue = frame; return; }
            for (int i = 0; i < _frame.Items.Count; i++)
            {
                if (String.Equals(Convert.ToString(_frame.Items[i]), Convert.ToString(frame), StringComparison.Ordinal))
                {
                    _frame.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Shows the draft values, including unsaved edits, under their raw parameter names,
        /// together with the catalog's firmware rule name and source description. The dialog only
        /// displays them.
        /// </summary>
        private void ShowRawMapping()
        {
            if (_current == null) return;
            string command = GetSelectedCommand();
            string info = "MP 原命令：" + command + "\r\n" +
                          "P1 = " + _slotBoxes[0].Text + "\r\n" +
                          "P2 = " + _slotBoxes[1].Text + "\r\n" +
                          "P3 = " + _slotBoxes[2].Text + "\r\n" +
                          "P4 = " + _slotBoxes[3].Text + "\r\n" +
                          "Lat/X = " + _slotBoxes[4].Text + "\r\n" +
                          "Lon/Y = " + _slotBoxes[5].Text + "\r\n" +
                          "Alt/Z = " + _slotBoxes[6].Text + "\r\n\r\n" +
                          "规则：" + _catalog.FirmwareDisplayName + "\r\n来源：" + _catalog.SourceDescription;
            MessageBox.Show(this, info, "MP 原始映射（仅查看）", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void UpdateStatus(string text, bool error)
        {
            // The null check covers calls made before the status label exists during construction.
            if (_status == null) return;
            _status.Text = text ?? string.Empty;
            _status.ForeColor = error ? Color.FromArgb(255, 125, 110) : UiMuted;
        }

        private bool HasAnyLoiterCommand()
        {
            // LOITER_TO_ALT alone does not enable the loiter button. One of the other three
            // variants is required.
            return _binding.IsCommandAvailable("LOITER_TIME") || _binding.IsCommandAvailable("LOITER_TURNS") || _binding.IsCommandAvailable("LOITER_UNLIM");
        }

        private static bool HasSlot(VisualMissionCommandDefinition def, int slot)
        {
            // A slot counts as present only when it is in range and the catalog gives it a
            // non-empty label.
            return def != null && slot >= 0 && slot < def.SlotLabels.Length && !String.IsNullOrEmpty(def.SlotLabels[slot]);
        }

        /// <summary>
        /// Returns the first of slots 0 to 3 whose label contains "Dir 1=CW", ignoring case, or -1
        /// when none does.
        /// </summary>
        private static int FindDirectionSlot(VisualMissionCommandDefinition def)
        {
            if (def == null) return -1;
            for (int i = 0; i < Math.Min(4, def.SlotLabels.Length); i++)
            {
                string label = def.SlotLabels[i] ?? string.Empty;
                if (label.IndexOf("Dir 1=CW", StringComparison.OrdinalIgnoreCase) >= 0) return i;
            }
            return -1;
        }

        private bool TryReadSlot(int slot, out double value)
        {
            value = 0.0;
            if (slot < 0 || slot >= _slotBoxes.Length || _slotBoxes[slot] == null) return false;
            string text = _slotBoxes[slot].Text;
            // Parses with the current culture first, then with the invariant culture. For example,
            // under a culture that uses a comma as the decimal separator, "1.5" fails the first
            // parse and then reads as 1.5. The output is 0 whenever both fail.
            if (Double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return true;
            return Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Guesses a unit from a translated caption. Order matters: the degrees-per-second text is
        /// checked before the plain seconds text, and seconds before speed. A caption containing
        /// both the seconds and speed words therefore gets seconds.
        /// </summary>
        private static string InferUnit(string label)
        {
            string text = label ?? string.Empty;
            if (text.IndexOf("度/秒", StringComparison.Ordinal) >= 0 || text.IndexOf("度／秒", StringComparison.Ordinal) >= 0)
                return "度/秒";
            if (text.IndexOf("秒", StringComparison.Ordinal) >= 0) return "秒";
            if (text.IndexOf("速度", StringComparison.Ordinal) >= 0) return "米/秒";
            if (text.IndexOf("高度", StringComparison.Ordinal) >= 0) return "米";
            if (text.IndexOf("距离", StringComparison.Ordinal) >= 0 || text.IndexOf("半径", StringComparison.Ordinal) >= 0) return "米";
            if (text.IndexOf("角", StringComparison.Ordinal) >= 0 || text.IndexOf("航向", StringComparison.Ordinal) >= 0) return "度";
            if (text.IndexOf("百分", StringComparison.Ordinal) >= 0 || text.IndexOf("油门", StringComparison.Ordinal) >= 0) return "%";
            return string.Empty;
        }

        /// <summary>
        /// Maps selector indexes 1 to 9 to vehicle kinds in the same order as the selector's items.
        /// Index 0, -1 and any other value map to Auto.
        /// </summary>
        private VisualMissionVehicleKind ResolveVehicleKind(int index)
        {
            switch (index)
            {
                case 1: return VisualMissionVehicleKind.FixedWing;
                case 2: return VisualMissionVehicleKind.Vtol;
                case 3: return VisualMissionVehicleKind.Copter;
                case 4: return VisualMissionVehicleKind.Helicopter;
                case 5: return VisualMissionVehicleKind.Rover;
                case 6: return VisualMissionVehicleKind.Boat;
                case 7: return VisualMissionVehicleKind.Sub;
                case 8: return VisualMissionVehicleKind.Tracker;
                case 9: return VisualMissionVehicleKind.Generic;
                default: return VisualMissionVehicleKind.Auto;
            }
        }

        /// <summary>
        /// Pauses the preview whenever closing starts, even if the close is later cancelled. With
        /// unsaved edits, any answer other than Yes cancels the close.
        /// </summary>
        private void VisualMissionEditorForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            _preview.Pause();
            if (_dirty)
            {
                DialogResult r = MessageBox.Show(this,
                    "当前航点还有未保存修改，关闭后会放弃这些修改。\r\n\r\n仍要关闭吗？",
                    "关闭任务指令可视化", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes) e.Cancel = true;
            }
        }

        /// <summary>
        /// Drop-down item for the jump target list. It keeps the row so the selection handler can
        /// write its 1-based number, and its ToString supplies the text the ComboBox shows, falling
        /// back to the raw command name without a catalog.
        /// </summary>
        private sealed class VisualMissionJumpTarget
        {
            internal readonly VisualMissionRowRef Row;
            private readonly VisualMissionCommandCatalog _catalog;
            internal VisualMissionJumpTarget(VisualMissionRowRef row, VisualMissionCommandCatalog catalog)
            { Row = row; _catalog = catalog; }
            public override string ToString()
            {
                if (Row == null) return string.Empty;
                return "第 " + (Row.RowIndex + 1).ToString(CultureInfo.CurrentCulture) + " 航点  " + (_catalog != null ? _catalog.GetChineseCommandName(Row.Command) : Row.Command);
            }
        }
    }
}
