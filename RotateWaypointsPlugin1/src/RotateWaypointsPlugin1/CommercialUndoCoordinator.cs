/*
 * Keeps one combined undo/redo order across two separate histories, a native one (MpNative) and an
 * add-on one (Quantum), by holding a stack of owner entries that says which history each undo step
 * belongs to. Callers first install providers for counts, native identity arrays and Quantum clear
 * actions; after that every public method works under SyncRoot, and most first sync the observed
 * native history so native steps made elsewhere appear as MpNative owners. Undo and Redo read the
 * top owner under the lock, run the matching delegate outside it, then take the lock again and
 * commit only if that owner is still on top. When observed counts or identities move in ways that
 * cannot be matched to owners, both owner stacks and the Quantum history are cleared. Redo is
 * routed only to Quantum, and a committed native undo drops all redo.
 */
using System;
using System.Collections.Generic;

namespace RotateWaypointsPlugin1
{
    internal static class CommercialUndoCoordinator
    {
        /// <summary>
        /// Says which history owns a step; only Quantum entries are ever moved onto the redo stack.
        /// </summary>
        private enum Source : byte
        {
            MpNative = 0,
            Quantum = 1
        }

        /// <summary>
        /// Each entry gets a fresh Guid, so Undo and Redo can tell by identity, not by label,
        /// whether the top entry changed while the lock was released.
        /// </summary>
        private sealed class OwnerEntry
        {
            internal Source Source;
            internal string Label;
            internal readonly Guid Id = Guid.NewGuid();
        }

        /// <summary>
        /// Guards every static field; helpers whose names end in NoLock expect the caller to hold
        /// it already.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// The top of each stack is the end of the list; 256 is only an initial capacity, not a
        /// limit.
        /// </summary>
        private static readonly List<OwnerEntry> UndoOwners = new List<OwnerEntry>(256);
        private static readonly List<OwnerEntry> RedoOwners = new List<OwnerEntry>(256);

        /// <summary>
        /// Used only when the identity provider is missing, throws or returns null.
        /// </summary>
        private static Func<int> _mpNativeHistoryCountProvider;
        private static Func<int[]> _mpNativeHistoryIdentityProvider;
        /// <summary>
        /// A private copy of the last identity array seen, so later changes to the provider's array
        /// cannot alter the baseline.
        /// </summary>
        private static int[] _observedMpNativeIdentities;
        private static bool _hasObservedMpNativeHistoryCount;
        private static int _observedMpNativeHistoryCount;
        /// <summary>
        /// The Quantum count providers are read through helpers that turn a missing or throwing
        /// provider into -1.
        /// </summary>
        private static Func<int> _quantumUndoCountProvider;
        private static Func<int> _quantumRedoCountProvider;
        private static Action _clearQuantumRedo;
        private static Action _clearQuantumHistory;
        private static bool _hasObservedQuantumCounts;
        private static int _observedQuantumUndoCount;
        private static int _observedQuantumRedoCount;
        /// <summary>
        /// Set while a reset runs, so a nested reset on the same thread returns at once.
        /// </summary>
        private static bool _historyResetInProgress;

        public static void ConfigureMpNativeHistoryCountProvider(Func<int> provider)
        {
            lock (SyncRoot)
            {
                _mpNativeHistoryCountProvider = provider;
                // Sets the baseline to the current count so steps that already exist are not
                // turned into owners by the next sync.
                RefreshObservedMpNativeHistoryNoLock();
            }
        }

        public static void ConfigureMpNativeHistoryIdentityProvider(Func<int[]> provider)
        {
            lock (SyncRoot)
            {
                _mpNativeHistoryIdentityProvider = provider;
                // When the provider yields null the identity snapshot also becomes null and the
                // last count is kept, so later syncs fall back to the count path.
                int[] identities = SafeNativeIdentitiesNoLock();
                _observedMpNativeIdentities = CloneIds(identities);
                if (identities != null)
                {
                    _observedMpNativeHistoryCount = identities.Length;
                    _hasObservedMpNativeHistoryCount = true;
                }
            }
        }

        public static void ConfigureQuantumHistory(
            Func<int> undoCountProvider,
            Func<int> redoCountProvider,
            Action clearRedo,
            Action clearAll)
        {
            lock (SyncRoot)
            {
                _quantumUndoCountProvider = undoCountProvider;
                _quantumRedoCountProvider = redoCountProvider;
                _clearQuantumRedo = clearRedo;
                _clearQuantumHistory = clearAll;
                // Baselines the Quantum counts so the first recorded step is measured as a delta
                // from the present state.
                RefreshObservedQuantumCountsNoLock();
            }
        }

        public static void RecordMpNativeStep(string label)
        {
            lock (SyncRoot)
            {
                // If the sync adds owners, the native step is already represented; comparing owner
                // counts before and after tells whether it did.
                int ownerCountBefore = UndoOwners.Count;
                bool hasNativeProvider = HasNativeProviderNoLock();
                SyncMpNativeHistoryNoLock("RecordMpNativeStep");
                // With no native provider the sync cannot see the step, so one owner is added by
                // hand; with a provider but no growth, the step only logs a warning and adds
                // nothing.
                if (UndoOwners.Count == ownerCountBefore && !hasNativeProvider)
                {
                    AddUndoOwnerNoLock(Source.MpNative, label ?? "MpNative");
                }
                else if (UndoOwners.Count == ownerCountBefore)
                {
                    SaBinaryBlackBoxLog.Record("UndoTimeline", "RecordMpNativeStep.NoHistoryGrowth", SaBinaryBlackBoxLog.Level.Warn,
                        "label", label ?? string.Empty,
                        "undoOwners", UndoOwners.Count,
                        "mpNativeCount", _observedMpNativeHistoryCount);
                }

                SaBinaryBlackBoxLog.Record("UndoTimeline", "RecordMpNativeStep", SaBinaryBlackBoxLog.Level.Trace,
                    "label", label ?? string.Empty,
                    "undoOwners", UndoOwners.Count,
                    "redoOwners", RedoOwners.Count,
                    "mpNativeCount", _observedMpNativeHistoryCount);
            }
        }

        public static void RecordQuantumStep(string label)
        {
            lock (SyncRoot)
            {
                // Syncing first puts any native steps taken before this call below the new Quantum
                // owner.
                SyncMpNativeHistoryNoLock("BeforeQuantumRecord");
                int undoCount = SafeQuantumUndoCountNoLock();
                int redoCount = SafeQuantumRedoCountNoLock();
                // Without a baseline, or when the undo count cannot be read, the caller is taken
                // at its word and one owner is added; the baseline is set only if the count was
                // readable.
                if (!_hasObservedQuantumCounts || undoCount < 0)
                {
                    AddUndoOwnerNoLock(Source.Quantum, label ?? "Quantum");
                    if (undoCount >= 0)
                    {
                        _observedQuantumUndoCount = undoCount;
                        _observedQuantumRedoCount = Math.Max(0, redoCount);
                        _hasObservedQuantumCounts = true;
                    }
                }
                else
                {
                    // Example: observed 4, now 5 gives delta 1 and one owner; now 7 gives delta 3
                    // and owners "label#1" to "label#3"; now 4 or less gives delta 0 or below and
                    // a reset.
                    int delta = undoCount - _observedQuantumUndoCount;
                    if (delta == 1)
                    {
                        AddUndoOwnerNoLock(Source.Quantum, label ?? "Quantum");
                    }
                    else if (delta > 1)
                    {
                        for (int i = 0; i < delta; i++)
                        {
                            AddUndoOwnerNoLock(Source.Quantum, (label ?? "Quantum") + "#" + (i + 1).ToString());
                        }
                        SaBinaryBlackBoxLog.Record("UndoTimeline", "QuantumHistory.MultiPush", SaBinaryBlackBoxLog.Level.Warn,
                            "label", label ?? string.Empty,
                            "delta", delta);
                    }
                    else
                    {
                        // Captured before the reset, because the reset refreshes the observed
                        // counts.
                        int before = _observedQuantumUndoCount;
                        ResetUnsafePluginHistoryNoLock("QuantumRecordDelta=" + delta);
                        SaBinaryBlackBoxLog.Record("UndoTimeline", "QuantumHistory.RecordMismatch", SaBinaryBlackBoxLog.Level.Error,
                            "label", label ?? string.Empty,
                            "beforeUndoCount", before,
                            "afterUndoCount", undoCount,
                            "delta", delta);
                        // Returns before the redo clear and the trace record; the reset already
                        // emptied both stacks.
                        RefreshObservedQuantumCountsNoLock();
                        return;
                    }

                    // undoCount is not negative on this branch, but redoCount may be -1 and is
                    // stored as 0.
                    _observedQuantumUndoCount = Math.Max(0, undoCount);
                    _observedQuantumRedoCount = Math.Max(0, redoCount);
                    _hasObservedQuantumCounts = true;
                }

                RedoOwners.Clear();
                SaBinaryBlackBoxLog.Record("UndoTimeline", "RecordQuantumStep", SaBinaryBlackBoxLog.Level.Trace,
                    "label", label ?? string.Empty,
                    "undoOwners", UndoOwners.Count,
                    "redoOwners", RedoOwners.Count,
                    "quantumUndoCount", _observedQuantumUndoCount,
                    "quantumRedoCount", _observedQuantumRedoCount);
            }
        }

        public static void AbsorbMpNativeHistoryOwnedByQuantum(string label)
        {
            lock (SyncRoot)
            {
                // Re-baselines without syncing, so native entries pushed during a Quantum
                // operation join the baseline and never become MpNative owners.
                int before = _observedMpNativeHistoryCount;
                RefreshObservedMpNativeHistoryNoLock();
                // Only logged; a drop gives 0 here and causes no reset. Example: before 10, after
                // 12 records 2 at Info level.
                int absorbed = Math.Max(0, _observedMpNativeHistoryCount - before);
                SaBinaryBlackBoxLog.Record("UndoTimeline", "MpNativeHistory.AbsorbedByQuantum",
                    absorbed > 0 ? SaBinaryBlackBoxLog.Level.Info : SaBinaryBlackBoxLog.Level.Trace,
                    "label", label ?? string.Empty,
                    "before", before,
                    "after", _observedMpNativeHistoryCount,
                    "absorbed", absorbed,
                    "undoOwners", UndoOwners.Count,
                    "redoOwners", RedoOwners.Count);
            }
        }

        public static void SynchronizeNativeHistory()
        {
            lock (SyncRoot)
            {
                // Lets a caller bring in native steps made elsewhere without doing anything else.
                SyncMpNativeHistoryNoLock("ExplicitSynchronize");
            }
        }

        public static bool CanUndo(Func<bool> canUndoMpNative, Func<bool> canUndoQuantum)
        {
            OwnerEntry top;
            lock (SyncRoot)
            {
                // The sync runs first so a native step taken since the last call becomes the top
                // owner and decides the answer.
                SyncMpNativeHistoryNoLock("CanUndo");
                top = UndoOwners.Count > 0 ? UndoOwners[UndoOwners.Count - 1] : null;
            }

            if (top != null)
            {
                // The delegates run outside the lock; a null or throwing delegate counts as false.
                return top.Source == Source.Quantum ? Safe(canUndoQuantum) : Safe(canUndoMpNative);
            }

            // With no owners, either history may undo, which matches Undo's fallback order of
            // Quantum, then native.
            return Safe(canUndoQuantum) || Safe(canUndoMpNative);
        }

        public static bool CanRedo(Func<bool> canRedoMpNative, Func<bool> canRedoQuantum)
        {
            OwnerEntry top;
            lock (SyncRoot)
            {
                // Unlike CanUndo there is no native sync here.
                top = RedoOwners.Count > 0 ? RedoOwners[RedoOwners.Count - 1] : null;
            }

            if (top == null)
            {
                // With no redo owners only Quantum is asked, matching Redo's fallback.
                return Safe(canRedoQuantum);
            }

            // A native owner on top always gives false, since Redo never routes to the native
            // side.
            return top.Source == Source.Quantum && Safe(canRedoQuantum);
        }

        public static bool Undo(Func<bool> undoMpNative, Func<bool> undoQuantum)
        {
            OwnerEntry expected;
            lock (SyncRoot)
            {
                // Snapshots the expected top owner; the lock is then released before any delegate
                // runs.
                SyncMpNativeHistoryNoLock("Undo.Route");
                expected = UndoOwners.Count > 0 ? UndoOwners[UndoOwners.Count - 1] : null;
            }

            // Fallback for an empty owner stack: tries Quantum first, then native, and refreshes
            // the matching baseline so the change is not later read as an outside undo and reset.
            if (expected == null)
            {
                SaBinaryBlackBoxLog.Record("UndoTimeline", "Undo.LegacyFallback", SaBinaryBlackBoxLog.Level.Warn);
                if (Safe(undoQuantum))
                {
                    lock (SyncRoot)
                    {
                        RefreshObservedQuantumCountsNoLock();
                    }
                    return true;
                }

                if (Safe(undoMpNative))
                {
                    lock (SyncRoot)
                    {
                        RefreshObservedMpNativeHistoryNoLock();
                    }
                    return true;
                }

                return false;
            }

            SaBinaryBlackBoxLog.Record("UndoTimeline", "Undo.Route", SaBinaryBlackBoxLog.Level.Trace,
                "source", expected.Source.ToString(),
                "label", expected.Label ?? string.Empty,
                "ownerId", expected.Id.ToString("N"));
            // The delegate runs without the lock, so it or another thread may call back into the
            // coordinator and change the stacks before the commit below.
            bool ok = expected.Source == Source.MpNative ? Safe(undoMpNative) : Safe(undoQuantum);
            SaBinaryBlackBoxLog.Record("UndoTimeline", "Undo.Result", ok ? SaBinaryBlackBoxLog.Level.Info : SaBinaryBlackBoxLog.Level.Warn,
                "source", expected.Source.ToString(),
                "label", expected.Label ?? string.Empty,
                "ok", ok);
            // A failed undo leaves both stacks as they were.
            if (!ok)
            {
                return false;
            }

            bool clearQuantumRedoAfterStackCommit = false;
            lock (SyncRoot)
            {
                // If the top owner is no longer the one routed to, the stacks no longer match what
                // was undone, so everything is reset and false is returned even though the undo
                // itself succeeded.
                if (UndoOwners.Count == 0 || UndoOwners[UndoOwners.Count - 1].Id != expected.Id)
                {
                    ResetUnsafePluginHistoryNoLock("OwnerChangedDuringUndo");
                    return false;
                }

                UndoOwners.RemoveAt(UndoOwners.Count - 1);
                // Example: observed Quantum undo 5 and redo 0 become 4 and 1 after the refresh, so
                // the next RecordQuantumStep delta is measured from 4.
                if (expected.Source == Source.Quantum)
                {
                    RedoOwners.Add(expected);
                    RefreshObservedQuantumCountsNoLock();
                }
                else
                {
                    // A native step cannot be redone through the coordinator, so all redo owners
                    // go; refreshing the native baseline keeps the next sync from reading this
                    // drop as an outside undo.
                    RedoOwners.Clear();
                    // The Quantum redo clear is carried out after this lock block is left, then
                    // the counts are refreshed under the lock again.
                    clearQuantumRedoAfterStackCommit = true;
                    RefreshObservedMpNativeHistoryNoLock();
                }
                SaBinaryBlackBoxLog.RecordAlgorithmStep("UndoTimeline", "Undo.StackCommitted",
                    "source", expected.Source.ToString(),
                    "label", expected.Label ?? string.Empty,
                    "undoOwners", UndoOwners.Count,
                    "redoOwners", RedoOwners.Count,
                    "topUndo", TopLabelNoLock(UndoOwners),
                    "topRedo", TopLabelNoLock(RedoOwners));
            }

            if (clearQuantumRedoAfterStackCommit)
            {
                try
                {
                    // Exceptions from the clear action are ignored; the refresh that follows
                    // records whatever state remains.
                    if (_clearQuantumRedo != null) _clearQuantumRedo();
                }
                catch { }
                lock (SyncRoot)
                {
                    RefreshObservedQuantumCountsNoLock();
                }
            }

            return true;
        }

        public static bool Redo(Func<bool> redoMpNative, Func<bool> redoQuantum)
        {
            OwnerEntry expected;
            lock (SyncRoot)
            {
                // No native sync is done before Redo reads the top owner.
                expected = RedoOwners.Count > 0 ? RedoOwners[RedoOwners.Count - 1] : null;
            }

            // With no redo owners only Quantum redo is tried, and its counts are refreshed on
            // success.
            if (expected == null)
            {
                SaBinaryBlackBoxLog.Record("UndoTimeline", "Redo.LegacyFallback", SaBinaryBlackBoxLog.Level.Warn);
                bool ok = Safe(redoQuantum);
                if (ok)
                {
                    lock (SyncRoot)
                    {
                        RefreshObservedQuantumCountsNoLock();
                    }
                }
                return ok;
            }

            // A native owner on top is not redone; the call returns false after logging a warning.
            if (expected.Source != Source.Quantum)
            {
                SaBinaryBlackBoxLog.Record("UndoTimeline", "Redo.NativeUnsupported", SaBinaryBlackBoxLog.Level.Warn,
                    "label", expected.Label ?? string.Empty);
                return false;
            }

            bool okQuantum = Safe(redoQuantum);
            SaBinaryBlackBoxLog.Record("UndoTimeline", "Redo.Result", okQuantum ? SaBinaryBlackBoxLog.Level.Info : SaBinaryBlackBoxLog.Level.Warn,
                "source", expected.Source.ToString(),
                "label", expected.Label ?? string.Empty,
                "ok", okQuantum);
            if (!okQuantum)
            {
                return false;
            }

            lock (SyncRoot)
            {
                // Same identity check as in Undo: a changed top entry resets everything and
                // returns false.
                if (RedoOwners.Count == 0 || RedoOwners[RedoOwners.Count - 1].Id != expected.Id)
                {
                    ResetUnsafePluginHistoryNoLock("OwnerChangedDuringRedo");
                    return false;
                }

                // The entry moves back onto the undo stack, and the refresh keeps the Quantum
                // delta baseline equal to the redone count.
                RedoOwners.RemoveAt(RedoOwners.Count - 1);
                UndoOwners.Add(expected);
                RefreshObservedQuantumCountsNoLock();
                SaBinaryBlackBoxLog.RecordAlgorithmStep("UndoTimeline", "Redo.StackCommitted",
                    "source", expected.Source.ToString(),
                    "label", expected.Label ?? string.Empty,
                    "undoOwners", UndoOwners.Count,
                    "redoOwners", RedoOwners.Count,
                    "topUndo", TopLabelNoLock(UndoOwners),
                    "topRedo", TopLabelNoLock(RedoOwners));
            }

            return true;
        }

        public static void RecordStackAudit(string reason)
        {
            // Only logs a snapshot of both stacks and baselines; no state changes.
            lock (SyncRoot)
            {
                SaBinaryBlackBoxLog.RecordAlgorithmStep("UndoTimeline", "StackAudit",
                    "reason", reason ?? string.Empty,
                    "undoOwners", UndoOwners.Count,
                    "redoOwners", RedoOwners.Count,
                    "topUndo", TopLabelNoLock(UndoOwners),
                    "topRedo", TopLabelNoLock(RedoOwners),
                    "mpNativeObserved", _hasObservedMpNativeHistoryCount,
                    "mpNativeCount", _observedMpNativeHistoryCount,
                    "quantumObserved", _hasObservedQuantumCounts,
                    "quantumUndoCount", _observedQuantumUndoCount,
                    "quantumRedoCount", _observedQuantumRedoCount);
            }
        }

        public static void Clear()
        {
            // Empties the owner stacks but keeps the providers and leaves both real histories
            // alone; the refreshes re-baseline so existing steps are not turned into owners later.
            lock (SyncRoot)
            {
                UndoOwners.Clear();
                RedoOwners.Clear();
                RefreshObservedMpNativeHistoryNoLock();
                RefreshObservedQuantumCountsNoLock();
            }
        }

        private static void AddUndoOwnerNoLock(Source source, string label)
        {
            // A null or blank label is replaced by the source name, "MpNative" or "Quantum".
            UndoOwners.Add(new OwnerEntry
            {
                Source = source,
                Label = string.IsNullOrWhiteSpace(label) ? source.ToString() : label
            });
            // Any new step drops every redo owner, as a linear undo history does.
            RedoOwners.Clear();
            if (source == Source.MpNative)
            {
                // Add-on redo is routed without an owner when RedoOwners is empty, so its own
                // redo history is dropped too once a native step lands on top.
                try
                {
                    if (_clearQuantumRedo != null) _clearQuantumRedo();
                }
                catch { }
                // Refreshes so the Quantum baseline reflects the redo entries just cleared.
                RefreshObservedQuantumCountsNoLock();
            }
        }

        /// <summary>
        /// Compares the native history with the last snapshot and turns growth into MpNative
        /// owners; identities are used when available and the count provider otherwise.
        /// </summary>
        private static void SyncMpNativeHistoryNoLock(string reason)
        {
            int[] identities = SafeNativeIdentitiesNoLock();
            if (identities != null)
            {
                // First snapshot only sets the baseline; no owners are added.
                if (_observedMpNativeIdentities == null)
                {
                    _observedMpNativeIdentities = CloneIds(identities);
                    _observedMpNativeHistoryCount = identities.Length;
                    _hasObservedMpNativeHistoryCount = true;
                    return;
                }

                if (SequenceEqual(_observedMpNativeIdentities, identities))
                {
                    return;
                }

                // A strictly shorter prefix means entries were removed from the end elsewhere,
                // e.g. old [1,2,3], new [1,2], so the plugin history is reset.
                if (IsPrefix(identities, _observedMpNativeIdentities) && identities.Length < _observedMpNativeIdentities.Length)
                {
                    ResetUnsafePluginHistoryNoLock("ExternalNativeUndo:" + (reason ?? string.Empty));
                    _observedMpNativeIdentities = CloneIds(identities);
                    _observedMpNativeHistoryCount = identities.Length;
                    _hasObservedMpNativeHistoryCount = true;
                    return;
                }

                // Example: old [1,2,3,4], new [3,4,5,6] gives overlap 2 and appended 2; a capped
                // history old [1,2,3], new [2,3,4] gives overlap 2 and appended 1, logged as
                // capRollover because the lengths match.
                int overlap = FindSuffixPrefixOverlap(_observedMpNativeIdentities, identities);
                int appended = identities.Length - overlap;
                // A front trim such as old [1,2,3], new [2,3] gives overlap 2 and appended 0, so
                // only the baseline moves; no overlap with a non-empty old snapshot counts as a
                // replaced history and resets.
                if (overlap > 0 || _observedMpNativeIdentities.Length == 0)
                {
                    for (int i = 0; i < appended; i++)
                    {
                        AddUndoOwnerNoLock(Source.MpNative, "MP Native");
                    }
                    if (appended > 0)
                    {
                        SaBinaryBlackBoxLog.Record("UndoTimeline", "MpNativeHistory.Appended", SaBinaryBlackBoxLog.Level.Trace,
                            "reason", reason ?? string.Empty,
                            "appended", appended,
                            "beforeCount", _observedMpNativeIdentities.Length,
                            "afterCount", identities.Length,
                            "capRollover", identities.Length == _observedMpNativeIdentities.Length);
                    }
                }
                else
                {
                    ResetUnsafePluginHistoryNoLock("NativeHistoryReplaced:" + (reason ?? string.Empty));
                }

                // The snapshot is updated after both the append and the reset paths.
                _observedMpNativeIdentities = CloneIds(identities);
                _observedMpNativeHistoryCount = identities.Length;
                _hasObservedMpNativeHistoryCount = true;
                return;
            }

            int count = SafeCountNoLock();
            // -1 means no provider or it threw; the baseline is left as it was.
            if (count < 0)
            {
                return;
            }

            if (!_hasObservedMpNativeHistoryCount)
            {
                _observedMpNativeHistoryCount = count;
                _hasObservedMpNativeHistoryCount = true;
                return;
            }

            // Example: observed 3, now 5 adds two MpNative owners.
            if (count > _observedMpNativeHistoryCount)
            {
                int added = count - _observedMpNativeHistoryCount;
                for (int i = 0; i < added; i++)
                {
                    AddUndoOwnerNoLock(Source.MpNative, "MP Native");
                }
            }
            else if (count < _observedMpNativeHistoryCount)
            {
                // A drop means a native undo happened elsewhere; an equal count changes nothing,
                // so a capped history that drops one entry and adds one is not seen on this path.
                ResetUnsafePluginHistoryNoLock("ExternalNativeCountDecrease:" + (reason ?? string.Empty));
            }

            _observedMpNativeHistoryCount = count;
            _hasObservedMpNativeHistoryCount = true;
        }

        private static void ResetUnsafePluginHistoryNoLock(string reason)
        {
            // lock is re-entrant on the same thread, so if the clear action calls back into the
            // coordinator and triggers another reset, the flag makes that inner call return at
            // once.
            if (_historyResetInProgress)
            {
                return;
            }

            _historyResetInProgress = true;
            try
            {
                // Only the owner stacks and the Quantum history are cleared; the native history
                // and its baseline stay as they are.
                UndoOwners.Clear();
                RedoOwners.Clear();
                try
                {
                    if (_clearQuantumHistory != null) _clearQuantumHistory();
                }
                catch { }
                // Re-baselines so later Quantum deltas start from the cleared counts.
                RefreshObservedQuantumCountsNoLock();
                SaBinaryBlackBoxLog.Record("UndoTimeline", "HistorySafetyReset", SaBinaryBlackBoxLog.Level.Error,
                    "reason", reason ?? string.Empty,
                    "action", "ClearPluginUndoHistoryFailClosed");
            }
            finally
            {
                // Cleared in finally so a throwing log call cannot leave every later reset
                // suppressed.
                _historyResetInProgress = false;
            }
        }

        /// <summary>
        /// Re-baselines the native history without adding owners or resetting, unlike
        /// SyncMpNativeHistoryNoLock; with both providers unavailable the old baseline stays.
        /// </summary>
        private static void RefreshObservedMpNativeHistoryNoLock()
        {
            int[] identities = SafeNativeIdentitiesNoLock();
            if (identities != null)
            {
                _observedMpNativeIdentities = CloneIds(identities);
                _observedMpNativeHistoryCount = identities.Length;
                _hasObservedMpNativeHistoryCount = true;
                return;
            }

            int count = SafeCountNoLock();
            if (count >= 0)
            {
                _observedMpNativeHistoryCount = count;
                _hasObservedMpNativeHistoryCount = true;
            }
        }

        private static void RefreshObservedQuantumCountsNoLock()
        {
            int undo = SafeQuantumUndoCountNoLock();
            int redo = SafeQuantumRedoCountNoLock();
            // The baseline changes only when the undo count is readable; an unreadable redo count
            // is stored as 0.
            if (undo >= 0)
            {
                _observedQuantumUndoCount = undo;
                _observedQuantumRedoCount = Math.Max(0, redo);
                _hasObservedQuantumCounts = true;
            }
        }

        private static bool HasNativeProviderNoLock()
        {
            // Checks only that a provider is installed, not that it returns a value.
            return _mpNativeHistoryIdentityProvider != null || _mpNativeHistoryCountProvider != null;
        }

        private static int SafeCountNoLock()
        {
            try
            {
                // -1 stands for "unknown" and every caller treats a negative count that way.
                return _mpNativeHistoryCountProvider != null ? _mpNativeHistoryCountProvider() : -1;
            }
            catch
            {
                return -1;
            }
        }

        private static int[] SafeNativeIdentitiesNoLock()
        {
            try
            {
                // null stands for "unknown" and sends the sync to the count path.
                return _mpNativeHistoryIdentityProvider != null ? _mpNativeHistoryIdentityProvider() : null;
            }
            catch
            {
                return null;
            }
        }

        private static int SafeQuantumUndoCountNoLock()
        {
            try
            {
                return _quantumUndoCountProvider != null ? _quantumUndoCountProvider() : -1;
            }
            catch
            {
                return -1;
            }
        }

        private static int SafeQuantumRedoCountNoLock()
        {
            try
            {
                return _quantumRedoCountProvider != null ? _quantumRedoCountProvider() : -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// The copy keeps the snapshot independent of any later change to the provider's array.
        /// </summary>
        private static int[] CloneIds(int[] value)
        {
            if (value == null) return null;
            int[] clone = new int[value.Length];
            Array.Copy(value, clone, value.Length);
            return clone;
        }

        private static bool SequenceEqual(int[] left, int[] right)
        {
            // Two nulls compare equal through the reference check.
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null || left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Equal arrays also count as a prefix, so the caller adds a length check.
        /// </summary>
        private static bool IsPrefix(int[] prefix, int[] full)
        {
            if (prefix == null || full == null || prefix.Length > full.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
            {
                if (prefix[i] != full[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the length of the longest end of oldIds that equals the start of newIds, trying
        /// the largest length first. Example: old [5,6,7], new [6,7,8] fails at 3 and matches at 2.
        /// </summary>
        private static int FindSuffixPrefixOverlap(int[] oldIds, int[] newIds)
        {
            if (oldIds == null || newIds == null) return 0;
            int maxOverlap = Math.Min(oldIds.Length, newIds.Length);
            for (int overlap = maxOverlap; overlap > 0; overlap--)
            {
                bool match = true;
                int oldStart = oldIds.Length - overlap;
                for (int i = 0; i < overlap; i++)
                {
                    if (oldIds[oldStart + i] != newIds[i])
                    {
                        match = false;
                        break;
                    }
                }
                if (match) return overlap;
            }
            return 0;
        }

        private static string TopLabelNoLock(List<OwnerEntry> owners)
        {
            if (owners == null || owners.Count == 0) return string.Empty;
            OwnerEntry top = owners[owners.Count - 1];
            // Formats as source, colon, label, e.g. "Quantum:Rotate".
            return top.Source.ToString() + ":" + (top.Label ?? string.Empty);
        }

        /// <summary>
        /// A null or throwing delegate gives false, so a missing handler reads as "cannot".
        /// </summary>
        private static bool Safe(Func<bool> fn)
        {
            if (fn == null) return false;
            try
            {
                return fn();
            }
            catch
            {
                return false;
            }
        }
    }
}
