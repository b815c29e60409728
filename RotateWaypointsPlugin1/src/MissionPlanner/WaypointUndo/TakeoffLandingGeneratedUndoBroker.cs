using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.GCSViews;
using MissionPlanner.Utilities;
using QuantumUndo;

namespace MissionPlanner.WaypointUndo
{
    /// <summary>
    /// The class keeps no instance state. Everything per grid or per row lives in the weak tables
    /// declared near the end, so when a grid or row key is collected its registry, tokens and
    /// refresh state go with it and no explicit cleanup call is needed.
    /// </summary>
    internal static class TakeoffLandingGeneratedUndoBroker
    {
        /// <summary>
        /// Both GeneratedRowOp and GeneratedRouteBatchPresenceOp report this value as their
        /// IAlgebraicHints.AbelianClass, so the two operation kinds declare the same class to the
        /// undo engine.
        /// </summary>
        private const int AbelianClassTakeoffLandingGeneratedRow = 0;
        /// <summary>
        /// Soft bound on RouteRegistry.Snapshots. RegisterRouteSnapshots evicts only entries whose
        /// canonical snapshot is marked absent, so a grid with more than 4096 present generated
        /// rows keeps a registry above this bound.
        /// </summary>
        private const int MaxRegisteredSnapshotsPerGrid = 4096;
        /// <summary>
        /// Tolerance for Param1 to Param4 in StableRowIdentity comparisons; for example 15 and
        /// 15.0000000005 match, while 15 and 15.00001 do not.
        /// </summary>
        private const double StableParamTolerance = 1e-09;
        /// <summary>
        /// Tolerance in degrees for latitude and for the wrapped longitude distance; 30.12345670
        /// and 30.12345675 differ by 5e-8 and still match, while a difference of 2e-7 does not.
        /// </summary>
        private const double StableCoordinateTolerance = 1e-07;
        /// <summary>
        /// Altitude tolerance; 100 and 100.0008 match, 100 and 100.002 do not. The same value also
        /// decides whether a missing altitude matches a present one near zero.
        /// </summary>
        private const double StableAltitudeTolerance = 0.001;
        /// <summary>
        /// Grid armed by ArmDeferredSharedProjection. Being thread-static, each thread has its own
        /// copy, so only a TryConsumeDeferredSharedProjection call on the same thread that armed it
        /// can see the marker.
        /// </summary>
        [ThreadStatic]
        private static DataGridView _deferredProjectionGrid;

        /// <summary>
        /// Stopwatch timestamp taken when the marker was armed; zero means nothing is armed, and
        /// the consumer rejects any value at or below zero.
        /// </summary>
        [ThreadStatic]
        private static long _deferredProjectionTicks;

        /// <summary>
        /// Maximum age of an armed marker; a consume call more than 2000 ms after arming returns
        /// false.
        /// </summary>
        private const int DeferredProjectionLifetimeMs = 2000;

        /// <summary>
        /// Registers rows the caller has already inserted, so the method itself inserts nothing on
        /// the normal path. It returns true with no error when the list is null, empty or holds
        /// only null or new-row entries. It returns false with a user-facing message when the grid
        /// is unusable, when the rows cannot be bound one-to-one, when no undo engine is reachable,
        /// or when any later step throws. Each row becomes its own GeneratedRowOp, so undo removes
        /// generated points one at a time.
        /// </summary>
        internal static bool TryRecordGeneratedRows(DataGridView grid, IList<DataGridViewRow> generatedRows, string segment, string customerSegmentName, out string error)
        {
            using (global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.BeginOperation("TakeoffLandingUndo", "TryRecordGeneratedRows", "segment", segment, "customerSegmentName", customerSegmentName, "inputRows", generatedRows != null ? generatedRows.Count : 0))
            {
            error = null;
            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordMissionGridSnapshot("TakeoffLandingUndo", "BeforeRecordGeneratedRows", grid, "segment", segment, "customerSegmentName", customerSegmentName);
            if (grid == null || grid.IsDisposed)
            {
                error = "任务列表不可用。";
                return false;
            }

            if (generatedRows == null || generatedRows.Count == 0)
            {
                return true;
            }

            // One snapshot is taken per usable row. stepIndex is the 1-based position in the input
            // list, including skipped entries, so the fallback PointTag "P3" always refers to the
            // third input entry even if an earlier entry was null.
            List<RowSnapshot> snapshots = new List<RowSnapshot>(generatedRows.Count);
            for (int i = 0; i < generatedRows.Count; i++)
            {
                DataGridViewRow row = generatedRows[i];
                if (row == null || row.IsNewRow) continue;
                snapshots.Add(RowSnapshot.Capture(grid, row, segment, customerSegmentName, i + 1));
            }

            if (snapshots.Count == 0)
            {
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "TryRecordGeneratedRows.NoSnapshots", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Warn, "segment", segment);
                return true;
            }
            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "GeneratedRows.Captured", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info, "segment", segment, "count", snapshots.Count);

            // Neighbours are linked in the caller's list order before binding, so RouteOrdinal and
            // the previous/next pointers follow that order and not grid indexes.
            // ResolveRedoInsertIndex later depends on these links to put an undone row back
            // between its route neighbours.
            LinkRouteNeighbors(snapshots);
            string bindingFailure;
            // Every snapshot must resolve to its own live row before the undo engine is touched.
            // If two snapshots resolve to the same row, or one resolves to none, the method
            // returns before any op is applied or any registry entry is written.
            if (!TryBindDistinctPresentSnapshots(grid, snapshots, out bindingFailure))
            {
                error = "自动生成航点登记前校验失败。";
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "TryRecordGeneratedRows.PrevalidationFailed", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error, "segment", segment, "count", snapshots.Count, "reason", bindingFailure ?? "");
                return false;
            }
            // Binding may have moved RowRef to a different row than the one captured, so index,
            // anchors and identity are read again from the bound rows. They are the values later
            // undo/redo lookups will use.
            RefreshSnapshotPositionMetadata(snapshots);

            try
            {
                // EnsureAttached(false) and GetEngineDirect come from the plugin's gateway. A null
                // handle, broker or engine is reported as a failure with no ops applied.
                RotateWaypointsPlugin.UndoGateway.Handle gateway = RotateWaypointsPlugin.UndoGateway.EnsureAttached(false);
                QuantumUndoEngine<UnitState> engine = gateway != null && gateway.Broker != null ? gateway.Broker.GetEngineDirect() : null;
                if (engine == null)
                {
                    error = "无法接入撤回功能。";
                    return false;
                }

                global::RotateWaypointsPlugin1.CommercialUndoCoordinator.AbsorbMpNativeHistoryOwnedByQuantum("TakeoffLanding:" + segment + ":before-register");
                UnitState state = default(UnitState);
                // The engine's projection callback is saved and cleared while the ops are applied,
                // so the engine has no callback to invoke per registered row. The finally below
                // puts it back even if an Apply throws partway through the loop.
                Action previousOnProject = engine.OnProject;
                engine.OnProject = null;
                try
                {
                    for (int i = 0; i < snapshots.Count; i++)
                    {
                        RowSnapshot snapshot = snapshots[i];
                        // The third argument makes the first Apply of this op only confirm that
                        // the row is present, reinserting it only if it is missing. Later Applies
                        // driven by undo and redo then remove and insert normally.
                        GeneratedRowOp op = new GeneratedRowOp(snapshot, true, true);
                        engine.Apply(op, ref state);
                        // One coordinator step is recorded per row, labelled with the snapshot's
                        // customer label, in the same order as the ops were applied.
                        global::RotateWaypointsPlugin1.CommercialUndoCoordinator.RecordQuantumStep(snapshot.CustomerLabel);
                    }

                    // The registry entries and ownership tokens are written only after every op
                    // has applied without throwing. An exception in the loop skips this line and
                    // leaves the registry unchanged, although ops already applied stay on the
                    // engine.
                    RegisterRouteSnapshots(grid, snapshots);
                    RecordRegisteredRowsAudit(engine, segment, snapshots.Count);
                    global::RotateWaypointsPlugin1.CommercialUndoCoordinator.RecordStackAudit("TakeoffLandingGeneratedRowsRegistered:" + segment);
                }
                finally
                {
                    engine.OnProject = previousOnProject;
                }

                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordMissionGridSnapshot("TakeoffLandingUndo", "AfterRecordGeneratedRows", grid, "segment", segment, "count", snapshots.Count);
                // After the engine callback is restored and the grid is logged, deferred history
                // absorption is queued with the current mission fingerprint. It stops by itself if
                // the mission changes before the timer runs.
                ScheduleQuantumOwnedNativeHistoryAbsorption(grid, segment, snapshots.Count);
                return true;
            }
            catch (Exception ex)
            {
                error = "无法接入撤回功能。";
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("TakeoffLandingUndo", "TryRecordGeneratedRows.Exception", ex, "segment", segment, "customerSegmentName", customerSegmentName);
                return false;
            }
            }
        }

        internal static void ConfigureMode2TakeoffSlopeProjection(DataGridView grid, double homeLat, double homeLng, double requestedSlopePercent)
        {
            ConfigureMode2SlopeProjection(grid, true, homeLat, homeLng, requestedSlopePercent);
        }

        internal static void ConfigureMode2LandingSlopeProjection(DataGridView grid, double homeLat, double homeLng, double requestedSlopePercent)
        {
            ConfigureMode2SlopeProjection(grid, false, homeLat, homeLng, requestedSlopePercent);
        }

        private static void ConfigureMode2SlopeProjection(DataGridView grid, bool isTakeoff, double homeLat, double homeLng, double requestedSlopePercent)
        {
        }

        internal static void ClearMode2TakeoffSlopeProjection(DataGridView grid)
        {
            ClearMode2SlopeProjection(grid, true);
        }

        internal static void ClearMode2LandingSlopeProjection(DataGridView grid)
        {
            ClearMode2SlopeProjection(grid, false);
        }

        private static void ClearMode2SlopeProjection(DataGridView grid, bool isTakeoff)
        {
        }

        /// <summary>
        /// Deletes only rows this broker can attribute to the segment: rows carrying a live
        /// ownership token for it, and rows reached through its registered snapshots. The whole
        /// route is removed by one GeneratedRouteBatchPresenceOp, so a single undo restores it.
        /// deleted stays false and the result is true when no such row exists. A failed binding
        /// check or a throwing Apply returns false with a user-facing message.
        /// </summary>
        internal static bool TryDeleteRegisteredGeneratedSegment(DataGridView grid, string segment, string customerSegmentName, out bool deleted, out string error)
        {
            deleted = false;
            error = null;
            using (global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.BeginOperation("TakeoffLandingUndo", "DeleteRoute.RemoveRegistered", "segment", segment, "customerSegmentName", customerSegmentName))
            {
                if (grid == null || grid.IsDisposed)
                {
                    error = "任务列表不可用。";
                    return false;
                }

                // Unlike replacement, rows that merely carry a matching Tag Segment are not
                // collected here; a row must hold a live token or be found from a registered
                // snapshot.
                List<DataGridViewRow> rows = CollectPresentRegisteredGeneratedRows(grid, segment);
                if (rows.Count == 0)
                {
                    return true;
                }

                List<RowSnapshot> snapshots = new List<RowSnapshot>(rows.Count);
                for (int i = 0; i < rows.Count; i++)
                {
                    DataGridViewRow row = rows[i];
                    if (row == null || row.IsNewRow) continue;
                    // CaptureReplacementSnapshot links each new snapshot to the existing
                    // registered entry through RegistrySource, so presence changes made by the
                    // batch op reach the canonical snapshot that ownership lookups read. A blank
                    // customer name falls back to a fixed default name.
                    snapshots.Add(CaptureReplacementSnapshot(grid, row, segment, string.IsNullOrWhiteSpace(customerSegmentName) ? "自动生成航线" : customerSegmentName, i + 1));
                }
                if (snapshots.Count == 0)
                {
                    return true;
                }
                // Rows are collected in grid order already, but snapshots are sorted again by
                // captured InsertIndex. That way the neighbour links, and the RouteOrdinal used by
                // EnsureBatchPresent, follow the visible order when undo reinserts the route.
                snapshots.Sort(delegate (RowSnapshot left, RowSnapshot right) { return left.InsertIndex.CompareTo(right.InsertIndex); });
                LinkRouteNeighbors(snapshots);
                string deleteBindingFailure;
                if (!TryBindDistinctPresentSnapshots(grid, snapshots, out deleteBindingFailure))
                {
                    error = "插件生成航线状态不完整，已停止删除。";
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "DeleteRoute.PrevalidationFailed", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error, "segment", segment, "rows", snapshots.Count, "reason", deleteBindingFailure ?? "");
                    return false;
                }
                RefreshSnapshotPositionMetadata(snapshots);

                try
                {
                    RotateWaypointsPlugin.UndoGateway.Handle gateway = RotateWaypointsPlugin.UndoGateway.EnsureAttached(false);
                    QuantumUndoEngine<UnitState> engine = gateway != null && gateway.Broker != null ? gateway.Broker.GetEngineDirect() : null;
                    if (engine == null)
                    {
                        error = "无法接入撤回功能。";
                        return false;
                    }

                    // The snapshots are registered before Apply runs, so the batch removal and any
                    // later undo reinsertion find them in the registry with ownership tokens
                    // already in place.
                    RegisterRouteSnapshots(grid, snapshots);

                    UnitState state = default(UnitState);
                    string label = "删除" + (string.IsNullOrWhiteSpace(customerSegmentName) ? "自动生成航线" : customerSegmentName);
                    // ensurePresent false means the first Apply removes the rows. The engine
                    // obtains the reinserting direction through Inverse when the user undoes.
                    GeneratedRouteBatchPresenceOp op = new GeneratedRouteBatchPresenceOp(snapshots, false, label);
                    // A failed batch Apply throws InvalidOperationException. The catch below turns
                    // it into a false result with deleted still false, after the batch's own
                    // rollback has run.
                    engine.Apply(op, ref state);
                    global::RotateWaypointsPlugin1.CommercialUndoCoordinator.AbsorbMpNativeHistoryOwnedByQuantum("TakeoffLandingDelete:" + segment + ":before-record");
                    global::RotateWaypointsPlugin1.CommercialUndoCoordinator.RecordQuantumStep(op.Label);
                    global::RotateWaypointsPlugin1.CommercialUndoCoordinator.RecordStackAudit("TakeoffLandingRouteDeleted:" + segment);
                    deleted = true;
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordMissionGridSnapshot("TakeoffLandingUndo", "AfterDeleteRegisteredRoute", grid, "segment", segment, "removedRows", snapshots.Count);
                    return true;
                }
                catch (Exception ex)
                {
                    error = "无法安全删除插件生成航线。";
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("TakeoffLandingUndo", "DeleteRoute.RemoveRegistered.Exception", ex, "segment", segment, "rows", snapshots.Count);
                    return false;
                }
            }
        }

        /// <summary>
        /// Removes the previous route of a segment before a new one is generated, as its own undo
        /// step. Unlike TryDeleteRegisteredGeneratedSegment, rows are collected by their Tag
        /// Segment marker as well as through registered snapshots, so rows tagged for the segment
        /// but never registered are removed too. removed stays false and the result is true when
        /// nothing matches.
        /// </summary>
        internal static bool TryRemoveGeneratedSegmentForReplacement(DataGridView grid, string segment, string customerSegmentName, out bool removed, out string error)
        {
            removed = false;
            error = null;
            using (global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.BeginOperation("TakeoffLandingUndo", "ReplaceRoute.RemoveExisting", "segment", segment, "customerSegmentName", customerSegmentName))
            {
                if (grid == null || grid.IsDisposed)
                {
                    error = "任务列表不可用。";
                    return false;
                }

                // Any row whose Tag exposes a Segment equal to this segment is collected, whether
                // or not it holds an ownership token.
                List<DataGridViewRow> rows = CollectPresentGeneratedRows(grid, segment);
                if (rows.Count == 0)
                {
                    return true;
                }

                List<RowSnapshot> snapshots = new List<RowSnapshot>(rows.Count);
                for (int i = 0; i < rows.Count; i++)
                {
                    DataGridViewRow row = rows[i];
                    if (row == null || row.IsNewRow) continue;
                    snapshots.Add(CaptureReplacementSnapshot(grid, row, segment, string.IsNullOrWhiteSpace(customerSegmentName) ? "旧自动生成航线" : customerSegmentName, i + 1));
                }
                if (snapshots.Count == 0)
                {
                    return true;
                }
                snapshots.Sort(delegate (RowSnapshot left, RowSnapshot right) { return left.InsertIndex.CompareTo(right.InsertIndex); });
                LinkRouteNeighbors(snapshots);
                string replacementBindingFailure;
                if (!TryBindDistinctPresentSnapshots(grid, snapshots, out replacementBindingFailure))
                {
                    error = "上一轮自动生成航线状态不完整，已停止替换。";
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "ReplaceRoute.PrevalidationFailed", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error, "segment", segment, "rows", snapshots.Count, "reason", replacementBindingFailure ?? "");
                    return false;
                }
                RefreshSnapshotPositionMetadata(snapshots);

                try
                {
                    RotateWaypointsPlugin.UndoGateway.Handle gateway = RotateWaypointsPlugin.UndoGateway.EnsureAttached(false);
                    QuantumUndoEngine<UnitState> engine = gateway != null && gateway.Broker != null ? gateway.Broker.GetEngineDirect() : null;
                    if (engine == null)
                    {
                        error = "无法接入撤回功能。";
                        return false;
                    }

                    RegisterRouteSnapshots(grid, snapshots);

                    UnitState state = default(UnitState);
                    // Same batch shape as deletion; only the label and default name differ, so
                    // undo restores the old route as one step.
                    GeneratedRouteBatchPresenceOp op = new GeneratedRouteBatchPresenceOp(
                        snapshots,
                        false,
                        "替换前移除" + (string.IsNullOrWhiteSpace(customerSegmentName) ? "旧自动生成航线" : customerSegmentName));
                    engine.Apply(op, ref state);
                    global::RotateWaypointsPlugin1.CommercialUndoCoordinator.AbsorbMpNativeHistoryOwnedByQuantum("TakeoffLandingReplace:" + segment + ":before-record");
                    global::RotateWaypointsPlugin1.CommercialUndoCoordinator.RecordQuantumStep(op.Label);
                    global::RotateWaypointsPlugin1.CommercialUndoCoordinator.RecordStackAudit("TakeoffLandingRouteReplacementRemoved:" + segment);
                    removed = true;
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordMissionGridSnapshot("TakeoffLandingUndo", "AfterReplaceRouteRemoval", grid, "segment", segment, "removedRows", snapshots.Count);
                    return true;
                }
                catch (Exception ex)
                {
                    error = "无法安全移除上一轮自动生成航线。";
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("TakeoffLandingUndo", "ReplaceRoute.RemoveExisting.Exception", ex, "segment", segment, "rows", snapshots.Count);
                    return false;
                }
            }
        }
        /// <summary>
        /// Writes a trace record of the engine's top undo and redo labels after registration. The
        /// undo peek depth is registeredCount + 2, clamped to 1..16: 5 rows peek 7 labels, 20 rows
        /// peek 16. Exceptions are logged and swallowed, so the audit cannot change the
        /// registration's result.
        /// </summary>
        private static void RecordRegisteredRowsAudit(QuantumUndoEngine<UnitState> engine, string segment, int registeredCount)
        {
            try
            {
                string[] undoLabels = engine != null ? engine.PeekUndoLabels(Math.Min(16, Math.Max(1, registeredCount + 2))) : new string[0];
                string[] redoLabels = engine != null ? engine.PeekRedoLabels(16) : new string[0];
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "RegisteredRows.Audit", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Trace, "segment", segment, "registeredCount", registeredCount, "canUndoQuantum", undoLabels != null && undoLabels.Length > 0, "canRedoQuantum", redoLabels != null && redoLabels.Length > 0, "topUndoLabels", JoinLabels(undoLabels), "topRedoLabels", JoinLabels(redoLabels));
            }
            catch (Exception ex)
            {
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("TakeoffLandingUndo", "RegisteredRows.Audit.Exception", ex, "segment", segment, "registeredCount", registeredCount);
            }
        }

        /// <summary>
        /// Returns an empty string for null or empty input and for any join failure; otherwise the
        /// labels are joined with " | ".
        /// </summary>
        private static string JoinLabels(string[] labels)
        {
            if (labels == null || labels.Length == 0) return "";
            try { return string.Join(" | ", labels); }
            catch { return ""; }
        }
        /// <summary>
        /// Removes rows directly from the grid, without the undo engine or the registry. Rows that
        /// are null, belong to another grid, or are the new-row placeholder are skipped, and
        /// per-row failures are swallowed, so the call removes whatever it can and never throws for
        /// a bad row.
        /// </summary>
        internal static void RemoveRowsBestEffort(DataGridView grid, IList<DataGridViewRow> rows)
        {
            using (global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.BeginOperation("TakeoffLandingUndo", "RemoveRowsBestEffort", "rows", rows != null ? rows.Count : 0))
            {
            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordMissionGridSnapshot("TakeoffLandingUndo", "BeforeRemoveRowsBestEffort", grid, "rows", rows != null ? rows.Count : 0);
            if (grid == null || grid.IsDisposed || rows == null || rows.Count == 0)
            {
                return;
            }

            List<int> indexes = new List<int>(rows.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                try
                {
                    DataGridViewRow row = rows[i];
                    if (row != null && object.ReferenceEquals(row.DataGridView, grid) && !row.IsNewRow)
                    {
                        indexes.Add(row.Index);
                    }
                }
                catch
                {
                }
            }

            if (indexes.Count == 0)
            {
                return;
            }

            // Indexes are sorted ascending and removed from the highest down, so each removal
            // cannot shift the index of a row still waiting. For example, indexes [2, 5, 7] are
            // removed in the order 7, 5, 2.
            indexes.Sort();
            IDisposable batch = null;
            try
            {
                batch = MissionGridAdapter.__FastCache.BeginBatch(grid);
                for (int i = indexes.Count - 1; i >= 0; i--)
                {
                    int idx = indexes[i];
                    try
                    {
                        // Each index is checked again against the current row count and the
                        // placeholder row immediately before removal.
                        if (idx >= 0 && idx < grid.Rows.Count && !grid.Rows[idx].IsNewRow)
                        {
                            grid.Rows.RemoveAt(idx);
                            // The row before the removed one is marked dirty, clamped to row 0
                            // when row 0 itself was removed.
                            MarkDirtySafe(grid, Math.Max(0, idx - 1));
                        }
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                try { if (batch != null) batch.Dispose(); }
                catch { }
            }
            // The UI commit starts from the row before the lowest removed index, with no snapshot,
            // so the queued refresh keeps any snapshot an earlier request left pending.
            CommitGeneratedRouteUi(grid, null, indexes.Count > 0 ? Math.Max(0, indexes[0] - 1) : 0);
            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordMissionGridSnapshot("TakeoffLandingUndo", "AfterRemoveRowsBestEffort", grid, "removed", indexes.Count);
            }
        }

        /// <summary>
        /// Returns null when the fast-cache batch cannot start. Callers then mutate without a batch
        /// and dispose only a non-null result.
        /// </summary>
        private static IDisposable BeginMutationBatch(DataGridView grid)
        {
            try { return MissionGridAdapter.__FastCache.BeginBatch(grid); }
            catch { return null; }
        }

        /// <summary>
        /// Dirty marking is best effort; an exception from the fast cache is swallowed so it never
        /// aborts the mutation that triggered it.
        /// </summary>
        private static void MarkDirtySafe(DataGridView grid, int row)
        {
            try { MissionGridAdapter.__FastCache.MarkDirty(grid, row); }
            catch { }
        }

        /// <summary>
        /// Overwrites any earlier armed grid and time, so only the most recent arming on this
        /// thread can be consumed.
        /// </summary>
        private static void ArmDeferredSharedProjection(DataGridView grid)
        {
            _deferredProjectionGrid = grid;
            _deferredProjectionTicks = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// One-shot check. Both fields are cleared before anything is compared, so a second call
        /// returns false even for the same grid. It returns true only for the same grid reference,
        /// armed on this thread, within 2000 ms: armed and consumed 1500 ms later gives true, 2500
        /// ms later gives false.
        /// </summary>
        internal static bool TryConsumeDeferredSharedProjection(DataGridView grid)
        {
            DataGridView armedGrid = _deferredProjectionGrid;
            long armedTicks = _deferredProjectionTicks;
            _deferredProjectionGrid = null;
            _deferredProjectionTicks = 0;
            if (grid == null || !object.ReferenceEquals(grid, armedGrid) || armedTicks <= 0) return false;
            // Converts the timestamp delta to milliseconds with Stopwatch.Frequency; with a
            // frequency of 10,000,000 ticks per second, a delta of 15,000,000 ticks is 1500 ms.
            double ageMs = (Stopwatch.GetTimestamp() - armedTicks) * 1000.0 / Stopwatch.Frequency;
            if (ageMs < 0 || ageMs > DeferredProjectionLifetimeMs) return false;
            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                "TakeoffLandingUndo",
                "Projection.DeferredToNativeStyleRefreshV48",
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info,
                "ageMs", ageMs.ToString("F3", CultureInfo.InvariantCulture));
            return true;
        }

        private static void CommitGeneratedRouteUi(DataGridView grid, RowSnapshot snapshot)
        {
            CommitGeneratedRouteUi(grid, snapshot, snapshot != null ? snapshot.InsertIndex : 0, false);
        }

        private static void CommitGeneratedRouteUi(DataGridView grid, RowSnapshot snapshot, int changedRow)
        {
            CommitGeneratedRouteUi(grid, snapshot, changedRow, false);
        }

        /// <summary>
        /// Pushes pending edits out at three levels (the cell editor, the grid commit, and the
        /// CurrencyManager of a data-bound grid), each guarded on its own so one failure does not
        /// skip the next. It then marks changedRow dirty, clamped to at least 0, optionally arms
        /// the deferred projection marker, and queues the coalesced route refresh.
        /// </summary>
        private static void CommitGeneratedRouteUi(DataGridView grid, RowSnapshot snapshot, int changedRow, bool deferSharedProjection)
        {
            if (grid == null || grid.IsDisposed)
            {
                return;
            }

            try { grid.EndEdit(); }
            catch { }
            try { grid.CommitEdit(DataGridViewDataErrorContexts.Commit); }
            catch { }
            try
            {
                if (grid.DataSource != null && grid.BindingContext != null)
                {
                    CurrencyManager manager = grid.BindingContext[grid.DataSource] as CurrencyManager;
                    if (manager != null) manager.EndCurrentEdit();
                }
            }
            catch { }

            MarkDirtySafe(grid, Math.Max(0, changedRow));
            // The undo and redo ops pass true here. Arming lets a
            // TryConsumeDeferredSharedProjection call on this thread, for this grid, within 2 s,
            // learn that this change's projection goes through the queued refresh.
            if (deferSharedProjection)
            {
                ArmDeferredSharedProjection(grid);
            }
            ScheduleGeneratedRouteRefresh(grid, snapshot);
        }

        /// <summary>
        /// Coalesces refresh requests per grid. Queued ensures at most one delegate is pending, and
        /// Dirty, set by every request, makes a running refresh loop again. For example, three
        /// requests arriving before the delegate runs produce one BeginInvoke and one refresh using
        /// the latest non-null snapshot. A fourth request arriving during that refresh produces a
        /// second pass inside the same delegate.
        /// </summary>
        private static void ScheduleGeneratedRouteRefresh(DataGridView grid, RowSnapshot snapshot)
        {
            if (grid == null || grid.IsDisposed)
            {
                return;
            }

            // GetValue creates the per-grid state on first use; the table holds it only as long as
            // the grid is alive.
            RefreshState state = RefreshStates.GetValue(grid, delegate (DataGridView ignored)
            {
                return new RefreshState();
            });

            bool shouldQueue = false;
            lock (state.Sync)
            {
                // A null snapshot does not erase one an earlier request left pending; it only
                // marks the state dirty.
                state.LatestSnapshot = snapshot ?? state.LatestSnapshot;
                state.Dirty = true;
                if (!state.Queued)
                {
                    state.Queued = true;
                    shouldQueue = true;
                }
            }

            if (!shouldQueue)
            {
                return;
            }

            MethodInvoker refresh = delegate ()
            {
                try
                {
                    // Each pass clears Dirty under the lock before refreshing, so a request that
                    // arrives during PerformGeneratedRouteRefresh sets it again and forces another
                    // pass with that request's snapshot.
                    while (true)
                    {
                        RowSnapshot refreshSnapshot;
                        lock (state.Sync)
                        {
                            refreshSnapshot = state.LatestSnapshot;
                            state.Dirty = false;
                        }

                        PerformGeneratedRouteRefresh(grid, refreshSnapshot);

                        lock (state.Sync)
                        {
                            // The loop exits, and Queued is released, only when no request arrived
                            // during the pass. LatestSnapshot is cleared at the same moment so a
                            // later burst starts without a stale snapshot.
                            if (!state.Dirty)
                            {
                                state.Queued = false;
                                state.LatestSnapshot = null;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    bool retry;
                    RowSnapshot retrySnapshot;
                    lock (state.Sync)
                    {
                        retry = state.Dirty;
                        retrySnapshot = state.LatestSnapshot;
                        state.Queued = false;
                        if (!retry)
                        {
                            state.LatestSnapshot = null;
                        }
                    }
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("TakeoffLandingUndo", "Projection.Queue.Exception", ex, "retry", retry);
                    if (retry)
                    {
                        ScheduleGeneratedRouteRefresh(grid, retrySnapshot);
                    }
                }
            };

            try
            {
                // With a window handle, the refresh is posted to the grid's UI thread and runs
                // later. Without one, it runs synchronously on the calling thread before this
                // method returns.
                if (grid.IsHandleCreated)
                {
                    grid.BeginInvoke(refresh);
                }
                else
                {
                    refresh();
                }
            }
            catch
            {
                try { refresh(); }
                catch
                {
                    lock (state.Sync)
                    {
                        state.Queued = false;
                        state.Dirty = false;
                        state.LatestSnapshot = null;
                    }
                }
            }
        }

        
        /// <summary>
        /// Runs one refresh pass. It releases the fast-cache batch without projection, rewrites the
        /// KML (through the quick-add-off path when a virtual takeoff A row is involved), reapplies
        /// registered Tag markers, logs the timings, and then schedules history absorption for the
        /// snapshot's segment. Each stage swallows its own exceptions so logging and later stages
        /// still run.
        /// </summary>
        private static void PerformGeneratedRouteRefresh(DataGridView grid, RowSnapshot snapshot)
        {
            if (grid == null || grid.IsDisposed)
            {
                return;
            }

            FlightPlanner planner = FlightPlanner.instance;
            Stopwatch totalWatch = Stopwatch.StartNew();
            long releaseMs = 0;
            long kmlMs = 0;
            try
            {
                Stopwatch releaseWatch = Stopwatch.StartNew();
                MissionGridAdapter.__FastCache.ReleaseBatchWithoutProjection(grid);
                releaseWatch.Stop();
                releaseMs = releaseWatch.ElapsedMilliseconds;
            }
            catch { }

            // The virtual-takeoff path is taken when any row is found as AUTO_TAKEOFF point A, or
            // when the snapshot that triggered this pass belongs to AUTO_TAKEOFF, whatever its
            // point tag.
            bool hasVirtualTakeoffA = ContainsVirtualTakeoffA(grid)
                || (snapshot != null && string.Equals(snapshot.Segment, "AUTO_TAKEOFF", StringComparison.Ordinal));
            try
            {
                Stopwatch kmlWatch = Stopwatch.StartNew();
                if (hasVirtualTakeoffA)
                {
                    WriteKmlWithVirtualTakeoffProtection(grid, planner);
                }
                else if (planner != null)
                {
                    planner.writeKML();
                }
                // Markers are rebound after the KML write inside the same try, so a write that
                // throws also skips rebinding for this pass.
                RebindRegisteredGeneratedMarkers(grid);
                kmlWatch.Stop();
                kmlMs = kmlWatch.ElapsedMilliseconds;
            }
            catch { }
            totalWatch.Stop();
            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                "TakeoffLandingUndo",
                "Projection.NativeStyleRefreshV48",
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Trace,
                "segment", snapshot != null ? snapshot.Segment : "",
                "pointTag", snapshot != null ? snapshot.PointTag : "",
                "releaseBatchMs", releaseMs,
                "writeKmlMs", kmlMs,
                "totalMs", totalWatch.ElapsedMilliseconds);
            // A pass without a snapshot, such as one queued by RemoveRowsBestEffort, does not
            // schedule absorption. Otherwise the current count of real rows goes into the absorb
            // label.
            if (snapshot != null)
            {
                ScheduleQuantumOwnedNativeHistoryAbsorption(grid, snapshot.Segment, CountRealRows(grid));
            }
        }

        /// <summary>
        /// True when CollectVirtualTakeoffRows finds at least one row, by Tag marker or through a
        /// registered AUTO_TAKEOFF/A snapshot.
        /// </summary>
        private static bool ContainsVirtualTakeoffA(DataGridView grid)
        {
            return CollectVirtualTakeoffRows(grid).Count > 0;
        }

        private static int GetLastRealRowIndex(DataGridView grid)
        {
            if (grid == null)
            {
                return -1;
            }
            try
            {
                for (int i = grid.Rows.Count - 1; i >= 0; i--)
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row != null && !row.IsNewRow)
                    {
                        return i;
                    }
                }
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// Calls the planner's native writeKML with quickadd forced off and restores the previous
        /// quickadd value in finally, even when the write throws. The virtual rows are only counted
        /// for the log: a row is counted as invalid when its lat or lng cannot be read or is not
        /// within 1e-12 of zero. When either coordinate column cannot be found, no row is checked
        /// and the invalid count stays 0.
        /// </summary>
        private static void WriteKmlWithVirtualTakeoffProtection(DataGridView grid, FlightPlanner planner)
        {
            if (planner == null || grid == null || grid.IsDisposed)
            {
                return;
            }

            List<VirtualTakeoffRowToken> virtualRows = CollectVirtualTakeoffRows(grid);
            int latColumn = FindColumnIndex(grid, "lat", "latitude", "纬度");
            int lngColumn = FindColumnIndex(grid, "lng", "lon", "long", "longitude", "经度");
            int invalidVirtualRows = 0;
            if (latColumn >= 0 && lngColumn >= 0)
            {
                for (int i = 0; i < virtualRows.Count; i++)
                {
                    DataGridViewRow row = virtualRows[i].Row;
                    if (row == null || row.IsNewRow) continue;
                    double lat;
                    double lng;
                    // Example: a virtual A row at 0, 0 is not counted; one at 31.2, 121.5, or one
                    // with an empty latitude cell, is counted as invalid.
                    if (!TryReadCoreDouble(row, latColumn, out lat) ||
                        !TryReadCoreDouble(row, lngColumn, out lng) ||
                        Math.Abs(lat) > 1e-12 ||
                        Math.Abs(lng) > 1e-12)
                    {
                        invalidVirtualRows++;
                    }
                }
            }

            // The native KML writer is used unchanged; quick-add is switched off
            // for the duration of the call and restored afterwards.
            bool oldQuickAdd = planner.quickadd;
            bool succeeded = false;
            try
            {
                planner.quickadd = false;
                planner.writeKML();
                succeeded = true;
            }
            catch (Exception ex)
            {
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("TakeoffLandingUndo", "VirtualA.NativeWriteKmlFailed", ex, "virtualRows", virtualRows.Count, "invalidVirtualRows", invalidVirtualRows);
            }
            finally
            {
                try { planner.quickadd = oldQuickAdd; } catch { }
            }

            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                "TakeoffLandingUndo",
                "VirtualA.NativeWriteKmlCompleted",
                succeeded ? global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info : global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error,
                "virtualRows", virtualRows.Count,
                "invalidVirtualRows", invalidVirtualRows,
                "writeKmlSucceeded", succeeded,
                "reference", "MissionPlannerNativePredecessorChain");
        }

        /// <summary>
        /// Collects the virtual takeoff rows in two passes. First come rows whose Tag marker reads
        /// AUTO_TAKEOFF/A. Then come registered AUTO_TAKEOFF/A snapshots, located by FindRow or,
        /// failing that, by a row matching their identity apart from coordinates whose coordinates
        /// are 0, 0 or home. The HashSet keeps any row from appearing twice, and an exception in
        /// the first pass ends that pass silently without skipping the second.
        /// </summary>
        private static List<VirtualTakeoffRowToken> CollectVirtualTakeoffRows(DataGridView grid)
        {
            List<VirtualTakeoffRowToken> tokens = new List<VirtualTakeoffRowToken>();
            if (grid == null || grid.IsDisposed)
            {
                return tokens;
            }

            HashSet<DataGridViewRow> added = new HashSet<DataGridViewRow>();
            try
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow) continue;
                    string segment = ReadMarkerText(row.Tag, "Segment");
                    string pointTag = ReadMarkerText(row.Tag, "PointTag");
                    if (string.Equals(segment, "AUTO_TAKEOFF", StringComparison.Ordinal) &&
                        string.Equals(pointTag, "A", StringComparison.Ordinal))
                    {
                        added.Add(row);
                        tokens.Add(new VirtualTakeoffRowToken
                        {
                            Row = row,
                            OriginalIndex = row.Index,
                            TagObject = row.Tag,
                            Identity = StableRowIdentity.Capture(grid, row)
                        });
                    }
                }
            }
            catch { }

            List<RowSnapshot> snapshots = GetRegisteredSnapshots(grid, "AUTO_TAKEOFF");
            for (int i = 0; i < snapshots.Count; i++)
            {
                RowSnapshot snapshot = snapshots[i];
                if (!IsVirtualTakeoffSnapshot(snapshot)) continue;
                int idx = FindRow(grid, snapshot, false);
                if (idx < 0)
                {
                    double homeLat;
                    double homeLng;
                    // Home is read only for snapshots that FindRow could not place, because the
                    // projection fallback is the only consumer.
                    bool hasHome = TryReadHome(out homeLat, out homeLng);
                    idx = FindVirtualTakeoffProjectionCandidate(grid, snapshot, hasHome, homeLat, homeLng);
                }
                if (idx < 0 || idx >= grid.Rows.Count) continue;
                DataGridViewRow row = grid.Rows[idx];
                if (row == null || row.IsNewRow || added.Contains(row)) continue;
                added.Add(row);
                tokens.Add(new VirtualTakeoffRowToken
                {
                    Row = row,
                    OriginalIndex = idx,
                    TagObject = snapshot.TagObject,
                    Identity = snapshot.StableIdentity,
                    Snapshot = snapshot
                });
            }

            return tokens;
        }

        private static DataGridViewRow ResolveVirtualTakeoffRowAfterProjection(
            DataGridView grid,
            VirtualTakeoffRowToken token,
            bool hasHome,
            double homeLat,
            double homeLng)
        {
            if (grid == null || token == null)
            {
                return null;
            }
            try
            {
                if (token.Row != null &&
                    object.ReferenceEquals(token.Row.DataGridView, grid) &&
                    !token.Row.IsNewRow)
                {
                    return token.Row;
                }
            }
            catch { }

            try
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow) continue;
                    string segment = ReadMarkerText(row.Tag, "Segment");
                    string pointTag = ReadMarkerText(row.Tag, "PointTag");
                    if (string.Equals(segment, "AUTO_TAKEOFF", StringComparison.Ordinal) &&
                        string.Equals(pointTag, "A", StringComparison.Ordinal))
                    {
                        return row;
                    }
                }
            }
            catch { }

            RowSnapshot snapshot = token.Snapshot;
            if (snapshot != null)
            {
                int snapshotIdx = FindVirtualTakeoffProjectionCandidate(grid, snapshot, hasHome, homeLat, homeLng);
                if (snapshotIdx >= 0 && snapshotIdx < grid.Rows.Count)
                {
                    return grid.Rows[snapshotIdx];
                }
            }

            StableRowIdentity identity = token.Identity;
            if (identity == null)
            {
                return null;
            }
            List<int> candidates = new List<int>();
            try
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow) continue;
                    if (!identity.MatchesIgnoringCoordinates(grid, row)) continue;
                    if (!CoordinatesLookLikeVirtualProjection(grid, row, hasHome, homeLat, homeLng)) continue;
                    candidates.Add(i);
                }
            }
            catch { }

            int resolved = SelectUniqueNearestCandidate(candidates, token.OriginalIndex);
            if (resolved < 0 || resolved >= grid.Rows.Count) return null;
            return grid.Rows[resolved];
        }

        /// <summary>
        /// Looks for the row a registered virtual takeoff snapshot now occupies when marker and
        /// full identity no longer match. Candidates lie before the snapshot's after-anchor (when
        /// one is found), match its identity ignoring lat/lng, and sit at 0, 0 or at home. The row
        /// directly above the anchor wins if it is a candidate; otherwise the unique nearest to
        /// InsertIndex wins. Example: anchor at 4 with candidates [1, 3] gives 3. No anchor,
        /// candidates [2, 6] and InsertIndex 4 tie, giving -1.
        /// </summary>
        private static int FindVirtualTakeoffProjectionCandidate(DataGridView grid, RowSnapshot snapshot, bool hasHome, double homeLat, double homeLng)
        {
            if (grid == null || snapshot == null || snapshot.StableIdentity == null) return -1;
            List<int> candidates = new List<int>();
            int anchorIdx = FindAnchorRow(grid, snapshot.AfterAnchor, false);
            try
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow) continue;
                    if (anchorIdx >= 0 && i >= anchorIdx) continue;
                    if (!snapshot.StableIdentity.MatchesIgnoringCoordinates(grid, row)) continue;
                    if (!CoordinatesLookLikeVirtualProjection(grid, row, hasHome, homeLat, homeLng)) continue;
                    candidates.Add(i);
                }
            }
            catch { }
            if (anchorIdx > 0 && candidates.Contains(anchorIdx - 1)) return anchorIdx - 1;
            return SelectUniqueNearestCandidate(candidates, snapshot.InsertIndex);
        }

        /// <summary>
        /// True when both coordinates parse and are both within 1e-12 of zero, or when home is
        /// known and the row's latitude is within 1e-7 of home latitude and its longitude, measured
        /// with wrap-around, is within 1e-7 of home longitude. A missing column or unparsable cell
        /// gives false.
        /// </summary>
        private static bool CoordinatesLookLikeVirtualProjection(DataGridView grid, DataGridViewRow row, bool hasHome, double homeLat, double homeLng)
        {
            int latIdx = FindColumnIndex(grid, "lat", "latitude", "纬度");
            int lngIdx = FindColumnIndex(grid, "lng", "lon", "long", "longitude", "经度");
            double lat;
            double lng;
            if (!TryReadCoreDouble(row, latIdx, out lat) || !TryReadCoreDouble(row, lngIdx, out lng))
                return false;
            if (Math.Abs(lat) <= 1e-12 && Math.Abs(lng) <= 1e-12)
                return true;
            return hasHome &&
                   Math.Abs(lat - homeLat) <= StableCoordinateTolerance &&
                   LongitudeDistanceDegrees(lng, homeLng) <= StableCoordinateTolerance;
        }

        private static void ResetVirtualTakeoffDerivedValues(DataGridView grid, DataGridViewRow row)
        {
            if (grid == null || row == null) return;
            string[][] headerGroups = new string[][]
            {
                new string[] { "slope", "坡度" },
                new string[] { "dist", "distance", "距离", "距" },
                new string[] { "bearing", "az", "azimuth", "heading", "dir", "方位", "方向", "方向角", "方" },
                new string[] { "angle", "角度", "夹角", "航向" }
            };
            for (int g = 0; g < headerGroups.Length; g++)
            {
                int idx = FindColumnIndex(grid, headerGroups[g]);
                if (idx >= 0 && idx < row.Cells.Count)
                {
                    try { row.Cells[idx].Value = 0.0; }
                    catch { try { row.Cells[idx].Value = "0"; } catch { } }
                }
            }
        }

        private static bool VirtualTakeoffDerivedValuesAreClean(DataGridView grid, DataGridViewRow row)
        {
            if (grid == null || row == null) return false;
            string[][] headerGroups = new string[][]
            {
                new string[] { "slope", "坡度" },
                new string[] { "dist", "distance", "距离", "距" },
                new string[] { "bearing", "az", "azimuth", "heading", "dir", "方位", "方向", "方向角", "方" },
                new string[] { "angle", "角度", "夹角", "航向" }
            };
            for (int g = 0; g < headerGroups.Length; g++)
            {
                int idx = FindColumnIndex(grid, headerGroups[g]);
                if (idx < 0 || idx >= row.Cells.Count) continue;
                object value = row.Cells[idx].Value;
                if (value == null) return false;
                double parsed;
                string text = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim().Replace('，', '.').Replace(',', '.');
                if (!double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ||
                    double.IsNaN(parsed) || double.IsInfinity(parsed) ||
                    Math.Abs(parsed) > StableParamTolerance)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Prefers the planned home and falls back to the vehicle's reported home. It returns false
        /// with 0, 0 when there is no connection state, neither location passes IsValidLatLng, or
        /// reading throws. IsValidLatLng accepts 0, 0, so a zero location counts as a valid home
        /// here.
        /// </summary>
        private static bool TryReadHome(out double lat, out double lng)
        {
            lat = 0;
            lng = 0;
            try
            {
                CurrentState cs = MainV2.comPort != null && MainV2.comPort.MAV != null ? MainV2.comPort.MAV.cs : null;
                if (cs == null)
                {
                    return false;
                }
                if (IsValidLatLng(cs.PlannedHomeLocation.Lat, cs.PlannedHomeLocation.Lng))
                {
                    lat = cs.PlannedHomeLocation.Lat;
                    lng = cs.PlannedHomeLocation.Lng;
                    return true;
                }
                if (IsValidLatLng(cs.HomeLocation.Lat, cs.HomeLocation.Lng))
                {
                    lat = cs.HomeLocation.Lat;
                    lng = cs.HomeLocation.Lng;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Rejects NaN and infinities and requires latitude in [-90, 90] and longitude in [-180,
        /// 180], inclusive at both ends.
        /// </summary>
        private static bool IsValidLatLng(double lat, double lng)
        {
            return !double.IsNaN(lat) && !double.IsInfinity(lat) &&
                   !double.IsNaN(lng) && !double.IsInfinity(lng) &&
                   lat >= -90 && lat <= 90 && lng >= -180 && lng <= 180;
        }

        /// <summary>
        /// Returns the first column, in grid order, whose trimmed Name, HeaderText or
        /// DataPropertyName equals any of the names, ignoring case. Column order takes priority
        /// over the order of names: if column 3's header is "Latitude" and column 5 is named "lat",
        /// a lookup for ("lat", "latitude") returns 3. It returns -1 when nothing matches or when
        /// reading the columns throws.
        /// </summary>
        private static int FindColumnIndex(DataGridView grid, params string[] names)
        {
            if (grid == null || names == null)
            {
                return -1;
            }
            try
            {
                for (int i = 0; i < grid.Columns.Count; i++)
                {
                    DataGridViewColumn column = grid.Columns[i];
                    if (column == null) continue;
                    string columnName = (column.Name ?? "").Trim();
                    string headerText = (column.HeaderText ?? "").Trim();
                    string propertyName = (column.DataPropertyName ?? "").Trim();
                    for (int n = 0; n < names.Length; n++)
                    {
                        string expected = names[n];
                        if (string.Equals(columnName, expected, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(headerText, expected, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(propertyName, expected, StringComparison.OrdinalIgnoreCase))
                        {
                            return i;
                        }
                    }
                }
            }
            catch
            {
            }
            return -1;
        }

        // Captures weak identities of surviving plugin-owned generated rows before
        // a native mission rebuild. It does not modify the mission.
        internal static object CaptureOwnershipBeforeNativeMissionRebuild(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed)
            {
                return null;
            }
            try { EnsureLiveOwnershipTracking(grid); } catch { }

            NativeMissionOwnershipCapture capture = new NativeMissionOwnershipCapture();
            // Ordinal counts only real rows, so entry positions line up with the newRows list the
            // restore side builds the same way.
            int ordinal = 0;
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                DataGridViewRow row = null;
                try { row = grid.Rows[i]; } catch { row = null; }
                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                GeneratedRowOwnershipToken token;
                // The token is looked up first in the row-keyed weak table. Only if that fails is
                // the registry searched for a snapshot whose RowRef is this exact row, which also
                // binds the found token to the row.
                if (!TryGetLiveOwnershipToken(row, null, out token))
                {
                    // Fall back only to an exact registered row reference match.
                    TryGetOwnershipTokenByExactRegisteredPointer(grid, row, out token);
                }
                if (token != null)
                {
                    capture.GeneratedCount++;
                    try
                    {
                        RowSnapshot snapshot = token.CanonicalSnapshot;
                        if (snapshot != null)
                        {
                            RefreshSnapshotLiveIdentity(snapshot, grid, row);
                        }
                    }
                    catch { }
                }

                // Identity is captured for every row, owned or not. Unowned rows with an exact
                // identity later act as fixed points around which owned rows are aligned and
                // checked.
                StableRowIdentity identity = null;
                try { identity = StableRowIdentity.Capture(grid, row); }
                catch { }
                capture.Rows.Add(new NativeMissionOwnershipEntry
                {
                    Ordinal = ordinal++,
                    Identity = identity,
                    Token = token
                });
            }

            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                "TakeoffLandingUndo",
                "NativeMissionRebuild.Capture",
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Trace,
                "rows", capture.Rows.Count,
                "generated", capture.GeneratedCount);
            return capture.GeneratedCount > 0 ? capture : null;
        }

        // Companion to CaptureOwnershipBeforeNativeMissionRebuild(). After the
        // native rebuild, match each surviving ownership token to a new row
        // through a monotonic alignment of captured stable identities.
        internal static void RestoreOwnershipAfterNativeMissionRebuild(DataGridView grid, object opaqueCapture)
        {
            NativeMissionOwnershipCapture capture = opaqueCapture as NativeMissionOwnershipCapture;
            if (capture == null || capture.GeneratedCount <= 0 || grid == null || grid.IsDisposed)
            {
                return;
            }

            try { EnsureLiveOwnershipTracking(grid); } catch { }

            List<DataGridViewRow> newRows = new List<DataGridViewRow>();
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                DataGridViewRow row = null;
                try { row = grid.Rows[i]; } catch { row = null; }
                if (row != null && !row.IsNewRow)
                {
                    newRows.Add(row);
                }
            }

            int[] oldToNew;
            bool[] oldIdentityMatch;
            BuildNativeMissionRebuildAlignment(capture.Rows, grid, newRows, out oldToNew, out oldIdentityMatch);

            int rebound = 0;
            int rejected = 0;
            HashSet<Guid> consumedTokenIds = new HashSet<Guid>();
            // Before any rebinding, RowRef is cleared on every captured canonical snapshot whose
            // row is no longer in this grid, including detached rows whose DataGridView is null.
            // Later lookups then cannot return a row the rebuild removed.
            for (int oldIndex = 0; oldIndex < capture.Rows.Count; oldIndex++)
            {
                GeneratedRowOwnershipToken token = capture.Rows[oldIndex].Token;
                if (token == null || token.CanonicalSnapshot == null)
                {
                    continue;
                }
                RowSnapshot snapshot = token.CanonicalSnapshot;
                try
                {
                    if (snapshot.RowRef != null && !object.ReferenceEquals(snapshot.RowRef.DataGridView, grid))
                    {
                        snapshot.RowRef = null;
                    }
                }
                catch
                {
                    snapshot.RowRef = null;
                }
            }
            for (int oldIndex = 0; oldIndex < capture.Rows.Count; oldIndex++)
            {
                NativeMissionOwnershipEntry oldEntry = capture.Rows[oldIndex];
                if (oldEntry == null || oldEntry.Token == null)
                {
                    continue;
                }

                // Each ownership token is rebound at most once.
                if (!consumedTokenIds.Add(oldEntry.Token.Id))
                {
                    continue;
                }

                // -1 means the alignment treated this old row as deleted, with no new row paired
                // to it.
                int newIndex = oldToNew != null && oldIndex < oldToNew.Length ? oldToNew[oldIndex] : -1;
                if (newIndex < 0 || newIndex >= newRows.Count)
                {
                    rejected++;
                    continue;
                }
                if (!IsTrustedNativeRebuildTokenMapping(
                        capture.Rows,
                        grid,
                        newRows,
                        oldToNew,
                        oldIdentityMatch,
                        oldIndex,
                        newIndex))
                {
                    rejected++;
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "NativeMissionRebuild.MappingRejected", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Warn,
                        "segment", oldEntry.Token.Segment ?? "", "pointTag", oldEntry.Token.PointTag ?? "", "oldOrdinal", oldEntry.Ordinal, "newOrdinal", newIndex,
                        "oldRows", capture.Rows.Count, "newRows", newRows.Count);
                    continue;
                }

                DataGridViewRow newRow = newRows[newIndex];
                RowSnapshot snapshot = oldEntry.Token.CanonicalSnapshot;
                if (snapshot == null)
                {
                    rejected++;
                    continue;
                }

                try
                {
                    // Reassert the captured marker object on the rebound row.
                    if (snapshot.TagObject != null)
                    {
                        newRow.Tag = snapshot.TagObject;
                    }
                }
                catch { }
                // Sets RowRef, InsertIndex and identity along the snapshot's RegistrySource chain
                // and binds the token to the new row, unless the new row already holds a different
                // token; in that case only the conflict is logged.
                RefreshSnapshotLiveIdentity(snapshot, grid, newRow);
                SetSnapshotPresence(snapshot, true);
                rebound++;
            }

            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                "TakeoffLandingUndo",
                "NativeMissionRebuild.Restore",
                rejected > 0
                    ? global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Warn
                    : global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Trace,
                "capturedGenerated", capture.GeneratedCount,
                "rebound", rebound,
                "rejected", rejected,
                "oldRows", capture.Rows.Count,
                "newRows", newRows.Count);
        }

        /// <summary>
        /// Scans the registry newest-first for a present snapshot whose own RowRef, or whose
        /// canonical snapshot's RowRef, is this exact row object. The first hit gets a token
        /// ensured on its canonical snapshot and bound to the row while the registry lock is still
        /// held.
        /// </summary>
        private static bool TryGetOwnershipTokenByExactRegisteredPointer(DataGridView grid, DataGridViewRow row, out GeneratedRowOwnershipToken token)
        {
            token = null;
            if (grid == null || row == null || row.IsNewRow)
            {
                return false;
            }
            RouteRegistry registry;
            if (!RouteRegistries.TryGetValue(grid, out registry) || registry == null)
            {
                return false;
            }
            lock (registry.Sync)
            {
                for (int i = registry.Snapshots.Count - 1; i >= 0; i--)
                {
                    RowSnapshot snapshot = registry.Snapshots[i];
                    if (snapshot == null || !IsSnapshotPresent(snapshot)) continue;
                    RowSnapshot canonical = ResolveCanonicalRegistrySource(snapshot);
                    bool sameReference = false;
                    try
                    {
                        sameReference = object.ReferenceEquals(snapshot.RowRef, row) ||
                                        (canonical != null && object.ReferenceEquals(canonical.RowRef, row));
                    }
                    catch { }
                    if (!sameReference) continue;
                    token = EnsureOwnershipToken(canonical ?? snapshot);
                    if (token != null)
                    {
                        try { BindOwnershipTokenToRow(canonical ?? snapshot, row); } catch { }
                        return true;
                    }
                }
            }
            token = null;
            return false;
        }

        /// <summary>
        /// Computes a weighted edit-distance alignment between captured old entries and new rows.
        /// Deleting an old row or inserting a new one costs 1, and pairing costs depend on whether
        /// identities match and whether the old row was owned. Only two rows of costs are kept, but
        /// the full (old+1) by (new+1) byte table of decisions is kept for the backtrack: 1 pairs
        /// the rows, 2 deletes the old row, 3 inserts the new one. oldToNew gets -1 for unpaired
        /// old rows, and exactIdentity records whether each pairing is an identity match.
        /// </summary>
        private static void BuildNativeMissionRebuildAlignment(
            IList<NativeMissionOwnershipEntry> oldRows,
            DataGridView grid,
            IList<DataGridViewRow> newRows,
            out int[] oldToNew,
            out bool[] exactIdentity)
        {
            int oldCount = oldRows != null ? oldRows.Count : 0;
            int newCount = newRows != null ? newRows.Count : 0;
            oldToNew = new int[oldCount];
            exactIdentity = new bool[oldCount];
            for (int r = 0; r < oldCount; r++)
            {
                oldToNew[r] = -1;
            }
            if (oldCount <= 0 || newCount <= 0)
            {
                return;
            }

            byte[,] decisions = new byte[oldCount + 1, newCount + 1];
            double[] previous = new double[newCount + 1];
            double[] current = new double[newCount + 1];
            for (int j = 1; j <= newCount; j++)
            {
                // Row 0 of the table: reaching new column j with no old rows consumed costs j
                // insertions, and every step is recorded as an insertion.
                previous[j] = j * 1.0;
                decisions[0, j] = 3;
            }

            for (int i = 1; i <= oldCount; i++)
            {
                // Column 0 for each old row: i deletions, recorded as deletions, so the backtrack
                // can walk down the left edge.
                current[0] = i * 1.0;
                decisions[i, 0] = 2;
                NativeMissionOwnershipEntry oldEntry = oldRows[i - 1];
                for (int j = 1; j <= newCount; j++)
                {
                    bool identity = false;
                    try
                    {
                        identity = oldEntry != null && oldEntry.Identity != null && oldEntry.Identity.Matches(grid, newRows[j - 1]);
                    }
                    catch { identity = false; }

                    double substitutionCost;
                    // Worked costs, with d the distance between positions: an identity match costs
                    // 0 at d 0 and 0.001 at d 2. An owned row without a match costs 0.35 at d 0
                    // and 0.41 at d 4, which stays below the 2.0 of delete plus insert until d
                    // reaches about 110. An unowned row without a match costs 2.25 at d 0, above
                    // that 2.0, so it is paired only when the surrounding cells leave no cheaper
                    // path.
                    if (identity)
                    {
                        // Strongly prefer the aligned diagonal. The tiny index
                        // penalty keeps any equal-cost exact matches stable and
                        // monotonic without changing the resulting row order.
                        substitutionCost = 0.0005 * Math.Abs((i - 1) - (j - 1));
                    }
                    else if (oldEntry != null && oldEntry.Token != null)
                    {
                        // A surviving ownership token whose canonical identity
                        // has been mutated should still be paired with its
                        // neighbouring row in native order, rather than
                        // being treated as a deletion plus insertion.
                        substitutionCost = 0.35 + 0.015 * Math.Abs((i - 1) - (j - 1));
                    }
                    else
                    {
                        // A native synthetic row replacing a non-owned old row.
                        // Treat it as an insertion when that is cheaper than
                        // manufacturing an improbable long-distance match.
                        substitutionCost = 2.25 + 0.02 * Math.Abs((i - 1) - (j - 1));
                    }

                    double diagonal = previous[j - 1] + substitutionCost;
                    // On equal cost, deleting an old row is preferred over
                    // inserting a new one.
                    double deleteOld = previous[j] + 1.0;
                    double insertNew = current[j - 1] + 1.0;
                    // Ties are broken in the order pairing, then deleting the old row, then
                    // inserting the new row, because the comparisons use <= in that order.
                    if (diagonal <= deleteOld && diagonal <= insertNew)
                    {
                        current[j] = diagonal;
                        decisions[i, j] = 1;
                    }
                    else if (deleteOld <= insertNew)
                    {
                        current[j] = deleteOld;
                        decisions[i, j] = 2;
                    }
                    else
                    {
                        current[j] = insertNew;
                        decisions[i, j] = 3;
                    }
                }

                double[] swap = previous;
                previous = current;
                current = swap;
            }

            // The backtrack walks from the bottom-right cell following the recorded decisions; on
            // the top or left edge it is forced to insert or delete. Example: old [A unowned, T
            // owned but edited] against new [A, T'], where A's identity matches: both cells choose
            // pairing (costs 0 and 0.35), so A maps to 0 and T to 1, with exactIdentity true for A
            // and false for T.
            int loopOld = oldCount;
            int loopNew = newCount;
            while (loopOld > 0 || loopNew > 0)
            {
                byte decision = decisions[loopOld, loopNew];
                if (loopOld > 0 && loopNew > 0 && decision == 1)
                {
                    int oldIndex = loopOld - 1;
                    int newIndex = loopNew - 1;
                    oldToNew[oldIndex] = newIndex;
                    try
                    {
                        NativeMissionOwnershipEntry e = oldRows[oldIndex];
                        // Whether the pairing is an exact identity match is evaluated again here
                        // rather than stored during the fill, because only the final path's pairs
                        // need it.
                        exactIdentity[oldIndex] = e != null && e.Identity != null && e.Identity.Matches(grid, newRows[newIndex]);
                    }
                    catch { exactIdentity[oldIndex] = false; }
                    loopOld--;
                    loopNew--;
                }
                else if (loopOld > 0 && (decision == 2 || loopNew == 0))
                {
                    loopOld--;
                }
                else if (loopNew > 0)
                {
                    loopNew--;
                }
                else
                {
                    break;
                }
            }
        }

        // Trust the per-row monotonic alignment, but fail closed in a locally
        // ambiguous region. A multi-row insertion can create an interval where a
        // row appears purely by array position; in that case a later exact
        // identity in the same interval is evidence that the position-only token
        // was merely shifted or overwritten.
        private static bool IsTrustedNativeRebuildTokenMapping(
            IList<NativeMissionOwnershipEntry> oldRows,
            DataGridView grid,
            IList<DataGridViewRow> newRows,
            int[] oldToNew,
            bool[] exactIdentity,
            int oldIndex,
            int newIndex)
        {
            // Checks one proposed pairing of an owned old row to a new row. Null inputs and
            // out-of-range indexes are rejected before anything else.
            if (oldRows == null || newRows == null || oldToNew == null || exactIdentity == null)
            {
                return false;
            }
            if (oldIndex < 0 || oldIndex >= oldRows.Count || newIndex < 0 || newIndex >= newRows.Count)
            {
                return false;
            }

            // A position-only predecessor must not displace unrelated command-compatible rows.
            for (int onlyOriginal = 0; onlyOriginal < oldRows.Count; onlyOriginal++)
            {
                NativeMissionOwnershipEntry predecessor = oldRows[onlyOriginal];
                if (predecessor == null || predecessor.Token != null || predecessor.Identity == null) continue;
                try
                {
                    // If any captured unowned row has an identity matching the candidate new row,
                    // that new row is taken to continue the unowned row, and the token is rejected
                    // wherever the alignment placed either one. This check runs before the
                    // exact-identity shortcut, so it also overrides an exact match of the owned
                    // row.
                    if (predecessor.Identity.Matches(grid, newRows[newIndex])) return false;
                }
                catch { }
            }

            // An identity match on the aligned pair is accepted once no unowned row claims the
            // target.
            if (oldIndex < exactIdentity.Length && exactIdentity[oldIndex])
            {
                return true;
            }

            // With unchanged surviving row counts, index-preserving native
            // regeneration is the ordinary unambiguous case.
            if (oldRows.Count == newRows.Count && oldIndex == newIndex)
            {
                // With equal row counts and an unchanged position, the pairing is accepted even
                // though the owned row's identity changed.
                return true;
            }

            // Nearest unowned old row above this one that was paired by exact identity; it serves
            // as the lower fixed point. Owned rows and unpaired rows are skipped.
            int lowerOld = -1;
            int lowerNew = -1;
            for (int i = oldIndex - 1; i >= 0; i--)
            {
                if (oldRows[i] == null || oldRows[i].Token != null) continue;
                int n = i < oldToNew.Length ? oldToNew[i] : -1;
                bool exact = i < exactIdentity.Length && exactIdentity[i];
                if (n >= 0 && exact)
                {
                    lowerOld = i;
                    lowerNew = n;
                    break;
                }
            }

            int upperOld = -1;
            int upperNew = -1;
            // Nearest unowned exact-matched old row below this one, serving as the upper fixed
            // point.
            for (int i = oldIndex + 1; i < oldRows.Count; i++)
            {
                if (oldRows[i] == null || oldRows[i].Token != null) continue;
                int n = i < oldToNew.Length ? oldToNew[i] : -1;
                bool exact = i < exactIdentity.Length && exactIdentity[i];
                if (n >= 0 && exact)
                {
                    upperOld = i;
                    upperNew = n;
                    break;
                }
            }

            if (lowerOld >= 0 && upperOld >= 0)
            {
                // With fixed points on both sides, the new index must lie strictly between their
                // new indexes. Example: lower pair old 2 to new 2, upper pair old 6 to new 9,
                // proposed new 5 is accepted, while new 9 or 10 is rejected.
                return lowerNew < newIndex && newIndex < upperNew;
            }
            if (lowerOld >= 0)
            {
                int oldForward = oldIndex - lowerOld;
                int newForward = newIndex - lowerNew;
                // With only a lower fixed point, the offset from it may differ by at most 2.
                // Example: lower pair old 3 to new 3 and token old 5: new 6 is accepted
                // (difference 1), new 8 is rejected (difference 3).
                return newIndex > lowerNew && Math.Abs(oldForward - newForward) <= 2;
            }
            if (upperOld >= 0)
            {
                int oldForward = upperOld - oldIndex;
                int newForward = upperNew - newIndex;
                // Mirror rule when only an upper fixed point exists: the new index must lie before
                // it, and the distances to it may differ by at most 2.
                return newIndex < upperNew && Math.Abs(oldForward - newForward) <= 2;
            }
            // Without any exact-matched unowned row on either side, a position-only pairing is
            // rejected.
            return false;
        }

        /// <summary>
        /// Keeps one token per canonical chain. It reuses the canonical snapshot's token, else the
        /// snapshot's own, else it creates one carrying segment, point tag and the canonical
        /// snapshot; a new token gets a fresh Guid Id. The token is written back to both snapshots,
        /// so later lookups starting from either one reach the same object.
        /// </summary>
        private static GeneratedRowOwnershipToken EnsureOwnershipToken(RowSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return null;
            }

            RowSnapshot canonical = ResolveCanonicalRegistrySource(snapshot) ?? snapshot;
            GeneratedRowOwnershipToken token =
                canonical.OwnershipToken ??
                snapshot.OwnershipToken;

            if (token == null)
            {
                token = new GeneratedRowOwnershipToken
                {
                    Segment = canonical.Segment ?? snapshot.Segment ?? "",
                    PointTag = canonical.PointTag ?? snapshot.PointTag ?? "",
                    CanonicalSnapshot = canonical
                };
            }
            else if (token.CanonicalSnapshot == null)
            {
                token.CanonicalSnapshot = canonical;
            }

            canonical.OwnershipToken = token;
            snapshot.OwnershipToken = token;
            return token;
        }

        /// <summary>
        /// A null or empty segment accepts a token of any segment. Otherwise the token's Segment
        /// must match exactly, case-sensitively, treating null as empty. A lookup that throws
        /// reports no token.
        /// </summary>
        private static bool TryGetLiveOwnershipToken(DataGridViewRow row, string segment, out GeneratedRowOwnershipToken token)
        {
            token = null;
            if (row == null || row.IsNewRow)
            {
                return false;
            }

            try
            {
                if (!GeneratedRowOwnershipTokens.TryGetValue(row, out token) || token == null)
                {
                    return false;
                }

                return string.IsNullOrEmpty(segment) ||
                       string.Equals(token.Segment ?? "", segment ?? "", StringComparison.Ordinal);
            }
            catch
            {
                token = null;
                return false;
            }
        }

        /// <summary>
        /// True only when the row is already bound to a token different from the snapshot's.
        /// Calling it creates the requested token through EnsureOwnershipToken as a side effect,
        /// even when there is no conflict.
        /// </summary>
        private static bool TryGetConflictingOwnershipToken(RowSnapshot snapshot, DataGridViewRow row, out GeneratedRowOwnershipToken existing, out GeneratedRowOwnershipToken requested)
        {
            existing = null;
            requested = null;
            if (snapshot == null || row == null || row.IsNewRow)
            {
                return false;
            }

            requested = EnsureOwnershipToken(snapshot);
            if (requested == null)
            {
                return false;
            }

            try
            {
                if (!GeneratedRowOwnershipTokens.TryGetValue(row, out existing) || existing == null)
                {
                    return false;
                }

                return !object.ReferenceEquals(existing, requested);
            }
            catch
            {
                existing = null;
                return false;
            }
        }

        /// <summary>
        /// Counts conflicts per pair of requested token and existing token Id, under the requested
        /// token's lock. The first occurrence of a pair is logged at Warn and repeats at Trace, and
        /// each record carries the running pair count.
        /// </summary>
        private static void RecordLiveOwnershipTokenConflict(
            RowSnapshot snapshot,
            DataGridViewRow row,
            GeneratedRowOwnershipToken existing,
            GeneratedRowOwnershipToken requested,
            string context,
            bool staleRebindPrevented)
        {
            if (snapshot == null || row == null || requested == null)
            {
                return;
            }

            int pairCount = 1;
            if (existing != null)
            {
                lock (requested.ConflictTelemetrySync)
                {
                    int previous;
                    requested.ConflictTelemetryCounts.TryGetValue(existing.Id, out previous);
                    pairCount = previous + 1;
                    requested.ConflictTelemetryCounts[existing.Id] = pairCount;
                }
            }

            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                "TakeoffLandingUndo",
                "LiveOwnership.TokenConflict",
                pairCount == 1
                    ? global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Warn
                    : global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Trace,
                "segment", snapshot.Segment ?? "",
                "pointTag", snapshot.PointTag ?? "",
                "rowIndex", row.Index,
                "existingToken", existing != null ? existing.Id.ToString("N") : "",
                "requestedToken", requested.Id.ToString("N"),
                "existingSegment", existing != null ? existing.Segment ?? "" : "",
                "existingPointTag", existing != null ? existing.PointTag ?? "" : "",
                "context", context ?? "",
                "pairConflictCount", pairCount,
                "duplicateConflict", pairCount > 1,
                "staleRebindPrevented", staleRebindPrevented,
                "conflictPolicy", "preserve-existing-live-owner");
        }

        /// <summary>
        /// The first binding of a row wins. A row that already holds a token keeps it, and a
        /// different token is only logged as a conflict, never substituted. The TryGetValue check
        /// comes first because ConditionalWeakTable.Add throws on an existing key.
        /// </summary>
        private static void BindOwnershipTokenToRow(RowSnapshot snapshot, DataGridViewRow row)
        {
            if (snapshot == null || row == null || row.IsNewRow)
            {
                return;
            }

            GeneratedRowOwnershipToken token = EnsureOwnershipToken(snapshot);
            if (token == null)
            {
                return;
            }

            try
            {
                GeneratedRowOwnershipToken existing;
                if (GeneratedRowOwnershipTokens.TryGetValue(row, out existing))
                {
                    if (!object.ReferenceEquals(existing, token))
                    {
                        RecordLiveOwnershipTokenConflict(snapshot, row, existing, token, "BindOwnershipTokenToRow", false);
                    }
                    return;
                }

                GeneratedRowOwnershipTokens.Add(row, token);
            }
            catch { }
        }

        /// <summary>
        /// Subscribes the three grid handlers at most once per grid. Attached is set under the lock
        /// before subscribing, so a second caller returns early instead of adding duplicate
        /// handlers, and it is reset only if subscribing throws.
        /// </summary>
        private static void EnsureLiveOwnershipTracking(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed)
            {
                return;
            }

            LiveOwnershipTrackingState state = LiveOwnershipTrackingStates.GetValue(grid, delegate (DataGridView ignored)
            {
                return new LiveOwnershipTrackingState();
            });

            lock (state.Sync)
            {
                if (state.Attached)
                {
                    return;
                }
                state.Attached = true;
            }

            try
            {
                grid.CellValueChanged += RegisteredGeneratedGridCellValueChanged;
                grid.RowsAdded += RegisteredGeneratedGridRowsAdded;
                grid.RowsRemoved += RegisteredGeneratedGridRowsRemoved;
            }
            catch
            {
                lock (state.Sync)
                {
                    state.Attached = false;
                }
            }
        }

        /// <summary>
        /// An edited cell refreshes ownership for that one row only, and only if some present
        /// registry snapshot references that exact row.
        /// </summary>
        private static void RegisteredGeneratedGridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid == null || grid.IsDisposed || e == null || e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count)
            {
                return;
            }

            try
            {
                DataGridViewRow row = grid.Rows[e.RowIndex];
                RefreshRegisteredOwnershipFromLiveRow(grid, row);
            }
            catch { }
        }

        /// <summary>
        /// Row additions and removals shift indexes for many rows at once, so they queue one full
        /// refresh instead of per-row work.
        /// </summary>
        private static void RegisteredGeneratedGridRowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            ScheduleLiveOwnershipRefresh(sender as DataGridView);
        }

        private static void RegisteredGeneratedGridRowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            ScheduleLiveOwnershipRefresh(sender as DataGridView);
        }

        /// <summary>
        /// RefreshPending collapses bursts of row events into one queued refresh per grid. The flag
        /// is cleared at the start of the delegate, before refreshing, so events raised by the
        /// refresh itself can queue a new pass.
        /// </summary>
        private static void ScheduleLiveOwnershipRefresh(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed)
            {
                return;
            }

            LiveOwnershipTrackingState state = LiveOwnershipTrackingStates.GetValue(grid, delegate (DataGridView ignored)
            {
                return new LiveOwnershipTrackingState();
            });

            lock (state.Sync)
            {
                if (state.RefreshPending)
                {
                    return;
                }
                state.RefreshPending = true;
            }

            MethodInvoker refresh = delegate ()
            {
                lock (state.Sync)
                {
                    state.RefreshPending = false;
                }
                RefreshAllRegisteredLiveOwnership(grid);
            };

            try
            {
                if (grid.IsHandleCreated)
                {
                    grid.BeginInvoke(refresh);
                }
                else
                {
                    refresh();
                }
            }
            catch
            {
                // If posting fails, the pending flag is released and the refresh runs inline, with
                // its own failures swallowed.
                lock (state.Sync)
                {
                    state.RefreshPending = false;
                }
                try { RefreshAllRegisteredLiveOwnership(grid); }
                catch { }
            }
        }

        /// <summary>
        /// For each present canonical registry entry, the row is its RowRef when that row is still
        /// in this grid; otherwise FindRow without the value-only fallback is used. The snapshot
        /// chain's RowRef, InsertIndex and identity are then refreshed, so later lookups compare
        /// against current cell values.
        /// </summary>
        private static void RefreshAllRegisteredLiveOwnership(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed)
            {
                return;
            }

            List<RowSnapshot> snapshots = GetRegisteredSnapshots(grid, null);
            for (int i = 0; i < snapshots.Count; i++)
            {
                RowSnapshot snapshot = snapshots[i];
                if (snapshot == null)
                {
                    continue;
                }

                DataGridViewRow row = null;
                try
                {
                    if (snapshot.RowRef != null &&
                        object.ReferenceEquals(snapshot.RowRef.DataGridView, grid) &&
                        !snapshot.RowRef.IsNewRow)
                    {
                        row = snapshot.RowRef;
                    }
                }
                catch { }

                if (row == null)
                {
                    int idx = FindRow(grid, snapshot, false);
                    if (idx >= 0 && idx < grid.Rows.Count)
                    {
                        try { row = grid.Rows[idx]; }
                        catch { row = null; }
                    }
                }

                if (row != null)
                {
                    RefreshSnapshotLiveIdentity(snapshot, grid, row);
                }
            }
        }

        /// <summary>
        /// Newest-first scan for a present snapshot that references this exact row object, directly
        /// or through its canonical snapshot. The first hit is refreshed from the row's current
        /// values and true is returned; rows the registry does not reference give false.
        /// </summary>
        private static bool RefreshRegisteredOwnershipFromLiveRow(DataGridView grid, DataGridViewRow row)
        {
            if (grid == null || row == null || row.IsNewRow || !object.ReferenceEquals(row.DataGridView, grid))
            {
                return false;
            }

            RouteRegistry registry;
            if (!RouteRegistries.TryGetValue(grid, out registry))
            {
                return false;
            }

            lock (registry.Sync)
            {
                for (int i = registry.Snapshots.Count - 1; i >= 0; i--)
                {
                    RowSnapshot snapshot = registry.Snapshots[i];
                    if (snapshot == null || !IsSnapshotPresent(snapshot))
                    {
                        continue;
                    }

                    RowSnapshot canonical = ResolveCanonicalRegistrySource(snapshot);
                    bool sameReference = false;
                    try
                    {
                        sameReference = object.ReferenceEquals(snapshot.RowRef, row) ||
                                        (canonical != null && object.ReferenceEquals(canonical.RowRef, row));
                    }
                    catch { }
                    if (!sameReference)
                    {
                        continue;
                    }

                    RefreshSnapshotLiveIdentity(snapshot, grid, row);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Does nothing when the row is bound to a different token, keeping the existing owner.
        /// Otherwise it walks the snapshot and its RegistrySource chain, setting RowRef,
        /// InsertIndex and, when capture succeeds, StableIdentity on each member; the seen set
        /// stops a cyclic chain. It then binds the token and restores the captured Tag only if the
        /// row has no Tag at all.
        /// </summary>
        private static void RefreshSnapshotLiveIdentity(RowSnapshot snapshot, DataGridView grid, DataGridViewRow row)
        {
            if (snapshot == null || grid == null || row == null || row.IsNewRow)
            {
                return;
            }

            GeneratedRowOwnershipToken existingToken;
            GeneratedRowOwnershipToken requestedToken;
            if (TryGetConflictingOwnershipToken(snapshot, row, out existingToken, out requestedToken))
            {
                RecordLiveOwnershipTokenConflict(snapshot, row, existingToken, requestedToken, "RefreshSnapshotLiveIdentity.PreventStaleRebind", true);
                return;
            }

            StableRowIdentity identity = null;
            try { identity = StableRowIdentity.Capture(grid, row); }
            catch { }

            HashSet<RowSnapshot> seen = new HashSet<RowSnapshot>();
            for (RowSnapshot current = snapshot; current != null && seen.Add(current); current = current.RegistrySource)
            {
                current.RowRef = row;
                try { current.InsertIndex = row.Index; }
                catch { }
                if (identity != null)
                {
                    current.StableIdentity = identity;
                }
            }
            BindOwnershipTokenToRow(snapshot, row);
            try
            {
                if (snapshot.TagObject != null && row.Tag == null)
                {
                    row.Tag = snapshot.TagObject;
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds snapshots to the grid's registry, creating tokens, and keeps one entry per
        /// canonical chain, preferring the entry added most recently. While the list is over 4096
        /// it evicts absent entries from the oldest end. After releasing the lock it attaches live
        /// tracking and refreshes identity for every snapshot whose RowRef is still a real row of
        /// this grid.
        /// </summary>
        private static void RegisterRouteSnapshots(DataGridView grid, IList<RowSnapshot> snapshots)
        {
            if (grid == null || snapshots == null || snapshots.Count == 0)
            {
                return;
            }

            RouteRegistry registry = RouteRegistries.GetValue(grid, delegate (DataGridView ignored)
            {
                return new RouteRegistry();
            });
            lock (registry.Sync)
            {
                for (int i = 0; i < snapshots.Count; i++)
                {
                    RowSnapshot snapshot = snapshots[i];
                    if (snapshot != null)
                    {
                        EnsureOwnershipToken(snapshot);
                        if (!registry.Snapshots.Contains(snapshot))
                        {
                            registry.Snapshots.Add(snapshot);
                        }
                    }
                }

                HashSet<RowSnapshot> canonicalMembers = new HashSet<RowSnapshot>();
                // Dedupe runs from newest to oldest. Example: with [A, B] where B.RegistrySource
                // is A, B is seen first and claims canonical A, so A is removed and B stays. A
                // null entry or one without a canonical snapshot is also removed.
                for (int i = registry.Snapshots.Count - 1; i >= 0; i--)
                {
                    RowSnapshot candidate = registry.Snapshots[i];
                    RowSnapshot canonical = ResolveCanonicalRegistrySource(candidate);
                    if (candidate == null || canonical == null || !canonicalMembers.Add(canonical))
                    {
                        registry.Snapshots.RemoveAt(i);
                    }
                }

                // Keep a generous bound, but never evict a row that still exists
                // in the live mission. A bounded undo/redo chain must not strip
                // away ownership of rows that remain visible to the user.
                int evictableIndex = 0;
                // Eviction walks from the oldest end and skips present entries instead of stopping
                // at them, so present rows are never evicted even if that leaves the list above
                // the bound.
                while (registry.Snapshots.Count > MaxRegisteredSnapshotsPerGrid && evictableIndex < registry.Snapshots.Count)
                {
                    RowSnapshot candidate = registry.Snapshots[evictableIndex];
                    if (candidate == null || !IsSnapshotPresent(candidate))
                    {
                        registry.Snapshots.RemoveAt(evictableIndex);
                    }
                    else
                    {
                        evictableIndex++;
                    }
                }
            }

            EnsureLiveOwnershipTracking(grid);
            for (int i = 0; i < snapshots.Count; i++)
            {
                RowSnapshot registeredSnapshot = snapshots[i];
                if (registeredSnapshot == null) continue;
                DataGridViewRow registeredRow = null;
                try
                {
                    if (registeredSnapshot.RowRef != null &&
                        object.ReferenceEquals(registeredSnapshot.RowRef.DataGridView, grid) &&
                        !registeredSnapshot.RowRef.IsNewRow)
                    {
                        registeredRow = registeredSnapshot.RowRef;
                    }
                }
                catch { }
                if (registeredRow != null)
                {
                    RefreshSnapshotLiveIdentity(registeredSnapshot, grid, registeredRow);
                }
            }
        }

        /// <summary>
        /// Returns present registry entries newest-first, at most one per canonical chain, filtered
        /// by the entry's own Segment when a segment is given. A grid with no registry gives an
        /// empty list.
        /// </summary>
        private static List<RowSnapshot> GetRegisteredSnapshots(DataGridView grid, string segment)
        {
            List<RowSnapshot> results = new List<RowSnapshot>();
            if (grid == null)
            {
                return results;
            }

            RouteRegistry registry;
            if (!RouteRegistries.TryGetValue(grid, out registry))
            {
                return results;
            }

            lock (registry.Sync)
            {
                HashSet<RowSnapshot> added = new HashSet<RowSnapshot>();
                for (int i = registry.Snapshots.Count - 1; i >= 0; i--)
                {
                    RowSnapshot snapshot = registry.Snapshots[i];
                    RowSnapshot canonical = ResolveCanonicalRegistrySource(snapshot);
                    if (snapshot == null || canonical == null || !IsSnapshotPresent(snapshot) || !added.Add(canonical))
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(segment) && !string.Equals(snapshot.Segment, segment, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    results.Add(snapshot);
                }
            }

            return results;
        }

        /// <summary>
        /// Matches first by marker identity, then by FindRow resolving a registered snapshot to
        /// this exact row object. Both paths set the snapshot's RowRef, and the FindRow path also
        /// reapplies the captured Tag, so the query repairs markers as a side effect.
        /// </summary>
        internal static bool IsRegisteredGeneratedRow(DataGridView grid, DataGridViewRow row)
        {
            if (grid == null || row == null || row.IsNewRow || !object.ReferenceEquals(row.DataGridView, grid))
            {
                return false;
            }

            List<RowSnapshot> snapshots = GetRegisteredSnapshots(grid, null);
            for (int i = snapshots.Count - 1; i >= 0; i--)
            {
                RowSnapshot snapshot = snapshots[i];
                if (snapshot == null)
                {
                    continue;
                }

                if (MarkerIdentityMatches(row, snapshot))
                {
                    snapshot.RowRef = row;
                    return true;
                }

                int idx = FindRow(grid, snapshot, false);
                if (idx >= 0 && idx < grid.Rows.Count && object.ReferenceEquals(grid.Rows[idx], row))
                {
                    try
                    {
                        if (snapshot.TagObject != null)
                        {
                            row.Tag = snapshot.TagObject;
                        }
                    }
                    catch { }
                    snapshot.RowRef = row;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same two-step match as IsRegisteredGeneratedRow, but only against AUTO_TAKEOFF snapshots
        /// whose point tag is A.
        /// </summary>
        internal static bool IsRegisteredVirtualTakeoffRow(DataGridView grid, DataGridViewRow row)
        {
            if (grid == null || row == null || row.IsNewRow || !object.ReferenceEquals(row.DataGridView, grid))
            {
                return false;
            }

            List<RowSnapshot> snapshots = GetRegisteredSnapshots(grid, "AUTO_TAKEOFF");
            for (int i = snapshots.Count - 1; i >= 0; i--)
            {
                RowSnapshot snapshot = snapshots[i];
                if (!IsVirtualTakeoffSnapshot(snapshot))
                {
                    continue;
                }

                if (MarkerIdentityMatches(row, snapshot))
                {
                    snapshot.RowRef = row;
                    return true;
                }

                int idx = FindRow(grid, snapshot, false);
                if (idx >= 0 && idx < grid.Rows.Count && object.ReferenceEquals(grid.Rows[idx], row))
                {
                    try
                    {
                        if (snapshot.TagObject != null)
                        {
                            row.Tag = snapshot.TagObject;
                        }
                    }
                    catch { }
                    snapshot.RowRef = row;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a fresh snapshot of the row and then links it to existing ownership. A live token
        /// for this segment with a canonical snapshot supplies the Tag, point tag and label, sets
        /// RegistrySource to the chain's root, marks that root present and refreshes it from the
        /// row. Otherwise a registered snapshot of the segment that FindRow places on this exact
        /// row is linked in. With neither, the snapshot stays unlinked with its own captured
        /// values.
        /// </summary>
        private static RowSnapshot CaptureReplacementSnapshot(DataGridView grid, DataGridViewRow row, string segment, string customerSegmentName, int stepIndex)
        {
            RowSnapshot snapshot = RowSnapshot.Capture(grid, row, segment, customerSegmentName, stepIndex);
            GeneratedRowOwnershipToken liveToken;
            if (TryGetLiveOwnershipToken(row, segment, out liveToken) && liveToken != null)
            {
                RowSnapshot canonical = liveToken.CanonicalSnapshot;
                snapshot.OwnershipToken = liveToken;
                if (canonical != null)
                {
                    snapshot.TagObject = canonical.TagObject;
                    snapshot.PointTag = canonical.PointTag;
                    // The label is rebuilt from the given segment name and the canonical point
                    // tag, so a fallback tag such as "P2" from the capture is not shown.
                    snapshot.CustomerLabel = customerSegmentName + "航点 " + snapshot.PointTag;
                    snapshot.RegistrySource = ResolveCanonicalRegistrySource(canonical) ?? canonical;
                    SetSnapshotPresence(snapshot.RegistrySource, true);
                    RefreshSnapshotLiveIdentity(snapshot.RegistrySource, grid, row);
                    return snapshot;
                }
            }

            List<RowSnapshot> existing = GetRegisteredSnapshots(grid, segment);
            for (int i = existing.Count - 1; i >= 0; i--)
            {
                RowSnapshot old = existing[i];
                int existingIndex = FindRow(grid, old, false);
                if (existingIndex >= 0 && existingIndex < grid.Rows.Count && object.ReferenceEquals(grid.Rows[existingIndex], row))
                {
                    snapshot.TagObject = old.TagObject;
                    snapshot.PointTag = old.PointTag;
                    snapshot.CustomerLabel = customerSegmentName + "航点 " + snapshot.PointTag;
                    snapshot.RegistrySource = ResolveCanonicalRegistrySource(old);
                    snapshot.OwnershipToken = EnsureOwnershipToken(old);
                    break;
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Reapplies captured Tag objects to registered rows that FindRow can still place, newest
        /// entry first. Each row is claimed once, so when two entries resolve to the same row the
        /// newer entry's Tag is kept. Entries without a Tag object are skipped, and the count of
        /// rebound rows is returned.
        /// </summary>
        private static int RebindRegisteredGeneratedMarkers(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed)
            {
                return 0;
            }

            int bound = 0;
            HashSet<DataGridViewRow> claimed = new HashSet<DataGridViewRow>();
            List<RowSnapshot> snapshots = GetRegisteredSnapshots(grid, null);
            for (int i = snapshots.Count - 1; i >= 0; i--)
            {
                RowSnapshot snapshot = snapshots[i];
                if (snapshot == null || snapshot.TagObject == null)
                {
                    continue;
                }

                int idx = FindRow(grid, snapshot, false);
                if (idx < 0 || idx >= grid.Rows.Count)
                {
                    continue;
                }

                DataGridViewRow row = grid.Rows[idx];
                if (row == null || row.IsNewRow || claimed.Contains(row))
                {
                    continue;
                }

                try
                {
                    row.Tag = snapshot.TagObject;
                    snapshot.RowRef = row;
                    claimed.Add(row);
                    bound++;
                }
                catch { }
            }

            if (bound > 0)
            {
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "GeneratedMarkers.Rebound", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info, "rows", bound);
            }
            return bound;
        }

        /// <summary>
        /// Collects rows holding a live token for the segment, marking each token's canonical
        /// snapshot present and refreshing it, and then rows reached through registered snapshots
        /// of the segment, reapplying their Tags. Rows are deduplicated and returned in grid order.
        /// </summary>
        private static List<DataGridViewRow> CollectPresentRegisteredGeneratedRows(DataGridView grid, string segment)
        {
            List<DataGridViewRow> rows = new List<DataGridViewRow>();
            HashSet<DataGridViewRow> added = new HashSet<DataGridViewRow>();
            if (grid == null || grid.IsDisposed)
            {
                return rows;
            }

            try
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    DataGridViewRow row = grid.Rows[i];
                    GeneratedRowOwnershipToken liveToken;
                    if (row == null || row.IsNewRow || !TryGetLiveOwnershipToken(row, segment, out liveToken) || liveToken == null)
                    {
                        continue;
                    }
                    RowSnapshot snapshot = liveToken.CanonicalSnapshot;
                    if (snapshot != null)
                    {
                        SetSnapshotPresence(snapshot, true);
                        RefreshSnapshotLiveIdentity(snapshot, grid, row);
                    }
                    if (added.Add(row))
                    {
                        rows.Add(row);
                    }
                }
            }
            catch
            {
            }

            List<RowSnapshot> snapshots = GetRegisteredSnapshots(grid, segment);
            for (int i = 0; i < snapshots.Count; i++)
            {
                RowSnapshot snapshot = snapshots[i];
                if (snapshot == null)
                {
                    continue;
                }
                int idx = FindRow(grid, snapshot, false);
                if (idx < 0 || idx >= grid.Rows.Count)
                {
                    continue;
                }
                DataGridViewRow row = grid.Rows[idx];
                if (row == null || row.IsNewRow || !added.Add(row))
                {
                    continue;
                }
                RefreshSnapshotLiveIdentity(snapshot, grid, row);
                try
                {
                    if (snapshot.TagObject != null)
                    {
                        row.Tag = snapshot.TagObject;
                    }
                }
                catch { }
                rows.Add(row);
            }

            rows.Sort(delegate (DataGridViewRow left, DataGridViewRow right)
            {
                return left.Index.CompareTo(right.Index);
            });
            return rows;
        }

        /// <summary>
        /// Collects rows whose Tag Segment equals the segment (null counts as empty), plus rows
        /// reached through registered snapshots, deduplicated and sorted by grid index. Ownership
        /// tokens are not required here.
        /// </summary>
        private static List<DataGridViewRow> CollectPresentGeneratedRows(DataGridView grid, string segment)
        {
            List<DataGridViewRow> rows = new List<DataGridViewRow>();
            HashSet<DataGridViewRow> added = new HashSet<DataGridViewRow>();
            if (grid == null || grid.IsDisposed)
            {
                return rows;
            }

            try
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow) continue;
                    string rowSegment = ReadMarkerText(row.Tag, "Segment");
                    if (!string.Equals(rowSegment, segment ?? "", StringComparison.Ordinal)) continue;
                    if (added.Add(row))
                    {
                        rows.Add(row);
                    }
                }
            }
            catch
            {
            }

            List<RowSnapshot> snapshots = GetRegisteredSnapshots(grid, segment);
            for (int i = 0; i < snapshots.Count; i++)
            {
                RowSnapshot snapshot = snapshots[i];
                int idx = FindRow(grid, snapshot, false);
                if (idx < 0 || idx >= grid.Rows.Count)
                {
                    continue;
                }
                DataGridViewRow row = grid.Rows[idx];
                if (row == null || row.IsNewRow || !added.Add(row))
                {
                    continue;
                }
                rows.Add(row);
            }

            rows.Sort(delegate (DataGridViewRow left, DataGridViewRow right)
            {
                return left.Index.CompareTo(right.Index);
            });
            return rows;
        }

        private static bool IsVirtualTakeoffSnapshot(RowSnapshot snapshot)
        {
            return snapshot != null &&
                   string.Equals(snapshot.Segment, "AUTO_TAKEOFF", StringComparison.Ordinal) &&
                   string.Equals(snapshot.PointTag, "A", StringComparison.Ordinal);
        }

        /// <summary>
        /// Counts rows that are not the new-row placeholder; an exception stops the count and
        /// returns what was counted so far.
        /// </summary>
        private static int CountRealRows(DataGridView grid)
        {
            int count = 0;
            if (grid == null)
            {
                return count;
            }
            try
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    if (grid.Rows[i] != null && !grid.Rows[i].IsNewRow)
                    {
                        count++;
                    }
                }
            }
            catch { }
            return count;
        }

        /// <summary>
        /// Recomputes InsertIndex, both anchors and identity from each snapshot's bound row.
        /// Snapshots whose RowRef is missing, detached from its grid, or the placeholder keep their
        /// earlier values.
        /// </summary>
        private static void RefreshSnapshotPositionMetadata(IList<RowSnapshot> snapshots)
        {
            if (snapshots == null)
            {
                return;
            }

            for (int i = 0; i < snapshots.Count; i++)
            {
                RowSnapshot snapshot = snapshots[i];
                DataGridViewRow row = snapshot != null ? snapshot.RowRef : null;
                DataGridView grid = snapshot != null ? snapshot.Grid : null;
                if (snapshot == null || row == null || grid == null || !object.ReferenceEquals(row.DataGridView, grid) || row.IsNewRow)
                {
                    continue;
                }

                int idx = row.Index;
                if (idx < 0)
                {
                    continue;
                }
                snapshot.InsertIndex = idx;
                snapshot.BeforeAnchor = RowAnchor.CaptureNearestStable(grid, idx, -1);
                snapshot.AfterAnchor = RowAnchor.CaptureNearestStable(grid, idx, +1);
                StableRowIdentity identity = StableRowIdentity.Capture(grid, row);
                if (identity != null)
                {
                    snapshot.StableIdentity = identity;
                }
            }
        }

        /// <summary>
        /// Sets RouteOrdinal and previous/next links from list order. Example for [A, B, C]: B gets
        /// ordinal 1, previous A, next C, and A's point tag as PreviousGeneratedPointTag; A and C
        /// get empty tags on their open ends. A null entry keeps no links, and its neighbours still
        /// point at it.
        /// </summary>
        private static void LinkRouteNeighbors(List<RowSnapshot> snapshots)
        {
            if (snapshots == null)
            {
                return;
            }

            for (int i = 0; i < snapshots.Count; i++)
            {
                RowSnapshot snapshot = snapshots[i];
                if (snapshot == null) continue;
                snapshot.RouteOrdinal = i;
                snapshot.PreviousGeneratedSnapshot = i > 0 ? snapshots[i - 1] : null;
                snapshot.NextGeneratedSnapshot = i + 1 < snapshots.Count ? snapshots[i + 1] : null;
                snapshot.PreviousGeneratedPointTag = snapshot.PreviousGeneratedSnapshot != null ? snapshot.PreviousGeneratedSnapshot.PointTag : "";
                snapshot.NextGeneratedPointTag = snapshot.NextGeneratedSnapshot != null ? snapshot.NextGeneratedSnapshot.PointTag : "";
            }
        }
        /// <summary>
        /// Makes a single snapshot present. If a live row already matches, it is only bound, marked
        /// present and registered, without inserting. Otherwise a blank row is inserted at the
        /// resolved index, filled with the captured values and Tag, and checked by marker identity
        /// inside the mutation batch; any failure removes the inserted row, clears RowRef and
        /// returns false. Success marks the chain present, registers it and commits the UI from the
        /// inserted index.
        /// </summary>
        private static bool EnsurePresent(RowSnapshot snapshot, bool deferSharedProjection)
        {
            if (snapshot == null || snapshot.Grid == null || snapshot.Grid.IsDisposed)
            {
                return false;
            }

            DataGridView grid = snapshot.Grid;
            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordMissionGridSnapshot("TakeoffLandingUndo", "BeforeEnsurePresent", grid, "pointTag", snapshot.PointTag, "segment", snapshot.Segment);
            // FindKnownPresentRowForRestore uses only marker identity for snapshots marked absent,
            // so a look-alike manual row is not mistaken for the generated one.
            int existingIndex = FindKnownPresentRowForRestore(grid, snapshot, null);
            if (existingIndex >= 0)
            {
                snapshot.RowRef = grid.Rows[existingIndex];
                SetSnapshotPresence(snapshot, true);
                RegisterRouteSnapshots(grid, new RowSnapshot[] { snapshot });
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "EnsurePresent.AlreadyExists", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info, "pointTag", snapshot.PointTag, "segment", snapshot.Segment, "idx", existingIndex);
                return true;
            }

            // ResolveRedoInsertIndex places the row after its previous generated neighbour, before
            // its next one, or by anchors, in that order of preference.
            int idx = ResolveRedoInsertIndex(grid, snapshot);
            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "EnsurePresent.InsertIndexResolved", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info, "pointTag", snapshot.PointTag, "segment", snapshot.Segment, "idx", idx);
            IDisposable batch = null;
            bool inserted = false;
            try
            {
                batch = BeginMutationBatch(grid);
                // ClampInsertIndex never returns an index after the new-row placeholder, so the
                // inserted row always lands among real rows.
                grid.Rows.Insert(idx, 1);
                inserted = true;
                DataGridViewRow row = grid.Rows[idx];
                RestoreValues(row, snapshot.Values);
                row.Tag = snapshot.TagObject;
                snapshot.RowRef = row;
                MarkDirtySafe(grid, idx);

                // Make the row identity check part of the mutation transaction. If it
                // fails, the inserted partial row is removed before the
                // operation is marked failed.
                if (!MarkerIdentityMatches(row, snapshot))
                {
                    throw new InvalidOperationException("插入后的航点身份校验失败。");
                }
            }
            catch (Exception ex)
            {
                if (inserted)
                {
                    try
                    {
                        if (idx >= 0 && idx < grid.Rows.Count && !grid.Rows[idx].IsNewRow)
                        {
                            grid.Rows.RemoveAt(idx);
                        }
                    }
                    catch { }
                }
                snapshot.RowRef = null;
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("TakeoffLandingUndo", "EnsurePresent.Failed", ex, "pointTag", snapshot.PointTag, "segment", snapshot.Segment, "idx", idx);
                return false;
            }
            finally
            {
                try { if (batch != null) batch.Dispose(); }
                catch { }
            }

            // Presence, registration and the UI commit happen only after the batch is disposed, so
            // they see the finished mutation.
            SetSnapshotPresence(snapshot, true);
            RegisterRouteSnapshots(grid, new RowSnapshot[] { snapshot });
            CommitGeneratedRouteUi(grid, snapshot, idx, deferSharedProjection);
            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordMissionGridSnapshot("TakeoffLandingUndo", "AfterEnsurePresent", grid, "pointTag", snapshot.PointTag, "segment", snapshot.Segment, "idx", idx);
            return true;
        }
        private static int FindStrictGeneratedRow(DataGridView grid, RowSnapshot snapshot)
        {
            return FindStrictGeneratedRowExcluding(grid, snapshot, null);
        }

        /// <summary>
        /// Locates the live row for a snapshot while skipping rows in excludedRows. It tries the
        /// cached RowRef if it still sits at its own index, then a marker identity scan from the
        /// bottom, then stable identity candidates limited by anchors and chosen by
        /// SelectTopologyAwareCandidate. Unlike FindRow it has no value-only fallback, and the
        /// exclusion set lets callers bind snapshots with identical values to distinct rows.
        /// </summary>
        private static int FindStrictGeneratedRowExcluding(DataGridView grid, RowSnapshot snapshot, HashSet<DataGridViewRow> excludedRows)
        {
            if (grid == null || snapshot == null)
            {
                return -1;
            }

            try
            {
                DataGridViewRow cachedRow = snapshot.RowRef;
                if (cachedRow != null && object.ReferenceEquals(cachedRow.DataGridView, grid) && !cachedRow.IsNewRow &&
                    (excludedRows == null || !excludedRows.Contains(cachedRow)))
                {
                    int cachedIndex = cachedRow.Index;
                    // The cached row is used only when indexing the grid at its Index returns the
                    // same object, and the match also reapplies the captured Tag.
                    if (cachedIndex >= 0 && cachedIndex < grid.Rows.Count && object.ReferenceEquals(grid.Rows[cachedIndex], cachedRow))
                    {
                        RefreshSnapshotLiveIdentity(snapshot, grid, cachedRow);
                        try
                        {
                            if (snapshot.TagObject != null)
                            {
                                cachedRow.Tag = snapshot.TagObject;
                            }
                        }
                        catch { }
                        return cachedIndex;
                    }
                }
            }
            catch { }

            try
            {
                for (int i = grid.Rows.Count - 1; i >= 0; i--)
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow || (excludedRows != null && excludedRows.Contains(row)))
                    {
                        continue;
                    }
                    if (!MarkerIdentityMatches(row, snapshot))
                    {
                        continue;
                    }

                    RefreshSnapshotLiveIdentity(snapshot, grid, row);
                    return i;
                }
            }
            catch { }

            List<int> candidates = new List<int>();
            int beforeAnchor = FindAnchorRow(grid, snapshot.BeforeAnchor, true);
            int afterAnchor = FindAnchorRow(grid, snapshot.AfterAnchor, false);
            bool takeoffSegment = string.Equals(snapshot.Segment, "AUTO_TAKEOFF", StringComparison.Ordinal);
            bool landingSegment = string.Equals(snapshot.Segment, "AUTO_LANDING", StringComparison.Ordinal);
            try
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow || (excludedRows != null && excludedRows.Contains(row)))
                    {
                        continue;
                    }
                    // Takeoff rows are only looked for above their after-anchor, and landing rows
                    // only below their before-anchor. Example: a takeoff snapshot whose
                    // after-anchor is at 5 considers rows 0 to 4.
                    if (takeoffSegment && afterAnchor >= 0 && i >= afterAnchor)
                    {
                        continue;
                    }
                    if (landingSegment && beforeAnchor >= 0 && i <= beforeAnchor)
                    {
                        continue;
                    }
                    if (snapshot.StableIdentity != null && snapshot.StableIdentity.Matches(grid, row))
                    {
                        candidates.Add(i);
                    }
                }
            }
            catch { }

            // Returns -1 when the candidates cannot be reduced to one row, so several identical
            // rows are reported as not found rather than guessed.
            int selected = SelectTopologyAwareCandidate(grid, snapshot, candidates, beforeAnchor, afterAnchor);
            if (selected < 0 || selected >= grid.Rows.Count)
            {
                return -1;
            }

            // Once stable identity selects a single captured generated row,
            // reattach the captured marker object to it.
            try
            {
                DataGridViewRow selectedRow = grid.Rows[selected];
                if (selectedRow == null || selectedRow.IsNewRow || (excludedRows != null && excludedRows.Contains(selectedRow)))
                {
                    return -1;
                }
                if (snapshot.TagObject != null)
                {
                    selectedRow.Tag = snapshot.TagObject;
                }
                snapshot.RowRef = selectedRow;
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "FindStrictGeneratedRow.ReboundStableIdentity", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info, "segment", snapshot.Segment, "pointTag", snapshot.PointTag, "idx", selected, "candidateCount", candidates.Count);
                return selected;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Used before reinserting, so undo or redo does not duplicate a row that is still there.
        /// For a snapshot marked present it falls through to the full strict lookup, including
        /// stable-identity candidates.
        /// </summary>
        private static int FindKnownPresentRowForRestore(DataGridView grid, RowSnapshot snapshot, HashSet<DataGridViewRow> excludedRows)
        {
            if (grid == null || snapshot == null)
            {
                return -1;
            }

            // When the registry records this generated point as absent, only a
            // row carrying its marker identity counts as already present; stable
            // identity candidates are not used.
            if (!IsSnapshotPresent(snapshot))
            {
                try
                {
                    DataGridViewRow cachedRow = snapshot.RowRef;
                    if (cachedRow != null && object.ReferenceEquals(cachedRow.DataGridView, grid) && !cachedRow.IsNewRow &&
                        (excludedRows == null || !excludedRows.Contains(cachedRow)) &&
                        MarkerIdentityMatches(cachedRow, snapshot))
                    {
                        return cachedRow.Index;
                    }
                }
                catch { }

                try
                {
                    for (int i = grid.Rows.Count - 1; i >= 0; i--)
                    {
                        DataGridViewRow row = grid.Rows[i];
                        if (row == null || row.IsNewRow ||
                            (excludedRows != null && excludedRows.Contains(row)))
                        {
                            continue;
                        }
                        if (MarkerIdentityMatches(row, snapshot))
                        {
                            snapshot.RowRef = row;
                            return i;
                        }
                    }
                }
                catch { }
                return -1;
            }

            return FindStrictGeneratedRowExcluding(grid, snapshot, excludedRows);
        }

        /// <summary>
        /// Reports whether any row could be this snapshot: a marker identity match anywhere, or a
        /// stable identity match within the anchor bounds. Callers use it after a strict lookup
        /// returned -1, to tell an ambiguous target from a row that is simply gone.
        /// </summary>
        private static bool HasPotentialSnapshotCandidate(DataGridView grid, RowSnapshot snapshot, HashSet<DataGridViewRow> excludedRows)
        {
            if (grid == null || snapshot == null)
            {
                return false;
            }

            int beforeAnchor = FindAnchorRow(grid, snapshot.BeforeAnchor, true);
            int afterAnchor = FindAnchorRow(grid, snapshot.AfterAnchor, false);
            bool takeoffSegment = string.Equals(snapshot.Segment, "AUTO_TAKEOFF", StringComparison.Ordinal);
            bool landingSegment = string.Equals(snapshot.Segment, "AUTO_LANDING", StringComparison.Ordinal);

            try
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow || (excludedRows != null && excludedRows.Contains(row)))
                    {
                        continue;
                    }

                    if (MarkerIdentityMatches(row, snapshot))
                    {
                        return true;
                    }
                    if ((takeoffSegment && afterAnchor >= 0 && i >= afterAnchor) ||
                        (landingSegment && beforeAnchor >= 0 && i <= beforeAnchor))
                    {
                        continue;
                    }
                    if (snapshot.StableIdentity != null && snapshot.StableIdentity.Matches(grid, row))
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Binds snapshots in list order, each to a row that no earlier snapshot took, so two
        /// snapshots with identical identities must resolve to two different rows. It stops at the
        /// first failure with a reason string prefixed with the failing point tag, and on success
        /// every snapshot's RowRef points at its bound row.
        /// </summary>
        private static bool TryBindDistinctPresentSnapshots(DataGridView grid, IList<RowSnapshot> snapshots, out string failureReason)
        {
            failureReason = null;
            if (grid == null || grid.IsDisposed)
            {
                failureReason = "grid-unavailable";
                return false;
            }
            if (snapshots == null)
            {
                failureReason = "snapshots-null";
                return false;
            }

            HashSet<DataGridViewRow> used = new HashSet<DataGridViewRow>();
            for (int i = 0; i < snapshots.Count; i++)
            {
                RowSnapshot snapshot = snapshots[i];
                if (snapshot == null)
                {
                    failureReason = "snapshot-null:" + i.ToString(CultureInfo.InvariantCulture);
                    return false;
                }

                int idx = FindStrictGeneratedRowExcluding(grid, snapshot, used);
                if (idx < 0 || idx >= grid.Rows.Count)
                {
                    failureReason = "row-not-found:" + snapshot.PointTag;
                    return false;
                }

                DataGridViewRow row = grid.Rows[idx];
                if (row == null || row.IsNewRow || !used.Add(row))
                {
                    failureReason = "row-not-distinct:" + snapshot.PointTag;
                    return false;
                }

                snapshot.RowRef = row;
            }

            return true;
        }

        /// <summary>
        /// Removes the row of one snapshot. FindRow may use the value-only fallback here. When no
        /// row is found, a remaining candidate makes the removal fail as ambiguous; otherwise the
        /// snapshot is marked absent and the call succeeds. If the removal throws, the snapshot is
        /// restored and false is returned.
        /// </summary>
        private static bool RemovePresent(RowSnapshot snapshot, bool deferSharedProjection)
        {
            if (snapshot == null || snapshot.Grid == null || snapshot.Grid.IsDisposed)
            {
                return false;
            }

            DataGridView grid = snapshot.Grid;
            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordMissionGridSnapshot("TakeoffLandingUndo", "BeforeRemovePresent", grid, "pointTag", snapshot.PointTag, "segment", snapshot.Segment);
            int idx = FindRow(grid, snapshot, true);
            if (idx < 0)
            {
                bool ambiguous = HasPotentialSnapshotCandidate(grid, snapshot, null);
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                    "TakeoffLandingUndo",
                    ambiguous ? "RemovePresent.TargetAmbiguous" : "RemovePresent.AlreadyAbsent",
                    ambiguous ? global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error : global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info,
                    "pointTag", snapshot.PointTag,
                    "segment", snapshot.Segment,
                    "label", snapshot.CustomerLabel,
                    "stableIdentity", snapshot.StableIdentity != null);
                if (ambiguous)
                {
                    return false;
                }
                snapshot.RowRef = null;
                SetSnapshotPresence(snapshot, false);
                return true;
            }

            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "RemovePresent.RowFound", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info, "pointTag", snapshot.PointTag, "segment", snapshot.Segment, "idx", idx);
            IDisposable batch = null;
            DataGridViewRow removedRow = null;
            try
            {
                batch = BeginMutationBatch(grid);
                // The index is checked again inside the batch; returning false here leaves
                // presence and RowRef unchanged.
                if (idx < 0 || idx >= grid.Rows.Count || grid.Rows[idx] == null || grid.Rows[idx].IsNewRow)
                {
                    return false;
                }
                removedRow = grid.Rows[idx];
                grid.Rows.RemoveAt(idx);
                snapshot.RowRef = null;
                SetSnapshotPresence(snapshot, false);
                MarkDirtySafe(grid, Math.Max(0, idx - 1));
            }
            catch (Exception ex)
            {
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("TakeoffLandingUndo", "RemovePresent.Failed", ex, "pointTag", snapshot.PointTag, "segment", snapshot.Segment, "idx", idx);
                try { if (batch != null) batch.Dispose(); }
                catch { }
                batch = null;
                bool targetStillAttached = false;
                try
                {
                    targetStillAttached = removedRow != null &&
                        object.ReferenceEquals(removedRow.DataGridView, grid) &&
                        !removedRow.IsNewRow &&
                        removedRow.Index >= 0;
                }
                catch
                {
                    targetStillAttached = false;
                }

                bool restored;
                // When the target row is no longer attached to the grid, it is reinserted through
                // EnsurePresent without arming the deferred projection marker.
                if (!targetStillAttached)
                {
                    snapshot.RowRef = null;
                    SetSnapshotPresence(snapshot, false);
                    restored = EnsurePresent(snapshot, false);
                }
                else
                {
                    // The target row is still in the grid. Reinserting it would
                    // duplicate this generated point, so only its presence is
                    // restored; the operation still fails.
                    SetSnapshotPresence(snapshot, true);
                    RegisterRouteSnapshots(grid, new RowSnapshot[] { snapshot });
                    restored = true;
                }
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "RemovePresent.RollbackResult", restored ? global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info : global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error, "pointTag", snapshot.PointTag, "segment", snapshot.Segment, "targetStillAttached", targetStillAttached, "restored", restored);
                return false;
            }
            finally
            {
                try { if (batch != null) batch.Dispose(); }
                catch { }
            }

            // The UI commit starts from the row before the removed one, clamped to 0.
            CommitGeneratedRouteUi(grid, snapshot, Math.Max(0, idx - 1), deferSharedProjection);
            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordMissionGridSnapshot("TakeoffLandingUndo", "AfterRemovePresent", grid, "pointTag", snapshot.PointTag, "segment", snapshot.Segment, "idx", idx);
            return true;
        }

        // Batch mutation paths. All targets are resolved before the grid changes,
        // and all row changes run inside a single mutation batch.
        private static bool EnsureBatchAbsent(List<RowSnapshot> snapshots, bool deferSharedProjection)
        {
            // Every target is resolved before the grid changes. An ambiguous target or two
            // snapshots resolving to one row fail the whole batch with no row removed, while a
            // clearly missing snapshot is skipped. Rows are removed in descending index order
            // inside one batch. If a removal throws, all snapshots are restored without projection
            // and their presence is recomputed from the grid, and the method returns false.
            if (snapshots == null || snapshots.Count == 0)
            {
                return true;
            }

            DataGridView grid = snapshots[0].Grid;
            if (grid == null || grid.IsDisposed)
            {
                return false;
            }

            List<KeyValuePair<int, RowSnapshot>> targets = new List<KeyValuePair<int, RowSnapshot>>();
            HashSet<DataGridViewRow> seenRows = new HashSet<DataGridViewRow>();
            for (int i = 0; i < snapshots.Count; i++)
            {
                RowSnapshot snapshot = snapshots[i];
                // seenRows doubles as the exclusion set, so each later snapshot must resolve to a
                // row no earlier snapshot claimed.
                int idx = FindStrictGeneratedRowExcluding(grid, snapshot, seenRows);
                if (idx < 0)
                {
                    if (HasPotentialSnapshotCandidate(grid, snapshot, null))
                    {
                        global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                            "TakeoffLandingUndo",
                            "EnsureBatchAbsent.TargetAmbiguous",
                            global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error,
                            "rows", snapshots.Count,
                            "pointTag", snapshot != null ? snapshot.PointTag : "");
                        return false;
                    }
                    continue;
                }
                DataGridViewRow row = grid.Rows[idx];
                if (row == null || row.IsNewRow || !seenRows.Add(row))
                {
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "EnsureBatchAbsent.DuplicateTarget", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error, "rows", snapshots.Count, "duplicateIndex", idx, "pointTag", snapshots[i] != null ? snapshots[i].PointTag : "");
                    return false;
                }
                targets.Add(new KeyValuePair<int, RowSnapshot>(idx, snapshots[i]));
            }

            // When none of the snapshots is in the grid, the batch only marks them absent, with no
            // UI commit.
            if (targets.Count == 0)
            {
                SetSnapshotPresence(snapshots, false);
                return true;
            }

            // Descending order means each removal leaves the pending, lower indexes unshifted.
            // Example: targets [3, 8, 5] are removed as 8, 5, 3, and dirty marking starts at row
            // 2.
            targets.Sort(delegate (KeyValuePair<int, RowSnapshot> left, KeyValuePair<int, RowSnapshot> right)
            {
                return right.Key.CompareTo(left.Key);
            });

            IDisposable batch = null;
            List<RowSnapshot> removedSnapshots = new List<RowSnapshot>();
            try
            {
                batch = BeginMutationBatch(grid);
                for (int i = 0; i < targets.Count; i++)
                {
                    int idx = targets[i].Key;
                    if (idx < 0 || idx >= grid.Rows.Count || grid.Rows[idx] == null || grid.Rows[idx].IsNewRow)
                    {
                        throw new InvalidOperationException("批次删除索引失效：" + idx.ToString(CultureInfo.InvariantCulture));
                    }
                    grid.Rows.RemoveAt(idx);
                    targets[i].Value.RowRef = null;
                    removedSnapshots.Add(targets[i].Value);
                }
                // After the descending sort the last target has the lowest index, so marking
                // starts just above the topmost removed row.
                MarkDirtySafe(grid, Math.Max(0, targets[targets.Count - 1].Key - 1));
            }
            catch (Exception ex)
            {
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("TakeoffLandingUndo", "EnsureBatchAbsent.Failed", ex, "rows", snapshots.Count, "removedBeforeFailure", removedSnapshots.Count);
                try { if (batch != null) batch.Dispose(); }
                catch { }
                batch = null;
                // Rollback reinserts or rebinds every snapshot of the batch, not only those
                // already removed. Presence is then recomputed from what the grid actually
                // contains.
                bool restoredRows = RestoreBatchRowsWithoutProjection(grid, snapshots);
                bool refreshed = RefreshSnapshotPresenceFromGrid(grid, snapshots);
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "EnsureBatchAbsent.RollbackResult", restoredRows && refreshed ? global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info : global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error, "rows", snapshots.Count, "restoreCallSucceeded", restoredRows, "allPresent", refreshed);
                return false;
            }
            finally
            {
                try { if (batch != null) batch.Dispose(); }
                catch { }
            }

            SetSnapshotPresence(snapshots, false);
            CommitGeneratedRouteUi(grid, snapshots[0], Math.Max(0, targets[targets.Count - 1].Key - 1), deferSharedProjection);
            return true;
        }

        /// <summary>
        /// Reinserts a route in RouteOrdinal order, so each row can be placed after a neighbour
        /// restored just before it. Rows that already exist are reused and get their Tags back.
        /// After the loop all snapshots must bind to distinct rows, or the method throws, removes
        /// the rows it inserted in reverse order, recomputes presence and returns false.
        /// </summary>
        private static bool EnsureBatchPresent(List<RowSnapshot> snapshots, bool deferSharedProjection)
        {
            if (snapshots == null || snapshots.Count == 0)
            {
                return true;
            }

            DataGridView grid = snapshots[0].Grid;
            if (grid == null || grid.IsDisposed)
            {
                return false;
            }

            List<RowSnapshot> ordered = new List<RowSnapshot>(snapshots);
            ordered.Sort(delegate (RowSnapshot left, RowSnapshot right)
            {
                return left.RouteOrdinal.CompareTo(right.RouteOrdinal);
            });

            IDisposable batch = null;
            List<RowSnapshot> inserted = new List<RowSnapshot>();
            HashSet<DataGridViewRow> claimedRows = new HashSet<DataGridViewRow>();
            int firstInserted = int.MaxValue;
            try
            {
                batch = BeginMutationBatch(grid);
                for (int i = 0; i < ordered.Count; i++)
                {
                    RowSnapshot snapshot = ordered[i];
                    // claimedRows keeps two snapshots from reusing the same existing row.
                    int existingIndex = FindKnownPresentRowForRestore(grid, snapshot, claimedRows);
                    if (existingIndex >= 0)
                    {
                        DataGridViewRow existingRow = grid.Rows[existingIndex];
                        if (existingRow != null && !existingRow.IsNewRow && claimedRows.Add(existingRow))
                        {
                            snapshot.RowRef = existingRow;
                            try
                            {
                                if (snapshot.TagObject != null)
                                {
                                    existingRow.Tag = snapshot.TagObject;
                                }
                            }
                            catch { }
                            continue;
                        }
                    }
                    int idx = ResolveRedoInsertIndex(grid, snapshot);
                    grid.Rows.Insert(idx, 1);
                    DataGridViewRow row = grid.Rows[idx];
                    RestoreValues(row, snapshot.Values);
                    row.Tag = snapshot.TagObject;
                    snapshot.RowRef = row;
                    claimedRows.Add(row);
                    inserted.Add(snapshot);
                    if (idx < firstInserted)
                    {
                        firstInserted = idx;
                    }
                }

                string restoredBindingFailure;
                // The distinct-binding check runs inside the batch, so a failure rolls back the
                // insertions before the batch is disposed.
                if (!TryBindDistinctPresentSnapshots(grid, snapshots, out restoredBindingFailure))
                {
                    throw new InvalidOperationException("批次恢复后的航点身份校验失败：" + (restoredBindingFailure ?? "unknown"));
                }

                // Dirty marking starts at the lowest inserted index, or row 0 when every row
                // already existed.
                MarkDirtySafe(grid, firstInserted == int.MaxValue ? 0 : firstInserted);
            }
            catch (Exception ex)
            {
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("TakeoffLandingUndo", "EnsureBatchPresent.Failed", ex, "rows", snapshots.Count, "insertedBeforeFailure", inserted.Count);
                try
                {
                    for (int r = inserted.Count - 1; r >= 0; r--)
                    {
                        DataGridViewRow row = inserted[r] != null ? inserted[r].RowRef : null;
                        int current = row != null && object.ReferenceEquals(row.DataGridView, grid) && !row.IsNewRow
                            ? row.Index
                            : FindStrictGeneratedRow(grid, inserted[r]);
                        if (current >= 0 && current < grid.Rows.Count && grid.Rows[current] != null && !grid.Rows[current].IsNewRow)
                        {
                            grid.Rows.RemoveAt(current);
                        }
                        inserted[r].RowRef = null;
                    }
                }
                catch { }
                bool allPresent = RefreshSnapshotPresenceFromGrid(grid, snapshots);
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "EnsureBatchPresent.RollbackResult", allPresent ? global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Warn : global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info, "rows", snapshots.Count, "allPresent", allPresent, "insertedBeforeFailure", inserted.Count);
                return false;
            }
            finally
            {
                try { if (batch != null) batch.Dispose(); }
                catch { }
            }

            // Presence and registration run even when nothing was inserted; the UI commit runs
            // only when at least one row was inserted.
            SetSnapshotPresence(snapshots, true);
            RegisterRouteSnapshots(grid, snapshots);
            if (firstInserted != int.MaxValue)
            {
                CommitGeneratedRouteUi(grid, snapshots[0], firstInserted, deferSharedProjection);
            }
            return true;
        }

        /// <summary>
        /// Rollback helper for EnsureBatchAbsent. It rebinds rows still present, refuses to insert
        /// when a snapshot still has an ambiguous candidate, and otherwise inserts at the resolved
        /// index, all in one batch with no UI commit. A final distinct-binding check decides the
        /// result, and any exception yields false.
        /// </summary>
        private static bool RestoreBatchRowsWithoutProjection(DataGridView grid, List<RowSnapshot> snapshots)
        {
            if (grid == null || snapshots == null)
            {
                return false;
            }

            List<RowSnapshot> ordered = new List<RowSnapshot>(snapshots);
            ordered.Sort(delegate (RowSnapshot left, RowSnapshot right)
            {
                return left.RouteOrdinal.CompareTo(right.RouteOrdinal);
            });

            IDisposable batch = null;
            bool restored = true;
            HashSet<DataGridViewRow> claimedRows = new HashSet<DataGridViewRow>();
            try
            {
                batch = BeginMutationBatch(grid);
                for (int i = 0; i < ordered.Count; i++)
                {
                    RowSnapshot snapshot = ordered[i];
                    int existing = FindStrictGeneratedRowExcluding(grid, snapshot, claimedRows);
                    if (existing >= 0)
                    {
                        DataGridViewRow existingRow = grid.Rows[existing];
                        if (existingRow != null && !existingRow.IsNewRow && claimedRows.Add(existingRow))
                        {
                            snapshot.RowRef = existingRow;
                            try
                            {
                                if (snapshot.TagObject != null)
                                {
                                    existingRow.Tag = snapshot.TagObject;
                                }
                            }
                            catch { }
                            continue;
                        }
                    }
                    if (HasPotentialSnapshotCandidate(grid, snapshot, claimedRows))
                    {
                        throw new InvalidOperationException("批次恢复目标存在歧义：" + snapshot.PointTag);
                    }
                    int idx = ResolveRedoInsertIndex(grid, snapshot);
                    grid.Rows.Insert(idx, 1);
                    DataGridViewRow row = grid.Rows[idx];
                    RestoreValues(row, snapshot.Values);
                    row.Tag = snapshot.TagObject;
                    snapshot.RowRef = row;
                    claimedRows.Add(row);
                }
                MarkDirtySafe(grid, 0);
            }
            catch (Exception ex)
            {
                restored = false;
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("TakeoffLandingUndo", "RestoreBatchRowsWithoutProjection.Failed", ex, "rows", snapshots.Count);
            }
            finally
            {
                try { if (batch != null) batch.Dispose(); }
                catch { }
            }

            if (restored)
            {
                string bindingFailure;
                restored = TryBindDistinctPresentSnapshots(grid, snapshots, out bindingFailure);
                if (!restored)
                {
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                        "TakeoffLandingUndo",
                        "RestoreBatchRowsWithoutProjection.ValidationFailed",
                        global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error,
                        "rows", snapshots.Count,
                        "reason", bindingFailure ?? "");
                }
            }
            return restored;
        }

        /// <summary>
        /// Recomputes each snapshot's presence and RowRef from the grid, giving rows out one-to-one
        /// in list order. The snapshots are registered again only when every one is present, and
        /// the result reports whether all are present.
        /// </summary>
        private static bool RefreshSnapshotPresenceFromGrid(DataGridView grid, IList<RowSnapshot> snapshots)
        {
            if (grid == null || grid.IsDisposed || snapshots == null)
            {
                return false;
            }

            bool allPresent = true;
            HashSet<DataGridViewRow> used = new HashSet<DataGridViewRow>();
            for (int i = 0; i < snapshots.Count; i++)
            {
                RowSnapshot snapshot = snapshots[i];
                int idx = FindStrictGeneratedRowExcluding(grid, snapshot, used);
                bool present = idx >= 0 && idx < grid.Rows.Count && grid.Rows[idx] != null && !grid.Rows[idx].IsNewRow && used.Add(grid.Rows[idx]);
                if (present)
                {
                    snapshot.RowRef = grid.Rows[idx];
                }
                else if (snapshot != null)
                {
                    snapshot.RowRef = null;
                }
                SetSnapshotPresence(snapshot, present);
                allPresent &= present;
            }
            if (allPresent)
            {
                RegisterRouteSnapshots(grid, snapshots);
            }
            return allPresent;
        }

        /// <summary>
        /// Follows RegistrySource to the root of the chain. Example: A pointing to B pointing to C
        /// returns C. A self-reference stops at itself, and a cycle A to B to A returns A once A is
        /// met a second time.
        /// </summary>
        private static RowSnapshot ResolveCanonicalRegistrySource(RowSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return null;
            }
            HashSet<RowSnapshot> seen = new HashSet<RowSnapshot>();
            RowSnapshot current = snapshot;
            while (current.RegistrySource != null && !object.ReferenceEquals(current.RegistrySource, current) && seen.Add(current))
            {
                current = current.RegistrySource;
            }
            return current;
        }

        /// <summary>
        /// Presence is read from the root of the chain, so every snapshot linked to it reports the
        /// same value.
        /// </summary>
        private static bool IsSnapshotPresent(RowSnapshot snapshot)
        {
            RowSnapshot canonical = ResolveCanonicalRegistrySource(snapshot);
            return canonical != null && canonical.IsPresent;
        }

        /// <summary>
        /// Writes the flag to the snapshot and to every member of its chain, so the root and the
        /// replacement snapshot stay in step; the seen set stops a cyclic chain.
        /// </summary>
        private static void SetSnapshotPresence(RowSnapshot snapshot, bool present)
        {
            HashSet<RowSnapshot> seen = new HashSet<RowSnapshot>();
            RowSnapshot current = snapshot;
            while (current != null && seen.Add(current))
            {
                current.IsPresent = present;
                current = current.RegistrySource;
            }
        }

        private static void SetSnapshotPresence(IList<RowSnapshot> snapshots, bool present)
        {
            if (snapshots == null)
            {
                return;
            }
            for (int i = 0; i < snapshots.Count; i++)
            {
                SetSnapshotPresence(snapshots[i], present);
            }
        }
        /// <summary>
        /// Locates the live row for a snapshot in tiers: the cached RowRef if it is still at its
        /// own index, then a bottom-up marker scan, then stable identity candidates limited by
        /// anchors and chosen by topology. Only when the snapshot has no stable identity and
        /// allowValueOnlyFallback is set does it try a strict value comparison near InsertIndex. A
        /// successful tier refreshes the snapshot chain from the found row.
        /// </summary>
        private static int FindRow(DataGridView grid, RowSnapshot snapshot, bool allowValueOnlyFallback)
        {
            if (grid == null || snapshot == null)
            {
                return -1;
            }

            try
            {
                if (snapshot.RowRef != null &&
                    object.ReferenceEquals(snapshot.RowRef.DataGridView, grid) &&
                    !snapshot.RowRef.IsNewRow)
                {
                    int idx = snapshot.RowRef.Index;
                    if (idx >= 0 && idx < grid.Rows.Count && object.ReferenceEquals(grid.Rows[idx], snapshot.RowRef))
                    {
                        RefreshSnapshotLiveIdentity(snapshot, grid, snapshot.RowRef);
                        return idx;
                    }
                }
            }
            catch { }

            int rowCount = 0;
            try { rowCount = grid.Rows.Count; }
            catch { rowCount = 0; }

            // Prefer an explicit Segment/PointTag marker match.
            for (int i = rowCount - 1; i >= 0; i--)
            {
                try
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow)
                    {
                        continue;
                    }
                    if (MarkerIdentityMatches(row, snapshot))
                    {
                        RefreshSnapshotLiveIdentity(snapshot, grid, row);
                        return i;
                    }
                }
                catch { }
            }

            // The marker may be missing or replaced while the row itself is
            // unchanged: fall back to stable identity candidates constrained
            // by the captured anchors and generated neighbours.
            List<int> candidates = new List<int>();
            int beforeAnchor = FindAnchorRow(grid, snapshot.BeforeAnchor, true);
            int afterAnchor = FindAnchorRow(grid, snapshot.AfterAnchor, false);
            bool takeoffSegment = string.Equals(snapshot.Segment, "AUTO_TAKEOFF", StringComparison.Ordinal);
            bool landingSegment = string.Equals(snapshot.Segment, "AUTO_LANDING", StringComparison.Ordinal);
            for (int i = 0; i < rowCount; i++)
            {
                try
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow)
                    {
                        continue;
                    }
                    if (takeoffSegment && afterAnchor >= 0 && i >= afterAnchor)
                    {
                        continue;
                    }
                    if (landingSegment && beforeAnchor >= 0 && i <= beforeAnchor)
                    {
                        continue;
                    }
                    if (snapshot.StableIdentity != null && snapshot.StableIdentity.Matches(grid, row))
                    {
                        candidates.Add(i);
                    }
                }
                catch { }
            }

            int selected = SelectTopologyAwareCandidate(grid, snapshot, candidates, beforeAnchor, afterAnchor);
            if (selected >= 0)
            {
                try
                {
                    DataGridViewRow selectedRow = grid.Rows[selected];
                    // The captured Tag object is assigned without a null check on this tier.
                    selectedRow.Tag = snapshot.TagObject;
                    RefreshSnapshotLiveIdentity(snapshot, grid, selectedRow);
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "FindRow.ReboundStableIdentity", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info, "segment", snapshot.Segment, "pointTag", snapshot.PointTag, "idx", selected, "candidateCount", candidates.Count);
                }
                catch { }
                return selected;
            }

            // More than one unresolved candidate is logged as ambiguous and returns -1, so the
            // value-only fallback is not tried.
            if (candidates.Count > 1)
            {
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "FindRow.StableIdentityAmbiguous", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Warn, "segment", snapshot.Segment, "pointTag", snapshot.PointTag, "candidateCount", candidates.Count);
                return -1;
            }

            if (allowValueOnlyFallback && rowCount > 0 && snapshot.StableIdentity == null)
            {
                // The window is InsertIndex plus or minus 8, clamped to the grid, and scanned from
                // its bottom. Example: InsertIndex 3 scans rows 11 down to 0, with 11 lowered to
                // the last row if the grid is shorter.
                int lo = Math.Max(0, snapshot.InsertIndex - 8);
                int hi = Math.Min(rowCount - 1, snapshot.InsertIndex + 8);
                for (int i = hi; i >= lo; i--)
                {
                    try
                    {
                        DataGridViewRow row = grid.Rows[i];
                        if (row == null || row.IsNewRow)
                        {
                            continue;
                        }
                        if (RowValuesMatch(row, snapshot.Values, true))
                        {
                            return i;
                        }
                    }
                    catch { }
                }
            }
            return -1;
        }

        /// <summary>
        /// True when the row's Tag is the same object as the captured Tag. Otherwise it is true
        /// only when the Tag exposes a non-empty Segment and PointTag equal to the snapshot's and
        /// the row's current values still match the snapshot's identity, when one exists. A copied
        /// marker on a row whose values were edited therefore does not count.
        /// </summary>
        private static bool MarkerIdentityMatches(DataGridViewRow row, RowSnapshot snapshot)
        {
            if (row == null || snapshot == null)
            {
                return false;
            }
            try
            {
                if (snapshot.TagObject != null && object.ReferenceEquals(row.Tag, snapshot.TagObject))
                {
                    return true;
                }
            }
            catch { }

            string segment = ReadMarkerText(row.Tag, "Segment");
            string pointTag = ReadMarkerText(row.Tag, "PointTag");
            if (!string.IsNullOrEmpty(segment) && !string.IsNullOrEmpty(pointTag) &&
                string.Equals(segment, snapshot.Segment ?? "", StringComparison.Ordinal) &&
                string.Equals(pointTag, snapshot.PointTag ?? "", StringComparison.Ordinal))
            {
                return snapshot.StableIdentity == null || snapshot.StableIdentity.Matches(row.DataGridView, row);
            }
            return false;
        }

        /// <summary>
        /// Picks one row from several identity candidates. Expectations are tried in order: just
        /// above the next generated neighbour, just below the previous one, just above the
        /// after-anchor for takeoff, and below the before-anchor offset by RouteOrdinal for
        /// landing. The first expectation that is a candidate wins; otherwise the unique nearest to
        /// InsertIndex is used. Example: a landing snapshot with ordinal 2 and its before-anchor at
        /// 10 expects row 13.
        /// </summary>
        private static int SelectTopologyAwareCandidate(DataGridView grid, RowSnapshot snapshot, List<int> candidates, int beforeAnchor, int afterAnchor)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return -1;
            }
            if (candidates.Count == 1)
            {
                return candidates[0];
            }

            List<int> expectations = new List<int>();
            int neighbourIdx;
            if (snapshot.NextGeneratedSnapshot != null)
            {
                neighbourIdx = FindSnapshotCandidateSimple(grid, snapshot.NextGeneratedSnapshot);
                if (neighbourIdx >= 0)
                {
                    expectations.Add(neighbourIdx - 1);
                }
            }
            if (snapshot.PreviousGeneratedSnapshot != null)
            {
                neighbourIdx = FindSnapshotCandidateSimple(grid, snapshot.PreviousGeneratedSnapshot);
                if (neighbourIdx >= 0)
                {
                    expectations.Add(neighbourIdx + 1);
                }
            }

            bool takeoffSegment = string.Equals(snapshot.Segment, "AUTO_TAKEOFF", StringComparison.Ordinal);
            bool landingSegment = string.Equals(snapshot.Segment, "AUTO_LANDING", StringComparison.Ordinal);
            if (takeoffSegment && afterAnchor > 0)
            {
                expectations.Add(afterAnchor - 1);
            }
            if (landingSegment && beforeAnchor >= 0)
            {
                expectations.Add(beforeAnchor + 1 + Math.Max(0, snapshot.RouteOrdinal));
            }

            for (int e = 0; e < expectations.Count; e++)
            {
                int expected = expectations[e];
                int count = 0;
                for (int c = 0; c < candidates.Count; c++)
                {
                    if (candidates[c] == expected)
                    {
                        count++;
                    }
                }
                if (count == 1)
                {
                    return expected;
                }
            }

            return SelectUniqueNearestCandidate(candidates, snapshot.InsertIndex);
        }

        /// <summary>
        /// Neighbour lookup used by SelectTopologyAwareCandidate. It returns the first marker match
        /// in grid order, or the unique nearest identity candidate, and does not consult
        /// neighbours, so resolving a neighbour cannot recurse back through this snapshot.
        /// </summary>
        private static int FindSnapshotCandidateSimple(DataGridView grid, RowSnapshot snapshot)
        {
            if (grid == null || snapshot == null)
            {
                return -1;
            }

            List<int> candidates = new List<int>();
            int beforeAnchor = FindAnchorRow(grid, snapshot.BeforeAnchor, true);
            int afterAnchor = FindAnchorRow(grid, snapshot.AfterAnchor, false);
            bool takeoffSegment = string.Equals(snapshot.Segment, "AUTO_TAKEOFF", StringComparison.Ordinal);
            bool landingSegment = string.Equals(snapshot.Segment, "AUTO_LANDING", StringComparison.Ordinal);

            try
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow)
                    {
                        continue;
                    }

                    if (MarkerIdentityMatches(row, snapshot))
                    {
                        return i;
                    }
                    if (takeoffSegment && afterAnchor >= 0 && i >= afterAnchor)
                    {
                        continue;
                    }
                    if (landingSegment && beforeAnchor >= 0 && i <= beforeAnchor)
                    {
                        continue;
                    }
                    if (snapshot.StableIdentity != null && snapshot.StableIdentity.Matches(grid, row))
                    {
                        candidates.Add(i);
                    }
                }
            }
            catch { }

            return SelectUniqueNearestCandidate(candidates, snapshot.InsertIndex);
        }

        /// <summary>
        /// Returns the sole candidate, or the one strictly closest to expectedIndex, or -1 on a
        /// tie. Example: candidates [2, 6] with expected 4 tie, giving -1; [2, 7] with expected 4
        /// gives 2.
        /// </summary>
        private static int SelectUniqueNearestCandidate(List<int> candidates, int expectedIndex)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return -1;
            }
            if (candidates.Count == 1)
            {
                return candidates[0];
            }

            int best = -1;
            int bestDistance = int.MaxValue;
            bool tied = false;
            for (int i = 0; i < candidates.Count; i++)
            {
                int d = Math.Abs(candidates[i] - expectedIndex);
                if (d < bestDistance)
                {
                    best = candidates[i];
                    bestDistance = d;
                    tied = false;
                }
                else if (d == bestDistance)
                {
                    tied = true;
                }
            }

            return tied ? -1 : best;
        }

        /// <summary>
        /// Resolves the insert position in this order: after the previous generated neighbour's
        /// row, before the next one's, the same two by Tag point tag, then a segment-specific
        /// anchor, then either anchor, then the captured InsertIndex. Every result is clamped.
        /// Example: the previous neighbour found at row 6 gives 7.
        /// </summary>
        private static int ResolveRedoInsertIndex(DataGridView grid, RowSnapshot snapshot)
        {
            if (grid == null || snapshot == null)
            {
                return 0;
            }

            int idx;
            if (snapshot.PreviousGeneratedSnapshot != null)
            {
                idx = FindRow(grid, snapshot.PreviousGeneratedSnapshot, false);
                if (idx >= 0)
                {
                    return ClampInsertIndex(grid, idx + 1);
                }
            }
            if (snapshot.NextGeneratedSnapshot != null)
            {
                idx = FindRow(grid, snapshot.NextGeneratedSnapshot, false);
                if (idx >= 0)
                {
                    return ClampInsertIndex(grid, idx);
                }
            }
            if (!string.IsNullOrEmpty(snapshot.PreviousGeneratedPointTag))
            {
                idx = FindGeneratedRowByPointTag(grid, snapshot.Segment, snapshot.PreviousGeneratedPointTag);
                if (idx >= 0)
                {
                    return ClampInsertIndex(grid, idx + 1);
                }
            }
            if (!string.IsNullOrEmpty(snapshot.NextGeneratedPointTag))
            {
                idx = FindGeneratedRowByPointTag(grid, snapshot.Segment, snapshot.NextGeneratedPointTag);
                if (idx >= 0)
                {
                    return ClampInsertIndex(grid, idx);
                }
            }

            bool takeoffSegment = string.Equals(snapshot.Segment, "AUTO_TAKEOFF", StringComparison.Ordinal);
            bool landingSegment = string.Equals(snapshot.Segment, "AUTO_LANDING", StringComparison.Ordinal);

            if (takeoffSegment)
            {
                idx = FindAnchorRow(grid, snapshot.AfterAnchor, false);
                if (idx >= 0)
                {
                    return ClampInsertIndex(grid, idx);
                }
            }
            if (landingSegment)
            {
                idx = FindAnchorRow(grid, snapshot.BeforeAnchor, true);
                if (idx >= 0)
                {
                    return ClampInsertIndex(grid, idx + 1);
                }
            }

            idx = FindAnchorRow(grid, snapshot.AfterAnchor, false);
            if (idx >= 0)
            {
                return ClampInsertIndex(grid, idx);
            }
            idx = FindAnchorRow(grid, snapshot.BeforeAnchor, true);
            if (idx >= 0)
            {
                return ClampInsertIndex(grid, idx + 1);
            }

            return ClampInsertIndex(grid, snapshot.InsertIndex);
        }

        /// <summary>
        /// Clamps into [0, last insertable position], which excludes the slot after the new-row
        /// placeholder. Example: 5 rows where the last is the placeholder allows at most 4, so 9
        /// becomes 4 and -2 becomes 0. An empty grid gives 0.
        /// </summary>
        private static int ClampInsertIndex(DataGridView grid, int idx)
        {
            if (idx < 0) idx = 0;
            int rowCount = 0;
            try { rowCount = grid != null ? grid.Rows.Count : 0; }
            catch { rowCount = 0; }
            if (rowCount <= 0)
            {
                return 0;
            }
            bool endsWithNewRow = false;
            try { endsWithNewRow = grid.Rows[rowCount - 1] != null && grid.Rows[rowCount - 1].IsNewRow; }
            catch { }
            int allowedMax = endsWithNewRow ? rowCount - 1 : rowCount;
            if (idx > allowedMax) idx = allowedMax;
            return idx;
        }

        /// <summary>
        /// Returns the first row in grid order whose Tag has this exact Segment and PointTag; null
        /// segment compares as empty.
        /// </summary>
        private static int FindGeneratedRowByPointTag(DataGridView grid, string segment, string pointTag)
        {
            if (grid == null || string.IsNullOrEmpty(pointTag))
            {
                return -1;
            }
            try
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow)
                    {
                        continue;
                    }
                    string rowSegment = ReadMarkerText(row.Tag, "Segment");
                    string rowPoint = ReadMarkerText(row.Tag, "PointTag");
                    if (string.Equals(rowSegment, segment ?? "", StringComparison.Ordinal) &&
                        string.Equals(rowPoint, pointTag, StringComparison.Ordinal))
                    {
                        return i;
                    }
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Finds the row a captured anchor now occupies, scanning from the end when preferLastMatch
        /// is set (before-anchors) and from the start otherwise (after-anchors). It matches by
        /// stable identity, or by strict values when the anchor has no identity, and returns -1 for
        /// a null anchor, no match, or an exception.
        /// </summary>
        private static int FindAnchorRow(DataGridView grid, RowAnchor anchor, bool preferLastMatch)
        {
            if (grid == null || anchor == null)
            {
                return -1;
            }

            try
            {
                int start = preferLastMatch ? grid.Rows.Count - 1 : 0;
                int end = preferLastMatch ? -1 : grid.Rows.Count;
                int step = preferLastMatch ? -1 : 1;
                for (int i = start; i != end; i += step)
                {
                    DataGridViewRow row = grid.Rows[i];
                    if (row == null || row.IsNewRow)
                    {
                        continue;
                    }
                    // Anchors deliberately skip generated/virtual rows so a
                    // missing endpoint does not become its own restore anchor.
                    if (IsTakeoffLandingGeneratedMarker(row.Tag))
                    {
                        continue;
                    }
                    if (anchor.StableIdentity != null && anchor.StableIdentity.Matches(grid, row))
                    {
                        return i;
                    }
                    if (anchor.StableIdentity == null && RowValuesMatch(row, anchor.Values, true))
                    {
                        return i;
                    }
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// True for Tags whose Segment reads exactly AUTO_TAKEOFF or AUTO_LANDING. Anchor capture
        /// and anchor search both skip such rows.
        /// </summary>
        private static bool IsTakeoffLandingGeneratedMarker(object tag)
        {
            string segment = ReadMarkerText(tag, "Segment");
            return string.Equals(segment, "AUTO_TAKEOFF", StringComparison.Ordinal) ||
                   string.Equals(segment, "AUTO_LANDING", StringComparison.Ordinal);
        }

        private static bool RowLooksLike(DataGridViewRow row, RowSnapshot snapshot)
        {
            if (row == null || snapshot == null)
            {
                return false;
            }
            string segment = ReadMarkerText(row.Tag, "Segment");
            string pointTag = ReadMarkerText(row.Tag, "PointTag");
            if (!string.IsNullOrEmpty(segment) || !string.IsNullOrEmpty(pointTag))
            {
                if (!string.Equals(segment, snapshot.Segment ?? "", StringComparison.Ordinal))
                {
                    return false;
                }
                if (!string.Equals(pointTag, snapshot.PointTag ?? "", StringComparison.Ordinal))
                {
                    return false;
                }
            }

            if (snapshot.StableIdentity != null)
            {
                return snapshot.StableIdentity.Matches(row.DataGridView, row);
            }

            return RowValuesMatch(row, snapshot, false);
        }

        private static bool RowValuesMatch(DataGridViewRow row, RowSnapshot snapshot, bool strict)
        {
            return snapshot != null && RowValuesMatch(row, snapshot.Values, strict);
        }

        /// <summary>
        /// Compares cells by their invariant-culture text up to the shorter of row and values,
        /// skipping positions where both are empty. Nothing compared counts as a match. Strict mode
        /// needs max(4, ceil(0.9 * compared)) matches, capped at compared: 12 compared need 11, 3
        /// compared need all 3. Non-strict mode needs min(4, compared).
        /// </summary>
        private static bool RowValuesMatch(DataGridViewRow row, object[] values, bool strict)
        {
            if (row == null || values == null)
            {
                return false;
            }

            int compared = 0;
            int matched = 0;
            int max = Math.Min(row.Cells.Count, values.Length);
            for (int i = 0; i < max; i++)
            {
                object current = null;
                try { current = row.Cells[i].Value; }
                catch { }
                object captured = values[i];
                string left = Convert.ToString(current, CultureInfo.InvariantCulture) ?? "";
                string right = Convert.ToString(captured, CultureInfo.InvariantCulture) ?? "";
                if (left.Length == 0 && right.Length == 0)
                {
                    continue;
                }
                compared++;
                if (string.Equals(left, right, StringComparison.Ordinal))
                {
                    matched++;
                }
            }

            if (compared == 0)
            {
                return true;
            }
            if (!strict)
            {
                return matched >= Math.Min(4, compared);
            }
            int required = Math.Max(4, (int)Math.Ceiling(compared * 0.9));
            if (required > compared)
            {
                required = compared;
            }
            return matched >= required;
        }

        /// <summary>
        /// Copies captured values into the first min(cells, values) cells; extra cells on the row
        /// keep their current values.
        /// </summary>
        private static void RestoreValues(DataGridViewRow row, object[] values)
        {
            if (row == null || values == null)
            {
                return;
            }
            int max = Math.Min(row.Cells.Count, values.Length);
            for (int i = 0; i < max; i++)
            {
                row.Cells[i].Value = values[i];
            }
        }

        /// <summary>
        /// Asks the coordinator to absorb native history at once, then re-asks on an 80 ms WinForms
        /// timer up to six more times, for about half a second, while the mission fingerprint stays
        /// as it was when scheduled. Scheduling again replaces the fingerprint and label, resets
        /// the count and bumps Version, and reuses a live timer or creates a new one.
        /// </summary>
        private static void ScheduleQuantumOwnedNativeHistoryAbsorption(DataGridView grid, string segment, int rowCount)
        {
            if (grid == null || grid.IsDisposed) return;
            string expected = ComputeMissionCoreFingerprint(grid);
            string label = "TakeoffLanding:" + segment + ":" + rowCount.ToString(CultureInfo.InvariantCulture);
            global::RotateWaypointsPlugin1.CommercialUndoCoordinator.AbsorbMpNativeHistoryOwnedByQuantum(label + ":immediate");
            try
            {
                HistoryAbsorbState state = HistoryAbsorbStates.GetValue(grid, delegate (DataGridView ignored)
                {
                    return new HistoryAbsorbState();
                });
                lock (state.Sync)
                {
                    state.ExpectedFingerprint = expected;
                    state.Label = label;
                    // Six deferred ticks at an 80 ms interval; the count is reset on each
                    // reschedule, so a burst of changes extends the window.
                    state.Remaining = 6;
                    state.Version++;
                    if (state.Timer == null)
                    {
                        state.Timer = new System.Windows.Forms.Timer();
                        state.Timer.Interval = 80;
                        state.Timer.Tick += delegate (object sender, EventArgs args)
                        {
                            HistoryAbsorbTick(grid, state);
                        };
                    }
                    // Stop then Start restarts the interval, so the first deferred tick comes 80
                    // ms after the latest schedule.
                    state.Timer.Stop();
                    state.Timer.Start();
                }
            }
            catch (Exception ex)
            {
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("UndoTimeline", "MpNativeHistory.AbsorbScheduleFailed", ex, "label", label);
            }
        }

        /// <summary>
        /// Copies the state under the lock, then compares the current fingerprint to the expected
        /// one outside it. A changed or disposed mission stops the timer for this version,
        /// otherwise one deferred absorb runs and the count drops. If a reschedule happened during
        /// the absorb, the new version keeps its own count and this tick leaves it alone.
        /// </summary>
        private static void HistoryAbsorbTick(DataGridView grid, HistoryAbsorbState state)
        {
            if (state == null) return;
            string expected;
            string label;
            int version;
            lock (state.Sync)
            {
                expected = state.ExpectedFingerprint;
                label = state.Label;
                version = state.Version;
            }
            try
            {
                if (grid == null || grid.IsDisposed || !string.Equals(ComputeMissionCoreFingerprint(grid), expected, StringComparison.Ordinal))
                {
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("UndoTimeline", "MpNativeHistory.AbsorbSkippedMissionChanged", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info, "label", label);
                    StopHistoryAbsorbTimer(state, version);
                    return;
                }
                global::RotateWaypointsPlugin1.CommercialUndoCoordinator.AbsorbMpNativeHistoryOwnedByQuantum(label + ":deferred");
                lock (state.Sync)
                {
                    if (state.Version != version) return;
                    state.Remaining--;
                    if (state.Remaining <= 0)
                    {
                        StopHistoryAbsorbTimerNoLock(state);
                    }
                }
            }
            catch (Exception ex)
            {
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("UndoTimeline", "MpNativeHistory.AbsorbTickFailed", ex, "label", label);
                StopHistoryAbsorbTimer(state, version);
            }
        }

        /// <summary>
        /// Stops only if no reschedule has happened since the caller read version, so a stale tick
        /// cannot stop a newer schedule's timer.
        /// </summary>
        private static void StopHistoryAbsorbTimer(HistoryAbsorbState state, int version)
        {
            if (state == null) return;
            lock (state.Sync)
            {
                if (state.Version != version) return;
                StopHistoryAbsorbTimerNoLock(state);
            }
        }

        /// <summary>
        /// Disposes and forgets the timer, so the next schedule creates a new one and attaches a
        /// new Tick handler.
        /// </summary>
        private static void StopHistoryAbsorbTimerNoLock(HistoryAbsorbState state)
        {
            try { if (state.Timer != null) state.Timer.Stop(); } catch { }
            try { if (state.Timer != null) state.Timer.Dispose(); } catch { }
            state.Timer = null;
            state.Remaining = 0;
        }

        /// <summary>
        /// Hashes the nine core columns of every real row, then the row count, then the home
        /// location, into 16 uppercase hex digits. Each value is followed by a 0xFF separator step,
        /// so "1" then "23" hashes differently from "12" then "3". A missing column contributes an
        /// empty value for each row, and an exception ends the row loop but still hashes the count
        /// and home.
        /// </summary>
        private static string ComputeMissionCoreFingerprint(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed)
            {
                return "";
            }
            int[] columns = ResolveMissionCoreColumns(grid);
            unchecked
            {
                // Offset basis and prime of 64-bit FNV-1a; unchecked lets the multiply wrap modulo
                // 2^64.
                ulong hash = 1469598103934665603UL;
                Action<string> add = delegate (string value)
                {
                    string text = value ?? "";
                    for (int i = 0; i < text.Length; i++)
                    {
                        // Each UTF-16 code unit is XORed in whole, not byte by byte.
                        hash ^= text[i];
                        hash *= 1099511628211UL;
                    }
                    hash ^= 0xFF;
                    hash *= 1099511628211UL;
                };
                int rows = 0;
                try
                {
                    for (int r = 0; r < grid.Rows.Count; r++)
                    {
                        DataGridViewRow row = grid.Rows[r];
                        if (row == null || row.IsNewRow) continue;
                        rows++;
                        for (int c = 0; c < columns.Length; c++)
                        {
                            int column = columns[c];
                            object value = column >= 0 && column < row.Cells.Count ? row.Cells[column].Value : null;
                            add(NormalizeCell(value));
                        }
                    }
                }
                catch { }
                add(rows.ToString(CultureInfo.InvariantCulture));
                add(ReadHomeFingerprint());
                return hash.ToString("X16", CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Uses the planned home when it passes IsValidLatLng and otherwise the reported home,
        /// formatted with G17 so any change in the double changes the text. Missing connection
        /// state and exceptions give fixed sentinel strings, so they hash the same every time.
        /// </summary>
        private static string ReadHomeFingerprint()
        {
            try
            {
                CurrentState cs = MainV2.comPort != null && MainV2.comPort.MAV != null ? MainV2.comPort.MAV.cs : null;
                if (cs == null) return "HOME:<none>";
                double lat = cs.PlannedHomeLocation.Lat;
                double lng = cs.PlannedHomeLocation.Lng;
                double alt = cs.PlannedHomeLocation.Alt;
                if (!IsValidLatLng(lat, lng))
                {
                    lat = cs.HomeLocation.Lat;
                    lng = cs.HomeLocation.Lng;
                    alt = cs.HomeLocation.Alt;
                }
                return "HOME:" +
                    lat.ToString("G17", CultureInfo.InvariantCulture) + ":" +
                    lng.ToString("G17", CultureInfo.InvariantCulture) + ":" +
                    alt.ToString("G17", CultureInfo.InvariantCulture);
            }
            catch { return "HOME:<error>"; }
        }

        /// <summary>
        /// Index order is fixed: 0 command, 1 frame, 2 to 5 Param1 to Param4, 6 lat, 7 lng, 8 alt.
        /// StableRowIdentity reads cols[0] to cols[8] in this order, and any entry can be -1 when
        /// no column matches.
        /// </summary>
        private static int[] ResolveMissionCoreColumns(DataGridView grid)
        {
            return new int[]
            {
                FindColumnIndex(grid, "Command", "Cmd", "命令"),
                FindColumnIndex(grid, "Frame", "坐标系"),
                FindColumnIndex(grid, "Param1", "P1"),
                FindColumnIndex(grid, "Param2", "P2"),
                FindColumnIndex(grid, "Param3", "P3"),
                FindColumnIndex(grid, "Param4", "P4"),
                FindColumnIndex(grid, "Lat", "Latitude", "纬度"),
                FindColumnIndex(grid, "Lng", "Lon", "Long", "Longitude", "经度"),
                FindColumnIndex(grid, "Alt", "Altitude", "高度")
            };
        }

        /// <summary>
        /// A column index of -1 reads as an empty string, which StableRowIdentity then compares
        /// like any other value.
        /// </summary>
        private static string ReadCoreText(DataGridViewRow row, int column)
        {
            if (row == null || column < 0 || column >= row.Cells.Count)
            {
                return "";
            }
            object value = null;
            try { value = row.Cells[column].Value; }
            catch { }
            return NormalizeCell(value);
        }

        /// <summary>
        /// double and float are accepted unless NaN or infinite, and decimal is converted directly.
        /// Other values are read as invariant text after replacing full-width and ASCII commas with
        /// dots, so "30,5" reads as 30.5. Null, DBNull, an unreadable cell or unparsable text gives
        /// false with value 0.
        /// </summary>
        private static bool TryReadCoreDouble(DataGridViewRow row, int column, out double value)
        {
            value = 0;
            if (row == null || column < 0 || column >= row.Cells.Count)
            {
                return false;
            }
            object raw = null;
            try { raw = row.Cells[column].Value; }
            catch { return false; }
            if (raw == null || raw == DBNull.Value) return false;
            if (raw is double) { value = (double)raw; return !double.IsNaN(value) && !double.IsInfinity(value); }
            if (raw is float) { value = (float)raw; return !double.IsNaN(value) && !double.IsInfinity(value); }
            if (raw is decimal) { value = (double)(decimal)raw; return true; }
            string text = (Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "").Trim().Replace('，', '.').Replace(',', '.');
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                !double.IsNaN(value)) return !double.IsInfinity(value);
            return false;
        }

        /// <summary>
        /// Numbers are normalised through G17, so "1", "1.0" and " 1,0 " all become "1". Other text
        /// is trimmed, comma-adjusted and uppercased, so "waypoint" becomes "WAYPOINT". Null and
        /// DBNull become "".
        /// </summary>
        private static string NormalizeCell(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return "";
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            text = text.Trim().Replace('，', '.').Replace(',', '.');
            double parsed;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) &&
                !double.IsNaN(parsed) && !double.IsInfinity(parsed))
            {
                return parsed.ToString("G17", CultureInfo.InvariantCulture);
            }
            return text.ToUpperInvariant();
        }

        /// <summary>
        /// Both present: they must differ by at most the tolerance. Both missing: match. Only one
        /// present: it must be within the tolerance of zero. Example: a captured missing altitude
        /// matches a live 0.0005 but not a live 0.5.
        /// </summary>
        private static bool NumericFieldMatches(bool expectedHasValue, double expectedValue, bool actualHasValue, double actualValue, double tolerance)
        {
            if (expectedHasValue && actualHasValue)
            {
                return Math.Abs(expectedValue - actualValue) <= tolerance;
            }
            if (!expectedHasValue && !actualHasValue)
            {
                return true;
            }
            return Math.Abs(expectedHasValue ? expectedValue : actualValue) <= tolerance;
        }

        /// <summary>
        /// Same rules as NumericFieldMatches, but two present values are compared with wrap-around
        /// distance.
        /// </summary>
        private static bool LongitudeFieldMatches(bool expectedHasValue, double expectedValue, bool actualHasValue, double actualValue, double tolerance)
        {
            if (expectedHasValue && actualHasValue)
            {
                return LongitudeDistanceDegrees(expectedValue, actualValue) <= tolerance;
            }
            if (!expectedHasValue && !actualHasValue)
            {
                return true;
            }
            return Math.Abs(expectedHasValue ? expectedValue : actualValue) <= tolerance;
        }

        /// <summary>
        /// Distance on the circle of longitudes, from 0 to 180. Example: 179.9 and -179.9 give
        /// 359.8 mod 360, folded to 0.2.
        /// </summary>
        private static double LongitudeDistanceDegrees(double a, double b)
        {
            double delta = Math.Abs(a - b) % 360.0;
            return delta > 180.0 ? 360.0 - delta : delta;
        }

        /// <summary>
        /// Reads a field, or failing that a property, of the given name from the Tag by reflection,
        /// public or not, converted with the invariant culture. Any missing member, null value or
        /// exception gives an empty string, so callers cannot tell an absent marker from an empty
        /// one.
        /// </summary>
        private static string ReadMarkerText(object marker, string memberName)
        {
            if (marker == null || string.IsNullOrEmpty(memberName))
            {
                return "";
            }
            try
            {
                Type type = marker.GetType();
                FieldInfo field = type.GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    return Convert.ToString(field.GetValue(marker), CultureInfo.InvariantCulture) ?? "";
                }
                PropertyInfo property = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (property != null)
                {
                    return Convert.ToString(property.GetValue(marker, null), CultureInfo.InvariantCulture) ?? "";
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Refresh queue state per grid, used by ScheduleGeneratedRouteRefresh.
        /// </summary>
        private static readonly ConditionalWeakTable<DataGridView, RefreshState> RefreshStates = new ConditionalWeakTable<DataGridView, RefreshState>();
        /// <summary>
        /// Registered generated snapshots per grid; every access locks RouteRegistry.Sync.
        /// </summary>
        private static readonly ConditionalWeakTable<DataGridView, RouteRegistry> RouteRegistries = new ConditionalWeakTable<DataGridView, RouteRegistry>();
        private static readonly ConditionalWeakTable<DataGridView, LiveOwnershipTrackingState> LiveOwnershipTrackingStates = new ConditionalWeakTable<DataGridView, LiveOwnershipTrackingState>();
        /// <summary>
        /// Ownership token per live row object; keyed by reference, so a row that replaces another
        /// starts with no token until rebound.
        /// </summary>
        private static readonly ConditionalWeakTable<DataGridViewRow, GeneratedRowOwnershipToken> GeneratedRowOwnershipTokens = new ConditionalWeakTable<DataGridViewRow, GeneratedRowOwnershipToken>();
        /// <summary>
        /// Deferred history-absorb timer state per grid.
        /// </summary>
        private static readonly ConditionalWeakTable<DataGridView, HistoryAbsorbState> HistoryAbsorbStates = new ConditionalWeakTable<DataGridView, HistoryAbsorbState>();

        /// <summary>
        /// Queued: a refresh delegate is pending or running. Dirty: a request arrived since the
        /// last pass started. LatestSnapshot: the newest non-null snapshot requested. All three are
        /// read and written only under Sync.
        /// </summary>
        private sealed class RefreshState
        {
            internal bool Queued;
            internal bool Dirty;
            internal RowSnapshot LatestSnapshot;
            internal readonly object Sync = new object();
        }

        /// <summary>
        /// One virtual takeoff row found by CollectVirtualTakeoffRows, with its index, Tag and
        /// identity at collection time; Snapshot is set only when the row was reached through the
        /// registry.
        /// </summary>
        private sealed class VirtualTakeoffRowToken
        {
            internal DataGridViewRow Row;
            internal int OriginalIndex;
            internal object TagObject;
            internal StableRowIdentity Identity;
            internal RowSnapshot Snapshot;
        }

        /// <summary>
        /// Snapshots are ordered oldest to newest, which the newest-first scans and the
        /// oldest-first eviction rely on.
        /// </summary>
        private sealed class RouteRegistry
        {
            internal readonly object Sync = new object();
            internal readonly List<RowSnapshot> Snapshots = new List<RowSnapshot>();
        }

        /// <summary>
        /// Ties a live row to its canonical snapshot. The Guid Id distinguishes tokens in rebuild
        /// bookkeeping and keys ConflictTelemetryCounts, which counts conflicts per opposing token
        /// Id.
        /// </summary>
        private sealed class GeneratedRowOwnershipToken
        {
            internal readonly Guid Id = Guid.NewGuid();
            internal string Segment;
            internal string PointTag;
            internal RowSnapshot CanonicalSnapshot;
            internal readonly object ConflictTelemetrySync = new object();
            internal readonly Dictionary<Guid, int> ConflictTelemetryCounts = new Dictionary<Guid, int>();
        }

        /// <summary>
        /// Attached: the three grid event handlers are subscribed. RefreshPending: a full ownership
        /// refresh is queued.
        /// </summary>
        private sealed class LiveOwnershipTrackingState
        {
            internal bool Attached;
            internal bool RefreshPending;
            internal readonly object Sync = new object();
        }

        /// <summary>
        /// GeneratedCount is the number of rows that had a token; Rows holds every real row in grid
        /// order.
        /// </summary>
        private sealed class NativeMissionOwnershipCapture
        {
            internal int GeneratedCount;
            internal readonly List<NativeMissionOwnershipEntry> Rows = new List<NativeMissionOwnershipEntry>();
        }

        private sealed class NativeMissionOwnershipEntry
        {
            internal int Ordinal;
            internal StableRowIdentity Identity;
            internal GeneratedRowOwnershipToken Token;
        }

        /// <summary>
        /// Undoable presence of one generated row. The key comes from the snapshot's BatchKey, so
        /// an op and its Inverse share it, and IsInverseOf is true for the same key with the
        /// opposite direction. TryCoalesce never merges.
        /// </summary>
        private sealed class GeneratedRowOp : IReversibleOperation<UnitState>, IAlgebraicHints
        {
            private readonly RowSnapshot _snapshot;
            private readonly bool _ensurePresent;
            private readonly string _key;
            /// <summary>
            /// Not readonly because the first Apply clears it; after that the op behaves as a plain
            /// insert or remove.
            /// </summary>
            private bool _registerExistingFirstApply;

            internal GeneratedRowOp(RowSnapshot snapshot, bool ensurePresent)
                : this(snapshot, ensurePresent, false)
            {
            }

            internal GeneratedRowOp(RowSnapshot snapshot, bool ensurePresent, bool registerExistingFirstApply)
            {
                _snapshot = snapshot ?? throw new ArgumentNullException("snapshot");
                _ensurePresent = ensurePresent;
                _registerExistingFirstApply = registerExistingFirstApply;
                _key = "takeoff-landing-generated-row/" + _snapshot.BatchKey;
            }

            public string Label
            {
                // The removing direction prefixes fixed text to the customer label, so undo and
                // redo entries read differently.
                get { return _ensurePresent ? _snapshot.CustomerLabel : "撤回" + _snapshot.CustomerLabel; }
            }

            public CoalesceKey Key
            {
                get { return CoalesceKey.Create(_key); }
            }

            int IAlgebraicHints.AbelianClass { get { return AbelianClassTakeoffLandingGeneratedRow; } }
            bool IAlgebraicHints.IsInverseOf(object other)
            {
                GeneratedRowOp op = other as GeneratedRowOp;
                return op != null && string.Equals(op._key, _key, StringComparison.Ordinal) && op._ensurePresent != _ensurePresent;
            }

            /// <summary>
            /// The first Apply of a registering op checks that the row is present and reinserts it
            /// only if it is missing. Otherwise the op inserts through EnsurePresent or removes
            /// through RemovePresent, both arming the deferred projection marker. Any failure
            /// throws InvalidOperationException carrying the customer label.
            /// </summary>
            public void Apply(ref UnitState state)
            {
                bool registerExisting = _registerExistingFirstApply;
                if (registerExisting) _registerExistingFirstApply = false;
                string beginAction = registerExisting ? "RecordExistingGeneratedRow.Begin" :
                    _ensurePresent ? "RedoGeneratedRow.Begin" : "UndoGeneratedRow.Begin";
                string endAction = registerExisting ? "RecordExistingGeneratedRow.End" :
                    _ensurePresent ? "RedoGeneratedRow.End" : "UndoGeneratedRow.End";
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                    "TakeoffLandingUndo",
                    beginAction,
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Trace,
                    "segment", _snapshot != null ? _snapshot.Segment : "",
                    "pointTag", _snapshot != null ? _snapshot.PointTag : "",
                    "insertIndex", _snapshot != null ? _snapshot.InsertIndex : -1,
                    "label", _snapshot != null ? _snapshot.CustomerLabel : "");
                if (registerExisting)
                {
                    bool currentlyPresent = false;
                    try
                    {
                        // The presence check may use the value-only fallback, so a row with no
                        // stable identity can still be confirmed from nearby values.
                        currentlyPresent = _snapshot != null && _snapshot.Grid != null && !_snapshot.Grid.IsDisposed &&
                                           FindRow(_snapshot.Grid, _snapshot, true) >= 0;
                    }
                    catch { currentlyPresent = false; }
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", currentlyPresent ? "RecordExistingGeneratedRow.Present" : "RecordExistingGeneratedRow.Missing", currentlyPresent ? global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info : global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Warn, "segment", _snapshot != null ? _snapshot.Segment : "", "pointTag", _snapshot != null ? _snapshot.PointTag : "", "label", _snapshot != null ? _snapshot.CustomerLabel : "");
                    if (!currentlyPresent && !EnsurePresent(_snapshot, false))
                    {
                        throw new InvalidOperationException("自动生成航点登记恢复失败：" + _snapshot.CustomerLabel);
                    }
                    SetSnapshotPresence(_snapshot, true);
                }
                else if (_ensurePresent)
                {
                    if (!EnsurePresent(_snapshot, true))
                    {
                        throw new InvalidOperationException("自动生成航点重做失败：" + _snapshot.CustomerLabel);
                    }
                }
                else
                {
                    if (!RemovePresent(_snapshot, true))
                    {
                        throw new InvalidOperationException("自动生成航点撤回失败：" + _snapshot.CustomerLabel);
                    }
                }
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                    "TakeoffLandingUndo",
                    endAction,
                    global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Trace,
                    "segment", _snapshot != null ? _snapshot.Segment : "",
                    "pointTag", _snapshot != null ? _snapshot.PointTag : "");
            }

            /// <summary>
            /// The two-argument constructor never sets the register flag, so the inverse always
            /// acts as a plain insert or remove.
            /// </summary>
            public IReversibleOperation<UnitState> Inverse()
            {
                return new GeneratedRowOp(_snapshot, !_ensurePresent);
            }

            public bool TryCoalesce(IReversibleOperation<UnitState> next, out IReversibleOperation<UnitState> merged)
            {
                merged = null;
                return false;
            }
        }

        /// <summary>
        /// Undoable presence of a whole route. Every instance, including one made by Inverse, gets
        /// a fresh Guid key, and IsInverseOf always returns false. The snapshot list is shared by
        /// reference with the inverse, so both directions act on the same snapshot objects.
        /// </summary>
        private sealed class GeneratedRouteBatchPresenceOp : IReversibleOperation<UnitState>, IAlgebraicHints
        {
            private readonly List<RowSnapshot> _snapshots;
            private readonly bool _ensurePresent;
            private readonly string _label;
            private readonly string _key;

            internal GeneratedRouteBatchPresenceOp(List<RowSnapshot> snapshots, bool ensurePresent, string label)
            {
                if (snapshots == null || snapshots.Count == 0)
                {
                    throw new ArgumentException("snapshots 不能为空", "snapshots");
                }
                _snapshots = snapshots;
                _ensurePresent = ensurePresent;
                _label = label ?? "自动生成航线替换";
                _key = "takeoff-landing-generated-route-batch/" + Guid.NewGuid().ToString("N");
            }

            public string Label { get { return _label; } }
            public CoalesceKey Key { get { return CoalesceKey.Create(_key); } }
            int IAlgebraicHints.AbelianClass { get { return AbelianClassTakeoffLandingGeneratedRow; } }
            bool IAlgebraicHints.IsInverseOf(object other) { return false; }

            /// <summary>
            /// Dispatches to the batch insert or removal with the deferred projection marker armed,
            /// and throws on failure.
            /// </summary>
            public void Apply(ref UnitState state)
            {
                RowSnapshot first = _snapshots.Count > 0 ? _snapshots[0] : null;
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "RouteBatch.Apply.Begin", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Trace, "label", _label, "ensurePresent", _ensurePresent, "rows", _snapshots.Count, "segment", first != null ? first.Segment : "");
                bool ok = _ensurePresent
                    ? EnsureBatchPresent(_snapshots, true)
                    : EnsureBatchAbsent(_snapshots, true);
                if (!ok)
                {
                    throw new InvalidOperationException((_ensurePresent ? "恢复" : "移除") + "自动生成航线批次失败。");
                }
                global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "RouteBatch.Apply.End", global::RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info, "label", _label, "ensurePresent", _ensurePresent, "rows", _snapshots.Count);
            }

            public IReversibleOperation<UnitState> Inverse()
            {
                return new GeneratedRouteBatchPresenceOp(_snapshots, !_ensurePresent, _label);
            }

            public bool TryCoalesce(IReversibleOperation<UnitState> next, out IReversibleOperation<UnitState> merged)
            {
                merged = null;
                return false;
            }
        }

        /// <summary>
        /// Captured state of one generated row: the grid and current row, the captured cell values
        /// and Tag, route position (ordinal, neighbours, anchors), identity, presence, and the
        /// RegistrySource chain that links replacement snapshots to their canonical entry.
        /// </summary>
        private sealed class RowSnapshot
        {
            internal DataGridView Grid;
            internal DataGridViewRow RowRef;
            internal int InsertIndex;
            internal object[] Values;
            internal object TagObject;
            internal string Segment;
            internal string PointTag;
            internal string CustomerSegmentName;
            internal int StepIndex;
            internal int RouteOrdinal;
            internal string PreviousGeneratedPointTag;
            internal string NextGeneratedPointTag;
            internal RowSnapshot PreviousGeneratedSnapshot;
            internal RowSnapshot NextGeneratedSnapshot;
            internal RowAnchor BeforeAnchor;
            internal RowAnchor AfterAnchor;
            internal string BatchKey;
            internal string CustomerLabel;
            internal StableRowIdentity StableIdentity;
            internal bool IsPresent;
            internal RowSnapshot RegistrySource;
            internal GeneratedRowOwnershipToken OwnershipToken;

            /// <summary>
            /// Copies one value per grid column, so the row must have at least as many cells as the
            /// grid has columns. A missing PointTag in the Tag falls back to "P" plus stepIndex,
            /// and an empty segment argument falls back to the Tag's Segment. Each snapshot gets
            /// its own BatchKey Guid and starts marked present.
            /// </summary>
            internal static RowSnapshot Capture(DataGridView grid, DataGridViewRow row, string segment, string customerSegmentName, int stepIndex)
            {
                int columnCount = grid.Columns.Count;
                object[] values = new object[columnCount];
                for (int c = 0; c < columnCount; c++)
                {
                    values[c] = row.Cells[c].Value;
                }

                string pointTag = ReadMarkerText(row.Tag, "PointTag");
                if (string.IsNullOrEmpty(pointTag))
                {
                    pointTag = "P" + stepIndex.ToString(CultureInfo.InvariantCulture);
                }
                string effectiveSegment = !string.IsNullOrEmpty(segment) ? segment : ReadMarkerText(row.Tag, "Segment");
                string effectiveName = !string.IsNullOrEmpty(customerSegmentName) ? customerSegmentName : "自动生成航线";
                return new RowSnapshot
                {
                    Grid = grid,
                    RowRef = row,
                    InsertIndex = row.Index,
                    Values = values,
                    TagObject = row.Tag,
                    Segment = effectiveSegment ?? "",
                    PointTag = pointTag,
                    CustomerSegmentName = effectiveName,
                    StepIndex = stepIndex,
                    PreviousGeneratedPointTag = "",
                    NextGeneratedPointTag = "",
                    BeforeAnchor = RowAnchor.CaptureNearestStable(grid, row.Index, -1),
                    AfterAnchor = RowAnchor.CaptureNearestStable(grid, row.Index, 1),
                    BatchKey = Guid.NewGuid().ToString("N"),
                    CustomerLabel = effectiveName + "航点 " + pointTag,
                    StableIdentity = StableRowIdentity.Capture(grid, row),
                    IsPresent = true
                };
            }
        }

        private sealed class RowAnchor
        {
            internal object[] Values;
            internal object TagObject;
            internal string Segment;
            internal string PointTag;
            internal StableRowIdentity StableIdentity;

            /// <summary>
            /// Walks from fromIndex in the given direction, skipping the placeholder and
            /// AUTO_TAKEOFF/AUTO_LANDING rows, and captures the first other row. Example: from row
            /// 5 going up, with rows 4 and 3 generated, row 2 is captured. A direction of 0 or
            /// reaching the end returns null.
            /// </summary>
            internal static RowAnchor CaptureNearestStable(DataGridView grid, int fromIndex, int direction)
            {
                if (grid == null || direction == 0)
                {
                    return null;
                }
                try
                {
                    for (int i = fromIndex + direction; i >= 0 && i < grid.Rows.Count; i += direction)
                    {
                        DataGridViewRow row = grid.Rows[i];
                        if (row == null || row.IsNewRow)
                        {
                            continue;
                        }
                        if (IsTakeoffLandingGeneratedMarker(row.Tag))
                        {
                            continue;
                        }
                        return Capture(row);
                    }
                }
                catch { }
                return null;
            }

            private static RowAnchor Capture(DataGridViewRow row)
            {
                if (row == null)
                {
                    return null;
                }
                int c = row.Cells.Count;
                object[] values = new object[c];
                for (int i = 0; i < c; i++)
                {
                    try { values[i] = row.Cells[i].Value; }
                    catch { }
                }
                return new RowAnchor
                {
                    Values = values,
                    TagObject = row.Tag,
                    Segment = ReadMarkerText(row.Tag, "Segment"),
                    PointTag = ReadMarkerText(row.Tag, "PointTag"),
                    StableIdentity = StableRowIdentity.Capture(row.DataGridView, row)
                };
            }
        }

        /// <summary>
        /// Remaining counts deferred ticks left; Version increases on every schedule so stale stops
        /// can be recognised. All fields are read and written under Sync.
        /// </summary>
        private sealed class HistoryAbsorbState
        {
            internal System.Windows.Forms.Timer Timer;
            internal int Remaining;
            internal int Version;
            internal string ExpectedFingerprint = "";
            internal string Label = "";
            internal readonly object Sync = new object();
        }

        /// <summary>
        /// Value identity of a mission row built from the nine core columns, with a flag per
        /// numeric field recording whether it parsed. Matches compares command and frame text
        /// ignoring case, params within 1e-9, latitude within 1e-7, wrapped longitude within 1e-7
        /// and altitude within 0.001. MatchesIgnoringCoordinates skips latitude and longitude, so a
        /// row moved to 0, 0 or to home still matches.
        /// </summary>
        private sealed class StableRowIdentity
        {
            internal string Command;
            internal string Frame;
            internal double[] Params;
            internal bool[] HasParam;
            internal double Latitude;
            internal double Longitude;
            internal double Altitude;
            internal bool HasLatitude;
            internal bool HasLongitude;
            internal bool HasAltitude;

            internal static StableRowIdentity Capture(DataGridView grid, DataGridViewRow row)
            {
                if (grid == null || row == null)
                {
                    return null;
                }
                int[] cols = ResolveMissionCoreColumns(grid);
                StableRowIdentity identity = new StableRowIdentity();
                identity.Command = ReadCoreText(row, cols[0]);
                identity.Frame = ReadCoreText(row, cols[1]);
                identity.Params = new double[4];
                identity.HasParam = new bool[4];
                for (int i = 0; i < 4; i++)
                {
                    // HasParam records whether each parameter parsed, so a blank cell and a zero
                    // cell are told apart by the matching rules.
                    identity.HasParam[i] = TryReadCoreDouble(row, cols[2 + i], out identity.Params[i]);
                }
                identity.HasLatitude = TryReadCoreDouble(row, cols[6], out identity.Latitude);
                identity.HasLongitude = TryReadCoreDouble(row, cols[7], out identity.Longitude);
                identity.HasAltitude = TryReadCoreDouble(row, cols[8], out identity.Altitude);
                return identity;
            }

            internal bool Matches(DataGridView grid, DataGridViewRow row)
            {
                if (grid == null || row == null)
                {
                    return false;
                }
                int[] cols = ResolveMissionCoreColumns(grid);
                if (!string.Equals(Command, ReadCoreText(row, cols[0]), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                if (!string.Equals(Frame, ReadCoreText(row, cols[1]), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                for (int i = 0; i < 4; i++)
                {
                    double current;
                    bool hasCurrent = TryReadCoreDouble(row, cols[2 + i], out current);
                    if (!NumericFieldMatches(HasParam[i], Params[i], hasCurrent, current, StableParamTolerance))
                    {
                        return false;
                    }
                }
                double lat;
                double lng;
                double alt;
                bool latOk = TryReadCoreDouble(row, cols[6], out lat);
                bool lngOk = TryReadCoreDouble(row, cols[7], out lng);
                bool altOk = TryReadCoreDouble(row, cols[8], out alt);
                if (!NumericFieldMatches(HasLatitude, Latitude, latOk, lat, StableCoordinateTolerance))
                {
                    return false;
                }
                if (!LongitudeFieldMatches(HasLongitude, Longitude, lngOk, lng, StableCoordinateTolerance))
                {
                    return false;
                }
                if (!NumericFieldMatches(HasAltitude, Altitude, altOk, alt, StableAltitudeTolerance))
                {
                    return false;
                }
                return true;
            }

            internal bool MatchesIgnoringCoordinates(DataGridView grid, DataGridViewRow row)
            {
                if (grid == null || row == null)
                {
                    return false;
                }
                int[] cols = ResolveMissionCoreColumns(grid);
                if (!string.Equals(Command, ReadCoreText(row, cols[0]), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                if (!string.Equals(Frame, ReadCoreText(row, cols[1]), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                for (int i = 0; i < 4; i++)
                {
                    double current;
                    bool hasCurrent = TryReadCoreDouble(row, cols[2 + i], out current);
                    if (!NumericFieldMatches(HasParam[i], Params[i], hasCurrent, current, StableParamTolerance))
                    {
                        return false;
                    }
                }
                double alt;
                bool altOk = TryReadCoreDouble(row, cols[8], out alt);
                return NumericFieldMatches(HasAltitude, Altitude, altOk, alt, StableAltitudeTolerance);
            }
        }
    }
}
