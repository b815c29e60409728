using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using MPWaypointTool;
using RelativeInsertWaypointsPlugin;

namespace RotateWaypointsPlugin1
{
    internal sealed class AzimuthDistanceMapOverlayControl : UserControl
    {
        private object _pluginHost;
        private ComboBox _cbInsert;
        private ComboBox _cbBase;
        private ComboBox _cbMode;
        private TextBox _txtHeading;
        private TextBox _txtDistance;
        private Button _btnGenerate;
        private System.ComponentModel.PropertyChangedEventHandler _stateChangedHandler;
        private int _bindingRefreshPosted;

        private TableLayoutPanel _azimuthRoot;
        private TableLayoutPanel _cornerRoot;
        private ComboBox _cbCornerBase;
        private TextBox _txtCornerAngle;
        private TextBox _txtCornerDistance;
        private bool _showingCorner;
        private DataGridView _cornerGrid;
        private int _cornerRefreshPosted;
        private int _cornerLastMissionCount = -1;

        internal AzimuthDistanceMapOverlayControl(object pluginHost)
        {
            _pluginHost = pluginHost;
            this.Name = "pnlSaAzimuthDistanceMapOverlay";
            this.Tag = "SA_PLUGIN_UI:azimuth-distance-map";
            this.Size = new Size(320, 244);
            this.MinimumSize = this.Size;
            this.MaximumSize = this.Size;
            this.BackColor = Color.FromArgb(31, 31, 31);
            this.ForeColor = Color.White;
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Margin = Padding.Empty;
            this.Padding = new Padding(8);
            this.TabStop = false;

            WaypointGenBridge.EnsureBackendReady(_pluginHost);
            BuildUi();
            BindToState();
            ApplyAllStateToUi();
        }

        internal void UpdatePluginHost(object pluginHost)
        {
            if (pluginHost != null)
            {
                _pluginHost = pluginHost;
            }
        }

        internal bool IsAzimuthMode
        {
            get { return !_showingCorner; }
        }

        internal void ShowAzimuthMode()
        {
            _showingCorner = false;
            ApplyModeVisibility();
        }

        internal void ShowCornerMode()
        {
            _showingCorner = true;
            ApplyModeVisibility();
        }

        internal void RefreshActiveBinding()
        {
            if (_showingCorner)
            {
                try { WaypointGenBridge.ReleaseComboBinding(_cbInsert, _cbBase); } catch { }
                RefreshCornerBinding();
                PostCornerBindingRefresh();
                return;
            }

            DetachCornerGridEvents();
            TryRefreshNativeBinding();
            PostNativeBindingRefresh();
        }

        private void ApplyModeVisibility()
        {
            if (_azimuthRoot != null)
            {
                _azimuthRoot.Visible = !_showingCorner;
            }
            if (_cornerRoot != null)
            {
                _cornerRoot.Visible = _showingCorner;
            }

            if (_showingCorner && _cornerRoot != null)
            {
                _cornerRoot.BringToFront();
            }
            else if (!_showingCorner && _azimuthRoot != null)
            {
                _azimuthRoot.BringToFront();
            }
        }

        private void BuildUi()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Margin = Padding.Empty;
            root.Padding = Padding.Empty;
            root.ColumnCount = 2;
            root.RowCount = 7;
            root.BackColor = this.BackColor;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Panel titleBar = new Panel();
            titleBar.Dock = DockStyle.Fill;
            titleBar.Margin = Padding.Empty;
            titleBar.BackColor = this.BackColor;
            Label title = new Label();
            title.Text = "方位角+距离";
            title.Dock = DockStyle.Fill;
            title.ForeColor = Color.White;
            title.BackColor = Color.Transparent;
            title.Font = new Font(this.Font, FontStyle.Bold);
            title.TextAlign = ContentAlignment.MiddleLeft;
            Button closeButton = new Button();
            closeButton.Text = "×";
            closeButton.Dock = DockStyle.Right;
            closeButton.Width = 30;
            closeButton.FlatStyle = FlatStyle.Flat;
            closeButton.BackColor = this.BackColor;
            closeButton.ForeColor = Color.White;
            closeButton.UseVisualStyleBackColor = false;
            closeButton.TabStop = false;
            closeButton.Cursor = Cursors.Hand;
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.Click += delegate { this.Visible = false; };
            titleBar.Controls.Add(title);
            titleBar.Controls.Add(closeButton);
            root.Controls.Add(titleBar, 0, 0);
            root.SetColumnSpan(titleBar, 2);

            root.Controls.Add(MakeLabel("插入序号 (j)"), 0, 1);
            _cbInsert = MakeCombo();
            root.Controls.Add(_cbInsert, 1, 1);

            root.Controls.Add(MakeLabel("基准点"), 0, 2);
            _cbBase = MakeCombo();
            root.Controls.Add(_cbBase, 1, 2);

            root.Controls.Add(MakeLabel("生成模式"), 0, 3);
            _cbMode = MakeCombo();
            _cbMode.Items.Add("MP精确模式（默认）");
            _cbMode.Items.Add("闭合图形/网格");
            _cbMode.Items.Add("高精度模式");
            _cbMode.SelectedIndex = 0;
            root.Controls.Add(_cbMode, 1, 3);

            root.Controls.Add(MakeLabel("方位角 (°)"), 0, 4);
            _txtHeading = MakeTextBox();
            root.Controls.Add(_txtHeading, 1, 4);

            root.Controls.Add(MakeLabel("距离 (m)"), 0, 5);
            _txtDistance = MakeTextBox();
            root.Controls.Add(_txtDistance, 1, 5);

            FlowLayoutPanel actionRow = new FlowLayoutPanel();
            actionRow.Dock = DockStyle.Fill;
            actionRow.FlowDirection = FlowDirection.RightToLeft;
            actionRow.WrapContents = false;
            actionRow.Margin = Padding.Empty;
            actionRow.Padding = new Padding(0, 4, 0, 0);
            actionRow.BackColor = this.BackColor;
            _btnGenerate = new Button();
            _btnGenerate.Text = "生成航点";
            _btnGenerate.Size = new Size(110, 28);
            _btnGenerate.Margin = new Padding(4, 0, 0, 0);
            _btnGenerate.FlatStyle = FlatStyle.Flat;
            _btnGenerate.BackColor = Color.YellowGreen;
            _btnGenerate.ForeColor = Color.Black;
            _btnGenerate.UseVisualStyleBackColor = false;
            _btnGenerate.TabStop = false;
            _btnGenerate.Cursor = Cursors.Hand;
            _btnGenerate.FlatAppearance.BorderSize = 0;
            _btnGenerate.Click += delegate { GenerateFromUi(); };
            actionRow.Controls.Add(_btnGenerate);
            root.Controls.Add(actionRow, 0, 6);
            root.SetColumnSpan(actionRow, 2);

            UpdateHighPrecisionActions();

            _azimuthRoot = root;
            this.Controls.Add(_azimuthRoot);
            BuildCornerUi();
            ApplyModeVisibility();

            _txtHeading.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Tab)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    _txtDistance.Focus();
                }
                else if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    GenerateFromUi();
                }
            };

            _txtDistance.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Tab)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    _txtHeading.Focus();
                }
                else if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    GenerateFromUi();
                }
            };
        }

        private void BuildCornerUi()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Margin = Padding.Empty;
            root.Padding = Padding.Empty;
            root.ColumnCount = 2;
            root.RowCount = 5;
            root.BackColor = this.BackColor;
            root.Visible = false;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Panel titleBar = new Panel();
            titleBar.Dock = DockStyle.Fill;
            titleBar.Margin = Padding.Empty;
            titleBar.BackColor = this.BackColor;
            Label title = new Label();
            title.Text = "夹角增量生成航点";
            title.Dock = DockStyle.Fill;
            title.ForeColor = Color.White;
            title.BackColor = Color.Transparent;
            title.Font = new Font(this.Font, FontStyle.Bold);
            title.TextAlign = ContentAlignment.MiddleLeft;
            Button closeButton = new Button();
            closeButton.Text = "×";
            closeButton.Dock = DockStyle.Right;
            closeButton.Width = 30;
            closeButton.FlatStyle = FlatStyle.Flat;
            closeButton.BackColor = this.BackColor;
            closeButton.ForeColor = Color.White;
            closeButton.UseVisualStyleBackColor = false;
            closeButton.TabStop = false;
            closeButton.Cursor = Cursors.Hand;
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.Click += delegate { this.Visible = false; };
            titleBar.Controls.Add(title);
            titleBar.Controls.Add(closeButton);
            root.Controls.Add(titleBar, 0, 0);
            root.SetColumnSpan(titleBar, 2);

            root.Controls.Add(MakeLabel("基准点"), 0, 1);
            _cbCornerBase = MakeCombo();
            root.Controls.Add(_cbCornerBase, 1, 1);

            root.Controls.Add(MakeLabel("夹角 (°)"), 0, 2);
            _txtCornerAngle = MakeTextBox();
            root.Controls.Add(_txtCornerAngle, 1, 2);

            root.Controls.Add(MakeLabel("距离 (m)"), 0, 3);
            _txtCornerDistance = MakeTextBox();
            root.Controls.Add(_txtCornerDistance, 1, 3);

            Button generateButton = new Button();
            generateButton.Text = "生成航点";
            generateButton.Size = new Size(110, 28);
            generateButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            generateButton.Margin = new Padding(0, 8, 0, 0);
            generateButton.FlatStyle = FlatStyle.Flat;
            generateButton.BackColor = Color.FromArgb(148, 206, 42);
            generateButton.ForeColor = Color.Black;
            generateButton.UseVisualStyleBackColor = false;
            generateButton.TabStop = false;
            generateButton.Cursor = Cursors.Hand;
            generateButton.FlatAppearance.BorderSize = 1;
            generateButton.FlatAppearance.BorderColor = Color.White;
            generateButton.Click += delegate { GenerateCornerFromUi(); };
            root.Controls.Add(generateButton, 0, 4);
            root.SetColumnSpan(generateButton, 2);

            _txtCornerAngle.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Tab)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    _txtCornerDistance.Focus();
                    try { _txtCornerDistance.BeginInvoke((Action)(_txtCornerDistance.SelectAll)); } catch { }
                }
                else if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    GenerateCornerFromUi();
                }
            };

            _txtCornerDistance.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Tab)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    _txtCornerAngle.Focus();
                    try { _txtCornerAngle.BeginInvoke((Action)(_txtCornerAngle.SelectAll)); } catch { }
                }
                else if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    GenerateCornerFromUi();
                }
            };

            _cornerRoot = root;
            this.Controls.Add(_cornerRoot);
        }

        private bool RefreshCornerBinding()
        {
            if (this.IsDisposed || _cbCornerBase == null || _cbCornerBase.IsDisposed)
            {
                return false;
            }

            DataGridView grid = null;
            try
            {
                MissionPlanner.GCSViews.FlightPlanner fp =
                    MissionPlanner.MainV2.instance != null ? MissionPlanner.MainV2.instance.FlightPlanner : null;
                if (fp == null)
                {
                    fp = MissionPlanner.GCSViews.FlightPlanner.instance;
                }
                if (fp != null)
                {
                    grid = fp.Commands;
                }
            }
            catch
            {
            }

            if (grid == null || grid.IsDisposed)
            {
                return false;
            }

            if (!object.ReferenceEquals(_cornerGrid, grid))
            {
                DetachCornerGridEvents();
                _cornerGrid = grid;
                _cornerLastMissionCount = -1;
                AttachCornerGridEvents(grid);
            }

            RebuildCornerBaseList(grid);
            return true;
        }

        private void AttachCornerGridEvents(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed)
            {
                return;
            }
            try { grid.RowsAdded -= CornerGridRowsAdded; } catch { }
            try { grid.RowsRemoved -= CornerGridRowsRemoved; } catch { }
            try { grid.DataBindingComplete -= CornerGridDataBindingComplete; } catch { }
            try { grid.RowsAdded += CornerGridRowsAdded; } catch { }
            try { grid.RowsRemoved += CornerGridRowsRemoved; } catch { }
            try { grid.DataBindingComplete += CornerGridDataBindingComplete; } catch { }
        }

        private void DetachCornerGridEvents()
        {
            DataGridView grid = _cornerGrid;
            _cornerGrid = null;
            _cornerLastMissionCount = -1;
            if (grid == null)
            {
                return;
            }
            try { grid.RowsAdded -= CornerGridRowsAdded; } catch { }
            try { grid.RowsRemoved -= CornerGridRowsRemoved; } catch { }
            try { grid.DataBindingComplete -= CornerGridDataBindingComplete; } catch { }
        }

        private void CornerGridRowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            PostCornerBindingRefresh();
        }

        private void CornerGridRowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            PostCornerBindingRefresh();
        }

        private void CornerGridDataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            PostCornerBindingRefresh();
        }

        private void PostCornerBindingRefresh()
        {
            if (this.IsDisposed || !this.IsHandleCreated || !_showingCorner || !this.Visible)
            {
                return;
            }
            if (System.Threading.Interlocked.Exchange(ref _cornerRefreshPosted, 1) != 0)
            {
                return;
            }
            try
            {
                this.BeginInvoke((Action)delegate
                {
                    try
                    {
                        if (!this.IsDisposed && this.Visible && _showingCorner)
                        {
                            RefreshCornerBinding();
                        }
                    }
                    finally
                    {
                        System.Threading.Interlocked.Exchange(ref _cornerRefreshPosted, 0);
                    }
                });
            }
            catch
            {
                System.Threading.Interlocked.Exchange(ref _cornerRefreshPosted, 0);
            }
        }

        private void RebuildCornerBaseList(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed || _cbCornerBase == null || _cbCornerBase.IsDisposed)
            {
                return;
            }

            int count = GetMissionRowCount(grid);
            if (count == _cornerLastMissionCount && _cbCornerBase.Items.Count == count)
            {
                return;
            }
            _cornerLastMissionCount = count;

            _cbCornerBase.BeginUpdate();
            try
            {
                _cbCornerBase.Items.Clear();
                for (int i = 1; i <= count; i++)
                {
                    _cbCornerBase.Items.Add("航点 " + i);
                }
                if (_cbCornerBase.Items.Count > 0)
                {
                    _cbCornerBase.SelectedIndex = _cbCornerBase.Items.Count - 1;
                }
            }
            finally
            {
                _cbCornerBase.EndUpdate();
            }
        }

        private static int GetMissionRowCount(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed)
            {
                return 0;
            }
            int count = 0;
            try
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow)
                    {
                        continue;
                    }
                    count++;
                }
            }
            catch
            {
            }
            return count;
        }

        private void GenerateCornerFromUi()
        {
            if (!WaypointGeneratorForm.EnsureEmbeddedGenerationAllowed(this))
            {
                return;
            }

            double angleDeg;
            if (!double.TryParse((_txtCornerAngle.Text ?? string.Empty).Trim(), out angleDeg))
            {
                MessageBox.Show(this, "请输入有效的夹角 (°)，可以为正数或负数，例如：120 或 -120。",
                    "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtCornerAngle.Focus();
                _txtCornerAngle.SelectAll();
                return;
            }

            double distanceM;
            if (!double.TryParse((_txtCornerDistance.Text ?? string.Empty).Trim(), out distanceM) || !(distanceM > 0))
            {
                MessageBox.Show(this, "请输入大于 0 的距离 (m)，例如：200。",
                    "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtCornerDistance.Focus();
                _txtCornerDistance.SelectAll();
                return;
            }

            RefreshCornerBinding();
            int? baseIndex = null;
            int? insertIndex = null;
            string baseText = string.Empty;
            int selectedBase = _cbCornerBase != null ? _cbCornerBase.SelectedIndex : -1;
            if (selectedBase >= 0)
            {
                baseIndex = selectedBase + 1;
                insertIndex = baseIndex.Value + 1;
                baseText = Convert.ToString(_cbCornerBase.SelectedItem) ?? string.Empty;
            }

            SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "CornerInput.Resolved",
                "angleDeg", angleDeg,
                "distanceM", distanceM,
                "baseText", baseText,
                "hasBaseSnapshot", baseIndex.HasValue,
                "baseIndex", baseIndex.HasValue ? baseIndex.Value : -1,
                "baseIsHome", false);

            try
            {
                bool ok = RelativeWaypointGenerator.InsertWaypointByCornerIncrement(
                    angleDeg, distanceM, 7, this, insertIndex, baseIndex);
                SaBinaryBlackBoxLog.RecordAlgorithmDecision("WaypointGenerate", "CornerInsert.Result", ok,
                    "angleDeg", angleDeg,
                    "distanceM", distanceM,
                    "decimals", 7,
                    "baseIndex", baseIndex.HasValue ? baseIndex.Value : -1,
                    "insertIndex", insertIndex.HasValue ? insertIndex.Value : -1);
                if (ok)
                {
                    PostCornerBindingRefresh();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "航点生成过程中发生错误：\r\n" + ex.Message,
                    "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private Label MakeLabel(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.Dock = DockStyle.Fill;
            label.Margin = Padding.Empty;
            label.ForeColor = Color.White;
            label.BackColor = Color.Transparent;
            label.TextAlign = ContentAlignment.MiddleLeft;
            return label;
        }

        private ComboBox MakeCombo()
        {
            ComboBox combo = new ComboBox();
            combo.Dock = DockStyle.Fill;
            combo.Margin = new Padding(0, 3, 0, 3);
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.TabStop = false;
            return combo;
        }

        private TextBox MakeTextBox()
        {
            TextBox box = new TextBox();
            box.Dock = DockStyle.Fill;
            box.Margin = new Padding(0, 3, 0, 3);
            box.Enter += delegate(object sender, EventArgs e)
            {
                TextBox tb = sender as TextBox;
                if (tb == null || string.IsNullOrEmpty(tb.Text)) return;
                try { tb.BeginInvoke((Action)(tb.SelectAll)); } catch { }
            };
            return box;
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (!_showingCorner && (keyData & Keys.KeyCode) == Keys.Tab &&
                (keyData & (Keys.Control | Keys.Alt)) == 0)
            {
                TextBox target = null;
                if (_txtHeading != null && _txtHeading.Focused)
                {
                    target = _txtDistance;
                }
                else if (_txtDistance != null && _txtDistance.Focused)
                {
                    target = _txtHeading;
                }

                if (target != null && !target.IsDisposed && target.CanFocus)
                {
                    target.Focus();
                    try { target.BeginInvoke((Action)(target.SelectAll)); } catch { target.SelectAll(); }
                    return true;
                }
            }
            return base.ProcessDialogKey(keyData);
        }

        private bool TryRefreshNativeBinding()
        {
            if (this.IsDisposed)
            {
                return false;
            }
            try
            {
                return WaypointGenBridge.AttachNativeWaypointBinding(_pluginHost, _cbInsert, _cbBase);
            }
            catch
            {
                return false;
            }
        }

        private void PostNativeBindingRefresh()
        {
            if (this.IsDisposed || !this.IsHandleCreated)
            {
                return;
            }
            if (System.Threading.Interlocked.Exchange(ref _bindingRefreshPosted, 1) != 0)
            {
                return;
            }
            try
            {
                this.BeginInvoke((Action)delegate
                {
                    try
                    {
                        if (!this.IsDisposed && this.Visible && !_showingCorner)
                        {
                            TryRefreshNativeBinding();
                        }
                    }
                    finally
                    {
                        System.Threading.Interlocked.Exchange(ref _bindingRefreshPosted, 0);
                    }
                });
            }
            catch
            {
                System.Threading.Interlocked.Exchange(ref _bindingRefreshPosted, 0);
            }
        }

        private bool IsHighPrecisionSelected()
        {
            return _cbMode != null && _cbMode.SelectedIndex == 2;
        }

        private void UpdateHighPrecisionActions()
        {
        }

        private void GenerateFromUi()
        {
            if (!TryRefreshNativeBinding() ||
                _cbInsert.Items.Count == 0 ||
                _cbBase.Items.Count == 0 ||
                _cbInsert.SelectedIndex < 0 ||
                _cbBase.SelectedIndex < 0)
            {
                PostNativeBindingRefresh();
                MessageBox.Show(this,
                    "航点列表正在初始化或切换，插入序号/基准点尚未就绪。请保持在飞行计划界面后再试。",
                    "方位角+距离", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            WaypointGenState state = WaypointGenBridge.State;
            state.InsertIndex = _cbInsert.SelectedIndex;
            state.BaseIndex = _cbBase.SelectedIndex;
            WaypointGenBridge.Generate(_pluginHost);
            PostNativeBindingRefresh();
        }

        private void BindToState()
        {
            WaypointGenState state = WaypointGenBridge.State;
            _cbInsert.SelectedIndexChanged += delegate
            {
                if (_cbInsert.SelectedIndex >= 0)
                {
                    state.InsertIndex = _cbInsert.SelectedIndex;
                }
            };
            _cbBase.SelectedIndexChanged += delegate
            {
                if (_cbBase.SelectedIndex >= 0)
                {
                    state.BaseIndex = _cbBase.SelectedIndex;
                }
            };
            _cbMode.SelectedIndexChanged += delegate
            {
                if (_cbMode.SelectedIndex == 2)
                {
                    state.SemanticMode = "high";
                }
                else if (_cbMode.SelectedIndex == 1)
                {
                    state.SemanticMode = "closure";
                }
                else
                {
                    state.SemanticMode = "mp";
                }
                UpdateHighPrecisionActions();
            };
            _txtHeading.TextChanged += delegate { state.HeadingDeg = _txtHeading.Text; };
            _txtDistance.TextChanged += delegate { state.DistanceM = _txtDistance.Text; };

            _stateChangedHandler = delegate(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (this.IsDisposed) return;
                string propertyName = e != null ? e.PropertyName : null;
                Action update = delegate { ApplyStateChangeToUi(state, propertyName); };
                if (this.IsHandleCreated && this.InvokeRequired)
                {
                    try { this.BeginInvoke(update); } catch { }
                }
                else
                {
                    update();
                }
            };
            state.PropertyChanged += _stateChangedHandler;
        }

        private void ApplyAllStateToUi()
        {
            WaypointGenState state = WaypointGenBridge.State;
            if (state == null) return;
            _txtHeading.Text = state.HeadingDeg ?? string.Empty;
            _txtDistance.Text = state.DistanceM ?? string.Empty;
            string mode = (state.SemanticMode ?? "mp").Trim().ToLowerInvariant();
            if (mode == "high" || mode == "highprecision" || mode == "precision")
            {
                _cbMode.SelectedIndex = 2;
            }
            else if (mode == "closure")
            {
                _cbMode.SelectedIndex = 1;
            }
            else
            {
                _cbMode.SelectedIndex = 0;
            }
        }

        private void ApplyStateChangeToUi(WaypointGenState state, string propertyName)
        {
            if (this.IsDisposed || state == null)
            {
                return;
            }

            if (propertyName == "InsertIndex")
            {
                if (_cbInsert.Items.Count > 0 && state.InsertIndex >= 0 && state.InsertIndex < _cbInsert.Items.Count &&
                    _cbInsert.SelectedIndex != state.InsertIndex)
                {
                    _cbInsert.SelectedIndex = state.InsertIndex;
                }
            }
            else if (propertyName == "BaseIndex")
            {
                if (_cbBase.Items.Count > 0 && state.BaseIndex >= 0 && state.BaseIndex < _cbBase.Items.Count &&
                    _cbBase.SelectedIndex != state.BaseIndex)
                {
                    _cbBase.SelectedIndex = state.BaseIndex;
                }
            }
            else if (propertyName == "SemanticMode")
            {
                string mode = (state.SemanticMode ?? "mp").Trim().ToLowerInvariant();
                int modeIndex = (mode == "high" || mode == "highprecision" || mode == "precision" ||
                                 mode == "高精度" || mode == "高精度模式") ? 2 :
                    (mode == "closure" ? 1 : 0);
                if (_cbMode.Items.Count > modeIndex && _cbMode.SelectedIndex != modeIndex)
                {
                    _cbMode.SelectedIndex = modeIndex;
                }
                UpdateHighPrecisionActions();
            }
            else if (propertyName == "HeadingDeg" && _txtHeading.Text != state.HeadingDeg)
            {
                _txtHeading.Text = state.HeadingDeg;
            }
            else if (propertyName == "DistanceM" && _txtDistance.Text != state.DistanceM)
            {
                _txtDistance.Text = state.DistanceM;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (this.Visible)
            {
                RefreshActiveBinding();
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (this.Visible)
            {
                RefreshActiveBinding();
            }
            else
            {
                try { WaypointGenBridge.ReleaseComboBinding(_cbInsert, _cbBase); } catch { }
                DetachCornerGridEvents();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (_stateChangedHandler != null)
                    {
                        WaypointGenBridge.State.PropertyChanged -= _stateChangedHandler;
                        _stateChangedHandler = null;
                    }
                }
                catch
                {
                }
                try { WaypointGenBridge.ReleaseComboBinding(_cbInsert, _cbBase); } catch { }
                DetachCornerGridEvents();
            }
            base.Dispose(disposing);
        }
    }
}
