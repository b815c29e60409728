/*
 * Rotates every mission waypoint in the Mission Planner Commands grid rigidly about a chosen pivot
 * so that a reference segment between two points ends up on a typed target bearing. Point keys are
 * -1 for Home and 1-based ordinals of the non-new grid rows, as ReadSnapshots numbers them.
 * Execute checks its inputs, finds the coordinate columns, and snapshots Home and every row. It
 * then asks WaypointRigidRotationMath for a solution, gets user confirmation, and writes the
 * result through a rotation transaction bound to the shared undo engine. The transaction calls
 * ValidateFinalMpRotationContract on a re-read of the grid, comparing it with the first snapshot;
 * only after that passes are the undo step recorded and fresh snapshots published.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using Microsoft.Win32;
using MissionPlanner;
using MissionPlanner.ArduPilot;
using MissionPlanner.GCSViews;
using MissionPlanner.Maps;
using MissionPlanner.Controls;
using MissionPlanner.Utilities;

namespace RotateWaypointsPlugin1
{
    internal static class WaypointRotationPlanningBridge
    {
        /// <summary>
        /// Entry point: startKey and endKey pick the reference segment and pivotKey the fixed
        /// point, using -1 for Home. Bad user input or missing points show a warning and return
        /// without changing anything. A missing planner, grid, coordinate column or undo engine
        /// throws instead, so callers must be ready to catch.
        /// </summary>
        internal static void Execute(int startKey, int endKey, string targetAngleText, int pivotKey)
        {
            var main = MainV2.instance;
            double targetBearing;
            // Only invariant-culture Float syntax is accepted here, so "12.5" parses but "12,5" is
            // rejected, unlike grid cells, which go through TryParseNumber's comma replacement.
            if (!double.TryParse((targetAngleText ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out targetBearing))
            {
                MessageBox.Show(main, "请输入有效的目标航向角（度）。", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A segment from a point to itself has no direction, so it is refused before the grid
            // is touched.
            if (startKey == endKey)
            {
                MessageBox.Show(main, "航点1 与 航点2 不能相同。", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            FlightPlanner planner = MainV2.instance == null ? null : MainV2.instance.FlightPlanner;
            if (planner == null || planner.IsDisposed)
                throw new InvalidOperationException("Mission Planner FlightPlanner 当前不可用。");
            DataGridView grid = planner.Commands;
            if (grid == null || grid.IsDisposed)
                throw new InvalidOperationException("Mission Planner Commands 航点表当前不可用。");

            // Lat and Lng columns are required, and their absence throws below. The other five may
            // be -1, in which case TryReadCellDouble leaves those snapshot fields at 0.
            int colLat = FindColumnIndex(grid, "Lat", "lat", "纬", "纬度", "latitude");
            int colLng = FindColumnIndex(grid, "Lon", "lon", "lng", "long", "经", "经度", "longitude");
            int colAlt = FindColumnIndex(grid, "Alt", "alt", "高度", "altitude");
            int colDist = FindColumnIndex(grid, "Dist", "dist", "distance", "距离");
            int colAngle = FindColumnIndex(grid, "Angle", "angle", "agle", "角", "夹角", "航向");
            int colSlope = FindColumnIndex(grid, "Grad", "grad", "slope", "坡度");
            int colBearing = FindColumnIndex(grid, "AZ", "az", "azimuth", "bearing", "方位角", "heading");
            if (colLat < 0 || colLng < 0)
                throw new InvalidOperationException("Mission Planner Commands 缺少公开的 Lat/Lon 坐标列。");

            // This single snapshot serves both for looking up the endpoints and pivot and, through
            // the validation delegate, as the "before" baseline for the rigid-distance check.
            List<Snapshot> all = ReadSnapshots(planner, grid, colLat, colLng, colAlt, colDist, colAngle, colSlope, colBearing);
            Snapshot a = FindSnapshot(all, startKey);
            Snapshot b = FindSnapshot(all, endKey);
            // Rows with unreadable or out-of-range coordinates are kept with NaN Lat/Lng, so
            // IsValidLatLng rejects them as endpoints here.
            if (a == null || b == null || !IsValidLatLng(a.Lat, a.Lng) || !IsValidLatLng(b.Lat, b.Lng))
            {
                MessageBox.Show(main, "未找到参考线端点（请确认选择的点存在且坐标有效）。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The pivot may be Home, either endpoint, or any other row; the message names Home
            // specially because key -1 fails whenever Home cannot be read.
            Snapshot pivotSnapshot = FindSnapshot(all, pivotKey);
            if (pivotSnapshot == null || !IsValidLatLng(pivotSnapshot.Lat, pivotSnapshot.Lng))
            {
                MessageBox.Show(main, pivotKey == -1 ? "Home 无效，请设置起飞点或选择其他基点。" : "未找到所选的旋转基点。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string rejection;
            WaypointRigidRotationMath.Solution rotationSolution;
            // Only the two endpoints, the pivot and the target reach the solver; any rejection
            // text it returns is shown to the user verbatim, with a generic hint when it is blank.
            if (!WaypointRigidRotationMath.TrySolveTargetBearing(
                a.Lat,
                a.Lng,
                b.Lat,
                b.Lng,
                pivotSnapshot.Lat,
                pivotSnapshot.Lng,
                targetBearing,
                out rotationSolution,
                out rejection))
            {
                MessageBox.Show(main, "无法建立满足目标方位角的严格球面刚体旋转，已取消写回。\r\n" + (string.IsNullOrWhiteSpace(rejection) ? "请检查参考线和旋转基点。" : rejection), "旋转数学保护", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            double currentBearingForUi = rotationSolution.CurrentBearingDegrees;
            double targetBearingForUi = rotationSolution.TargetBearingDegrees;
            double deltaForUi = rotationSolution.DeltaClockwiseDegrees;
            // When the solution reports that the stored endpoints give no unique bearing, the
            // dialog shows a degenerate notice instead of the two numbers.
            string storedBearingDetail = rotationSolution.StoredBearingDefined
                ? "binary64预估航向 = " + rotationSolution.StoredBearingDegrees.ToString("F13", CultureInfo.InvariantCulture) + "°\nbinary64表示偏差 = " + rotationSolution.StoredBearingErrorDegrees.ToString("G17", CultureInfo.InvariantCulture) + "°\n"
                : "binary64预估航向 = 不可唯一表示（参考线在存储边界退化）\n";
            // A delta of exactly zero is labelled clockwise, since only negative values count as
            // counter-clockwise.
            string deltaDirection = deltaForUi >= 0 ? "顺时针" : "逆时针";
            DialogResult confirm = MessageBox.Show(
                main,
                "参考线段: " + PointName(startKey) + " → " + PointName(endKey) + "\n" +
                string.Format("当前航向 θ = {0:F9}°\n", currentBearingForUi) +
                string.Format("目标航向 α = {0:F13}°\n", targetBearingForUi) +
                string.Format("512-bit数学解误差 = {0:G17}°\n", rotationSolution.MathematicalBearingErrorDegrees) +
                storedBearingDetail +
                string.Format("旋转角 Δ = {0:F13}°（{1}）\n\n", deltaForUi, deltaDirection) +
                string.Format("旋转基点: ({0:F6}, {1:F6})\n\n", pivotSnapshot.Lat, pivotSnapshot.Lng) +
                "将把所有任务航点绕该基点做球面三维刚体旋转后写回。\n" +
                "确定继续？",
                "确认旋转",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question);
            // Cancelling returns before the undo gateway is attached, so declining leaves the grid
            // and undo chain untouched.
            if (confirm != DialogResult.OK) return;

            // If either the handle or its broker is null, the engine is treated as missing, and
            // the rotation is refused rather than written without undo.
            RotateWaypointsPlugin.UndoGateway.Handle undoHandle = RotateWaypointsPlugin.UndoGateway.EnsureAttachedDirect(planner, grid, false);
            QuantumUndo.QuantumUndoEngine<MissionPlanner.WaypointUndo.UnitState> undoEngine =
                undoHandle == null || undoHandle.Broker == null ? null : undoHandle.Broker.GetEngineDirect();
            if (undoEngine == null)
                throw new InvalidOperationException(
                    "无法取得共享 Undo 引擎，旋转未执行。\n" +
                    "为避免破坏撤回链，本次不会绕过 Undo 直接写表。");

            // This collects every non-new row index, not a user selection, so the whole mission
            // rotates, as the confirmation text says.
            List<int> selectedRowIndices = grid.Rows
                .Cast<DataGridViewRow>()
                .Where(r => r != null && !r.IsNewRow)
                .Select(r => r.Index)
                .ToList();

            string commitFailure;
            bool ok;
            // The delegates are passed positionally. Two of them commit any pending cell edit,
            // refresh the grid and rewrite the KML; one accepts every key; one opens a
            // FlightPlannerCoordinateWriteScope. The last returns null when the final contract
            // holds and an error message otherwise.
            using (var transaction = new MissionPlanner.WaypointUndo.WaypointRotationUndoBroker(
                grid,
                colLat,
                colLng,
                undoEngine,
                delegate
                {
                    // EndEdit can throw while a cell is in an invalid edit state; swallowing that
                    // lets the refresh and KML rewrite still run.
                    try { grid.EndEdit(); } catch { }
                    grid.Refresh();
                    planner.writeKML();
                },
                null,
                delegate(int key) { return true; },
                delegate { return new FlightPlannerCoordinateWriteScope(planner); },
                delegate
                {
                    try { grid.EndEdit(); } catch { }
                    grid.Refresh();
                    planner.writeKML();
                },
                delegate { return ValidateFinalMpRotationContract(planner, grid, colLat, colLng, colAlt, colDist, colAngle, colSlope, colBearing, all, startKey, endKey, pivotKey, pivotSnapshot, rotationSolution); }))
            {
                ok = transaction.RotateByRigidSolution(rotationSolution, selectedRowIndices, pivotSnapshot.Lat, pivotSnapshot.Lng);
                // The failure reason is read inside the using block, before the transaction is
                // disposed.
                commitFailure = transaction.LastFailureReason;
            }
            if (!ok)
            {
                MessageBox.Show(
                    main,
                    "未能把刚体旋转结果可靠写回 Mission Planner，事务已自动恢复原坐标。\r\n" +
                    (string.IsNullOrWhiteSpace(commitFailure)
                        ? "请检查当前航点坐标和任务表状态。"
                        : commitFailure),
                    "旋转写回失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The undo step is recorded only after a successful commit, so a failed or rolled-back
            // write never adds an entry.
            CommercialUndoCoordinator.RecordQuantumStep("RotateWaypoints");
            try
            {
                // The grid is re-read after the commit so other plugins on the bus see the rotated
                // coordinates. Errors are swallowed because the write has already succeeded at
                // this point.
                PublishSnapshot(ReadSnapshots(planner, grid, colLat, colLng, colAlt, colDist, colAngle, colSlope, colBearing));
            }
            catch { }

            try
            {
                // Collection failures are ignored for the same reason: they must not turn a
                // completed rotation into an error.
                MemGeom.MemoryManager.Instance.TryCollectIncremental(24, 12);
            }
            catch { }

            MessageBox.Show(
                main,
                "旋转完成。Direct Coordinate Commit、MP刷新后 bitwise 回读、目标方位与完整刚体合同均已通过。",
                "完成",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

                /// <summary>
                /// Builds the key-addressable point list: Home first with Index -1, added only if
                /// it is readable and valid, then one entry per non-new grid row in display order.
                /// Home entries leave Distance, Angle, Slope and Bearing at 0.
                /// </summary>
                private static List<Snapshot> ReadSnapshots(
            FlightPlanner planner,
            DataGridView grid,
            int colLat,
            int colLng,
            int colAlt,
            int colDist,
            int colAngle,
            int colSlope,
            int colBearing)
        {
            List<Snapshot> snapshots = new List<Snapshot>();

            double lat;
            double lng;
            double alt;
            if (TryReadHome(planner, out lat, out lng, out alt) && IsValidLatLng(lat, lng))
            {
                snapshots.Add(new Snapshot
                {
                    IsHome = true,
                    Index = -1,
                    Lat = lat,
                    Lng = lng,
                    Alt = alt
                });
            }

            // The ordinal advances for every non-new row, including ones with bad coordinates, so
            // key N always means the Nth real row. For example, rows [valid, blank, valid] get
            // ordinals 1, 2 and 3, and row 2 carries NaN coordinates.
            int ordinal = 1;
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row == null || row.IsNewRow) continue;

                double rowLat;
                double rowLng;
                bool hasLat = TryReadCellDouble(row, colLat, out rowLat);
                bool hasLng = TryReadCellDouble(row, colLng, out rowLng);

                double rowAlt;
                double rowDist;
                double rowAngle;
                double rowSlope;
                double rowBearing;
                TryReadCellDouble(row, colAlt, out rowAlt);
                TryReadCellDouble(row, colDist, out rowDist);
                TryReadCellDouble(row, colAngle, out rowAngle);
                TryReadCellDouble(row, colSlope, out rowSlope);
                TryReadCellDouble(row, colBearing, out rowBearing);

                // A row missing either coordinate is marked with NaN on both, so later filters
                // drop it as a unit.
                if (!hasLat || !hasLng || !IsValidLatLng(rowLat, rowLng))
                {
                    rowLat = double.NaN;
                    rowLng = double.NaN;
                }

                var snapshot = new Snapshot
                {
                    IsHome = false,
                    Index = ordinal,
                    Lat = rowLat,
                    Lng = rowLng,
                    Alt = rowAlt,
                    Distance = rowDist,
                    Angle = rowAngle,
                    Slope = rowSlope,
                    Bearing = rowBearing
                };
                snapshots.Add(snapshot);

                ordinal += 1;
            }

            return snapshots;
        }

        /// <summary>
        /// Runs after the write and the MP refresh. It returns null when every check passes and
        /// otherwise the first failing reason as a user-facing message. Checks go in this order:
        /// the solution's own certificate, bitwise endpoints, stored-bearing replay, pivot drift,
        /// then point count, order and all pairwise distances.
        /// </summary>
        private static string ValidateFinalMpRotationContract(
            FlightPlanner planner,
            DataGridView grid,
            int colLat,
            int colLng,
            int colAlt,
            int colDist,
            int colAngle,
            int colSlope,
            int colBearing,
            List<Snapshot> before,
            int startKey,
            int endKey,
            int pivotKey,
            Snapshot originalPivot,
            WaypointRigidRotationMath.Solution rotationSolution)
        {
            // A null solution, a non-finite bearing error, or an error above 5e-13 degrees fails
            // before the grid is even read.
            if (rotationSolution == null || rotationSolution.ExactRotation == null ||
                double.IsNaN(rotationSolution.MathematicalBearingErrorDegrees) || double.IsInfinity(rotationSolution.MathematicalBearingErrorDegrees) ||
                rotationSolution.MathematicalBearingErrorDegrees > 5e-13)
                return "512-bit SO(3) 数学解证书无效。";

            List<Snapshot> after = ReadSnapshots(planner, grid, colLat, colLng, colAlt, colDist, colAngle, colSlope, colBearing);
            Snapshot a = FindSnapshot(after, startKey);
            Snapshot b = FindSnapshot(after, endKey);
            if (a == null || b == null || !IsValidLatLng(a.Lat, a.Lng) || !IsValidLatLng(b.Lat, b.Lng))
                return "Mission Planner 刷新后无法从 Commands 回读参考线端点。";
            // The comparison is on raw bits, so even -0.0 versus 0.0, which compare equal as
            // doubles, counts as a mismatch; the grid must hold exactly the doubles the solver
            // stored.
            if (BitConverter.DoubleToInt64Bits(a.Lat) != BitConverter.DoubleToInt64Bits(rotationSolution.StoredReferenceALatitude) ||
                BitConverter.DoubleToInt64Bits(a.Lng) != BitConverter.DoubleToInt64Bits(rotationSolution.StoredReferenceALongitude) ||
                BitConverter.DoubleToInt64Bits(b.Lat) != BitConverter.DoubleToInt64Bits(rotationSolution.StoredReferenceBLatitude) ||
                BitConverter.DoubleToInt64Bits(b.Lng) != BitConverter.DoubleToInt64Bits(rotationSolution.StoredReferenceBLongitude))
                return "Mission Planner 最终回读参考线端点不是严格 SO(3) 结果的同一 binary64 坐标。";

            double targetBearing = rotationSolution.TargetBearingDegrees;
            bool storedBearingDefined = false;
            double storedBearing = double.NaN;
            double storedBearingError = double.NaN;
            double storedReplayError = double.NaN;
            // An InvalidOperationException from the bearing routine is taken as "undefined". That
            // state must match the solver's StoredBearingDefined in both directions.
            try
            {
                storedBearing = WaypointRigidRotationMath.BearingDegrees(a.Lat, a.Lng, b.Lat, b.Lng);
                storedBearingDefined = !double.IsNaN(storedBearing) && !double.IsInfinity(storedBearing);
            }
            catch (InvalidOperationException)
            {
                storedBearingDefined = false;
            }
            if (rotationSolution.StoredBearingDefined != storedBearingDefined)
                return "Mission Planner 最终回读参考线与求解器的 binary64 表示状态不一致。";
            if (storedBearingDefined)
            {
                // The replayed stored bearing must agree with the solver's preview to 5e-13
                // degrees. Its error against the target is only logged, not checked.
                storedReplayError = WaypointRigidRotationMath.BearingErrorDegrees(storedBearing, rotationSolution.StoredBearingDegrees);
                if (storedReplayError > 5e-13)
                    return "Mission Planner 最终回读参考线与求解器的 binary64 表示预览不一致，误差=" + storedReplayError.ToString("G17", CultureInfo.InvariantCulture) + "°。";
                storedBearingError = WaypointRigidRotationMath.BearingErrorDegrees(storedBearing, targetBearing);
            }

            // The Mission Planner bearing from GetBearing is diagnostic only: any exception resets
            // these three values to NaN and the contract continues.
            double mathematicalBearing = double.NaN;
            double modelVsMpBearingError = double.NaN;
            double mpBearingError = double.NaN;
            try
            {
                mathematicalBearing = MpBearingDegrees(a.Lat, a.Lng, b.Lat, b.Lng);
                if (!double.IsNaN(mathematicalBearing) && !double.IsInfinity(mathematicalBearing))
                {
                    mpBearingError = WaypointRigidRotationMath.BearingErrorDegrees(mathematicalBearing, targetBearing);
                    if (storedBearingDefined)
                        modelVsMpBearingError = WaypointRigidRotationMath.BearingErrorDegrees(storedBearing, mathematicalBearing);
                }
            }
            catch
            {
                mathematicalBearing = double.NaN;
                modelVsMpBearingError = double.NaN;
                mpBearingError = double.NaN;
            }

            // The pivot is re-read from the refreshed state and may move at most 0.0001 m, a tenth
            // of a millimetre. For Home this reads the Home fields again, and for a row it reads
            // the rotated row.
            Snapshot pivot = FindSnapshot(after, pivotKey);
            if (originalPivot == null || pivot == null || !IsValidLatLng(originalPivot.Lat, originalPivot.Lng) || !IsValidLatLng(pivot.Lat, pivot.Lng))
                return "Mission Planner 刷新后无法验证旋转基点。";
            double pivotResidual = WaypointRigidRotationMath.DistanceMeters(originalPivot.Lat, originalPivot.Lng, pivot.Lat, pivot.Lng);
            if (pivotResidual > 0.0001)
                return "Mission Planner 最终回读旋转基点发生漂移，残差=" + pivotResidual.ToString("G17", CultureInfo.InvariantCulture) + " m。";

            // Home and rows with invalid coordinates are excluded from both lists. The valid
            // ordinals must then match one for one, so a row that gained or lost valid coordinates
            // fails here.
            var beforeByOrdinal = before
                .Where(s => s != null && !s.IsHome && IsValidLatLng(s.Lat, s.Lng))
                .OrderBy(s => s.Index)
                .ToList();
            var afterByOrdinal = after
                .Where(s => s != null && !s.IsHome && IsValidLatLng(s.Lat, s.Lng))
                .OrderBy(s => s.Index)
                .ToList();
            if (beforeByOrdinal.Count != afterByOrdinal.Count)
                return "Mission Planner 刷新前后有效航点数量发生变化。";
            for (int i = 0; i < beforeByOrdinal.Count; i++)
            {
                if (beforeByOrdinal[i].Index != afterByOrdinal[i].Index)
                    return "Mission Planner 刷新前后航点顺序/索引发生变化。";
            }

            // Every pair of valid waypoints is compared, for example 4950 pairs for 100 points,
            // and the first pair whose great-circle distance changes by more than 0.0001 m aborts
            // with both ordinals named.
            double maxPairResidual = 0.0;
            for (int i = 0; i < beforeByOrdinal.Count; i++)
            {
                for (int j = i + 1; j < beforeByOrdinal.Count; j++)
                {
                    Snapshot beforeA = beforeByOrdinal[i];
                    Snapshot beforeB = beforeByOrdinal[j];
                    Snapshot afterA = afterByOrdinal[i];
                    Snapshot afterB = afterByOrdinal[j];

                    double beforeDistance = WaypointRigidRotationMath.DistanceMeters(
                        beforeA.Lat,
                        beforeA.Lng,
                        beforeB.Lat,
                        beforeB.Lng);
                    double afterDistance = WaypointRigidRotationMath.DistanceMeters(
                        afterA.Lat,
                        afterA.Lng,
                        afterB.Lat,
                        afterB.Lng);
                    double pairResidual = Math.Abs(afterDistance - beforeDistance);
                    if (pairResidual > maxPairResidual)
                        maxPairResidual = pairResidual;

                    if (pairResidual > 0.0001)
                    {
                        return "Mission Planner 最终回读未保持完整刚体距离合同：航点" +
                               beforeA.Index.ToString(CultureInfo.InvariantCulture) + "↔航点" +
                               beforeB.Index.ToString(CultureInfo.InvariantCulture) + " 残差=" +
                               pairResidual.ToString("G17", CultureInfo.InvariantCulture) + " m。";
                    }
                }
            }

            // The log entry is written only when every check has passed, so maxPairResidual is the
            // largest residual seen across all pairs.
            SaBinaryBlackBoxLog.RecordAlgorithmStep(
                "WaypointRotation",
                "MpContract.Passed",
                "targetBearing", targetBearing,
                "mathematicalBearing", rotationSolution.MathematicalBearingDegrees,
                "mathematicalBearingError", rotationSolution.MathematicalBearingErrorDegrees,
                "storedBearingDefined", storedBearingDefined,
                "storedBearing", storedBearing,
                "storedBearingError", storedBearingError,
                "storedReplayError", storedReplayError,
                "mpBearing", mathematicalBearing,
                "bearingError", mpBearingError,
                "modelVsMpBearingError", modelVsMpBearingError,
                "pivotResidualMeters", pivotResidual,
                "maxPairDistanceResidualMeters", maxPairResidual,
                "count", beforeByOrdinal.Count);
            return null;
        }
        /// <summary>
        /// Computes the bearing with Mission Planner's own PointLatLngAlt at zero altitude,
        /// normalized to [0, 360), so it can be compared with the solver's model.
        /// </summary>
        private static double MpBearingDegrees(double lat1, double lng1, double lat2, double lng2)
        {
            var p1 = new PointLatLngAlt(lat1, lng1, 0);
            var p2 = new PointLatLngAlt(lat2, lng2, 0);
            return Normalize360(p1.GetBearing(p2));
        }

        /// <summary>
        /// Converts snapshots into the shared bus type with display labels; rows carrying NaN
        /// coordinates are published as well, since nothing is filtered here.
        /// </summary>
        private static void PublishSnapshot(List<Snapshot> snapshots)
        {
            var result = new List<RelativeInsertWaypointsPlugin.WaypointSnapshot>();
            foreach (var source in snapshots)
            {
                result.Add(new RelativeInsertWaypointsPlugin.WaypointSnapshot
                {
                    IsHome = source.IsHome,
                    Index = source.Index,
                    Lat = source.Lat,
                    Lng = source.Lng,
                    Alt = source.Alt,
                    Label = source.IsHome ? "H (Home)" : "航点 " + source.Index.ToString(CultureInfo.InvariantCulture)
                });
            }
            RelativeInsertWaypointsPlugin.WaypointBus.Instance.Publish(result);
        }

        /// <summary>
        /// Key -1 selects Home. Any other key matches a row ordinal, so 0, negative keys other than
        /// -1, and ordinals past the last row all yield null, as does -1 when Home was not read.
        /// </summary>
        private static Snapshot FindSnapshot(IEnumerable<Snapshot> list, int key)
        {
            return key == -1
                ? list.FirstOrDefault(x => x.IsHome)
                : list.FirstOrDefault(x => !x.IsHome && x.Index == key);
        }

        private static string PointName(int key) => key == -1 ? "H" : "航点" + key.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Tries the planner's Home text fields first. If latitude or longitude fails to parse or
        /// validate, it falls back to the connected vehicle's HomeLocation. An unparsable altitude
        /// is ignored and leaves 0, and any exception in the fallback gives false.
        /// </summary>
        private static bool TryReadHome(FlightPlanner planner, out double lat, out double lng, out double alt)
        {
            lat = lng = alt = 0;
            if (planner != null)
            {
                bool okLat = TryParseNumber(planner.TXT_homelat?.Text, out lat);
                bool okLng = TryParseNumber(planner.TXT_homelng?.Text, out lng);
                TryParseNumber(planner.TXT_homealt?.Text, out alt);
                if (okLat && okLng && IsValidLatLng(lat, lng))
                {
                    return true;
                }
            }

            try
            {
                if (MainV2.comPort?.MAV?.cs != null)
                {
                    PointLatLngAlt home = MainV2.comPort.MAV.cs.HomeLocation;
                    lat = home.Lat;
                    lng = home.Lng;
                    alt = home.Alt;
                    return IsValidLatLng(lat, lng);
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// An exact column-name lookup wins first. Otherwise columns are scanned in order, and the
        /// first column whose lower-cased Name, HeaderText or DataPropertyName contains any keyword
        /// is returned; a header such as "Latitude" matches "lat".
        /// </summary>
        private static int FindColumnIndex(DataGridView grid, string preferredName, params string[] keywords)
        {
            if (grid == null) return -1;
            try
            {
                var exact = grid.Columns[preferredName];
                if (exact != null) return exact.Index;
            }
            catch { }

            for (int c = 0; c < grid.Columns.Count; c++)
            {
                var col = grid.Columns[c];
                string name = (col.Name ?? string.Empty).ToLowerInvariant();
                string header = (col.HeaderText ?? string.Empty).ToLowerInvariant();
                string data = (col.DataPropertyName ?? string.Empty).ToLowerInvariant();
                foreach (var kw in keywords)
                {
                    string key = (kw ?? string.Empty).ToLowerInvariant();
                    if (name.Contains(key) || header.Contains(key) || data.Contains(key))
                        return c;
                }
            }
            return -1;
        }

        /// <summary>
        /// A column index of -1 or past the row's cells gives false with value 0. Cell values are
        /// turned into invariant-culture text before parsing.
        /// </summary>
        private static bool TryReadCellDouble(DataGridViewRow row, int columnIndex, out double value)
        {
            value = 0;
            if (row == null || columnIndex < 0 || columnIndex >= row.Cells.Count) return false;
            object raw = row.Cells[columnIndex].Value;
            return TryParseNumber(raw == null ? null : Convert.ToString(raw, CultureInfo.InvariantCulture), out value);
        }

        /// <summary>
        /// Both kinds of comma become dots and all spaces are removed, so "12,5" parses as 12.5,
        /// while "1,234.5" becomes "1.234.5" and fails.
        /// </summary>
        private static bool TryParseNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim().Replace("，", ".").Replace(",", ".").Replace(" ", string.Empty);
            return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Both bounds are inclusive, so the poles and ±180 longitude are accepted; NaN and
        /// infinities are not.
        /// </summary>
        private static bool IsValidLatLng(double lat, double lng)
        {
            return !double.IsNaN(lat) && !double.IsNaN(lng) && !double.IsInfinity(lat) && !double.IsInfinity(lng)
                   && lat >= -90 && lat <= 90 && lng >= -180 && lng <= 180;
        }

        /// <summary>
        /// The % operator keeps the sign, so -30 stays -30 and becomes 330, and 720 becomes 0. NaN
        /// passes through unchanged.
        /// </summary>
        private static double Normalize360(double value)
        {
            value %= 360;
            if (value < 0) value += 360;
            return value;
        }

        private static double DegreesToRadians(double value)
        {
            return value * Math.PI / 180.0;
        }

        private static double RadiansToDegrees(double value)
        {
            return value * 180.0 / Math.PI;
        }


        /// <summary>
        /// Index is -1 for Home and the row ordinal otherwise. NaN Lat/Lng marks a row whose
        /// coordinates could not be read.
        /// </summary>
        private sealed class Snapshot
        {
            internal bool IsHome;
            internal int Index;
            internal double Lat;
            internal double Lng;
            internal double Alt;
            internal double Distance;
            internal double Angle;
            internal double Slope;
            internal double Bearing;
        }

        /// <summary>
        /// Forces the planner's quickadd flag to true for the lifetime of the scope and restores
        /// the value it had at construction on dispose.
        /// </summary>
        private sealed class FlightPlannerCoordinateWriteScope : IDisposable
        {
            private FlightPlanner _planner;
            private readonly bool _previousQuickAdd;

            internal FlightPlannerCoordinateWriteScope(FlightPlanner planner)
            {
                _planner = planner ?? throw new ArgumentNullException("planner");
                _previousQuickAdd = planner.quickadd;

                // 旋转是坐标批量覆盖，不应触发航点/斜坡数量增删协议。
                planner.quickadd = true;
            }

            /// <summary>
            /// The field is cleared before restoring, so a second Dispose call returns early and
            /// cannot overwrite a later change to quickadd.
            /// </summary>
            public void Dispose()
            {
                FlightPlanner planner = _planner;
                _planner = null;
                if (planner == null)
                    return;
                planner.quickadd = _previousQuickAdd;
            }
        }
    }
}
