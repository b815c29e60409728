/*
 * Rotates a chosen set of waypoint rows in a DataGridView about a pivot and writes the result back
 * as one undoable operation. A public rotate call normalizes the angle and hands a rigid rotation
 * to RotateCore. RotateCore builds a plan that snapshots each accepted row's old and rotated
 * latitude/longitude, and checks that every distance to the pivot and every pairwise distance
 * survives within a fixed tolerance. It then gives the undo engine a LambdaOp whose do and undo
 * actions both call ApplyPlanCoordinatesTransactional with that same plan, writing either the new
 * or the old coordinates and verifying them bit for bit. A failed write restores the prior
 * coordinates and rethrows, which RotateCore turns into false plus LastFailureReason. The scratch
 * row list is reused across calls, so calls must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using MemGeom; // ★ 递进式 GC：操作后增量回收
using QuantumUndo;
using RotateWaypointsPlugin1;

namespace MissionPlanner.WaypointUndo
{
    /// <summary>
    /// ★ Mission Planner 航点旋转出口：对选定航点施加刚体旋转，并以可撤销操作写回网格。
    /// </summary>
    public sealed class WaypointRotationUndoBroker : IDisposable
    {
        /// <summary>
        /// Disposable wrapper that runs its callback on each Dispose call and swallows any
        /// exception the callback throws.
        /// </summary>
        private sealed class Scope : IDisposable
        {
            private readonly Action _onDispose;
            public Scope(Action onDispose) { _onDispose = onDispose; }
            public void Dispose()
            {
                try { _onDispose?.Invoke(); } catch { }
            }
        }

        /// <summary>
        /// Snapshot of one rotation: the normalized angle, the pivot, and one Item per accepted
        /// row. The do and undo closures capture the same instance, so either state can be
        /// rewritten exactly without recomputing anything.
        /// </summary>
        private sealed class RotationPlan
        {
            public readonly double DeltaCWDeg;
            public readonly double PivotLat;
            public readonly double PivotLng;
            public readonly Item[] Items;

            public int Count => Items.Length;

            public RotationPlan(double deltaCWDeg, double pivotLat, double pivotLng, int n)
            {
                DeltaCWDeg = deltaCWDeg;
                PivotLat = pivotLat;
                PivotLng = pivotLng;
                Items = new Item[n];
            }

            /// <summary>
            /// Sorts a copy of the row indices so the result does not depend on input order. For
            /// example, rows 7, 2, 5 give "2-5-7", and an empty plan gives "∅". The result feeds
            /// the log entries, the op label and the coalesce key.
            /// </summary>
            public string SelectionSignature()
            {
                if (Items.Length == 0) return "∅";
                int[] rows = new int[Items.Length];
                for (int i = 0; i < Items.Length; i++)
                    rows[i] = Items[i].Row;
                Array.Sort(rows);
                return string.Join<int>("-", rows);
            }

            /// <summary>
            /// Row is the grid index. OldLat/OldLng are the values read from the grid when the plan
            /// was built, and NewLat/NewLng are their images under the rigid transform.
            /// </summary>
            public struct Item
            {
                public int Row;
                public double OldLat;
                public double OldLng;
                public double NewLat;
                public double NewLng;
            }
        }

        /// <summary>
        /// Grid and column indices are fixed for the broker's lifetime. Only negativity is checked
        /// up front; the upper bound is checked per row in TryWriteLatLng and caught in
        /// TryReadLatLng.
        /// </summary>
        private readonly DataGridView _grid;
        private readonly int _colLat;
        private readonly int _colLng;

        /// <summary>
        /// Apply is called once per rotation. The engine's OnProject callback is detached for that
        /// call and reattached afterwards.
        /// </summary>
        private readonly QuantumUndoEngine<UnitState> _engine;
        /// <summary>
        /// Required, but used only on the legacy write path, which is taken when either the
        /// isolation or the derived-refresh delegate is missing.
        /// </summary>
        private readonly Action _commitAndRefresh;
        private readonly Action<int> _nudgeRow; // 可选：clock.Nudge
        /// <summary>
        /// Optional per-row filter. Rows it rejects are dropped from the plan silently rather than
        /// failing the whole rotation.
        /// </summary>
        private readonly Func<int, bool> _rowCanRotate; // 用户航点授权 + 任务终止项防护
        /// <summary>
        /// Together with _refreshDerivedState, this selects the isolated write path. The scope it
        /// returns is disposed before the derived refresh runs.
        /// </summary>
        private readonly Func<IDisposable> _beginCoordinateWriteIsolation;
        private readonly Action _refreshDerivedState;
        /// <summary>
        /// Returns non-blank text to reject a committed rotation. It is consulted only when new
        /// coordinates are written, never on undo.
        /// </summary>
        private readonly Func<string> _postRefreshValidator;
        /// <summary>
        /// Cleared at the start of RotateCore and set on every false return path.
        /// </summary>
        public string LastFailureReason { get; private set; }

        // 扫掠阈值：角度与经纬度
        public double EpsAngleDeg { get; set; } = 1e-6;
        public double EpsLatLng { get; set; } = 1e-9;

        // 复用容器（单线程 UI 线程使用）
        private readonly List<int> _tmpRows = new List<int>(4096);

        /// <summary>
        /// Only grid, engine and commitAndRefresh are mandatory. Every other delegate may be null,
        /// which changes which write path is used.
        /// </summary>
        public WaypointRotationUndoBroker(
            DataGridView grid,
            int colLat,
            int colLng,
            QuantumUndoEngine<UnitState> engine,
            Action commitAndRefresh,
            Action<int> nudgeRow = null,
            Func<int, bool> rowCanRotate = null,
            Func<IDisposable> beginCoordinateWriteIsolation = null,
            Action refreshDerivedState = null,
            Func<string> postRefreshValidator = null)
        {
            _grid = grid ?? throw new ArgumentNullException(nameof(grid));
            _colLat = colLat; _colLng = colLng;
            if (_colLat < 0 || _colLng < 0)
                throw new ArgumentOutOfRangeException("经纬列索引必须有效");

            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _commitAndRefresh = commitAndRefresh ?? throw new ArgumentNullException(nameof(commitAndRefresh));
            _nudgeRow = nudgeRow;
            _rowCanRotate = rowCanRotate;
            _beginCoordinateWriteIsolation = beginCoordinateWriteIsolation;
            _refreshDerivedState = refreshDerivedState;
            _postRefreshValidator = postRefreshValidator;
        }

        public void Dispose()
        {
            // 目前无托管资源需要释放
        }

        // === 对外 API：旋转 ===

        public bool RotateByDegreesCW(
            double deltaCWDeg,
            IEnumerable<int> rows,
            double pivotLat,
            double pivotLng)
        {
            // 入参规范化到 (-180, 180]。
            double norm = Normalize180(deltaCWDeg);
            // The rotation is built from the normalized angle. For example, 540 becomes 180 and
            // -190 becomes 170 before CreateRotation sees it.
            CommercialHighPrecisionMath.RigidRotationCore rotation =
                WaypointRigidRotationMath.CreateRotation(pivotLat, pivotLng, norm);
            return RotateCore(norm, rows, pivotLat, pivotLng, rotation);
        }

        /// <summary>
        /// Uses the solution's precomputed ExactRotation as is. DeltaClockwiseDegrees only labels
        /// and logs the plan and is never used to rebuild the rotation.
        /// </summary>
        internal bool RotateByRigidSolution(
            WaypointRigidRotationMath.Solution solution,
            IEnumerable<int> rows,
            double pivotLat,
            double pivotLng)
        {
            // A missing solution or rotation fails before any grid row is read.
            if (solution == null || solution.ExactRotation == null)
            {
                LastFailureReason = "严格刚体旋转解为空。";
                return false;
            }
            return RotateCore(
                Normalize180(solution.DeltaClockwiseDegrees),
                rows,
                pivotLat,
                pivotLng,
                solution.ExactRotation);
        }

        /// <summary>
        /// Order matters: plan, rigid check, then write. A rotation that distorts distances is
        /// rejected before any grid cell is touched, and only a passing plan reaches the engine.
        /// </summary>
        private bool RotateCore(
            double deltaCWDeg,
            IEnumerable<int> rows,
            double pivotLat,
            double pivotLng,
            CommercialHighPrecisionMath.RigidRotationCore rotation)
        {
            LastFailureReason = null;
            if (rows == null) { LastFailureReason = "旋转行集合为空。"; return false; }
            if (rotation == null) { LastFailureReason = "刚体旋转矩阵为空。"; return false; }

            // Normalizing again is idempotent for values already in (-180, 180]; for example, 170
            // stays 170.
            deltaCWDeg = Normalize180(deltaCWDeg);

            SaBinaryBlackBoxLog.RecordAlgorithmStep(
                "WaypointRotation",
                "Rotate.Begin",
                "deltaCWDeg",
                deltaCWDeg,
                "pivotLat",
                pivotLat,
                "pivotLng",
                pivotLng);

            // Out-of-range, new, unauthorized or unreadable rows are dropped here, so Count can be
            // smaller than the number of rows passed in. A duplicate index is kept and appears
            // twice in the plan.
            RotationPlan plan = BuildRotationPlan(deltaCWDeg, rows, pivotLat, pivotLng, rotation);

            SaBinaryBlackBoxLog.RecordAlgorithmStep(
                "WaypointRotation",
                "RotationPlan.Built",
                "deltaCWDeg",
                plan.DeltaCWDeg,
                "pivotLat",
                plan.PivotLat,
                "pivotLng",
                plan.PivotLng,
                "count",
                plan.Count,
                "selection",
                plan.SelectionSignature());

            // An empty plan fails here with its own reason; ValidateRigidRotationPlan would also
            // reject it.
            if (plan.Count == 0)
            {
                LastFailureReason = "没有可旋转的有效航点行。";
                return false;
            }

            // maxResidualMeters is logged on both outcomes. On rejection it covers only the points
            // checked up to the first failure.
            if (!ValidateRigidRotationPlan(plan, out double maxResidualMeters))
            {
                SaBinaryBlackBoxLog.RecordAlgorithmStep(
                    "WaypointRotation",
                    "RigidInvariant.Rejected",
                    "maxResidualMeters",
                    maxResidualMeters,
                    "count",
                    plan.Count,
                    "deltaCWDeg",
                    plan.DeltaCWDeg);
                LastFailureReason = "旋转计划未通过单位球面刚体不变量校验。";
                return false;
            }

            SaBinaryBlackBoxLog.RecordAlgorithmStep(
                "WaypointRotation",
                "RigidInvariant.Passed",
                "maxResidualMeters",
                maxResidualMeters,
                "count",
                plan.Count);

            // The op holds the plan by reference, so later undo and redo replay exactly these
            // coordinates.
            IReversibleOperation<UnitState> op = BuildRotationOp(plan);

            // The op's lambdas ignore the UnitState they receive, so a default value is enough.
            UnitState initial = default(UnitState);
            // OnProject is saved here and restored in finally, so the engine gets its callback
            // back whether Apply succeeds or throws.
            Action previousProjectCallback = _engine.OnProject;
            try
            {
                _engine.OnProject = null;
                using (BeginUiBatch())
                {
                    // Apply runs the op's do action, which writes the grid. By the time an
                    // exception arrives here, that action has already rolled the cells back.
                    _engine.Apply(op, ref initial);
                }
            }
            catch (Exception ex)
            {
                // The message of the rethrown exception becomes the failure reason, for example
                // the row number from a bitwise readback mismatch.
                LastFailureReason = "Mission Planner 航点写回失败：" + ex.Message;
                SaBinaryBlackBoxLog.RecordAlgorithmStep(
                    "WaypointRotation",
                    "Rotate.WritebackFailed",
                    "message",
                    ex.Message,
                    "deltaCWDeg",
                    plan.DeltaCWDeg,
                    "count",
                    plan.Count);
                return false;
            }
            finally
            {
                _engine.OnProject = previousProjectCallback;
            }

            SaBinaryBlackBoxLog.RecordAlgorithmStep(
                "WaypointRotation",
                "Rotate.Applied",
                "count",
                plan.Count,
                "deltaCWDeg",
                plan.DeltaCWDeg,
                "selection",
                plan.SelectionSignature());

            // 操作完成后做一次额外增量回收
            try
            {
                // Collection errors are swallowed, so they can never turn a completed rotation
                // into a failure.
                MemoryManager.Instance.TryCollectIncremental(48, 24);
            }
            catch { }

            return true;
        }

        // === 构建一次性约定计划（Lat/Lng -> CW 旋转） ===

        private RotationPlan BuildRotationPlan(
            double deltaCWDeg,
            IEnumerable<int> rows,
            double pivotLat,
            double pivotLng,
            CommercialHighPrecisionMath.RigidRotationCore rotation)
        {
            // Shared buffer: cleared on each call and refilled from the caller's rows.
            _tmpRows.Clear();

            // If reading Rows.Count throws, maxIndex stays 0 and only row 0 can pass. On an empty
            // grid it is -1, so every row is skipped.
            int maxIndex = 0;
            try { maxIndex = _grid.Rows.Count - 1; } catch { }

            foreach (int r in rows)
            {
                if (r < 0 || r > maxIndex) continue;
                DataGridViewRow row = _grid.Rows[r];
                if (row == null || row.IsNewRow) continue;
                if (_rowCanRotate != null && !_rowCanRotate(r)) continue;

                // A row enters the plan only if both cells parse to finite numbers within latitude
                // [-90, 90] and longitude [-180, 180].
                if (TryReadLatLng(row, out double lat, out double lng) && IsValidLatLng(lat, lng))
                    _tmpRows.Add(r);
            }

            var plan = new RotationPlan(deltaCWDeg, pivotLat, pivotLng, _tmpRows.Count);
            if (rotation == null)
                throw new InvalidOperationException("刚体旋转矩阵为空。");

            // Second pass over the accepted rows. The grid is not changed between the passes, so
            // the read here returns the values that passed the first pass; its result is therefore
            // ignored.
            for (int i = 0; i < _tmpRows.Count; i++)
            {
                int r = _tmpRows[i];
                DataGridViewRow row = _grid.Rows[r];

                TryReadLatLng(row, out double oldLat, out double oldLng);
                // Transform maps each old point through the shared rotation; its outputs become
                // the NewLat/NewLng that are later written and checked.
                WaypointRigidRotationMath.Transform(rotation, oldLat, oldLng, out double nl, out double no);

                plan.Items[i] = new RotationPlan.Item
                {
                    Row = r,
                    OldLat = oldLat,
                    OldLng = oldLng,
                    NewLat = nl,
                    NewLng = no
                };
            }

            return plan;
        }

        // === 可撤销操作包装 ===
        // 默认工作流是 Apply(op) -> Undo -> Redo。

        private IReversibleOperation<UnitState> BuildRotationOp(RotationPlan plan)
        {
            // ★ 合并策略刻意关闭：连续旋转保留为逐步操作，Undo/Redo 逐次回放。
            bool IsInverseOf(object other) => false;

            // 选择签名（排序下标保证稳定）
            string selSignature = plan.SelectionSignature();

            // Example: delta 15.123456, rows 7, 2, 5 and pivot (47.1234567, 8.5) give
            // "RotateΔ=15.1235° sel=2-5-7 pivot=(47.123457,8.5)", formatted in the invariant
            // culture.
            string label = "RotateΔ="
                           + plan.DeltaCWDeg.ToString("0.####", CultureInfo.InvariantCulture) + "° "
                           + "sel=" + selSignature + " "
                           + "pivot=(" + plan.PivotLat.ToString("0.######", CultureInfo.InvariantCulture) + ","
                           + plan.PivotLng.ToString("0.######", CultureInfo.InvariantCulture) + ")";

            // √ Key 不能再用 DeltaCW 去重；否则第二个不同角度因为 key 相同被丢弃。
            string key = "Rotate@sel=" + selSignature +
                         "|pivot=" + plan.PivotLat.ToString("R", CultureInfo.InvariantCulture) + ":" + plan.PivotLng.ToString("R", CultureInfo.InvariantCulture);

            // The do op and its undo op share one key built from the selection and the round-trip
            // ("R") pivot. Both tryCoalesce lambdas return false and IsInverseOf always returns
            // false, so each rotation remains its own undo step even when keys match.
            return new LambdaOp<UnitState>(
                label,
                CoalesceKey.Create(key),
                doAction: (ref UnitState _) =>
                {
                    // The do action writes the rotated coordinates through the transactional path.
                    ApplyPlanCoordinatesTransactional(plan, useNewCoordinates: true);
                    // 每次提交后做一次轻量增量回收（不跨线程，不阻塞）
                    try { MemoryManager.Instance.TryCollectIncremental(32, 16); } catch { }
                },
                undoActionFactory: () => new LambdaOp<UnitState>(
                    "Rotate-Undo:" + label,
                    CoalesceKey.Create(key),
                    doAction: (ref UnitState __) =>
                    {
                        // Undo writes the captured old coordinates rather than applying an inverse
                        // rotation, so it restores the exact prior binary64 values. This undo op
                        // has no undo of its own.
                        ApplyPlanCoordinatesTransactional(plan, useNewCoordinates: false);
                        // 撤销路径也做一次增量回收
                        try { MemoryManager.Instance.TryCollectIncremental(32, 16); } catch { }
                    },
                    undoActionFactory: () => null,
                    tryCoalesce: (LambdaOp<UnitState> self, IReversibleOperation<UnitState> other, out IReversibleOperation<UnitState> m) =>
                    { m = null; return false; },
                    abelianClass: 301,
                    isInverseOf: null
                ),
                tryCoalesce: (LambdaOp<UnitState> _, IReversibleOperation<UnitState> __, out IReversibleOperation<UnitState> ___) =>
                {
                    // Merging is always declined, so repeated rotations of the same selection are
                    // never folded together.
                    ___ = null; return false;
                },
                abelianClass: 301,
                isInverseOf: IsInverseOf
            );
        }

        /// <summary>
        /// Runs two checks against toleranceRadians: each point's central angle to the pivot must
        /// be unchanged, and every pair's central angle must be unchanged. The pair check is
        /// quadratic; 100 rows mean 4950 pairs. A null or empty plan returns false.
        /// </summary>
        private static bool ValidateRigidRotationPlan(
            RotationPlan plan,
            out double maxResidualMeters)
        {
            maxResidualMeters = 0.0;
            if (plan == null || plan.Count == 0) return false;
            // The tolerance is a fixed value shared by the pivot check and the pair check.
            double toleranceRadians = 1.5696123057604773e-11;
            for (int i = 0; i < plan.Count; i++)
            {
                RotationPlan.Item item = plan.Items[i];
                double oldAngle = CentralAngleRadians(item.OldLat, item.OldLng, plan.PivotLat, plan.PivotLng);
                double residual = Math.Abs(CentralAngleRadians(item.NewLat, item.NewLng, plan.PivotLat, plan.PivotLng) - oldAngle);
                // Scaling by 6.371e6 is used only for the reported metre figure; the pass/fail
                // comparison stays in radians.
                double residualMeters = residual * 6.371e6;
                if (residualMeters > maxResidualMeters) maxResidualMeters = residualMeters;
                // Returns at the first failing point, before any pair is examined.
                if (residual > toleranceRadians) return false;
            }
            for (int i = 0; i < plan.Count; i++)
            {
                for (int j = i + 1; j < plan.Count; j++)
                {
                    if (!CheckPairResidual(plan.Items[i], plan.Items[j], toleranceRadians, 6.371e6, ref maxResidualMeters))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Updates the running maximum even when the pair fails, so the caller reports the residual
        /// that caused the rejection.
        /// </summary>
        private static bool CheckPairResidual(
            RotationPlan.Item a,
            RotationPlan.Item b,
            double toleranceRadians,
            double mpRadiusMeters,
            ref double maxResidualMeters)
        {
            double oldAngle = CentralAngleRadians(a.OldLat, a.OldLng, b.OldLat, b.OldLng);
            double residual = Math.Abs(CentralAngleRadians(a.NewLat, a.NewLng, b.NewLat, b.NewLng) - oldAngle);
            double residualMeters = residual * mpRadiusMeters;
            if (residualMeters > maxResidualMeters) maxResidualMeters = residualMeters;
            return residual <= toleranceRadians;
        }

        private static double CentralAngleRadians(double lat1, double lng1, double lat2, double lng2)
        {
            return WaypointRigidRotationMath.CentralAngleRadians(lat1, lng1, lat2, lng2);
        }

        /// <summary>
        /// The returned scope's callback does nothing, so the using block around Apply only marks
        /// the span.
        /// </summary>
        private System.IDisposable BeginUiBatch()
        {
            return new Scope(() => { });
        }

        // === 工具 ===
        private static double Normalize180(double a)
        {
            // C# % keeps the sign of the dividend: -190 % 360 is -190, which is shifted to 170.
            // 180 stays 180, -180 becomes 180, 360 becomes 0, and NaN passes through unchanged.
            a %= 360.0;
            if (a <= -180.0) a += 360.0;
            if (a > 180.0) a -= 360.0;
            return a;
        }

        private static bool IsValidLatLng(double lat, double lng)
        {
            // Infinite values fail the range comparisons below, so only NaN needs an explicit
            // test.
            if (double.IsNaN(lat) || double.IsNaN(lng)) return false;
            return lat >= -90.0 && lat <= 90.0 && lng >= -180.0 && lng <= 180.0;
        }

        /// <summary>
        /// ★ 以 pivot 为枢轴顺时针旋转 angleCW 度的刚体变换，只变换经纬度。
        /// 结果写入 newLat/newLng。
        /// </summary>
        public static void RotateLatLngAroundPivot(
            double lat, double lng,
            double pivotLat, double pivotLng,
            double angleCWDeg,
            out double newLat, out double newLng)
        {
            // Builds a fresh rotation on every call and passes the angle as given, without
            // normalizing it.
            WaypointRigidRotationMath.Transform(
                WaypointRigidRotationMath.CreateRotation(pivotLat, pivotLng, angleCWDeg),
                lat,
                lng,
                out newLat,
                out newLng);
        }

        // === Mission Planner 网格读取 ===

        private bool TryReadLatLng(DataGridViewRow row, out double lat, out double lng)
        {
            // Both outputs stay NaN on any failure, including a column index beyond the row's cell
            // count, which is caught here.
            lat = lng = double.NaN;
            try
            {
                object vLat = row.Cells[_colLat]?.Value;
                object vLng = row.Cells[_colLng]?.Value;
                if (vLat == null || vLng == null) return false;

                if (!TryReadMpDouble(vLat, out lat)) return false;
                if (!TryReadMpDouble(vLng, out lng)) return false;
                return true;
            }
            catch { return false; }
        }

        // ★ 拒绝 NaN / Infinity；先按当前区域解析，失败再按不变区域解析。
        private static bool TryReadMpDouble(object raw, out double value)
        {
            value = double.NaN;
            if (raw == null) return false;

            // Boxed double and float values are used directly, with float widened to double, so no
            // text round trip can alter them.
            if (raw is double d) { value = d; return !double.IsNaN(d) && !double.IsInfinity(d); }
            if (raw is float f) { value = f; return !double.IsNaN(f) && !double.IsInfinity(f); }

            string s = Convert.ToString(raw, CultureInfo.CurrentCulture);
            // The current culture is tried first without AllowThousands, so text like "12.5" in a
            // culture that uses period as the group separator falls through to the invariant parse.
            if (double.TryParse(s,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out value))
            { return !double.IsNaN(value) && !double.IsInfinity(value); }

            // Fallback parse in the invariant culture with thousands separators allowed. For
            // example, "1,234.5" in a culture whose decimal separator is a comma fails above and
            // parses here as 1234.5.
            return double.TryParse(s,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out value) && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        // === 写回 ===

        private void ApplyPlanCoordinatesTransactional(
            RotationPlan plan,
            bool useNewCoordinates)
        {
            // Shared by the do and undo actions: true writes the rotated coordinates, false writes
            // the originals. Any failure leaves the cells at the state that existed before this
            // call, then rethrows.
            if (plan == null) throw new ArgumentNullException(nameof(plan));

            // 未提供写入隔离或派生状态刷新时走旧路径。
            if (_beginCoordinateWriteIsolation == null || _refreshDerivedState == null)
            {
                // Used when either the isolation delegate or the derived-refresh delegate is
                // missing.
                ApplyPlanCoordinatesLegacyTransactional(plan, useNewCoordinates);
                return;
            }

            IDisposable isolation = null;
            try
            {
                // The isolation scope covers only the raw cell writes and the first readback.
                isolation = _beginCoordinateWriteIsolation();
                WritePlanCoordinates(plan, useNewCoordinates);

                // 只做单元格提交与网格重画，随后按位回读校验。
                try { _grid.EndEdit(); } catch { }
                try { _grid.Refresh(); } catch { }
                // The first readback catches cells whose stored text does not parse back to the
                // exact planned double.
                AssertBitwisePlanReadback(plan, useNewCoordinates, "直接写入后");

                if (isolation != null) isolation.Dispose();
                // Nulling the reference stops the catch block from disposing the scope a second
                // time.
                isolation = null;

                // ★ 直写读回全等后才进行派生状态刷新，并再次回读校验。
                _refreshDerivedState();
                // The second readback catches a derived refresh that rewrote or reformatted any
                // coordinate cell.
                AssertBitwisePlanReadback(plan, useNewCoordinates, "Mission Planner 刷新后");
                // Only the forward write is rechecked for rigidity and passed to the external
                // validator. Undo writes the captured originals and is checked only bitwise.
                if (useNewCoordinates)
                {
                    // The rigid check is repeated on the values actually read back from the grid,
                    // not on the plan.
                    if (!ValidateCommittedRigidRotationPlan(
                            plan,
                            out double committedResidualMeters))
                    {
                        throw new InvalidOperationException(
                            "Mission Planner 最终回读坐标未通过完整刚体不变量校验，最大距离残差=" +
                            committedResidualMeters.ToString("G17", CultureInfo.InvariantCulture) + " m。");
                    }
                    if (_postRefreshValidator != null)
                    {
                        string externalFailure = _postRefreshValidator();
                        if (!string.IsNullOrWhiteSpace(externalFailure))
                            throw new InvalidOperationException(externalFailure);
                    }
                }
            }
            catch
            {
                // 先释放隔离，再回退到操作前的坐标。
                try { if (isolation != null) isolation.Dispose(); } catch { }
                isolation = null;

                // A failed forward write restores the old coordinates, and a failed undo restores
                // the rotated ones. In both cases this is the state from before the call.
                bool restoreNew = !useNewCoordinates;
                RestorePlanCoordinatesBestEffort(plan, restoreNew);
                // Rethrowing lets the engine and then RotateCore see the failure and report it.
                throw;
            }
            finally
            {
                try { if (isolation != null) isolation.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Writes the cells, commits, runs _commitAndRefresh and then checks the readback bitwise.
        /// This path has no isolation scope, no rigid recheck and no external validator.
        /// </summary>
        private void ApplyPlanCoordinatesLegacyTransactional(RotationPlan plan, bool useNewCoordinates)
        {
            try
            {
                WritePlanCoordinates(plan, useNewCoordinates);
                try { _grid.EndEdit(); } catch { }
                _commitAndRefresh();
                AssertBitwisePlanReadback(plan, useNewCoordinates, "写回刷新后");
            }
            catch
            {
                // 失败时把所有涉及行恢复为操作前的坐标。
                bool restoreNew = !useNewCoordinates;
                for (int i = 0; i < plan.Count; i++)
                {
                    // ref access avoids copying the Item struct for each row.
                    ref var it = ref plan.Items[i];
                    double lat = restoreNew ? it.NewLat : it.OldLat;
                    double lng = restoreNew ? it.NewLng : it.OldLng;
                    // Write failures during rollback are ignored so that every remaining row still
                    // gets its restore attempt.
                    TryWriteLatLng(_grid.Rows[it.Row], lat, lng);
                }
                try { _grid.EndEdit(); } catch { }
                // The restore commit is best effort; the original exception is what propagates.
                try { _commitAndRefresh(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Throws at the first cell that refuses a write. Rows before it are already changed, and
        /// the caller's rollback rewrites every row in the plan. The row number in the message is
        /// 1-based.
        /// </summary>
        private void WritePlanCoordinates(RotationPlan plan, bool useNewCoordinates)
        {
            for (int i = 0; i < plan.Count; i++)
            {
                ref var it = ref plan.Items[i];
                double lat = useNewCoordinates ? it.NewLat : it.OldLat;
                double lng = useNewCoordinates ? it.NewLng : it.OldLng;

                // 写入值（只更新单元格；提交/刷新由专用路径集中执行）
                if (!TryWriteLatLng(_grid.Rows[it.Row], lat, lng))
                    throw new InvalidOperationException("航点 " + (it.Row + 1).ToString(CultureInfo.InvariantCulture) + " 经纬度单元格拒绝直接写入。");

                // 轻触视觉行钩子，尽量轻量
                _nudgeRow?.Invoke(it.Row);
            }
        }

        /// <summary>
        /// Compares raw bit patterns, not numeric equality. A cell reading -0.0 against a planned
        /// 0.0 is therefore a mismatch, as is any parse that lands on a neighbouring double.
        /// </summary>
        private void AssertBitwisePlanReadback(
            RotationPlan plan,
            bool useNewCoordinates,
            string phase)
        {
            for (int i = 0; i < plan.Count; i++)
            {
                RotationPlan.Item item = plan.Items[i];
                double expectedLat = useNewCoordinates ? item.NewLat : item.OldLat;
                double expectedLng = useNewCoordinates ? item.NewLng : item.OldLng;
                if (!TryReadLatLng(_grid.Rows[item.Row], out double actualLat, out double actualLng)
                    || BitConverter.DoubleToInt64Bits(actualLat) != BitConverter.DoubleToInt64Bits(expectedLat)
                    || BitConverter.DoubleToInt64Bits(actualLng) != BitConverter.DoubleToInt64Bits(expectedLng))
                {
                    throw new InvalidOperationException(
                        "航点 " + (item.Row + 1).ToString(CultureInfo.InvariantCulture) +
                        " 在" + phase + "的回读值与刚体计划不是同一 binary64 坐标。");
                }
            }
        }

        /// <summary>
        /// Builds a second plan whose old values come from the source and whose new values are read
        /// from the grid, then reuses the plan check. An unreadable or out-of-range row returns
        /// false with a residual of 0.
        /// </summary>
        private bool ValidateCommittedRigidRotationPlan(
            RotationPlan source,
            out double maxResidualMeters)
        {
            maxResidualMeters = 0.0;
            if (source == null || source.Count == 0) return false;

            RotationPlan readback = new RotationPlan(
                source.DeltaCWDeg,
                source.PivotLat,
                source.PivotLng,
                source.Count);
            for (int i = 0; i < source.Count; i++)
            {
                RotationPlan.Item item = source.Items[i];
                if (!TryReadLatLng(_grid.Rows[item.Row], out double lat, out double lng) || !IsValidLatLng(lat, lng))
                    return false;
                readback.Items[i] = new RotationPlan.Item
                {
                    Row = item.Row,
                    OldLat = item.OldLat,
                    OldLng = item.OldLng,
                    NewLat = lat,
                    NewLng = lng
                };
            }
            return ValidateRigidRotationPlan(readback, out maxResidualMeters);
        }

        /// <summary>
        /// Best-effort restore: isolation is optional, write results are ignored, and the derived
        /// refresh runs only after the scope is disposed.
        /// </summary>
        private void RestorePlanCoordinatesBestEffort(RotationPlan plan, bool restoreNew)
        {
            IDisposable isolation = null;
            try
            {
                // If the isolation scope cannot be opened, the writes still proceed without it.
                try { isolation = _beginCoordinateWriteIsolation(); }
                catch { /* 无法建立隔离时仍以原单元值回退 */ }
                for (int i = 0; i < plan.Count; i++)
                {
                    ref RotationPlan.Item it = ref plan.Items[i];
                    double lat = restoreNew ? it.NewLat : it.OldLat;
                    double lng = restoreNew ? it.NewLng : it.OldLng;
                    TryWriteLatLng(_grid.Rows[it.Row], lat, lng);
                }
                try { _grid.EndEdit(); } catch { }
                try { _grid.Refresh(); } catch { }
            }
            finally
            {
                try { if (isolation != null) isolation.Dispose(); } catch { }
            }

            // 原值恢复后再刷新一次派生状态。
            try { _refreshDerivedState(); } catch { }
        }

        /// <summary>
        /// Writes "R"-formatted text in the current culture, the same culture TryReadMpDouble tries
        /// first. New rows and column indices outside the row's cells are rejected.
        /// </summary>
        private bool TryWriteLatLng(DataGridViewRow row, double lat, double lng)
        {
            try
            {
                if (row == null || row.IsNewRow) return false;
                if (_colLat < 0 || _colLng < 0 || _colLat >= row.Cells.Count || _colLng >= row.Cells.Count)
                    return false;

                // 使用 CurrentCulture 进行写序列化，尽量匹配现有 UI 的区域方案
                row.Cells[_colLat].Value = lat.ToString("R", CultureInfo.CurrentCulture);
                // If this assignment throws, the latitude cell has already changed and the method
                // still returns false.
                row.Cells[_colLng].Value = lng.ToString("R", CultureInfo.CurrentCulture);
                return true;
            }
            catch { return false; }
        }

        // === 命令文本标签解析 ===
        // 解析“RotateΔ=..°”。
        private static bool TryParseDeltaDegFromLabel(string label, out double deltaDeg)
        {
            deltaDeg = 0.0;
            if (string.IsNullOrEmpty(label)) return false;
            int idx = label.IndexOf("RotateΔ=", StringComparison.Ordinal);
            if (idx < 0) return false;
            idx += "RotateΔ=".Length;
            int end = label.IndexOf('°', idx);
            if (end < 0) return false;
            string body = label.Substring(idx, end - idx).Trim();
            return double.TryParse(body, NumberStyles.Any, CultureInfo.InvariantCulture, out deltaDeg);
        }
    }
}
