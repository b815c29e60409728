/*
 * A modal WinForms dialog that rigidly shifts a box-selected set of waypoints, with Home allowed
 * in the set, using one of three modes: a target latitude/longitude, a bearing and distance, or
 * another point's position. Each mode moves the same base point chosen from the selection. Every
 * button handler follows the same order: read and clamp the decimal count, confirm when it is
 * high, resolve the base point, parse that mode's inputs, then hand the distinct selected point
 * numbers to WaypointShiftService. A true result shows a success message and closes the dialog
 * with OK. A false result leaves it open so the user can retry. The decimal count is written to
 * PrecisionPreferenceStore whenever it is read, when its box loses focus, and when the form
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Immutable snapshot of one waypoint or Home, used both as the shift input and as the display
    /// item in the combo boxes.
    /// </summary>
    public sealed class BoxSelectedWaypointInfo
    {
        public int PointNo { get; private set; }
        public int RowIndex { get; private set; }
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public string Label { get; private set; }

        public BoxSelectedWaypointInfo(int pointNo, int rowIndex, double latitude, double longitude, string label)
        {
            PointNo = pointNo;
            RowIndex = rowIndex;
            Latitude = latitude;
            Longitude = longitude;
            // A blank label is replaced by a default built from the point number, for example 0
            // gives "Home" and 7 gives "WP7".
            Label = string.IsNullOrWhiteSpace(label) ? (pointNo == 0 ? "Home" : "WP" + pointNo.ToString(CultureInfo.InvariantCulture)) : label;
        }

        public override string ToString()
        {
            // Combo boxes display items through this text, with coordinates always shown at 12
            // fixed decimals in invariant culture.
            return Label + "  [" + Latitude.ToString("F12", CultureInfo.InvariantCulture) + ", " + Longitude.ToString("F12", CultureInfo.InvariantCulture) + "]";
        }
    }

    public sealed class BoxSelectedWaypointShiftDialog : Form
    {
        /// <summary>
        /// Null entries are removed and the list is sorted by PointNo; duplicate point numbers are
        /// kept here and only collapsed in SelectedPointNos.
        /// </summary>
        private readonly List<BoxSelectedWaypointInfo> _selected;
        /// <summary>
        /// Holds one entry per PointNo, keeping the first occurrence seen, so the mode C target
        /// list has no duplicates.
        /// </summary>
        private readonly List<BoxSelectedWaypointInfo> _targets;
        private ComboBox _cboBase;
        private ComboBox _cboTargetPoint;
        private TextBox _txtDecimals;
        private CheckBox _chkRound;
        private TextBox _txtLatDec;
        private TextBox _txtLonDec;
        private TextBox _txtLatDeg;
        private TextBox _txtLatMin;
        private TextBox _txtLatSec;
        private TextBox _txtLonDeg;
        private TextBox _txtLonMin;
        private TextBox _txtLonSec;
        private TextBox _txtBearing;
        private TextBox _txtDistance;
        private Label _lblSelected;

        private const int DefaultHighPrecisionDecimals = 13;
        private const int MaxHighPrecisionDecimals = 100;
        /// <summary>
        /// Decimal counts above this value trigger a Yes/No confirmation before any shift runs.
        /// </summary>
        private const int MpRecommendedMaxShiftDecimals = 13;

        public BoxSelectedWaypointShiftDialog(IEnumerable<BoxSelectedWaypointInfo> selected, IEnumerable<BoxSelectedWaypointInfo> targets)
        {
            _selected = (selected ?? Enumerable.Empty<BoxSelectedWaypointInfo>()).Where(x => x != null).OrderBy(x => x.PointNo).ToList();
            _targets = (targets ?? Enumerable.Empty<BoxSelectedWaypointInfo>()).Where(x => x != null).GroupBy(x => x.PointNo).Select(g => g.First()).OrderBy(x => x.PointNo).ToList();
            // The emptiness check runs after nulls are filtered, so a sequence that holds only
            // nulls is also rejected, and no controls are built in that case.
            if (_selected.Count == 0) throw new ArgumentException("selected is empty", "selected");

            // Controls must exist before BindData, because BindData writes to the label and the
            // combo boxes.
            InitializeComponent();
            BindData();
        }

        /// <summary>
        /// Lays the controls out top to bottom with a running y offset. The decimals box is
        /// prefilled from the stored preference, and leaving it saves the clamped value. Each of
        /// the three group boxes has its own button, wired to the matching handler. The close
        /// button is also the CancelButton, so Esc closes the dialog with a Cancel result.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "框选航点刚体平移";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            ClientSize = new Size(760, 565);

            const int margin = 18;
            int y = 14;
            const int labelWidth = 96;
            const int rowHeight = 27;
            const int gap = 8;
            int contentW = ClientSize.Width - margin * 2;

            _lblSelected = new Label { Location = new Point(margin, y), Size = new Size(contentW, 28), TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(_lblSelected);
            y += 36;

            Controls.Add(new Label { Text = "基点", Location = new Point(margin, y), Size = new Size(labelWidth, rowHeight), TextAlign = ContentAlignment.MiddleLeft });
            _cboBase = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(margin + labelWidth, y), Size = new Size(contentW - labelWidth, rowHeight) };
            Controls.Add(_cboBase);
            y += rowHeight + gap;

            Controls.Add(new Label { Text = "保留", Location = new Point(margin, y), Size = new Size(labelWidth, rowHeight), TextAlign = ContentAlignment.MiddleLeft });
            _txtDecimals = new TextBox { Location = new Point(margin + labelWidth, y), Size = new Size(82, rowHeight), Text = PrecisionPreferenceStore.LoadWaypointShiftDecimals().ToString(CultureInfo.InvariantCulture) };
            _txtDecimals.Leave += delegate { PrecisionPreferenceStore.SaveWaypointShiftDecimals(GetDecimals()); };
            Controls.Add(_txtDecimals);
            Controls.Add(new Label { Text = "位数", Location = new Point(margin + labelWidth + 90, y), Size = new Size(70, rowHeight), TextAlign = ContentAlignment.MiddleLeft });
            _chkRound = new CheckBox { Text = "基准点四舍五入", Location = new Point(margin + labelWidth + 170, y + 2), Size = new Size(380, rowHeight) };
            Controls.Add(_chkRound);
            y += rowHeight + 14;

            var gb1 = new GroupBox { Text = "模式 A：基点 → 目标经纬度", Location = new Point(margin, y), Size = new Size(contentW, 186) };
            Controls.Add(gb1);
            int px = 18;
            int py = 30;
            const int valueW = 210;
            const int rightLabel = 386;
            const int rightValue = 490;
            gb1.Controls.Add(new Label { Text = "纬度(十进制)", Location = new Point(px, py), Size = new Size(labelWidth, rowHeight), TextAlign = ContentAlignment.MiddleLeft });
            _txtLatDec = new TextBox { Location = new Point(px + labelWidth, py), Size = new Size(valueW, rowHeight) };
            gb1.Controls.Add(_txtLatDec);
            gb1.Controls.Add(new Label { Text = "经度(十进制)", Location = new Point(rightLabel, py), Size = new Size(labelWidth, rowHeight), TextAlign = ContentAlignment.MiddleLeft });
            _txtLonDec = new TextBox { Location = new Point(rightValue, py), Size = new Size(valueW, rowHeight) };
            gb1.Controls.Add(_txtLonDec);
            py += rowHeight + gap;
            gb1.Controls.Add(new Label { Text = "纬度(DMS)", Location = new Point(px, py), Size = new Size(labelWidth, rowHeight), TextAlign = ContentAlignment.MiddleLeft });
            _txtLatDeg = MakeDmsBox(gb1, px + labelWidth, py, "°");
            _txtLatMin = MakeDmsBox(gb1, px + labelWidth + 88, py, "′");
            _txtLatSec = MakeDmsBox(gb1, px + labelWidth + 176, py, "″");
            py += rowHeight + gap;
            gb1.Controls.Add(new Label { Text = "经度(DMS)", Location = new Point(px, py), Size = new Size(labelWidth, rowHeight), TextAlign = ContentAlignment.MiddleLeft });
            _txtLonDeg = MakeDmsBox(gb1, px + labelWidth, py, "°");
            _txtLonMin = MakeDmsBox(gb1, px + labelWidth + 88, py, "′");
            _txtLonSec = MakeDmsBox(gb1, px + labelWidth + 176, py, "″");
            var help = new Label { Text = "说明：纬/经可分别用十进制度或 DMS；DMS 的度/分/秒均按输入的精确十进制值参与“|度| + 分/60 + 秒/3600”换算，度字段负号作用于整个角；同一坐标两种都填时必须一致。", Location = new Point(px, 128), Size = new Size(500, 40), TextAlign = ContentAlignment.MiddleLeft };
            gb1.Controls.Add(help);
            var btnA = new Button { Text = "按目标经纬度平移", Location = new Point(542, 134), Size = new Size(165, 32) };
            btnA.Click += OnCoordinateShiftClick;
            gb1.Controls.Add(btnA);
            y += gb1.Height + 10;

            var gb2 = new GroupBox { Text = "模式 B：基点 + 方位角 + 距离", Location = new Point(margin, y), Size = new Size(contentW, 84) };
            Controls.Add(gb2);
            gb2.Controls.Add(new Label { Text = "方位角(度)", Location = new Point(px, 34), Size = new Size(labelWidth, rowHeight), TextAlign = ContentAlignment.MiddleLeft });
            _txtBearing = new TextBox { Location = new Point(px + labelWidth, 34), Size = new Size(150, rowHeight) };
            gb2.Controls.Add(_txtBearing);
            gb2.Controls.Add(new Label { Text = "距离(米)", Location = new Point(310, 34), Size = new Size(80, rowHeight), TextAlign = ContentAlignment.MiddleLeft });
            _txtDistance = new TextBox { Location = new Point(390, 34), Size = new Size(130, rowHeight) };
            gb2.Controls.Add(_txtDistance);
            var btnB = new Button { Text = "按方位角距离平移", Location = new Point(542, 31), Size = new Size(165, 32) };
            btnB.Click += OnBearingShiftClick;
            gb2.Controls.Add(btnB);
            y += gb2.Height + 10;

            var gb3 = new GroupBox { Text = "模式 C：基点 → 指定航点 / Home", Location = new Point(margin, y), Size = new Size(contentW, 88) };
            Controls.Add(gb3);
            gb3.Controls.Add(new Label { Text = "目标点", Location = new Point(px, 34), Size = new Size(labelWidth, rowHeight), TextAlign = ContentAlignment.MiddleLeft });
            _cboTargetPoint = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(px + labelWidth, 34), Size = new Size(405, rowHeight) };
            gb3.Controls.Add(_cboTargetPoint);
            var btnC = new Button { Text = "按指定点平移", Location = new Point(542, 31), Size = new Size(165, 32) };
            btnC.Click += OnTargetPointShiftClick;
            gb3.Controls.Add(btnC);

            var btnClose = new Button { Text = "关闭", DialogResult = DialogResult.Cancel };
            btnClose.Location = new Point(ClientSize.Width - 110, ClientSize.Height - 40);
            btnClose.Size = new Size(90, 28);
            Controls.Add(btnClose);
            CancelButton = btnClose;
        }

        /// <summary>
        /// Adds one narrow DMS entry box plus its unit label to the parent and returns the box;
        /// callers place each of the three boxes 88 pixels apart.
        /// </summary>
        private static TextBox MakeDmsBox(Control parent, int x, int y, string suffix)
        {
            var txt = new TextBox { Location = new Point(x, y), Size = new Size(62, 27) };
            parent.Controls.Add(txt);
            parent.Controls.Add(new Label { Text = suffix, Location = new Point(x + 64, y), Size = new Size(16, 27), TextAlign = ContentAlignment.MiddleLeft });
            return txt;
        }

        private void BindData()
        {
            // homeCount is only ever 0 or 1. missionCount counts entries with PointNo > 0, so a
            // duplicated point number is counted twice.
            int homeCount = _selected.Any(x => x.PointNo == 0) ? 1 : 0;
            int missionCount = _selected.Count(x => x.PointNo > 0);
            _lblSelected.Text = "已框选 " + missionCount.ToString(CultureInfo.InvariantCulture) + " 个航点" + (homeCount > 0 ? "，包含 Home。" : "。") + " 只移动框选对象，未框选对象不会被移动或重写。";
            _cboBase.DataSource = _selected.ToList();
            // When no targets were supplied, the selection itself becomes the mode C target list.
            // Each DataSource gets its own copy of the list, so the two combos do not share a
            // selection.
            _cboTargetPoint.DataSource = (_targets.Count > 0 ? _targets : _selected).ToList();
            if (_cboBase.Items.Count > 0) _cboBase.SelectedIndex = 0;
            if (_cboTargetPoint.Items.Count > 0) _cboTargetPoint.SelectedIndex = 0;
        }

        private IEnumerable<int> SelectedPointNos()
        {
            // Duplicates are removed here, so the service receives each selected point number
            // once.
            return _selected.Select(x => x.PointNo).Distinct().ToArray();
        }

        private bool TryGetBasePointNo(out int basePointNo)
        {
            // -1 is returned alongside false when nothing is selected.
            basePointNo = -1;
            var item = _cboBase.SelectedItem as BoxSelectedWaypointInfo;
            if (item == null) return false;
            basePointNo = item.PointNo;
            return true;
        }

        private void OnCoordinateShiftClick(object sender, EventArgs e)
        {
            // The logging scope wraps the whole attempt, including early returns for invalid
            // input, and is disposed on every exit path.
            using (SaBinaryBlackBoxLog.BeginOperation("BoxWaypointShift", "CoordinateShift", new object[] { "selectedCount", _selected == null ? 0 : _selected.Count }))
            {
            try
            {
                int decimals = GetDecimals();
                // Declining the precision prompt returns silently, without an error box.
                if (!ConfirmMpPrecisionRiskIfNeeded(decimals)) return;
                int basePointNo;
                if (!TryGetBasePointNo(out basePointNo))
                {
                    MessageBox.Show(this, "请选择框选集合中的基点。", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                bool roundOutput = UseRoundOutput();
                double lat, lon;
                string latText, lonText;
                // TryGetTargetLatLon shows its own error message, so a failure here only needs to
                // return.
                if (!TryGetTargetLatLon(decimals, roundOutput, out lat, out lon, out latText, out lonText)) return;
                // Both the parsed doubles and their normalized texts are passed to the service,
                // together with the decimal count and the rounding flag.
                if (WaypointShiftService.TryShiftSelectedMissionPointNosToTarget(SelectedPointNos(), basePointNo, lat, lon, latText, lonText, decimals, this, roundOutput))
                    SuccessAndClose();
            }
            catch (Exception ex)
            {
                // A failure while logging is swallowed, so the user still sees the original
                // exception message.
                try { SaBinaryBlackBoxLog.RecordException("BoxWaypointShift", "Operation.Exception", ex); } catch { }
                MessageBox.Show(this, "框选航点平移失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            }
        }

        private void OnBearingShiftClick(object sender, EventArgs e)
        {
            using (SaBinaryBlackBoxLog.BeginOperation("BoxWaypointShift", "BearingShift", new object[] { "selectedCount", _selected == null ? 0 : _selected.Count }))
            {
            try
            {
                int decimals = GetDecimals();
                if (!ConfirmMpPrecisionRiskIfNeeded(decimals)) return;
                int basePointNo;
                if (!TryGetBasePointNo(out basePointNo))
                {
                    MessageBox.Show(this, "请选择框选集合中的基点。", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                string bearingText;
                double bearing;
                string error;
                // The bearing and distance are parsed with different boolean flags; on failure the
                // returned error text is shown as is.
                if (!CoordinateConversionService.TryNormalizeFiniteScalarText("方位角", _txtBearing.Text, false, out bearingText, out bearing, out error))
                {
                    MessageBox.Show(this, error, "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                string distText;
                double dist;
                if (!CoordinateConversionService.TryNormalizeFiniteScalarText("距离", _txtDistance.Text, true, out distText, out dist, out error))
                {
                    MessageBox.Show(this, error, "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                // The service receives the normalized texts, not the parsed doubles.
                if (WaypointShiftService.TryShiftSelectedMissionPointNosByBearingAndDistanceText(SelectedPointNos(), basePointNo, bearingText, distText, decimals, this, UseRoundOutput()))
                    SuccessAndClose();
            }
            catch (Exception ex)
            {
                try { SaBinaryBlackBoxLog.RecordException("BoxWaypointShift", "Operation.Exception", ex); } catch { }
                MessageBox.Show(this, "框选航点平移失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            }
        }

        private void OnTargetPointShiftClick(object sender, EventArgs e)
        {
            using (SaBinaryBlackBoxLog.BeginOperation("BoxWaypointShift", "TargetPointShift", new object[] { "selectedCount", _selected == null ? 0 : _selected.Count }))
            {
            try
            {
                int decimals = GetDecimals();
                if (!ConfirmMpPrecisionRiskIfNeeded(decimals)) return;
                int basePointNo;
                if (!TryGetBasePointNo(out basePointNo))
                {
                    MessageBox.Show(this, "请选择框选集合中的基点。", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                // The target may be the base point itself or any other entry in the target list;
                // nothing here rejects that choice.
                var target = _cboTargetPoint.SelectedItem as BoxSelectedWaypointInfo;
                if (target == null)
                {
                    MessageBox.Show(this, "请选择目标点。", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                // Only the target's point number is passed, not its stored coordinates.
                if (WaypointShiftService.TryShiftSelectedMissionBaseToPointNo(SelectedPointNos(), basePointNo, target.PointNo, decimals, this, UseRoundOutput()))
                    SuccessAndClose();
            }
            catch (Exception ex)
            {
                try { SaBinaryBlackBoxLog.RecordException("BoxWaypointShift", "Operation.Exception", ex); } catch { }
                MessageBox.Show(this, "框选航点平移失败：\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            }
        }

        /// <summary>
        /// Runs only after the service reports success. Setting DialogResult to OK before Close
        /// lets the caller tell a completed shift from a plain close.
        /// </summary>
        private void SuccessAndClose()
        {
            MessageBox.Show(this, "框选航点刚体平移完成。", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }



        /// <summary>
        /// Returns a value clamped to 0..100 and persists it as a side effect of every call. For
        /// example, "abc" gives 13, "-5" gives 0 and "250" gives 100.
        /// </summary>
        private int GetDecimals()
        {
            int decimals;
            // A null box or empty text falls back to the default, just as unparsable text does.
            if (!int.TryParse((_txtDecimals == null ? string.Empty : (_txtDecimals.Text ?? string.Empty)).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out decimals))
                decimals = DefaultHighPrecisionDecimals;
            if (decimals < 0) decimals = 0;
            if (decimals > MaxHighPrecisionDecimals) decimals = MaxHighPrecisionDecimals;
            PrecisionPreferenceStore.SaveWaypointShiftDecimals(decimals);
            return decimals;
        }

        /// <summary>
        /// Saves the decimal count once more on close; any exception is swallowed so that closing
        /// is never interrupted.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try { PrecisionPreferenceStore.SaveWaypointShiftDecimals(GetDecimals()); } catch { }
            base.OnFormClosed(e);
        }
        /// <summary>
        /// For example, 13 returns true without a prompt, while 14 shows the warning and proceeds
        /// only if the user answers Yes.
        /// </summary>
        private bool ConfirmMpPrecisionRiskIfNeeded(int decimals)
        {
            if (decimals <= MpRecommendedMaxShiftDecimals) return true;
            return MessageBox.Show(
                this,
                "小数点保留位数大于MP内部允许最大值，本功能无法保证100%数学正确或平移成功。\r\n\r\n是否继续平移？",
                "平移精度提示",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        private bool UseRoundOutput()
        {
            return _chkRound != null && _chkRound.Checked;
        }

        /// <summary>
        /// Both latitude and longitude, in decimal and DMS form, are handed to
        /// CoordinateConversionService in one call with the decimal count and rounding flag. On
        /// failure its error text is shown and the out values keep the defaults set here.
        /// </summary>
        private bool TryGetTargetLatLon(int decimals, bool roundOutput, out double lat, out double lon, out string latText, out string lonText)
        {
            lat = 0;
            lon = 0;
            latText = null;
            lonText = null;
            string error;
            if (!CoordinateConversionService.TryParseShiftCoordinatePair(
                    _txtLatDec.Text, _txtLatDeg.Text, _txtLatMin.Text, _txtLatSec.Text,
                    _txtLonDec.Text, _txtLonDeg.Text, _txtLonMin.Text, _txtLonSec.Text,
                    decimals, roundOutput, out lat, out lon, out latText, out lonText, out error))
            {
                MessageBox.Show(this, error, "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            return true;
        }

        private static string NormalizeDecimalSeparator(string text)
        {
            string normalized = (text ?? string.Empty).Trim().Replace('，', '.');
            string sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (!string.IsNullOrEmpty(sep) && sep != ".") normalized = normalized.Replace(sep, ".");
            if (normalized.IndexOf('.') < 0 && normalized.IndexOf(',') >= 0) normalized = normalized.Replace(',', '.');
            return normalized;
        }
    }
}
