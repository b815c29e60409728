using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using GMap.NET;
using GMap.NET.WindowsForms;
using MissionPlanner.GCSViews;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// 中键框选航点：在 Flight Plan 地图上按住鼠标中键拖出矩形，松开后对框内的 Home / 航点弹出菜单：
    /// 刚体平移（BoxSelectedWaypointShiftDialog）、删除（BoxSelectedWaypointDeleteService）、
    /// 保存为航线模板（CapturedRouteTemplateStore）、任务指令可视化（VisualMissionEditorForm）。点号与平移引擎一致（0 = Home）。
    /// </summary>
    internal static class BoxWaypointSelectionTool
    {
        private static GMapControl _map;
        private static Point? _start;
        private static Rectangle _box;

        /// <summary>
        /// Hooks the planner's map once; a second call for the same map does nothing.
        /// </summary>
        internal static void Attach(FlightPlanner planner)
        {
            GMapControl map = planner != null ? planner.MainMap : null;
            if (map == null || ReferenceEquals(map, _map)) return;
            _map = map;
            map.MouseDown += (s, e) => { if (e.Button == MouseButtons.Middle) { _start = e.Location; _box = Rectangle.Empty; } };
            map.MouseMove += (s, e) => { if (_start.HasValue) { _box = Box(_start.Value, e.Location); map.Invalidate(); } };
            map.MouseUp += (s, e) =>
            {
                if (e.Button != MouseButtons.Middle || !_start.HasValue) return;
                Rectangle box = Box(_start.Value, e.Location);
                _start = null;
                _box = Rectangle.Empty;
                map.Invalidate();
                // A click without a drag selects nothing.
                if (box.Width < 4 && box.Height < 4) return;
                ShowMenu(planner, map, box, e.Location);
            };
            map.Paint += (s, e) =>
            {
                if (!_start.HasValue || _box.IsEmpty) return;
                using (var pen = new Pen(Color.Orange, 1.5f) { DashStyle = DashStyle.Dash })
                    e.Graphics.DrawRectangle(pen, _box);
            };
        }

        private static Rectangle Box(Point a, Point b)
        {
            return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        private static void ShowMenu(FlightPlanner planner, GMapControl map, Rectangle box, Point at)
        {
            // The box tools have no gate of their own; this opener runs the one every tool runs.
            if (!QuantumAccessGate.EnsureUnlockedOrPromptLogin(map.FindForm())) return;
            List<BoxSelectedWaypointInfo> all;
            string error;
            if (!CommercialWaypointShiftService.TryReadMissionPoints(out all, out error))
            {
                MessageBox.Show(map.FindForm(), error, "框选航点", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            PointLatLng topLeft = map.FromLocalToLatLng(box.Left, box.Top);
            PointLatLng bottomRight = map.FromLocalToLatLng(box.Right, box.Bottom);
            List<BoxSelectedWaypointInfo> selected = all.Where(p =>
                p.Latitude <= topLeft.Lat && p.Latitude >= bottomRight.Lat &&
                p.Longitude >= topLeft.Lng && p.Longitude <= bottomRight.Lng).ToList();
            SaBinaryBlackBoxLog.Record("BoxWaypointSelection", "Selected", SaBinaryBlackBoxLog.Level.Info, "count", selected.Count);
            if (selected.Count == 0) return;

            var menu = new ContextMenuStrip();
            menu.Items.Add("框选 " + selected.Count.ToString(CultureInfo.InvariantCulture) + " 个点").Enabled = false;
            menu.Items.Add("刚体平移…", null, (s, e) =>
            {
                using (var dialog = new BoxSelectedWaypointShiftDialog(selected, all))
                    dialog.ShowDialog(map.FindForm());
            });
            menu.Items.Add("删除框选航点", null, (s, e) =>
            {
                int count;
                if (!BoxSelectedWaypointDeleteService.TryDelete(planner, selected, out count, out error))
                    MessageBox.Show(map.FindForm(), error, "框选航点删除", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            });
            menu.Items.Add("保存为航线模板", null, (s, e) =>
            {
                CapturedRouteTemplateDefinition definition;
                bool ok = CapturedRouteTemplateStore.TryCaptureAndSave(selected, "自定义模板", out definition, out error);
                MessageBox.Show(map.FindForm(), ok ? "已保存为自定义模板“" + definition.Name + "”。" : error, "航线模板",
                    MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            });
            menu.Items.Add("任务指令可视化…", null, (s, e) =>
            {
                // The editor has no gate of its own; its opener runs the one every tool runs.
                if (!QuantumAccessGate.EnsureUnlockedOrPromptLogin(map.FindForm())) return;
                List<DataGridViewRow> anchors = selected.Where(p => p.PointNo > 0 && p.RowIndex >= 0 && p.RowIndex < planner.Commands.Rows.Count)
                    .Select(p => planner.Commands.Rows[p.RowIndex]).ToList();
                try { new VisualMissionEditorForm(planner, anchors).Show(map.FindForm()); }
                catch (InvalidOperationException ex) { MessageBox.Show(map.FindForm(), ex.Message, "任务指令可视化", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            });
            menu.Closed += (s, e) => map.BeginInvoke(new Action(menu.Dispose));
            menu.Show(map, at);
        }
    }
}
