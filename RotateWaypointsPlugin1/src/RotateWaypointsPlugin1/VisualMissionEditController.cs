/*
 * Connects a visual mission editor to Mission Planner's FlightPlanner command grid: the binding
 * looks up its required columns by name once, row references read cell text through those indices,
 * and a draft pointer holds the editor's command box and seven slot boxes for one row. ApplyRow
 * checks a draft, writes it into the grid, calls the planner's edit handlers, reads the cells
 * back, and restores the old values if any step throws. Slots 0 to 6 map to P1 to P4, Lat, Lon and
 * Alt through SlotToColumn. Rows are tracked by DataGridViewRow reference rather than by index, so
 * a reference goes stale once its row leaves the grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using System.Xml.Linq;
using GMap.NET;
using GMap.NET.WindowsForms;
using MissionPlanner;
using MissionPlanner.ArduPilot;
using MissionPlanner.Controls;
using MissionPlanner.GCSViews;
using MissionPlanner.Plugin;
using MissionPlanner.Utilities;
using MissionPlanner.WaypointUndo;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Holds the planner, its Commands grid and the resolved column indices, which every row
    /// reference and draft check reads.
    /// </summary>
    internal sealed class VisualMissionGridBinding
    {
        internal readonly FlightPlanner Planner;
        internal readonly DataGridView Grid;
        internal readonly int CommandIndex;
        internal readonly int Param1Index;
        internal readonly int Param2Index;
        internal readonly int Param3Index;
        internal readonly int Param4Index;
        internal readonly int LatIndex;
        internal readonly int LonIndex;
        internal readonly int AltIndex;
        internal readonly int FrameIndex;

        /// <summary>
        /// Every column is looked up here, so a grid missing any named column fails at construction
        /// instead of during an edit.
        /// </summary>
        internal VisualMissionGridBinding(FlightPlanner planner)
        {
            if (planner == null) throw new ArgumentNullException("planner");
            if (planner.Commands == null) throw new InvalidOperationException("FlightPlanner.Commands 不可用。");
            Planner = planner;
            Grid = planner.Commands;
            CommandIndex = RequireColumn("Command");
            Param1Index = RequireColumn("Param1");
            Param2Index = RequireColumn("Param2");
            Param3Index = RequireColumn("Param3");
            Param4Index = RequireColumn("Param4");
            LatIndex = RequireColumn("Lat");
            LonIndex = RequireColumn("Lon");
            AltIndex = RequireColumn("Alt");
            FrameIndex = RequireColumn("Frame");
        }

        internal DataGridViewComboBoxColumn CommandColumn
        {
            get { return Grid.Columns[CommandIndex] as DataGridViewComboBoxColumn; }
        }

        internal DataGridViewComboBoxColumn FrameColumn
        {
            get { return Grid.Columns[FrameIndex] as DataGridViewComboBoxColumn; }
        }

        internal VisualMissionRowRef GetRowRef(DataGridViewRow row)
        {
            if (row == null || row.IsNewRow) return null;
            return new VisualMissionRowRef(this, row);
        }

        internal VisualMissionRowRef GetRowRef(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= Grid.Rows.Count) return null;
            var row = Grid.Rows[rowIndex];
            if (row == null || row.IsNewRow) return null;
            return new VisualMissionRowRef(this, row);
        }

        /// <summary>
        /// A row counts as the virtual takeoff point if the broker has registered it, or if it is a
        /// WAYPOINT at 0,0 with no earlier row having nonzero coordinates. For example, a 0,0
        /// WAYPOINT at index 0 qualifies, but the same row after a row at 47.1,8.5 does not.
        /// </summary>
        internal bool IsVirtualTakeoffRow(DataGridViewRow row)
        {
            if (row == null || row.IsNewRow || !object.ReferenceEquals(row.DataGridView, Grid))
                return false;
            try
            {
                // Any exception from the broker lookup is swallowed, and the check falls back to
                // the coordinate test below.
                if (TakeoffLandingGeneratedUndoBroker.IsRegisteredVirtualTakeoffRow(Grid, row))
                    return true;
            }
            catch
            {
                // ignore
            }
            string command = Convert.ToString(row.Cells[CommandIndex].Value, CultureInfo.InvariantCulture) ?? string.Empty;
            if (!string.Equals(command, "WAYPOINT", StringComparison.Ordinal)) return false;
            double lat, lon;
            if (!TryParseMpNumber(Convert.ToString(row.Cells[LatIndex].Value, CultureInfo.CurrentCulture) ?? string.Empty, out lat) ||
                !TryParseMpNumber(Convert.ToString(row.Cells[LonIndex].Value, CultureInfo.CurrentCulture) ?? string.Empty, out lon))
                return false;
            // Coordinates within 1e-12 of zero are treated as exactly zero.
            if (Math.Abs(lat) > 1e-12 || Math.Abs(lon) > 1e-12) return false;
            // Earlier rows whose Lat or Lon does not parse are skipped rather than counted as real
            // positions.
            for (int i = row.Index - 1; i >= 0; i--)
            {
                var previous = Grid.Rows[i];
                if (previous == null || previous.IsNewRow) continue;
                double plat, plon;
                if (TryParseMpNumber(Convert.ToString(previous.Cells[LatIndex].Value, CultureInfo.CurrentCulture) ?? string.Empty, out plat) &&
                    TryParseMpNumber(Convert.ToString(previous.Cells[LonIndex].Value, CultureInfo.CurrentCulture) ?? string.Empty, out plon) &&
                    (Math.Abs(plat) > 1e-12 || Math.Abs(plon) > 1e-12))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns every row from the lowest to the highest anchor index, including unselected rows
        /// in between. For example, anchors at rows 3 and 5 give rows 3, 4 and 5, or 2 to 5 if row
        /// 2 is the virtual takeoff point.
        /// </summary>
        internal List<VisualMissionRowRef> BuildSpan(IList<DataGridViewRow> anchors)
        {
            var result = new List<VisualMissionRowRef>();
            if (anchors == null || anchors.Count == 0) return result;
            int min = int.MaxValue, max = int.MinValue;
            for (int i = 0; i < anchors.Count; i++)
            {
                var row = anchors[i];
                // Null rows, the new-row placeholder and rows from another grid are ignored; if
                // none are left, the span is empty.
                if (row == null || row.IsNewRow || !object.ReferenceEquals(row.DataGridView, Grid)) continue;
                int index = row.Index;
                if (index < min) min = index;
                if (index > max) max = index;
            }
            if (min == int.MaxValue || max == int.MinValue) return result;
            // Only the single row directly above the span is checked, so a virtual takeoff row is
            // pulled in only when it sits right before the first anchor.
            if (min > 0)
            {
                var virtualAnchor = Grid.Rows[min - 1];
                if (IsVirtualTakeoffRow(virtualAnchor)) min--;
            }
            for (int i = min; i <= max && i < Grid.Rows.Count; i++)
            {
                var item = GetRowRef(i);
                if (item != null) result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Looks for an exact, case-sensitive match first in the combo column's DataSource, then in
        /// its Items collection.
        /// </summary>
        internal bool IsCommandAvailable(string command)
        {
            if (string.IsNullOrEmpty(command)) return false;
            var column = CommandColumn;
            if (column == null) return false;
            if (column.DataSource != null)
            {
                var list = column.DataSource as IEnumerable;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (string.Equals(Convert.ToString(item), command, StringComparison.Ordinal))
                            return true;
                    }
                }
            }
            for (int i = 0; i < column.Items.Count; i++)
            {
                if (string.Equals(Convert.ToString(column.Items[i]), command, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when nothing changed or the write succeeded; otherwise it returns false
        /// with error set and leaves the row as it was. Every check happens before any cell is
        /// touched.
        /// </summary>
        internal bool ApplyRow(VisualMissionRowRef rowRef, VisualMissionDraftPointer draft, object frameValue, out string error)
        {
            error = null;
            if (rowRef == null || rowRef.Row == null || !object.ReferenceEquals(rowRef.Row.DataGridView, Grid))
            {
                error = "目标任务行已经失效，请重新框选。";
                return false;
            }
            // The seven-slot length matches SlotToColumn; a draft made for a different row object
            // is rejected.
            if (draft == null || !draft.IsFor(rowRef) || draft.Slots == null || draft.Slots.Length != 7)
            {
                error = "可视化编辑指针已经失效，请重新选择任务行。";
                return false;
            }

            string command = draft.CommandText;
            if (string.IsNullOrWhiteSpace(command))
            {
                error = "命令不能为空。";
                return false;
            }
            // A command missing from the combo list is still accepted if it is the row's current
            // command, so existing rows can be re-saved unchanged.
            if (!IsCommandAvailable(command) && !string.Equals(command, rowRef.Command, StringComparison.Ordinal))
            {
                error = "当前 Mission Planner 命令列表中不存在命令：" + command;
                return false;
            }
            // Switching a row to UNKNOWN is refused; only a row that is already UNKNOWN may stay
            // so.
            if (string.Equals(command, "UNKNOWN", StringComparison.Ordinal) &&
                !string.Equals(rowRef.Command, "UNKNOWN", StringComparison.Ordinal))
            {
                error = "UNKNOWN 需要额外的 MAVLink Command ID。为了保证 1:1 映射，请先在 MP 原始列表中创建 UNKNOWN 行。";
                return false;
            }
            // All seven slots must parse in the current culture before anything is written, so one
            // bad value leaves the row untouched.
            for (int slot = 0; slot < 7; slot++)
            {
                string text = draft.GetSlotText(slot);
                double value;
                if (!TryParseMpNumber(text, out value))
                {
                    error = "参数 " + (slot + 1).ToString(CultureInfo.InvariantCulture) +
                            " 不是有效数字：" + text;
                    return false;
                }
            }

            // Snapshots all nine cell values plus the command Tag so the catch block can restore
            // them.
            var row = rowRef.Row;
            object oldCommand = row.Cells[CommandIndex].Value;
            object oldP1 = row.Cells[Param1Index].Value;
            object oldP2 = row.Cells[Param2Index].Value;
            object oldP3 = row.Cells[Param3Index].Value;
            object oldP4 = row.Cells[Param4Index].Value;
            object oldLat = row.Cells[LatIndex].Value;
            object oldLon = row.Cells[LonIndex].Value;
            object oldAlt = row.Cells[AltIndex].Value;
            object oldFrame = row.Cells[FrameIndex].Value;
            object oldTag = row.Cells[CommandIndex].Tag;

            // Change detection compares cell text ordinally, so "1.0" and "1" count as different.
            // If nothing differs, the method returns without writing or calling any planner
            // handler.
            bool commandChanged = !string.Equals(rowRef.Command, command, StringComparison.Ordinal);
            bool anyChange = commandChanged || !SameValue(oldFrame, frameValue);
            for (int slot = 0; slot < 7 && !anyChange; slot++)
            {
                if (!string.Equals(rowRef.GetSlotText(slot), draft.GetSlotText(slot), StringComparison.Ordinal))
                    anyChange = true;
            }
            if (!anyChange) return true;

            string p1Text = draft.GetSlotText(0) ?? "0";
            string p2Text = draft.GetSlotText(1) ?? "0";
            string p3Text = draft.GetSlotText(2) ?? "0";
            string p4Text = draft.GetSlotText(3) ?? "0";
            string latText = draft.GetSlotText(4) ?? "0";
            string lonText = draft.GetSlotText(5) ?? "0";
            string altText = draft.GetSlotText(6) ?? "0";

            // The command-specific defaults apply only when the command itself changes, and they
            // run after the change check. The read-back checks below compare against these
            // adjusted texts.
            if (commandChanged)
            {
                if (string.Equals(command, "TAKEOFF", StringComparison.Ordinal))
                {
                    // A zero altitude for TAKEOFF is replaced by the planner's default-altitude
                    // text box, if that box exists.
                    if (IsNumericZero(altText))
                        altText = Planner.TXT_DefaultAlt != null ? Planner.TXT_DefaultAlt.Text : altText;
                    if (MpCompatibilityRuntime.IsModernMissionPlanner)
                    {
                        latText = "0";
                        lonText = "0";
                    }
                }
                else if (string.Equals(command, "LAND", StringComparison.Ordinal))
                {
                    altText = "0";
                }
                else if (string.Equals(command, "DO_DIGICAM_CONTROL", StringComparison.Ordinal) && IsNumericZero(latText))
                {
                    latText = "1";
                }
            }

            try
            {
                // The Tag receives the planner's command ID for the new name; for UNKNOWN the
                // existing Tag is kept.
                row.Cells[CommandIndex].Value = command;
                if (!string.Equals(command, "UNKNOWN", StringComparison.Ordinal))
                    row.Cells[CommandIndex].Tag = Planner.getCmdID(command);

                row.Cells[Param1Index].Value = p1Text;
                row.Cells[Param2Index].Value = p2Text;
                row.Cells[Param3Index].Value = p3Text;
                row.Cells[Param4Index].Value = p4Text;
                row.Cells[LatIndex].Value = latText;
                row.Cells[LonIndex].Value = lonText;
                row.Cells[AltIndex].Value = altText;
                // A null frameValue leaves the frame cell as it is.
                if (frameValue != null)
                    row.Cells[FrameIndex].Value = frameValue;

                // Commits any pending cell edit before the planner handlers read the row.
                Grid.EndEdit();

                // Compares the old cell's string form with the new text, so "47.10" replaced by
                // "47.1" also counts as a move.
                bool needMove = !string.Equals(Convert.ToString(oldLat), latText, StringComparison.Ordinal) ||
                                !string.Equals(Convert.ToString(oldLon), lonText, StringComparison.Ordinal);
                if (needMove)
                {
                    // Makes the Lat cell current before the cell-end-edit handler is called with
                    // the Lat column index.
                    if (row.Index >= 0 && row.Index < Grid.Rows.Count)
                        Grid.CurrentCell = row.Cells[LatIndex];
                    Planner.Commands_CellEndEdit(Grid, new DataGridViewCellEventArgs(LatIndex, row.Index));
                }
                else
                {
                    // Without a coordinate change, the row-enter handler and writeKML are called
                    // instead.
                    Planner.Commands_RowEnter(Grid, new DataGridViewCellEventArgs(CommandIndex, row.Index));
                    Planner.writeKML();
                }

                // Each written cell is read back after the planner calls; any difference throws,
                // which leads to the rollback below. The frame cell is not re-checked.
                if (!string.Equals(Convert.ToString(row.Cells[CommandIndex].Value), command, StringComparison.Ordinal))
                    throw new InvalidOperationException("Command 写回后与 Mission Planner 表格不一致。");
                if (!string.Equals(Convert.ToString(row.Cells[Param1Index].Value), p1Text, StringComparison.Ordinal))
                    throw new InvalidOperationException("参数 P1 写回后与 Mission Planner 表格不一致。");
                if (!string.Equals(Convert.ToString(row.Cells[Param2Index].Value), p2Text, StringComparison.Ordinal))
                    throw new InvalidOperationException("参数 P2 写回后与 Mission Planner 表格不一致。");
                if (!string.Equals(Convert.ToString(row.Cells[Param3Index].Value), p3Text, StringComparison.Ordinal))
                    throw new InvalidOperationException("参数 P3 写回后与 Mission Planner 表格不一致。");
                if (!string.Equals(Convert.ToString(row.Cells[Param4Index].Value), p4Text, StringComparison.Ordinal))
                    throw new InvalidOperationException("参数 P4 写回后与 Mission Planner 表格不一致。");
                if (!string.Equals(Convert.ToString(row.Cells[LatIndex].Value), latText, StringComparison.Ordinal))
                    throw new InvalidOperationException("参数 X/Lat 写回后与 Mission Planner 表格不一致。");
                if (!string.Equals(Convert.ToString(row.Cells[LonIndex].Value), lonText, StringComparison.Ordinal))
                    throw new InvalidOperationException("参数 Y/Lon 写回后与 Mission Planner 表格不一致。");
                if (!string.Equals(Convert.ToString(row.Cells[AltIndex].Value), altText, StringComparison.Ordinal))
                    throw new InvalidOperationException("参数 Z/Alt 写回后与 Mission Planner 表格不一致。");
                return true;
            }
            catch (Exception ex)
            {
                // Rollback restores the snapshot, including the Tag, then calls the row-enter
                // handler and writeKML again. Errors during rollback are swallowed, and the
                // original exception message is added to the error.
                try
                {
                    row.Cells[CommandIndex].Value = oldCommand;
                    row.Cells[Param1Index].Value = oldP1;
                    row.Cells[Param2Index].Value = oldP2;
                    row.Cells[Param3Index].Value = oldP3;
                    row.Cells[Param4Index].Value = oldP4;
                    row.Cells[LatIndex].Value = oldLat;
                    row.Cells[LonIndex].Value = oldLon;
                    row.Cells[AltIndex].Value = oldAlt;
                    row.Cells[FrameIndex].Value = oldFrame;
                    row.Cells[CommandIndex].Tag = oldTag;
                    Grid.EndEdit();
                    Planner.Commands_RowEnter(Grid, new DataGridViewCellEventArgs(CommandIndex, row.Index));
                    Planner.writeKML();
                }
                catch
                {
                    // rollback best-effort
                }
                error = "写入 Mission Planner 失败，已回滚当前任务行：\r\n" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Slot order is P1, P2, P3, P4, Lat, Lon, Alt; any other slot number throws.
        /// </summary>
        internal int SlotToColumn(int slot)
        {
            switch (slot)
            {
                case 0: return Param1Index;
                case 1: return Param2Index;
                case 2: return Param3Index;
                case 3: return Param4Index;
                case 4: return LatIndex;
                case 5: return LonIndex;
                case 6: return AltIndex;
                default: throw new ArgumentOutOfRangeException("slot");
            }
        }

        private int RequireColumn(string name)
        {
            var column = Grid.Columns[name];
            if (column == null) throw new InvalidOperationException("Mission Planner Commands 缺少列：" + name);
            return column.Index;
        }

        /// <summary>
        /// Parses in the current culture only. NumberStyles.Float permits a sign, a decimal point
        /// and an exponent but no thousands separators.
        /// </summary>
        private static bool TryParseMpNumber(string text, out double value)
        {
            return double.TryParse(text ?? string.Empty, NumberStyles.Float,
                CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Text that does not parse is not zero; values within 1e-10 of zero are.
        /// </summary>
        private static bool IsNumericZero(string text)
        {
            double value;
            return TryParseMpNumber(text, out value) && Math.Abs(value) < 1e-10;
        }

        /// <summary>
        /// Compares objects by reference first, then by string form, so null and an empty string
        /// count as equal.
        /// </summary>
        private static bool SameValue(object a, object b)
        {
            if (object.ReferenceEquals(a, b)) return true;
            return string.Equals(Convert.ToString(a), Convert.ToString(b), StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// A thin view over one grid row that reads cells through the binding's column indices, so it
    /// always shows the row's current values.
    /// </summary>
    internal sealed class VisualMissionRowRef
    {
        private readonly VisualMissionGridBinding _binding;
        internal readonly DataGridViewRow Row;

        internal VisualMissionRowRef(VisualMissionGridBinding binding, DataGridViewRow row)
        {
            _binding = binding;
            Row = row;
        }

        internal int RowIndex
        {
            get { return Row == null ? -1 : Row.Index; }
        }

        internal string Command
        {
            get { return GetCellText(_binding.CommandIndex); }
        }

        internal object FrameValue
        {
            get { return Row.Cells[_binding.FrameIndex].Value; }
        }

        internal bool IsVirtualTakeoffPoint
        {
            get { return _binding.IsVirtualTakeoffRow(Row); }
        }

        internal string GetSlotText(int slot)
        {
            return GetCellText(_binding.SlotToColumn(slot));
        }

        /// <summary>
        /// Tries the current culture, then the invariant one. For example, "47.5" fails in a
        /// comma-decimal culture, then parses as 47.5 invariantly.
        /// </summary>
        internal bool TryGetSlotDouble(int slot, out double value)
        {
            string text = GetSlotText(slot);
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return true;
            return double.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Reads Lat and Lon from slots 4 and 5 and accepts only finite values within ±90 and ±180.
        /// On false, the out values may still hold whatever was parsed.
        /// </summary>
        internal bool TryGetLatLon(out double lat, out double lon)
        {
            lat = 0.0;
            lon = 0.0;
            if (!TryGetSlotDouble(4, out lat)) return false;
            if (!TryGetSlotDouble(5, out lon)) return false;
            return !double.IsNaN(lat) && !double.IsInfinity(lat) &&
                   !double.IsNaN(lon) && !double.IsInfinity(lon) &&
                   lat >= -90.0 && lat <= 90.0 && lon >= -180.0 && lon <= 180.0;
        }

        /// <summary>
        /// Row numbers are shown 1-based, so grid index 0 appears as #1.
        /// </summary>
        internal string DisplayText
        {
            get
            {
                if (IsVirtualTakeoffPoint)
                    return "#" + (RowIndex + 1).ToString(CultureInfo.InvariantCulture) + "  虚拟起飞点 A";
                return "#" + (RowIndex + 1).ToString(CultureInfo.InvariantCulture) + "  " + Command;
            }
        }

        public override string ToString()
        {
            return DisplayText;
        }

        /// <summary>
        /// An out-of-range column or a missing row gives an empty string rather than throwing.
        /// </summary>
        private string GetCellText(int columnIndex)
        {
            if (Row == null || columnIndex < 0 || columnIndex >= Row.Cells.Count) return string.Empty;
            return Convert.ToString(Row.Cells[columnIndex].Value, CultureInfo.CurrentCulture) ?? string.Empty;
        }
    }

    /// <summary>
    /// Pairs a row reference with the editor's command combo box and seven slot text boxes, which
    /// ApplyRow reads as the new values.
    /// </summary>
    internal sealed class VisualMissionDraftPointer
    {
        internal VisualMissionRowRef Row;
        internal ComboBox Command;
        internal TextBox[] Slots;

        /// <summary>
        /// Falls back to the row's current command when there is no combo box or nothing is
        /// selected.
        /// </summary>
        internal string CommandText
        {
            get
            {
                if (Command == null) return Row == null ? string.Empty : Row.Command;
                string text = Convert.ToString(Command.SelectedItem);
                return text != null ? text : (Row == null ? string.Empty : Row.Command);
            }
        }

        /// <summary>
        /// A missing box for a slot falls back to the row's own cell text, so that slot counts as
        /// unchanged.
        /// </summary>
        internal string GetSlotText(int slot)
        {
            if (Slots == null || slot < 0 || slot >= Slots.Length || Slots[slot] == null)
                return Row == null ? string.Empty : Row.GetSlotText(slot);
            return Slots[slot].Text ?? string.Empty;
        }

        /// <summary>
        /// Compares the underlying DataGridViewRow, so two separate reference objects for the same
        /// row match.
        /// </summary>
        internal bool IsFor(VisualMissionRowRef row)
        {
            return Row != null && row != null && object.ReferenceEquals(Row.Row, row.Row);
        }
    }
}
