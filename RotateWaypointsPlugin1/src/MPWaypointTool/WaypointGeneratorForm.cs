/*
 * A dialog that inserts a waypoint at a given angle and distance from a chosen base waypoint. The
 * constructor first checks authorization and throws if it is denied. It then scans the open forms'
 * control trees for a grid whose columns look like latitude and longitude, and subscribes to that
 * grid's row events. Each change in the row count rebuilds placeholder snapshots, refills the
 * combo box sorted by Index, and tracks the selected snapshot. The generate click re-checks
 * authorization and validates the input. It then calls RelativeWaypointGenerator and raises
 * GenerateWaypointRequested only after a successful insert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RotateWaypointsPlugin1;

namespace MPWaypointTool
{
    public class WaypointGeneratorForm : Form
    {
        // 控件
        private System.Windows.Forms.Label lblBasePoint;
        private System.Windows.Forms.Label lblAngle;
        private System.Windows.Forms.Label lblDistance;

        private System.Windows.Forms.ComboBox cboBasePoint;
        private System.Windows.Forms.TextBox txtAngle;
        private System.Windows.Forms.TextBox txtDistance;
        private System.Windows.Forms.Button btnGenerate;
        /// <summary>
        /// Static, so an unlock gained in one instance, or through EnsureEmbeddedGenerationAllowed,
        /// is shared by every later instance. Each fast path still re-checks revocation.
        /// </summary>
        private static bool _unlocked = false;

        /// <summary>
        /// 基准航点快照缓存（按航点列表行数生成）。
        /// </summary>
        private List<WaypointSnapshot> _sharedWaypoints;

        /// <summary>
        /// A re-entrancy guard. It is set while the combo box is refilled, so grid events raised
        /// during the refill do not start a nested rebuild.
        /// </summary>
        private bool _refreshPending = false;

        /// <summary>
        /// A per-row record built only from the row count. Lat, Lng and Alt therefore stay 0, and
        /// Index is the 1-based row position.
        /// </summary>
        public sealed class WaypointSnapshot
        {
            public bool IsHome { get; set; }
            public int Index { get; set; }
            public double Lat { get; set; }
            public double Lng { get; set; }
            public double Alt { get; set; }
            public string Label { get; set; }
        }

        /// <summary>
        /// Requires business permission first. It then accepts a login or the AppDomain flag plus
        /// integrity authorization. Failing that, it accepts native and auth readiness plus
        /// authorization, checked once before and once after starting background validation. On
        /// failure it shows an error box and clears _unlocked.
        /// </summary>
        private static bool EnsureUnlocked(IWin32Window owner)
        {
            if (!QuantumRevocationGuard.EnsureBusinessAllowedStrict(owner))
            {
                _unlocked = false;
                return false;
            }

            try
            {
                QuantumAuthState.Reload();
                // The AppDomain value is read as a nullable bool, so a missing or non-bool value
                // counts as false.
                var sig = System.AppDomain.CurrentDomain.GetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN") as bool?;
                if (QuantumAuthState.IsLoggedIn || sig.GetValueOrDefault())
                {
                    if (SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(owner, false))
                    {
                        _unlocked = true;
                        return true;
                    }
                }
            }
            catch
            {
            }

            if (ZentaTia.Protect.SaProtectionRuntime.IsNativeReady && ZentaTia.Protect.SaProtectionRuntime.IsAuthReady
                && SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(owner, false))
            {
                _unlocked = true;
                return true;
            }

            try
            {
                // Starting the guard and requesting validation gives the second readiness check
                // below a chance to pass where the first one failed.
                SaAuthorizationIntegrityGuard.Start();
                SaAuthorizationIntegrityGuard.RequestBackgroundValidation();
            }
            catch
            {
            }

            if (ZentaTia.Protect.SaProtectionRuntime.IsNativeReady && ZentaTia.Protect.SaProtectionRuntime.IsAuthReady
                && SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(owner, false))
            {
                _unlocked = true;
                return true;
            }

            try
            {
                MessageBox.Show(owner, "授权验证失败。\r\n\r\n请联系开发者授权后使用本功能。", "未授权，无法使用", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }

            _unlocked = false;
            return false;
        }

        /// <summary>
        /// Raised only after the insert succeeds. A handler's exception is swallowed and does not
        /// undo the insert.
        /// </summary>
        public event EventHandler<GenerateWaypointEventArgs> GenerateWaypointRequested;

        /// <summary>
        /// 当前选中的基准点快照（基于 <see cref="_sharedWaypoints"/>）。
        /// </summary>
        public WaypointSnapshot BasePointSnapshotRef
        {
            get { return _basePointSnapshotRef; }
        }

        // 基准点下拉框对应的快照顺序（排除 Home）
        private readonly List<WaypointSnapshot> _comboSnapshots = new List<WaypointSnapshot>();

        /// <summary>
        /// -1 means "unknown". Row counts are never negative, so the next rebuild cannot be skipped
        /// as "unchanged".
        /// </summary>
        private int _lastMissionRowCount = -1;

        public WaypointGeneratorForm()
        {
            // 在 InitializeComponent 之前完成 SA 预热
            try
            {
                // The bootstrap runs before any control exists. Its failure is ignored, and the
                // authorization check below decides the outcome.
                ZentaTia.Protect.ZentaTiaBootstrap.EnsureOnce(null);
            }
            catch
            {
            }
            InitializeComponent();

            // 授权校验：失败时抛出异常，窗口不打开。
            IWin32Window ownerMain = MissionPlanner.MainV2.instance;
            // Throwing from the constructor means callers must catch InvalidOperationException.
            // The window is never shown when authorization fails.
            if (!EnsureUnlockedOrPromptLogin(ownerMain ?? (IWin32Window)this))
            {
                throw new InvalidOperationException("未登录或未授权，无法打开“夹角增量生成航点”窗口。");
            }
            // The grid scan happens only after authorization succeeds.
            AttachToWaypointBus();
        }

        public string BasePointText
        {
            // Yields an empty string when nothing is selected.
            get { return Convert.ToString(cboBasePoint.SelectedItem) ?? string.Empty; }
            set { cboBasePoint.SelectedItem = value; }
        }

        public string AngleText { get { return txtAngle.Text; } set { txtAngle.Text = value; } }
        public string DistanceText { get { return txtDistance.Text; } set { txtDistance.Text = value; } }

        // 基准点下拉源数据
        public void SetWaypointList(IEnumerable<string> waypointNames)
        {
            // Fills the items directly without touching _comboSnapshots. Setting SelectedIndex to
            // 0 raises SelectedIndexChanged, which maps position 0 to _comboSnapshots[0] if that
            // entry exists. The next grid rebuild replaces these items.
            cboBasePoint.Items.Clear();
            if (waypointNames == null) return;
            foreach (string item in waypointNames)
            {
                cboBasePoint.Items.Add(item);
            }
            if (cboBasePoint.Items.Count > 0)
            {
                cboBasePoint.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The grid whose events are currently subscribed. BindWaypointGrid, DetachGridEvents and
        /// OnFormClosed keep this field in step with the subscriptions.
        /// </summary>
        System.Windows.Forms.DataGridView _waypointGrid = null;
        private bool _busAttached = false;

        // ====== 自动同步航点 ======

        private void AttachToWaypointBus()
        {
            if (_busAttached) return;
            try
            {
                // The out parameter writes _waypointGrid directly. BindWaypointGrid therefore sees
                // the same reference and only re-subscribes, and the forced rebuild fills the list
                // regardless of the stored count.
                if (TryLocateWaypointGrid(out _waypointGrid))
                {
                    BindWaypointGrid(_waypointGrid);
                    RebuildBasePointListFromGridRowCount(true);
                }
                // Marked attached even when no grid is found, so later calls return at once.
                _busAttached = true;
            }
            catch
            {
                _busAttached = false;
                _sharedWaypoints = null;
                _basePointSnapshotRef = null;
                _comboSnapshots.Clear();
            }
        }

        /// <summary>绑定找到的航点 DataGridView</summary>
        private void BindWaypointGrid(System.Windows.Forms.DataGridView grid)
        {
            if (grid == null || grid.IsDisposed) return;
            // For the same grid, only re-subscribe. The stored row count is kept so unchanged
            // counts still skip.
            if (object.ReferenceEquals(_waypointGrid, grid))
            {
                AttachGridEvents(grid);
                return;
            }
            // 解绑旧 grid
            DetachGridEvents();
            _waypointGrid = grid;
            // A new grid resets the count, so the next rebuild runs even if row counts match.
            _lastMissionRowCount = -1;
            AttachGridEvents(grid);
        }

        private void AttachGridEvents(System.Windows.Forms.DataGridView grid)
        {
            if (grid == null || grid.IsDisposed) return;
            // Removing each handler before adding it leaves exactly one subscription per event,
            // however often this runs. Removing a handler that was never added does nothing.
            try { grid.RowsAdded -= WaypointGridRowsChanged; } catch { }
            try { grid.RowsRemoved -= WaypointGridRowsChanged; } catch { }
            try { grid.DataBindingComplete -= WaypointGridDataBindingComplete; } catch { }
            try { grid.RowsAdded += WaypointGridRowsChanged; } catch { }
            try { grid.RowsRemoved += WaypointGridRowsChanged; } catch { }
            try { grid.DataBindingComplete += WaypointGridDataBindingComplete; } catch { }
        }

        private void DetachGridEvents()
        {
            var grid = _waypointGrid;
            if (grid == null) return;
            try { grid.RowsAdded -= WaypointGridRowsChanged; } catch { }
            try { grid.RowsRemoved -= WaypointGridRowsChanged; } catch { }
            try { grid.DataBindingComplete -= WaypointGridDataBindingComplete; } catch { }
        }

        /// <summary>
        /// There are two overloads because RowsAdded and RowsRemoved use different argument types.
        /// Both lead to the same non-forced rebuild.
        /// </summary>
        private void WaypointGridRowsChanged(object sender, System.Windows.Forms.DataGridViewRowsAddedEventArgs e)
        {
            RebuildBasePointListFromGridRowCount(false);
        }

        private void WaypointGridRowsChanged(object sender, System.Windows.Forms.DataGridViewRowsRemovedEventArgs e)
        {
            RebuildBasePointListFromGridRowCount(false);
        }

        private void WaypointGridDataBindingComplete(object sender, System.Windows.Forms.DataGridViewBindingCompleteEventArgs e)
        {
            RebuildBasePointListFromGridRowCount(false);
        }

        /// <summary>从 DataGridView 行数重建基准点列表</summary>
        private void RebuildBasePointListFromGridRowCount(bool force)
        {
            if (_refreshPending) return;
            if (_waypointGrid == null || _waypointGrid.IsDisposed)
            {
                // If the grid is gone or was disposed, one fresh scan is tried. When nothing is
                // found, the list stays as it is.
                if (!TryLocateWaypointGrid(out _waypointGrid))
                {
                    return;
                }
                BindWaypointGrid(_waypointGrid);
            }
            if (_waypointGrid == null || _waypointGrid.IsDisposed) return;
            // Skipped while a cell is being edited, so typing into a row does not refill the combo
            // box mid-edit.
            if (_waypointGrid.IsCurrentCellInEditMode) return;

            int missionCount = GetMissionRowCount(_waypointGrid);
            // Example: the count stays at 5 after a DataBindingComplete, so nothing is rebuilt; a
            // move from 5 to 6 rebuilds.
            if (!force && missionCount == _lastMissionRowCount) return;
            _lastMissionRowCount = missionCount;

            _sharedWaypoints = BuildSnapshotsFromRowCount(missionCount);
            // Set around the sync, because refilling the combo box raises its own events.
            _refreshPending = true;
            try
            {
                SyncBasePointListFromSharedList();
            }
            finally
            {
                _refreshPending = false;
            }
        }

        /// <summary>获取航点行数（不含新建行）</summary>
        private static int GetMissionRowCount(System.Windows.Forms.DataGridView grid)
        {
            if (grid == null || grid.IsDisposed) return 0;
            int missionCount = 0;
            try
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    var row = grid.Rows[i];
                    // The blank row used for new entries is excluded. For example, 3 waypoints
                    // plus the new row give Rows.Count 4 and a result of 3.
                    if (row == null || row.IsNewRow) continue;
                    missionCount++;
                }
            }
            catch { }
            // If enumeration throws, the rows counted so far are returned.
            return missionCount;
        }

        /// <summary>从行数构建航点快照，纬度/经度/高度默认为 0</summary>
        private static List<WaypointSnapshot> BuildSnapshotsFromRowCount(int missionCount)
        {
            var result = new List<WaypointSnapshot>();
            // Zero or a negative count gives an empty list, which empties the combo box.
            if (missionCount <= 0) return result;
            // Indices are 1-based: a count of 3 gives Index 1 to 3, labelled 航点 1 to 航点 3.
            for (int i = 1; i <= missionCount; i++)
            {
                // 默认值: 纬度0/经度0/高度0
                result.Add(new WaypointSnapshot
                {
                    IsHome = false,
                    Index = i,
                    Lat = 0.0,
                    Lng = 0.0,
                    Alt = 0.0,
                    Label = "航点 " + i,
                });
            }
            return result;
        }

        /// <summary>尝试定位到航点 DataGridView</summary>
        private bool TryLocateWaypointGrid(out System.Windows.Forms.DataGridView grid)
        {
            grid = null;

            try
            {
                // 优先在主窗口中搜索
                if (MissionPlanner.MainV2.instance != null)
                {
                    // The main window is searched first, so its grid wins over a matching grid in
                    // any other open form.
                    grid = FindFirstWaypointGrid(MissionPlanner.MainV2.instance);
                    if (grid != null) return true;
                }

                // 回退到所有打开的窗体
                foreach (Form f in Application.OpenForms)
                {
                    if (f == null || f.IsDisposed) continue;
                    grid = FindFirstWaypointGrid(f);
                    if (grid != null) return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>遍历控件树，查找航点列表 DataGridView</summary>
        private static System.Windows.Forms.DataGridView FindFirstWaypointGrid(System.Windows.Forms.Control root)
        {
            if (root == null) return null;

            // A depth-first walk using an explicit stack. Children are pushed in collection order,
            // so later children are popped first. The first match in that order is returned.
            var stack = new System.Collections.Generic.Stack<System.Windows.Forms.Control>();
            stack.Push(root);

            while (stack.Count > 0)
            {
                System.Windows.Forms.Control c = stack.Pop();
                if (c == null) continue;

                // 检查 DataGridView 是否为航点列表
                System.Windows.Forms.DataGridView dgv = c as System.Windows.Forms.DataGridView;
                if (dgv != null && IsLikelyWaypointGrid(dgv))
                    return dgv;

                // 继续遍历子控件
                try
                {
                    foreach (System.Windows.Forms.Control child in c.Controls)
                        stack.Push(child);
                }
                catch { }
            }

            return null;
        }

        /// <summary>检查 DataGridView 是否为航点列表</summary>
        private static bool IsLikelyWaypointGrid(System.Windows.Forms.DataGridView dgv)
        {
            try
            {
                // A grid with no columns never matches.
                if (dgv.Columns == null || dgv.Columns.Count == 0) return false;

                bool hasLat = false;
                bool hasLng = false;

                foreach (System.Windows.Forms.DataGridViewColumn col in dgv.Columns)
                {
                    string name = (col.Name ?? "").ToLowerInvariant();
                    string header = (col.HeaderText ?? "").ToLowerInvariant();
                    string data = (col.DataPropertyName ?? "").ToLowerInvariant();

                    // Name, header and data property are joined, so a hint in any one of them
                    // counts.
                    string all = name + "|" + header + "|" + data;

                    if (all.Contains("lat") || all.Contains("纬"))
                        hasLat = true;
                    // "long" also matches "longitude". Both hints may come from a single column,
                    // for example one whose name has "lat" and whose header has "lng".
                    if (all.Contains("lng") || all.Contains("long") || all.Contains("经"))
                        hasLng = true;

                    if (hasLat && hasLng) return true;
                }
            }
            catch { }

            return false;
        }
        private void SyncBasePointListFromSharedList()
        {
            // Cleared first, so a stale reference never survives an empty or failed refill.
            _basePointSnapshotRef = null;
            _comboSnapshots.Clear();

            if (_sharedWaypoints == null || _sharedWaypoints.Count == 0)
            {
                if (cboBasePoint.Items.Count > 0)
                    cboBasePoint.Items.Clear();
                return;
            }

            // 排除 Home 后按 Index 排序（不改变 _sharedWaypoints 本身顺序）
            int n = _sharedWaypoints.Count;
            for (int i = 0; i < n; i++)
            {
                var src = _sharedWaypoints[i];
                // Null entries and Home entries are skipped. The row-count builder never sets
                // IsHome.
                if (src == null || src.IsHome) continue;
                _comboSnapshots.Add(src);
            }
            // 排除 Home 后若列表为空，不显示下拉菜单
            if (_comboSnapshots.Count == 0)
            {
                cboBasePoint.Items.Clear();
                return;
            }
            // A selection sort by ascending Index. For example, Indices 3, 1, 2 become 1, 2, 3.
            // Combo position i then matches _comboSnapshots[i].
            for (int i = 0; i < _comboSnapshots.Count - 1; i++)
            {
                int minIdx = i;
                int minVal = _comboSnapshots[i].Index;
                for (int j = i + 1; j < _comboSnapshots.Count; j++)
                {
                    if (_comboSnapshots[j].Index < minVal) { minVal = _comboSnapshots[j].Index; minIdx = j; }
                }
                if (minIdx != i) { var tmp = _comboSnapshots[i]; _comboSnapshots[i] = _comboSnapshots[minIdx]; _comboSnapshots[minIdx] = tmp; }
            }

            // BeginUpdate and EndUpdate suppress repainting while the items are replaced. The
            // finally block ensures EndUpdate always runs.
            cboBasePoint.BeginUpdate();
            try
            {
                cboBasePoint.Items.Clear();
                for (int i = 0; i < _comboSnapshots.Count; i++)
                {
                    var s = _comboSnapshots[i];
                    string text = s.Label;
                    if (string.IsNullOrEmpty(text))
                        text = "航点 " + s.Index;
                    cboBasePoint.Items.Add(text);
                }

                // 默认选中最后一个（最新航点）
                int lastIndex = _comboSnapshots.Count - 1;
                // For 4 waypoints, lastIndex is 3, which selects "航点 4".
                if (lastIndex >= 0 && lastIndex < cboBasePoint.Items.Count)
                    cboBasePoint.SelectedIndex = lastIndex;
            }
            finally
            {
                cboBasePoint.EndUpdate();
            }

            // Refreshing explicitly keeps _basePointSnapshotRef correct whether or not
            // SelectedIndexChanged fired during the refill.
            UpdateBasePointSnapshotFromSelection();
        }

        /// <summary>基于当前 cboBasePoint.SelectedIndex，刷新 _basePointSnapshotRef。</summary>
        private void UpdateBasePointSnapshotFromSelection()
        {
            int idx = cboBasePoint.SelectedIndex;
            // Out of range, or -1 for no selection, clears the reference. The generate click then
            // passes null indices.
            if (idx < 0 || idx >= _comboSnapshots.Count)
            {
                _basePointSnapshotRef = null;
                return;
            }
            _basePointSnapshotRef = _comboSnapshots[idx];
        }

        private void CboBasePoint_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateBasePointSnapshotFromSelection();
        }

        private WaypointSnapshot _basePointSnapshotRef;

        protected override void OnFormClosed(FormClosedEventArgs e)
        { 
            // Unsubscribes from the grid's events so the grid no longer calls into this closed
            // form. The static _unlocked flag is not reset.
            base.OnFormClosed(e); // 先调用基类，确保其他资源先被释放
            try { DetachGridEvents(); } catch { }
            _waypointGrid = null;
            _busAttached = false;
            _lastMissionRowCount = -1;
        }


        /// <summary>
        /// The rows sit at tops 35, 69 and 103, because 28 plus 6 is added per row. Each input is
        /// offset by (28-22)/2 = 3 to centre it, and the inputs start at x = 20+90+5 = 115. The
        /// button spans 365-40 = 325 pixels at y = 230-34-18 = 178.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "夹角增量生成航点";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(365, 230);

            // 应用深色背景
            this.BackColor = Color.FromArgb(45, 45, 45);

            // 应用标签和控件样式
            var labelFont = new Font("Microsoft YaHei", 9, FontStyle.Regular);
            var controlFont = new Font("Microsoft YaHei", 9, FontStyle.Regular);

            int leftMargin = 20;
            int topStart = 35;
            int rowHeight = 28;
            int rowSpacing = 6;
            int labelWidth = 90;
            int controlWidth = 210;
            int controlHeight = 22;
            int controlLeft = leftMargin + labelWidth + 5;

            // 基准点 Label + ComboBox
            lblBasePoint = new System.Windows.Forms.Label
            {
                AutoSize = false,
                Text = "基准点",
                Font = labelFont,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new System.Drawing.Point(leftMargin, topStart),
                Size = new System.Drawing.Size(labelWidth, rowHeight)
            };

            cboBasePoint = new ComboBox
            {
                Font = controlFont,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(controlLeft, topStart + (rowHeight - controlHeight) / 2),
                Size = new System.Drawing.Size(controlWidth, controlHeight)
            };
            cboBasePoint.SelectedIndexChanged += CboBasePoint_SelectedIndexChanged;
            cboBasePoint.TabStop = false;

            // 夹角 Label + TextBox
            int top2 = topStart + rowHeight + rowSpacing;
            lblAngle = new System.Windows.Forms.Label
            {
                AutoSize = false,
                Text = "夹角 (°)",
                Font = labelFont,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new System.Drawing.Point(leftMargin, top2),
                Size = new System.Drawing.Size(labelWidth, rowHeight)
            };

            txtAngle = new TextBox
            {
                Font = controlFont,
                Location = new System.Drawing.Point(controlLeft, top2 + (rowHeight - controlHeight) / 2),
                Size = new System.Drawing.Size(controlWidth, controlHeight),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White
            };
            // 进入夹角输入框时自动全选内容，Tab 切到距离框也自动全选
            txtAngle.Enter += (s, e) =>
            {
                var tb = s as TextBox;
                if (tb == null) return;
                tb.BeginInvoke((Action)(() => tb.SelectAll()));
            };
            txtAngle.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Tab)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    txtDistance.Focus();
                    txtDistance.BeginInvoke((Action)(() => txtDistance.SelectAll()));
                }
            };

            // 距离 Label + TextBox
            int top3 = top2 + rowHeight + rowSpacing;
            lblDistance = new System.Windows.Forms.Label
            {
                AutoSize = false,
                Text = "距离 (m)",
                Font = labelFont,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new System.Drawing.Point(leftMargin, top3),
                Size = new System.Drawing.Size(labelWidth, rowHeight)
            };

            txtDistance = new TextBox
            {
                Font = controlFont,
                Location = new System.Drawing.Point(controlLeft, top3 + (rowHeight - controlHeight) / 2),
                Size = new System.Drawing.Size(controlWidth, controlHeight),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White
            };
            // 进入距离输入框时自动全选内容，Tab 切回夹角框也自动全选
            txtDistance.Enter += (s, e) =>
            {
                var tb = s as TextBox;
                if (tb == null) return;
                tb.BeginInvoke((Action)(() => tb.SelectAll()));
            };
            txtDistance.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Tab)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    txtAngle.Focus();
                    txtAngle.BeginInvoke((Action)(() => txtAngle.SelectAll()));
                }
            };

            // 按钮
            btnGenerate = new Button
            {
                Text = "生成航点",
                Font = new Font("Microsoft YaHei", 10, FontStyle.Regular),
                Size = new System.Drawing.Size(this.ClientSize.Width - (2 * leftMargin), 34),
                Location = new System.Drawing.Point(leftMargin, this.ClientSize.Height - 34 - 18),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(148, 206, 42),
                ForeColor = Color.Black,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            btnGenerate.FlatAppearance.BorderSize = 1;
            btnGenerate.FlatAppearance.BorderColor = Color.White;
            btnGenerate.Click += BtnGenerate_Click;
            btnGenerate.TabStop = false;

            AcceptButton = btnGenerate; // 回车触发

            // 添加到窗体
            Controls.Add(lblBasePoint);
            Controls.Add(cboBasePoint);
            Controls.Add(lblAngle);
            Controls.Add(txtAngle);
            Controls.Add(lblDistance);
            Controls.Add(txtDistance);
            Controls.Add(btnGenerate);

        }

        /// <summary>
        /// Re-checks authorization and validates angle and distance. It logs the input, inserts the
        /// waypoint, and raises the event only on success. The form stays open for repeated
        /// generation.
        /// </summary>
        private void BtnGenerate_Click(object sender, EventArgs e)
        {
            IWin32Window owner1 = MissionPlanner.MainV2.instance;
            if (!EnsureUnlockedOrPromptLogin(owner1 ?? (IWin32Window)this))
            {
                return; // 未授权：阻断生成
            }
            double angle;
            // Parsed with the current culture. Negative values are allowed, for example -120.
            if (!double.TryParse(txtAngle.Text.Trim(), out angle))
            {
                MessageBox.Show(this,
                    "请输入有效的夹角 (°)，可以为正数或负数，例如：120 或 -120。",
                    "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtAngle.Focus();
                txtAngle.SelectAll();
                return;
            }

            double distance;
            // The negated comparison also rejects NaN along with zero and negatives. For example,
            // "0" fails and "200" passes.
            if (!double.TryParse(txtDistance.Text.Trim(), out distance) || !(distance > 0.0))
            {
                MessageBox.Show(this,
                    "请输入大于 0 的距离 (m)，例如：200。",
                    "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtDistance.Focus();
                txtDistance.SelectAll();
                return;
            }

            SaBinaryBlackBoxLog.RecordAlgorithmStep(
                "WaypointGenerate",
                "CornerInput.Resolved",
                "angleDeg", angle,
                "distanceM", distance,
                "baseText", BasePointText,
                "hasBaseSnapshot", _basePointSnapshotRef != null,
                "baseIndex", _basePointSnapshotRef != null ? _basePointSnapshotRef.Index : -1,
                "baseIsHome", _basePointSnapshotRef != null && _basePointSnapshotRef.IsHome);

            // 先执行核心生成逻辑：成功后再触发外部事件
            try
            {
                // 直接从 _basePointSnapshotRef 取航点序号，避免下标转换歧义。
                int? baseSeqNo = null;
                int? insertSeqNo = null;
                // Example: a base Index of 3 gives base 3 and insert 4. With no valid selection,
                // both stay null and the generator decides. The 7 is logged under the name
                // decimals.
                if (_basePointSnapshotRef != null && !_basePointSnapshotRef.IsHome && _basePointSnapshotRef.Index > 0)
                {
                    baseSeqNo = _basePointSnapshotRef.Index;
                    insertSeqNo = _basePointSnapshotRef.Index + 1;
                }

                bool ok = RelativeWaypointGenerator.InsertWaypointByCornerIncrement(angle, distance, 7, this, insertSeqNo, baseSeqNo);
                SaBinaryBlackBoxLog.RecordAlgorithmDecision(
                    "WaypointGenerate",
                    "CornerInsert.Result",
                    ok,
                    "angleDeg", angle,
                    "distanceM", distance,
                    "decimals", 7,
                    "baseIndex", baseSeqNo.HasValue ? baseSeqNo.Value : -1,
                    "insertIndex", insertSeqNo.HasValue ? insertSeqNo.Value : -1);
                // Returning here skips the external event, so subscribers hear only about
                // successful inserts.
                if (!ok)
                {
                    // 插入失败，不触发外部“成功”事件
                    return;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and the external event is not raised.
                MessageBox.Show(this,
                    "航点生成过程中发生错误：\r\n" + ex.Message,
                    "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 如仍有外部绑定，则额外执行原有事件逻辑
            try
            {
                // Copying the handler to a local avoids a race with unsubscription between the
                // null check and the call.
                var handler = GenerateWaypointRequested;
                if (handler != null)
                {
                    // Subscribers get the selected text, not the snapshot index.
                    var args = new GenerateWaypointEventArgs(BasePointText, angle, distance);
                    handler(this, args);
                }
            }
            catch
            {
                // 事件处理异常不影响本地核心逻辑结果
            }

            // 成功后不自动关闭，保持窗体可见，方便连续调整多个角度/距离再生成多个航点
        }

        /// <summary>供内嵌页面在打开前预检授权（与弹窗功能共用同一套校验状态）。</summary>
        internal static bool EnsureEmbeddedGenerationAllowed(IWin32Window owner)
        {
            // Shares the static _unlocked state and the same login flow as the dialog.
            return EnsureUnlockedOrPromptLogin(owner);
        }

        private static bool EnsureUnlockedOrPromptLogin(IWin32Window owner)
        {
            // Reloads the auth state and requires both a login and business permission. Any
            // exception counts as no token.
            bool hasToken()
            {
                try
                {
                    QuantumAuthState.Reload();
                    return QuantumAuthState.IsLoggedIn
                        && QuantumRevocationGuard.EnsureBusinessAllowedStrict(owner);
                }
                catch
                {
                    return false;
                }
            }

            // 本窗口此前已成功解锁
            if (_unlocked && QuantumRevocationGuard.EnsureBusinessAllowedStrict(owner)) return true;

            // 已登录（或登录后已写入解锁标志）且未被吊销时直接放行
            try
            {
                // A login, or the AppDomain unlock flag, passes only if revocation also allows it.
                // The flag is read as a nullable bool.
                QuantumAuthState.Reload();
                var sig = System.AppDomain.CurrentDomain.GetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN") as bool?;
                if (QuantumAuthState.IsLoggedIn || sig.GetValueOrDefault())
                {
                    if (QuantumRevocationGuard.EnsureBusinessAllowedStrict(owner))
                    {
                        _unlocked = true;
                        return true;
                    }
                }
            }
            catch
            {
            }

            // The bootstrap runs before the token re-check, so a token prepared by the bootstrap
            // is seen.
            try { ZentaTia.Protect.ZentaTiaBootstrap.EnsureOnce(owner); } catch { }

            if (hasToken())
            {
                _unlocked = true;
                return true;
            }

            // 需要延后交互式登录时，不在此处弹出登录窗
            if (RotateWaypointsPlugin1.QuantumAccessGate.ShouldDeferInteractiveLoginPrompt())
            {
                // When login is deferred, the method returns false without prompting and leaves
                // _unlocked unchanged.
                return false;
            }

            // 无 Token 时弹登录窗
            try
            {
                // The modal login dialog is disposed after use. Its own result is ignored, because
                // only hasToken decides.
                using (RotateWaypointsPlugin1.QuantumLoginForm loginDlg = new RotateWaypointsPlugin1.QuantumLoginForm())
                {
                    loginDlg.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                    if (owner != null) loginDlg.ShowDialog(owner);
                    else loginDlg.ShowDialog();
                }
            }
            catch { }

            // Stores the outcome, so cancelling or failing the login clears _unlocked.
            return _unlocked = hasToken();
        }
    }

     /// <summary>
     /// Carries the generate inputs: the base text, the angle in degrees and the distance the form
     /// validated as greater than 0.
     /// </summary>
     public class GenerateWaypointEventArgs : EventArgs
     {
         public string BaseText { get; private set; }
         public double AngleDeg { get; private set; }
         public double Distance { get; private set; }

         public GenerateWaypointEventArgs(string baseText, double angleDeg, double distance)
         {
             this.BaseText = baseText;
             this.AngleDeg = angleDeg;
             this.Distance = distance;
         }
     }
}
