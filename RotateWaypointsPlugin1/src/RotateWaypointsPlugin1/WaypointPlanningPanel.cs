using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using MissionPlanner.GCSViews;
using MissionPlanner.Plugins;
using RotateWaypointsPlugin.NativeSync;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// 航点规划侧栏（停靠在 Flight Plan 右侧）：旋转页与平移页。Every action asks the access gate
    /// first; the rotation itself is the executor handed in by the plug-in
    /// (WaypointRotationPlanningBridge.Execute), the shifts are WaypointShiftService's.
    /// </summary>
    internal sealed class WaypointPlanningPanel : UserControl
    {
        private static readonly Color Back = Color.FromArgb(30, 31, 32);
        private static readonly Color Header = Color.FromArgb(38, 39, 40);
        private static readonly Color TextColor = Color.FromArgb(235, 238, 240);
        private static readonly Color SubText = Color.FromArgb(176, 180, 184);
        private static readonly Color Field = Color.FromArgb(45, 46, 48);

        private Func<IWin32Window, Boolean> _accessGate;
        private Action<Int32, Int32, String, Int32> _rotateExecutor;
        private WaypointPlanningPage _currentPage = WaypointPlanningPage.Rotate;
        private readonly Label _title;
        private readonly Button _tabRotate;
        private readonly Button _tabShift;
        private readonly Panel _rotatePage;
        private readonly Panel _shiftPage;
        private readonly ComboBox _rotateStart;
        private readonly ComboBox _rotateEnd;
        private readonly TextBox _rotateAngle;
        private readonly ComboBox _rotatePivot;
        private readonly ComboBox _shiftBase;
        private readonly RadioButton _shiftToCoordinate;
        private readonly RadioButton _shiftByBearing;
        private readonly RadioButton _shiftToPoint;
        private readonly TextBox _shiftLat;
        private readonly TextBox _shiftLon;
        private readonly TextBox _shiftBearing;
        private readonly TextBox _shiftDistance;
        private readonly ComboBox _shiftTarget;
        private readonly NumericUpDown _shiftDecimals;
        private readonly Label _shiftStatus;
        internal event EventHandler CloseRequested;

        internal WaypointPlanningPanel(Func<IWin32Window, Boolean> accessGate, Action<Int32, Int32, String, Int32> rotateExecutor)
        {
            _accessGate = accessGate;
            _rotateExecutor = rotateExecutor;
            BackColor = Back;
            ForeColor = TextColor;
            MinimumSize = new Size(320, 0);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Microsoft YaHei UI", 9.5f);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 47, BackColor = Header, Padding = new Padding(13, 0, 8, 0) };
            _title = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = TextColor,
                BackColor = Header,
                Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold)
            };
            Button close = MakeFlatButton("\u00d7", Header, SubText);
            close.Dock = DockStyle.Right;
            close.Width = 47;
            close.Font = new Font("Segoe UI", 11f);
            close.Click += delegate
            {
                EventHandler handler = CloseRequested;
                if (handler != null) handler(this, EventArgs.Empty);
            };
            header.Controls.Add(_title);
            header.Controls.Add(close);

            Panel tabs = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Back, Padding = new Padding(13, 6, 13, 0) };
            _tabRotate = MakeFlatButton("旋转", Field, TextColor);
            _tabRotate.SetBounds(13, 6, 90, 28);
            _tabRotate.Click += delegate { SelectPage(WaypointPlanningPage.Rotate); };
            _tabShift = MakeFlatButton("平移", Field, TextColor);
            _tabShift.SetBounds(107, 6, 90, 28);
            _tabShift.Click += delegate { SelectPage(WaypointPlanningPage.Shift); };
            tabs.Controls.Add(_tabRotate);
            tabs.Controls.Add(_tabShift);

            // 旋转页
            // The pages start 320 wide, the width the right-anchored fields are laid out for, so
            // they stretch with the panel instead of overhanging it.
            _rotatePage = new Panel { Dock = DockStyle.Fill, Size = new Size(320, 480), BackColor = Back, AutoScroll = true };
            _rotateStart = AddCombo(_rotatePage, "参考线起点", 12);
            _rotateEnd = AddCombo(_rotatePage, "参考线终点", 46);
            _rotateAngle = AddBox(_rotatePage, "目标航向角 °", 80);
            _rotatePivot = AddCombo(_rotatePage, "旋转基点", 114);
            Button rotate = MakeFlatButton("执行旋转", Color.FromArgb(29, 99, 134), Color.White);
            rotate.SetBounds(13, 156, 140, 32);
            rotate.Click += delegate { ExecuteRotate(); };
            Button rotateRefresh = MakeFlatButton("刷新航点", Field, TextColor);
            rotateRefresh.SetBounds(161, 156, 100, 32);
            rotateRefresh.Click += delegate { RefreshPoints(); };
            _rotatePage.Controls.Add(rotate);
            _rotatePage.Controls.Add(rotateRefresh);
            AddHint(_rotatePage, "把参考线（起点 → 终点）连同整个任务绕旋转基点刚体旋转，使参考线指向目标航向角。执行前会显示旋转角并请您确认，完成后可撤回。", 200);

            // 平移页
            _shiftPage = new Panel { Dock = DockStyle.Fill, Size = new Size(320, 480), BackColor = Back, AutoScroll = true, Visible = false };
            _shiftBase = AddCombo(_shiftPage, "基准点", 12);
            _shiftToCoordinate = AddRadio(_shiftPage, "基准点移到坐标", 48, true);
            _shiftLat = AddBox(_shiftPage, "纬度", 74);
            _shiftLon = AddBox(_shiftPage, "经度", 106);
            _shiftByBearing = AddRadio(_shiftPage, "按方位角 + 距离移动", 142, false);
            _shiftBearing = AddBox(_shiftPage, "方位角 °", 168);
            _shiftDistance = AddBox(_shiftPage, "距离 m", 200);
            _shiftToPoint = AddRadio(_shiftPage, "基准点移到另一点", 236, false);
            _shiftTarget = AddCombo(_shiftPage, "目标点", 262);
            _shiftLat.Enter += delegate { _shiftToCoordinate.Checked = true; };
            _shiftLon.Enter += delegate { _shiftToCoordinate.Checked = true; };
            _shiftBearing.Enter += delegate { _shiftByBearing.Checked = true; };
            _shiftDistance.Enter += delegate { _shiftByBearing.Checked = true; };
            _shiftTarget.Enter += delegate { _shiftToPoint.Checked = true; };

            AddLabel(_shiftPage, "小数位数", 300);
            _shiftDecimals = new NumericUpDown
            {
                Location = new Point(128, 296),
                Width = 80,
                Minimum = 0,
                Maximum = CoordinateConversionService.MaxOutputDecimals,
                Value = PrecisionPreferenceStore.LoadWaypointShiftDecimals(),
                BackColor = Field,
                ForeColor = TextColor
            };
            _shiftDecimals.ValueChanged += delegate
            {
                try { PrecisionPreferenceStore.SaveWaypointShiftDecimals((int)_shiftDecimals.Value); } catch { }
            };
            _shiftPage.Controls.Add(_shiftDecimals);

            Button shift = MakeFlatButton("执行平移", Color.FromArgb(29, 99, 134), Color.White);
            shift.SetBounds(13, 336, 140, 32);
            shift.Click += delegate { ExecuteShift(); };
            Button shiftRefresh = MakeFlatButton("刷新航点", Field, TextColor);
            shiftRefresh.SetBounds(161, 336, 100, 32);
            shiftRefresh.Click += delegate { RefreshPoints(); };
            Button shiftWindow = MakeFlatButton("平移窗口（单点平移等）…", Field, TextColor);
            shiftWindow.SetBounds(13, 376, 248, 30);
            shiftWindow.Click += delegate
            {
                if (!EnsureAccess()) return;
                WaypointShiftDialog.ShowToolWindow();
            };
            _shiftPage.Controls.Add(shift);
            _shiftPage.Controls.Add(shiftRefresh);
            _shiftPage.Controls.Add(shiftWindow);
            _shiftStatus = AddHint(_shiftPage, "整条任务（含 H 点）刚体平移，航点之间的距离和方位保持不变；完成后可撤回。", 416);

            // The Fill pages are added before the Top bars so the bars dock first.
            Controls.Add(_rotatePage);
            Controls.Add(_shiftPage);
            Controls.Add(tabs);
            Controls.Add(header);
            SelectPage(WaypointPlanningPage.Rotate);
        }

        internal WaypointPlanningPage CurrentPage
        {
            get { return _currentPage; }
        }

        internal void Configure(Func<IWin32Window, Boolean> accessGate, Action<Int32, Int32, String, Int32> rotateExecutor)
        {
            // Null keeps the previous delegate, as in TakeoffLandingPlanningPanel.Configure.
            if (accessGate != null) _accessGate = accessGate;
            if (rotateExecutor != null) _rotateExecutor = rotateExecutor;
        }

        /// <summary>
        /// Shows the rotate or the shift page and re-reads the mission's points. The take-off and
        /// landing page lives in its own left panel, so it is not shown here.
        /// </summary>
        internal void SelectPage(WaypointPlanningPage page)
        {
            if (page == WaypointPlanningPage.TakeoffLanding) return;
            _currentPage = page;
            bool rotate = page == WaypointPlanningPage.Rotate;
            _title.Text = rotate ? "旋转工具" : "平移工具";
            _rotatePage.Visible = rotate;
            _shiftPage.Visible = !rotate;
            _tabRotate.BackColor = rotate ? Color.FromArgb(29, 99, 134) : Field;
            _tabShift.BackColor = rotate ? Field : Color.FromArgb(29, 99, 134);
            RefreshPoints();
        }

        internal void PrepareForHostShutdown()
        {
            CloseRequested = null;
        }

        private Boolean EnsureAccess()
        {
            // Same rule as TakeoffLandingPlanningPanel: no gate allows, a throwing gate refuses.
            try { return _accessGate == null || _accessGate((IWin32Window)FindForm() ?? this); }
            catch { return false; }
        }

        private void ExecuteRotate()
        {
            if (!EnsureAccess()) return;
            PointItem start = _rotateStart.SelectedItem as PointItem;
            PointItem end = _rotateEnd.SelectedItem as PointItem;
            PointItem pivot = _rotatePivot.SelectedItem as PointItem;
            if (start == null || end == null || pivot == null)
            {
                MessageBox.Show(FindForm(), "请先选择参考线的起点、终点和旋转基点。", "旋转工具", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                if (_rotateExecutor != null) _rotateExecutor(start.Key, end.Key, _rotateAngle.Text, pivot.Key);
            }
            catch (Exception ex)
            {
                try { SaBinaryBlackBoxLog.RecordException("RotatePanel", "Execute.Exception", ex); } catch { }
                MessageBox.Show(FindForm(), "旋转失败：\r\n" + ex.Message, "旋转工具", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            RefreshPoints();
        }

        /// <summary>
        /// Point 0 is Home, n the nth geographic row. The shift service checks the input, shows
        /// its own errors and writes nothing when it returns false.
        /// </summary>
        private void ExecuteShift()
        {
            if (!EnsureAccess()) return;
            PointItem basePoint = _shiftBase.SelectedItem as PointItem;
            if (basePoint == null)
            {
                MessageBox.Show(FindForm(), "请先选择基准点。", "平移工具", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            IWin32Window owner = FindForm();
            int decimals = (int)_shiftDecimals.Value;
            bool done;
            try
            {
                if (_shiftToCoordinate.Checked)
                {
                    decimal lat, lon;
                    string latText, lonText, error;
                    if (!CoordinateConversionService.TryParseMixedCoordinate("纬度", _shiftLat.Text, null, null, null, decimals, false, out lat, out latText, out error) ||
                        !CoordinateConversionService.TryParseMixedCoordinate("经度", _shiftLon.Text, null, null, null, decimals, false, out lon, out lonText, out error))
                    {
                        MessageBox.Show(owner, error ?? "坐标格式不正确。", "平移工具", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    done = WaypointShiftService.TryShiftMissionFromPointNoToTarget(basePoint.Key, lat, lon, decimals, owner);
                }
                else if (_shiftByBearing.Checked)
                {
                    done = WaypointShiftService.TryShiftMissionFromPointNoByBearingAndDistanceText(basePoint.Key, _shiftBearing.Text, _shiftDistance.Text, decimals, owner);
                }
                else
                {
                    PointItem target = _shiftTarget.SelectedItem as PointItem;
                    if (target == null)
                    {
                        MessageBox.Show(owner, "请先选择目标点。", "平移工具", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    done = WaypointShiftService.TryShiftMissionBaseToPointNo(basePoint.Key, target.Key, decimals, owner);
                }
            }
            catch (Exception ex)
            {
                try { SaBinaryBlackBoxLog.RecordException("ShiftPanel", "Execute.Exception", ex); } catch { }
                MessageBox.Show(owner, "平移失败：\r\n" + ex.Message, "平移工具", MessageBoxButtons.OK, MessageBoxIcon.Error);
                done = false;
            }
            _shiftStatus.Text = done ? "平移完成，可撤回。" : "平移未执行，任务保持不变。";
            RefreshPoints();
        }

        /// <summary>
        /// Rotation keys are Home (-1) and the grid's row ordinals from 1; shift keys are Home (0)
        /// and the geographic rows as WaypointNativeBuffer numbers them. The selections are kept
        /// where the same key still exists.
        /// </summary>
        private void RefreshPoints()
        {
            FlightPlanner planner = MissionPlanner.MainV2.instance == null ? null : MissionPlanner.MainV2.instance.FlightPlanner;
            DataGridView grid = planner == null ? null : planner.Commands;

            List<PointItem> rotatePoints = new List<PointItem> { new PointItem(-1, "H (Home)") };
            List<PointItem> shiftPoints = new List<PointItem> { new PointItem(0, "H (Home)") };
            if (grid != null && !grid.IsDisposed)
            {
                int ordinal = 1;
                int colCommand = grid.Columns.Contains("Command") ? grid.Columns["Command"].Index : -1;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.IsNewRow) continue;
                    object command = colCommand >= 0 ? row.Cells[colCommand].Value : null;
                    rotatePoints.Add(new PointItem(ordinal, "航点 " + ordinal.ToString(CultureInfo.InvariantCulture) + (command == null ? string.Empty : "  " + command)));
                    ordinal++;
                }
                try
                {
                    WaypointNativeBuffer.NativeHeader header;
                    WaypointNativeBuffer.NativeWaypoint[] waypoints;
                    using (WaypointNativeBuffer buffer = new WaypointNativeBuffer())
                    {
                        buffer.SyncFromGrid(grid, 0, 0, 0, 0, null, null, null);
                        buffer.GetManagedSnapshot(out header, out waypoints);
                    }
                    foreach (WaypointNativeBuffer.NativeWaypoint w in waypoints ?? new WaypointNativeBuffer.NativeWaypoint[0])
                        if (w.IsHome == 0)
                            shiftPoints.Add(new PointItem(w.Index, "航点 " + w.Index.ToString(CultureInfo.InvariantCulture)));
                }
                catch (Exception ex)
                {
                    _shiftStatus.Text = "读取航点失败：" + ex.Message;
                }
            }

            Fill(_rotateStart, rotatePoints, 1);
            Fill(_rotateEnd, rotatePoints, 2);
            Fill(_rotatePivot, rotatePoints, 0);
            Fill(_shiftBase, shiftPoints, 0);
            Fill(_shiftTarget, shiftPoints, 1);
        }

        private static void Fill(ComboBox combo, List<PointItem> points, int defaultIndex)
        {
            PointItem previous = combo.SelectedItem as PointItem;
            combo.BeginUpdate();
            combo.Items.Clear();
            foreach (PointItem p in points) combo.Items.Add(p);
            combo.EndUpdate();
            int index = previous == null ? -1 : points.FindIndex(p => p.Key == previous.Key);
            if (index < 0) index = Math.Min(defaultIndex, points.Count - 1);
            combo.SelectedIndex = index;
        }

        private static Button MakeFlatButton(string text, Color back, Color fore)
        {
            Button button = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = fore, TabStop = true };
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        private static void AddLabel(Control page, string text, int y)
        {
            page.Controls.Add(new Label { Text = text, Location = new Point(13, y + 4), Size = new Size(112, 22), ForeColor = SubText, BackColor = Back });
        }

        private static ComboBox AddCombo(Control page, string caption, int y)
        {
            AddLabel(page, caption, y);
            ComboBox combo = new ComboBox
            {
                Location = new Point(128, y),
                Width = 180,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Field,
                ForeColor = TextColor
            };
            page.Controls.Add(combo);
            return combo;
        }

        private static TextBox AddBox(Control page, string caption, int y)
        {
            AddLabel(page, caption, y);
            TextBox box = new TextBox
            {
                Location = new Point(128, y),
                Width = 180,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Field,
                ForeColor = TextColor
            };
            page.Controls.Add(box);
            return box;
        }

        private static RadioButton AddRadio(Control page, string text, int y, bool isChecked)
        {
            RadioButton radio = new RadioButton { Text = text, Location = new Point(13, y), AutoSize = true, Checked = isChecked, ForeColor = TextColor, BackColor = Back };
            page.Controls.Add(radio);
            return radio;
        }

        private static Label AddHint(Control page, string text, int y)
        {
            Label hint = new Label
            {
                Text = text,
                Location = new Point(13, y),
                Size = new Size(295, 64),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = SubText,
                BackColor = Back
            };
            page.Controls.Add(hint);
            return hint;
        }

        private sealed class PointItem
        {
            internal readonly int Key;
            private readonly string _text;

            internal PointItem(int key, string text)
            {
                Key = key;
                _text = text;
            }

            public override string ToString()
            {
                return _text;
            }
        }

        /// <summary>
        /// 起降航线工作区的主体：嵌入旧版起降航线生成器（生成 / 删除起飞与降落航线）；
        /// “指定模式”在同一位置换成指定模式表单，其预览画在 Flight Plan 地图上，
        /// T/L 点可拖动（TakeoffLandingMapPreviewTransaction）。
        /// </summary>
        internal sealed class TakeoffLandingSection : UserControl
        {
            private readonly Func<IWin32Window, Boolean> _ensureAccess;
            private readonly LandingPointGeneratorForm _generator;
            private readonly Control _generatorView;
            private readonly Button _back;
            private TakeoffLandingMathParameterForm _mode2;
            private Control _mode2View;
            private TakeoffLandingMapPreviewTransaction _preview;

            internal TakeoffLandingSection(Func<IWin32Window, Boolean> ensureAccess)
            {
                _ensureAccess = ensureAccess;
                BackColor = Back;
                ForeColor = TextColor;
                _generator = new LandingPointGeneratorForm();
                _generatorView = _generator.DetachUiForEmbeddedHost(OpenMode2);
                Controls.Add(_generatorView);
                // 嵌入的生成器和指定模式表单隐藏了自己的删除与关闭按钮，由这一行代替；
                // 它在 Fill 视图之后加入，所以先停靠。
                Panel bar = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Back };
                Button deleteTakeoff = MakeFlatButton("删除起飞", Field, TextColor);
                deleteTakeoff.SetBounds(13, 6, 90, 28);
                deleteTakeoff.Click += delegate { DeleteRoute(true); };
                Button deleteLanding = MakeFlatButton("删除降落", Field, TextColor);
                deleteLanding.SetBounds(107, 6, 90, 28);
                deleteLanding.Click += delegate { DeleteRoute(false); };
                _back = MakeFlatButton("返回", Field, TextColor);
                _back.SetBounds(201, 6, 70, 28);
                _back.Visible = false;
                _back.Click += delegate { CloseMode2(); };
                bar.Controls.Add(deleteTakeoff);
                bar.Controls.Add(deleteLanding);
                bar.Controls.Add(_back);
                Controls.Add(bar);
            }

            private void DeleteRoute(Boolean isTakeoff)
            {
                if (TakeoffLandingRouteDeleteAction.TryDelete(isTakeoff, FindForm(), _ensureAccess))
                    TakeoffLandingRouteDeleteAction.NotifyUi();
            }

            /// <summary>
            /// "指定模式" replaces the generator in place. The form is made once and kept, so its
            /// inputs survive switching back and forth.
            /// </summary>
            private void OpenMode2()
            {
                if (_ensureAccess != null && !_ensureAccess(FindForm())) return;
                if (_mode2 == null || _mode2.IsDisposed)
                {
                    if (_preview == null) _preview = new TakeoffLandingMapPreviewTransaction();
                    _mode2 = _generator.CreateEmbeddedMathMode2Form();
                    _mode2View = _mode2.DetachUiForEmbeddedHost(
                        CloseMode2,
                        preview => _preview.Show(preview),
                        () => _preview.Clear(),
                        () => _preview.ResetEdits(),
                        operation => _preview.MarkWritten(operation));
                    Controls.Add(_mode2View);
                }
                _generatorView.Visible = false;
                _mode2View.Visible = true;
                _mode2View.BringToFront();
                _back.Visible = true;
                _preview.SetVisible(true);
            }

            private void CloseMode2()
            {
                if (_mode2 != null) _mode2.CancelEmbeddedPreview();
                if (_mode2View != null) _mode2View.Visible = false;
                _generatorView.Visible = true;
                _generatorView.BringToFront();
                _back.Visible = false;
            }

            /// <summary>Called when the panel is shown again: the map preview comes back with it.</summary>
            internal void RefreshMissionState()
            {
                if (_preview != null && _mode2View != null && _mode2View.Visible) _preview.SetVisible(true);
            }

            /// <summary>The panel is hidden: a running calculation stops and the map preview is cleared.</summary>
            internal void Deactivate()
            {
                if (_mode2 != null && !_mode2.IsDisposed) _mode2.CancelEmbeddedPreview();
                if (_preview != null) _preview.Clear();
            }

            internal void PrepareForHostShutdown()
            {
                Deactivate();
                if (_preview != null) _preview.Dispose();
            }

            protected override void Dispose(Boolean disposing)
            {
                if (disposing)
                {
                    try { if (_preview != null) _preview.Dispose(); } catch { }
                    try { if (_mode2 != null) _mode2.Dispose(); } catch { }
                    try { _generator.Dispose(); } catch { }
                }
                base.Dispose(disposing);
            }
        }
    }
}
