/*
 * Watches mission-command DataGridViews and logs how their mission state changes over time.
 * Attaching a grid stores a MissionGridObserverState in MissionGridStates and adds a weak
 * reference to MissionGridRegistry, then takes a baseline snapshot on UI idle. Mutation events add
 * their cause, row and count to that state under state.Sync and start a debounced check. The check
 * reschedules itself until 750 ms pass with no new mutation, then compares a fresh snapshot with
 * LastSnapshot on UI idle. Differences are logged on the observer queue as a summary, changed-row
 * chunks and UI/MAV cache divergence events, and most methods swallow their own exceptions.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    internal static partial class SaBinaryBlackBoxLog
    {
        /// <summary>
        /// Compares the name against five fixed control names, ignoring case; any other name,
        /// including null, gives false.
        /// </summary>
        private static bool IsMissionStateTextBox(string name)
        {
            return string.Equals(name, "TXT_homelat", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "TXT_homelng", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "TXT_homealt", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "TXT_DefaultAlt", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "TXT_WPRad", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only grids that pass IsMissionCommandsGrid are tracked. A grid attached a second time
        /// throws from MissionGridStates.Add, lands in the ArgumentException catch and keeps its
        /// first state. The baseline is captured later, on UI idle, instead of during attach.
        /// </summary>
        private static void AttachMissionGridObserverNoThrow(DataGridView grid, string formName)
        {
            try
            {
                if (!IsMissionCommandsGrid(grid))
                    return;

                var state = new MissionGridObserverState
                {
                    Grid = new WeakReference(grid),
                    FormName = formName ?? string.Empty,
                    OwnerType = SafeOwnerType(grid),
                    LastSnapshot = null,
                };
                // Adding to MissionGridStates before the registry means a duplicate throws before
                // a second registry entry can be added.
                MissionGridStates.Add(grid, state);
                // The registry holds weak references, so registering a grid does not keep a
                // disposed grid alive.
                lock (MissionGridRegistryLock)
                    MissionGridRegistry.Add(new WeakReference(grid));

                // Runs when the grid is disposed so that no debounce chain keeps working on it.
                grid.Disposed += delegate
                {
                    try
                    {
                        lock (state.Sync)
                        {
                            // The scheduled check returns at once when SnapshotQueued is false, so
                            // clearing it ends a pending chain. A later mutation could still start
                            // a new one.
                            state.SnapshotQueued = false;
                            state.SnapshotGeneration++;
                        }
                    }
                    catch
                    {
                    }
                };

                RecordObserver("MissionObserve", "MissionGrid.Attached", Level.Info,
                    "gridId", RuntimeHelpers.GetHashCode(grid),
                    "grid", SafeControlName(grid),
                    "form", formName,
                    "ownerType", state.OwnerType,
                    "rows", SafeGridRowCount(grid),
                    "baseline", "deferred-ui-idle");
                // The baseline is deferred to UI idle. Its snapshot is only kept if the grid still
                // exists and capture returns a value.
                QueueUiIdleWorkNoThrow(delegate
                {
                    if (grid == null || grid.IsDisposed)
                        return;
                    var snapshot = CaptureMissionStateSnapshotNoThrow(grid);
                    if (snapshot == null)
                        return;
                    bool assigned = false;
                    lock (state.Sync)
                    {
                        // An audit may already have set LastSnapshot before this idle work ran.
                        // The baseline is stored only when the slot is still empty, so it never
                        // replaces a newer snapshot.
                        if (state.LastSnapshot == null)
                        {
                            state.LastSnapshot = snapshot;
                            assigned = true;
                        }
                    }
                    // When an audit already stored a snapshot, no baseline events are logged.
                    if (!assigned)
                        return;
                    RecordObserver("MissionObserve", "MissionGrid.BaselineReady", Level.Info,
                        "gridId", snapshot.GridId,
                        "rows", snapshot.RowCount,
                        "contentHash", snapshot.ContentHash,
                        "mavWpsCount", snapshot.MavWpsCount,
                        "mavWpsHash", snapshot.MavWpsHash);
                    // Besides the short BaselineReady record, the whole baseline snapshot is
                    // queued for recording, tagged with the latest mission trace id.
                    QueueFullMissionSnapshotRecordNoThrow(snapshot, "AttachBaseline", GetLatestMissionTraceIdNoThrow());
                });
            }
            catch (ArgumentException)
            {
                // Already attached; that is fine.
            }
            catch (Exception ex)
            {
                // Any failure other than a duplicate attach is logged at Error and goes no
                // further.
                RecordObserver("MissionObserve", "MissionGrid.AttachFailed", Level.Error,
                    "grid", SafeControlName(grid),
                    "exceptionType", ex.GetType().FullName,
                    "message", ex.Message);
            }
        }

        /// <summary>
        /// Called for each grid change event. Grids that were never attached are ignored, because
        /// there is no state to accumulate into.
        /// </summary>
        private static void ObserveMissionGridMutationNoThrow(DataGridView grid, string cause, int rowIndex, int columnIndex, int count)
        {
            try
            {
                if (!IsMissionCommandsGrid(grid))
                    return;

                MissionGridObserverState state;
                if (!MissionGridStates.TryGetValue(grid, out state))
                    return;

                // Only these four causes, compared ignoring case, count as structural and get
                // their own immediate log record. Cell edits are only recorded later, through the
                // debounced audit.
                bool structural = string.Equals(cause, "RowsAdded", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(cause, "RowsRemoved", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(cause, "DataSourceChanged", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(cause, "DataBindingComplete", StringComparison.OrdinalIgnoreCase);
                // The stack hash is empty here, so the pending stack hash is only set elsewhere.
                string stackHash = string.Empty;
                // The cell text is read only for structural events that carry a real column index.
                // Otherwise value is logged as empty.
                string newValue = structural && columnIndex >= 0 ? SafeGridCellText(grid, rowIndex, columnIndex) : string.Empty;

                if (structural)
                {
                    // A row removal is logged at Warn and the other structural causes at Info.
                    // Queue depth and dropped-record counters are included so that gaps in the log
                    // can be spotted.
                    RecordObserver("MissionObserve", "GridMutation.StructuralObserved",
                        string.Equals(cause, "RowsRemoved", StringComparison.OrdinalIgnoreCase) ? Level.Warn : Level.Info,
                        "bbTraceId", GetLatestMissionTraceIdNoThrow(),
                        "gridId", RuntimeHelpers.GetHashCode(grid),
                        "cause", cause,
                        "row", rowIndex,
                        "col", columnIndex,
                        "column", SafeGridColumnName(grid, columnIndex),
                        "count", count,
                        "value", newValue,
                        "rowsNow", SafeGridRowCount(grid),
                        "queueDepth", Volatile.Read(ref _queuedCount),
                        "droppedRecords", Interlocked.Read(ref _dropped));
                }

                lock (state.Sync)
                {
                    // Cause, row and column are overwritten, so after a burst of events the
                    // pending values describe the last one.
                    state.PendingCause = cause ?? string.Empty;
                    state.PendingRow = rowIndex;
                    state.PendingColumn = columnIndex;
                    // Each event adds at least 1 to the count. For example, events with counts 0,
                    // 3 and 1 raise PendingCount by 1, 3 and 1, to 5.
                    state.PendingCount = state.PendingCount + Math.Max(1, count);
                    if (!string.IsNullOrWhiteSpace(stackHash))
                        state.PendingStackHash = stackHash;
                }
                QueueMissionGridSnapshotNoThrow(grid, state);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every call moves LastMutationTimestamp forward, which extends the quiet period. Only the
        /// first call since the last flush schedules a check. For mutations at 0, 300 and 600 ms,
        /// only one check is scheduled, at 0 ms.
        /// </summary>
        private static void QueueMissionGridSnapshotNoThrow(DataGridView grid, MissionGridObserverState state)
        {
            try
            {
                if (grid == null || state == null)
                    return;
                bool schedule = false;
                lock (state.Sync)
                {
                    state.LastMutationTimestamp = Stopwatch.GetTimestamp();
                    if (!state.SnapshotQueued)
                    {
                        state.SnapshotQueued = true;
                        // SnapshotGeneration advances once per newly queued snapshot, not once per
                        // mutation.
                        state.SnapshotGeneration = state.SnapshotGeneration + 1;
                        schedule = true;
                    }
                }
                // The first check runs after 750 ms and then works out whether the grid has really
                // been quiet for that long.
                if (schedule)
                    ScheduleMissionGridSnapshotCheckNoThrow(grid, state, 750);
            }
            catch
            {
                // If scheduling failed, SnapshotQueued is reset. Otherwise the flag would stay set
                // and no later mutation could schedule again.
                try
                {
                    lock (state.Sync)
                        state.SnapshotQueued = false;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A self-rescheduling check. It keeps waiting until 750 ms have passed since the last
        /// mutation, then drains the pending event details and queues an audit on UI idle.
        /// </summary>
        private static void ScheduleMissionGridSnapshotCheckNoThrow(DataGridView grid, MissionGridObserverState state, int delayMilliseconds)
        {
            if (!ScheduleObserverWorkNoThrow(delayMilliseconds, delegate
            {
                try
                {
                    string cause = string.Empty;
                    string stackHash = string.Empty;
                    int row = -1;
                    int column = -1;
                    int count = 0;
                    int waitMilliseconds = 0;
                    bool ready = false;
                    lock (state.Sync)
                    {
                        // A cleared flag means the grid was disposed, or a scheduling failure
                        // reset it, so the chain stops here.
                        if (!state.SnapshotQueued)
                            return;
                        long now = Stopwatch.GetTimestamp();
                        // The Stopwatch tick difference is turned into milliseconds. A timestamp
                        // of 0 counts as exactly 750 ms idle, which lets the check go ahead at
                        // once.
                        double idleMs = state.LastMutationTimestamp > 0 ? (now - state.LastMutationTimestamp) * 1000.0 / Stopwatch.Frequency : 750.0;
                        if (idleMs < 750.0)
                        {
                            // Waits only the rest of the window, at least 1 ms. For example, with
                            // the last mutation 600 ms ago, idleMs is 600 and the next check is
                            // due in 150 ms.
                            waitMilliseconds = Math.Max(1, 750 - (int)idleMs);
                        }
                        else
                        {
                            // The flag is cleared and the pending fields are read and reset
                            // together under the lock. A mutation arriving afterwards therefore
                            // starts a fresh debounce with its own counts.
                            state.SnapshotQueued = false;
                            cause = state.PendingCause;
                            stackHash = state.PendingStackHash;
                            row = state.PendingRow;
                            column = state.PendingColumn;
                            count = state.PendingCount;
                            state.PendingCause = string.Empty;
                            state.PendingStackHash = string.Empty;
                            // -1 row/column and a count of 0 are the empty values for the next
                            // batch.
                            state.PendingRow = -1;
                            state.PendingColumn = -1;
                            state.PendingCount = 0;
                            ready = true;
                        }
                    }

                    if (!ready)
                    {
                        // SnapshotQueued stays true while waiting, so mutations in the meantime
                        // only move the timestamp and do not start a second chain.
                        ScheduleMissionGridSnapshotCheckNoThrow(grid, state, waitMilliseconds);
                        return;
                    }

                    QueueUiIdleWorkNoThrow(delegate
                    {
                        if (grid == null || grid.IsDisposed)
                            return;
                        // Runs on UI idle after checking the grid is still alive. Unchanged
                        // results are logged at Trace, because silentWhenUnchanged is false.
                        AuditMissionGridStateNoThrow(grid, state, cause, stackHash, row, column, count, false);
                    });
                }
                catch
                {
                    // Any failure inside the check releases the flag so that future mutations can
                    // schedule again.
                    try
                    {
                        lock (state.Sync)
                            state.SnapshotQueued = false;
                    }
                    catch
                    {
                    }
                }
            }))
            {
                // Runs when ScheduleObserverWorkNoThrow reports it could not schedule the work.
                // The flag is released so the grid is not stuck in the queued state.
                try
                {
                    lock (state.Sync)
                        state.SnapshotQueued = false;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Marks every live, attached grid with one shared cause and stack hash and adds 1 to its
        /// pending count. The usual debounced check then follows. Pending row and column keep
        /// whatever values they had before.
        /// </summary>
        private static void QueueAllMissionGridSnapshotsNoThrow(string cause, string stackHash)
        {
            try
            {
                var grids = GetLiveMissionGridsNoThrow();
                for (int i = 0; i < grids.Count; i++)
                {
                    DataGridView grid = grids[i];
                    MissionGridObserverState state;
                    if (!MissionGridStates.TryGetValue(grid, out state))
                        continue;
                    lock (state.Sync)
                    {
                        // Null cause or stack hash is stored as empty.
                        state.PendingCause = cause ?? string.Empty;
                        state.PendingStackHash = stackHash ?? string.Empty;
                        state.PendingCount = state.PendingCount + 1;
                    }
                    QueueMissionGridSnapshotNoThrow(grid, state);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Audits every live attached grid at most once every 60 seconds, measured in UTC ticks.
        /// These audits skip the debounce and are silent when nothing changed.
        /// </summary>
        private static void PeriodicAuditMissionGridsNoThrow()
        {
            try
            {
                long nowTicks = DateTime.UtcNow.Ticks;
                long last = Interlocked.Read(ref _lastMissionPeriodicAuditUtcTicks);
                // For example, if the last audit was 45 s ago, the call returns without doing
                // anything.
                if (nowTicks - last < TimeSpan.FromSeconds(60).Ticks)
                    return;
                // While the user is editing text, the audit is skipped before the timestamp is
                // updated, so the next call tries again right away.
                if (IsUserEditingTextNoThrow())
                    return;
                Interlocked.Exchange(ref _lastMissionPeriodicAuditUtcTicks, nowTicks);
                var grids = GetLiveMissionGridsNoThrow();
                for (int i = 0; i < grids.Count; i++)
                {
                    DataGridView grid = grids[i];
                    MissionGridObserverState state;
                    if (!MissionGridStates.TryGetValue(grid, out state))
                        continue;
                    DataGridView auditGrid = grid;
                    MissionGridObserverState auditState = state;
                    QueueUiIdleWorkNoThrow(delegate
                    {
                        if (auditGrid == null || auditGrid.IsDisposed)
                            return;
                        // -1 row/column and a count of 0 mark this as a periodic audit rather than
                        // a change event. Passing true suppresses the SettledNoStateChange trace.
                        AuditMissionGridStateNoThrow(auditGrid, auditState, "PeriodicAudit", string.Empty, -1, -1, 0, true);
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes a fresh snapshot and compares it with the previous one. When they differ, a delta
        /// record is queued; with no previous snapshot, the delta is logged with before as null.
        /// </summary>
        private static void AuditMissionGridStateNoThrow(DataGridView grid, MissionGridObserverState state, string cause, string stackHash, int row, int column, int count, bool silentWhenUnchanged)
        {
            try
            {
                MissionStateSnapshot after = CaptureMissionStateSnapshotNoThrow(grid);
                if (after == null)
                    return;
                MissionStateSnapshot before;
                // The new snapshot replaces LastSnapshot in the same lock that reads the old one.
                // Each audit therefore compares against the one just before it, and the baseline
                // idle work will not store over it.
                lock (state.Sync)
                {
                    before = state.LastSnapshot;
                    state.LastSnapshot = after;
                }
                // Equality uses MissionSnapshotsEqual, which compares raw strings. A field
                // changing from "1.0" to "1.00" therefore counts as a change.
                if (before != null && MissionSnapshotsEqual(before, after))
                {
                    if (!silentWhenUnchanged)
                    {
                        RecordObserver("MissionObserve", "GridMutation.SettledNoStateChange", Level.Trace,
                            "bbTraceId", GetLatestMissionTraceIdNoThrow(),
                            "gridId", after.GridId,
                            "cause", cause,
                            "row", row,
                            "col", column,
                            "eventCount", count,
                            "contentHash", after.ContentHash);
                    }
                    return;
                }

                // The delta itself is built on the observer queue, away from the UI thread that
                // ran this audit.
                QueueMissionSnapshotDeltaRecordNoThrow(before, after, cause, stackHash, row, column, count, GetLatestMissionTraceIdNoThrow(), "ObservedMutation");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps RecordMissionSnapshotDeltaNoThrow in observer work. A failure to queue means the
        /// delta is not recorded.
        /// </summary>
        private static void QueueMissionSnapshotDeltaRecordNoThrow(MissionStateSnapshot before, MissionStateSnapshot after, string cause, string stackHash, int triggerRow, int triggerColumn, int eventCount, string traceId, string phase)
        {
            try
            {
                QueueObserverWork(delegate
                {
                    RecordMissionSnapshotDeltaNoThrow(before, after, cause, stackHash, triggerRow, triggerColumn, eventCount, traceId, phase);
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes one StateDelta summary, then changed rows in chunks, then cache divergence or
        /// convergence events, then a truncation note if needed. A missing snapshot is logged as -1
        /// counts and empty hashes or values.
        /// </summary>
        private static void RecordMissionSnapshotDeltaNoThrow(MissionStateSnapshot before, MissionStateSnapshot after, string cause, string stackHash, int triggerRow, int triggerColumn, int eventCount, string traceId, string phase)
        {
            try
            {
                string feature = GetFeatureForTraceIdNoThrow(traceId);
                string operation = GetOperationNameForTraceIdNoThrow(traceId);
                int changedRows = CountChangedRows(before, after);
                // The summary is logged at Warn when the change is destructive, such as lost rows
                // or cleared fields, and at Info otherwise.
                var level = IsDestructiveMissionChange(before, after) ? Level.Warn : Level.Info;
                RecordObserver("MissionObserve", "StateDelta", level,
                    "bbTraceId", traceId,
                    "observedFeature", feature,
                    "operationName", operation,
                    "phase", phase,
                    "cause", cause,
                    "gridId", after != null ? after.GridId : before != null ? before.GridId : 0,
                    "triggerRow", triggerRow,
                    "triggerColumn", triggerColumn,
                    "eventCount", eventCount,
                    "beforeRows", before != null ? before.RowCount : -1,
                    "afterRows", after != null ? after.RowCount : -1,
                    "changedRows", changedRows,
                    "beforeStructureHash", before != null ? before.StructureHash : string.Empty,
                    "afterStructureHash", after != null ? after.StructureHash : string.Empty,
                    "beforeContentHash", before != null ? before.ContentHash : string.Empty,
                    "afterContentHash", after != null ? after.ContentHash : string.Empty,
                    "beforeAuthoritativeContentHash", before != null ? before.AuthoritativeContentHash : string.Empty,
                    "afterAuthoritativeContentHash", after != null ? after.AuthoritativeContentHash : string.Empty,
                    "beforeHomeLat", before != null ? before.HomeLat : string.Empty,
                    "afterHomeLat", after != null ? after.HomeLat : string.Empty,
                    "beforeHomeLon", before != null ? before.HomeLon : string.Empty,
                    "afterHomeLon", after != null ? after.HomeLon : string.Empty,
                    "beforeHomeAlt", before != null ? before.HomeAlt : string.Empty,
                    "afterHomeAlt", after != null ? after.HomeAlt : string.Empty,
                    "beforeDefaultAlt", before != null ? before.DefaultAlt : string.Empty,
                    "afterDefaultAlt", after != null ? after.DefaultAlt : string.Empty,
                    "beforeWpRadius", before != null ? before.WpRadius : string.Empty,
                    "afterWpRadius", after != null ? after.WpRadius : string.Empty,
                    "beforeMissionType", before != null ? before.MissionType : string.Empty,
                    "afterMissionType", after != null ? after.MissionType : string.Empty,
                    "beforeMavWpsCount", before != null ? before.MavWpsCount : -1,
                    "afterMavWpsCount", after != null ? after.MavWpsCount : -1,
                    "beforeMavWpsHash", before != null ? before.MavWpsHash : string.Empty,
                    "afterMavWpsHash", after != null ? after.MavWpsHash : string.Empty,
                    "beforeUiMissionHash", before != null ? before.UiMissionHash : string.Empty,
                    "afterUiMissionHash", after != null ? after.UiMissionHash : string.Empty,
                    "beforeMavMissionHash", before != null ? before.MavMissionHash : string.Empty,
                    "afterMavMissionHash", after != null ? after.MavMissionHash : string.Empty,
                    "beforeUiMatchesMav", before != null && before.UiMatchesMav,
                    "afterUiMatchesMav", after != null && after.UiMatchesMav,
                    "stackHash", stackHash,
                    "queueDepth", Volatile.Read(ref _queuedCount),
                    "droppedRecords", Interlocked.Read(ref _dropped));

                // Rows are compared by position up to the longer snapshot. A row that exists on
                // only one side is compared with empty text.
                int maxRows = Math.Max(before != null ? before.RowCount : 0, after != null ? after.RowCount : 0);
                int emitted = 0;
                int emittedChunks = 0;
                var rows = new System.Text.StringBuilder();
                int chunkedRows = 0;
                int chunkFirstRow = -1;
                // At most 512 changed rows are written. changedRows was counted over every row, so
                // a higher count triggers the Truncated record below.
                for (int i = 0; i < maxRows && emitted < 512; i++)
                {
                    string beforeRow = GetSnapshotRow(before, i);
                    string afterRow = GetSnapshotRow(after, i);
                    if (string.Equals(beforeRow, afterRow, StringComparison.Ordinal))
                        continue;
                    if (chunkFirstRow < 0)
                        chunkFirstRow = i;
                    rows.Append("rowIndex=");
                    rows.Append(i.ToString(CultureInfo.InvariantCulture));
                    rows.Append("\nbefore=");
                    rows.Append(beforeRow);
                    rows.Append("\nafter=");
                    rows.Append(afterRow);
                    rows.Append("\n---\n");
                    emitted++;
                    chunkedRows++;
                    // Every 24 changed rows make one record. For example, 60 changed rows give
                    // chunk 0 with 24 rows, chunk 1 with 24 and chunk 2 with 12.
                    if (chunkedRows >= 24)
                    {
                        // The postfix ++ passes the current chunk index and then advances it for
                        // the next chunk.
                        RecordMissionDeltaRowsChunkNoThrow(traceId, phase, cause, after != null ? after.GridId : before != null ? before.GridId : 0,
                            emittedChunks++, chunkFirstRow, chunkedRows, changedRows, rows.ToString());
                        rows.Clear();
                        chunkedRows = 0;
                        chunkFirstRow = -1;
                    }
                }
                if (chunkedRows > 0)
                {
                    // The final partial chunk uses the next index without advancing it, because
                    // nothing follows.
                    RecordMissionDeltaRowsChunkNoThrow(traceId, phase, cause, after != null ? after.GridId : before != null ? before.GridId : 0,
                        emittedChunks, chunkFirstRow, chunkedRows, changedRows, rows.ToString());
                }

                // Divergence is reported only when the MAV cache can be compared and both mission
                // row counts are known, meaning neither is negative.
                if (after != null && after.MavCacheComparable && !after.UiMatchesMav &&
                    after.UiMissionRowCount >= 0 && after.MavMissionRowCount >= 0)
                {
                    RecordObserver("MissionObserve", "UiMavCache.Diverged", Level.Warn,
                        "bbTraceId", traceId,
                        "phase", phase,
                        "cause", cause,
                        "gridId", after.GridId,
                        "uiMissionRowCount", after.UiMissionRowCount,
                        "mavMissionRowCount", after.MavMissionRowCount,
                        "uiMissionHash", after.UiMissionHash,
                        "mavMissionHash", after.MavMissionHash,
                        "uiMissionDetails", after.UiMissionDetails,
                        "mavMissionDetails", after.MavMissionDetails);
                }

                // Logged at Error when a UI that differed from the cache now matches it and the UI
                // hash itself changed. In that case the UI moved to match the cache, not the cache
                // to match the UI.
                if (before != null && after != null &&
                    before.MavCacheComparable && after.MavCacheComparable &&
                    !before.UiMatchesMav && after.UiMatchesMav &&
                    !string.Equals(before.UiMissionHash, after.UiMissionHash, StringComparison.Ordinal))
                {
                    RecordObserver("MissionObserve", "UiState.ConvergedToMavCache", Level.Error,
                        "bbTraceId", traceId,
                        "phase", phase,
                        "cause", cause,
                        "gridId", after.GridId,
                        "beforeUiMissionHash", before.UiMissionHash,
                        "beforeMavMissionHash", before.MavMissionHash,
                        "afterUiMissionHash", after.UiMissionHash,
                        "afterMavMissionHash", after.MavMissionHash,
                        "interpretation", "UI mission changed from a cache-divergent state to the current MAV.wps state; a reload or cache overwrite is likely.");
                }

                // Logged when more than 512 rows changed, giving the true count beside the number
                // actually written.
                if (changedRows > emitted)
                {
                    RecordObserver("MissionObserve", "StateDelta.Truncated", Level.Warn,
                        "bbTraceId", traceId,
                        "changedRows", changedRows,
                        "emittedRows", emitted);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs one chunk of changed rows with its index and first row. rowsHash, a fingerprint of
        /// the chunk text, lets matching chunks be compared without reading them.
        /// </summary>
        private static void RecordMissionDeltaRowsChunkNoThrow(string traceId, string phase, string cause, int gridId, int chunkIndex, int firstRowIndex, int rowCount, int totalChangedRows, string rows)
        {
            try
            {
                RecordObserver("MissionObserve", "StateDelta.Rows", Level.Info,
                    "bbTraceId", traceId,
                    "observedFeature", GetFeatureForTraceIdNoThrow(traceId),
                    "operationName", GetOperationNameForTraceIdNoThrow(traceId),
                    "phase", phase,
                    "cause", cause,
                    "gridId", gridId,
                    "chunkIndex", chunkIndex,
                    "firstRowIndex", firstRowIndex,
                    "rowCount", rowCount,
                    "totalChangedRows", totalChangedRows,
                    "rows", rows,
                    "rowsHash", Fingerprint(rows));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A change counts as destructive when rows were lost, the structure hash or mission type
        /// changed, or any of the five home/default fields went from filled to blank. If either
        /// snapshot is missing, it never counts. For example, 10 rows dropping to 9 is destructive,
        /// while a field changing from "5" to "6" is not.
        /// </summary>
        private static bool IsDestructiveMissionChange(MissionStateSnapshot before, MissionStateSnapshot after)
        {
            if (before == null || after == null)
                return false;
            if (after.RowCount < before.RowCount)
                return true;
            if (!string.Equals(before.StructureHash, after.StructureHash, StringComparison.Ordinal))
                return true;
            if (!string.Equals(before.MissionType, after.MissionType, StringComparison.Ordinal))
                return true;
            if (WasMissionValueCleared(before.HomeLat, after.HomeLat) ||
                WasMissionValueCleared(before.HomeLon, after.HomeLon) ||
                WasMissionValueCleared(before.HomeAlt, after.HomeAlt) ||
                WasMissionValueCleared(before.DefaultAlt, after.DefaultAlt) ||
                WasMissionValueCleared(before.WpRadius, after.WpRadius))
            {
                return true;
            }
            return false;
        }

        private static bool WasMissionValueCleared(string before, string after)
        {
            // Whitespace-only text counts as blank, so "5" becoming "  " counts as cleared, while
            // blank becoming blank does not.
            return !string.IsNullOrWhiteSpace(before) && string.IsNullOrWhiteSpace(after);
        }

        /// <summary>
        /// Counts changed rows by position, so inserting one row shifts every row after it. For
        /// example, A,B,C becoming X,A,B,C counts 4 changed rows.
        /// </summary>
        private static int CountChangedRows(MissionStateSnapshot before, MissionStateSnapshot after)
        {
            int maxRows = Math.Max(before != null ? before.RowCount : 0, after != null ? after.RowCount : 0);
            int changed = 0;
            for (int i = 0; i < maxRows; i++)
            {
                if (!string.Equals(GetSnapshotRow(before, i), GetSnapshotRow(after, i), StringComparison.Ordinal))
                    changed++;
            }
            return changed;
        }

        private static string GetSnapshotRow(MissionStateSnapshot snapshot, int index)
        {
            // A null snapshot, missing rows or an out-of-range index all read as empty. A missing
            // row is therefore equal to an empty row but differs from a filled one.
            if (snapshot == null || snapshot.Rows == null || index < 0 || index >= snapshot.Rows.Length)
                return string.Empty;
            return snapshot.Rows[index] ?? string.Empty;
        }

        /// <summary>
        /// Same rules as GetSnapshotRow, but applied to the AuthoritativeRows array.
        /// </summary>
        private static string GetAuthoritativeSnapshotRow(MissionStateSnapshot snapshot, int index)
        {
            if (snapshot == null || snapshot.AuthoritativeRows == null || index < 0 || index >= snapshot.AuthoritativeRows.Length)
                return string.Empty;
            return snapshot.AuthoritativeRows[index] ?? string.Empty;
        }

        private static int CountAuthoritativeChangedRows(MissionStateSnapshot before, MissionStateSnapshot after)
        {
            // The loop is bounded by RowCount, not by the length of AuthoritativeRows, so any
            // extra entries are not compared.
            int maxRows = Math.Max(before != null ? before.RowCount : 0, after != null ? after.RowCount : 0);
            int changed = 0;
            for (int i = 0; i < maxRows; i++)
            {
                if (!string.Equals(GetAuthoritativeSnapshotRow(before, i), GetAuthoritativeSnapshotRow(after, i), StringComparison.Ordinal))
                    changed++;
            }
            return changed;
        }

        /// <summary>
        /// A looser equality than MissionSnapshotsEqual. It compares authoritative hashes,
        /// coordinate text after normalization and trimmed mission type, and ignores display hashes
        /// and MAV cache fields. Two null snapshots are equal; one null and one present are not.
        /// </summary>
        private static bool MissionAuthoritativeSnapshotsEqual(MissionStateSnapshot left, MissionStateSnapshot right)
        {
            if (left == null || right == null)
                return ReferenceEquals(left, right);
            return left.RowCount == right.RowCount &&
                   string.Equals(left.AuthoritativeStructureHash, right.AuthoritativeStructureHash, StringComparison.Ordinal) &&
                   string.Equals(left.AuthoritativeContentHash, right.AuthoritativeContentHash, StringComparison.Ordinal) &&
                   string.Equals(NormalizeCoordinateTextNoThrow(left.HomeLat), NormalizeCoordinateTextNoThrow(right.HomeLat), StringComparison.Ordinal) &&
                   string.Equals(NormalizeCoordinateTextNoThrow(left.HomeLon), NormalizeCoordinateTextNoThrow(right.HomeLon), StringComparison.Ordinal) &&
                   string.Equals(NormalizeCoordinateTextNoThrow(left.HomeAlt), NormalizeCoordinateTextNoThrow(right.HomeAlt), StringComparison.Ordinal) &&
                   string.Equals(NormalizeCoordinateTextNoThrow(left.DefaultAlt), NormalizeCoordinateTextNoThrow(right.DefaultAlt), StringComparison.Ordinal) &&
                   string.Equals(NormalizeCoordinateTextNoThrow(left.WpRadius), NormalizeCoordinateTextNoThrow(right.WpRadius), StringComparison.Ordinal) &&
                   string.Equals((left.MissionType ?? string.Empty).Trim(), (right.MissionType ?? string.Empty).Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Strict equality on raw text with ordinal comparison and no normalization. The UI mission
        /// hash and row count are compared here, and MAV cache fields are compared in
        /// MavSnapshotStateEqualNoThrow.
        /// </summary>
        private static bool MissionSnapshotsEqual(MissionStateSnapshot left, MissionStateSnapshot right)
        {
            if (left == null || right == null)
                return ReferenceEquals(left, right);
            return string.Equals(left.ContentHash, right.ContentHash, StringComparison.Ordinal) &&
                   string.Equals(left.StructureHash, right.StructureHash, StringComparison.Ordinal) &&
                   string.Equals(left.HomeLat, right.HomeLat, StringComparison.Ordinal) &&
                   string.Equals(left.HomeLon, right.HomeLon, StringComparison.Ordinal) &&
                   string.Equals(left.HomeAlt, right.HomeAlt, StringComparison.Ordinal) &&
                   string.Equals(left.DefaultAlt, right.DefaultAlt, StringComparison.Ordinal) &&
                   string.Equals(left.WpRadius, right.WpRadius, StringComparison.Ordinal) &&
                   string.Equals(left.MissionType, right.MissionType, StringComparison.Ordinal) &&
                   string.Equals(left.UiMissionHash, right.UiMissionHash, StringComparison.Ordinal) &&
                   left.UiMissionRowCount == right.UiMissionRowCount &&
                   MavSnapshotStateEqualNoThrow(left, right);
        }

        private static bool MavSnapshotStateEqualNoThrow(MissionStateSnapshot left, MissionStateSnapshot right)
        {
            try
            {
                if (left == null || right == null)
                    return ReferenceEquals(left, right);
                // When neither snapshot has a comparable MAV cache, the MAV fields are ignored and
                // treated as equal. If only one is comparable, the snapshots are unequal.
                if (!left.MavCacheComparable && !right.MavCacheComparable)
                    return true;
                return left.MavCacheComparable == right.MavCacheComparable &&
                       string.Equals(left.MavWpsHash, right.MavWpsHash, StringComparison.Ordinal) &&
                       left.MavWpsCount == right.MavWpsCount &&
                       string.Equals(left.MavMissionHash, right.MavMissionHash, StringComparison.Ordinal) &&
                       left.MavMissionRowCount == right.MavMissionRowCount &&
                       left.UiMatchesMav == right.UiMatchesMav;
            }
            catch
            {
                // An exception counts as unequal, so the audit logs a delta rather than quietly
                // skipping it.
                return false;
            }
        }
    }
}
