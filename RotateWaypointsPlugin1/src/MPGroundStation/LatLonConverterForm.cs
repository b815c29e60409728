using System;
using System.Drawing;
using System.Windows.Forms;
using RotateWaypointsPlugin1;

namespace MPGroundStation
{
    /// <summary>
    /// 坐标系转换：经纬度在十进制度与度分秒之间互相换算。
    /// 换算由 CoordinateConversionService 按字符串精确完成，不经过 double；
    /// 小数位数（0–100）保存在 PrecisionPreferenceStore。
    /// </summary>
    public class LatLonConverterForm : Form
    {
        /// <summary>
        /// Shared by every window. QuantumRevocationGuard clears it by name when the licence is
        /// revoked, so the next window checks the gate again.
        /// </summary>
        private static bool _unlocked = false;

        private readonly TextBox _latDecimal;
        private readonly TextBox _latDeg;
        private readonly TextBox _latMin;
        private readonly TextBox _latSec;
        private readonly TextBox _lonDecimal;
        private readonly TextBox _lonDeg;
        private readonly TextBox _lonMin;
        private readonly TextBox _lonSec;
        private readonly NumericUpDown _decimals;
        private readonly CheckBox _round;
        private readonly Label _status;

        public LatLonConverterForm()
        {
            Text = "坐标系转换";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowInTaskbar = false;
            ClientSize = new Size(640, 270);
            Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Regular);

            AddLabel("十进制度", 92, 12);
            AddLabel("度", 300, 12);
            AddLabel("分", 400, 12);
            AddLabel("秒", 500, 12);

            AddLabel("纬度", 16, 42);
            _latDecimal = AddBox("latDecimal", 92, 38, 200);
            _latDeg = AddBox("latDeg", 300, 38, 92);
            _latMin = AddBox("latMin", 400, 38, 92);
            _latSec = AddBox("latSec", 500, 38, 124);

            AddLabel("经度", 16, 78);
            _lonDecimal = AddBox("lonDecimal", 92, 74, 200);
            _lonDeg = AddBox("lonDeg", 300, 74, 92);
            _lonMin = AddBox("lonMin", 400, 74, 92);
            _lonSec = AddBox("lonSec", 500, 74, 124);

            AddLabel("小数位数", 16, 118);
            _decimals = new NumericUpDown
            {
                Name = "decimals",
                Location = new Point(92, 114),
                Width = 80,
                Minimum = 0,
                Maximum = CoordinateConversionService.MaxOutputDecimals,
                Value = Math.Max(0, Math.Min(CoordinateConversionService.MaxOutputDecimals, PrecisionPreferenceStore.LoadCoordinateConversionDecimals()))
            };
            _decimals.ValueChanged += delegate
            {
                try { PrecisionPreferenceStore.SaveCoordinateConversionDecimals((int)_decimals.Value); } catch { }
            };
            Controls.Add(_decimals);

            _round = new CheckBox { Text = "四舍五入（不勾选则截断）", Location = new Point(190, 116), AutoSize = true };
            Controls.Add(_round);

            Button toDms = new Button { Text = "十进制度 → 度分秒", Location = new Point(92, 156), Size = new Size(200, 32) };
            toDms.Click += delegate { ConvertDecimalToDms(); };
            Controls.Add(toDms);

            Button toDecimal = new Button { Text = "度分秒 → 十进制度", Location = new Point(300, 156), Size = new Size(200, 32) };
            toDecimal.Click += delegate { ConvertDmsToDecimal(); };
            Controls.Add(toDecimal);

            _status = new Label
            {
                Name = "statusLabel",
                AutoSize = false,
                Location = new Point(16, 204),
                Size = new Size(608, 52),
                ForeColor = SystemColors.GrayText,
                Text = "南纬、西经用负号表示；只填写一行时只换算该行。"
            };
            Controls.Add(_status);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_unlocked && QuantumRevocationGuard.EnsureBusinessAllowedStrict(this)) return;
            _unlocked = QuantumAccessGate.EnsureUnlockedOrPromptLogin(Owner ?? (IWin32Window)this);
            if (!_unlocked)
            {
                try { Close(); } catch { }
            }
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

        /// <summary>
        /// Converts each row whose decimal box is filled. A row that fails leaves its DMS boxes
        /// as they were and its error is shown.
        /// </summary>
        internal bool ConvertDecimalToDms()
        {
            int decimals = (int)_decimals.Value;
            bool round = _round.Checked;
            bool any = false;
            string error = null;
            foreach (var row in new[]
            {
                Tuple.Create("纬度", true, _latDecimal, _latDeg, _latMin, _latSec),
                Tuple.Create("经度", false, _lonDecimal, _lonDeg, _lonMin, _lonSec)
            })
            {
                if (string.IsNullOrWhiteSpace(row.Item3.Text)) continue;
                any = true;
                string deg, min, sec, rowError;
                if (!CoordinateConversionService.TryConvertDecimalCoordinateToDmsText(row.Item1, row.Item2, row.Item3.Text.Trim(), decimals, round, out deg, out min, out sec, out rowError))
                {
                    error = error == null ? rowError : error + "\r\n" + rowError;
                    continue;
                }
                row.Item4.Text = deg;
                row.Item5.Text = min;
                row.Item6.Text = sec;
            }
            return Report(any, error, "请先填写十进制度。");
        }

        internal bool ConvertDmsToDecimal()
        {
            int decimals = (int)_decimals.Value;
            bool round = _round.Checked;
            bool any = false;
            string error = null;
            foreach (var row in new[]
            {
                Tuple.Create("纬度", true, _latDecimal, _latDeg, _latMin, _latSec),
                Tuple.Create("经度", false, _lonDecimal, _lonDeg, _lonMin, _lonSec)
            })
            {
                if (string.IsNullOrWhiteSpace(row.Item4.Text) && string.IsNullOrWhiteSpace(row.Item5.Text) && string.IsNullOrWhiteSpace(row.Item6.Text)) continue;
                any = true;
                string text, rowError;
                if (!CoordinateConversionService.TryConvertDmsCoordinateToDecimalText(row.Item1, row.Item2, row.Item4.Text.Trim(), row.Item5.Text.Trim(), row.Item6.Text.Trim(), decimals, round, out text, out rowError))
                {
                    error = error == null ? rowError : error + "\r\n" + rowError;
                    continue;
                }
                row.Item3.Text = text;
            }
            return Report(any, error, "请先填写度分秒。");
        }

        private bool Report(bool any, string error, string emptyMessage)
        {
            if (!any) error = emptyMessage;
            _status.ForeColor = error == null ? Color.DarkGreen : Color.Firebrick;
            _status.Text = error ?? "换算完成。";
            return error == null;
        }
    }
}
