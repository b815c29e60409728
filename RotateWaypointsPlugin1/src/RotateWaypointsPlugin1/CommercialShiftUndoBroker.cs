/*
 * Records a shift of waypoints and Home as one reversible step in the Quantum undo engine, and
 * replays it by rewriting Home and the latitude/longitude cells of the Mission Planner Commands
 * grid. TryRecord checks a snapshot, clones it and applies a ShiftOp to the engine, then tells
 * CommercialUndoCoordinator a step was recorded. ShiftOp ignores the engine's unit state and calls
 * ApplySnapshot, which writes either the new or the old side of each delta; its inverse is the
 * same snapshot with the side flipped. ApplySnapshot captures what it is about to overwrite and
 * puts it back if any write fails, then commits the grid and refreshes Mission Planner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.GCSViews;
using MissionPlanner.Utilities;
using QuantumUndo;
using RotateWaypointsPlugin;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// 平移/整体转移唯一撤回入口。
    ///
    /// - Commercial shift 本身作为同一个 Quantum 单位状态之上的正式 UndoOp 记录；
    /// - 本类保留自有 Home / Grid 写回事务快照，真相是 Home + Mission Commands 表格实格；
    /// - 写回完成后调用 CommitMissionUiNoNativeUndo，确保 Mission Planner 原始 UI 已提交。
    /// </summary>
    internal static class CommercialShiftUndoBroker
    {
        /// <summary>
        /// Cell texts of one grid row before and after the shift; RowIndex addresses the grid row
        /// directly, while PointNumber is only copied along and never read here.
        /// </summary>
        internal sealed class RowDelta
        {
            public int RowIndex;
            public int PointNumber;
            public string OldLatitudeText;
            public string OldLongitudeText;
            public string NewLatitudeText;
            public string NewLongitudeText;
        }

        /// <summary>
        /// Home before and after the shift: the numeric values go to TryWriteHomeExact, the texts
        /// to the Home text boxes; when Included is false Home is not touched at all.
        /// </summary>
        internal sealed class HomeDelta
        {
            public bool Included;
            public double OldLatitude;
            public double OldLongitude;
            public double OldAltitude;
            public string OldLatitudeText;
            public string OldLongitudeText;
            public double NewLatitude;
            public double NewLongitude;
            public double NewAltitude;
            public string NewLatitudeText;
            public string NewLongitudeText;
        }

        /// <summary>
        /// Grid and the two column indexes are shared by every row delta; Label names the engine
        /// step and the coordinator step, with "CommercialShift" used when it is null.
        /// </summary>
        internal sealed class ShiftUndoSnapshot
        {
            public string Label;
            public DataGridView Grid;
            public int LatitudeColumn;
            public int LongitudeColumn;
            public HomeDelta Home;
            public List<RowDelta> Rows = new List<RowDelta>();
        }

        /// <summary>
        /// Apply writes the side chosen by _applyNewState, so the recorded op writes the new texts
        /// and its inverse writes the old ones from the same snapshot object.
        /// </summary>
        private sealed class ShiftOp : IReversibleOperation<MissionPlanner.WaypointUndo.UnitState>
        {
            private readonly ShiftUndoSnapshot _snapshot;
            private readonly bool _applyNewState;
            private readonly string _instanceKey;

            public ShiftOp(ShiftUndoSnapshot snapshot, bool applyNewState)
            {
                _snapshot = snapshot ?? throw new ArgumentNullException("snapshot");
                _applyNewState = applyNewState;
                // Each instance, inverses included, gets a fresh GUID, so every Key differs and,
                // with TryCoalesce always refusing, two shifts never merge into one undo step.
                _instanceKey = Guid.NewGuid().ToString("N");
            }

            public string Label
            {
                // For a snapshot labelled "Move" this gives "Move" for the forward op and
                // "Undo(Move)" for its inverse.
                get { return _applyNewState ? (_snapshot.Label ?? "CommercialShift") : ("Undo(" + (_snapshot.Label ?? "CommercialShift") + ")"); }
            }

            public CoalesceKey Key
            {
                get { return CoalesceKey.Create("commercial-shift/" + _instanceKey); }
            }

            /// <summary>
            /// The ref state is left unchanged; the whole effect of the op is on the Mission
            /// Planner UI.
            /// </summary>
            public void Apply(ref MissionPlanner.WaypointUndo.UnitState state)
            {
                CommercialShiftUndoBroker.ApplySnapshot(_snapshot, _applyNewState);
            }

            public IReversibleOperation<MissionPlanner.WaypointUndo.UnitState> Inverse()
            {
                return new ShiftOp(_snapshot, !_applyNewState);
            }

            public bool TryCoalesce(IReversibleOperation<MissionPlanner.WaypointUndo.UnitState> next, out IReversibleOperation<MissionPlanner.WaypointUndo.UnitState> merged)
            {
                merged = null;
                return false;
            }
        }

        /// <summary>
        /// What the UI held just before ApplySnapshot started writing, used only to rewrite those
        /// values if the apply fails; only the Old fields of its deltas are read back.
        /// </summary>
        private sealed class RuntimeRollback
        {
            public DataGridView Grid;
            public int LatitudeColumn;
            public int LongitudeColumn;
            public HomeDelta Home;
            public List<RowDelta> Rows = new List<RowDelta>();
        }

        /// <summary>
        /// Returns false with a message in error when the shift cannot be recorded: null snapshot,
        /// missing or disposed grid, no engine, or any exception while applying; true means either
        /// nothing needed recording or one engine step was added.
        /// </summary>
        public static bool TryRecord(ShiftUndoSnapshot snapshot, out string error)
        {
            SaBinaryBlackBoxLog.Record("WaypointShiftUndo", "TryRecord.Begin", SaBinaryBlackBoxLog.Level.Info,
                "label", snapshot != null ? snapshot.Label : "",
                "rows", snapshot != null && snapshot.Rows != null ? snapshot.Rows.Count : 0,
                "homeIncluded", snapshot != null && snapshot.Home != null && snapshot.Home.Included);

            error = null;

            if (snapshot == null)
            {
                error = "平移已完成但撤回快照为空。为保证商业撤回一致性，本次操作必须回滚。";
                return false;
            }

            if (snapshot.Grid == null || snapshot.Grid.IsDisposed)
            {
                error = "平移已完成但无法绑定 Mission Planner Commands 表格，不能进入插件撤回体系。";
                return false;
            }

            // A snapshot with no included Home and no rows has nothing to undo, so it succeeds
            // without adding an engine step.
            if ((snapshot.Home == null || !snapshot.Home.Included) && (snapshot.Rows == null || snapshot.Rows.Count == 0))
            {
                return true;
            }

            try
            {
                var handle = UndoGateway.EnsureAttached(false);
                var engine = handle != null && handle.Broker != null ? handle.Broker.GetEngineDirect() : null;
                // A null handle, null broker or null engine all end here with the same message.
                if (engine == null)
                {
                    error = "无法取得插件 QuantumUndoEngine，平移不能进入阿贝尔撤回体系。";
                    return false;
                }

                // 先克隆 snapshot，再只进入阿贝尔 Engine 记账一次。
                var opSnapshot = CloneSnapshot(snapshot);
                // Applying the forward op rewrites the new texts the shift has already written,
                // which is how the step enters the engine; the unit state passed in is a throwaway
                // because ShiftOp never reads it.
                var op = new ShiftOp(opSnapshot, true);
                MissionPlanner.WaypointUndo.UnitState unused = default(MissionPlanner.WaypointUndo.UnitState);
                engine.Apply(op, ref unused);
                // Runs only after engine.Apply returned, so a failed apply never reaches the
                // coordinator.
                CommercialUndoCoordinator.RecordQuantumStep(snapshot.Label ?? "CommercialShift");

                SaBinaryBlackBoxLog.Record("WaypointShiftUndo", "TryRecord.Success", SaBinaryBlackBoxLog.Level.Info,
                    "label", snapshot.Label,
                    "rows", snapshot.Rows != null ? snapshot.Rows.Count : 0);

                return true;
            }
            catch (Exception ex)
            {
                // Covers failures thrown by ApplySnapshot through the engine, after it has already
                // tried to restore the captured UI values.
                SaBinaryBlackBoxLog.RecordException("WaypointShiftUndo", "TryRecord.Exception", ex);
                error = "平移写入撤回体系失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Copies Home and each non-null row into new objects so later edits to the caller's
        /// snapshot or its list cannot change what undo and redo write; the Grid reference itself
        /// is shared, and null rows are dropped.
        /// </summary>
        private static ShiftUndoSnapshot CloneSnapshot(ShiftUndoSnapshot src)
        {
            var dst = new ShiftUndoSnapshot
            {
                Label = src.Label,
                Grid = src.Grid,
                LatitudeColumn = src.LatitudeColumn,
                LongitudeColumn = src.LongitudeColumn,
                Home = src.Home == null ? null : new HomeDelta
                {
                    Included = src.Home.Included,
                    OldLatitude = src.Home.OldLatitude,
                    OldLongitude = src.Home.OldLongitude,
                    OldAltitude = src.Home.OldAltitude,
                    OldLatitudeText = src.Home.OldLatitudeText,
                    OldLongitudeText = src.Home.OldLongitudeText,
                    NewLatitude = src.Home.NewLatitude,
                    NewLongitude = src.Home.NewLongitude,
                    NewAltitude = src.Home.NewAltitude,
                    NewLatitudeText = src.Home.NewLatitudeText,
                    NewLongitudeText = src.Home.NewLongitudeText
                }
            };

            if (src.Rows != null)
            {
                for (int i = 0; i < src.Rows.Count; i++)
                {
                    var row = src.Rows[i];
                    if (row == null) continue;
                    dst.Rows.Add(new RowDelta
                    {
                        RowIndex = row.RowIndex,
                        PointNumber = row.PointNumber,
                        OldLatitudeText = row.OldLatitudeText,
                        OldLongitudeText = row.OldLongitudeText,
                        NewLatitudeText = row.NewLatitudeText,
                        NewLongitudeText = row.NewLongitudeText
                    });
                }
            }

            return dst;
        }

        /// <summary>
        /// Steps run in a fixed order: capture current values, suspend layout, write Home, write
        /// row cells, commit the UI, resume layout, then rewrite the target texts. Any exception,
        /// such as a refused Home write or an out-of-range row index, restores the captured values
        /// and is rethrown to the caller.
        /// </summary>
        internal static void ApplySnapshot(ShiftUndoSnapshot snapshot, bool newState)
        {
            if (snapshot == null)
            {
                throw new InvalidOperationException("Missing shift undo snapshot.");
            }

            DataGridView grid = snapshot.Grid;
            if (grid == null || grid.IsDisposed)
            {
                throw new InvalidOperationException("Mission Commands grid is unavailable.");
            }

            // Capture runs before any write, so it holds what the UI shows now rather than the
            // snapshot's old side; if it throws on a bad row index, nothing has been written yet.
            RuntimeRollback rb = CaptureCurrentTouchedState(snapshot);
            bool resumeSuspended = false;
            try
            {
                grid.SuspendLayout();
                resumeSuspended = true;

                if (snapshot.Home != null && snapshot.Home.Included)
                {
                    double lat = newState ? snapshot.Home.NewLatitude : snapshot.Home.OldLatitude;
                    double lng = newState ? snapshot.Home.NewLongitude : snapshot.Home.OldLongitude;
                    double alt = newState ? snapshot.Home.NewAltitude : snapshot.Home.OldAltitude;
                    string latText = newState ? snapshot.Home.NewLatitudeText : snapshot.Home.OldLatitudeText;
                    string lngText = newState ? snapshot.Home.NewLongitudeText : snapshot.Home.OldLongitudeText;
                    PointLatLngAlt ignored;
                    // Home is written from the numeric values plus their texts; a false result
                    // aborts the whole apply and triggers the rollback below.
                    if (!MpHomeSafetyGuard.TryWriteHomeExact(lat, lng, alt, latText, lngText, out ignored))
                    {
                        throw new InvalidOperationException("Mission Planner refused to write the exact Home during shift undo/redo.");
                    }
                }

                if (snapshot.Rows != null)
                {
                    for (int i = 0; i < snapshot.Rows.Count; i++)
                    {
                        var delta = snapshot.Rows[i];
                        if (delta == null) continue;

                        DataGridViewRow row = GetRealRow(grid, delta.RowIndex);
                        row.Cells[snapshot.LatitudeColumn].Value = newState ? delta.NewLatitudeText : delta.OldLatitudeText;
                        row.Cells[snapshot.LongitudeColumn].Value = newState ? delta.NewLongitudeText : delta.OldLongitudeText;
                    }
                }

                // The commit has to run while all target values are in the cells, so Mission
                // Planner picks up the complete shifted mission in one pass.
                CommitMissionUiNoNativeUndo(grid);
                grid.ResumeLayout(true);
                // Cleared right after resuming so the finally block does not resume layout a
                // second time.
                resumeSuspended = false;
                // Writes the target texts once more after the commit, so the Home boxes and cells
                // finally show exactly the snapshot strings whatever the commit handlers did to
                // them.
                StabilizeSnapshotTexts(snapshot, newState);
            }
            catch
            {
                // A failure while restoring is swallowed so the original exception is the one
                // rethrown.
                try { RestoreCurrentTouchedState(rb); } catch { }
                throw;
            }
            finally
            {
                // True only when an exception came before layout was resumed in the try block.
                if (resumeSuspended)
                {
                    try { grid.ResumeLayout(true); } catch { }
                }
                try
                {
                    grid.Invalidate(true);
                    grid.Refresh();
                }
                catch { }
            }
        }

        /// <summary>
        /// Home is captured only when the snapshot includes Home and the current Home can be read;
        /// if the text boxes cannot be read the texts stay null and the later text rewrite skips
        /// them.
        /// </summary>
        private static RuntimeRollback CaptureCurrentTouchedState(ShiftUndoSnapshot snapshot)
        {
            var rb = new RuntimeRollback
            {
                Grid = snapshot.Grid,
                LatitudeColumn = snapshot.LatitudeColumn,
                LongitudeColumn = snapshot.LongitudeColumn
            };

            PointLatLngAlt currentHome;
            if (snapshot.Home != null && snapshot.Home.Included && MpHomeSafetyGuard.TryReadCurrentHome(out currentHome) && currentHome != null)
            {
                string latText, lngText;
                TryReadHomeTexts(out latText, out lngText);
                rb.Home = new HomeDelta
                {
                    Included = true,
                    OldLatitude = currentHome.Lat,
                    OldLongitude = currentHome.Lng,
                    OldAltitude = currentHome.Alt,
                    OldLatitudeText = latText,
                    OldLongitudeText = lngText,
                    NewLatitude = currentHome.Lat,
                    NewLongitude = currentHome.Lng,
                    NewAltitude = currentHome.Alt,
                    NewLatitudeText = latText,
                    NewLongitudeText = lngText
                };
            }

            // Each cell value becomes an invariant-culture string, and a null cell value becomes
            // an empty string; GetRealRow throws for a row index that no longer fits the grid.
            if (snapshot.Rows != null)
            {
                for (int i = 0; i < snapshot.Rows.Count; i++)
                {
                    var delta = snapshot.Rows[i];
                    if (delta == null) continue;
                    var row = GetRealRow(snapshot.Grid, delta.RowIndex);
                    rb.Rows.Add(new RowDelta
                    {
                        RowIndex = delta.RowIndex,
                        PointNumber = delta.PointNumber,
                        OldLatitudeText = Convert.ToString(row.Cells[snapshot.LatitudeColumn].Value, CultureInfo.InvariantCulture),
                        OldLongitudeText = Convert.ToString(row.Cells[snapshot.LongitudeColumn].Value, CultureInfo.InvariantCulture)
                    });
                }
            }

            return rb;
        }

        /// <summary>
        /// Writes the captured Home and cells, commits the grid, then writes Home texts and cells
        /// again after the commit; rows here never contain nulls because capture skipped them.
        /// </summary>
        private static void RestoreCurrentTouchedState(RuntimeRollback rb)
        {
            if (rb == null || rb.Grid == null || rb.Grid.IsDisposed) return;

            if (rb.Home != null && rb.Home.Included)
            {
                PointLatLngAlt ignored;
                // The result is not checked: this is a best-effort restore inside an error path.
                MpHomeSafetyGuard.TryWriteHomeExact(rb.Home.OldLatitude, rb.Home.OldLongitude, rb.Home.OldAltitude, rb.Home.OldLatitudeText, rb.Home.OldLongitudeText, out ignored);
            }

            for (int i = 0; i < rb.Rows.Count; i++)
            {
                var delta = rb.Rows[i];
                DataGridViewRow row = GetRealRow(rb.Grid, delta.RowIndex);
                row.Cells[rb.LatitudeColumn].Value = delta.OldLatitudeText;
                row.Cells[rb.LongitudeColumn].Value = delta.OldLongitudeText;
            }

            CommitMissionUiNoNativeUndo(rb.Grid);

            // 提交后再次写入旧文本：Home 是 Mission Planner 独立输入框，先于 Rows 写回。
            if (rb.Home != null && rb.Home.Included)
            {
                WriteHomeTexts(rb.Home.OldLatitudeText, rb.Home.OldLongitudeText);
            }

            for (int i = 0; i < rb.Rows.Count; i++)
            {
                var delta = rb.Rows[i];
                DataGridViewRow row = GetRealRow(rb.Grid, delta.RowIndex);
                row.Cells[rb.LatitudeColumn].Value = delta.OldLatitudeText;
                row.Cells[rb.LongitudeColumn].Value = delta.OldLongitudeText;
            }
        }

        /// <summary>
        /// Touches only the Home text boxes, not the numeric Home, and the row cells, then repaints
        /// the grid; it does nothing when the grid is gone.
        /// </summary>
        private static void StabilizeSnapshotTexts(ShiftUndoSnapshot snapshot, bool newState)
        {
            if (snapshot == null || snapshot.Grid == null || snapshot.Grid.IsDisposed) return;

            if (snapshot.Home != null && snapshot.Home.Included)
            {
                WriteHomeTexts(
                    newState ? snapshot.Home.NewLatitudeText : snapshot.Home.OldLatitudeText,
                    newState ? snapshot.Home.NewLongitudeText : snapshot.Home.OldLongitudeText);
            }

            if (snapshot.Rows != null)
            {
                for (int i = 0; i < snapshot.Rows.Count; i++)
                {
                    var delta = snapshot.Rows[i];
                    if (delta == null) continue;
                    DataGridViewRow row = GetRealRow(snapshot.Grid, delta.RowIndex);
                    row.Cells[snapshot.LatitudeColumn].Value = newState ? delta.NewLatitudeText : delta.OldLatitudeText;
                    row.Cells[snapshot.LongitudeColumn].Value = newState ? delta.NewLongitudeText : delta.OldLongitudeText;
                }
            }

            try
            {
                snapshot.Grid.Invalidate(true);
                snapshot.Grid.Update();
                snapshot.Grid.Refresh();
            }
            catch { }
        }

        /// <summary>
        /// Returns trimmed texts from the Home latitude and longitude boxes, with a null Text read
        /// as empty; on any failure both outputs are null and the result is false.
        /// </summary>
        private static bool TryReadHomeTexts(out string latitudeText, out string longitudeText)
        {
            latitudeText = null;
            longitudeText = null;
            try
            {
                FlightPlanner fp = FlightPlanner.instance;
                if (fp == null || fp.TXT_homelat == null || fp.TXT_homelng == null) return false;
                latitudeText = (fp.TXT_homelat.Text ?? string.Empty).Trim();
                longitudeText = (fp.TXT_homelng.Text ?? string.Empty).Trim();
                return true;
            }
            catch
            {
                latitudeText = null;
                longitudeText = null;
                return false;
            }
        }

        // Home 独立写入
        private static void WriteHomeTexts(string latitudeText, string longitudeText)
        {
            // A null text leaves its box unchanged, and a missing FlightPlanner or any exception
            // makes the call a silent no-op.
            try
            {
                FlightPlanner fp = FlightPlanner.instance;
                if (fp == null) return;
                if (fp.TXT_homelat != null && latitudeText != null) fp.TXT_homelat.Text = latitudeText;
                if (fp.TXT_homelng != null && longitudeText != null) fp.TXT_homelng.Text = longitudeText;
            }
            catch { }
        }

        /// <summary>
        /// Throws rather than returning null, so a stale row index inside ApplySnapshot triggers
        /// its rollback; the grid's new-row placeholder is rejected as a target.
        /// </summary>
        private static DataGridViewRow GetRealRow(DataGridView grid, int rowIndex)
        {
            if (grid == null || grid.IsDisposed) throw new InvalidOperationException("Mission Commands grid is unavailable.");
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count) throw new InvalidOperationException("Mission row index is out of range.");
            DataGridViewRow row = grid.Rows[rowIndex];
            if (row == null || row.IsNewRow) throw new InvalidOperationException("Mission row is not a writable waypoint row.");
            return row;
        }

        /// <summary>
        /// Each step sits in its own try so one failure does not stop the rest: end the cell edit,
        /// commit it, end the binding edit, fire RowEnter on the last real row, write the KML,
        /// repaint the grid, the planner and the main window, then pump pending messages.
        /// </summary>
        internal static void CommitMissionUiNoNativeUndo(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed) return;

            try { grid.EndEdit(); } catch { }
            try { grid.CommitEdit(DataGridViewDataErrorContexts.Commit); } catch { }
            try
            {
                if (grid.DataSource != null && grid.BindingContext != null)
                {
                    // Ending the current edit on the CurrencyManager pushes a pending row edit
                    // into the bound data source.
                    CurrencyManager cm = grid.BindingContext[grid.DataSource] as CurrencyManager;
                    if (cm != null) cm.EndCurrentEdit();
                }
            }
            catch { }
            FlightPlanner fp = FlightPlanner.instance;
            int lastRow = GetLastRealRowIndex(grid);
            try
            {
                if (fp != null && lastRow >= 0)
                {
                    // Called with a null sender and column 0 to run the planner's row-enter
                    // handling as if the last real row had been selected; skipped when the grid
                    // has no real row.
                    fp.Commands_RowEnter(null, new DataGridViewCellEventArgs(0, lastRow));
                }
            }
            catch { }

            try
            {
                if (fp != null)
                {
                    fp.writeKML();
                }
            }
            catch { }

            try
            {
                grid.Invalidate(true);
                grid.Update();
                grid.Refresh();
            }
            catch { }

            try
            {
                Control fpControl = fp;
                if (fpControl != null && !fpControl.IsDisposed)
                {
                    fpControl.Invalidate(true);
                    fpControl.Update();
                    fpControl.Refresh();
                }
            }
            catch { }

            try
            {
                if (MainV2.instance != null && !MainV2.instance.IsDisposed)
                {
                    MainV2.instance.Invalidate(true);
                    MainV2.instance.Update();
                    MainV2.instance.Refresh();
                }
            }
            catch { }

            try { Application.DoEvents(); } catch { }
        }

        /// <summary>
        /// Scans from the bottom so the new-row placeholder is skipped; with four rows where the
        /// last is the placeholder it returns 2, and with no real rows it returns -1.
        /// </summary>
        private static int GetLastRealRowIndex(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed) return -1;
            for (int i = grid.Rows.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (!grid.Rows[i].IsNewRow) return i;
                }
                catch { }
            }
            return -1;
        }
    }
}
