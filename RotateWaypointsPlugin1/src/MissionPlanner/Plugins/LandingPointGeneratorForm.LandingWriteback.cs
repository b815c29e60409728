/*
 * Writes a generated landing route into Mission Planner's waypoint grid and undoes the insertion
 * if any later stage fails. When no mode-2 section is active, the plan must first pass the landing
 * engine's hard check; it may be repaired and rebuilt from the engine's path, and its altitudes
 * are then set from the mission. A mode-2 plan instead gets an avoidance check before writing and
 * an exact coordinate readback after. Both kinds of plan are inserted as AUTO_LANDING rows after
 * the grid row that matches the last valid non-home mission waypoint. Inside that batch, layout is
 * suspended and quickadd is raised. After the batch, the map is refreshed and the rows are
 * registered for undo. A failure at any step after insertion removes the inserted rows, drops the
 * AUTO_LANDING fingerprints and refreshes the map again. A diagnostics logger and a thin planning
 * wrapper share the same engine path and world conversion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.Controls;
using MissionPlanner.Utilities;
using MissionPlanner.Utilities.LTM;
using MissionPlanner.Maps;
using MissionPlanner.GCSViews;
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using MissionPlanner.WaypointUndo;
using MAVLink;
using ElroTec;

namespace MissionPlanner.Plugins
{
    public partial class LandingPointGeneratorForm : Form
    {
        /// <summary>
        /// Replaces plan.LandingPoints with points read straight from the landing engine's ENU path
        /// and sets plan.Success. It returns false, with plan unchanged, when the engine is not
        /// initialized, the path has fewer than 4 vertices, or any step throws.
        /// </summary>
        private bool TryRebuildLandingPlanFromEngine(ref PlanResult plan)
        {
            try
            {
                var engine = _landingEngine;
                if (engine == null || !engine.IsModelInitialized) return false;

                unsafe
                {
                    // Raw pointer into the engine's path buffer; it is read only inside this
                    // unsafe block, at indices 0 to pathLen-1.
                    World9.EnuVector* pathPtr = engine.GetPathPointer();
                    int pathLen = engine.PathLength;
                    if (pathPtr == null || pathLen < 4) return false;

                    List<GeoPoint> geoPts = new List<GeoPoint>(Math.Max(4, pathLen + 2));
                    World9 world = engine.GetWorld();
                    // For example, pathLen 8 gives endExclusive 6, so vertices 5, 4, 3, 2 are
                    // written and vertices 6 and 7 are left out. pathLen 5 gives 5, so vertices 4,
                    // 3, 2 are written. Vertex 0 is never written.
                    int endExclusive = pathLen >= 6 ? pathLen - 2 : pathLen;
                    int displayVertexNo = 1;
                    // The walk runs backward, so output runs from the far end of the path toward
                    // vertex 2. displayVertexNo counts only kept points, so skipped vertices leave
                    // no gap in the numbering, while i still carries the real path index into the
                    // tag.
                    for (int i = endExclusive - 1; i >= 2; i--)
                    {
                        var ev = pathPtr[i];
                        World9.GeoCoordinate gv;
                        world.EnuToGeo(&ev, &gv);
                        double lat = World9.RadToDeg(gv.LatitudeRad);
                        double lon = World9.RadToDeg(gv.LongitudeRad);
                        // A vertex whose conversion gives a NaN or infinite coordinate is dropped
                        // silently, and the rebuild still succeeds.
                        if (double.IsNaN(lat) || double.IsInfinity(lat) ||
                            double.IsNaN(lon) || double.IsInfinity(lon))
                            continue;

                        // Altitude is the ENU up component taken as is, with no conversion.
                        geoPts.Add(new GeoPoint
                        {
                            Lat = lat,
                            Lng = lon,
                            Alt = ev.Up,
                            Tag = BuildMode2GeneratedPointTag(false, i, _mode2LandingSeedEvidence, displayVertexNo)
                        });
                        displayVertexNo++;
                    }

                    // Vertex 1 is always appended after the loop without a finiteness check,
                    // tagged Land_VTOL.
                    var v1 = pathPtr[1];
                    World9.GeoCoordinate v1g;
                    world.EnuToGeo(&v1, &v1g);
                    geoPts.Add(new GeoPoint
                    {
                        Lat = World9.RadToDeg(v1g.LatitudeRad),
                        Lng = World9.RadToDeg(v1g.LongitudeRad),
                        Alt = v1.Up,
                        Tag = "Land_VTOL"
                    });
                    // The last point uses the stored home latitude and longitude instead of a path
                    // vertex, but reuses vertex 1's up value as altitude. If either home value is
                    // empty, .Value throws and the catch returns false.
                    geoPts.Add(new GeoPoint
                    {
                        Lat = _homeLatDeg.Value,
                        Lng = _homeLonDeg.Value,
                        Alt = v1.Up,
                        Tag = "Land_Home"
                    });

                    if (geoPts.Count == 0) return false;

                    plan.LandingPoints = geoPts;
                    plan.Success = true;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // plan.LandingPoints is assigned only at the end of the try block, so on any
                // exception the caller's plan keeps its previous points.
                QuantumModelDebugForm.Current?.LogMessage("[降落写回] 从引擎重建写回点失败：" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Returns true only after insertion, verification, map refresh, optional readback and undo
        /// registration have all passed. Validation failures return before the grid is touched.
        /// Failures after insertion roll back the inserted rows.
        /// </summary>
        private bool ApplyLandingPlanToFlightPlanner(PlanResult plan)
        {
            // Q returns its argument unchanged, so the coordinate matches below compare raw degree
            // values.
            double Q(double ev)
            {
                return ev;
            }

            if (plan.LandingPoints == null || plan.LandingPoints.Count == 0) return false;

            var reportedLandingEngine = _landingEngine;
            if (reportedLandingEngine == null || !reportedLandingEngine.IsModelInitialized)
            {
                MessageBox.Show("降落航线还没有准备好，请重新生成降落航线后再写入。",
                    "无法写入降落航线", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // A non-null section selects the mode-2 path: avoidance validation and exact readback,
            // in place of hard-check repair and the altitude policy.
            TakeoffLandingMathSection mode2Section = ActiveMode2Section(false);
            // Validation runs only when both a section and an active profile exist. A section with
            // no profile skips it.
            if (mode2Section != null && _activeMathMode2Profile != null &&
                !ValidateMode2AvoidancePlan(_activeMathMode2Profile.LandingAvoidance, false, plan, out string preWriteAvoidanceMsg))
            {
                LandingDiag93("Mode2AvoidanceWritebackBlocked", preWriteAvoidanceMsg);
                MessageBox.Show(
                    "当前降落避让点预览已失效，请重新生成预览后再写入。\n\n" + preWriteAvoidanceMsg,
                    "降落避让点预览已失效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            ElroTec.ElroTecEngine.HardEvidence93 writeHardEvidence =
                default(ElroTec.ElroTecEngine.HardEvidence93);
            // With a mode-2 section the engine hard check is never run. writeHardOk starts true
            // and writeHardEvidence stays default.
            bool writeHardOk = mode2Section != null;
            if (!writeHardOk)
                writeHardOk = reportedLandingEngine.VerifyHardAll(out writeHardEvidence);

            if (mode2Section == null && !writeHardOk)
            {
                // 写入前最后封门：不把未通过硬校验的航线交给用户/MP。

                int preWriteMaxPoints = TakeoffLandingParameterizedAdapter.ComputeMaximumPathPoints(
                    null,
                    35);

                // First repair pass, using 4 as its last argument. A pass counts only when the
                // repair returns true and VerifyHardAll then confirms it.
                bool preWriteRepaired = reportedLandingEngine.RepairHardBeforeWrite93(
                    preWriteMaxPoints,
                    HardVertexAngleMinDeg,
                    PreferredVertexAngleDeg,
                    4);

                // Fallback pass: the engine first forces out self-crossings with a limit of 12,
                // then repairs again with 2. The second repair's result replaces the first.
                if (!preWriteRepaired || !reportedLandingEngine.VerifyHardAll(out writeHardEvidence))
                {
                    // 只允许引擎内部度量层清理自交和几何。
                    reportedLandingEngine.ForceNoSelfCrossingBeforeWrite93(preWriteMaxPoints, 12);
                    preWriteRepaired = reportedLandingEngine.RepairHardBeforeWrite93(
                        preWriteMaxPoints,
                        HardVertexAngleMinDeg,
                        PreferredVertexAngleDeg,
                        2);
                }

                // A successful repair changes the engine's path, so the plan is rebuilt from it so
                // that the inserted rows follow the repaired geometry. The rebuild's return value
                // is ignored; if it fails, the plan keeps its earlier points.
                if (preWriteRepaired && reportedLandingEngine.VerifyHardAll(out writeHardEvidence))
                    TryRebuildLandingPlanFromEngine(ref plan);

                // This is the final gate. The evidence from the last VerifyHardAll call is what
                // the diagnostic summary reports.
                if (!preWriteRepaired || !reportedLandingEngine.VerifyHardAll(out writeHardEvidence))
                {
                    string hardDiag = HardEvidenceSummary93(writeHardEvidence);
                    string friendly =
                        "当前任务条件下无法安全写入降落航线。\n\n" +
                        "请检查 Home、航点间距、风向、障碍物和降落高度设置后重新生成。";
                    LandingDiag93("WritebackBlocked", hardDiag);
                    QuantumModelDebugForm.Current?.LogMessage("[降落写回阻止] " + hardDiag);
                    MessageBox.Show(friendly, "无法写入降落航线",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }


            if (mode2Section == null)
            {
                // The altitude policy applies only to non-mode-2 plans. Mode-2 points keep the
                // engine's altitudes, which the readback later compares.
                if (!ApplyLandingWritebackAltitudePolicy(ref plan, out string altitudePolicyMsg))
                {
                    QuantumModelDebugForm.Current?.LogMessage(altitudePolicyMsg.Replace("\n", " "));
                    MessageBox.Show(altitudePolicyMsg, "降落高度设置不正确",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            else
            {
                // Records in the black-box log that this geometry comes from the engine, with
                // post-solve projection and command mutation marked as disabled.
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmStep("TakeoffLanding", "Landing.Mode2Writeback.GeometryOwnership", "owner", "ElroTecEngine-9.3",
                    "preserveRequested", _activeMathMode2Profile != null && _activeMathMode2Profile.PreserveLandingApproachAltitudeOnWriteback,
                    "postSolveProjection", "disabled",
                    "commandMutation", "disabled");
            }

            // The host and grid lookups return false without showing any message.
            var flightPlanner = MissionPlanner.GCSViews.FlightPlanner.instance;
            if (flightPlanner == null) return false;

            var pluginHost = flightPlanner as Control;
            if (pluginHost == null) return false;

            DataGridView grid = FindWaypointGrid(pluginHost);
            if (grid == null) return false;

            // Copies each cell's Value into an array indexed by column, for writing back later.
            object[] SnapshotRow(DataGridViewRow row)
            {
                int n = grid.Columns.Count;
                var vals = new object[n];
                for (int i = 0; i < n; i++) vals[i] = row.Cells[i].Value;
                return vals;
            }

            // Writes back only as many cells as both the snapshot and the current column count
            // cover.
            void RestoreRow(DataGridViewRow row, object[] vals)
            {
                int n = Math.Min(vals.Length, grid.Columns.Count);
                for (int i = 0; i < n; i++) row.Cells[i].Value = vals[i];
            }

            if (!TryResolveLatLngColumns(grid, out int latIdx, out int lonIdx))
            {
                MessageBox.Show("无法识别任务列表中的经纬度列。请确认 Mission Planner 的航点表显示正常后重试。",
                    "无法读取任务列表", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // altIdx can stay -1 on the non-mode-2 path; it is passed to InsertGeneratedRowAt
            // unchanged.
            int altIdx = FindColumnIndex(grid, new[] { "alt", "高", "高度", "altitude" });
            if (mode2Section != null && altIdx < 0)
            {
                MessageBox.Show(
                    "无法识别任务列表中的高度列。指定模式必须能够按 Lat/Lng/Alt 三维值回读 9.3 写回结果，任务尚未修改。",
                    "无法读取任务高度列", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            double targetStartLat = 0.0;
            double targetStartLng = 0.0;
            bool hasTargetStart = false;
            // There is no break, so the target is the last non-home waypoint with valid
            // coordinates. For waypoints [home, A, B with invalid coordinates, C], the target is
            // C.
            for (int i = 0; i < _waypoints.Length; i++)
            {
                var candidate = _waypoints[i];
                if (candidate.IsHome == 0 && IsValidLatLng(candidate.Lat, candidate.Lng))
                {
                    targetStartLat = Q(candidate.Lat);
                    targetStartLng = Q(candidate.Lng);
                    hasTargetStart = true;
                }
            }
            if (!hasTargetStart)
                return false;

            int anchorOriginRowIndex = -1;
            // Scans rows top to bottom and stops at the new-row placeholder. Rows recognized as
            // generated routes are skipped. The last row within 1e-7 degrees (roughly a
            // centimetre) is kept, so an earlier row at the same coordinate does not win.
            for (int r = 0; r < grid.Rows.Count; r++)
            {
                var gridRow = grid.Rows[r];
                if (gridRow.IsNewRow) break;
                if (IsKnownGeneratedRouteRow(grid, gridRow))
                    continue;
                if (TryGetCellDoubleLoose(gridRow, latIdx, out double rowLat) &&
                    TryGetCellDoubleLoose(gridRow, lonIdx, out double rowLon))
                {
                    rowLat = Q(rowLat);
                    rowLon = Q(rowLon);
                    if (Math.Abs(rowLat - targetStartLat) <= 1e-7 &&
                        Math.Abs(rowLon - targetStartLng) <= 1e-7)
                    {
                        anchorOriginRowIndex = r;
                    }
                }
            }

            // If no grid row matches the mission's last waypoint, the method returns false with no
            // message.
            if (anchorOriginRowIndex < 0)
                return false;

            // insertAt is normally anchor+1. It is larger when command rows after the anchor must
            // stay ahead of the landing block.
            int insertAt = FindLandingInsertIndexPreservingTrailingCommands(grid, anchorOriginRowIndex, latIdx, lonIdx);
            if (insertAt > anchorOriginRowIndex + 1)
            {
                QuantumModelDebugForm.Current?.LogMessage(
                    string.Format(CultureInfo.InvariantCulture,
                        "[任务写回] 检测到任务末点后存在 DO_JUMP / 循环 / 条件等非坐标控制指令，降落段将写入这些指令之后，保持原任务指令行不被插队。anchor={0}, insert={1}",
                        anchorOriginRowIndex, insertAt));
            }

            DataGridViewRow anchorRow = grid.Rows[anchorOriginRowIndex];
            var decorationSnapshots = new List<object[]>();
            int savedDecorationCount = 0;
            // Every row from insertAt to the end is snapshotted before insertion pushes those rows
            // down.
            for (int trailing = insertAt; trailing < grid.Rows.Count; trailing++)
            {
                if (grid.Rows[trailing].IsNewRow) break;
                decorationSnapshots.Add(SnapshotRow(grid.Rows[trailing]));
                savedDecorationCount++;
            }
            var mathInsertedRows = new List<DataGridViewRow>();

            bool quickAddBefore = flightPlanner.quickadd;
            bool layoutSuspended = false;
            string failure = null;

            try
            {
                try { grid.EndEdit(); } catch { }
                // 批量写回期间临时 quickadd=true，防止非预期的地图重建回调介入。
                flightPlanner.quickadd = true;
                try { grid.CurrentCell = null; } catch { }

                grid.SuspendLayout();
                layoutSuspended = true;

                // Each point is inserted at insertAt, which then advances, so rows keep plan
                // order. For example, with the anchor at row 9 and no trailing commands, three
                // points go to rows 10, 11 and 12, and the old row 10 becomes row 13.
                foreach (var wp in plan.LandingPoints)
                {
                    var inserted = InsertGeneratedRowAt(
                        grid,
                        insertAt,
                        anchorRow,
                        wp.Lat,
                        wp.Lng,
                        wp.Alt,
                        latIdx,
                        lonIdx,
                        altIdx,
                        "AUTO_LANDING",
                        wp.Tag,
                        false,
                        MavCmdNavWaypoint);
                    mathInsertedRows.Add(inserted);
                    insertAt++;
                }

                // After insertion, the saved trailing rows sit at insertAt+i. Their saved values
                // are written back in order, stopping at the grid's end or the new-row
                // placeholder.
                for (int i = 0; i < savedDecorationCount; i++)
                {
                    int candidate = insertAt + i;
                    if (candidate >= grid.Rows.Count || grid.Rows[candidate].IsNewRow) break;
                    RestoreRow(grid.Rows[candidate], decorationSnapshots[i]);
                }

                // A verification failure is turned into an exception so that it takes the same
                // rollback path as an insertion error.
                if (!VerifyInsertedGeneratedRows(grid, mathInsertedRows, "AUTO_LANDING", latIdx, lonIdx, false, out string settleMsg))
                    throw new InvalidOperationException(settleMsg);
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }
            finally
            {
                // Layout and quickadd are restored whether or not the batch succeeded, and before
                // any rollback runs.
                if (layoutSuspended)
                {
                    try { grid.ResumeLayout(); } catch { }
                }
                try { flightPlanner.quickadd = quickAddBefore; } catch { }
            }

            // Rollback removes only the rows this call inserted, then refreshes the map. A refresh
            // error during rollback is only logged.
            if (!string.IsNullOrEmpty(failure))
            {
                RemoveRowsWithProjectionSuppressed(flightPlanner, grid, mathInsertedRows);
                RemoveGeneratedRouteFingerprints("AUTO_LANDING");
                RefreshKmlPreservingVirtualTakeoffA(grid, flightPlanner, "降落段写入失败后恢复", out string rollbackRefreshError2);
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                    "TakeoffLanding",
                    "Landing.Writeback.TransactionFailed",
                    RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error,
                    new object[]
                    {
                        "error", failure,
                        "rollbackRefreshError", rollbackRefreshError2 ?? string.Empty,
                        "insertedRows", mathInsertedRows.Count
                    });
                MessageBox.Show("降落航线写入失败，已恢复写入前的任务状态。\n\n原因：" + failure, "无法写入降落航线",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Fingerprints are recorded only after the batch succeeds. Each later rollback removes
            // them again.
            RememberGeneratedLandingFingerprints(plan.LandingPoints);

            if (!RefreshKmlPreservingVirtualTakeoffA(grid, flightPlanner, "降落段写回刷新", out string preWriteRefreshFailure))
            {
                RemoveRowsWithProjectionSuppressed(flightPlanner, grid, mathInsertedRows);
                RemoveGeneratedRouteFingerprints("AUTO_LANDING");
                RefreshKmlPreservingVirtualTakeoffA(grid, flightPlanner, "降落段地图刷新失败后恢复", out string preWriteRollbackError);
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                    "TakeoffLanding",
                    "Landing.Writeback.MapRefreshFailed",
                    RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error,
                    new object[]
                    {
                        "error", preWriteRefreshFailure ?? string.Empty,
                        "rollbackRefreshError", preWriteRollbackError ?? string.Empty,
                        "insertedRows", mathInsertedRows.Count
                    });
                MessageBox.Show("降落航线没有写入。Mission Planner 地图刷新失败，任务已恢复到写入前状态。\n\n" +
                    "原因：" + (preWriteRefreshFailure ?? "未知地图刷新错误"), "无法写入降落航线",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Mode 2 only: each inserted row's latitude, longitude and altitude, read back from
            // the grid, is checked against the plan's values. Any mismatch undoes the whole
            // insertion.
            if (mode2Section != null &&
                !VerifyGeneratedCoordinateReadbackExact93(
                    grid,
                    mathInsertedRows,
                    plan.LandingPoints,
                    latIdx,
                    lonIdx,
                    altIdx,
                    out string mode2ReadbackError))
            {
                RemoveRowsWithProjectionSuppressed(flightPlanner, grid, mathInsertedRows);
                RemoveGeneratedRouteFingerprints("AUTO_LANDING");
                RefreshKmlPreservingVirtualTakeoffA(grid, flightPlanner, "降落段 MP 回读失败后恢复", out string rollbackRefreshError);
                pluginHost.Refresh();
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                    "TakeoffLanding",
                    "Mode2.LandingWriteback.ReadbackMismatch",
                    RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error,
                    new object[]
                    {
                        "error", mode2ReadbackError ?? string.Empty,
                        "rollbackRefreshError", rollbackRefreshError ?? string.Empty,
                        "insertedRows", mathInsertedRows.Count
                    });
                MessageBox.Show(
                    "降落航线没有写入。9.3 结果写入 Mission Planner 后经纬度或高度发生变化，任务已自动恢复。\n\n"
                    + "原因：" + (mode2ReadbackError ?? "未知回读错误"),
                    "9.3 写回校验失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (mode2Section != null)
            {
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                    "TakeoffLanding",
                    "Mode2.LandingWriteback.ReadbackVerified",
                    RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info,
                    new object[]
                    {
                        "contract", "LatLngAltBinary64Exact",
                        "points", plan.LandingPoints != null ? plan.LandingPoints.Count : 0
                    });
            }

            pluginHost.Refresh();

            // Undo registration comes last. If it fails, the inserted rows are removed, so the
            // method never returns with generated rows that were not registered.
            if (!MissionPlanner.WaypointUndo.TakeoffLandingGeneratedUndoBroker.TryRecordGeneratedRows(grid, mathInsertedRows,
                    "AUTO_LANDING", "降落", out string finalUndoRegistrationError))
            {
                RemoveRowsWithProjectionSuppressed(flightPlanner, grid, mathInsertedRows);
                RemoveGeneratedRouteFingerprints("AUTO_LANDING");
                RefreshKmlPreservingVirtualTakeoffA(grid, flightPlanner, "降落段撤回接入失败后恢复", out string recordErrorRefresh);
                pluginHost.Refresh();
                MessageBox.Show("降落航线没有写入。\n\n原因：无法接入撤回功能。请重新打开任务后再试。",
                    "无法写入降落航线", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                QuantumModelDebugForm.Current?.LogMessage("[降落写回恢复] " + (finalUndoRegistrationError ?? "无法接入撤回功能") + (string.IsNullOrEmpty(recordErrorRefresh) ? string.Empty : "；恢复刷新：" + recordErrorRefresh));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rewrites each landing point's altitude in place. It returns true with no change for an
        /// empty plan, and false with a user-facing msg when no anchor waypoint or no valid height
        /// is found.
        /// </summary>
        private bool ApplyLandingWritebackAltitudePolicy(ref PlanResult plan, out string msg)
        {
            msg = "";
            if (plan.LandingPoints == null || plan.LandingPoints.Count == 0)
                return true;

            int anchorIndex = -1;
            // The backward search with break finds the same last valid non-home waypoint that the
            // writeback uses to locate its grid anchor.
            for (int i = _waypoints.Length - 1; i >= 0; i--)
            {
                var wp = _waypoints[i];
                if (wp.IsHome == 0 && IsValidLatLng(wp.Lat, wp.Lng))
                {
                    anchorIndex = i;
                    break;
                }
            }

            if (anchorIndex < 0)
            {
                msg = "没有找到可用于降落接入的最后一个任务航点，请检查任务列表后重试。";
                return false;
            }

            double missionAlt = _waypoints[anchorIndex].Alt;
            double configuredLandingHeight = _configuredLandingHeightMeters;
            if (!RotateWaypointsPlugin1.TakeoffLandingBusinessRules.IsValidHeight(missionAlt) ||
                !RotateWaypointsPlugin1.TakeoffLandingBusinessRules.IsValidHeight(configuredLandingHeight))
            {
                msg = "任务航高或降落高度不正确，请检查高度设置后重新生成。";
                return false;
            }

            int normalPointCount = 0;
            for (int i = 0; i < plan.LandingPoints.Count; i++)
            {
                var p = plan.LandingPoints[i];
                // Example: last mission waypoint at 120 m and configured landing height 30 m.
                // Points whose tag passes IsLandingTerminalTag get 30; every other point gets 120,
                // and normalPointCount counts those.
                if (RotateWaypointsPlugin1.TakeoffLandingBusinessRules.IsLandingTerminalTag(p.Tag))
                {
                    // 只有终端两点偏离最后航高。
                    p.Alt = configuredLandingHeight;
                }
                else
                {
                    // 其余降落点保持最后一个任务航高。
                    p.Alt = missionAlt;
                    normalPointCount++;
                }
                plan.LandingPoints[i] = p;
            }

            QuantumModelDebugForm.Current?.LogMessage("[降落高度业务] 普通接入点=" + normalPointCount +
                " 个，统一航高=" + missionAlt.ToString("F2", CultureInfo.InvariantCulture) +
                "m；终端两点高度=" + configuredLandingHeight.ToString("F2", CultureInfo.InvariantCulture) +
                "m；自动下降剖面=关闭。");
            return true;
        }
        
        /// <summary>
        /// Only writes a log line, and only when the debug form is open and the path has at least 4
        /// vertices. It never changes the path.
        /// </summary>
        private unsafe void LogGlobalAngleDiagnostics(
            World9.EnuVector* pathPtr,
            int pathLen,
            World9.GeoCoordinate homeGeo,
            NativeWaypointSimple firstTask,
            NativeWaypointSimple? secondTaskOpt,
            ElroTec.Energy9.Parameters eparam )
        {
            var dbg = QuantumModelDebugForm.Current;
            if (dbg == null) return;
            if (pathPtr == null || pathLen < 4) return;

            // 需要逆写 MP 航点的最后一个数据点。
            int idxLastPathData = (pathLen >= 6) ? (pathLen - 2) : (pathLen - 1);
            int idxAnchor = (pathLen >= 6) ? (pathLen - 1) : (pathLen - 1);

            // The world used for geometry comes from _engine.
            var world = _engine.GetWorld();
            var route = new PathAccess { world = world, pathPtr = pathPtr };
            // Both helpers take vertex indices into pathPtr through route. An9e(i, j, k) is the
            // turn angle at j, and Sl9e(i, j) is the length of segment i to j.
            double An9e(int i, int j, int k) => TurnAngleAt(i, j, k, ref route);
            double Sl9e(int i, int j) => SegmentLength(i, j, ref route);

            //第二个顶点的角（1-2-3）
            double deg2 = (pathLen >= 4) ? An9e(1, 2, 3) : 0.0;
            //入口顶点角
            double degEntry = 0.0;
            // The entry angle is measured only when pathLen is at least 6, at idxLastPathData
            // between its predecessor and the last vertex; otherwise it stays 0.
            if (pathLen >= 6 && idxLastPathData - 1 >= 0)
                degEntry = An9e(idxLastPathData - 1, idxLastPathData, idxAnchor);

            double minPath = 1e300;
            int minPathIdx = -1;
            // Covers vertices 2 through idxLastPathData. The guard skips a vertex with no
            // successor, which happens at the last index when pathLen is below 6.
            for (int i = 2; i <= idxLastPathData; i++)
            {
                if (i - 1 < 0 || i + 1 >= pathLen) continue;
                double a = An9e(i - 1, i, i + 1);
                if (a < minPath) { minPath = a; minPathIdx = i; }
            }
            // 路径段最短
            double minSeg = 1e300;
            int minSegIdx = -1;
            // Segments run from 2→3 up to the one ending at idxLastPathData; for pathLen 8 that is
            // 2→3 through 5→6.
            for (int i = 2; i < idxLastPathData; i++) // 段 (i -> i+1)
            {
                double d = Sl9e(i, i + 1);
                if (d < minSeg) { minSeg = d; minSegIdx = i; }
            }
            if (minSegIdx < 0) minSeg = 0.0;

            // PhiMin and PhiMax are in radians and are converted to degrees only for display.
            double lowBound = eparam.PhiMin * 180.0 / Math.PI;
            double upBound = eparam.PhiMax * 180.0 / Math.PI;
            dbg.LogMessage(
                "[全局几何诊断/按真实相邻点] " +
                $"顶点2(1-2-3)≈{deg2:F2}°；" +
                $"入口顶点角≈{degEntry:F2}°；" +
                $"全路径最小顶点角≈{minPath:F2}°(v={minPathIdx})；" +
                $"最短段长≈{minSeg:F2}m(seg={minSegIdx}->{minSegIdx + 1})；" +
                $"角度区间=[{lowBound:F2}°, {upBound:F2}°]，硬下界≈90.25°。"
            );
        }

        /// <summary>
        /// Passes the optional wind direction and mountain straight to PlanTakeoffWorldline and
        /// returns its result unchanged.
        /// </summary>
        private PlanResult GeneratePlanWithMathCore(double? windDirectionDegOpt, MountainUI? mountainOpt)
        {
            return PlanTakeoffWorldline(windDirectionDegOpt, mountainOpt);
        }
    }
}
