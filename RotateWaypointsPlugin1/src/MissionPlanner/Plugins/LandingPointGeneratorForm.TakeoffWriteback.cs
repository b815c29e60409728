/*
 * Writes a generated takeoff route into the flight planner's waypoint grid as one guarded
 * transaction, and keeps the bookkeeping that later recognises those generated rows.
 * ApplyPlanToFlightPlanner gates the plan, with airspace and avoidance checks when a math section
 * is active and engine hard-constraint verification and repair otherwise, then logs two
 * non-blocking distance diagnostics and finds the grid row of the first non-home waypoint. It
 * inserts a virtual A row at 0/0 plus the plan's points at that row and restores the shifted
 * original rows from snapshots. It then verifies the rows, records fingerprints, refreshes the
 * map, reads coordinates back in the math-section case and registers the rows for undo; a failure
 * after insertion removes the inserted rows and AUTO_TAKEOFF fingerprints and refreshes again
 * before returning false. _generatedRouteFingerprints and the row markers are the shared state
 * that the matching helpers below read.
 */
using System;
using MissionPlanner.GCSViews;
using MissionPlanner.WaypointUndo;
using ILGPU;
using ElroTec;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
namespace MissionPlanner.Plugins
{
    public partial class LandingPointGeneratorForm : Form
    {
/// <summary>
/// True only for a non-null row whose Tag holds a GeneratedRouteRowMarker; the marker's segment and
/// point tag are not examined, so rows of any generated segment qualify.
/// </summary>
private static bool IsGeneratedRouteRow(System.Windows.Forms.DataGridViewRow row)
{
    return row != null && row.Tag is GeneratedRouteRowMarker;
}

        /// <summary>
        /// Returns true only when every gate, the insertion, the structural check, the map refresh,
        /// the optional readback and the undo registration succeed. Each false return after rows
        /// were inserted has first removed them, while earlier false returns leave the grid
        /// untouched. A missing planner instance, grid, first task waypoint or matching row returns
        /// false without a message. When the hard gate repairs the engine model, plan may be
        /// replaced through TryRebuildTakeoffPlanFromEngine, and every later step uses that rebuilt
        /// plan.
        /// </summary>
        private bool ApplyPlanToFlightPlanner(PlanResult plan)
        {
            // Returns its argument unchanged, so every coordinate routed through it keeps its
            // exact double value and the matches and distance scans below compare raw values.
            double MathLib93_TakeoffWriteback(double value)
            {
                return value;
            }

            // Distance in meters: the Vincenty inverse result is kept when it is a finite
            // non-negative number, otherwise the spherical 3D inverse supplies it. The azimuth and
            // angle outputs of both calls are discarded.
            double MathLib93_Distance(double lat1, double lon1, double lat2, double lon2)
            {
                double forwardAzimuth;
                double reverseAzimuth;
                double meters = RotateWaypointsPlugin1.ActiveCompensator.GeodesicInverseVincenty(lat1, lon1, lat2, lon2, out forwardAzimuth, out reverseAzimuth);
                // The negated comparison is true for negative values and for NaN; the infinity
                // test adds the positive-infinity case that the comparison alone lets through.
                if (!(meters >= 0.0) || double.IsNaN(meters) || double.IsInfinity(meters))
                {
                    double theta;
                    double phi;
                    meters = RotateWaypointsPlugin1.Geo3DSphere.SphericalInverse3D(lat1, lon1, lat2, lon2, out theta, out phi);
                }

                return meters;
            }
            // A plan without takeoff points returns false with no message and before any check or
            // grid access.
            if (plan.TakeoffPoints == null || plan.TakeoffPoints.Count == 0)
                return false;

            // The engine is needed by the hard gate below, so a missing engine or one without an
            // initialized model is refused even in the math-section case.
            if (_engine == null || !_engine.IsModelInitialized)
            {
                MessageBox.Show(
                    "起飞航线还没有准备好，请重新生成起飞航线后再写入。",
                    "无法写入起飞航线",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return false;
            }

            // A non-null section selects the math-section path: airspace and avoidance validation
            // run, the engine hard gate is skipped, a missing altitude column is fatal and
            // coordinates are read back exactly after writing. A null section takes the engine
            // hard-gate path instead.
            TakeoffLandingMathSection mathSection = ActiveMode2Section(true);

            string airspaceError;
            // Both mode checks need an active profile as well as a section; with a section but a
            // null profile neither validation runs.
            if (mathSection != null &&
                _activeMathMode2Profile != null &&
                !ValidateMode2TakeoffAirspacePlan(_activeMathMode2Profile.TakeoffAirspace, plan, out airspaceError))
            {
                // Each refusal is logged to the debug form when one is open and then shown to the
                // user, with the validator's error text appended.
                QuantumModelDebugForm.Current?.LogMessage("[模式二空域限制写回阻止] " + airspaceError);

                MessageBox.Show(
                    "当前空域限制预览已失效，请重新生成预览后再写入。\n\n" + airspaceError,
                    "空域限制预览已失效",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return false;
            }

            string avoidanceError;
            // Avoidance validation is reached only after the airspace check passed, and refuses
            // the write with the same log-then-message pattern.
            if (mathSection != null &&
                _activeMathMode2Profile != null &&
                !ValidateMode2AvoidancePlan(_activeMathMode2Profile.TakeoffAvoidance, true, plan, out avoidanceError))
            {
                QuantumModelDebugForm.Current?.LogMessage("[模式二起飞避让点写回阻止] " + avoidanceError);

                MessageBox.Show(
                    "当前起飞避让点预览已失效，请重新生成预览后再写入。\n\n" + avoidanceError,
                    "起飞避让点预览已失效",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return false;
            }

            // Stays at its default unless VerifyHardAll fills it; it feeds the evidence summary
            // logged when repair cannot make the model pass.
            ElroTec.ElroTecEngine.HardEvidence93 finalEvidence = default(ElroTec.ElroTecEngine.HardEvidence93);
bool hardOk;
// In the math-section path hardOk is set true without calling the engine, and the gate below is
// skipped anyway because it also tests for a null section.
if (mathSection != null)
{
    hardOk = true;
}
else
{
    hardOk = _engine.VerifyHardAll(out finalEvidence);
}
            if (mathSection == null)
            {
            if (!hardOk)
            {
                // The path point limit comes from the adapter with no parameters and a legacy
                // default of 35; every repair pass below uses the same limit.
                int repairMaxPathPoints = TakeoffLandingParameterizedAdapter.ComputeMaximumPathPoints(null, legacyDefault: 35);

                // Repair escalates in stages: up to four repair rounds; if that fails or the model
                // still does not verify, a forced no-self-crossing pass of up to twelve passes
                // followed by two more repair rounds.
                bool repairOk = _engine.RepairHardBeforeWrite93(
                    repairMaxPathPoints,
                    HardVertexAngleMinDeg,
                    PreferredVertexAngleDeg,
                    maxRounds: 4);

                if (!repairOk || !_engine.VerifyHardAll(out finalEvidence))
                {
                    _engine.ForceNoSelfCrossingBeforeWrite93(
                        repairMaxPathPoints,
                        maxPasses: 12);

                    repairOk = _engine.RepairHardBeforeWrite93(
                        repairMaxPathPoints,
                        HardVertexAngleMinDeg,
                        PreferredVertexAngleDeg,
                        maxRounds: 2);
                }

                // Only a repaired model that verifies is copied back into plan, so the points
                // written below come from the repaired engine rather than from the caller's plan.
                if (repairOk && _engine.VerifyHardAll(out finalEvidence))
                    TryRebuildTakeoffPlanFromEngine(ref plan);

                // VerifyHardAll runs once more here, which refreshes finalEvidence so the logged
                // summary reflects the last check made.
                if (!repairOk || !_engine.VerifyHardAll(out finalEvidence))
                {
                    string evidenceSummary = HardEvidenceSummary93(finalEvidence);

                    string message =
                        "当前任务条件下无法安全写入起飞航线。\n\n" +
                        "请检查 Home、航点间距、风向、障碍物和高度设置后重新生成。";

                    if (QuantumModelDebugForm.Current != null)
                    {
                        QuantumModelDebugForm.Current.LogMessage(
                            "[起飞写回阻止] " + evidenceSummary);
                    }

                    MessageBox.Show(
                        message,
                        "无法写入起飞航线",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return false;
                }
            }
            } // end hard gate

            var flightPlanner = FlightPlanner.instance;
            if (flightPlanner == null)
                return false;

            // The planner itself serves as the root searched for the waypoint grid and as the
            // control refreshed after a write.
            System.Windows.Forms.Control commandMap = flightPlanner;

            if (commandMap == null)
                return false;

            var grid = FindWaypointGrid(commandMap);

            // Copies every column value of a row by position; it reads grid through the closure
            // and is only called after the null check below.
            object[] SnapshotRow(System.Windows.Forms.DataGridViewRow row)
            {
                int columnCount = grid.Columns.Count;
                object[] values = new object[columnCount];
                for (int column = 0; column < columnCount; column++)
                    values[column] = row.Cells[column].Value;

                return values;
            }

            // Writes values back by column index, clamped to the smaller of the snapshot length
            // and the current column count, so a grid with fewer columns is not indexed past its
            // end.
            void RestoreRow(System.Windows.Forms.DataGridViewRow row, object[] values)
            {
                int count = Math.Min(values.Length, grid.Columns.Count);
                for (int column = 0; column < count; column++)
                    row.Cells[column].Value = values[column];
            }

            // The local functions above only capture grid; they first run after this null check.
            if (grid == null)
                return false;

            int colLat, colLng;
            // Without both coordinate columns neither the row search nor the insertion can work,
            // so the write stops with an error message.
            if (!TryResolveLatLngColumns(grid, out colLat, out colLng))
            {
                MessageBox.Show(
                    "无法识别任务列表中的经纬度列。请确认 Mission Planner 的航点表显示正常后重试。",
                    "无法读取任务列表",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return false;
            }

            // Any of these header keys identifies the altitude column; a negative index means not
            // found, which is fatal only in the math-section path because its exact readback also
            // compares altitude.
            int colAlt = FindColumnIndex(grid, "alt", "高", "高度", "altitude");
            if (mathSection != null && colAlt < 0)
            {
                MessageBox.Show(
                    "无法识别任务列表中的高度列。指定模式必须能够按 Lat/Lng/Alt 三维值回读 9.3 写回结果，任务尚未修改。",
                    "无法读取任务高度列",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            // --- Detect current home WP ---
            double homeLatRaw = 0.0, homeLngRaw = 0.0;
            // Selects the first waypoint whose IsHome flag is zero and whose coordinates pass
            // IsValidLatLng; its coordinates are the anchor the grid search matches and the
            // diagnostic below labels FirstTask.
            bool homeFound = false;
            for (int i = 0; i < _waypoints.Length; i++)
            {
                var w = _waypoints[i];
                if (w.IsHome != 0) continue;
                if (!IsValidLatLng(w.Lat, w.Lng)) continue;
                homeLatRaw = MathLib93_TakeoffWriteback(w.Lat);
                homeLngRaw = MathLib93_TakeoffWriteback(w.Lng);
                homeFound = true;
                break;
            }

            // Without such a waypoint there is no insertion anchor, so the write returns false
            // silently.
            if (!homeFound)
                return false;

            // --- NON-BLOCKING Task-area self-adjacency evidence scan ---
            try
            {
                // The threshold is five times the waypoint radius, or 182 m when the radius is
                // effectively zero, and never below 1 m; a 30 m radius gives 150 m.
                double radiusMeters = _nativeHeader.WaypointRadius;
                double minSegmentMeters = (radiusMeters > 1e-9) ? (5.0 * radiusMeters) : 182.0;
                if (minSegmentMeters < 1.0) minSegmentMeters = 1.0;

                // The smaller constant wins, so the margin is 0.02 m and with a 30 m radius a
                // warning fires for a shortest segment under 149.98 m.
                double quantizeMeters = Math.Min(2.0, 0.02);
                if (!(quantizeMeters > 0.0)) quantizeMeters = 2.0;

                double minObservedMeters = double.PositiveInfinity;
                // holdIndex only marks that a previous valid point exists; distances are taken
                // between consecutive valid non-home waypoints, skipping invalid ones in between.
                int holdIndex = -1;
                double prevLat = 0.0, prevLng = 0.0;
                for (int i = 0; i < _waypoints.Length; i++)
                {
                    var w = _waypoints[i];
                    if (w.IsHome != 0) continue;
                    if (!IsValidLatLng(w.Lat, w.Lng)) continue;
                    double lat = MathLib93_TakeoffWriteback(w.Lat);
                    double lng = MathLib93_TakeoffWriteback(w.Lng);
                    if (holdIndex >= 0)
                    {
                        double d = MathLib93_Distance(prevLat, prevLng, lat, lng);
                        if (d < minObservedMeters) minObservedMeters = d;
                    }
                    prevLat = lat; prevLng = lng;
                    holdIndex = w.Index;
                }

                // The finding is only logged; the task area is not changed and the write
                // continues.
                if (minObservedMeters < (minSegmentMeters - quantizeMeters))
                {
                    QuantumModelDebugForm.Current?.LogMessage(
                        string.Format(
                            "[任务区证据告警] 检测到任务区内部存在过短相邻段：" +
                            "最短段={0:F2}m < 5×WP_RADIUS={1:F2}m。" +
                            "（任务区不可改动，仅记录。）",
                            minObservedMeters, minSegmentMeters));
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the scan is logged and swallowed, so it never stops the
                // takeoff write.
                QuantumModelDebugForm.Current?.LogMessage(
                    "[任务区证据告警] 扫描异常（不阻断起飞写回）：" + ex.Message);
            }

            // --- NON-BLOCKING consistency diagnostic over the final takeoff write order: ---
            // --- consecutive writable points and the last point to the first task waypoint ---
            // --- are compared against 5×WP_RADIUS. ---
            try
            {
                    // Same threshold and 0.02 m margin as the task-area scan, recomputed locally.
                    double radiusM = _nativeHeader.WaypointRadius;
                    double minSegM = (radiusM > 1e-9) ? (5.0 * radiusM) : 182.0;
                    if (minSegM < 1.0) minSegM = 1.0;
                    double quantizeM = Math.Min(2.0, 0.02);
                    if (!(quantizeM > 0.0)) quantizeM = 2.0;

                    // Rebuild the final takeoff write order in the same order as the writeback.
                    List<System.ValueTuple<double, double, string>> order = new List<System.ValueTuple<double, double, string>>(32);

                    // Builds the takeoff sequence in write order without the virtual A: A-tagged
                    // and non-finite points are skipped, and this scan alone also skips points
                    // failing IsValidLatLng.
                    foreach (var wp in plan.TakeoffPoints)
                    {
                        bool isVirtualA = !string.IsNullOrEmpty(wp.Tag) && wp.Tag == "A";
                        if (isVirtualA) continue; // virtual A anchor at (0,0) is excluded

                        if (double.IsNaN(wp.Lat) || double.IsInfinity(wp.Lat)
                            || double.IsNaN(wp.Lng) || double.IsInfinity(wp.Lng))
                            continue;

                        double lat = MathLib93_TakeoffWriteback(wp.Lat);
                        double lng = MathLib93_TakeoffWriteback(wp.Lng);
                        if (!IsValidLatLng(lat, lng)) continue;

                        // Each entry keeps its tag as the log label, with Takeoff standing in for
                        // an untagged point.
                        order.Add(new System.ValueTuple<double, double, string>(lat, lng, (string.IsNullOrEmpty(wp.Tag) ? "Takeoff" : wp.Tag)));
                    }

                    // An empty sequence is the one outcome of this diagnostic block that stops the
                    // write, and it does so before any grid row is touched.
                    if (order.Count == 0)
                    {
                        string message = "没有可写入的起飞航点，请重新生成起飞航线后再写入。";

                        QuantumModelDebugForm.Current?.LogMessage(
                            "[起飞写回阻止] " + message);

                        MessageBox.Show(
                            message,
                            "无法写入起飞航线",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);

                        return false;
                    }

                    double minObservedM = double.PositiveInfinity;
                    string minObservedLabelA = "";
                    string minObservedLabelB = "";

                    // Keeps the shortest adjacent pair and its labels; with a single point the
                    // loop does not run and only the leg below is measured.
                    for (int i = 0; i + 1 < order.Count; i++)
                    {
                        double d = MathLib93_Distance(order[i].Item1, order[i].Item2,
                                                      order[i + 1].Item1, order[i + 1].Item2);
                        if (d < minObservedM)
                        {
                            minObservedM = d;
                            minObservedLabelA = order[i].Item3;
                            minObservedLabelB = order[i + 1].Item3;
                        }
                    }

                    // Also include the segment from the last takeoff point to the first task waypoint.
                    double finalToTaskM = MathLib93_Distance(order[order.Count - 1].Item1, order[order.Count - 1].Item2, homeLatRaw, homeLngRaw);
                    // The leg from the last takeoff point to the first task waypoint competes with
                    // the pairs and is labelled FirstTask when it is the shortest.
                    if (finalToTaskM < minObservedM)
                    {
                        minObservedM = finalToTaskM;
                        minObservedLabelA = order[order.Count - 1].Item3;
                        minObservedLabelB = "FirstTask";
                    }

                    // Like the first scan, this only logs; the message states that rejection
                    // belongs to VerifyHardAll.
                    if (minObservedM < (minSegM - quantizeM))
                    {
                        string diagnosticText =
                            "[9.3 写回一致性诊断] 发现可写回段距离证据：" +
                            minObservedLabelA + " -> " + minObservedLabelB + "; " +
                            string.Format("distance={0:F2}m, reference=5×WP_RADIUS={1:F2}m. ", minObservedM, minSegM) +
                            "本诊断不独立阻断；若该结果不合法，必须由 VerifyHardAll 在写回前拒绝。";

                        QuantumModelDebugForm.Current?.LogMessage(diagnosticText);
                    }
            }
            catch (Exception ex)
            {
                string diagnosticText =
                    "[9.3 写回一致性诊断] 扫描异常（不阻断写回）：" + ex.Message;

                QuantumModelDebugForm.Current?.LogMessage(diagnosticText);
            }

            // --- Find matching row by lat/lng ---
            int foundRow = -1;

            // Scans rows in order up to the new-row placeholder for the first row within 1e-7
            // degrees of the first task waypoint in both coordinates, which is about 1 cm in
            // latitude.
            for (int r = 0; r < grid.Rows.Count; r++)
            {
                var row = grid.Rows[r];

                if (row.IsNewRow)
                    break;

                // Generated route rows are identified through the undo registry
                // and the strongly typed row marker, and are never used as the match.
                if (IsKnownGeneratedRouteRow(grid, row))
                    continue;

                double rowLat;
                double rowLng;

                // A row whose cells cannot be read as numbers is skipped rather than ending the
                // search.
                if (!TryGetCellDoubleLoose(row, colLat, out rowLat))
                    continue;

                if (!TryGetCellDoubleLoose(row, colLng, out rowLng))
                    continue;

                rowLat = MathLib93_TakeoffWriteback(rowLat);
                rowLng = MathLib93_TakeoffWriteback(rowLng);

                if (Math.Abs(rowLat - homeLatRaw) <= 1e-7 &&
                    Math.Abs(rowLng - homeLngRaw) <= 1e-7)
                {
                    foundRow = r;
                    break;
                }
            }

            // Without a matching row there is no insertion point, so the write returns false
            // before the grid changes.
            if (foundRow < 0)
                return false;

            // --- Backup all rows from the matched row to the current end of mission ---
            // They are written back after the generated takeoff chain.
            List<object[]> remainingRows = new List<object[]>();
            // Snapshots the matched row and every row after it, in order, up to the placeholder;
            // originalRemainCount equals the number of snapshots.
            int originalRemainCount = 0;
            for (int i = foundRow; i < grid.Rows.Count; i++)
            {
                if (grid.Rows[i].IsNewRow)
                    break;

                remainingRows.Add(SnapshotRow(grid.Rows[i]));
                originalRemainCount++;
            }

            // --- Filter takeoff writeback coordinates ---
            GeoPoint? virtualTakeoffAForVerify = null;
            // An A-tagged point is held aside only for its altitude, and with several A points the
            // last one wins. Finite points keep plan order and become the rows written after A.
            var validOthers = new List<GeoPoint>();
            foreach (var wp in plan.TakeoffPoints)
            {
                bool isVirtualA = !string.IsNullOrEmpty(wp.Tag) && wp.Tag == "A";
                if (isVirtualA)
                {
                    virtualTakeoffAForVerify = wp;
                    continue;
                }

                bool invalid =
                    double.IsNaN(wp.Lat) || double.IsInfinity(wp.Lat) ||
                    double.IsNaN(wp.Lng) || double.IsInfinity(wp.Lng);

                // Non-finite points are logged with their tag and left out of the write; unlike
                // the diagnostic above, no IsValidLatLng check is made here.
                if (invalid)
                {
                    QuantumModelDebugForm.Current?.LogMessage(
                        "[绘制] 丢弃无效坐标点 " + wp.Tag + " (NaN/Inf)");
                    continue;
                }

                validOthers.Add(wp);
            }

            // Altitude of the A row: the A point's altitude when the plan has one, otherwise the
            // configured takeoff height.
            double aAltForWriteback = virtualTakeoffAForVerify.HasValue
                ? virtualTakeoffAForVerify.Value.Alt
                : _configuredTakeoffHeightMeters;

            List<GeoPoint> expectedTakeoffCoordinates = null;
            // Mirrors the insertion order, A at 0/0 with the written altitude followed by
            // validOthers, and is built only when the exact readback will run.
            if (mathSection != null)
            {
                expectedTakeoffCoordinates = new List<GeoPoint>(1 + validOthers.Count);
                expectedTakeoffCoordinates.Add(new GeoPoint
                {
                    Lat = 0.0,
                    Lng = 0.0,
                    Alt = aAltForWriteback,
                    Tag = "A",
                });
                for (int i = 0; i < validOthers.Count; i++)
                    expectedTakeoffCoordinates.Add(validOthers[i]);
            }

            double aLat = 0.0;
            double aLng = 0.0;
            // One row for A plus one per valid point; three valid points give four inserted rows,
            // so the original rows move down by four.
            int takeoffCount = 1 + validOthers.Count;

            // The insertion position starts at the matched row and advances after each insert, so
            // generated rows fill foundRow through foundRow + takeoffCount - 1 and the original
            // rows follow.
            int indexForPlusOne = foundRow;

            // The matched row object is captured before any insert and passed to every insertion
            // call.
            var deletedRow = grid.Rows[foundRow];
            var generatedRows = new System.Collections.Generic.List<System.Windows.Forms.DataGridViewRow>();
            // The previous quickadd value is kept so the finally block can restore it on success
            // and on failure.
            bool oldQuickAdd = flightPlanner.quickadd;
            bool suspendUpdatesActive = false;
            string generatedInsertError = null;
            try
            {
                // Suppress Mission Planner's quick-add projection while the command rows are mutated.
                try { grid.EndEdit(); } catch { }
                // quickadd stays true for every row mutation below; ending the edit and clearing
                // the current cell are attempted first and their failures ignored.
                flightPlanner.quickadd = true;
                try { grid.CurrentCell = null; } catch { }
                // The flag is set only after SuspendLayout returned, so ResumeLayout runs only
                // when the suspend happened.
                grid.SuspendLayout();
                suspendUpdatesActive = true;

                // The A row is written at 0/0 with the plain waypoint command and all four
                // parameters zero.
                var aRow = InsertGeneratedRowAt(
                    grid,
                    indexForPlusOne,
                    deletedRow,
                    aLat, aLng, aAltForWriteback,
                    colLat, colLng, colAlt,
                    "AUTO_TAKEOFF",
                    "A",
                    true,
                    (ushort)MAVLink.MAV_CMD.WAYPOINT,
                    0.0, 0.0, 0.0, 0.0);

                generatedRows.Add(aRow);

                indexForPlusOne++;

                foreach (var wp in validOthers)
                {
                    // Points carrying a mission command write that command with its four
                    // parameters; the others become plain waypoints with zero parameters.
                    var newRow = InsertGeneratedRowAt(
                        grid,
                        indexForPlusOne,
                        deletedRow,
                        wp.Lat, wp.Lng, wp.Alt,
                        colLat, colLng, colAlt,
                        "AUTO_TAKEOFF",
                        wp.Tag,
                        false,
                        wp.HasMissionCommand ? wp.MissionCommand : (ushort)MAVLink.MAV_CMD.WAYPOINT,
                        wp.HasMissionCommand ? wp.Param1 : 0.0,
                        wp.HasMissionCommand ? wp.Param2 : 0.0,
                        wp.HasMissionCommand ? wp.Param3 : 0.0,
                        wp.HasMissionCommand ? wp.Param4 : 0.0);

                    // Only loiter-turns rows are read back for command and parameters; a mismatch
                    // throws, which the catch turns into a rollback.
                    if (wp.HasMissionCommand &&
                        wp.MissionCommand == MavCmdNavLoiterTurns &&
                        !VerifyGeneratedMissionCommandAndParams(
                            grid,
                            newRow,
                            MavCmdNavLoiterTurns,
                            wp.Param1,
                            wp.Param2,
                            wp.Param3,
                            wp.Param4,
                            out System.String commandError))
                    {
                        throw new System.InvalidOperationException(commandError);
                    }

                    generatedRows.Add(newRow);

                    indexForPlusOne++;
                }

                int newRemainStart = foundRow + takeoffCount;

                // Overwrites the shifted original rows with their snapshots, stopping early when
                // the grid has no row or only the placeholder at the target index.
                for (int i = 0; i < originalRemainCount; i++)
                {
                    int targetIndex = newRemainStart + i;

                    if (targetIndex >= grid.Rows.Count)
                        break;

                    if (grid.Rows[targetIndex].IsNewRow)
                        break;

                    RestoreRow(grid.Rows[targetIndex], remainingRows[i]);
                }

                // A structural failure throws as well, so every failure inside this block ends in
                // the same rollback path.
                if (!VerifyInsertedGeneratedRows(
                        grid,
                        generatedRows,
                        "AUTO_TAKEOFF",
                        colLat,
                        colLng,
                        true,
                        out System.String structuralError))
                {
                    throw new System.InvalidOperationException(structuralError);
                }
            }
            catch (System.Exception exception)
            {
                // Only the message is kept; a non-empty message selects the rollback after finally
                // has resumed layout and restored quickadd.
                generatedInsertError = exception.Message;
            }
            finally
            {
                if (suspendUpdatesActive)
                {
                    try { grid.ResumeLayout(); } catch { }
                }

                try { flightPlanner.quickadd = oldQuickAdd; } catch { }
            }

            if (!string.IsNullOrEmpty(generatedInsertError))
            {
                // Rollback removes the inserted rows and every AUTO_TAKEOFF fingerprint, including
                // ones remembered by an earlier successful write, then refreshes the map; the
                // refresh error is only recorded.
                RemoveRowsWithProjectionSuppressed(flightPlanner, grid, generatedRows);
                RemoveGeneratedRouteFingerprints("AUTO_TAKEOFF");

                string rollbackRefreshError;
                RefreshKmlPreservingVirtualTakeoffA(
                    grid,
                    flightPlanner,
                    "起飞段写入失败后恢复",
                    out rollbackRefreshError);

                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                    "TakeoffLanding",
                    "Takeoff.Writeback.TransactionFailed",
                    RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Warn,
                    "error", generatedInsertError,
                    "rollbackRefreshError", rollbackRefreshError ?? "",
                    "insertedRows", generatedRows.Count);

                MessageBox.Show(
                    "起飞航线写入失败，已恢复写入前的任务状态。\n\n原因：" + generatedInsertError,
                    "无法写入起飞航线",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return false;
            }

            // Fingerprints are replaced before the map refresh, so they exist while it runs; each
            // rollback below removes them again.
            RememberGeneratedTakeoffFingerprints(validOthers, aAltForWriteback);

            string mapRefreshError;

            // A failed map refresh rolls back exactly like a failed insert, followed by a second
            // refresh for the restored grid.
            if (!RefreshKmlPreservingVirtualTakeoffA(
                    grid,
                    flightPlanner,
                    "起飞段写回刷新",
                    out mapRefreshError))
            {
                RemoveRowsWithProjectionSuppressed(flightPlanner, grid, generatedRows);
                RemoveGeneratedRouteFingerprints("AUTO_TAKEOFF");

                string restoreRefreshError;
                RefreshKmlPreservingVirtualTakeoffA(
                    grid,
                    flightPlanner,
                    "起飞段地图刷新失败后恢复",
                    out restoreRefreshError);

                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                    "TakeoffLanding",
                    "Takeoff.Writeback.MapRefreshFailed",
                    RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Warn,
                    "error", mapRefreshError ?? "",
                    "rollbackRefreshError", restoreRefreshError ?? "",
                    "insertedRows", generatedRows.Count);

                MessageBox.Show(
                    "起飞航线没有写入。Mission Planner 地图刷新失败，任务已恢复到写入前状态。\n\n原因：" +
                    (mapRefreshError ?? "未知地图刷新错误"),
                    "无法写入起飞航线",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return false;
            }

            // Read the written rows back and compare them with the 9.3 result.
            if (mathSection != null)
            {
                // Compares the written latitude, longitude and altitude with the expected list;
                // the success record names the contract LatLngAltBinary64Exact.
                if (!VerifyGeneratedCoordinateReadbackExact93(
                        grid,
                        generatedRows,
                        expectedTakeoffCoordinates,
                        colLat,
                        colLng,
                        colAlt,
                        out System.String body92CoordinateError))
                {
                    RemoveRowsWithProjectionSuppressed(
                        flightPlanner,
                        grid,
                        generatedRows);

                    RemoveGeneratedRouteFingerprints("AUTO_TAKEOFF");

                    string rollbackRefreshError;
                    RefreshKmlPreservingVirtualTakeoffA(
                        grid,
                        flightPlanner,
                        "起飞段 MP 回读失败后恢复",
                        out rollbackRefreshError);

                    // After a readback rollback the planner control is refreshed right away as
                    // well as the map.
                    commandMap.Refresh();

                    RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                        "TakeoffLanding",
                        "Mode2.TakeoffWriteback.ReadbackMismatch",
                        RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Warn,
                        "error", body92CoordinateError ?? "",
                        "rollbackRefreshError", rollbackRefreshError ?? "",
                        "insertedRows", generatedRows.Count);

                    MessageBox.Show(
                        "起飞航线没有写入。9.3 结果写入 Mission Planner 后经纬度或高度发生变化，任务已自动恢复。\n\n原因："
                            + (body92CoordinateError ?? "未知回读错误"),
                        "9.3 写回校验失败",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                    return false;
                }

                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                    "TakeoffLanding",
                    "Mode2.TakeoffWriteback.ReadbackVerified",
                    RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Trace,
                    "contract", "LatLngAltBinary64Exact",
                    "points", (expectedTakeoffCoordinates == null
                        ? 0
                        : expectedTakeoffCoordinates.Count));
            }

            // The planner is refreshed before undo registration, so a registration failure below
            // refreshes it again after its rollback.
            commandMap.Refresh();

            // Registration is the last step; if it fails the rows and fingerprints are removed and
            // both map and planner are refreshed, so the grid returns to its state before the
            // write.
            if (!TakeoffLandingGeneratedUndoBroker.TryRecordGeneratedRows(
                    grid,
                    generatedRows,
                    "AUTO_TAKEOFF",
                    "起飞",
                    out string undoRegistrationError))
            {
                RemoveRowsWithProjectionSuppressed(
                    flightPlanner,
                    grid,
                    generatedRows);
                RemoveGeneratedRouteFingerprints("AUTO_TAKEOFF");

                string rollbackRefreshError;
                RefreshKmlPreservingVirtualTakeoffA(
                    grid,
                    flightPlanner,
                    "起飞段撤回接入失败后恢复",
                    out rollbackRefreshError);

                commandMap.Refresh();

                MessageBox.Show(
                    "起飞航线没有写入。\n\n原因：无法接入撤回功能。请重新打开任务后再试。",
                    "无法写入起飞航线",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                if (QuantumModelDebugForm.Current != null)
                {
                    QuantumModelDebugForm.Current.LogMessage(
                        "[起飞写回恢复] " +
                        (undoRegistrationError ?? "无法接入撤回功能") +
                        (string.IsNullOrEmpty(rollbackRefreshError)
                            ? string.Empty
                            : "；恢复刷新：" + rollbackRefreshError));
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Drops every fingerprint whose segment equals the argument by ordinal comparison; null
        /// entries stay, and a null or empty segment leaves the list unchanged.
        /// </summary>
        private void RemoveGeneratedRouteFingerprints(string segment)
        {
            if (string.IsNullOrEmpty(segment))
                return;

            _generatedRouteFingerprints.RemoveAll(
                f => f != null &&
                     string.Equals(f.Segment, segment, StringComparison.Ordinal)
            );
        }

        /// <summary>
        /// Replaces all AUTO_LANDING fingerprints with one per landing point passing IsValidLatLng;
        /// a null list leaves that segment with no fingerprints.
        /// </summary>
        private void RememberGeneratedLandingFingerprints(
            List<GeoPoint> landingPoints)
        {
            RemoveGeneratedRouteFingerprints("AUTO_LANDING");

            if (landingPoints == null)
                return;

            foreach (GeoPoint wp in landingPoints)
            {
                if (!IsValidLatLng(wp.Lat, wp.Lng))
                    continue;

                _generatedRouteFingerprints.Add(new GeneratedRouteFingerprint
                {
                    Segment = "AUTO_LANDING",
                    PointTag = wp.Tag ?? "",
                    Lat = wp.Lat,
                    Lng = wp.Lng,
                    Alt = wp.Alt,
                    IsVirtualTakeoffA = false
                });
            }
        }

        /// <summary>
        /// Replaces the AUTO_TAKEOFF fingerprints: a virtual A entry at 0/0 with the given altitude
        /// is added even when validOthers is null, then one entry per point passing IsValidLatLng.
        /// </summary>
        private void RememberGeneratedTakeoffFingerprints(
            List<GeoPoint> validOthers,
            double aAlt)
        {
            RemoveGeneratedRouteFingerprints("AUTO_TAKEOFF");

            _generatedRouteFingerprints.Add(new GeneratedRouteFingerprint
            {
                Segment = "AUTO_TAKEOFF",
                PointTag = "A",
                Lat = 0.0,
                Lng = 0.0,
                Alt = aAlt,
                IsVirtualTakeoffA = true
            });

            if (validOthers == null)
                return;

            foreach (GeoPoint wp in validOthers)
            {
                if (!IsValidLatLng(wp.Lat, wp.Lng))
                    continue;

                _generatedRouteFingerprints.Add(new GeneratedRouteFingerprint
                {
                    Segment = "AUTO_TAKEOFF",
                    PointTag = wp.Tag ?? "",
                    Lat = wp.Lat,
                    Lng = wp.Lng,
                    Alt = wp.Alt,
                    IsVirtualTakeoffA = false
                });
            }
        }

        /// <summary>
        /// Returns true on the first matching fingerprint. Virtual A entries, considered only when
        /// includeVirtualA is set, match any point within 1e-12 of 0/0 whatever its altitude. Other
        /// entries need both coordinates within 1e-7 degrees and altitude within 1 m, so a point
        /// 0.5 m above a remembered one still matches.
        /// </summary>
        private bool IsGeneratedRouteFingerprintMatch(
            double lat,
            double lng,
            double alt,
            bool includeVirtualA)
        {
            foreach (GeneratedRouteFingerprint fp in _generatedRouteFingerprints)
            {
                if (fp == null)
                    continue;

                if (fp.IsVirtualTakeoffA && !includeVirtualA)
                    continue;

                if (fp.IsVirtualTakeoffA)
                {
                    if (Math.Abs(lat) <= 1e-12 &&
                        Math.Abs(lng) <= 1e-12)
                    {
                        return true;
                    }

                    continue;
                }

                if (Math.Abs(lat - fp.Lat) <= 1e-7 &&
                    Math.Abs(lng - fp.Lng) <= 1e-7 &&
                    Math.Abs(alt - fp.Alt) <= 1.0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only when home is known, some virtual A fingerprint exists, the point lies within
        /// 1e-7 degrees of home and its altitude is within 1 m of the configured takeoff height.
        /// With a 30 m takeoff height, a point exactly at home at 30.8 m matches and one at 31.5 m
        /// does not.
        /// </summary>
        private bool LooksLikeVirtualTakeoffAHomeAnchorLeak(
            double lat,
            double lng,
            double alt)
        {
            if (!_homeLatDeg.HasValue || !_homeLonDeg.HasValue)
                return false;

            bool hasVirtualAFingerprint = false;
            foreach (GeneratedRouteFingerprint fp in _generatedRouteFingerprints)
            {
                if (fp != null && fp.IsVirtualTakeoffA)
                {
                    hasVirtualAFingerprint = true;
                    break;
                }
            }

            if (!hasVirtualAFingerprint)
                return false;

            double dLat = Math.Abs(lat - _homeLatDeg.Value);
            double dLng = Math.Abs(lng - _homeLonDeg.Value);
            if (dLat > 1e-7 || dLng > 1e-7)
                return false;

            return Math.Abs(alt - _configuredTakeoffHeightMeters) <= 1.0;
        }

/// <summary>
/// A row whose marker names AUTO_TAKEOFF and point tag A counts whatever its coordinates; without
/// that marker, any row reading 0/0 within 1e-12 also counts. Unreadable cells, null rows and the
/// placeholder return false.
/// </summary>
private static bool IsVirtualTakeoffAZeroRow(
    System.Windows.Forms.DataGridViewRow row,
    int colLat,
    int colLng)
{            if (row == null || row.IsNewRow)
                return false;

            var marker = row.Tag as GeneratedRouteRowMarker;
            if (marker != null &&
                string.Equals(marker.Segment, "AUTO_TAKEOFF", StringComparison.Ordinal) &&
                string.Equals(marker.PointTag, "A", StringComparison.Ordinal))
            {
                return true;
            }

            double lat;
            if (!TryGetCellDoubleLoose(row, colLat, out lat))
                return false;

            double lng;
            if (!TryGetCellDoubleLoose(row, colLng, out lng))
                return false;

            return Math.Abs(lat) <= 1e-12 && Math.Abs(lng) <= 1e-12;
        }

        /// <summary>
        /// Identity must come first, from the marker or the undo registry, and both coordinates
        /// must be readable; unlike the zero-row check, an unmarked row at 0/0 does not count.
        /// </summary>
        private static bool IsVirtualTakeoffAProjectionRow(
            System.Windows.Forms.DataGridView grid,
            System.Windows.Forms.DataGridViewRow row,
            int colLat,
            int colLng)
        {
            if (row == null || row.IsNewRow)
                return false;

            var marker = row.Tag as GeneratedRouteRowMarker;
            bool markerMatched = marker != null &&
                string.Equals(marker.Segment, "AUTO_TAKEOFF", StringComparison.Ordinal) &&
                string.Equals(marker.PointTag, "A", StringComparison.Ordinal);

            if (!markerMatched && !TakeoffLandingGeneratedUndoBroker.IsRegisteredVirtualTakeoffRow(grid, row))
                return false;

            double lat;
            double lng;
            if (!TryGetCellDoubleLoose(row, colLat, out lat) ||
                !TryGetCellDoubleLoose(row, colLng, out lng))
            {
                return false;
            }

            // The A row counts as a projection whether it still holds 0/0
            // or has temporarily taken on valid coordinates.
            return (Math.Abs(lat) <= 1e-12 && Math.Abs(lng) <= 1e-12) || IsValidLatLng(lat, lng);
        }

        private static bool IsKnownGeneratedRouteRow(
            System.Windows.Forms.DataGridView grid,
            System.Windows.Forms.DataGridViewRow row)
        {
            // Null rows and the new-row placeholder are never reported as generated.
            if (row == null || row.IsNewRow)
                return false;

            // Prefer the synchronous structural marker. Undo registry entries are
            // published after all generated rows are inserted.
            return IsGeneratedRouteRow(row) ||
                   TakeoffLandingGeneratedUndoBroker.IsRegisteredGeneratedRow(grid, row);
        }

        /// <summary>
        /// Before removal, every A projection row in the grid, not only those in rows, is reset to
        /// 0/0 and has its derived values reset; a failure on one row is ignored so the others are
        /// still reset. If the coordinate columns cannot be resolved, the reset is skipped but
        /// removal still runs. quickadd is held true throughout and restored afterwards; with a
        /// null planner it is never touched.
        /// </summary>
        private static void RemoveRowsWithProjectionSuppressed(
            FlightPlanner planner,
            System.Windows.Forms.DataGridView grid,
            System.Collections.Generic.IList<System.Windows.Forms.DataGridViewRow> rows)
        {
            if (grid == null || rows == null || rows.Count == 0)
                return;

            bool oldQuickAdd = planner != null && planner.quickadd;
            try
            {
                if (planner != null)
                    planner.quickadd = true;

                if (TryResolveLatLngColumns(grid, out int colLat, out int colLng))
                {
                    foreach (System.Windows.Forms.DataGridViewRow row in grid.Rows)
                    {
                        if (row == null || row.IsNewRow)
                            continue;

                        if (!IsVirtualTakeoffAProjectionRow(grid, row, colLat, colLng))
                            continue;

                        try
                        {
                            row.Cells[colLat].Value = 0.0;
                            row.Cells[colLng].Value = 0.0;

                            ResetVirtualTakeoffDerivedValues(grid, row);
                        }
                        catch
                        {
                        }
                    }
                }

                TakeoffLandingGeneratedUndoBroker.RemoveRowsBestEffort(grid, rows);
            }
            finally
            {
                if (planner != null)
                {
                    try { planner.quickadd = oldQuickAdd; }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Checks that each row still belongs to grid at a valid index, appears once and carries a
        /// marker for segment; the takeoff A row must still read 0/0 within 1e-12 and every other
        /// row must hold readable valid coordinates. error names the first problem found and stays
        /// null on success.
        /// </summary>
        private static bool VerifyInsertedGeneratedRows(
            System.Windows.Forms.DataGridView grid,
            System.Collections.Generic.IList<System.Windows.Forms.DataGridViewRow> rows,
            string segment,
            int colLat,
            int colLng,
            bool requireVirtualTakeoffA,
            out string error)
        {
            error = null;

            if (grid == null || rows == null || rows.Count == 0)
            {
                error = "没有可验证的自动生成航点。";
                return false;
            }

            // Row objects are compared by reference, so the same row listed twice fails even if
            // its values are valid.
            bool sawVirtualA = false;
            System.Collections.Generic.HashSet<System.Windows.Forms.DataGridViewRow> seenRows =
                new System.Collections.Generic.HashSet<System.Windows.Forms.DataGridViewRow>();

            for (int i = 0; i < rows.Count; i++)
            {
                System.Windows.Forms.DataGridViewRow row = rows[i];

                // A row that left the grid, whether removed or rebuilt by the planner, fails here
                // because it has no valid index or a different owning grid.
                if (row == null ||
                    row.IsNewRow ||
                    row.Index < 0 ||
                    (object)row.DataGridView != (object)grid)
                {
                    error = "自动生成航点在写入过程中丢失或被 Mission Planner 重建。";
                    return false;
                }

                if (!seenRows.Add(row))
                {
                    error = "自动生成航点出现重复行引用。";
                    return false;
                }

                GeneratedRouteRowMarker marker = row.Tag as GeneratedRouteRowMarker;
                if (marker == null || !string.Equals(marker.Segment, segment, StringComparison.Ordinal))
                {
                    error = "自动生成航点标记不完整，无法建立稳定撤回身份。";
                    return false;
                }

                // Only the AUTO_TAKEOFF segment treats an A-tagged row as the virtual anchor; for
                // other segments an A tag is checked like any other point.
                if (string.Equals(segment, "AUTO_TAKEOFF", StringComparison.Ordinal) &&
                    string.Equals(marker.PointTag, "A", StringComparison.Ordinal))
                {
                    sawVirtualA = true;

                    double virtualLat;
                    double virtualLng;
                    if (!TryGetCellDoubleLoose(row, colLat, out virtualLat) ||
                        !TryGetCellDoubleLoose(row, colLng, out virtualLng) ||
                        Math.Abs(virtualLat) > 1e-12 ||
                        Math.Abs(virtualLng) > 1e-12)
                    {
                        error = "虚拟起飞 A 点没有保持 0/0。";
                        return false;
                    }

                    continue;
                }

                double actualLat;
                double actualLng;
                if (!TryGetCellDoubleLoose(row, colLat, out actualLat) ||
                    !TryGetCellDoubleLoose(row, colLng, out actualLng) ||
                    !IsValidLatLng(actualLat, actualLng))
                {
                    error = "自动生成航点包含无效经纬度。";
                    return false;
                }
            }

            // sawVirtualA is only set for AUTO_TAKEOFF, so requiring A for any other segment
            // always fails.
            if (requireVirtualTakeoffA && !sawVirtualA)
            {
                error = "自动起飞段缺少虚拟 A 点。";
                return false;
            }

            return true;
        }
    }                
}
