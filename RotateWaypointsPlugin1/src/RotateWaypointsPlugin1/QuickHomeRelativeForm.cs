using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// 起飞点设置：把 H 点放到某个航点上、放到指定坐标，或放到某个航点的方位角 + 距离处。
    /// The writes, their checks, messages and the native undo checkpoint are HomePointResetTool's;
    /// this window collects the input and records each Home move with QuickHomeRelativeUndoBroker
    /// as one 撤回/重做 step. One window is kept and reused.
    /// </summary>
    internal sealed class QuickHomeRelativeForm : Form
    {
        private static QuickHomeRelativeForm _instance;

        private readonly RadioButton _modeWaypoint;
        private readonly RadioButton _modeCoordinates;
        private readonly RadioButton _modeRelative;
        private readonly NumericUpDown _waypoint;
        private readonly TextBox _lat;
        private readonly TextBox _lon;
        private readonly NumericUpDown _relativeWaypoint;
        private readonly TextBox _bearing;
        private readonly TextBox _distance;
        private readonly NumericUpDown _decimals;
        private readonly Label _status;

        internal QuickHomeRelativeForm()
        {
            Text = "起飞点设置";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 330);
            Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Regular);

            _modeWaypoint = AddMode("modeWaypoint", "H 点放到航点上", 14, true);
            AddLabel("航点序号", 36, 44);
            _waypoint = AddNumber("waypoint", 120, 40, 1, 100000, 1);

            _modeCoordinates = AddMode("modeCoordinates", "H 点放到指定坐标（只填一项时另一项保持不变）", 80, false);
            AddLabel("纬度", 36, 110);
            _lat = AddBox("lat", 80, 106, 140);
            AddLabel("经度", 240, 110);
            _lon = AddBox("lon", 300, 106, 146);

            _modeRelative = AddMode("modeRelative", "H 点放到航点的方位角 + 距离处", 146, false);
            AddLabel("航点序号", 36, 176);
            _relativeWaypoint = AddNumber("relativeWaypoint", 120, 172, 1, 100000, 1);
            AddLabel("方位角 °", 240, 176);
            _bearing = AddBox("bearing", 300, 172, 146);
            AddLabel("距离 m", 240, 208);
            _distance = AddBox("distance", 300, 204, 146);

            AddLabel("小数位数", 14, 248);
            _decimals = AddNumber("decimals", 120, 244, 0, 12, 7);

            Button apply = new Button { Name = "applyButton", Text = "设置起飞点", Location = new Point(330, 240), Size = new Size(116, 32) };
            apply.Click += delegate { ApplyHome(); };
            Controls.Add(apply);
            AcceptButton = apply;

            _status = new Label
            {
                Name = "statusLabel",
                AutoSize = false,
                Location = new Point(14, 284),
                Size = new Size(432, 40),
                ForeColor = SystemColors.GrayText,
                Text = "写入前会记录撤回快照，可撤回恢复原起飞点。"
            };
            Controls.Add(_status);

            // Typing into a mode's fields selects that mode.
            _waypoint.ValueChanged += delegate { _modeWaypoint.Checked = true; };
            _lat.TextChanged += delegate { _modeCoordinates.Checked = true; };
            _lon.TextChanged += delegate { _modeCoordinates.Checked = true; };
            _relativeWaypoint.ValueChanged += delegate { _modeRelative.Checked = true; };
            _bearing.TextChanged += delegate { _modeRelative.Checked = true; };
            _distance.TextChanged += delegate { _modeRelative.Checked = true; };
        }

        /// <summary>
        /// Opens the window, or brings the open one forward. A waypoint above 0 is put into
        /// both waypoint boxes, and a distance above 0 selects the bearing-and-distance mode.
        /// </summary>
        internal static Form ShowModelessOrActivate(Form owner, int waypointIndex, decimal distanceMeters, int bearingDegrees)
        {
            QuickHomeRelativeForm form = _instance;
            if (form == null || form.IsDisposed)
            {
                form = new QuickHomeRelativeForm();
                form.FormClosed += delegate { if (ReferenceEquals(_instance, form)) _instance = null; };
                _instance = form;
            }
            form.Prefill(waypointIndex, distanceMeters, bearingDegrees);
            if (!form.Visible)
            {
                if (owner != null && !owner.IsDisposed && !ReferenceEquals(owner, form)) form.Show(owner);
                else form.Show();
            }
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            try { form.Activate(); } catch { }
            return form;
        }

        private void Prefill(int waypointIndex, decimal distanceMeters, int bearingDegrees)
        {
            if (waypointIndex <= 0) return;
            _relativeWaypoint.Value = Math.Min(_relativeWaypoint.Maximum, waypointIndex);
            _waypoint.Value = Math.Min(_waypoint.Maximum, waypointIndex);
            if (distanceMeters > 0m)
            {
                _distance.Text = distanceMeters.ToString(CultureInfo.InvariantCulture);
                _bearing.Text = bearingDegrees.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Runs the selected mode through HomePointResetTool, which checks the input, records
        /// the native undo checkpoint, writes Home and reports any failure itself; a successful
        /// write is then registered on the shared undo engine, so 撤回 puts the old Home back.
        /// </summary>
        internal bool ApplyHome()
        {
            double oldLat, oldLon, oldAlt, newLat, newLon, newAlt;
            bool hadHome = QuickHomeRelativeUndoBroker.TryCaptureCurrentHome(out oldLat, out oldLon, out oldAlt);
            if (!WriteHome()) return false;
            if (hadHome && QuickHomeRelativeUndoBroker.TryCaptureCurrentHome(out newLat, out newLon, out newAlt))
                QuickHomeRelativeUndoBroker.RegisterMoveHomeStep(oldLat, oldLon, oldAlt, newLat, newLon, newAlt);
            return true;
        }

        private bool WriteHome()
        {
            int decimals = (int)_decimals.Value;
            if (_modeWaypoint.Checked)
                return HomePointResetTool.SetHomeFromWaypointIndex((int)_waypoint.Value, decimals, this, _status);

            if (_modeCoordinates.Checked)
            {
                double? lat, lon;
                if (!TryReadOptional(_lat, "纬度", out lat) || !TryReadOptional(_lon, "经度", out lon)) return false;
                return HomePointResetTool.SetHomeFromCoordinates(lat, lon, decimals, this, _status);
            }

            double bearing, distance;
            if (!TryReadNumber(_bearing, out bearing))
            {
                MessageBox.Show(this, "请输入有效的方位角（度）。", "起飞点设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!TryReadNumber(_distance, out distance))
            {
                MessageBox.Show(this, "请输入有效的距离（米）。", "起飞点设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return HomePointResetTool.MoveHomeRelativeFromWaypointIndex((int)_relativeWaypoint.Value, distance, bearing, decimals, this, _status);
        }

        private bool TryReadOptional(TextBox box, string name, out double? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(box.Text)) return true;
            double parsed;
            if (!TryReadNumber(box, out parsed))
            {
                MessageBox.Show(this, name + "格式不正确，请输入十进制度。", "起飞点设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            value = parsed;
            return true;
        }

        private static bool TryReadNumber(TextBox box, out double value)
        {
            // A comma typed as the decimal separator is accepted.
            string text = (box.Text ?? string.Empty).Trim().Replace('，', '.').Replace(',', '.');
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private RadioButton AddMode(string name, string text, int y, bool isChecked)
        {
            RadioButton radio = new RadioButton { Name = name, Text = text, Location = new Point(14, y), AutoSize = true, Checked = isChecked };
            Controls.Add(radio);
            return radio;
        }

        private void AddLabel(string text, int x, int y)
        {
            Controls.Add(new Label { Text = text, Location = new Point(x, y), AutoSize = true });
        }

        private TextBox AddBox(string name, int x, int y, int width)
        {
            TextBox box = new TextBox { Name = name, Location = new Point(x, y), Width = width };
            Controls.Add(box);
            return box;
        }

        private NumericUpDown AddNumber(string name, int x, int y, int min, int max, int value)
        {
            NumericUpDown number = new NumericUpDown { Name = name, Location = new Point(x, y), Width = 90, Minimum = min, Maximum = max, Value = value };
            Controls.Add(number);
            return number;
        }
    }
}
