/*
 * Tracks mission-editing operations as per-feature trace contexts and checks the waypoint grids
 * around them. PrepareOperationTraceNoThrow opens, continues or closes a context under
 * OperationTraceLock, and each new context takes the next value of a shared operation epoch.
 * ObserveOperationBoundaryAfterRecordNoThrow then takes cached grid snapshots at the start event.
 * At the terminal event it takes fresh full snapshots during UI idle time. After a successful
 * terminal event, audits at 250 ms, 2 s and 10 s recapture every live grid and compare it with
 * that terminal baseline, separating authoritative mission drift from display-only changes. An
 * audit whose epoch is no longer the latest is dropped, so starting a newer operation cancels the
 * pending audits of older ones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using MissionPlanner.ArduPilot;

namespace RotateWaypointsPlugin1
{
    internal static partial class SaBinaryBlackBoxLog
    {
        /// <summary>
        /// Reads a grid into a snapshot: its column layout, each data row as text, fingerprints of
        /// both, the home and mission settings from the owning form, and a comparison of the grid's
        /// mission with the MAV data read by CaptureMavWpsNoThrow. Returns null for a null or
        /// disposed grid and on any exception, so callers must skip null results, as
        /// CaptureAllMissionSnapshotsNoThrow does.
        /// </summary>
        private static MissionStateSnapshot CaptureMissionStateSnapshotNoThrow(DataGridView grid)
        {
            try
            {
                if (grid == null || grid.IsDisposed)
                    return null;

                var owner = FindFlightPlannerOwner(grid);
                MissionStateSnapshot snapshot = new MissionStateSnapshot();
                // RuntimeHelpers.GetHashCode gives the object-identity hash and ignores any
                // override, so one grid instance keeps one id for its lifetime. A recreated grid
                // gets a new id, and TryGetEquivalentMissionSnapshotNoThrow covers that case by
                // matching name and owner type instead.
                snapshot.GridId = RuntimeHelpers.GetHashCode(grid);
                snapshot.GridName = SafeControlName(grid);
                snapshot.OwnerType = owner != null ? owner.GetType().FullName : SafeOwnerType(grid);
                // This is only a placeholder; the real count is set after the row loop from the
                // rows actually kept.
                snapshot.RowCount = 0;
                snapshot.ColumnCount = SafeGridColumnCount(grid);

                // The layout text has one 'index:name:header|' entry per column, e.g.
                // '0:Command:Command|1:Lat:Lat|' for two columns, so renaming, reordering or
                // adding a column changes StructureHash even when no cell value changes.
                StringBuilder structure = new StringBuilder();
                for (int column = 0; column < snapshot.ColumnCount; column++)
                {
                    DataGridViewColumn col = grid.Columns[column];
                    structure.Append(column.ToString(CultureInfo.InvariantCulture));
                    structure.Append(':');
                    structure.Append(col != null ? col.Name : string.Empty);
                    structure.Append(':');
                    structure.Append(col != null ? col.HeaderText : string.Empty);
                    structure.Append('|');
                }
                // The text is capped at MaxStringBytes before hashing, so two layouts that differ
                // only beyond the cap get the same StructureHash.
                snapshot.StructureText = SafeShort(structure.ToString(), MaxStringBytes);
                snapshot.StructureHash = Fingerprint(snapshot.StructureText);

                // Only the columns that TryGetAuthoritativeMissionColumnNameNoThrow accepts are
                // kept, as pairs of grid index and canonical name, so every row reads the same
                // cells in the same order. The authoritative layout hash uses only these canonical
                // names, so adding or renaming a non-authoritative column leaves
                // AuthoritativeStructureHash unchanged.
                var authoritativeColumns = new List<KeyValuePair<int, string>>();
                StringBuilder authoritativeStructure = new StringBuilder();
                for (int column = 0; column < snapshot.ColumnCount; column++)
                {
                    string authoritativeName;
                    if (TryGetAuthoritativeMissionColumnNameNoThrow(grid, column, out authoritativeName))
                    {
                        authoritativeColumns.Add(new KeyValuePair<int, string>(column, authoritativeName));
                        authoritativeStructure.Append(authoritativeName);
                        authoritativeStructure.Append('|');
                    }
                }
                snapshot.AuthoritativeStructureHash = Fingerprint(authoritativeStructure.ToString());

                List<string> rows = new List<string>();
                List<string> authoritativeRows = new List<string>();
                StringBuilder contentHashSource = new StringBuilder();
                StringBuilder authoritativeContentHashSource = new StringBuilder();
                // Rows are walked by grid index, and null rows and the new-row placeholder are
                // skipped. The 'row=' number is therefore the grid index, and RowCount counts only
                // data rows. For example, a grid of five rows whose last row is the new row gives
                // RowCount 4, with lines for rows 0 to 3.
                for (int row = 0; row < grid.Rows.Count; row++)
                {
                    DataGridViewRow gridRow = grid.Rows[row];
                    if (gridRow == null || gridRow.IsNewRow)
                        continue;

                    StringBuilder line = new StringBuilder();
                    line.Append("row=");
                    line.Append(row.ToString(CultureInfo.InvariantCulture));
                    for (int column = 0; column < snapshot.ColumnCount; column++)
                    {
                        // Each cell value is capped at 512 before joining, and the joined line is
                        // capped at MaxStringBytes. The capped line, not the raw cells, is what is
                        // stored and what feeds ContentHash.
                        string columnName = SafeGridColumnName(grid, column);
                        string value = SafeGridCellText(grid, row, column);
                        line.Append('|');
                        line.Append(columnName);
                        line.Append('=');
                        line.Append(SafeShort(value, 512));
                    }
                    string safeLine = SafeShort(line.ToString(), MaxStringBytes);
                    rows.Add(safeLine);
                    contentHashSource.Append(safeLine);
                    contentHashSource.Append('\n');

                    // The authoritative line repeats the row with only the authoritative columns,
                    // passing each value through NormalizeAuthoritativeMissionValueNoThrow. A
                    // change that the normalizer removes therefore leaves AuthoritativeContentHash
                    // unchanged, while ContentHash still moves.
                    StringBuilder authoritativeLine = new StringBuilder();
                    authoritativeLine.Append("row=");
                    authoritativeLine.Append(row.ToString(CultureInfo.InvariantCulture));
                    for (int index = 0; index < authoritativeColumns.Count; index++)
                    {
                        KeyValuePair<int, string> column = authoritativeColumns[index];
                        string value = SafeGridCellText(grid, row, column.Key);
                        authoritativeLine.Append('|');
                        authoritativeLine.Append(column.Value);
                        authoritativeLine.Append('=');
                        authoritativeLine.Append(
                            NormalizeAuthoritativeMissionValueNoThrow(column.Value, value));
                    }
                    // The authoritative line has its own cap of 4096 rather than MaxStringBytes.
                    string safeAuthoritativeLine = SafeShort(
                        authoritativeLine.ToString(),
                        4096);
                    authoritativeRows.Add(safeAuthoritativeLine);
                    authoritativeContentHashSource.Append(safeAuthoritativeLine);
                    authoritativeContentHashSource.Append('\n');
                }

                // RowCount is taken from the kept rows, so Rows, AuthoritativeRows and RowCount
                // always agree in length.
                snapshot.Rows = rows.ToArray();
                snapshot.AuthoritativeRows = authoritativeRows.ToArray();
                snapshot.RowCount = snapshot.Rows.Length;
                snapshot.ContentHash = Fingerprint(contentHashSource.ToString());
                snapshot.AuthoritativeContentHash = Fingerprint(
                    authoritativeContentHashSource.ToString());

                // The home position, default altitude, waypoint radius and mission type are read
                // as raw control text from the owner form, not parsed. The owner is null when
                // FindFlightPlannerOwner finds no enclosing form, and in that case these values
                // come from SafeNamedControlText given a null owner.
                snapshot.HomeLat = SafeNamedControlText(owner, "TXT_homelat");
                snapshot.HomeLon = SafeNamedControlText(owner, "TXT_homelng");
                snapshot.HomeAlt = SafeNamedControlText(owner, "TXT_homealt");
                snapshot.DefaultAlt = SafeNamedControlText(owner, "TXT_DefaultAlt");
                snapshot.WpRadius = SafeNamedControlText(owner, "TXT_WPRad");
                snapshot.MissionType = SafeNamedControlText(owner, "cmb_missiontype");
                // The UI-side mission summary is stored as a row count, a hash and detail text, so
                // it can be compared field by field with the MAV-side values captured next.
                CaptureUiMissionCoordinatesNoThrow(
                    grid,
                    out snapshot.UiMissionRowCount,
                    out snapshot.UiMissionHash,
                    out snapshot.UiMissionDetails);
                CaptureMavWpsNoThrow(
                    out snapshot.MavWpsCount,
                    out snapshot.MavWpsHash,
                    out string mavWpsDetails,
                    out snapshot.MavMissionRowCount,
                    out snapshot.MavMissionHash,
                    out snapshot.MavMissionDetails);
                snapshot.MavWpsDetails = mavWpsDetails;
                // The cache counts as comparable when it holds mission rows, or when the grid
                // shows no mission rows while the waypoint list is not empty. For example, 5 UI
                // rows, 0 MAV mission rows and 4 waypoints gives false, so no divergence can be
                // reported. 0 UI rows, 0 MAV rows and 4 waypoints gives true.
                snapshot.MavCacheComparable =
                    snapshot.MavMissionRowCount > 0 ||
                    (snapshot.UiMissionRowCount == 0 && snapshot.MavWpsCount > 0);
                // A match needs a comparable cache, non-negative counts on both sides, equal
                // counts and ordinally equal hashes. For example, 6 UI rows against 6 MAV rows
                // with different hashes is a mismatch, which RecordFullMissionSnapshotNoThrow
                // reports as UiMavCache.Diverged.
                snapshot.UiMatchesMav =
                    snapshot.MavCacheComparable &&
                    snapshot.UiMissionRowCount >= 0 &&
                    snapshot.MavMissionRowCount >= 0 &&
                    snapshot.UiMissionRowCount == snapshot.MavMissionRowCount &&
                    string.Equals(
                        snapshot.UiMissionHash,
                        snapshot.MavMissionHash,
                        StringComparison.Ordinal);
                // The timestamp is set last, so it marks the moment all other fields had been
                // filled.
                snapshot.CapturedUtcTicks = DateTime.UtcNow.Ticks;
                return snapshot;
            }
            catch
            {
                // Any failure during the read discards the partial snapshot instead of returning
                // half-filled fields.
                return null;
            }
        }

        /// <summary>
        /// Defers writing the full snapshot record to the observer work queue, so the caller does
        /// not format and write every row itself. The closure keeps a reference to the snapshot, so
        /// the snapshot must not be changed after it is queued.
        /// </summary>
        private static void QueueFullMissionSnapshotRecordNoThrow(
            MissionStateSnapshot snapshot,
            string phase,
            string traceId)
        {
            try
            {
                // Failures while queuing are swallowed, so the caller continues even when the
                // record is never written.
                QueueObserverWork(() => RecordFullMissionSnapshotNoThrow(snapshot, phase, traceId));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes one StateSnapshot summary record, then a divergence warning if one applies, then
        /// the rows in chunks, then a truncation warning when there are more than 512 rows. The
        /// feature and operation name are looked up by trace id at write time, so they come out
        /// empty if the context was replaced or removed before this queued work ran.
        /// </summary>
        private static void RecordFullMissionSnapshotNoThrow(
            MissionStateSnapshot snapshot,
            string phase,
            string traceId)
        {
            try
            {
                // A null snapshot is the normal result of a failed capture, and here it simply
                // writes nothing.
                if (snapshot == null)
                    return;

                string observedFeature = GetFeatureForTraceIdNoThrow(traceId);
                string operationName = GetOperationNameForTraceIdNoThrow(traceId);

                RecordObserver(
                    "MissionObserve",
                    "StateSnapshot",
                    Level.Info,
                    "bbTraceId", traceId,
                    "observedFeature", observedFeature,
                    "operationName", operationName,
                    "phase", phase,
                    "gridId", snapshot.GridId,
                    "grid", snapshot.GridName,
                    "ownerType", snapshot.OwnerType,
                    "rows", snapshot.RowCount,
                    "columns", snapshot.ColumnCount,
                    "structureHash", snapshot.StructureHash,
                    "contentHash", snapshot.ContentHash,
                    "authoritativeStructureHash", snapshot.AuthoritativeStructureHash,
                    "authoritativeContentHash", snapshot.AuthoritativeContentHash,
                    "homeLat", snapshot.HomeLat,
                    "homeLon", snapshot.HomeLon,
                    "homeAlt", snapshot.HomeAlt,
                    "defaultAlt", snapshot.DefaultAlt,
                    "wpRadius", snapshot.WpRadius,
                    "missionType", snapshot.MissionType,
                    "mavWpsCount", snapshot.MavWpsCount,
                    "mavWpsHash", snapshot.MavWpsHash,
                    "mavWpsDetails", snapshot.MavWpsDetails,
                    "uiMissionRowCount", snapshot.UiMissionRowCount,
                    "uiMissionHash", snapshot.UiMissionHash,
                    "uiMissionDetails", snapshot.UiMissionDetails,
                    "mavMissionRowCount", snapshot.MavMissionRowCount,
                    "mavMissionHash", snapshot.MavMissionHash,
                    "mavMissionDetails", snapshot.MavMissionDetails,
                    "mavCacheComparable", snapshot.MavCacheComparable,
                    "uiMatchesMav", snapshot.UiMatchesMav);
                // Repeats the comparability and count checks, so the warning fires only when both
                // sides were measured and still disagree in count or hash.
                if (snapshot.MavCacheComparable &&
                    !snapshot.UiMatchesMav &&
                    snapshot.UiMissionRowCount >= 0 &&
                    snapshot.MavMissionRowCount >= 0)
                {
                    // This Warn record carries only the counts and hashes; the full details are
                    // already in the StateSnapshot record above it under the same trace id.
                    RecordObserver(
                        "MissionObserve",
                        "UiMavCache.Diverged",
                        Level.Warn,
                        "bbTraceId", traceId,
                        "phase", phase,
                        "gridId", snapshot.GridId,
                        "uiMissionRowCount", snapshot.UiMissionRowCount,
                        "mavMissionRowCount", snapshot.MavMissionRowCount,
                        "uiMissionHash", snapshot.UiMissionHash,
                        "mavMissionHash", snapshot.MavMissionHash);
                }

                // At most 512 rows are written, MissionSnapshotRowChunkSize at a time, so no
                // single record holds the whole grid. Each chunk records its first row index, so a
                // reader can rebuild the rows in order. For example, with 700 rows only positions
                // 0 to 511 are written, and the truncation record reports 700 against 512.
                int total = Math.Min(snapshot.RowCount, 512);
                int emittedRows = 0;
                int chunkIndex = 0;
                while (emittedRows < total)
                {
                    int firstRowIndex = emittedRows;
                    int chunkRows = Math.Min(
                        MissionSnapshotRowChunkSize,
                        total - emittedRows);
                    StringBuilder rows = new StringBuilder();
                    StringBuilder authoritativeRows = new StringBuilder();
                    for (int chunkOffset = 0; chunkOffset < chunkRows; chunkOffset++)
                    {
                        // i is a position in the snapshot arrays, passed to GetSnapshotRow and
                        // GetAuthoritativeSnapshotRow. It can differ from the 'row=' grid index
                        // inside the stored text when rows were skipped during capture.
                        int i = firstRowIndex + chunkOffset;
                        rows.Append("rowIndex=");
                        rows.Append(i.ToString(CultureInfo.InvariantCulture));
                        rows.Append('|');
                        rows.Append(GetSnapshotRow(snapshot, i));
                        rows.Append('\n');

                        authoritativeRows.Append(
                            GetAuthoritativeSnapshotRow(snapshot, i));
                        authoritativeRows.Append('\n');
                    }
                    string chunkRowsText = rows.ToString();
                    string chunkAuthoritativeRowsText =
                        authoritativeRows.ToString();
                    // Each chunk carries fingerprints of its own text, so a chunk can be checked
                    // on its own against the line text.
                    RecordObserver(
                        "MissionObserve",
                        "StateSnapshot.Rows",
                        Level.Info,
                        "bbTraceId", traceId,
                        "observedFeature", observedFeature,
                        "operationName", operationName,
                        "phase", phase,
                        "gridId", snapshot.GridId,
                        "chunkIndex", chunkIndex,
                        "firstRowIndex", firstRowIndex,
                        "rowCount", chunkRows,
                        "totalRows", snapshot.RowCount,
                        "rows", chunkRowsText,
                        "rowsHash", Fingerprint(chunkRowsText),
                        "authoritativeRows", chunkAuthoritativeRowsText,
                        "authoritativeRowsHash",
                        Fingerprint(chunkAuthoritativeRowsText));
                    emittedRows += chunkRows;
                    chunkIndex++;
                }
                // Reports how many rows were left out, so a reader knows the chunk records are
                // incomplete.
                if (snapshot.RowCount > total)
                {
                    RecordObserver(
                        "MissionObserve",
                        "StateSnapshot.Truncated",
                        Level.Warn,
                        "bbTraceId", traceId,
                        "phase", phase,
                        "rowCount", snapshot.RowCount,
                        "emittedRows", total);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds or opens the trace context for a mission-editing feature and records this event on
        /// it. Features outside the mutation set get null. Under OperationTraceLock, a new context
        /// is made only on an explicit start event, or on an implicit start after the current
        /// context took its terminal snapshot. Any other event without a live context returns null,
        /// so events arriving before a start are not traced. The returned object is shared and is
        /// used by callers outside the lock.
        /// </summary>
        private static OperationTraceContext PrepareOperationTraceNoThrow(
            string feature,
            string eventName,
            string preferredTraceId)
        {
            if (!IsMissionMutationFeature(feature))
                return null;

            long now = DateTime.UtcNow.Ticks;
            lock (OperationTraceLock)
            {
                // Expiry cleanup runs with the same timestamp before the lookup, so the lookup
                // sees the feature's contexts as they stand after cleanup.
                CleanupExpiredOperationTracesNoThrow(now);
                OperationTraceContext context;
                // Example: for WaypointGenerate, a 'BaseResolved' event while the current context
                // is open joins that context, but after its terminal snapshot it opens a new one.
                // An explicit start event always replaces the stored context, even one that is
                // still open.
                bool newBoundary = IsOperationStartEvent(feature, eventName);
                bool implicitBoundary = IsImplicitOperationStartEvent(feature, eventName);
                if (!ActiveOperationTraces.TryGetValue(feature, out context) ||
                    context == null ||
                    newBoundary ||
                    (implicitBoundary && context.TerminalCaptured))
                {
                    // This line is reached only when no context exists and the event is not a
                    // start, so it returns null.
                    if (!newBoundary && !implicitBoundary)
                        return context;

                    context = new OperationTraceContext();
                    // A caller-supplied id is kept, capped at 160, so records made under that id
                    // line up with this trace. Otherwise a new GUID is used in the 32-hex-digit
                    // 'N' form.
                    context.TraceId = !string.IsNullOrWhiteSpace(preferredTraceId)
                        ? SafeShort(preferredTraceId, 160)
                        : Guid.NewGuid().ToString("N");
                    context.Feature = feature;
                    context.StartEvent = eventName;
                    context.StartUtcTicks = now;
                    // Each new context takes the next value of the shared epoch.
                    // IsPostOperationAuditObsoleteNoThrow compares against this value, so opening
                    // any new operation, of any feature, makes every earlier context's pending
                    // audits obsolete.
                    context.OperationEpoch = Interlocked.Increment(ref _missionOperationEpoch);
                    context.ExpiresUtcTicks = now + TimeSpan.FromMinutes(10).Ticks;
                    // Storing by feature replaces any earlier context for that feature; other
                    // features' contexts remain.
                    ActiveOperationTraces[feature] = context;
                }

                // Every event moves the expiry to ten minutes after now, so an operation stays
                // open as long as events keep arriving.
                context.LastEvent = eventName;
                context.LastEventUtcTicks = now;
                context.ExpiresUtcTicks = now + TimeSpan.FromMinutes(10).Ticks;
                // A terminal event shortens the lifetime to 15 seconds. A later non-terminal event
                // on the same context sets it back to ten minutes, because the lines above run
                // first.
                if (IsOperationTerminalEvent(feature, eventName))
                {
                    context.TerminalEvent = eventName;
                    context.TerminalUtcTicks = now;
                    context.ExpiresUtcTicks = now + TimeSpan.FromSeconds(15).Ticks;
                }
                try
                {
                    // Publishes the latest context's expiry and id for readers outside the lock.
                    // Each write is atomic on its own, but the two are not updated as one pair.
                    Interlocked.Exchange(
                        ref _latestMissionTraceExpiresUtcTicks,
                        context.ExpiresUtcTicks);
                    Interlocked.Exchange(
                        ref _latestMissionTraceId,
                        context.TraceId ?? string.Empty);
                }
                catch
                {
                }
                return context;
            }
        }

        /// <summary>
        /// Takes snapshots for a context after its event has been recorded. The begin snapshot is
        /// taken once, on the event that opened the context, using the observer's cached snapshots,
        /// so no grid is read. The terminal snapshot is taken once, on the first terminal event. It
        /// is flagged at once, and the actual capture is deferred to UI idle time.
        /// </summary>
        private static void ObserveOperationBoundaryAfterRecordNoThrow(
            OperationTraceContext context,
            string eventName)
        {
            if (context == null)
                return;

            // The begin event must match StartEvent exactly (ordinal). For an implicit
            // WaypointGenerate start, StartEvent is the 'BaseResolved' event itself, so begin
            // fires on that same event.
            bool beginBoundary =
                string.Equals(
                    context.StartEvent,
                    eventName,
                    StringComparison.Ordinal) &&
                !context.BeginCaptured;
            bool terminalBoundary =
                IsOperationTerminalEvent(context.Feature, eventName) &&
                !context.TerminalCaptured;
            if (!beginBoundary && !terminalBoundary)
                return;

            if (beginBoundary)
            {
                // The flag is set before capturing, so a repeat of the start event does not take a
                // second begin snapshot.
                context.BeginCaptured = true;
                context.BeginSnapshots = CaptureCachedMissionSnapshotsNoThrow();
                // This is a Trace-level marker; the snapshots themselves are kept on the context
                // and are not written here.
                RecordObserver(
                    "MissionObserve",
                    "OperationTrace.Begin",
                    Level.Trace,
                    "bbTraceId", context.TraceId,
                    "feature", context.Feature,
                    "observedFeature", context.Feature,
                    "operationName", context.StartEvent,
                    "event", eventName,
                    "snapshotSource", "observer-cache",
                    "snapshotCount",
                    context.BeginSnapshots != null ? context.BeginSnapshots.Count : 0);
            }

            if (terminalBoundary)
            {
                // The flag is set before queuing, so a second terminal event that arrives before
                // the idle work runs does not queue another capture. It also lets
                // PrepareOperationTraceNoThrow open a new context on the next implicit start.
                context.TerminalCaptured = true;
                QueueUiIdleWorkNoThrow(() =>
                {
                    // TerminalSnapshots stays null until this idle callback runs. It is then a
                    // fresh read of every live grid, with full records queued, and it becomes the
                    // baseline that RunPostOperationAuditNoThrow compares against.
                    context.TerminalSnapshots = CaptureAllMissionSnapshotsNoThrow(
                        "OperationTerminal",
                        context.TraceId,
                        true);
                    RecordObserver(
                        "MissionObserve",
                        "OperationTrace.Terminal",
                        Level.Trace,
                        "bbTraceId", context.TraceId,
                        "feature", context.Feature,
                        "observedFeature", context.Feature,
                        "operationName", context.StartEvent,
                        "event", eventName,
                        "snapshotSource", "ui-idle",
                        "snapshotCount", context.TerminalSnapshots != null
                            ? context.TerminalSnapshots.Count
                            : 0);
                    // Audits are scheduled inside the callback, after TerminalSnapshots is set, so
                    // no audit starts without its baseline. Only success-type terminal events
                    // qualify: for WaypointShift, 'Execute.Success' does, but 'BuildPlan.Failed'
                    // does not.
                    if (ShouldSchedulePostOperationAudit(context.Feature, eventName))
                        SchedulePostOperationAuditsNoThrow(context);
                });
            }
        }

        /// <summary>
        /// Collects each registered grid's last cached snapshot, keyed by GridId, without reading
        /// any grid. Each state's LastSnapshot is read under its own Sync lock, nested inside
        /// MissionGridRegistryLock. On an exception, the entries gathered so far are returned.
        /// </summary>
        private static Dictionary<int, MissionStateSnapshot> CaptureCachedMissionSnapshotsNoThrow()
        {
            Dictionary<int, MissionStateSnapshot> result =
                new Dictionary<int, MissionStateSnapshot>();
            try
            {
                lock (MissionGridRegistryLock)
                {
                    // The registry is walked backwards, so removing a dead or disposed entry does
                    // not shift the entries still to be visited.
                    for (int i = MissionGridRegistry.Count - 1; i >= 0; i--)
                    {
                        DataGridView grid = MissionGridRegistry[i] != null
                            ? MissionGridRegistry[i].Target as DataGridView
                            : null;
                        if (grid == null || grid.IsDisposed)
                        {
                            MissionGridRegistry.RemoveAt(i);
                            continue;
                        }

                        MissionGridObserverState state;
                        // A grid that has no observer state, or no snapshot cached yet, is left
                        // out rather than captured now.
                        if (MissionGridStates.TryGetValue(grid, out state) && state != null)
                        {
                            MissionStateSnapshot cached;
                            lock (state.Sync)
                                cached = state.LastSnapshot;
                            if (cached != null)
                                result[cached.GridId] = cached;
                        }
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Takes a fresh snapshot of every live mission grid, keyed by GridId. Grids whose capture
        /// returns null are left out. With emitFull, each snapshot's full record is queued for
        /// background writing under the given phase and trace id. Returns an empty or partial map
        /// rather than throwing.
        /// </summary>
        private static Dictionary<int, MissionStateSnapshot> CaptureAllMissionSnapshotsNoThrow(
            string phase,
            string traceId,
            bool emitFull)
        {
            Dictionary<int, MissionStateSnapshot> result =
                new Dictionary<int, MissionStateSnapshot>();
            try
            {
                List<DataGridView> grids = GetLiveMissionGridsNoThrow();
                for (int i = 0; i < grids.Count; i++)
                {
                    MissionStateSnapshot snapshot =
                        CaptureMissionStateSnapshotNoThrow(grids[i]);
                    if (snapshot == null)
                        continue;
                    // Two grids with the same identity hash would overwrite each other here; the
                    // later one in the list is kept.
                    result[snapshot.GridId] = snapshot;
                    if (emitFull)
                        QueueFullMissionSnapshotRecordNoThrow(snapshot, phase, traceId);
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Schedules three audits, at 250 ms, 2 s and 10 s after the terminal capture, to see
        /// whether the grids change after the operation reported success. Each timer first checks
        /// the epoch. If a newer operation has started, it logs one cancellation per context and
        /// stops. Otherwise it hands the audit to UI idle work, where the grids are read.
        /// </summary>
        private static void SchedulePostOperationAuditsNoThrow(
            OperationTraceContext context)
        {
            try
            {
                int[] delays = { 250, 2000, 10000 };
                for (int i = 0; i < delays.Length; i++)
                {
                    // The delay is copied into a loop-body local, so each lambda captures its own
                    // value rather than a shared loop variable.
                    int delay = delays[i];
                    ScheduleObserverWorkNoThrow(delay, () =>
                    {
                        if (IsPostOperationAuditObsoleteNoThrow(context))
                        {
                            // Interlocked.Exchange returns the previous flag value, so only the
                            // first timer that finds the audit obsolete writes the record. For
                            // example, the 250 ms timer logs, and the 2 s and 10 s timers return
                            // silently.
                            if (context != null &&
                                Interlocked.Exchange(ref context.AuditCancelledLogged, 1) == 0)
                            {
                                RecordObserver(
                                    "MissionObserve",
                                    "PostOperation.CancelledByNewOperation",
                                    Level.Info,
                                    "bbTraceId", context.TraceId,
                                    "feature", context.Feature,
                                    "observedFeature", context.Feature,
                                    "operationName", context.StartEvent,
                                    "terminalEvent", context.TerminalEvent,
                                    "delayMs", delay,
                                    "operationEpoch", context.OperationEpoch,
                                    "currentEpoch", Interlocked.Read(ref _missionOperationEpoch));
                            }
                            return;
                        }
                        // The audit is queued to UI idle work because it reads the live grids.
                        QueueUiIdleWorkNoThrow(() =>
                            RunPostOperationAuditNoThrow(context, delay));
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Compares a fresh snapshot of every live grid with the terminal baseline. Each grid is
        /// classed as missing, authoritatively drifted, or changed only in display fields, and one
        /// PostOperation.Completed summary is written. The epoch is checked again because idle work
        /// can run well after the timer fired, and a newer operation may have started in between.
        /// </summary>
        private static void RunPostOperationAuditNoThrow(
            OperationTraceContext context,
            int delayMs)
        {
            try
            {
                if (IsPostOperationAuditObsoleteNoThrow(context))
                    return;

                // Current snapshots are captured without full records, so an audit adds only its
                // drift records. The phase embeds the delay, e.g. 'PostOperation.2000ms'.
                Dictionary<int, MissionStateSnapshot> current =
                    CaptureAllMissionSnapshotsNoThrow(
                        "PostOperation." + delayMs.ToString(CultureInfo.InvariantCulture) + "ms",
                        context != null ? context.TraceId : string.Empty,
                        false);
                Dictionary<int, MissionStateSnapshot> baseline =
                    context != null ? context.TerminalSnapshots : null;
                int driftCount = 0;
                int displayOnlyDriftCount = 0;
                // When the terminal capture produced no map, the loop is skipped and the summary
                // reports 'stable' with baselineGridCount 0.
                if (baseline != null)
                {
                    foreach (KeyValuePair<int, MissionStateSnapshot> entry in baseline)
                    {
                        MissionStateSnapshot after;
                        // A baseline grid with no counterpart, by id or by name and owner type,
                        // counts as drift and is reported as missing.
                        if (!TryGetEquivalentMissionSnapshotNoThrow(
                                current,
                                entry.Value,
                                out after))
                        {
                            driftCount++;
                            RecordObserver(
                                "MissionObserve",
                                "PostOperation.GridMissing",
                                Level.Warn,
                                "bbTraceId", context.TraceId,
                                "feature", context.Feature,
                                "observedFeature", context.Feature,
                                "operationName", context.StartEvent,
                                "delayMs", delayMs,
                                "gridId", entry.Key,
                                "grid", entry.Value != null ? entry.Value.GridName : string.Empty,
                                "ownerType", entry.Value != null ? entry.Value.OwnerType : string.Empty);
                        }
                        else if (!MissionAuthoritativeSnapshotsEqual(entry.Value, after))
                        {
                            driftCount++;
                            // For authoritative drift, the changed rows are counted, and a delta
                            // record between the terminal and current snapshots is queued under
                            // the same trace id and phase name.
                            int changedRows = CountAuthoritativeChangedRows(entry.Value, after);
                            RecordObserver(
                                "MissionObserve",
                                "PostOperation.AuthoritativeDrift",
                                Level.Error,
                                "bbTraceId", context.TraceId,
                                "feature", context.Feature,
                                "observedFeature", context.Feature,
                                "operationName", context.StartEvent,
                                "terminalEvent", context.TerminalEvent,
                                "delayMs", delayMs,
                                "gridId", after.GridId,
                                "changedRows", changedRows,
                                "beforeRows", entry.Value.RowCount,
                                "afterRows", after.RowCount,
                                "beforeAuthoritativeStructureHash",
                                entry.Value.AuthoritativeStructureHash,
                                "afterAuthoritativeStructureHash",
                                after.AuthoritativeStructureHash,
                                "beforeAuthoritativeContentHash",
                                entry.Value.AuthoritativeContentHash,
                                "afterAuthoritativeContentHash",
                                after.AuthoritativeContentHash);
                            QueueMissionSnapshotDeltaRecordNoThrow(
                                entry.Value,
                                after,
                                "PostOperationAuthoritativeAudit",
                                string.Empty,
                                -1,
                                -1,
                                0,
                                context.TraceId,
                                "PostOperation." +
                                    delayMs.ToString(CultureInfo.InvariantCulture) +
                                    "ms");
                        }
                        else if (!MissionSnapshotsEqual(entry.Value, after))
                        {
                            // Snapshots that agree on authoritative data but differ overall are
                            // counted separately, at Info level, so they do not raise the
                            // summary's level.
                            displayOnlyDriftCount++;
                            RecordObserver(
                                "MissionObserve",
                                "PostOperation.DisplayFieldsSettled",
                                Level.Info,
                                "bbTraceId", context.TraceId,
                                "feature", context.Feature,
                                "observedFeature", context.Feature,
                                "operationName", context.StartEvent,
                                "terminalEvent", context.TerminalEvent,
                                "delayMs", delayMs,
                                "gridId", after.GridId,
                                "beforeContentHash", entry.Value.ContentHash,
                                "afterContentHash", after.ContentHash,
                                "authoritativeContentHash", after.AuthoritativeContentHash,
                                "interpretation",
                                "Mission Planner recalculated non-authoritative display/cache fields; mission command data is unchanged.");
                        }
                    }
                }
                // The level is Error whenever any grid was missing or drifted.
                // authoritativeDriftCount repeats driftCount, so missing grids are counted in
                // both. For example, driftCount 0 with displayOnlyDriftCount 2 gives
                // 'display-only-settling', and driftCount 1 gives 'authoritative-drift' whatever
                // the display changes.
                RecordObserver(
                    "MissionObserve",
                    "PostOperation.Completed",
                    driftCount == 0 ? Level.Info : Level.Error,
                    "bbTraceId", context != null ? context.TraceId : string.Empty,
                    "feature", context != null ? context.Feature : string.Empty,
                    "observedFeature", context != null ? context.Feature : string.Empty,
                    "operationName", context != null ? context.StartEvent : string.Empty,
                    "terminalEvent", context != null ? context.TerminalEvent : string.Empty,
                    "delayMs", delayMs,
                    "driftCount", driftCount,
                    "authoritativeDriftCount", driftCount,
                    "displayOnlyDriftCount", displayOnlyDriftCount,
                    "classification",
                    driftCount > 0
                        ? "authoritative-drift"
                        : displayOnlyDriftCount > 0
                            ? "display-only-settling"
                            : "stable",
                    "baselineGridCount", baseline != null ? baseline.Count : 0,
                    "currentGridCount", current != null ? current.Count : 0);
            }
            catch (Exception ex)
            {
                // A failing audit still leaves a record with its delay, trace id and exception
                // type, rather than vanishing silently.
                RecordObserver(
                    "MissionObserve",
                    "PostOperation.Exception",
                    Level.Warn,
                    "bbTraceId", context != null ? context.TraceId : string.Empty,
                    "delayMs", delayMs,
                    "exceptionType", ex.GetType().FullName,
                    "message", ex.Message);
            }
        }

        /// <summary>
        /// Finds the current snapshot for a baseline grid, first by GridId, the identity hash of
        /// the same grid object. Failing that, it takes the first snapshot whose GridName matches
        /// ignoring case and whose OwnerType matches exactly, which covers a grid replaced by a new
        /// instance. If several grids share a name and owner, the one enumerated first is chosen.
        /// Null inputs or any exception give false, with result null.
        /// </summary>
        private static bool TryGetEquivalentMissionSnapshotNoThrow(
            Dictionary<int, MissionStateSnapshot> snapshots,
            MissionStateSnapshot baseline,
            out MissionStateSnapshot result)
        {
            result = null;
            try
            {
                if (snapshots == null || baseline == null)
                    return false;
                if (snapshots.TryGetValue(baseline.GridId, out result) && result != null)
                    return true;

                foreach (var entry in snapshots)
                {
                    MissionStateSnapshot candidate = entry.Value;
                    if (candidate == null)
                        continue;
                    if (string.Equals(
                            candidate.GridName,
                            baseline.GridName,
                            StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(
                            candidate.OwnerType,
                            baseline.OwnerType,
                            StringComparison.Ordinal))
                    {
                        result = candidate;
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// An audit is obsolete when the context is missing, never got an epoch, or no longer holds
        /// the latest epoch. For example, context epoch 7 while _missionOperationEpoch is 8 means
        /// another operation has opened since. An error also counts as obsolete, so that audit is
        /// skipped.
        /// </summary>
        private static bool IsPostOperationAuditObsoleteNoThrow(OperationTraceContext context)
        {
            try
            {
                return context == null ||
                    context.OperationEpoch <= 0 ||
                    context.OperationEpoch != Interlocked.Read(ref _missionOperationEpoch);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Only successful completions trigger audits: failure, exception and not-applied terminal
        /// events do not, and neither does any HomeTool event. Rotation events match by suffix and
        /// generation events by substring, so prefixed names such as 'Ring.Rotate.Applied' also
        /// qualify.
        /// </summary>
        private static bool ShouldSchedulePostOperationAudit(
            string feature,
            string eventName)
        {
            if (string.IsNullOrWhiteSpace(feature) || string.IsNullOrWhiteSpace(eventName))
                return false;
            if (feature.Equals("WaypointShift", StringComparison.OrdinalIgnoreCase))
            {
                return eventName.Equals(
                    "Execute.Success",
                    StringComparison.OrdinalIgnoreCase);
            }
            if (feature.Equals("WaypointRotation", StringComparison.OrdinalIgnoreCase))
            {
                return eventName.EndsWith(
                    "Rotate.Applied",
                    StringComparison.OrdinalIgnoreCase);
            }
            if (feature.Equals("WaypointGenerate", StringComparison.OrdinalIgnoreCase))
            {
                return eventName.IndexOf(
                    ".Completed",
                    StringComparison.OrdinalIgnoreCase) >= 0;
            }
            if (feature.Equals("TakeoffLanding", StringComparison.OrdinalIgnoreCase))
            {
                return eventName.Equals(
                    "GenerateTakeoff.Success",
                    StringComparison.OrdinalIgnoreCase) ||
                    eventName.Equals(
                        "GenerateLanding.Success",
                        StringComparison.OrdinalIgnoreCase);
            }
            return feature.Equals("UndoTimeline", StringComparison.OrdinalIgnoreCase) &&
                (eventName.Equals("Undo.Result", StringComparison.OrdinalIgnoreCase) ||
                 eventName.Equals("Redo.Result", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// This is the gate for tracing. Only these six feature names, compared ignoring case, ever
        /// get an operation context; PrepareOperationTraceNoThrow returns null for any other.
        /// </summary>
        private static bool IsMissionMutationFeature(string feature)
        {
            if (string.IsNullOrWhiteSpace(feature))
                return false;
            return feature.Equals("WaypointShift", StringComparison.OrdinalIgnoreCase) ||
                feature.Equals("WaypointGenerate", StringComparison.OrdinalIgnoreCase) ||
                feature.Equals("WaypointRotation", StringComparison.OrdinalIgnoreCase) ||
                feature.Equals("HomeTool", StringComparison.OrdinalIgnoreCase) ||
                feature.Equals("TakeoffLanding", StringComparison.OrdinalIgnoreCase) ||
                feature.Equals("UndoTimeline", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Explicit start events per feature. WaypointGenerate has none here and starts only
        /// through IsImplicitOperationStartEvent. HomeTool accepts any event ending in '.Begin'.
        /// </summary>
        private static bool IsOperationStartEvent(
            string feature,
            string eventName)
        {
            if (string.IsNullOrWhiteSpace(feature) || string.IsNullOrWhiteSpace(eventName))
                return false;
            if (feature.Equals("WaypointShift", StringComparison.OrdinalIgnoreCase))
            {
                return eventName.Equals(
                    "Execute.Begin",
                    StringComparison.OrdinalIgnoreCase);
            }
            if (feature.Equals("WaypointRotation", StringComparison.OrdinalIgnoreCase))
            {
                return eventName.EndsWith(
                    "Rotate.Begin",
                    StringComparison.OrdinalIgnoreCase);
            }
            if (feature.Equals("HomeTool", StringComparison.OrdinalIgnoreCase))
            {
                return eventName.EndsWith(
                    ".Begin",
                    StringComparison.OrdinalIgnoreCase);
            }
            if (feature.Equals("TakeoffLanding", StringComparison.OrdinalIgnoreCase))
            {
                return eventName.Equals(
                    "GenerateTakeoff.Click",
                    StringComparison.OrdinalIgnoreCase) ||
                    eventName.Equals(
                        "GenerateLanding.Click",
                        StringComparison.OrdinalIgnoreCase);
            }
            return feature.Equals("UndoTimeline", StringComparison.OrdinalIgnoreCase) &&
                (eventName.Equals("Undo.Route", StringComparison.OrdinalIgnoreCase) ||
                 eventName.Equals("Redo.Route", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Treats any WaypointGenerate event containing 'BaseResolved' as a possible start. feature
        /// is not checked for null here; PrepareOperationTraceNoThrow reaches this only after
        /// IsMissionMutationFeature has rejected blank features.
        /// </summary>
        private static bool IsImplicitOperationStartEvent(
            string feature,
            string eventName)
        {
            if (string.IsNullOrWhiteSpace(eventName))
                return false;
            return feature.Equals("WaypointGenerate", StringComparison.OrdinalIgnoreCase) &&
                eventName.IndexOf(
                    "BaseResolved",
                    StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Terminal events end an operation whether it succeeded or failed, a wider set than
        /// ShouldSchedulePostOperationAudit accepts. HomeTool has no terminal event, so its
        /// contexts never take a terminal snapshot and expire ten minutes after their last event.
        /// For WaypointRotation, any event whose name contains 'Exception' is terminal.
        /// </summary>
        private static bool IsOperationTerminalEvent(
            string feature,
            string eventName)
        {
            if (string.IsNullOrWhiteSpace(feature) || string.IsNullOrWhiteSpace(eventName))
                return false;
            if (feature.Equals("WaypointShift", StringComparison.OrdinalIgnoreCase))
            {
                return eventName.Equals(
                    "Execute.Success",
                    StringComparison.OrdinalIgnoreCase) ||
                    eventName.Equals(
                        "CommitAndVerify.Failed",
                        StringComparison.OrdinalIgnoreCase) ||
                    eventName.Equals(
                        "BuildPlan.Failed",
                        StringComparison.OrdinalIgnoreCase) ||
                    eventName.Equals(
                        "UserCancelledVisualContinuity",
                        StringComparison.OrdinalIgnoreCase) ||
                    eventName.Equals(
                        "Execute.Exception",
                        StringComparison.OrdinalIgnoreCase);
            }
            if (feature.Equals("WaypointRotation", StringComparison.OrdinalIgnoreCase))
            {
                return eventName.EndsWith(
                    "Rotate.Applied",
                    StringComparison.OrdinalIgnoreCase) ||
                    eventName.IndexOf(
                        "Exception",
                        StringComparison.OrdinalIgnoreCase) >= 0;
            }
            if (feature.Equals("WaypointGenerate", StringComparison.OrdinalIgnoreCase))
            {
                return eventName.IndexOf(
                    ".Completed",
                    StringComparison.OrdinalIgnoreCase) >= 0 ||
                    eventName.IndexOf(
                        "BlockedByMpMapBounds",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    eventName.IndexOf(
                        "BlockedByMpTableBounds",
                        StringComparison.OrdinalIgnoreCase) >= 0;
            }
            if (feature.Equals("TakeoffLanding", StringComparison.OrdinalIgnoreCase))
            {
                return eventName.Equals(
                    "GenerateTakeoff.Success",
                    StringComparison.OrdinalIgnoreCase) ||
                    eventName.Equals(
                        "GenerateTakeoff.NotApplied",
                        StringComparison.OrdinalIgnoreCase) ||
                    eventName.Equals(
                        "GenerateTakeoff.Exception",
                        StringComparison.OrdinalIgnoreCase) ||
                    eventName.Equals(
                        "GenerateLanding.Success",
                        StringComparison.OrdinalIgnoreCase) ||
                    eventName.Equals(
                        "GenerateLanding.NotApplied",
                        StringComparison.OrdinalIgnoreCase) ||
                    eventName.Equals(
                        "GenerateLanding.Exception",
                        StringComparison.OrdinalIgnoreCase);
            }
            // For UndoTimeline, results and any event ending in 'LegacyFallback' close the
            // operation.
            return feature.Equals("UndoTimeline", StringComparison.OrdinalIgnoreCase) &&
                (eventName.Equals("Undo.Result", StringComparison.OrdinalIgnoreCase) ||
                 eventName.Equals("Redo.Result", StringComparison.OrdinalIgnoreCase) ||
                 eventName.EndsWith(
                    "LegacyFallback",
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Looks up the feature of the live context with this trace id, by a linear scan under
        /// OperationTraceLock that matches ignoring case. Returns empty for a blank id, for an id
        /// whose context was replaced or removed, and on error.
        /// </summary>
        private static string GetFeatureForTraceIdNoThrow(string traceId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(traceId))
                    return string.Empty;
                lock (OperationTraceLock)
                {
                    foreach (KeyValuePair<string, OperationTraceContext> entry in ActiveOperationTraces)
                    {
                        OperationTraceContext context = entry.Value;
                        if (context != null &&
                            string.Equals(
                                context.TraceId,
                                traceId,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return context.Feature ?? string.Empty;
                        }
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Performs the same lookup as GetFeatureForTraceIdNoThrow, but returns the event that
        /// opened the context, which records label operationName.
        /// </summary>
        private static string GetOperationNameForTraceIdNoThrow(string traceId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(traceId))
                    return string.Empty;
                lock (OperationTraceLock)
                {
                    foreach (KeyValuePair<string, OperationTraceContext> entry in ActiveOperationTraces)
                    {
                        OperationTraceContext context = entry.Value;
                        if (context != null &&
                            string.Equals(
                                context.TraceId,
                                traceId,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return context.StartEvent ?? string.Empty;
                        }
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }
    }
}
