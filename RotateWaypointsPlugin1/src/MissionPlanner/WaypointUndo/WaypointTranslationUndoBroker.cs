/*
 * Moves chosen waypoint rows of a grid by a north/east offset in metres, optionally moving a home
 * pose too, and records the move as one undoable operation in a QuantumUndoEngine.
 * TranslateByMeters checks the input and calls BuildTranslationPlan. That method filters the rows,
 * picks an anchor point (home first, else the first accepted row) and derives one rigid transform
 * from the anchor and the anchor shifted by the offset. It stores each row's old and new
 * coordinates in the plan. BuildTranslationOp wraps the plan in a LambdaOp: its action writes the
 * new coordinates and its undo writes the old ones, and ResolveRow finds each row again before
 * every write. The shared row buffer _tmpRows makes plan building non-reentrant.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using MemGeom;
using QuantumUndo; // QuantumUndoEngine / IReversibleOperation
using RotateWaypointsPlugin1; // CommercialRigidShiftGeometry

namespace MissionPlanner.WaypointUndo
{
    /// <summary>
    /// All grid access happens through TryReadLatLng/TryWriteLatLng, which store coordinates as
    /// invariant-culture text in the two configured columns.
    /// </summary>
    public sealed class WaypointTranslationUndoBroker : IDisposable
    {
        private readonly DataGridView _grid;
        private readonly int _colLat, _colLng;
        private readonly QuantumUndoEngine<UnitState> _engine;
        /// <summary>
        /// Called once after every forward or reverse pass, after all rows and home have been
        /// written.
        /// </summary>
        private readonly Action _commitAndRefresh;
        /// <summary>
        /// Receives the row's current index, which may differ from the recorded row number if rows
        /// were reordered in between.
        /// </summary>
        private readonly Action<int> _nudgeRow;
        /// <summary>
        /// Optional filter; when null, every row with valid coordinates is accepted.
        /// </summary>
        private readonly Func<int, bool> _rowCanTranslate;

        // ===== 平移间接影响：Home（可选接入点）=====
        public struct HomePose { public double Lat, Lng, Alt; }
        /// <summary>
        /// Home is only used when both _readHome and _writeHome are supplied; a read that throws or
        /// returns invalid coordinates counts as no home.
        /// </summary>
        private readonly Func<HomePose?> _readHome;
        private readonly Action<HomePose, int> _writeHome;
        private readonly Func<int> _getHomeDecimals;

        // ===== 面向对象的平移计划（单个“任务”） =====
        public double EpsLatLng { get; set; } = 1e-12;
        /// <summary>
        /// One plan is captured by both the forward and the reverse closures, so redo and undo
        /// replay exactly the coordinates computed at build time rather than recomputing them.
        /// </summary>
        private sealed class TranslationPlan
        {
            public readonly double DeltaNorthM;
            public readonly double DeltaEastM;
            public struct Item
            {
                public int Row;
                public DataGridViewRow RowRef;
                public double OldLat, OldLng, NewLat, NewLng;
            }
            public readonly Item[] Items;

            // Home 融合字段：仅当接入了 Home 才生效
            public bool HasHome;
            public HomePose HomeOld, HomeNew;
            /// <summary>
            /// Fixed when the plan is built, so the forward and reverse writes use the same
            /// precision.
            /// </summary>
            public int HomeDecimals; // 构建计划时确定，保证撤销/重做阶段一致

            public int Count => Items.Length;

            public TranslationPlan(double dN, double dE, int n)
            {
                DeltaNorthM = dN; DeltaEastM = dE;
                Items = new Item[n];
                HasHome = false;
            }

            /// <summary>
            /// Sorted row numbers joined by '-', so the same row set gives the same key in any
            /// order. For example, rows {5,2,9} give "2-5-9", and an empty plan gives "∅".
            /// </summary>
            public string SelectionSignature()
            {
                if (Items.Length == 0) return "∅";
                var rows = new int[Items.Length];
                for (int i = 0; i < Items.Length; i++) rows[i] = Items[i].Row;
                Array.Sort(rows);
                return string.Join("-", rows);
            }
        }

        // 临时行收集缓冲（单 UI 线程使用）
        private readonly List<int> _tmpRows = new List<int>(4096);

        public WaypointTranslationUndoBroker(
            DataGridView grid,
            int colLat,
            int colLng,
            QuantumUndoEngine<UnitState> engine,
            Action commitAndRefresh,
            Action<int> nudgeRow = null,
            Func<int, bool> rowCanTranslate = null,
            // 可选：Home 接入参数（不传则行为与既往完全一致）
            Func<HomePose?> readHome = null,
            Action<HomePose, int> writeHome = null,
            Func<int> getHomeDecimals = null)
        {
            _grid = grid ?? throw new ArgumentNullException(nameof(grid));
            _colLat = colLat; _colLng = colLng;
            // Only negative indexes are rejected here; an index past the column count makes reads
            // return false and writes do nothing, because both catch exceptions.
            if (_colLat < 0 || _colLng < 0) throw new ArgumentOutOfRangeException("经纬列索引必须有效");
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _commitAndRefresh = commitAndRefresh ?? throw new ArgumentNullException(nameof(commitAndRefresh));
            _nudgeRow = nudgeRow;
            _rowCanTranslate = rowCanTranslate;

            _readHome = readHome;
            _writeHome = writeHome;
            _getHomeDecimals = getHomeDecimals;
        }

        /// <summary>
        /// Used twice: as the per-component no-op threshold in TranslateByMeters, and as the radius
        /// of the summed offset in the cancel-out check.
        /// </summary>
        public double EpsMeters { get; set; } = 1e-6;

        // ===== 行定位：优先原行引用，其次按坐标查找，最后按行号 =====
        private DataGridViewRow ResolveRow(in TranslationPlan.Item it, bool preferOldState)
        {
            // The stored row reference is used only while it still belongs to this grid and has a
            // valid index; any exception from a detached row falls through to the coordinate
            // search.
            try
            {
                if (it.RowRef != null && ReferenceEquals(it.RowRef.DataGridView, _grid) && !it.RowRef.IsNewRow && it.RowRef.Index >= 0)
                    return it.RowRef;
            }
            catch { }

            // 先按首选状态的坐标查找
            double wantLat = preferOldState ? it.OldLat : it.NewLat;
            // The forward pass prefers old coordinates because rows have not moved yet, and the
            // reverse pass prefers new ones. Matching uses exact double equality on the parsed
            // cell text.
            double wantLng = preferOldState ? it.OldLng : it.NewLng;
            for (int r = 0; r < _grid.Rows.Count; r++)
            {
                var row = _grid.Rows[r];
                double lat, lng;
                if (row != null && !row.IsNewRow && TryReadLatLng(row, out lat, out lng) && lat == wantLat && lng == wantLng)
                    return row;
            }

            // 再按另一状态的坐标查找
            wantLat = preferOldState ? it.NewLat : it.OldLat;
            // The second pass finds a row that is already at the other state, for example one that
            // was moved again before an undo.
            wantLng = preferOldState ? it.NewLng : it.OldLng;
            for (int r = 0; r < _grid.Rows.Count; r++)
            {
                var row = _grid.Rows[r];
                double lat, lng;
                if (row != null && !row.IsNewRow && TryReadLatLng(row, out lat, out lng) && lat == wantLat && lng == wantLng)
                    return row;
            }

            // 最后退回记录的行号
            try
            {
                // Last resort: the recorded row number, regardless of what the row now holds; null
                // tells the caller to skip the item.
                if (it.Row >= 0 && it.Row < _grid.Rows.Count)
                {
                    var row = _grid.Rows[it.Row];
                    if (row != null && !row.IsNewRow) return row;
                }
            }
            catch { }
            return null;
        }

        // ===== 公开 API：毫秒级原地平移并接入单撤销流（平移 + 可选 Home 一体）=====
        public bool TranslateByMeters(double deltaNorthM, double deltaEastM, IEnumerable<int> rows)
        {
            if (rows == null) return false;
            // Both components must be below EpsMeters to count as no move. For example, (1e-7, 0)
            // returns false and nothing is recorded, while (1e-7, 0.5) proceeds.
            if (Math.Abs(deltaNorthM) < EpsMeters && Math.Abs(deltaEastM) < EpsMeters) return false;

            // 1) 构造本次操作的“单一计划”（可能包含 Home 的新旧姿态）
            var plan = BuildTranslationPlan(deltaNorthM, deltaEastM, rows);
            // Returns false when no row was accepted and there is no home, so no empty entry
            // enters the undo history.
            if (plan.Count == 0 && !plan.HasHome) return false;

            // 2) 构造平移（可选叠加 Home）为“单一撤销操作”
            var op = BuildTranslationOp(plan);
            // The operations ignore their UnitState argument, so a default value is passed.
            var st = default(UnitState);
            _engine.Apply(op, ref st); // 提交一次；可直接一次 Undo/Redo 全部回退/重放
            // Failures of the memory tuning call are ignored and do not affect the result.
            try { MemoryManager.Instance.TryCollectIncremental(48, 24); } catch { /* 忽略GC调优异常 */ }
            return true;

        }

        // 构建平移计划（含 Home）
        private TranslationPlan BuildTranslationPlan(double dN, double dE, IEnumerable<int> rows)
        {
            // The shared buffer is cleared on each build, so a nested build would overwrite the
            // rows of an outer one.
            _tmpRows.Clear();
            // With an empty grid maxIdx is -1, so the range check below rejects every index.
            int maxIdx = 0; try { maxIdx = _grid.Rows.Count - 1; } catch { /* 忽略 */ }
            foreach (int r0 in rows)
            {
                // Duplicate indexes are not removed. Each copy yields an item with the same old
                // and new values, so that row is written twice with the same result.
                if (r0 < 0 || r0 > maxIdx) continue;
                var row = _grid.Rows[r0];
                if (row == null || row.IsNewRow) continue;
                if (_rowCanTranslate != null && !_rowCanTranslate(r0)) continue;
                double lat, lng;
                if (!TryReadLatLng(row, out lat, out lng)) continue;
                if (!IsValidLatLng(lat, lng)) continue;
                _tmpRows.Add(r0);
            }

            // The plan is sized to the accepted rows only; skipped indexes leave no gaps.
            var plan = new TranslationPlan(dN, dE, _tmpRows.Count);

            // Home 值获取与判定
            HomePose? homeOldOpt = null;
            if (_readHome != null && _writeHome != null)
            {
                try { homeOldOpt = _readHome(); } catch { homeOldOpt = null; }
                if (homeOldOpt.HasValue && !IsValidLatLng(homeOldOpt.Value.Lat, homeOldOpt.Value.Lng)) homeOldOpt = null;
            }

            // 基础锚点：Home 优先；没有或非法再退到首个有效航点。全部无效则放弃平移。
            double baseLat, baseLng;
            // The anchor only defines the transform. If there is neither home nor an accepted row,
            // the empty plan makes TranslateByMeters return false.
            if (homeOldOpt.HasValue) { baseLat = homeOldOpt.Value.Lat; baseLng = homeOldOpt.Value.Lng; }
            else if (_tmpRows.Count > 0)
            {
                if (!TryReadLatLng(_grid.Rows[_tmpRows[0]], out baseLat, out baseLng)) return plan;
            }
            else return plan;

            // 极坐标
            double dist = Math.Sqrt(dN * dN + dE * dE);
            // The negated comparison also catches NaN offsets. A NaN offset gives an empty plan
            // without home, so nothing is applied.
            if (!(dist > 0)) return new TranslationPlan(dN, dE, 0);
            // Converts the offset to a heading in degrees clockwise from north. For example,
            // (dN=3, dE=4) gives dist 5 and about 53.13°, (0, 10) gives 90°, and (-5, 0) gives
            // 180°.
            double heading = Math.Atan2(dE, dN) * 180.0 / Math.PI;

            var g1 = CommercialRigidShiftGeometry.Direct(baseLat, baseLng, heading, dist);
            // Every row and the home pose go through this one transform, defined by the anchor and
            // its shifted point, instead of each point being shifted independently.
            var model = CommercialRigidShiftGeometry.RigidTransform.Create(baseLat, baseLng, g1.Latitude, g1.Longitude);
            for (int k = 0; k < _tmpRows.Count; k++)
            {
                int r = _tmpRows[k];
                var row = _grid.Rows[r];
                double oldLat, oldLng;
                // Coordinates are read again so the stored old values match the cell text at build
                // time.
                if (!TryReadLatLng(row, out oldLat, out oldLng)) continue;
                var g2 = model.Transform(oldLat, oldLng);
                double newLat = g2.Latitude, newLng = g2.Longitude;
                plan.Items[k] = new TranslationPlan.Item
                {
                    Row = r,
                    RowRef = row,
                    OldLat = oldLat,
                    OldLng = oldLng,
                    NewLat = newLat,
                    NewLng = newLng
                };
            }

            if (homeOldOpt.HasValue)
            {
                var oldH = homeOldOpt.Value;
                var gH = model.Transform(oldH.Lat, oldH.Lng);
                plan.HasHome = true;
                plan.HomeOld = oldH;
                // Only latitude and longitude change; altitude is kept.
                plan.HomeNew = new HomePose { Lat = gH.Latitude, Lng = gH.Longitude, Alt = oldH.Alt }; // 高度不变
                plan.HomeDecimals = 12; // 工程约定：经纬写回精度
            }
            return plan;
        }

        // 基于计划一次性构造“平移（+ Home）”的单一操作（提交级）
        private IReversibleOperation<UnitState> BuildTranslationOp(TranslationPlan plan)
        {
            // 规范化标签与键
            var sig = plan.SelectionSignature();
            bool hasHome = plan.HasHome;

            // The key depends only on the row set and whether home is included. For example, rows
            // 2 and 5 with home give "Translate@sel=2-5|home".
            string keyStr = hasHome ? $"Translate@sel={sig}|home" : $"Translate@sel={sig}";
            // The label carries the offsets, rounded to four decimals, and is the only place
            // cancelsOut reads them from. For example, ΔN=3, ΔE=-4.5 gives "Translate ΔN=3m
            // ΔE=-4.5m sel=2-5", and 0.123456 becomes 0.1235.
            string label = (hasHome)
                ? $"Translate ΔN={plan.DeltaNorthM.ToString("0.####", CultureInfo.InvariantCulture)}m " +
                  $"ΔE={plan.DeltaEastM.ToString("0.####", CultureInfo.InvariantCulture)}m sel={sig} home"
                : $"Translate ΔN={plan.DeltaNorthM.ToString("0.####", CultureInfo.InvariantCulture)}m " +
                  $"ΔE={plan.DeltaEastM.ToString("0.####", CultureInfo.InvariantCulture)}m sel={sig}";

            // ActionRef<T>：通过 ref 改写传入的 UnitState（引擎自动拷贝/保存）
            QuantumUndo.LambdaOp<UnitState>.ActionRef<UnitState> onApply = (ref UnitState _) =>
            {
                // 前向：复位到 New 坐标（含 Home）
                for (int i = 0; i < plan.Count; i++)
                {
                    var it = plan.Items[i];
                    // Each row is written separately; a row that cannot be found is skipped
                    // without stopping the others.
                    var rowRef = ResolveRow(in it, preferOldState: true);
                    if (rowRef == null || rowRef.IsNewRow) continue;
                    TryWriteLatLng(rowRef, it.NewLat, it.NewLng);
                    if (_nudgeRow != null)
                    {
                        int idx = -1; try { idx = rowRef.Index; } catch { }
                        if (idx >= 0) _nudgeRow(idx);
                    }
                }
                // Home is written after the rows, and the single commit below then covers both.
                if (plan.HasHome && _writeHome != null) _writeHome(plan.HomeNew, plan.HomeDecimals);
                _commitAndRefresh();
                try { MemoryManager.Instance.TryCollectIncremental(32, 16); } catch { /* 忽略 */ }
            };

            // createUndo：在“提交成功”后由引擎调用，返回一条“反向操作”（撤销）
            Func<IReversibleOperation<UnitState>> createUndo = () =>
                new QuantumUndo.LambdaOp<UnitState>(
                    label: $"Translate-Undo:{label}",
                    key: QuantumUndo.CoalesceKey.Create(keyStr),  // 键保持一致
                    doAction: (ref UnitState _) =>
                    {
                        // 反向：回到 Old 坐标（含 Home）
                        for (int i = 0; i < plan.Count; i++)
                        {
                            var it = plan.Items[i];
                            // The reverse pass looks for new coordinates first, since the forward
                            // pass moved the rows there.
                            var rowRef = ResolveRow(in it, preferOldState: false);
                            if (rowRef == null || rowRef.IsNewRow) continue;
                            TryWriteLatLng(rowRef, it.OldLat, it.OldLng);
                            if (_nudgeRow != null)
                            {
                                int idx = -1; try { idx = rowRef.Index; } catch { }
                                if (idx >= 0) _nudgeRow(idx);
                            }
                        }
                        // Restores the home pose captured before the move, at the same decimals
                        // used going forward.
                        if (plan.HasHome && _writeHome != null) _writeHome(plan.HomeOld, plan.HomeDecimals);
                        _commitAndRefresh();
                        try { MemoryManager.Instance.TryCollectIncremental(32, 16); } catch { }
                    },
                    undoActionFactory: () => null, // 平移/Home 撤销侧不再产生新操作，防止递归
                    tryCoalesce: (LambdaOp<UnitState> a, IReversibleOperation<UnitState> b, out IReversibleOperation<UnitState> merged) =>
                    {
                        // 该操作在提交点就固定了参数，不进行二次合并
                        merged = null; return false;
                    },
                    abelianClass: 302,
                    null
                );

            // 抵消判定：同键且两次位移之和近零时，两操作可相互抵消
            Func<object, bool> cancelsOut = other =>
            {
                // Only a LambdaOp with the same key, meaning the same rows and home flag, can
                // cancel this one.
                var otherOp = other as LambdaOp<UnitState>;
                if (otherOp == null) return false;
                if (!string.Equals(keyStr, otherOp.Key.Value, StringComparison.Ordinal)) return false;
                double dN1, dE1;
                // The offsets of both operations are parsed back from their labels, so each is
                // rounded to four decimals.
                if (!TryParseDeltaMeters(label, out dN1, out dE1)) return false;
                double dN2, dE2;
                if (!TryParseDeltaMeters(otherOp.Label, out dN2, out dE2)) return false;
                double sumN = dN2 + dN1;
                double sumE = dE2 + dE1;
                // The offsets cancel when their vector sum lies within EpsMeters. For example, (3,
                // 4) and (-3, -4) sum to zero and return true, while (3, 4) and (-3, -3.9) leave
                // 0.1 m and return false.
                return sumN * sumN + sumE * sumE <= EpsMeters * EpsMeters;
            };

            // 采用引擎对象计划（提交级）——一次调用完成：平移（含 Home）
            return new LambdaOp<UnitState>(
                label: label,
                key: QuantumUndo.CoalesceKey.Create(keyStr),
                doAction: onApply,
                undoActionFactory: createUndo,
                tryCoalesce: (LambdaOp<UnitState> a, IReversibleOperation<UnitState> b, out IReversibleOperation<UnitState> merged) =>
                {
                    // 合并策略：保守，不合并
                    merged = null; return false;
                },
                abelianClass: 302,
                cancelsOut
            );
        }

        // 按原选择行以新的位移重建计划
        private TranslationPlan RebuildPlanByMeters(double nM, double eM, TranslationPlan basis)
        {
            // Only the row numbers are reused; BuildTranslationPlan filters them again and rereads
            // coordinates from the current grid.
            var rows = new int[basis.Count];
            for (int i = 0; i < basis.Count; i++) rows[i] = basis.Items[i].Row;
            return BuildTranslationPlan(nM, eM, rows);
        }

        // ===== 单点按米平移经纬度 =====
        public static void TranslateLatLngByMeters(double lat, double lng, double dN, double dE, out double newLat, out double newLng)
        {
            // Moves a single point straight along the heading with Direct, without the rigid
            // model; a zero or NaN distance returns the input unchanged.
            double dist = Math.Sqrt(dN * dN + dE * dE);
            if (!(dist > 0))
            {
                newLat = lat;
                newLng = lng;
                return;
            }
            double heading = Math.Atan2(dE, dN) * 180.0 / Math.PI;
            var g = CommercialRigidShiftGeometry.Direct(lat, lng, heading, dist);
            newLat = g.Latitude;
            newLng = g.Longitude;
        }

        // ===== 经纬度/行辅助 =====
        private bool TryReadLatLng(DataGridViewRow row, out double lat, out double lng)
        {
            // Both outputs are NaN whenever false is returned.
            lat = lng = double.NaN;
            try
            {
                object vLat = row.Cells[_colLat]?.Value;
                object vLng = row.Cells[_colLng]?.Value;
                if (vLat == null || vLng == null) return false;
                string sLat0 = Convert.ToString(vLat, CultureInfo.InvariantCulture) ?? "";
                string sLng = Convert.ToString(vLng, CultureInfo.InvariantCulture) ?? "";
                // ASCII and full-width commas become decimal points, so "30,5" parses as 30.5.
                string sLat = sLat0.Replace('，', '.').Replace(',', '.').Trim();
                sLng = sLng.Replace('，', '.').Replace(',', '.').Trim();
                if (!double.TryParse(sLat, NumberStyles.Any, CultureInfo.InvariantCulture, out lat)) return false;
                if (!double.TryParse(sLng, NumberStyles.Any, CultureInfo.InvariantCulture, out lng)) return false;
                return true;
            }
            catch { return false; }
        }

        private void TryWriteLatLng(DataGridViewRow row, double lat, double lng)
        {
            try
            {
                // The "R" format with invariant culture writes text that TryReadLatLng parses
                // back; a write that throws is ignored and leaves the row as it was.
                row.Cells[_colLat].Value = lat.ToString("R", CultureInfo.InvariantCulture);
                row.Cells[_colLng].Value = lng.ToString("R", CultureInfo.InvariantCulture);
            }
            catch { }
        }

        private static bool IsValidLatLng(double lat, double lng)
        {
            if (double.IsNaN(lat) || double.IsNaN(lng)) return false;
            if (double.IsInfinity(lat) || double.IsInfinity(lng)) return false;
            // Bounds are inclusive: latitude 90 and longitude -180 are valid, latitude 90.0001 is
            // not.
            if (lat < -90 || lat > 90) return false;
            if (lng < -180 || lng > 180) return false;
            return true;
        }

        // ===== 内建 ΔN/ΔE 解析器（从标签解析；Key 仅用 sel + home）=====
        private static bool TryParseDeltaMeters(string label, out double dN, out double dE)
        {
            dN = dE = 0.0;
            if (string.IsNullOrEmpty(label)) return false;
            // Both markers must be present; the value after each runs from its '=' up to the next
            // 'm'.
            int iN = label.IndexOf("ΔN=", StringComparison.Ordinal);
            int iE = label.IndexOf("ΔE=", StringComparison.Ordinal);
            if (iN < 0 || iE < 0) return false;

            // 解析 ΔN
            int start = iN + 2;
            // The search starts two characters past the marker's start, which is where its '='
            // sits. For "Translate ΔN=3m ΔE=-4.5m sel=2-5", this yields "3" and "-4.5".
            int eq = label.IndexOf('=', start);
            if (eq < 0) return false;
            int mN = label.IndexOf('m', eq + 1);
            if (mN < 0) return false;
            string sN = label.Substring(eq + 1, mN - (eq + 1)).Trim();

            // 解析 ΔE
            int startE = iE + 2;
            int eqE = label.IndexOf('=', startE);
            if (eqE < 0) return false;
            int mE = label.IndexOf('m', eqE + 1);
            if (mE < 0) return false;
            string sE = label.Substring(eqE + 1, mE - (eqE + 1)).Trim();

            // Both values must parse; on failure the outputs hold whatever TryParse left.
            return double.TryParse(sN, NumberStyles.Any, CultureInfo.InvariantCulture, out dN) &&
                   double.TryParse(sE, NumberStyles.Any, CultureInfo.InvariantCulture, out dE);
        }

        // ===== 资源释放 =====
        public void Dispose()
        {
            // 无需释放的资源，保留 Dispose 以兼容使用点
        }
    }
}
