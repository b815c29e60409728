/*
 * Records waypoint rows added to a Mission Planner DataGridView as reversible operations in an
 * undo engine, so that generated waypoints can be undone and redone. When generation undo is
 * enabled, Attach subscribes to RowsAdded. OnRowsAdded queues the new row indices and starts a 120
 * ms stabilize timer. Each tick snapshots the queued rows whose lat/lng cells parse and applies
 * one entangled add operation per row, or one per batch. Each operation pairs a row insert (undone
 * by a delete) with a selection restore and an audit no-op. While these operations edit the grid,
 * _suppress stays raised so their own RowsAdded events are not queued again, and grid projection
 * runs through the adapter's batch scopes and the engine's OnProject callback.
 */
using MissionPlanner.GCSViews;
using ZentaTia.History.UI;
using MissionPlanner;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Undo = QuantumUndo;
using System.Runtime.InteropServices;

namespace MissionPlanner.WaypointUndo
{
    /// <summary>
    /// Owns a stabilize timer, an optional project-flush timer and an optional button control;
    /// Dispose stops and unhooks the stabilize timer, detaches from the grid and disposes the
    /// buttons.
    /// </summary>
    public sealed class WaypointGenerationUndoBroker : IDisposable
    {
        // ------- bindings -------
        private readonly MissionGridAdapter _adapter;
        /// <summary>
        /// Holds the undo/redo history; it is either supplied by the caller or built in the
        /// constructor, and it is handed out by GetEngineDirect.
        /// </summary>
        private readonly Undo.QuantumUndoEngine<UnitState> _engine;
        private readonly DataGridView _grid;
        private readonly Control _root;

        /// <summary>
        /// _attached keeps Attach and Detach from running twice. _suppress is raised while the
        /// broker's own operations insert, delete or reselect rows, so OnRowsAdded ignores those
        /// rows.
        /// </summary>
        private bool _attached, _suppress;
        /// <summary>
        /// Created in Attach but started only by OnRowsAdded; it stops itself once the pending
        /// queue is empty or rows have been forced through.
        /// </summary>
        private Timer _stabilizeTimer;
        /// <summary>
        /// Counts ticks that ended with rows still pending; each OnRowsAdded resets it, and
        /// reaching 6 forces the remaining rows to be recorded.
        /// </summary>
        private int _stabilizeAttempts;
        /// <summary>
        /// 0/1 flag swapped with Interlocked, so a tick that arrives while another is still running
        /// returns at once.
        /// </summary>
        private int _stabilizeBusy;

        private UndoRedoButtons _uiButtons;
        private Timer _projectTimer;
        /// <summary>
        /// Volatile flags shared by ScheduleProjectFlush and ProjectTimer_Tick: dirty means a flush
        /// was requested since the last tick, and running blocks overlapping ticks.
        /// </summary>
        private volatile bool _projectDirty;
        private volatile bool _projectRunning;
        /// <summary>
        /// Interval in ms for the project timer; it is also passed as the second argument of
        /// TryCollectIncremental after stabilize batches.
        /// </summary>
        private const int _projectIntervalMs = 24;
        /// <summary>
        /// Gate checked by Attach, Detach, OnRowsAdded and StabilizeTimer_Tick; while it is false,
        /// no rows are queued or recorded.
        /// </summary>
        private readonly bool _enableGenerationUndo;


        public WaypointGenerationUndoBroker(Control root, DataGridView grid, Undo.QuantumUndoEngine<UnitState> engine = null)
        {
            _adapter = new MissionGridAdapter(root, grid);
            _grid = grid;
            _root = root;
            // When no engine is supplied, one is built with the argument 1024, and its OnProject
            // callback is wired to flush this grid's projection batch; OnAudit does nothing.
            _engine = engine ?? new Undo.QuantumUndoEngine<UnitState>(1024)
            {
                OnProject = () =>
                {
                    // The deferred shared projection held by TakeoffLandingGeneratedUndoBroker
                    // gets the first chance; if it consumes it, the fast-cache batch is released
                    // without projecting and the local flush is skipped. An exception counts as
                    // not consumed.
                    bool consumed = false;
                    try
                    {
                        consumed = TakeoffLandingGeneratedUndoBroker.TryConsumeDeferredSharedProjection(_grid);
                    }
                    catch
                    {
                        consumed = false;
                    }
                    if (consumed)
                    {
                        try { MissionGridAdapter.__FastCache.ReleaseBatchWithoutProjection(_grid); } catch { }
                        return;
                    }
                    try
                    {
                        // The flush is marshalled onto the grid's UI thread with Invoke when
                        // needed. Without a live handle it runs directly, and if Invoke throws it
                        // is retried directly.
                        if (_grid != null && !_grid.IsDisposed && _grid.IsHandleCreated)
                        {
                            if (_grid.InvokeRequired)
                                _grid.Invoke(new Action(_adapter.FlushQuantumProjectionBatch));
                            else
                                _adapter.FlushQuantumProjectionBatch();
                        }
                        else
                        {
                            _adapter.FlushQuantumProjectionBatch();
                        }
                    }
                    catch { try { _adapter.FlushQuantumProjectionBatch(); } catch { } }
                    // After any flush attempt, the flight planner interaction state is reset and
                    // an incremental memory collection is requested; a failing collection is
                    // ignored.
                    _adapter.ResetFPInteractionStateDeferred();
                    try { MemGeom.MemoryManager.Instance.TryCollectIncremental(32, 16); } catch { }
                },

                OnAudit = (s) => { }
            };
        }

        /// <summary>
        /// Exposes the engine so callers can apply, inspect or share operations with the same
        /// history.
        /// </summary>
        public Undo.QuantumUndoEngine<UnitState> GetEngineDirect() => _engine;

        // ====== stabilize: rows that have empty lat/lng placeholders can be initialized and finalized afterward ======
        private readonly Queue<int> _pendingRows = new Queue<int>();

        /// <summary>
        /// Determine whether the row looks "completed": lat/lng maps to columns.
        /// </summary>
        private bool RowLooksPopulated(int rowIndex)
        {
            // Turns both the full-width comma and the ASCII comma into a dot, so "47,5" parses as
            // 47.5 under the invariant culture; "1,234.5" becomes "1.234.5" and fails, which
            // rejects the row.
            static string Norm(string z)
            {
                if (z == null) return "";
                z = z.Replace("，", ".").Replace(",", ".").Trim();
                return z;
            }
            try
            {
                var g = _grid;
                if (g == null) return false;

                // If reading the count fails, rowCount stays 0 and every index is treated as out
                // of range.
                int rowCount = 0;
                try { rowCount = g.Rows.Count; } catch { }
                if (rowIndex < 0 || rowIndex >= rowCount) return false;

                int colCount = 0;
                try { colCount = g.Columns.Count; } catch { }

                // Returns "" for an out-of-range column or an unreadable cell, so callers only
                // need to test for blank.
                string CellStr(int c)
                {
                    if (c < 0 || c >= colCount) return "";
                    object v = null;
                    try { v = g.Rows[rowIndex].Cells[c]?.Value; } catch { }
                    return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
                }

                // Columns are matched case-insensitively by Name or HeaderText. The first match
                // wins for each role, and continue keeps one column from filling two roles.
                int latIdx = -1, lngIdx = -1, altIdx = -1;
                for (int c = 0; c < colCount; c++)
                {
                    var col = g.Columns[c];
                    if (col == null) continue;

                    string name = "";
                    string header = "";
                    try { name = (col.Name ?? "").Trim(); } catch { }
                    try { header = (col.HeaderText ?? "").Trim(); } catch { }

                    string nl = name.Length > 0 ? name.ToLowerInvariant() : "";
                    string hl = header.Length > 0 ? header.ToLowerInvariant() : "";

                    bool Eq(string key) => nl == key || hl == key;

                    if (latIdx < 0 && (Eq("lat") || Eq("latitude"))) { latIdx = c; continue; }
                    if (lngIdx < 0 && (Eq("lng") || Eq("lon") || Eq("longitude"))) { lngIdx = c; continue; }
                    if (altIdx < 0 && (Eq("alt") || Eq("altitude"))) { altIdx = c; continue; }
                }

                // A grid with no recognisable lat or lng column never counts as populated, so its
                // rows wait until the forced pass.
                if (latIdx < 0 || lngIdx < 0) return false;

                var latS = CellStr(latIdx);
                var lngS = CellStr(lngIdx);

                if (string.IsNullOrWhiteSpace(latS) || string.IsNullOrWhiteSpace(lngS)) return false;

                if (!double.TryParse(Norm(latS), NumberStyles.Any, CultureInfo.InvariantCulture, out var lat)) return false;
                if (!double.TryParse(Norm(lngS), NumberStyles.Any, CultureInfo.InvariantCulture, out var lng)) return false;

                // Both values within 1e-12 of zero are treated as an unfilled placeholder; lat 0
                // with lng 5 still passes.
                if (Math.Abs(lat) < 1e-12 && Math.Abs(lng) < 1e-12) return false;

                // Altitude is optional: a missing column or a blank cell is accepted, but
                // non-numeric text rejects the row.
                if (altIdx >= 0)
                {
                    var altS = CellStr(altIdx);
                    if (!string.IsNullOrWhiteSpace(altS))
                    {
                        if (!double.TryParse(Norm(altS), NumberStyles.Any, CultureInfo.InvariantCulture, out _)) return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        
        // ---- Lightweight "project flush" queue ----
        // UI-level projections are coalesced on a short timer.
        private void ScheduleProjectFlush()
        {
            // The dirty flag is set before the timer is touched, so a request made while a tick is
            // running is seen by that tick's check; requests within one 24 ms interval coalesce
            // into one flush.
            _projectDirty = true;
            if (_projectTimer == null)
            {
                _projectTimer = new Timer();
                _projectTimer.Interval = _projectIntervalMs;
                _projectTimer.Tick += ProjectTimer_Tick;
            }
            if (!_projectTimer.Enabled)
            {
                try { _projectTimer.Start(); } catch { }
            }
        }

        /// <summary>
        /// Flushes the fast-cache batch into the flight planner, or null if MainV2 has none, on
        /// every tick. Example: a request at t=0 gives a tick at 24 ms that flushes and clears
        /// dirty, then a tick at 48 ms that flushes again, finds dirty false and stops.
        /// </summary>
        private void ProjectTimer_Tick(object sender, EventArgs e)
        {
            if (_projectRunning) return;
            _projectRunning = true;
            try
            {
                var fp = MainV2.instance?.FlightPlanner;
                MissionGridAdapter.__FastCache.FlushBatch(_grid, fp);
                _adapter.ResetFPInteractionStateDeferred();
                if (!_projectDirty)
                {
                    try { _projectTimer.Stop(); } catch { }
                }
                _projectDirty = false;
            }
            catch
            {
                try { _projectTimer.Stop(); } catch { }
                _projectDirty = false;
            }
            finally
            {
                _projectRunning = false;
            }
        }

        private Undo.IReversibleOperation<UnitState> BuildEntangledBatchOp(List<WaypointRow> snaps)
        {
            // An empty batch is rejected with ArgumentException; the list gets two extra slots for
            // the selection and audit ops.
            if (snaps == null || snaps.Count == 0) throw new ArgumentException("snaps 不能为空");
            var ops = new List<Undo.IReversibleOperation<UnitState>>(snaps.Count + 2);
            foreach (var snap in snaps)
                ops.Add(BuildExternalAddOp(snap));

            // The current cell and scroll position are captured when the op is built, before it is
            // applied; -1 marks a value that could not be read, and such values are skipped on
            // restore.
            int curRow = -1, curCol = -1, firstDisplay = -1;
            try
            {
                var cur = _grid.CurrentCell;
                if (cur != null) { curRow = cur.RowIndex; curCol = cur.ColumnIndex; }
                firstDisplay = _grid.FirstDisplayedScrollingRowIndex;
            }
            catch { }

            // The forward action does nothing. The inverse restores scroll and current cell under
            // _suppress, skips rows beyond the current count, and falls back to column 0 when the
            // saved column no longer exists.
            var selOp = new Undo.LambdaOp<UnitState>(
                label: $"Sel@(batch:{snaps.Count})",
                key: Undo.CoalesceKey.Create("SelBatch"),
                doAction: (ref UnitState __) => { },
                undoActionFactory: () => new Undo.LambdaOp<UnitState>(
                    label: "Sel-Restore(batch)",
                    key: Undo.CoalesceKey.Create("SelBatch"),
                    doAction: (ref UnitState ___) =>
                    {
                        try
                        {
                            _suppress = true;
                            if (firstDisplay >= 0 && firstDisplay < _adapter.RowCount)
                                _grid.FirstDisplayedScrollingRowIndex = firstDisplay;
                            if (curRow >= 0 && curRow < _adapter.RowCount)
                            {
                                int c = (curCol >= 0 && curCol < _grid.Columns.Count) ? curCol : 0;
                                _grid.CurrentCell = _grid.Rows[curRow].Cells[c];
                            }
                        }
                        catch { }
                        finally { _suppress = false; }
                    },
                    undoActionFactory: () => null));

            ops.Add(selOp);

            // The audit pair only carries labels; both actions are empty.
            var auditOp = new Undo.LambdaOp<UnitState>(
                label: $"Audit(AddBatch {snaps.Count})",
                key: Undo.CoalesceKey.Create("Audit"),
                doAction: (ref UnitState __) => { },
                undoActionFactory: () => new Undo.LambdaOp<UnitState>(
                    label: $"Audit(UndoBatch {snaps.Count})",
                    key: Undo.CoalesceKey.Create("Audit"),
                    doAction: (ref UnitState ___) => { },
                    undoActionFactory: () => null));

            ops.Add(auditOp);

            // The entangle id comes from the tick count and the time hash, while the coalesce key
            // uses the first snapshot's index.
            int epoch = (Environment.TickCount ^ DateTime.UtcNow.GetHashCode());
            return new Undo.EntangledOp<UnitState>(
                label: $"AddBatch* {snaps.Count} waypoints",
                key: Undo.CoalesceKey.Create($"InsertBatch@{snaps[0].Index}"),
                entangleId: epoch,
                abelianClass: 201,
                ops.ToArray());
        }

        /// <summary>
        /// Each tick moves populated rows from the queue into undo operations and re-queues rows
        /// that are still blank; the engine state passed in is a throwaway default, because these
        /// operations ignore their ref UnitState.
        /// </summary>
        private void StabilizeTimer_Tick(object sender, EventArgs e)
        {
            if (!_enableGenerationUndo)
            {
                try { _stabilizeTimer?.Stop(); } catch { }
                return;
            }
            if (System.Threading.Interlocked.Exchange(ref _stabilizeBusy, 1) == 1) return;
            try
            {
                if (_pendingRows.Count == 0)
                {
                    _stabilizeTimer.Stop();
                    return;
                }

                var notReadyRows = new Queue<int>();
                var snaps = new List<WaypointRow>();
                // Caps the work per tick at 4096 rows. With 5000 pending, 4096 are checked now and
                // 904 stay queued ahead of any re-queued not-ready rows.
                int budget = Math.Min(_pendingRows.Count, 4096);

                while (budget-- > 0 && _pendingRows.Count > 0)
                {
                    int i = _pendingRows.Dequeue();
                    // Indices that no longer exist, for example after rows were deleted, are
                    // dropped rather than retried.
                    if (i < 0 || i >= _adapter.RowCount) continue;

                    if (RowLooksPopulated(i))
                    {
                        snaps.Add(_adapter.SnapshotRow(i));
                    }
                    else
                    {
                        notReadyRows.Enqueue(i);
                    }
                }

                if (snaps.Count > 0)
                {
                    UnitState state = default(UnitState);
                    using (_adapter.BeginQuantumProjectionBatch())
                    {
                        // A single row gets BuildEntangledAddOp, whose entangle id is its row
                        // index; several rows become one batch op, so a single undo removes the
                        // whole generated batch.
                        if (snaps.Count == 1)
                        {
                            Undo.IReversibleOperation<UnitState> op = BuildEntangledAddOp(snaps[0]);
                            _engine.Apply(op, ref state);
                        }
                        else
                        {
                            Undo.IReversibleOperation<UnitState> batchOp = BuildEntangledBatchOp(snaps);
                            _engine.Apply(batchOp, ref state);
                        }
                    }
                    try { MemGeom.MemoryManager.Instance.TryCollectIncremental(48, _projectIntervalMs); } catch { }
                }

                // Rows not yet populated go to the back of the queue for the next tick.
                foreach (var idx in notReadyRows) _pendingRows.Enqueue(idx);

                if (_pendingRows.Count > 0)
                {
                    _stabilizeAttempts++;
                    // After the sixth tick that still leaves rows pending (about 720 ms at 120 ms
                    // if ticks arrive on time), the rest are recorded whether populated or not,
                    // each as its own op, and the timer stops.
                    if (_stabilizeAttempts >= 6)
                    {
                        using (_adapter.BeginQuantumProjectionBatch())
                        {
                            while (_pendingRows.Count > 0)
                            {
                                int i = _pendingRows.Dequeue();
                                if (i < 0 || i >= _adapter.RowCount) continue;
                                var snap = _adapter.SnapshotRow(i);
                                var op = BuildEntangledAddOp(snap);
                                UnitState state = default(UnitState);
                                _engine.Apply(op, ref state);
                            }
                        }
                        _stabilizeTimer.Stop();
                        try { MemGeom.MemoryManager.Instance.TryCollectIncremental(48, _projectIntervalMs); } catch { }
                    }
                }
                else
                {
                    _stabilizeTimer.Stop();
                }
            }
            catch
            {
                // Any failure stops the timer; rows still queued wait until the next RowsAdded
                // restarts it.
                try { _stabilizeTimer.Stop(); } catch { }
            }
            finally
            {
                // Always released, even after an early return or an exception, so later ticks are
                // not blocked.
                System.Threading.Interlocked.Exchange(ref _stabilizeBusy, 0);
            }
        }

        // ------- Hot binding/unbinding -------
        public void Attach()
        {
            // Repeated calls do nothing. With the gate off, Attach only marks the broker attached
            // and creates no timer, so OnRowsAdded never starts one.
            if (_attached) return;
            _attached = true;

            if (!_enableGenerationUndo) return;

            _grid.RowsAdded += OnRowsAdded;

            _stabilizeTimer = new Timer();
            _stabilizeTimer.Interval = 120;
            _stabilizeTimer.Tick += StabilizeTimer_Tick;

        }

        public void Detach()
        {
            // Only unsubscribes from RowsAdded; the stabilize timer and queued rows stay until
            // Dispose.
            if (!_attached) return;
            _attached = false;

            if (_enableGenerationUndo)
            {
                _grid.RowsAdded -= OnRowsAdded;
            }
            
        }

        public void Dispose()
        {
            // Detach runs first so no new rows are queued while the timer is torn down; the
            // handler is removed before Dispose so a late tick cannot run.
            Detach();
            if (_stabilizeTimer != null)
            {
                try
                {
                    _stabilizeTimer.Stop();
                    _stabilizeTimer.Tick -= StabilizeTimer_Tick;
                    _stabilizeTimer.Dispose();
                }
                catch { }
                _stabilizeTimer = null;
            }
            _uiButtons?.Dispose();
        }

        public UndoRedoButtons AttachButtons(Control host, Point? undo = null, Point? redo = null)
        {
            // The getter and setter are no-ops because none of these operations keep state in
            // UnitState; autoPoll is passed as true.
            _uiButtons = _engine.CreateButtons(
                            host,
                            getter: () => default(UnitState),
                            setter: (UnitState _s) => { },
                            afterApply: () => { },
                            undoLocation: undo,
                            redoLocation: redo,
                            buttonSize: null,
                            autoPoll: true);
            _uiButtons.Attach();
            return _uiButtons;
        }

        public bool UndoOne()
        {

            var state = default(UnitState);
            // Undo runs inside a projection batch; the finally releases the fast-cache batch
            // without projecting before the using scope ends, even if Undo throws. The result is
            // whatever the engine reports.
            using (_adapter.BeginQuantumProjectionBatch())
            {
                try
                {
                    return _engine.Undo(ref state);
                }
                finally
                {
                    try { MissionGridAdapter.__FastCache.ReleaseBatchWithoutProjection(_grid); } catch { }
                }
            }
        }

        public bool RedoOne()
        {

            var state = default(UnitState);
            // Mirrors UndoOne, calling Redo instead.
            using (_adapter.BeginQuantumProjectionBatch())
            {
                try
                {
                    return _engine.Redo(ref state);
                }
                finally
                {
                    try { MissionGridAdapter.__FastCache.ReleaseBatchWithoutProjection(_grid); } catch { }
                }
            }
        }

        // ------- Subscribe to "rows" events -------
        private void OnRowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            if (!_enableGenerationUndo) return;
            if (_suppress) return;
            if (e.RowCount <= 0) return;

            int start = e.RowIndex;
            int end = e.RowIndex + e.RowCount - 1;
            for (int i = start; i <= end; i++)
            {
                if (i >= 0 && i < _adapter.RowCount) _pendingRows.Enqueue(i);
            }

            // The attempt count is reset so newly added rows get the full six ticks; the timer is
            // started only if Attach created it.
            _stabilizeAttempts = 0;
            if (_stabilizeTimer != null && !_stabilizeTimer.Enabled)
            {
                _stabilizeTimer.Start();
            }
        }

        public bool HasUndo()
        {
            // Peeks one label instead of keeping a flag; an engine exception reads as nothing to
            // undo.
            try
            {
                var labels = _engine.PeekUndoLabels(1);
                return labels != null && labels.Length > 0;
            }
            catch
            {
                return false;
            }
        }
        public bool HasRedo()
        {
            try
            {
                var labels = _engine.PeekRedoLabels(1);
                return labels != null && labels.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        // ------- "Recording" -------
        private Undo.IReversibleOperation<UnitState> BuildEntangledAddOp(WaypointRow snap)
        {
            var inner = BuildExternalAddOp(snap);

            int curRow = -1, curCol = -1, firstDisplay = -1;
            try
            {
                var cur = _grid.CurrentCell;
                if (cur != null) { curRow = cur.RowIndex; curCol = cur.ColumnIndex; }
                firstDisplay = _grid.FirstDisplayedScrollingRowIndex;
            }
            catch { }

            // The label records the cell captured at build time; the restore logic matches the
            // batch version.
            var selOp = new Undo.LambdaOp<UnitState>(
                label: $"Sel@({curRow},{curCol})",
                key: Undo.CoalesceKey.Create("Sel"),
                doAction: (ref UnitState __) => { },
                undoActionFactory: () => new Undo.LambdaOp<UnitState>(
                    label: "Sel-Restore",
                    key: Undo.CoalesceKey.Create("Sel"),
                    doAction: (ref UnitState ___) =>
                    {
                        try
                        {
                            _suppress = true;
                            if (firstDisplay >= 0 && firstDisplay < _adapter.RowCount)
                                _grid.FirstDisplayedScrollingRowIndex = firstDisplay;
                            if (curRow >= 0 && curRow < _adapter.RowCount)
                            {
                                int c = (curCol >= 0 && curCol < _grid.Columns.Count) ? curCol : 0;
                                _grid.CurrentCell = _grid.Rows[curRow].Cells[c];
                            }
                        }
                        catch { }
                        finally { _suppress = false; }
                    },
                    undoActionFactory: () => null,
                    tryCoalesce: (Undo.LambdaOp<UnitState> prev,
                                  Undo.IReversibleOperation<UnitState> next,
                                  out Undo.IReversibleOperation<UnitState> merged) =>
                    {
                        merged = null;
                        return false;
                    }),
                tryCoalesce: (Undo.LambdaOp<UnitState> prev,
                              Undo.IReversibleOperation<UnitState> next,
                              out Undo.IReversibleOperation<UnitState> merged) =>
                {
                    merged = null;
                    return false;
                });

            var auditOp = new Undo.LambdaOp<UnitState>(
                label: "Audit(Add " + snap.Label + ")",
                key: Undo.CoalesceKey.Create("Audit"),
                doAction: (ref UnitState __) => { },
                undoActionFactory: () => new Undo.LambdaOp<UnitState>(
                    label: "Audit(Undo " + snap.Label + ")",
                    key: Undo.CoalesceKey.Create("Audit"),
                    doAction: (ref UnitState ___) => { },
                    undoActionFactory: () => null,
                    tryCoalesce: (Undo.LambdaOp<UnitState> prev,
                                  Undo.IReversibleOperation<UnitState> next,
                                  out Undo.IReversibleOperation<UnitState> merged) =>
                    {
                        merged = null;
                        return false;
                    }),
                tryCoalesce: (Undo.LambdaOp<UnitState> prev,
                              Undo.IReversibleOperation<UnitState> next,
                              out Undo.IReversibleOperation<UnitState> merged) =>
                {
                    merged = null;
                    return false;
                });

            return new Undo.EntangledOp<UnitState>(
                label: "Add* " + snap.Label,
                key: Undo.CoalesceKey.Create($"Insert@{snap.Index}"),
                entangleId: snap.Index,
                abelianClass: 201,
                ops: new Undo.IReversibleOperation<UnitState>[] { inner, selOp, auditOp });
        }

        /// <summary>
        /// Builds a three-level chain: Add, whose inverse is Del, whose inverse is ReAdd, whose
        /// inverse is null. isInverseOf pairs the levels by comparing labels built from snap.Label.
        /// </summary>
        private Undo.IReversibleOperation<UnitState> BuildExternalAddOp(WaypointRow snap)
        {
            var key = Undo.CoalesceKey.Create($"Insert@{snap.Index}");
            return new Undo.LambdaOp<UnitState>(
                label: "Add " + snap.Label,
                key: key,
                doAction: (ref UnitState __) =>
                {
                    int indexHint = -1;
                    // _suppress keeps the insert from being queued again through OnRowsAdded; it
                    // is cleared in finally so a throwing insert cannot leave the grid ignored.
                    _suppress = true;
                    try
                    {
                        // Nothing is inserted when ExistsRowLike reports a matching row. Otherwise
                        // the row is inserted and looked up again, and the snapshot's own index is
                        // used as the hint if the lookup still misses.
                        if (!_adapter.ExistsRowLike(snap, out indexHint))
                        {
                            _adapter.InsertWaypointSmart(snap);
                            if (!_adapter.ExistsRowLike(snap, out indexHint))
                            {
                                indexHint = snap.Index;
                            }
                        }
                    }
                    finally { _suppress = false; }
                    // Recompute and commit run after suppression ends, whether or not a row was
                    // inserted.
                    if (indexHint >= 0) _adapter.NudgeRecomputeRow(indexHint);
                    _adapter.CommitAndRefresh();
                },
                undoActionFactory: () => new Undo.LambdaOp<UnitState>(
                    label: "Del " + snap.Label,
                    key: Undo.CoalesceKey.Create($"Delete@{snap.Index}"),
                    doAction: (ref UnitState ____) =>
                    {
                        _suppress = true;
                        try
                        {
                            int hit;
                            // Deletes the matching row if one is found, so a row that has shifted
                            // position is still removed; otherwise it falls back to the snapshot's
                            // original index.
                            if (_adapter.ExistsRowLike(snap, out hit) && hit >= 0)
                                _adapter.RemoveRowAt(hit);
                            else
                                _adapter.RemoveRowAt(snap.Index);
                        }
                        finally { _suppress = false; }
                        _adapter.CommitAndRefresh();
                    },
                    undoActionFactory: () => new Undo.LambdaOp<UnitState>(
                        label: "ReAdd " + snap.Label,
                        key: Undo.CoalesceKey.Create($"Insert@{snap.Index}"),
                        doAction: (ref UnitState _____) =>
                        {
                            // ReAdd repeats the forward Add logic, so redo after undo restores the
                            // row without duplicating it.
                            int indexHint = -1;
                            _suppress = true;
                            try
                            {
                                if (!_adapter.ExistsRowLike(snap, out indexHint))
                                {
                                    _adapter.InsertWaypointSmart(snap);
                                    if (!_adapter.ExistsRowLike(snap, out indexHint))
                                    {
                                        indexHint = snap.Index;
                                    }
                                }
                            }
                            finally { _suppress = false; }
                            if (indexHint >= 0) _adapter.NudgeRecomputeRow(indexHint);
                            _adapter.CommitAndRefresh();
                        },
                        undoActionFactory: () => null,
                        tryCoalesce: (Undo.LambdaOp<UnitState> prev,
                                      Undo.IReversibleOperation<UnitState> next,
                                      out Undo.IReversibleOperation<UnitState> merged) =>
                        {
                            merged = null;
                            return false;
                        },
                        abelianClass: 201,
                        isInverseOf: (o) => o is Undo.LambdaOp<UnitState> ll && ll.Label == ("Del " + snap.Label)),

                    tryCoalesce: (Undo.LambdaOp<UnitState> prev,
                                  Undo.IReversibleOperation<UnitState> next,
                                  out Undo.IReversibleOperation<UnitState> merged) =>
                    {
                        merged = null;
                        return false;
                    },
                    abelianClass: 201,
                    isInverseOf: (o) => o is Undo.LambdaOp<UnitState> l && l.Label == ("ReAdd " + snap.Label)
                ),
                tryCoalesce: (Undo.LambdaOp<UnitState> prev,
                              Undo.IReversibleOperation<UnitState> next,
                              out Undo.IReversibleOperation<UnitState> merged) =>
                {
                    merged = null;
                    return false;
                },
                abelianClass: 201,
                isInverseOf: (o) => o is Undo.LambdaOp<UnitState> m && m.Label == ("Del " + snap.Label)
            );
        }
    }
}
