/*
 * Moves a Mission Planner flight plan so that a base position lands exactly on a target, and every
 * other moved point follows through one rigid transform. Each public entry point only chooses the
 * moved set, the base and a target-resolver delegate, then hands them to Run. Run reads Home and
 * the Commands grid fresh through TryReadMission and resolves the base, the moved points and the
 * target, in that order. It then computes new coordinate text for each point into an undo
 * snapshot, writes that snapshot, and finally records it with the undo broker. State comes only
 * from FlightPlanner.instance and the current Home, and is read anew on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MissionPlanner.GCSViews;
using MissionPlanner.Utilities;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// 航线刚体平移引擎：WaypointShiftService 的每个入口都转到这里。
    ///
    /// - 点号 0 是 Home，n 是 Commands 表中第 n 个地理命令行（与 WaypointNativeBuffer 的编号一致）；
    /// - 整条航线（Home 与全部地理行）或所选点号按同一个 RigidTransform 移动，基点正好落在目标上；
    /// - 写回与撤回都经 CommercialShiftUndoBroker，一次平移就是一个撤回步骤。
    /// Every failure is shown to the owner and returns false with nothing left written.
    /// </summary>
    internal static class CommercialWaypointShiftService
    {
        /// <summary>
        /// Title of every warning box that Fail shows.
        /// </summary>
        private const string Caption = "平移失败";

        /// <summary>
        /// Result of one TryReadMission call. Points[0] is always Home (PointNo 0, RowIndex -1);
        /// geographic grid rows follow in grid order, numbered from 1.
        /// </summary>
        private sealed class Mission
        {
            public DataGridView Grid;
            public int LatColumn;
            public int LngColumn;
            public PointLatLngAlt Home;
            /// <summary>
            /// Raw text of the Home text boxes, kept so the undo snapshot can restore exactly what
            /// was shown; null when a box is absent.
            /// </summary>
            public string HomeLatText;
            public string HomeLngText;
            public readonly List<BoxSelectedWaypointInfo> Points = new List<BoxSelectedWaypointInfo>();
        }

        /// <summary>
        /// A resolved destination: Lat/Lng feed the transform, while LatText/LngText are the
        /// strings that get written.
        /// </summary>
        private sealed class Target
        {
            public double Lat;
            public double Lng;
            public string LatText;
            public string LngText;
        }

        // ---- whole mission ----

        public static bool TryShiftFromHomeToTarget(decimal targetLat, decimal targetLon, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            // Point 0 is Home, so Home is the base; a null baseCoordinate makes Run look the base
            // up among the mission points.
            return Run("MissionShift", null, 0, null, ToCoordinate(targetLat, targetLon), outDecimals, owner, roundOutput);
        }

        public static bool TryShiftByCoordinateBaseToTarget(decimal baseLat, decimal baseLon, decimal targetLat, decimal targetLon, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            // The -1 is only logged: because baseCoordinate is non-null, Run never sets basePoint,
            // so no point takes the target text directly and every point, Home included, goes
            // through the transform.
            return Run("MissionShift", null, -1, ToCoordinate(baseLat, baseLon), ToCoordinate(targetLat, targetLon), outDecimals, owner, roundOutput);
        }

        public static bool TryShiftFromPointNoToTarget(int basePointNo, decimal targetLat, decimal targetLon, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            return Run("MissionShift", null, basePointNo, null, ToCoordinate(targetLat, targetLon), outDecimals, owner, roundOutput);
        }

        public static bool TryShiftFromPointNoToTarget(int basePointNo, decimal targetLat, decimal targetLon, string targetLatText, string targetLonText, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            // The caller's target text is kept (trimmed) for writing instead of being regenerated
            // from the double.
            return Run("MissionShift", null, basePointNo, null, ToCoordinate((double)targetLat, (double)targetLon, targetLatText, targetLonText), outDecimals, owner, roundOutput);
        }

        public static bool TryShiftFromPointNoToTarget(int basePointNo, double targetLat, double targetLon, string targetLatText, string targetLonText, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            return Run("MissionShift", null, basePointNo, null, ToCoordinate(targetLat, targetLon, targetLatText, targetLonText), outDecimals, owner, roundOutput);
        }

        public static bool TryShiftFromPointNoByBearingDistance(int basePointNo, double bearingDeg, double distanceMeters, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            // Run calls the resolver with the base coordinates, so the target is distanceMeters
            // along bearingDeg from the base, formatted with outDecimals and roundOutput.
            return Run("MissionShift", null, basePointNo, null, ByBearing(bearingDeg, distanceMeters, outDecimals, roundOutput), outDecimals, owner, roundOutput);
        }

        public static bool TryShiftFromPointNoByBearingDistanceText(int basePointNo, string bearingDegText, string distanceMetersText, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            return Run("MissionShift", null, basePointNo, null, ByBearing(bearingDegText, distanceMetersText, outDecimals, roundOutput), outDecimals, owner, roundOutput);
        }

        public static bool TryShiftBaseToPointNo(int basePointNo, int targetPointNo, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            // The target point is looked up in the mission Run has just read, so point numbers
            // must match the current grid.
            return Run("MissionShift", null, basePointNo, null, ToPoint(targetPointNo), outDecimals, owner, roundOutput);
        }

        // ---- selected points ----

        public static bool TryShiftSelectedPointNosToTarget(IEnumerable<int> selectedPointNos, int basePointNo, decimal targetLat, decimal targetLon, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            // With selectedOnly, only the listed points move. The base must exist in the mission
            // but need not be selected; when it is selected, it takes the target exactly.
            return Run("SelectedShift", selectedPointNos, basePointNo, null, ToCoordinate(targetLat, targetLon), outDecimals, owner, roundOutput, true);
        }

        public static bool TryShiftSelectedPointNosToTarget(IEnumerable<int> selectedPointNos, int basePointNo, decimal targetLat, decimal targetLon, string targetLatText, string targetLonText, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            return Run("SelectedShift", selectedPointNos, basePointNo, null, ToCoordinate((double)targetLat, (double)targetLon, targetLatText, targetLonText), outDecimals, owner, roundOutput, true);
        }

        public static bool TryShiftSelectedPointNosToTarget(IEnumerable<int> selectedPointNos, int basePointNo, double targetLat, double targetLon, string targetLatText, string targetLonText, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            return Run("SelectedShift", selectedPointNos, basePointNo, null, ToCoordinate(targetLat, targetLon, targetLatText, targetLonText), outDecimals, owner, roundOutput, true);
        }

        public static bool TryShiftSelectedPointNosByBearingDistance(IEnumerable<int> selectedPointNos, int basePointNo, double bearingDeg, double distanceMeters, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            return Run("SelectedShift", selectedPointNos, basePointNo, null, ByBearing(bearingDeg, distanceMeters, outDecimals, roundOutput), outDecimals, owner, roundOutput, true);
        }

        public static bool TryShiftSelectedPointNosByBearingDistanceText(IEnumerable<int> selectedPointNos, int basePointNo, string bearingDegText, string distanceMetersText, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            return Run("SelectedShift", selectedPointNos, basePointNo, null, ByBearing(bearingDegText, distanceMetersText, outDecimals, roundOutput), outDecimals, owner, roundOutput, true);
        }

        public static bool TryShiftSelectedPointNosBaseToPointNo(IEnumerable<int> selectedPointNos, int basePointNo, int targetPointNo, int outDecimals, IWin32Window owner, bool roundOutput)
        {
            return Run("SelectedShift", selectedPointNos, basePointNo, null, ToPoint(targetPointNo), outDecimals, owner, roundOutput, true);
        }

        // ---- targets ----

        private static Func<Mission, double, double, Target> ToCoordinate(decimal lat, decimal lng)
        {
            // The invariant G29 text is both parsed back for the numeric value and written out, so
            // the double and the grid text come from the same string.
            string latText = lat.ToString("G29", CultureInfo.InvariantCulture);
            string lngText = lng.ToString("G29", CultureInfo.InvariantCulture);
            double la, lo;
            if (!CommercialHighPrecisionMath.TryParseCanonicalDouble(latText, out la) || !CommercialHighPrecisionMath.TryParseCanonicalDouble(lngText, out lo))
                return (m, bl, bg) => null;
            return ToCoordinate(la, lo, latText, lngText);
        }

        private static Func<Mission, double, double, Target> ToCoordinate(double lat, double lng, string latText, string lngText)
        {
            // Validity is checked when Run invokes the resolver, not when it is built; blank text
            // falls back to the double's round-trip "R" form.
            return (m, bl, bg) => !CommercialRigidShiftGeometry.IsValidCoordinate(lat, lng) ? null : new Target
            {
                Lat = lat,
                Lng = lng,
                LatText = string.IsNullOrWhiteSpace(latText) ? lat.ToString("R", CultureInfo.InvariantCulture) : latText.Trim(),
                LngText = string.IsNullOrWhiteSpace(lngText) ? lng.ToString("R", CultureInfo.InvariantCulture) : lngText.Trim()
            };
        }

        private static Func<Mission, double, double, Target> ByBearing(double bearingDeg, double distanceMeters, int decimals, bool roundOutput)
        {
            return (m, bl, bg) =>
            {
                CommercialRigidShiftGeometry.GeoPoint p;
                string latText, lngText;
                // bl/bg are the base latitude and longitude that Run passes in; the direct
                // solution uses the Mission Planner default projection axis constant.
                return CommercialRigidShiftGeometry.TryDirectForMpWrite(bl, bg, bearingDeg, distanceMeters, CommercialRigidShiftGeometry.MissionPlannerDefaultProjectionAxisMeters, decimals, roundOutput, out p, out latText, out lngText)
                    ? new Target { Lat = p.Latitude, Lng = p.Longitude, LatText = latText, LngText = lngText } : null;
            };
        }

        private static Func<Mission, double, double, Target> ByBearing(string bearingDegText, string distanceMetersText, int decimals, bool roundOutput)
        {
            return (m, bl, bg) =>
            {
                CommercialRigidShiftGeometry.GeoPoint p;
                string latText, lngText;
                // Same as the numeric overload, except that bearing and distance are parsed from
                // text inside TryDirectForMpWrite, so bad text surfaces as a null target.
                return CommercialRigidShiftGeometry.TryDirectForMpWrite(bl, bg, bearingDegText, distanceMetersText, CommercialRigidShiftGeometry.MissionPlannerDefaultProjectionAxisMeters, decimals, roundOutput, out p, out latText, out lngText)
                    ? new Target { Lat = p.Latitude, Lng = p.Longitude, LatText = latText, LngText = lngText } : null;
            };
        }

        private static Func<Mission, double, double, Target> ToPoint(int pointNo)
        {
            return (m, bl, bg) =>
            {
                // An unknown point number yields null; a found point's text is regenerated from
                // its double value, because null text is passed.
                BoxSelectedWaypointInfo p = m.Points.FirstOrDefault(x => x.PointNo == pointNo);
                return p == null ? null : ToCoordinate(p.Latitude, p.Longitude, null, null)(m, bl, bg);
            };
        }

        // ---- engine ----

        private static bool Run(string label, IEnumerable<int> selectedPointNos, int basePointNo, Func<Mission, double, double, Target> baseCoordinate,
                                Func<Mission, double, double, Target> resolveTarget, int outDecimals, IWin32Window owner, bool roundOutput, bool selectedOnly = false)
        {
            // Every shift attempt is logged with its base, decimals and rounding before any
            // validation.
            SaBinaryBlackBoxLog.Record("WaypointShift", label + ".Begin", SaBinaryBlackBoxLog.Level.Info, "basePointNo", basePointNo, "decimals", outDecimals, "roundOutput", roundOutput);
            Mission mission;
            string error;
            // The mission is read on each call, so point numbers and Home always reflect the grid
            // as it is now.
            if (!TryReadMission(out mission, out error)) return Fail(owner, error);

            BoxSelectedWaypointInfo basePoint = null;
            double baseLat, baseLng;
            if (baseCoordinate != null)
            {
                // Coordinate-base resolvers ignore the mission and base arguments, so zeros are
                // passed.
                Target b = baseCoordinate(mission, 0, 0);
                if (b == null) return Fail(owner, "基点坐标无效，平移未执行。");
                baseLat = b.Lat;
                baseLng = b.Lng;
            }
            else
            {
                // For whole-mission shifts from Home, this finds Points[0]; that same object is
                // later matched by reference so Home takes the target exactly.
                basePoint = mission.Points.FirstOrDefault(p => p.PointNo == basePointNo);
                if (basePoint == null) return Fail(owner, "找不到基点（点号 " + basePointNo.ToString(CultureInfo.InvariantCulture) + "），平移未执行。");
                baseLat = basePoint.Latitude;
                baseLng = basePoint.Longitude;
            }

            // A whole-mission shift moves the mission's own list, Home included.
            List<BoxSelectedWaypointInfo> moved = mission.Points;
            if (selectedOnly)
            {
                moved = new List<BoxSelectedWaypointInfo>();
                // Distinct stops a repeated number from producing two row deltas; a null selection
                // becomes empty and fails the count check. An unknown number refuses the shift
                // before anything is written.
                foreach (int no in (selectedPointNos ?? Enumerable.Empty<int>()).Distinct())
                {
                    BoxSelectedWaypointInfo p = mission.Points.FirstOrDefault(x => x.PointNo == no);
                    if (p == null) return Fail(owner, "所选点号 " + no.ToString(CultureInfo.InvariantCulture) + " 不在当前任务中，平移未执行。");
                    moved.Add(p);
                }
                if (moved.Count == 0) return Fail(owner, "没有选中任何航点，平移未执行。");
            }

            // The target is resolved after the base because bearing and distance resolvers start
            // from the base coordinates.
            Target target = resolveTarget(mission, baseLat, baseLng);
            if (target == null) return Fail(owner, "目标坐标、方位角或距离无效，平移未执行。");

            // Grid and column indexes are stored with the snapshot so later writes hit the same
            // cells; Rows and Home are filled in the loop below.
            var snapshot = new CommercialShiftUndoBroker.ShiftUndoSnapshot
            {
                Label = label,
                Grid = mission.Grid,
                LatitudeColumn = mission.LatColumn,
                LongitudeColumn = mission.LngColumn
            };
            try
            {
                // Built once from base to target and shared by all moved points, so their relative
                // layout is preserved.
                var transform = CommercialRigidShiftGeometry.CreateRigidTransform(baseLat, baseLng, target.Lat, target.Lng);
                foreach (BoxSelectedWaypointInfo p in moved)
                {
                    // A fresh copy per point: the base keeps the target's numbers and text, while
                    // every other point overwrites them with its transformed values.
                    var t = new Target { Lat = target.Lat, Lng = target.Lng, LatText = target.LatText, LngText = target.LngText };
                    CommercialRigidShiftGeometry.GeoPoint mapped;
                    // The base takes the target exactly; every other point goes through the same transform.
                    if (!ReferenceEquals(p, basePoint))
                    {
                        // A failing point returns before ApplySnapshot runs, so no cell or Home
                        // value has been changed yet.
                        if (!transform.TryTransformForMpWrite(p.Latitude, p.Longitude, outDecimals, roundOutput, out mapped, out t.LatText, out t.LngText))
                            return Fail(owner, "点号 " + p.PointNo.ToString(CultureInfo.InvariantCulture) + " 的平移结果无效，平移未执行。");
                        t.Lat = mapped.Latitude;
                        t.Lng = mapped.Longitude;
                    }

                    // Home is not a grid row, so it becomes a HomeDelta; altitude is copied
                    // unchanged into both old and new values.
                    if (p.PointNo == 0)
                    {
                        snapshot.Home = new CommercialShiftUndoBroker.HomeDelta
                        {
                            Included = true,
                            OldLatitude = mission.Home.Lat,
                            OldLongitude = mission.Home.Lng,
                            OldAltitude = mission.Home.Alt,
                            OldLatitudeText = mission.HomeLatText,
                            OldLongitudeText = mission.HomeLngText,
                            NewLatitude = t.Lat,
                            NewLongitude = t.Lng,
                            NewAltitude = mission.Home.Alt,
                            NewLatitudeText = t.LatText,
                            NewLongitudeText = t.LngText
                        };
                        // Skips the row lookup, since Home's RowIndex of -1 is not a valid grid
                        // row.
                        continue;
                    }

                    // Old text is taken from the cell as currently displayed, so undo restores the
                    // exact text rather than a reformatted number.
                    DataGridViewRow row = mission.Grid.Rows[p.RowIndex];
                    snapshot.Rows.Add(new CommercialShiftUndoBroker.RowDelta
                    {
                        RowIndex = p.RowIndex,
                        PointNumber = p.PointNo,
                        OldLatitudeText = Convert.ToString(row.Cells[mission.LatColumn].Value, CultureInfo.InvariantCulture),
                        OldLongitudeText = Convert.ToString(row.Cells[mission.LngColumn].Value, CultureInfo.InvariantCulture),
                        NewLatitudeText = t.LatText,
                        NewLongitudeText = t.LngText
                    });
                }

                // ApplySnapshot rolls back what it wrote before rethrowing.
                CommercialShiftUndoBroker.ApplySnapshot(snapshot, true);
            }
            catch (Exception ex)
            {
                SaBinaryBlackBoxLog.RecordException("WaypointShift", label + ".Exception", ex);
                // Exceptions from the transform loop or from ApplySnapshot end here; the exception
                // message is appended to the warning.
                return Fail(owner, "平移未完成，已恢复原航线：" + ex.Message);
            }

            // The undo step is recorded only after the write succeeds. If recording fails,
            // ApplySnapshot is called with false (the forward write used true), any exception from
            // it is swallowed, and the broker's error is shown.
            if (!CommercialShiftUndoBroker.TryRecord(snapshot, out error))
            {
                try { CommercialShiftUndoBroker.ApplySnapshot(snapshot, false); } catch { }
                return Fail(owner, error);
            }
            // The logged count includes Home whenever Home was among the moved points.
            SaBinaryBlackBoxLog.Record("WaypointShift", label + ".Success", SaBinaryBlackBoxLog.Level.Info, "points", moved.Count);
            return true;
        }

        /// <summary>
        /// Home (point 0) and every geographic row, numbered as the shift numbers them.
        /// </summary>
        internal static bool TryReadMissionPoints(out List<BoxSelectedWaypointInfo> points, out string error)
        {
            // Exposes the same numbering Run uses, so callers can present point numbers that the
            // shift methods accept.
            Mission mission;
            bool ok = TryReadMission(out mission, out error);
            points = ok ? mission.Points : null;
            return ok;
        }

        /// <summary>
        /// Reads Home and every geographic row. A missing Home, an unaudited command or an invalid
        /// coordinate refuses the whole shift, as WaypointNativeBuffer does.
        /// </summary>
        private static bool TryReadMission(out Mission mission, out string error)
        {
            mission = null;
            error = null;
            // Works only while a Flight Plan view exists and its Commands grid has not been
            // disposed.
            FlightPlanner fp = FlightPlanner.instance;
            DataGridView grid = fp != null ? fp.Commands : null;
            if (grid == null || grid.IsDisposed)
            {
                error = "找不到 Mission Planner Flight Plan 的 Commands 表格。";
                return false;
            }
            // Columns are found by the names "Lat", "Lon" and "Command"; their indexes are then
            // used for every cell access.
            DataGridViewColumn latColumn = grid.Columns["Lat"], lngColumn = grid.Columns["Lon"], cmdColumn = grid.Columns["Command"];
            if (latColumn == null || lngColumn == null || cmdColumn == null)
            {
                error = "Commands 表格中找不到 Command / Lat / Lon 列。";
                return false;
            }
            PointLatLngAlt home;
            // Home comes from MpHomeSafetyGuard rather than the text boxes; a false result or a
            // null Home refuses the shift.
            if (!MpHomeSafetyGuard.TryReadCurrentHome(out home) || home == null)
            {
                error = "无法读取合法的 Mission Planner Home，不能执行平移。";
                return false;
            }

            var m = new Mission { Grid = grid, LatColumn = latColumn.Index, LngColumn = lngColumn.Index, Home = home };
            // Either text box may be missing, which leaves its text null.
            m.HomeLatText = fp.TXT_homelat != null ? fp.TXT_homelat.Text : null;
            m.HomeLngText = fp.TXT_homelng != null ? fp.TXT_homelng.Text : null;
            // Home is added first with RowIndex -1, so it is always point 0 and never used to
            // index the grid.
            m.Points.Add(new BoxSelectedWaypointInfo(0, -1, home.Lat, home.Lng, null));

            // Numbers count geographic rows only: rows WAYPOINT, a non-geographic command,
            // WAYPOINT become points 1 and 2 at row indexes 0 and 2.
            int pointNo = 1;
            foreach (DataGridViewRow row in grid.Rows)
            {
                // The grid's trailing blank entry row is skipped and never numbered.
                if (row.IsNewRow) continue;
                string command = Convert.ToString(row.Cells[cmdColumn.Index].Value, CultureInfo.InvariantCulture);
                string ignored;
                var usage = CommercialMissionCommandPolicy.Classify(command, out ignored);
                // Non-geographic commands are skipped without consuming a point number; the reason
                // text from Classify is not used.
                if (usage == CommercialMissionCommandPolicy.Usage.NonGeographic) continue;
                double lat, lng;
                // Unsupported commands, unparsable invariant-culture numbers and out-of-range
                // coordinates all refuse the whole mission, not just that row.
                if (usage == CommercialMissionCommandPolicy.Usage.Unsupported
                    || !double.TryParse(Convert.ToString(row.Cells[m.LatColumn].Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                    || !double.TryParse(Convert.ToString(row.Cells[m.LngColumn].Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out lng)
                    || !CommercialRigidShiftGeometry.IsValidCoordinate(lat, lng))
                {
                    // The message shows the row as 1-based, so row index 0 reads as row 1.
                    error = "Commands 第 " + (row.Index + 1).ToString(CultureInfo.InvariantCulture) + " 行（" + command + "）的命令或经纬度无效，平移未执行。";
                    return false;
                }
                // RowIndex is the grid's own index, which Run later uses to fetch the row for its
                // old text.
                m.Points.Add(new BoxSelectedWaypointInfo(pointNo++, row.Index, lat, lng, null));
            }
            mission = m;
            return true;
        }

        /// <summary>
        /// Every refusal is logged at Warn level with its message and shown in a modal box owned by
        /// owner; the result is always false.
        /// </summary>
        private static bool Fail(IWin32Window owner, string message)
        {
            SaBinaryBlackBoxLog.Record("WaypointShift", "Refused", SaBinaryBlackBoxLog.Level.Warn, "reason", message);
            MessageBox.Show(owner, message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }
}
