/*
 * Merges two independent undo stacks, Mission Planner's native one and a Quantum one, into one
 * ordered history that holds only source tags. Each recorded step pushes its source onto
 * _undoTimeline and clears _redoTimeline. Undo and Redo peek at the newest entry, call the
 * matching adapter, and move the entry to the other timeline only when the adapter reports
 * success. The Notify methods move entries when an adapter undid or redid on its own, keeping the
 * tag order aligned with the adapters' own stacks. The adapters hold the actual waypoint state.
 */
using System;
using System.Collections.Generic;

namespace RotateWaypointsPlugin1
{
    public sealed class UnifiedWaypointUndoController
    {
        /// <summary>
        /// Tag stored for each step, naming the adapter that owns it.
        /// </summary>
        public enum OperationSource : byte
        {
            MpNative = 0,
            Quantum = 1
        }

        /// <summary>
        /// A false return from Undo or Redo is treated as failure and leaves both timelines
        /// unchanged.
        /// </summary>
        public interface IMpUndoAdapter
        {
            bool CanUndo { get; }
            bool CanRedo { get; }
            bool Undo();
            bool Redo();
        }

        public interface IQuantumUndoAdapter
        {
            bool CanUndo { get; }
            bool CanRedo { get; }
            bool Undo();
            bool Redo();
        }

        private readonly IMpUndoAdapter _mpAdapter;
        private readonly IQuantumUndoAdapter _quantumAdapter;
        /// <summary>
        /// The last element is the newest undoable step; 64 is only the initial capacity, and the
        /// list grows as needed.
        /// </summary>
        private readonly List<OperationSource> _undoTimeline;
        private readonly List<OperationSource> _redoTimeline;
        private bool _suppressRecording;

        public UnifiedWaypointUndoController(IMpUndoAdapter mpAdapter, IQuantumUndoAdapter quantumAdapter)
        {
            if (mpAdapter == null)
                throw new ArgumentNullException("mpAdapter");
            if (quantumAdapter == null)
                throw new ArgumentNullException("quantumAdapter");

            _mpAdapter = mpAdapter;
            _quantumAdapter = quantumAdapter;
            _undoTimeline = new List<OperationSource>(64);
            _redoTimeline = new List<OperationSource>(64);
        }

        /// <summary>
        /// True only when the newest entry's own adapter can undo; the other adapter is not
        /// consulted. Example: with [Mp, Quantum], a Quantum CanUndo of false gives false even if
        /// MP could undo.
        /// </summary>
        public bool CanUndo
        {
            get
            {
                if (_undoTimeline.Count == 0)
                    return false;

                var source = _undoTimeline[_undoTimeline.Count - 1];
                if (source == OperationSource.MpNative)
                    return _mpAdapter.CanUndo;
                return _quantumAdapter.CanUndo;
            }
        }

        public bool CanRedo
        {
            get
            {
                if (_redoTimeline.Count == 0)
                    return false;

                var source = _redoTimeline[_redoTimeline.Count - 1];
                if (source == OperationSource.MpNative)
                    return _mpAdapter.CanRedo;
                return _quantumAdapter.CanRedo;
            }
        }

        /// <summary>
        /// While true, the Record methods do nothing; Undo, Redo and the Notify methods still move
        /// entries.
        /// </summary>
        public bool SuppressRecording
        {
            get { return _suppressRecording; }
            set { _suppressRecording = value; }
        }

        /// <summary>
        /// Clears only these tag lists, not the adapters' stacks; CanUndo and CanRedo stay false
        /// until the next recorded step.
        /// </summary>
        public void ClearHistory()
        {
            _undoTimeline.Clear();
            _redoTimeline.Clear();
        }

        public void RecordMpStep()
        {
            if (_suppressRecording)
                return;

            // A new step invalidates every redo entry, as in a linear history.
            _undoTimeline.Add(OperationSource.MpNative);
            if (_redoTimeline.Count > 0)
                _redoTimeline.Clear();
        }

        public void RecordQuantumStep()
        {
            if (_suppressRecording)
                return;

            _undoTimeline.Add(OperationSource.Quantum);
            if (_redoTimeline.Count > 0)
                _redoTimeline.Clear();
        }

        /// <summary>
        /// Example: undo [Mp, Quantum], redo [] and a successful Quantum undo leave undo [Mp], redo
        /// [Quantum]. Returns false with nothing moved when the timeline is empty, the adapter
        /// cannot undo, or it fails.
        /// </summary>
        public bool Undo()
        {
            if (_undoTimeline.Count == 0)
                return false;

            var source = _undoTimeline[_undoTimeline.Count - 1];
            bool ok;
            if (source == OperationSource.MpNative)
            {
                if (!_mpAdapter.CanUndo)
                    return false;
                ok = _mpAdapter.Undo();
            }
            else
            {
                if (!_quantumAdapter.CanUndo)
                    return false;
                ok = _quantumAdapter.Undo();
            }

            if (!ok)
                return false;

            _undoTimeline.RemoveAt(_undoTimeline.Count - 1);
            _redoTimeline.Add(source);
            return true;
        }

        /// <summary>
        /// Mirror of Undo: the newest redo entry's adapter redoes, and on success the tag moves
        /// back onto the undo timeline.
        /// </summary>
        public bool Redo()
        {
            if (_redoTimeline.Count == 0)
                return false;

            var source = _redoTimeline[_redoTimeline.Count - 1];
            bool ok;
            if (source == OperationSource.MpNative)
            {
                if (!_mpAdapter.CanRedo)
                    return false;
                ok = _mpAdapter.Redo();
            }
            else
            {
                if (!_quantumAdapter.CanRedo)
                    return false;
                ok = _quantumAdapter.Redo();
            }

            if (!ok)
                return false;

            _redoTimeline.RemoveAt(_redoTimeline.Count - 1);
            _undoTimeline.Add(source);
            return true;
        }

        // Keep timeline in sync when MP performs internal undo/redo for its own operations.
        public void NotifyExternalMpUndo()
        {
            // Ignored unless the newest undo entry is MpNative, so a mismatched notification
            // cannot reorder Quantum steps.
            if (_undoTimeline.Count == 0)
                return;
            if (_undoTimeline[_undoTimeline.Count - 1] != OperationSource.MpNative)
                return;
            _undoTimeline.RemoveAt(_undoTimeline.Count - 1);
            _redoTimeline.Add(OperationSource.MpNative);
        }

        public void NotifyExternalMpRedo()
        {
            // Moves the newest MpNative redo entry back to the undo timeline; does nothing if the
            // top entry is Quantum.
            if (_redoTimeline.Count == 0)
                return;
            if (_redoTimeline[_redoTimeline.Count - 1] != OperationSource.MpNative)
                return;
            _redoTimeline.RemoveAt(_redoTimeline.Count - 1);
            _undoTimeline.Add(OperationSource.MpNative);
        }

        public void NotifyExternalQuantumUndo()
        {
            // Same rule as the MP notification, applied to the newest Quantum undo entry.
            if (_undoTimeline.Count == 0)
                return;
            if (_undoTimeline[_undoTimeline.Count - 1] != OperationSource.Quantum)
                return;
            _undoTimeline.RemoveAt(_undoTimeline.Count - 1);
            _redoTimeline.Add(OperationSource.Quantum);
        }

        public void NotifyExternalQuantumRedo()
        {
            // Moves a Quantum redo entry back only when it is on top, keeping both timelines in
            // the adapters' order.
            if (_redoTimeline.Count == 0)
                return;
            if (_redoTimeline[_redoTimeline.Count - 1] != OperationSource.Quantum)
                return;
            _redoTimeline.RemoveAt(_redoTimeline.Count - 1);
            _undoTimeline.Add(OperationSource.Quantum);
        }
    }
}
