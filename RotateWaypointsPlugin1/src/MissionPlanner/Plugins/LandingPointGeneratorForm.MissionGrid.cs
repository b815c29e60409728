/*
 * Helpers for a form that edits the flight-plan waypoint grid and the approach path behind it. The
 * grid helpers find the waypoint DataGridView in a control tree and resolve its latitude,
 * longitude, altitude, command and P1..P4 columns by header substrings or, failing that, by cell
 * contents. They then insert generated rows tagged with a GeneratedRouteRowMarker, write commands
 * and parameters into plain or combo-box cells, and read the values back to confirm the grid kept
 * them. Rows marked as the virtual takeoff A point must stay at 0/0 through a map refresh. The
 * path helpers insert or remove ENU points in a raw pointer buffer, keep the engine's path length
 * in step, and compute detour points that bring a vertex's turn angle into the allowed cone.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.Utilities;
using MissionPlanner.Maps;
using MissionPlanner.WaypointUndo;
using ElroTec;
using RotateWaypointsPlugin1;
namespace MissionPlanner.Plugins
{
    public partial class LandingPointGeneratorForm : Form
    {
        /// <summary>
        /// Confirms that generated rows still hold exactly the coordinates that were written. rows
        /// and expectedPoints are matched by position, so both lists must be in the same order and
        /// have the same length. The check stops at the first failing row and names it in the
        /// error.
        /// </summary>
        private static bool VerifyGeneratedCoordinateReadbackExact93(
            DataGridView grid,
            IList<DataGridViewRow> rows,
            IList<GeoPoint> expectedPoints,
            int colLat,
            int colLng,
            int colAlt,
            out string error)
        {
            error = null;
            if(grid == null || rows == null || expectedPoints == null)
            {
                error = "9.3 写回回读对象为空。";
                return false;
            }
            // An altitude column is required here, unlike in InsertGeneratedRowAt, so the check
            // always compares latitude, longitude and altitude together.
            if(colAlt < 0 || colAlt >= grid.Columns.Count)
            {
                error = "Mission Planner 高度列不存在，无法完成 9.3 Lat/Lng/Alt 三维回读。";
                return false;
            }
            if(rows.Count != expectedPoints.Count)
            {
                error = "Mission Planner 回读行数与 9.3 已提交航点数不一致。";
                return false;
            }

            for(int i = 0; i < rows.Count; i++)
            {
                DataGridViewRow row = rows[i];
                // A row whose DataGridView is no longer this grid, or whose Index is negative, was
                // detached or replaced after it was written. Its cell values would then prove
                // nothing about the live grid.
                if(row == null || row.IsNewRow || row.DataGridView != grid || row.Index < 0)
                {
                    error = "Mission Planner 刷新后重建或丢失了 9.3 自动生成航点。";
                    return false;
                }
                double readLat;
                double readLng;
                double readAlt;
                // Uses the exact reader rather than the loose one, so non-finite values, DBNull
                // and unparsable text all fail the check.
                if(!TryGetCellDoubleExact93(row, colLat, out readLat) ||
                    !TryGetCellDoubleExact93(row, colLng, out readLng) ||
                    !TryGetCellDoubleExact93(row, colAlt, out readAlt))
                {
                    error = "Mission Planner 刷新后无法按原始数值回读 9.3 航点经纬度/高度。";
                    return false;
                }
                GeoPoint expected = expectedPoints[i];
                string rowError;
                // The tolerance rules for the comparison live in the bridge. This loop only
                // supplies matching expected and read values.
                if(!MpNativeToQuantumBridge.TryVerifyCoordinateReadback(
                    expected.Lat, expected.Lng, expected.Alt,
                    readLat, readLng, readAlt,
                    out rowError))
                {
                    // The error names the point by its Tag when one is set, otherwise by its
                    // 1-based position; for example, the third point with an empty Tag is reported
                    // as "3".
                    error = "航点 " + (string.IsNullOrEmpty(expected.Tag) ? (i + 1).ToString(CultureInfo.InvariantCulture) : expected.Tag) + "：" + rowError;
                    return false;
                }
            }
            return true;
        }

        private static bool TryGetCellDoubleExact93(DataGridViewRow row, int col, out double value)
        {
            value = 0.0;
            if(row == null || col < 0 || col >= row.Cells.Count) return false;
            object v = row.Cells[col].Value;
            if(v == null || v == DBNull.Value) return false;
            if(v is double)
            {
                value = (double)v;
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            string s = v as string;
            if(s != null)
            {
                s = s.Trim().Replace("，", ".").Replace(",", ".");
                if(!double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out value)) return false;
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            try
            {
                value = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            catch
            {
                value = 0.0;
                return false;
            }
        }

        /// <summary>
        /// Reports whether the grid holds a virtual takeoff A row, found either by its row marker
        /// (segment AUTO_TAKEOFF, point tag A, compared case-sensitively) or by the undo broker's
        /// registry. It works without resolving any columns, which lets the refresh guard below
        /// detect such a row even when the latitude and longitude columns are unknown.
        /// </summary>
        private static bool HasIdentifiableVirtualTakeoffA(DataGridView grid)
        {
            if(grid == null || grid.IsDisposed) return false;
            foreach(DataGridViewRow row in grid.Rows)
            {
                if(row == null || row.IsNewRow) continue;
                GeneratedRouteRowMarker marker = row.Tag as GeneratedRouteRowMarker;
                if(marker != null &&
                    string.Equals(marker.Segment, "AUTO_TAKEOFF", StringComparison.Ordinal) &&
                    string.Equals(marker.PointTag, "A", StringComparison.Ordinal)) return true;
                if(TakeoffLandingGeneratedUndoBroker.IsRegisteredVirtualTakeoffRow(grid, row)) return true;
            }
            return false;
        }

        /// <summary>
        /// Refreshes the planner's map while guarding virtual takeoff A rows. It first requires
        /// each such row to read 0/0, then calls writeKML with quickadd off, then checks that the
        /// same row objects still read 0/0. It returns false with a message at the first violation.
        /// </summary>
        private bool RefreshKmlPreservingVirtualTakeoffA(
            DataGridView grid,
            MissionPlanner.GCSViews.FlightPlanner planner,
            string reason,
            out string error)
        {
            error = null;
            if(planner == null)
            {
                error = "Mission Planner FlightPlanner 不可用。";
                return false;
            }

            int colLat = -1;
            int colLng = -1;
            bool hasLatLng = grid != null && TryResolveLatLngColumns(grid, out colLat, out colLng);
            List<DataGridViewRow> virtualRows = new List<DataGridViewRow>();
            if(hasLatLng)
            {
                foreach(DataGridViewRow row in grid.Rows)
                {
                    if(row == null || row.IsNewRow) continue;
                    if(!IsVirtualTakeoffAProjectionRow(grid, row, colLat, colLng)) continue;
                    double lat;
                    double lng;
                    // A tolerance of 1e-12 treats only true zeros as 0/0. A row that cannot be
                    // parsed also blocks the refresh, so the map is never redrawn from an A row
                    // with an unknown position.
                    if(!TryGetCellDoubleLoose(row, colLat, out lat) ||
                        !TryGetCellDoubleLoose(row, colLng, out lng) ||
                        Math.Abs(lat) > 1e-12 ||
                        Math.Abs(lng) > 1e-12)
                    {
                        error = "虚拟起飞 A 点必须保持 0/0，已阻止地图刷新。";
                        return false;
                    }
                    virtualRows.Add(row);
                }
            }
            else if(HasIdentifiableVirtualTakeoffA(grid))
            {
                error = "检测到虚拟起飞 A 点，但无法识别经纬度列。";
                return false;
            }

            // quickadd is forced off only for the duration of writeKML. The finally block restores
            // the previous value even when the refresh throws, and a failed restore is swallowed.
            bool oldQuickAdd = planner.quickadd;
            try
            {
                planner.quickadd = false;
                planner.writeKML();
            }
            catch(Exception ex)
            {
                error = "Mission Planner 地图刷新失败：" + ex.Message;
                SaBinaryBlackBoxLog.RecordException("TakeoffLanding", "VirtualA.NativeRefreshFailed", ex, "reason", reason ?? string.Empty, "virtualRows", virtualRows.Count);
                return false;
            }
            finally
            {
                try { planner.quickadd = oldQuickAdd; } catch { }
            }

            if(hasLatLng)
            {
                // The rows are rechecked by reference, not rescanned, so a refresh that rewrote
                // the cells of a known A row is caught.
                for(int i = 0; i < virtualRows.Count; i++)
                {
                    DataGridViewRow row = virtualRows[i];
                    if(row == null || row.IsNewRow) continue;
                    double lat;
                    double lng;
                    if(!TryGetCellDoubleLoose(row, colLat, out lat) ||
                        !TryGetCellDoubleLoose(row, colLng, out lng) ||
                        Math.Abs(lat) > 1e-12 || Math.Abs(lng) > 1e-12)
                    {
                        error = "Mission Planner 刷新后虚拟起飞 A 点不再是 0/0。";
                        return false;
                    }
                }
            }

            SaBinaryBlackBoxLog.Record("TakeoffLanding", "VirtualA.NativeRefreshCompleted", SaBinaryBlackBoxLog.Level.Info, "reason", reason ?? string.Empty, "virtualRows", virtualRows.Count, "reference", "HomeToFirstRealPoint");
            return true;
        }

        // 在指定位置插入一行，复制除经纬度/高度外的其它列，并设置经纬度（和可选高度）
        private static DataGridViewRow InsertGeneratedRowAt(
            DataGridView grid,
            int idx,
            DataGridViewRow tpl,
            double lat,
            double lng,
            double alt,
            int cLat,
            int cLng,
            int cAlt,
            string segment,
            string pointTag,
            bool isVirtualTakeoffPoint,
            int missionCommand = (int)MAVLink.MAV_CMD.WAYPOINT,
            double param1 = 0.0,
            double param2 = 0.0,
            double param3 = 0.0,
            double param4 = 0.0)
        {
            // Inserts one empty row at idx, so rows previously at idx and beyond move down by one.
            // Every column except latitude, longitude and altitude is copied from tpl, which must
            // therefore have at least as many cells as the grid has columns. cLat and cLng must be
            // valid column indices.
            grid.Rows.Insert(idx, 1);
            DataGridViewRow newRow = grid.Rows[idx];

            for(int c = 0; c < grid.Columns.Count; c++)
            {
                // When cAlt is negative, no column index equals it, so altitude is copied from the
                // template instead of being set from alt.
                if(c == cLat || c == cLng || c == cAlt)
                    continue;
                newRow.Cells[c].Value = tpl.Cells[c].Value;
            }

            newRow.Cells[cLat].Value = lat;
            newRow.Cells[cLng].Value = lng;
            if(cAlt >= 0)
                newRow.Cells[cAlt].Value = alt;

            // The marker lets HasIdentifiableVirtualTakeoffA and other code recognise generated
            // rows later by segment and point tag.
            newRow.Tag = new GeneratedRouteRowMarker(segment, pointTag);
            // This runs after the copy, so a command or P1..P4 inherited from the template is
            // always replaced. Non-loiter commands become a plain waypoint with zero parameters.
            ConfigureGeneratedMissionCommand(
                grid, newRow, missionCommand, param1, param2, param3, param4);

            // 虚拟起飞 A 行的派生值（坡度/距离/方位/角度）清零。
            if(isVirtualTakeoffPoint)
                ResetVirtualTakeoffDerivedValues(grid, newRow);
            return newRow;
        }


        /// <summary>
        /// Any missionCommand other than MavCmdNavLoiterTurns is written as a plain WAYPOINT with
        /// P1..P4 zeroed, and the param arguments are ignored. Only the loiter case writes the
        /// given parameters.
        /// </summary>
        private static void ConfigureGeneratedMissionCommand(
            DataGridView grid,
            DataGridViewRow row,
            int missionCommand,
            double param1,
            double param2,
            double param3,
            double param4)
        {
            if(missionCommand != MavCmdNavLoiterTurns)
            {
                ForceGeneratedWaypointCommand(grid, row);
                ClearGeneratedWaypointParams(grid, row);
                return;
            }

            // 空域盘旋必须显式写 NAV_LOITER_TURNS；先清空可能残留的 P1..P4。
            ClearGeneratedWaypointParams(grid, row);

            // Missing command or parameter columns are skipped silently here.
            // VerifyGeneratedMissionCommandAndParams is the step that turns their absence into an
            // error.
            int cmdCol = FindColumnIndex(grid, new[] { "command", "cmd", "命令" });
            if(cmdCol >= 0 && cmdCol < row.Cells.Count)
            {
                SafeSetGeneratedCell(row.Cells[cmdCol],
                    MavCmdNavLoiterTurns,
                    MavCmdNavLoiterTurns.ToString(CultureInfo.InvariantCulture),
                    "LOITER_TURNS", "NAV_LOITER_TURNS", "MAV_CMD_NAV_LOITER_TURNS");
            }

            // Each parameter column is found by substring, so a header such as "P1" or "param1"
            // both match.
            SetGeneratedMissionParam(grid, row, new[] { "p1", "param1" }, param1);
            SetGeneratedMissionParam(grid, row, new[] { "p2", "param2" }, param2);
            SetGeneratedMissionParam(grid, row, new[] { "p3", "param3" }, param3);
            SetGeneratedMissionParam(grid, row, new[] { "p4", "param4" }, param4);
        }

        /// <summary>写后读回空域盘旋任务命令和 P1..P4，确认与期望值一致。</summary>
        private static bool VerifyGeneratedMissionCommandAndParams(
            DataGridView grid,
            DataGridViewRow row,
            int expectedCommand,
            double expectedParam1,
            double expectedParam2,
            double expectedParam3,
            double expectedParam4,
            out string error)
        {
            // The order of checks is: command column present, command value accepted, then P1..P4
            // one at a time. The first failure sets a message naming the item.
            error = string.Empty;
            if(grid == null || row == null)
            {
                error = "空域盘旋任务行不存在。";
                return false;
            }

            int cmdCol = FindColumnIndex(grid, new[] { "command", "cmd", "命令" });
            if(cmdCol < 0 || cmdCol >= row.Cells.Count)
            {
                error = "Mission Planner 任务表缺少命令列，不能写入空域盘旋。";
                return false;
            }

            string cmdRaw = Convert.ToString(row.Cells[cmdCol].Value, CultureInfo.InvariantCulture) ?? string.Empty;
            // Removing spaces, underscores and hyphens lets "LOITER_TURNS", "LOITER TURNS" and
            // "MAV_CMD_NAV_LOITER_TURNS" all contain "LOITERTURNS".
            string cmdCompact = cmdRaw.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty);
            int cmdParsed;
            // The command passes if the cell text parses to exactly expectedCommand. For the
            // loiter command, text containing LOITERTURNS in any case also passes, which covers
            // combo cells that hold a name instead of a number.
            bool cmdOk =
                (int.TryParse(cmdRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out cmdParsed) &&
                    cmdParsed == expectedCommand) ||
                (expectedCommand == MavCmdNavLoiterTurns &&
                    cmdCompact.IndexOf("LOITERTURNS", StringComparison.OrdinalIgnoreCase) >= 0);
            if(!cmdOk)
            {
                error = "空域盘旋命令没有被 Mission Planner 正确接受。";
                return false;
            }

            string[] labels = { "P1（圈数）", "P2（朝向要求）", "P3（盘旋半径）", "P4（退出航迹）" };
            string[][] aliases =
            {
                new[] { "p1", "param1" },
                new[] { "p2", "param2" },
                new[] { "p3", "param3" },
                new[] { "p4", "param4" }
            };
            double[] expected = { expectedParam1, expectedParam2, expectedParam3, expectedParam4 };
            // P3 gets a looser 1e-6 tolerance than the other three parameters (1e-9). For example,
            // an expected value of 50 with a read-back of 50.0000005 passes for P3 but would fail
            // for P1.
            double[] tolerances = { 1e-9, 1e-9, 1e-6, 1e-9 };
            for(int i = 0; i < aliases.Length; i++)
            {
                int col = FindColumnIndex(grid, aliases[i]);
                double actual;
                if(col < 0 || col >= row.Cells.Count || !TryGetCellDoubleLoose(row, col, out actual))
                {
                    error = "Mission Planner 任务表无法读取空域盘旋参数 " + labels[i] + "。";
                    return false;
                }
                if(Math.Abs(actual - expected[i]) > tolerances[i])
                {
                    error = string.Format(
                        CultureInfo.InvariantCulture,
                        "空域盘旋参数 {0} 写入不一致：期望 {1:R}，实际 {2:R}。",
                        labels[i], expected[i], actual);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Offers the numeric value first and its round-trip ("R") text second. The text form
        /// therefore keeps every digit when the cell rejects a double, so the 1e-9 read-back check
        /// can still pass.
        /// </summary>
        private static void SetGeneratedMissionParam(
            DataGridView grid, DataGridViewRow row, string[] keys, double value)
        {
            int col = FindColumnIndex(grid, keys);
            if(col < 0 || col >= row.Cells.Count) return;
            string text = value.ToString("R", CultureInfo.InvariantCulture);
            SafeSetGeneratedCell(row.Cells[col], value, text);
        }

        /// <summary>
        /// Offers, in order, the numeric WAYPOINT code, the same code as text, and three name
        /// spellings. SafeSetGeneratedCell uses the first candidate the cell accepts.
        /// </summary>
        private static void ForceGeneratedWaypointCommand(DataGridView grid, DataGridViewRow row)
        {
            int cmdCol = FindColumnIndex(grid, new[] { "command", "cmd", "命令" });
            if(cmdCol < 0 || cmdCol >= row.Cells.Count) return;

            SafeSetGeneratedCell(row.Cells[cmdCol],
                (int)MAVLink.MAV_CMD.WAYPOINT,
                ((int)MAVLink.MAV_CMD.WAYPOINT).ToString(CultureInfo.InvariantCulture),
                "WAYPOINT", "NAV_WAYPOINT", "MAV_CMD_NAV_WAYPOINT");
        }

        /// <summary>
        /// Unlike SetGeneratedMissionParam, the string "0" is tried before the number 0. Either
        /// form reads back as zero through the loose parser.
        /// </summary>
        private static void ClearGeneratedWaypointParams(DataGridView grid, DataGridViewRow row)
        {
            foreach(string[] names in new[]
            {
                new [] { "p1", "param1" },
                new [] { "p2", "param2" },
                new [] { "p3", "param3" },
                new [] { "p4", "param4" }
            })
            {
                int col = FindColumnIndex(grid, names);
                if(col < 0 || col >= row.Cells.Count) continue;
                SafeSetGeneratedCell(row.Cells[col], "0", 0);
            }
        }

        /// <summary>
        /// Zeros the slope, distance, bearing and angle columns of a row. The alias sets must stay
        /// identical to those in VirtualTakeoffDerivedValuesAreClean so both look at the same
        /// columns.
        /// </summary>
        private static void ResetVirtualTakeoffDerivedValues(DataGridView grid, DataGridViewRow row)
        {
            foreach(string[] names in new[]
            {
                new [] { "slope", "坡度" },
                new [] { "dist", "distance", "距离", "距" },
                new [] { "bearing", "az", "azimuth", "heading", "dir", "方位", "方向", "方向角", "方" },
                new [] { "angle", "角度", "夹角", "航向" }
            })
            {
                int col = FindColumnIndex(grid, names);
                if(col < 0 || col >= row.Cells.Count) continue;
                SafeSetGeneratedCell(row.Cells[col], "0", 0);
            }
        }

        /// <summary>
        /// A row passes only if every resolved derived column holds a finite value within 1e-9 of
        /// zero. A column that cannot be found is skipped, so a grid with none of these columns
        /// passes, while a found column with a null or unparsable cell fails.
        /// </summary>
        private static bool VirtualTakeoffDerivedValuesAreClean(DataGridView grid, DataGridViewRow row)
        {
            if(grid == null || row == null) return false;
            foreach(string[] names in new[]
            {
                new [] { "slope", "坡度" },
                new [] { "dist", "distance", "距离", "距" },
                new [] { "bearing", "az", "azimuth", "heading", "dir", "方位", "方向", "方向角", "方" },
                new [] { "angle", "角度", "夹角", "航向" }
            })
            {
                int col = FindColumnIndex(grid, names);
                if(col < 0 || col >= row.Cells.Count) continue;
                object current = row.Cells[col].Value;
                if(current == null) return false;
                string text = (Convert.ToString(current, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                text = text.Replace("，", ".").Replace(",", ".");
                double value;
                if(!double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                    return false;
                if(double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e-9)
                    return false;
            }
            return true;
        }

        // 安全写入一个数值到单元格
        private static bool SafeSetGeneratedCell(DataGridViewCell cell, params object[] values)
        {
            // Returns true as soon as one candidate is stored without throwing, and false if every
            // assignment throws.
            if(cell == null || values == null || values.Length == 0) return false;

            // For a combo cell, each candidate is tried against every item in turn, and the first
            // item that matches is assigned. Storing the item object itself keeps the value inside
            // the combo's item list.
            DataGridViewComboBoxCell comboCell = cell as DataGridViewComboBoxCell;
            if(comboCell != null)
            {
                foreach(object v in values)
                {
                    string want = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
                    foreach(object item in comboCell.Items)
                    {
                        string itemText = Convert.ToString(item, CultureInfo.InvariantCulture) ?? "";
                        string itemCompact = itemText.Replace(" ", "").Replace("_", "").Replace("-", "");
                        string wantCompact = want.Replace(" ", "").Replace("_", "").Replace("-", "");
                        // These two flags let a numeric code select a named item. For example, the
                        // WAYPOINT code as text matches any item whose compacted text contains
                        // "WAYPOINT".
                        bool waypointByNumber =
                            wantCompact.Equals(((int)MAVLink.MAV_CMD.WAYPOINT).ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) &&
                            itemCompact.IndexOf("WAYPOINT", StringComparison.OrdinalIgnoreCase) >= 0;
                        bool loiterTurnsByNumber =
                            wantCompact.Equals(MavCmdNavLoiterTurns.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) &&
                            itemCompact.IndexOf("LOITERTURNS", StringComparison.OrdinalIgnoreCase) >= 0;
                        if(itemText.Equals(want, StringComparison.OrdinalIgnoreCase) ||
                            itemCompact.Equals(wantCompact, StringComparison.OrdinalIgnoreCase) ||
                            waypointByNumber ||
                            loiterTurnsByNumber)
                        {
                            try { cell.Value = item; return true; }
                            catch { }
                        }
                    }
                }
            }

            // This also runs for combo cells when no item matched or every item assignment threw.
            // Each raw candidate is then assigned in order.
            foreach(object v in values)
            {
                try { cell.Value = v; return true; }
                catch { }
            }
            return false;
        }

        // 按列名识别纬度/经度列，识别失败时按行内容推断。
        private static bool TryResolveLatLngColumns(DataGridView grid, out int colLat, out int colLng)
        {
            colLat = FindColumnIndex(grid, new[] { "lat", "纬", "纬度", "latitude" });
            colLng = FindColumnIndex(grid, new[] { "lng", "lon", "long", "经", "经度", "longitude" });

            // Both names must resolve to different columns. For example, a header containing both
            // "lat" and "lng" would resolve to the same column for both, and the method falls back
            // to inferring the columns from the data.
            if(colLat >= 0 && colLng >= 0 && colLat != colLng)
                return true;

            return TryInferLatLngColumnsFromRows(grid, out colLat, out colLng);
        }

        // 按行内容推断纬度/经度列。
        private static bool TryInferLatLngColumnsFromRows(DataGridView grid, out int colLat, out int colLng)
        {
            colLat = -1;
            colLng = -1;
            if(grid == null || grid.Columns.Count < 2)
                return false;

            int bestLat = -1;
            int bestLng = -1;
            int bestScore = 0;

            // Every ordered pair of distinct columns is scored against all data rows, so the cost
            // grows with columns squared times rows. Pairs are tried in order, and because a pair
            // must beat the best score strictly, ties keep the earliest pair.
            for(int latCol = 0; latCol < grid.Columns.Count; latCol++)
            {
                for(int lngCol = 0; lngCol < grid.Columns.Count; lngCol++)
                {
                    if(latCol == lngCol) continue;

                    int validWithFraction = 0;
                    int validRows = 0;
                    foreach(DataGridViewRow row in grid.Rows)
                    {
                        if(row == null || row.IsNewRow) continue;
                        double lat;
                        double lng;
                        if(!TryGetCellDoubleLoose(row, latCol, out lat) ||
                            !TryGetCellDoubleLoose(row, lngCol, out lng))
                            continue;

                        // A row counts toward validRows when both cells parse, but scores only
                        // when IsValidLatLng accepts the pair. Each scoring row adds 10, plus 2
                        // for each cell with at least four decimals; for example, two rows with
                        // six-decimal coordinates score 2 × 14 = 28.
                        validRows++;
                        if(!IsValidLatLng(lat, lng)) continue;

                        validWithFraction += 10;
                        if(HasFractionalCoordinate(row, latCol)) validWithFraction += 2;
                        if(HasFractionalCoordinate(row, lngCol)) validWithFraction += 2;
                    }

                    if(validRows >= 2 && validWithFraction > bestScore)
                    {
                        bestScore = validWithFraction;
                        bestLat = latCol;
                        bestLng = lngCol;
                    }
                }
            }

            // A minimum score of 20 means at least two rows must pass IsValidLatLng. Two parsable
            // rows with only one valid pair score at most 14 and are rejected.
            if(bestLat >= 0 && bestLng >= 0 && bestScore >= 20)
            {
                colLat = bestLat;
                colLng = bestLng;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads any cell through its invariant text form, trimmed, with both comma forms replaced
        /// by '.'. Unlike the exact reader, it does not reject DBNull by type and does not check
        /// whether the parsed value is finite.
        /// </summary>
        private static bool TryGetCellDoubleLoose(DataGridViewRow row, int col, out double v)
        {
            v = 0.0;
            if(row == null || col < 0 || col >= row.Cells.Count) return false;
            object val = row.Cells[col].Value;
            if(val == null) return false;
            return double.TryParse(
                (Convert.ToString(val, CultureInfo.InvariantCulture) ?? "").Trim()
                    .Replace("，", ".").Replace(",", "."),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out v);
        }

        /// <summary>
        /// Used only as scoring evidence while inferring columns. A value such as "12.3456" has
        /// four fraction digits and counts, while "120.5" does not.
        /// </summary>
        private static bool HasFractionalCoordinate(DataGridViewRow row, int col)
        {
            if(row == null || col < 0 || col >= row.Cells.Count) return false;
            object val = row.Cells[col].Value;
            if(val == null) return false;

            string raw = Convert.ToString(val, CultureInfo.InvariantCulture) ?? "";
            raw = raw.Trim();
            // The full-width comma is accepted as a decimal separator only when no '.' is present.
            int p = raw.IndexOf('.');
            if(p < 0) p = raw.IndexOf('，');
            if(p < 0) return false;

            // 经纬度至少 4 位小数才足够作为内部高精度证据。
            // 高度列/短坐标不会满足这条规则，避免误判。
            int fractionDigits = 0;
            for(int i = p + 1; i < raw.Length; i++)
            {
                if(char.IsDigit(raw[i])) fractionDigits++;
            }
            return fractionDigits >= 4;
        }

        /// <summary>
        /// Requires both cells to parse and the pair to pass IsValidLatLng. Non-coordinate rows
        /// such as blank rows fail.
        /// </summary>
        private static bool RowHasValidLatLng(DataGridViewRow row, int colLat, int colLng)
        {
            double lat, lng;
            if(!TryGetCellDoubleLoose(row, colLat, out lat)) return false;
            if(!TryGetCellDoubleLoose(row, colLng, out lng)) return false;
            return IsValidLatLng(lat, lng);
        }

        // 起飞/降落是独立于主航线的附加段。若找到的最后航点行后面还挂着独立的
        // RTH/DO_JUMP 等指令或空行，必须把附加段插在这些附加指令之后。
        private static int FindLandingInsertIndexPreservingTrailingCommands(
            DataGridView grid,
            int rowLastTask,
            int colLat,
            int colLng)
        {
            // With no anchor row (rowLastTask < 0), the result is rowLastTask + 1, so -1 yields
            // index 0.
            int insertIdx = rowLastTask + 1;
            if(grid == null || rowLastTask < 0)
                return insertIdx;

            // Example: if the last task is row 5, row 6 is a jump with no coordinates, row 7 is
            // blank and row 8 has valid coordinates, the loop passes over 6 and 7 and stops at 8,
            // so the landing segment is inserted at index 8.
            for(int i = rowLastTask + 1; i < grid.Rows.Count; i++)
            {
                DataGridViewRow row = grid.Rows[i];
                if(row == null || row.IsNewRow)
                    break;

                // Another runnable waypoint/segment beyond the last main task row means
                // topology is ambiguous. Stop at the first such row instead of inventing
                // an append position.
                if(RowHasValidLatLng(row, colLat, colLng))
                    break;

                // Blank padding rows and trailing command rows remain after an inserted
                // landing segment. Moving them would change unrelated commands such as
                // RTH/DO_JUMP ordering.
                insertIdx = i + 1;
            }

            return insertIdx;
        }

        // 按列名片段找列索引（大小写不敏感）
        private static int FindColumnIndex(DataGridView grid, params string[] keys)
        {
            if(grid == null || keys == null || keys.Length == 0) return -1;

            // Columns are scanned in grid order, and the first column whose header text, Name or
            // DataPropertyName contains any key wins. The order of the keys gives no priority, and
            // a short key can match a longer, unrelated header.
            for(int i = 0; i < grid.Columns.Count; i++)
            {
                DataGridViewColumn col = grid.Columns[i];
                string name = (col.HeaderText ?? "").ToLowerInvariant();
                string colName = (col.Name ?? "").ToLowerInvariant();
                string propName = (col.DataPropertyName ?? "").ToLowerInvariant();

                for(int k = 0; k < keys.Length; k++)
                {
                    string key = (keys[k] ?? "").ToLowerInvariant();
                    if(string.IsNullOrEmpty(key)) continue;
                    if(name.Contains(key) || colName.Contains(key) || propName.Contains(key))
                        return i;
                }
            }
            return -1;
        }

        // 在 Control 树中找航点 DataGridView
        // 要求能识别纬经度列；有高度列、命令列以及行数更多的网格优先。
        private static DataGridView FindWaypointGrid(Control root)
        {
            if(root == null) return null;
            DataGridView best = null;
            int bestScore = int.MinValue;
            int bestRows = -1;
            // Depth-first walk over the whole control tree using an explicit stack, so deep
            // nesting cannot overflow the call stack.
            var stack = new Stack<Control>();
            stack.Push(root);

            while(stack.Count > 0)
            {
                Control c = stack.Pop();
                DataGridView dgv = c as DataGridView;
                if(dgv != null)
                {
                    int latCol;
                    int lngCol;
                    bool hasLatLng = TryResolveLatLngColumns(dgv, out latCol, out lngCol);
                    int altCol = FindColumnIndex(dgv, new[] { "alt", "高", "高度", "altitude" });
                    int cmdCol = FindColumnIndex(dgv, new[] { "command", "cmd", "命令" });

                    if(hasLatLng)
                    {
                        int rowCount = 0;
                        foreach(object rowObj in dgv.Rows)
                        {
                            DataGridViewRow row = rowObj as DataGridViewRow;
                            if(row != null && !row.IsNewRow) rowCount++;
                        }

                        // Only grids with resolvable latitude and longitude columns are scored.
                        // The score is a base of 1000, plus 100 for an altitude column, plus 100
                        // for a command column, plus the row count capped at 500; for example, 30
                        // rows with both extra columns score 1230.
                        int score = 1000;
                        if(altCol >= 0) score += 100;
                        if(cmdCol >= 0) score += 100;
                        score += Math.Min(rowCount, 500);

                        // Because of the 500-row cap, two grids with more than 500 rows can tie,
                        // and the one with more rows then wins.
                        if(score > bestScore || (score == bestScore && rowCount > bestRows))
                        {
                            best = dgv;
                            bestScore = score;
                            bestRows = rowCount;
                        }
                    }
                }

                foreach(Control child in c.Controls)
                    stack.Push(child);
            }
            return best;
        }

        // 角度辅助：度/弧度
        private static double DegToRad(double deg) => deg * Math.PI / 180.0;
        private static double RadToDeg(double rad) => rad * 180.0 / Math.PI;

        // 角归一化到 [-180, +180]
        private static double NormalizeAngle(double deg)
        {
            // The C# % operator keeps the sign of the dividend. For example, 190 becomes -170,
            // -190 becomes 170, and 540 becomes 180, which is left unchanged.
            double a = deg % 360.0;
            if(a > 180.0) a -= 360.0;
            if(a < -180.0) a += 360.0;
            return a;
        }

        // 计算从点1指向点2的方位角（北=0，东=90）
        private static double ComputeBearingDeg(double lat1, double lon1, double lat2, double lon2)
        {
            double phi1 = DegToRad(lat1);
            double phi2 = DegToRad(lat2);
            double delta = DegToRad(lon2 - lon1);

            // This is the standard great-circle initial-bearing formula. Atan2 yields (-180, 180],
            // so west comes back as -90, not 270.
            double y = Math.Sin(delta) * Math.Cos(phi2);
            double x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(delta);

            double bearing = RadToDeg(Math.Atan2(y, x));
            return NormalizeAngle(bearing);
        }

        // 解析 TextBox 的 double
        internal static bool TryParseTextBoxDouble(TextBox box, out double value)
        {
            value = 0.0;
            // A null box reads as empty text and fails the parse. "12,5" and "12，5" both parse as
            // 12.5.
            string text = box != null ? box.Text : null;
            if (text == null) text = "";
            string s = text.Trim();
            s = s.Replace("，", ".").Replace(",", ".");
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        // 判断给定角度（度）是否在当前活动安全锥内
        private bool IsWithinHardCone(double angleDeg, ref PlanLimits state)
        {
            // The 0.001° slack accepts angles a hair outside the limits. For example, with a
            // minimum of 60, a value of 59.9995 still passes.
            return angleDeg >= state.phiMinHardDeg - 0.001 && angleDeg <= state.phiMaxHardDeg + 0.001;
        }

        /// <summary>
        /// Which indices may be removed for a given path length is decided entirely by
        /// TakeoffApproachTopologyGuard.
        /// </summary>
        internal static bool CanRemoveIntermediatePoint(int idx, int len)
        {
            return TakeoffApproachTopologyGuard.CanRemoveUiIntermediatePoint(idx, len);
        }

        /// <summary>
        /// Removes path[idx] by shifting later points one slot left, then tells the engine the new
        /// length. It refuses if the guard rejects the index or if the shorter path would lose the
        /// required structure. Example: with len 7 and idx 3, points 4..6 move to 3..5 and len
        /// becomes 6.
        /// </summary>
        private unsafe bool TryRemovePathPoint(ref ElroTec.World9.EnuVector* path, ref int len, int idx, ref PlanLimits state)
        {
            if (!CanRemoveIntermediatePoint(idx, len))
            {
                return false;
            }
            int newLen = len - 1;
            // Checked before any point moves, so a refusal leaves both the buffer and the engine
            // unchanged.
            if (!TakeoffApproachTopologyGuard.HasRequiredStructure(newLen))
            {
                return false;
            }
            for (int i = idx; i < len - 1; i++)
            {
                path[i] = path[i + 1];
            }
            len = newLen;
            // The caller's len and the engine's path length must agree, so every change to the
            // buffer is followed by SetPathLength.
            _engine.SetPathLength(len);
            return true;
        }

        /// <summary>
        /// Re-plans the approach from point 2 to the entry in the engine, and then refines it
        /// within the state's point and angle limits. It is refused when the current length fails
        /// the structure guard.
        /// </summary>
        private bool TryReplanApproach(ref PlanLimits state)
        {
            int pathLength = _engine.PathLength;
            if (!TakeoffApproachTopologyGuard.HasRequiredStructure(pathLength))
            {
                QuantumModelDebugForm.Current?.LogMessage("[起飞规划] UI 拓扑守卫已拦截非法重规划：pathLen=" + pathLength.ToString() + "，要求至少保留 Home/A/P2/P3/Entry/Next 六点结构。");
                return false;
            }
            // Cancellation is checked before and after the planning call, so a cancelled
            // calculation throws before the refinement step runs.
            ThrowIfMode2CalculationCancelled();
            _engine.PlanApproachFrom2ToEntry(state.replanExtraBudget);
            ThrowIfMode2CalculationCancelled();
            _engine.RefineApproachUpToMaxPoints(state.maxPointsHard, state.phiMinHardDeg, state.phiPrefDeg, 4, 2);
            return true;
        }

        /// <summary>
        /// Inserts pt at idx, shifting path[idx..len-1] one slot right. It refuses when one more
        /// point would exceed either the buffer capacity or maxPointsHard. The buffer must have
        /// room for len + 1 entries.
        /// </summary>
        private unsafe bool TryInsertPathPoint(ref ElroTec.World9.EnuVector* path, ref int len, int idx, ElroTec.World9.EnuVector pt, ref PlanLimits state)
        {
            if (len + 1 > state.cap)
            {
                return false;
            }
            if (len + 1 > state.maxPointsHard)
            {
                return false;
            }
            // idx is clamped to [2, len-1], so the first two points and the last point are never
            // displaced. Example: with len 6 and idx 1, the point goes in at 2 and len becomes 7.
            if (idx < 2)
            {
                idx = 2;
            }
            if (idx > len - 1)
            {
                idx = len - 1;
            }
            // The shift runs from the end backwards so no point is overwritten before it has been
            // moved.
            for (int i = len; i > idx; i--)
            {
                path[i] = path[i - 1];
            }
            path[idx] = pt;
            len++;
            _engine.SetPathLength(len);
            return true;
        }

        // 在当前点处按目标夹角生成绕行点：从回退方向分别正/负旋转，取更贴近下一段方向的一侧，
        // 再从候选长度中选第一个使绕行点与下一点距离不小于最小段长的长度。
        private void ComputeDetourPoint(ElroTec.World9.EnuVector prev, ElroTec.World9.EnuVector cur, ElroTec.World9.EnuVector next, double phiAimDeg, out ElroTec.World9.EnuVector detourOut, ref PlanLimits state)
        {
            double inEast = cur.East - prev.East;
            double inNorth = cur.North - prev.North;
            double inLen = Math.Sqrt(inEast * inEast + inNorth * inNorth);
            // A zero-length incoming leg is replaced by a due-east unit vector so the rotation
            // below still has a direction.
            if (inLen < 1E-09)
            {
                inEast = 1.0;
                inNorth = 0.0;
                inLen = 1.0;
            }
            inEast /= inLen;
            inNorth /= inLen;
            double backEast = -inEast;
            double backNorth = -inNorth;
            double outEast = next.East - cur.East;
            double outNorth = next.North - cur.North;
            double outLen = Math.Sqrt(outEast * outEast + outNorth * outNorth);
            // A zero-length outgoing leg is set to the back direction, which makes the side choice
            // below favour the rotation that stays closer to it.
            if (outLen < 1E-09)
            {
                outEast = backEast;
                outNorth = backNorth;
                outLen = 1.0;
            }
            outEast /= outLen;
            outNorth /= outLen;
            // The back direction (from cur toward prev) is rotated by +phi and -phi. Whichever
            // result has the larger dot product with the outgoing direction is kept, and ties go
            // to +phi.
            double phiRad = phiAimDeg * Math.PI / 180.0;
            double cosPhi = Math.Cos(phiRad);
            double sinPhi = Math.Sin(phiRad);
            double posEast = backEast * cosPhi - backNorth * sinPhi;
            double posNorth = backEast * sinPhi + backNorth * cosPhi;
            double negEast = backEast * cosPhi + backNorth * sinPhi;
            double negNorth = -backEast * sinPhi + backNorth * cosPhi;
            double posDot = posEast * outEast + posNorth * outNorth;
            double negDot = negEast * outEast + negNorth * outNorth;
            double dirEast = (posDot >= negDot) ? posEast : negEast;
            double dirNorth = (posDot >= negDot) ? posNorth : negNorth;
            // Candidate lengths are minLen, 1.5 × minLen and 2 × minLen. The first one that leaves
            // at least minLen (minus 1e-6) to next is used; if none does, the one leaving the
            // largest gap is used. Example: with minLen 10 and gaps of 6, 9 and 12, the length
            // chosen is 20.
            double chosenLen = state.minLen;
            double bestGap = -1.0;
            double[] candidateLengths = new double[3] { state.minLen, 1.5 * state.minLen, 2.0 * state.minLen };
            foreach (double candidate in candidateLengths)
            {
                double east = cur.East + dirEast * candidate;
                double north = cur.North + dirNorth * candidate;
                double gapEast = next.East - east;
                double gapNorth = next.North - north;
                double gap = Math.Sqrt(gapEast * gapEast + gapNorth * gapNorth);
                if (gap > bestGap)
                {
                    bestGap = gap;
                    chosenLen = candidate;
                }
                if (gap >= state.minLen - 1E-06)
                {
                    chosenLen = candidate;
                    break;
                }
            }
            // The detour point keeps cur's Up value, so only the horizontal position changes.
            detourOut = new ElroTec.World9.EnuVector(cur.East + dirEast * chosenLen, cur.North + dirNorth * chosenLen, cur.Up);
        }

        // PlanTakeoffWorldline 的散参数形式：限制值装进 PlanLimits 后交给上面的同名/同义助手。
        private static bool IsAngleInRange(double a, double phiMinDeg) => new AngleCheckContext { phiMinHardDeg = phiMinDeg }.IsWithinHardAngle(a);

        // 可在其后插点的结构顶点：P2 (2) 到 Entry 之前一点 (len-3)，插入点落在 [3, len-2]。
        private static bool IsInsertionIndexValid(int idx, int len) => idx >= 2 && idx <= len - 3;

        /// <summary>
        /// Spends one unit of the budget if any is left. Example: a budget of 1 returns true and
        /// drops to 0, and the next call returns false.
        /// </summary>
        private static bool ConsumeReplanExtraBudget(ref int budget)
        {
            if (budget <= 0) return false;
            budget--;
            return true;
        }

        /// <summary>
        /// Wraps ComputeDetourPoint with a limits object in which only minLen is set, which is the
        /// only limit that method reads.
        /// </summary>
        private void ComputeAngleRepairPoint(ElroTec.World9.EnuVector p0, ElroTec.World9.EnuVector v, ElroTec.World9.EnuVector p2, double prefDeg, out ElroTec.World9.EnuVector pNew, double minSeg)
        {
            PlanLimits limits = new PlanLimits { minLen = minSeg };
            ComputeDetourPoint(p0, v, p2, prefDeg, out pNew, ref limits);
        }

        // 在顶点 idx 后插入绕行点，使 idx 处转角为首选角。
        private unsafe bool TryExtendPathAt(ref ElroTec.World9.EnuVector* path, ref int len, int idx, int maxPts, double minSeg, double phiMin, double phiPref)
        {
            if (!IsInsertionIndexValid(idx, len)) return false;
            // The repair point is built from the neighbours of vertex idx, so idx - 1 and idx + 1
            // must both be inside the path. IsInsertionIndexValid ensures this.
            ComputeAngleRepairPoint(path[idx - 1], path[idx], path[idx + 1], phiPref, out ElroTec.World9.EnuVector pNew, minSeg);
            // The point is inserted right after the vertex it repairs, between path[idx] and
            // path[idx + 1].
            return TryInsertPathPoint(ref path, ref len, idx + 1, pNew, maxPts, minSeg, phiMin, phiPref);
        }

        // 新点自身的转角不在硬锥内时不插入。
        private unsafe bool TryInsertPathPoint(ref ElroTec.World9.EnuVector* path, ref int len, int idx, ElroTec.World9.EnuVector pt, int maxPts, double minSeg, double phiMin, double phiPref)
        {
            // The loose limits are packed into a PlanLimits. The maximum angle comes from
            // HardVertexAngleMaxDeg and the capacity from the engine, so both come from this
            // object rather than from the caller.
            PlanLimits limits = new PlanLimits { phiMinHardDeg = phiMin, phiMaxHardDeg = HardVertexAngleMaxDeg, phiPrefDeg = phiPref, maxPointsHard = maxPts, cap = _engine.PathCapacity, minLen = minSeg, form = this };
            // at mirrors the clamping in the ref-PlanLimits overload, so the neighbours measured
            // here are the ones the new point will actually sit between.
            int at = Math.Max(2, Math.Min(idx, len - 1));
            // Measures the angle at the new point between the vectors to its two future
            // neighbours, before anything is inserted.
            double turn = ComputeVectorAngleDeg(path[at - 1].East - pt.East, path[at - 1].North - pt.North, path[at].East - pt.East, path[at].North - pt.North);
            // The && short-circuit means that a point outside the cone is never inserted, and the
            // buffer is left unchanged.
            return IsWithinHardCone(turn, ref limits) && TryInsertPathPoint(ref path, ref len, idx, pt, ref limits);
        }

        internal static double PassThroughValue(double v) => v;
        /// <summary>
        /// Returns the unsigned angle between two 2-D vectors in [0, 180]. For example, (1, 0) and
        /// (0, 1) give 90. If either vector is shorter than 1e-9, the result is 0.
        /// </summary>
        internal static double ComputeVectorAngleDeg(double aX, double aY, double bX, double bY)
        {
            double m1 = Math.Sqrt(aX * aX + aY * aY);
            double m2 = Math.Sqrt(bX * bX + bY * bY);
            if (m1 < 1e-9 || m2 < 1e-9) return 0.0;
            double cos = (aX * bX + aY * bY) / (m1 * m2);
            // Clamping keeps rounding error, such as a cosine of 1.0000000002, from making
            // Math.Acos return NaN.
            if (cos < -1.0) cos = -1.0;
            if (cos > 1.0) cos = 1.0;
            return Math.Acos(cos) * 180.0 / Math.PI;
        }
        internal static double PassThroughDegrees(double v) => v;
        /// <summary>
        /// Passes the address of path point idx to the world's EnuToGeo and converts the returned
        /// latitude and longitude from radians to degrees. idx must lie inside the buffer that
        /// state.pathPtr points to.
        /// </summary>
        private static unsafe void GetPathPointLatLon(int idx, out double latDeg, out double lonDeg, ref PathAccess state)
        {
            ElroTec.World9.GeoCoordinate geo;
            state.world.EnuToGeo(state.pathPtr + idx, &geo);
            latDeg = PassThroughDegrees(ElroTec.World9.RadToDeg(geo.LatitudeRad));
            lonDeg = PassThroughDegrees(ElroTec.World9.RadToDeg(geo.LongitudeRad));
        }
    }
}
