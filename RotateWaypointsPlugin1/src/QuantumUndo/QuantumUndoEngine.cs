/*
 * Keeps a bounded undo and redo history of reversible operations on caller-owned state passed by
 * ref. Apply runs an operation, then cancels it against the top entry, merges it into the top
 * within the coalesce window, braids it below the top beside an entry of its abelian class, or
 * pushes it. Undo runs the popped entry's inverse and moves it to redo; Redo reapplies it and
 * pushes a fresh undo entry. Arrays and counters change under _lock while operations run outside
 * it. It also exports and imports a binary journal, groups operations through Scope and binds to
 * UndoRedoButtons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ZentaTia.History.UI;

namespace QuantumUndo
{
	/// <summary>
	/// The engine never stores a state, only the operations that change it, so every call that
	/// changes state takes the caller's state by ref.
	/// </summary>
	public sealed class QuantumUndoEngine<TState>
	{
		/// <summary>
		/// Called after Apply, Undo, Redo and a non-empty Scope record a change, outside the lock;
		/// exceptions from it escape Apply and Scope.Dispose but are caught and audited in Undo and
		/// Redo.
		/// </summary>
		public Action OnProject { get; set; }

		/// <summary>
		/// Receives one line per event in the form "action: label @ UTC time in round-trip format";
		/// exceptions it throws are swallowed by Audit.
		/// </summary>
		public Action<string> OnAudit { get; set; }

		private readonly object _lock = new object();

		/// <summary>
		/// Index 0 holds the oldest entry and _undoCount - 1 the newest; slots at or above the
		/// count are unused.
		/// </summary>
		private readonly Entry[] _undo;

		/// <summary>
		/// Laid out like _undo, its top being the most recently undone entry.
		/// </summary>
		private readonly Entry[] _redo;

		private int _undoCount;

		private int _redoCount;

		private readonly int _capacity;

		/// <summary>
		/// Stopwatch timestamp of the last change recorded in the undo array; the coalesce window
		/// is measured from it.
		/// </summary>
		private long _lastApplyTicks;

		/// <summary>
		/// Held in raw Stopwatch ticks, not TimeSpan ticks, so it compares directly with
		/// differences of Stopwatch.GetTimestamp values.
		/// </summary>
		private long _coalesceWindowTicks;

		public TimeSpan CoalesceWindow
		{
			get
			{
				// Converts back with a factor of 10,000,000 / Frequency: at a 3,000,000 Hz clock,
				// 900,000 stored ticks times 3.33 gives 3,000,000 TimeSpan ticks, which is 300 ms.
				return TimeSpan.FromTicks((long)(_coalesceWindowTicks * (1e+07 / Stopwatch.Frequency)));
			}
			set
			{
				if (value < TimeSpan.Zero)
				{
					value = TimeSpan.Zero;
				}
				// Negative values clamp to zero, which leaves only a zero elapsed time inside the
				// window; 300 ms at a 10,000,000 Hz clock stores 3,000,000.
				_coalesceWindowTicks = (long)(value.TotalSeconds * Stopwatch.Frequency);
			}
		}

		public int UndoCount => _undoCount;

		public int RedoCount => _redoCount;

		public bool EnableAnnihilation { get; set; } = true;


		public bool EnableCoalescing { get; set; } = true;


		public bool EnableBraiding { get; set; } = true;


		/// <summary>
		/// How many entries, counted down from the top, braiding searches for one of the same
		/// abelian class.
		/// </summary>
		public int MaxBraidDepth { get; set; } = 8;


		/// <summary>
		/// Caps how far below the top a braided entry may land: at most MaxBraidSwaps + 1 entries
		/// stay above it.
		/// </summary>
		public int MaxBraidSwaps { get; set; } = 8;


		/// <summary>
		/// Transforms the whole journal byte array at the end of ExportJournal; UnsealBytes must
		/// reverse it for ImportJournal to find the header. Both default to returning their input.
		/// </summary>
		public Func<byte[], byte[]> SealBytes { get; set; } = (byte[] bytes) => bytes;


		public Func<byte[], byte[]> UnsealBytes { get; set; } = (byte[] bytes) => bytes;


		public QuantumUndoEngine(int capacity = 512)
		{
			if (capacity < 8)
			{
				capacity = 8;
			}
			this._capacity = capacity;
			_undo = new Entry[this._capacity];
			_redo = new Entry[this._capacity];
			_undoCount = 0;
			_redoCount = 0;
			CoalesceWindow = TimeSpan.FromMilliseconds(300.0);
			_lastApplyTicks = 0L;
		}

		public void Apply(IReversibleOperation<TState> op, ref TState state)
		{
			if (op == null)
			{
				throw new ArgumentNullException("op");
			}
			// The operation runs before anything is recorded; if it throws, the history and the
			// redo array are left as they were.
			op.Apply(ref state);
			long timestamp = Stopwatch.GetTimestamp();
			IAlgebraicHints algebraicHints = op as IAlgebraicHints;
			bool isEntangled = op is EntangledOp<TState>;
			Entry newEntry = default(Entry);
			newEntry.Op = op;
			newEntry.MonoTicks = timestamp;
			newEntry.Key = op.Key;
			newEntry.Label = op.Label;
			// Bit 1 marks an operation offering algebraic hints and bit 2 an EntangledOp; braiding
			// reads bit 1.
			newEntry.Flags = (((algebraicHints != null) ? 1 : 0) | (isEntangled ? 2 : 0));
			newEntry.AbelianClass = ((algebraicHints != null) ? algebraicHints.AbelianClass : 0);
			newEntry.EntangleId = (isEntangled ? ((EntangledOp<TState>)op).EntangleId : 0);
			lock (_lock)
			{
				// A new apply discards redo by resetting the count; the old slots are overwritten
				// by later pushes.
				_redoCount = 0;
				// Strategies are tried in this order. Annihilation needs no time window: when the
				// new operation and the top entry are inverses, the top is popped and the new one
				// is not recorded, so both vanish from history while the state already holds both,
				// which cancel. The coalescing and braiding helpers set _lastApplyTicks and audit
				// on their own.
				if (EnableAnnihilation && _undoCount > 0 && TryAnnihilateTop(newEntry))
				{
					_lastApplyTicks = timestamp;
					Audit("Apply[annihilate]", op.Label);
				}
				else if (EnableCoalescing && _undoCount > 0 && TryCoalesceTop(newEntry, timestamp))
				{
				}
				else if (EnableBraiding && algebraicHints != null && algebraicHints.AbelianClass != 0 && TryBraidAndCoalesce(ref newEntry, timestamp))
				{
				}
				else
				{
					PushUndo(newEntry);
					_lastApplyTicks = timestamp;
					Audit("Apply", op.Label);
				}
			}
			Action onProject = OnProject;
			if (onProject != null)
			{
				onProject();
			}
			// Collection errors are swallowed so they never escape Apply after the change is
			// recorded.
			try
			{
				MemGeom.MemoryManager.Instance.TryCollectIncremental(24, 12);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Returns false when the undo array is empty or the inverse fails; the entry is popped
		/// under the lock, its inverse runs outside it, and the entry then goes to redo or back
		/// onto undo.
		/// </summary>
		public bool Undo(ref TState state)
		{
			Entry entry = default(Entry);
			IReversibleOperation<TState> op = null;
			string label = null;
			lock (_lock)
			{
				if (_undoCount == 0)
				{
					return false;
				}
				entry = PopUndo();
				op = entry.Op;
				label = entry.Label;
				Audit("Undo[begin]", label);
			}
			try
			{
				// The inverse is requested at undo time rather than stored; imported entries hold
				// NoopOp, whose inverse is itself and changes nothing.
				IReversibleOperation<TState> inverse = op.Inverse();
				if (inverse == null)
				{
					throw new InvalidOperationException("Undo operation returned a null inverse: " + (label ?? string.Empty));
				}
				inverse.Apply(ref state);
			}
			catch (Exception ex)
			{
				lock (_lock)
				{
					// Putting the entry back on top leaves the history as it was before the failed
					// undo.
					PushUndo(entry);
					Audit("Undo[failed]", (label ?? string.Empty) + " :: " + ex.GetType().Name + ": " + ex.Message);
				}
				return false;
			}
			lock (_lock)
			{
				// The redo entry keeps the original operation and timestamp; Redo builds a new
				// entry when it moves it back.
				PushRedo(entry);
				Audit("Undo[commit]", label);
			}
			Action onProject = OnProject;
			if (onProject != null)
			{
				try
				{
					onProject();
				}
				catch (Exception projectEx)
				{
					Audit("Undo[project-failed]", (label ?? string.Empty) + " :: " + projectEx.Message);
				}
			}
			try
			{
				MemGeom.MemoryManager.Instance.TryCollectIncremental(24, 12);
			}
			catch
			{
			}
			return true;
		}

		public bool Redo(ref TState state)
		{
			IReversibleOperation<TState> op = null;
			string label = null;
			Entry entry = default(Entry);
			lock (_lock)
			{
				if (_redoCount == 0)
				{
					return false;
				}
				entry = PopRedo();
				op = entry.Op;
				label = entry.Label;
				Audit("Redo", label);
			}
			try
			{
				// Redo reapplies the stored operation itself, not an inverse; on failure the entry
				// goes back on top of redo.
				op.Apply(ref state);
			}
			catch (Exception ex)
			{
				lock (_lock)
				{
					PushRedo(entry);
					Audit("Redo[failed]", label + " :: " + ex.GetType().Name + ": " + ex.Message);
				}
				return false;
			}
			lock (_lock)
			{
				// The redone entry gets a fresh timestamp and is pushed straight onto undo,
				// skipping annihilation, coalescing and braiding, and the remaining redo entries
				// stay available.
				long timestamp = Stopwatch.GetTimestamp();
				IAlgebraicHints algebraicHints = op as IAlgebraicHints;
				Entry redoneEntry = default(Entry);
				redoneEntry.Op = op;
				redoneEntry.MonoTicks = timestamp;
				redoneEntry.Key = op.Key;
				redoneEntry.Label = op.Label;
				redoneEntry.Flags = (((algebraicHints != null) ? 1 : 0) | ((op is EntangledOp<TState>) ? 2 : 0));
				redoneEntry.AbelianClass = ((algebraicHints != null) ? algebraicHints.AbelianClass : 0);
				redoneEntry.EntangleId = ((op is EntangledOp<TState>) ? ((EntangledOp<TState>)op).EntangleId : 0);
				PushUndo(redoneEntry);
				// Refreshing the timestamp lets an Apply soon after a redo coalesce with the
				// redone entry.
				_lastApplyTicks = timestamp;
			}
			Action onProject = OnProject;
			if (onProject != null)
			{
				try
				{
					onProject();
				}
				catch (Exception projectEx)
				{
					Audit("Redo[project-failed]", (label ?? string.Empty) + " :: " + projectEx.Message);
				}
			}
			try
			{
				MemGeom.MemoryManager.Instance.TryCollectIncremental(24, 12);
			}
			catch
			{
			}
			return true;
		}

		/// <summary>
		/// Creating the scope clears redo at once, before any operation is applied through it.
		/// </summary>
		public Scope BeginScope(string label, CoalesceKey key = default(CoalesceKey))
		{
			return new Scope(this, label, key);
		}

		/// <summary>
		/// Records op as a one-operation compound entry under scopeLabel instead of going through
		/// Apply's merging strategies.
		/// </summary>
		public void ApplyInScope(IReversibleOperation<TState> op, ref TState state, string scopeLabel, CoalesceKey scopeKey = default(CoalesceKey))
		{
			using (Scope scope = BeginScope(scopeLabel, scopeKey))
			{
				scope.Apply(op, ref state);
			}
		}

		/// <summary>
		/// Labels come newest first with null shown as empty: with undo holding A, B, C (C newest)
		/// and max 2, the result is C, B.
		/// </summary>
		public string[] PeekUndoLabels(int max = 32)
		{
			lock (_lock)
			{
				int count = Math.Min(max, _undoCount);
				string[] labels = new string[count];
				for (int i = 0; i < count; i++)
				{
					labels[i] = _undo[_undoCount - 1 - i].Label ?? "";
				}
				return labels;
			}
		}

		public string[] PeekRedoLabels(int max = 32)
		{
			lock (_lock)
			{
				int count = Math.Min(max, _redoCount);
				string[] labels = new string[count];
				for (int i = 0; i < count; i++)
				{
					labels[i] = _redo[_redoCount - 1 - i].Label ?? "";
				}
				return labels;
			}
		}

		public void ClearRedo()
		{
			lock (_lock)
			{
				// Slots are reset so the dropped operations are no longer referenced by the array.
				for (int i = 0; i < _redoCount; i++)
				{
					_redo[i] = default(Entry);
				}
				_redoCount = 0;
				Audit("ClearRedo", "Mission redo barrier");
			}
		}

		public void ClearHistory()
		{
			lock (_lock)
			{
				for (int i = 0; i < _undoCount; i++)
				{
					_undo[i] = default(Entry);
				}
				for (int j = 0; j < _redoCount; j++)
				{
					_redo[j] = default(Entry);
				}
				_undoCount = 0;
				_redoCount = 0;
				Audit("ClearHistory", "Mission history safety reset");
			}
		}

		/// <summary>
		/// Under the lock, so the snapshot is consistent, writes four marker bytes, a ushort
		/// version 2, a reserved ushort 0, the undo and redo counts, then every undo entry oldest
		/// first and every redo entry from the bottom; operations themselves are not serialized.
		/// The bytes pass through SealBytes before return.
		/// </summary>
		public byte[] ExportJournal()
		{
			byte[] bytes;
			lock (_lock)
			{
				using (MemoryStream memoryStream = new MemoryStream())
				{
					using (BinaryWriter bw = new BinaryWriter(memoryStream, Encoding.UTF8, leaveOpen: false))
					{
						bw.Write((byte)85);
						bw.Write((byte)78);
						bw.Write((byte)68);
						bw.Write((byte)66);
						bw.Write((ushort)2);
						bw.Write((ushort)0);
						bw.Write((ushort)_undoCount);
						bw.Write((ushort)_redoCount);
						for (int i = 0; i < _undoCount; i++)
						{
							WriteEntryV2(bw, _undo[i]);
						}
						for (int j = 0; j < _redoCount; j++)
						{
							WriteEntryV2(bw, _redo[j]);
						}
						bw.Flush();
						bytes = SealBytes(memoryStream.ToArray());
					}
				}
			}
			try
			{
				MemGeom.MemoryManager.Instance.TryCollectIncremental(16, 8);
			}
			catch
			{
			}
			return bytes;
		}

		/// <summary>
		/// Returns false with a message in error for short input, a marker mismatch, an unknown
		/// version or any exception while reading.
		/// </summary>
		public bool ImportJournal(byte[] data, out string error)
		{
			error = null;
			// The length check applies to the sealed bytes; a payload that unseals to fewer bytes
			// than the header needs fails inside the try with an end-of-stream exception.
			if (data == null || data.Length < 8)
			{
				error = "数据为空或长度无效。";
				try
				{
					MemGeom.MemoryManager.Instance.TryCollectIncremental(8, 4);
				}
				catch
				{
				}
				return false;
			}
			try
			{
				using (MemoryStream input = new MemoryStream(UnsealBytes(data)))
				{
					using (BinaryReader br = new BinaryReader(input, Encoding.UTF8, leaveOpen: false))
					{
						if (br.ReadByte() != 85 || br.ReadByte() != 78 || br.ReadByte() != 68 || br.ReadByte() != 66)
						{
							error = "魔数不匹配（非 UNDB）。";
							try
							{
								MemGeom.MemoryManager.Instance.TryCollectIncremental(8, 4);
							}
							catch
							{
							}
							return false;
						}
						ushort version = br.ReadUInt16();
						// The reserved field is read and ignored.
						br.ReadUInt16();
						int undoCount = br.ReadUInt16();
						int redoCount = br.ReadUInt16();
						List<Entry> undoEntries = new List<Entry>(undoCount);
						List<Entry> redoEntries = new List<Entry>(redoCount);
						// Version 1 records lack the flags, abelian class and entangle id fields,
						// which ReadEntryV1 sets to zero.
						if (version == 1)
						{
							for (int i = 0; i < undoCount; i++)
							{
								undoEntries.Add(ReadEntryV1(br));
							}
							for (int j = 0; j < redoCount; j++)
							{
								redoEntries.Add(ReadEntryV1(br));
							}
						}
						else
						{
							if (version != 2)
							{
								error = "不支持的版本。";
								try
								{
									MemGeom.MemoryManager.Instance.TryCollectIncremental(8, 4);
								}
								catch
								{
								}
								return false;
							}
							for (int k = 0; k < undoCount; k++)
							{
								undoEntries.Add(ReadEntryV2(br));
							}
							for (int l = 0; l < redoCount; l++)
							{
								redoEntries.Add(ReadEntryV2(br));
							}
						}
						// Both lists are filled before the lock is taken, so a parse failure
						// leaves the current history untouched. Counts above capacity keep only
						// the first, oldest entries: 600 undo entries with capacity 512 keep
						// entries 0 to 511.
						lock (_lock)
						{
							_undoCount = Math.Min(_capacity, undoEntries.Count);
							for (int m = 0; m < _undoCount; m++)
							{
								_undo[m] = undoEntries[m];
							}
							_redoCount = Math.Min(_capacity, redoEntries.Count);
							for (int n = 0; n < _redoCount; n++)
							{
								_redo[n] = redoEntries[n];
							}
						}
					}
				}
				try
				{
					MemGeom.MemoryManager.Instance.TryCollectIncremental(16, 8);
				}
				catch
				{
				}
				return true;
			}
			catch (Exception ex)
			{
				error = "导入失败：" + ex.Message;
				try
				{
					MemGeom.MemoryManager.Instance.TryCollectIncremental(8, 4);
				}
				catch
				{
				}
				return false;
			}
		}

		/// <summary>
		/// Writes one V2 record: the int64 timestamp, a ushort length and UTF-8 bytes for the key,
		/// the same for the label, then Flags, AbelianClass and EntangleId as ushorts; ReadEntryV2
		/// reads the same order.
		/// </summary>
		private static void WriteEntryV2(BinaryWriter bw, Entry e)
		{
			bw.Write(e.MonoTicks);
			byte[] keyBytes = Encoding.UTF8.GetBytes(e.Key.Value ?? "");
			bw.Write((ushort)keyBytes.Length);
			if (keyBytes.Length > 0)
			{
				bw.Write(keyBytes);
			}
			byte[] labelBytes = Encoding.UTF8.GetBytes(e.Label ?? "");
			bw.Write((ushort)labelBytes.Length);
			if (labelBytes.Length > 0)
			{
				bw.Write(labelBytes);
			}
			bw.Write((ushort)e.Flags);
			bw.Write((ushort)e.AbelianClass);
			bw.Write((ushort)e.EntangleId);
		}

		private static Entry ReadEntryV2(BinaryReader br)
		{
			long monoTicks = br.ReadInt64();
			int keyLength = br.ReadUInt16();
			string key = ((keyLength > 0) ? Encoding.UTF8.GetString(br.ReadBytes(keyLength)) : "");
			int labelLength = br.ReadUInt16();
			string label = ((labelLength > 0) ? Encoding.UTF8.GetString(br.ReadBytes(labelLength)) : "");
			int flags = br.ReadUInt16();
			int abelianClass = br.ReadUInt16();
			int entangleId = br.ReadUInt16();
			Entry result = default(Entry);
			// Operations are not in the journal, so each restored entry carries a NoopOp with the
			// saved label and key; undoing or redoing it moves the entry between arrays without
			// changing state.
			result.Op = new NoopOp<TState>(label, CoalesceKey.Create(key));
			result.MonoTicks = monoTicks;
			result.Key = CoalesceKey.Create(key);
			result.Label = label;
			result.Flags = flags;
			result.AbelianClass = abelianClass;
			result.EntangleId = entangleId;
			return result;
		}

		/// <summary>
		/// Reads the version 1 record, which is the V2 record without its three trailing ushort
		/// fields.
		/// </summary>
		private static Entry ReadEntryV1(BinaryReader br)
		{
			long monoTicks = br.ReadInt64();
			int keyLength = br.ReadUInt16();
			string key = ((keyLength > 0) ? Encoding.UTF8.GetString(br.ReadBytes(keyLength)) : "");
			int labelLength = br.ReadUInt16();
			string label = ((labelLength > 0) ? Encoding.UTF8.GetString(br.ReadBytes(labelLength)) : "");
			Entry result = default(Entry);
			result.Op = new NoopOp<TState>(label, CoalesceKey.Create(key));
			result.MonoTicks = monoTicks;
			result.Key = CoalesceKey.Create(key);
			result.Label = label;
			result.Flags = 0;
			result.AbelianClass = 0;
			result.EntangleId = 0;
			return result;
		}

		/// <summary>
		/// Builds UndoRedoButtons whose handlers read the state through getter, run Undo or Redo on
		/// that copy, and pass it to setter only when the call succeeds; getter and setter are
		/// required, afterApply is optional.
		/// </summary>
		public UndoRedoButtons CreateButtons(Control host, Func<TState> getter, Action<TState> setter, Action afterApply = null, Point? undoLocation = null, Point? redoLocation = null, Size? buttonSize = null, bool autoPoll = true)
		{
			if (host == null)
			{
				throw new ArgumentNullException("host");
			}

			if (getter == null)
			{
				throw new ArgumentNullException("getter");
			}

			if (setter == null)
			{
				throw new ArgumentNullException("setter");
			}

			// These read the counts without taking the lock.
			Func<bool> canUndo = () => UndoCount > 0;
			Func<bool> canRedo = () => RedoCount > 0;
			Func<bool> onUndo = delegate
			{
				TState state = getter();
				bool succeeded = Undo(ref state);
				if (succeeded)
				{
					setter(state);
				}
				return succeeded;
			};
			Func<bool> onRedo = delegate
			{
				TState state = getter();
				bool succeeded = Redo(ref state);
				if (succeeded)
				{
					setter(state);
				}
				return succeeded;
			};
			// Exceptions from afterApply are swallowed; this delegate is handed to the buttons and
			// is not assigned to OnProject.
			Action onProject = delegate
			{
				try
				{
					afterApply?.Invoke();
				}
				catch
				{
				}
			};
			return new UndoRedoButtons(host, canUndo, canRedo, onUndo, onRedo, null, undoLocation, redoLocation, buttonSize, autoPoll, onProject);
		}

		/// <summary>
		/// Every caller holds _lock. When full, the oldest entry is dropped: with capacity 8, slots
		/// 1 to 7 shift to 0 to 6, the new entry goes to 7 and the count stays 8.
		/// </summary>
		private void PushUndo(Entry e)
		{
			if (_undoCount < _capacity)
			{
				_undo[_undoCount++] = e;
				return;
			}
			Array.Copy(_undo, 1, _undo, 0, _capacity - 1);
			_undo[_capacity - 1] = e;
		}

		/// <summary>
		/// Callers check that the undo count is above zero first; the slot is cleared so the array
		/// no longer references the popped operation.
		/// </summary>
		private Entry PopUndo()
		{
			Entry result = _undo[_undoCount - 1];
			_undo[_undoCount - 1] = default(Entry);
			_undoCount--;
			return result;
		}

		private void PushRedo(Entry e)
		{
			if (_redoCount < _capacity)
			{
				_redo[_redoCount++] = e;
				return;
			}
			Array.Copy(_redo, 1, _redo, 0, _capacity - 1);
			_redo[_capacity - 1] = e;
		}

		private Entry PopRedo()
		{
			Entry result = _redo[_redoCount - 1];
			_redo[_redoCount - 1] = default(Entry);
			_redoCount--;
			return result;
		}

		private void Audit(string action, string label)
		{
			Action<string> onAudit = OnAudit;
			if (onAudit != null)
			{
				try
				{
					onAudit($"{action}: {label} @ {DateTime.UtcNow:O}");
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// A timestamp earlier than _lastApplyTicks counts as outside; with a 3,000,000-tick
		/// window, 2,500,000 elapsed ticks merge and 3,000,001 do not.
		/// </summary>
		private bool WithinCoalesceWindow(long nowTicks)
		{
			long elapsedTicks = nowTicks - _lastApplyTicks;
			if (elapsedTicks < 0)
			{
				return false;
			}
			return elapsedTicks <= _coalesceWindowTicks;
		}

		/// <summary>
		/// Both operations need algebraic hints, and the test runs from both sides, so either one
		/// recognising the other as its inverse is enough.
		/// </summary>
		private bool TryAnnihilateTop(Entry newEntry)
		{
			if (_undoCount == 0)
			{
				return false;
			}
			Entry top = _undo[_undoCount - 1];
			IAlgebraicHints topHints = top.Op as IAlgebraicHints;
			IAlgebraicHints newHints = newEntry.Op as IAlgebraicHints;
			if (topHints == null || newHints == null)
			{
				return false;
			}
			if (topHints.IsInverseOf(newEntry.Op) || newHints.IsInverseOf(top.Op))
			{
				PopUndo();
				return true;
			}
			return false;
		}

		/// <summary>
		/// The top must share the new entry's key and accept the merge. Each merge refreshes
		/// _lastApplyTicks, so edits arriving less than one window apart keep merging into the same
		/// entry however long the run lasts.
		/// </summary>
		private bool TryCoalesceTop(Entry newEntry, long nowTicks)
		{
			if (!WithinCoalesceWindow(nowTicks))
			{
				return false;
			}
			Entry top = _undo[_undoCount - 1];
			if (!top.Key.Equals(newEntry.Key))
			{
				return false;
			}
			if (top.Op.TryCoalesce(newEntry.Op, out var merged))
			{
				_undo[_undoCount - 1] = new Entry
				{
					Op = merged,
					MonoTicks = nowTicks,
					Key = newEntry.Key,
					Label = merged.Label,
					Flags = ((merged is IAlgebraicHints) ? 1 : 0) | ((merged is EntangledOp<TState>) ? 2 : 0),
					AbelianClass = ((merged is IAlgebraicHints) ? ((IAlgebraicHints)merged).AbelianClass : 0),
					EntangleId = ((merged is EntangledOp<TState>) ? ((EntangledOp<TState>)merged).EntangleId : 0)
				};
				_lastApplyTicks = nowTicks;
				Audit("Apply[coalesce-top]", merged.Label);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Clamps index to 0..count. With room, later entries shift up: count 5 and index 3 move
		/// slots 3 and 4 to 4 and 5, store the entry at 3 and make the count 6.
		/// </summary>
		private int InsertEntryAt(int index, Entry e)
		{
			if (index < 0)
			{
				index = 0;
			}
			if (index > _undoCount)
			{
				index = _undoCount;
			}
			if (_undoCount < _capacity)
			{
				if (index < _undoCount)
				{
					Array.Copy(_undo, index, _undo, index + 1, _undoCount - index);
				}
				_undo[index] = e;
				_undoCount++;
				return index;
			}
			// When full, the oldest entry is dropped and the new one lands one slot lower; the
			// slot used is returned.
			if (index > 0)
			{
				Array.Copy(_undo, 1, _undo, 0, index - 1);
			}
			index = Math.Max(0, index - 1);
			_undo[index] = e;
			return index;
		}

		/// <summary>
		/// Out-of-range or non-positive requests do nothing, and count is cut to what lies above
		/// index: count 6, index 2, count 2 copies slots 4 and 5 to 2 and 3, clears 4 and 5 and
		/// leaves 4 entries.
		/// </summary>
		private void RemoveRangeAt(int index, int count)
		{
			if (count <= 0 || index < 0 || index >= _undoCount)
			{
				return;
			}
			int removeCount = Math.Min(count, _undoCount - index);
			int tailCount = _undoCount - (index + removeCount);
			if (tailCount > 0)
			{
				Array.Copy(_undo, index + removeCount, _undo, index, tailCount);
			}
			for (int i = _undoCount - removeCount; i < _undoCount; i++)
			{
				_undo[i] = default(Entry);
			}
			_undoCount -= removeCount;
		}

		/// <summary>
		/// Searches down from the top, at most MaxBraidDepth entries, for the nearest entry with
		/// bit 1 set and the same abelian class, inserts the new entry just above it but no more
		/// than MaxBraidSwaps + 1 below the top, then tries annihilation and coalescing with the
		/// entry now beneath it. Once a match is found it returns true even when neither happens,
		/// leaving the entry inserted.
		/// </summary>
		private bool TryBraidAndCoalesce(ref Entry newEntry, long nowTicks)
		{
			if (!WithinCoalesceWindow(nowTicks))
			{
				return false;
			}
			if (_undoCount == 0)
			{
				return false;
			}
			if ((newEntry.Flags & 1) == 0 || newEntry.AbelianClass == 0)
			{
				return false;
			}
			int searchDepth = Math.Min(_undoCount, MaxBraidDepth);
			int matchIndex = -1;
			for (int i = 1; i <= searchDepth; i++)
			{
				int candidateIndex = _undoCount - i;
				Entry candidate = _undo[candidateIndex];
				if ((candidate.Flags & 1) != 0 && candidate.AbelianClass == newEntry.AbelianClass)
				{
					matchIndex = candidateIndex;
					break;
				}
			}
			if (matchIndex < 0)
			{
				return false;
			}
			int insertIndex = matchIndex + 1;
			// With 10 entries and a match at 3 the insert point is 4; with MaxBraidSwaps 2,
			// maxBelowTop is min(6, 3) = 3, so the entry goes to 7 instead and the entry beneath
			// it is the one at 6, not the match.
			int maxBelowTop = Math.Min(_undoCount - 1 - matchIndex, MaxBraidSwaps + 1);
			int minInsertIndex = _undoCount - maxBelowTop;
			if (minInsertIndex > insertIndex)
			{
				insertIndex = minInsertIndex;
			}
			// When the array is full InsertEntryAt may return a lower slot than requested, so the
			// returned index is used from here on.
			insertIndex = InsertEntryAt(insertIndex, newEntry);
			int belowIndex = insertIndex - 1;
			if (belowIndex >= 0 && belowIndex < _undoCount)
			{
				Entry below = _undo[belowIndex];
				IAlgebraicHints belowHints = below.Op as IAlgebraicHints;
				IAlgebraicHints insertedHints = _undo[insertIndex].Op as IAlgebraicHints;
				// When the inserted entry and the one beneath cancel, both are removed and the new
				// operation stays unrecorded, as in top annihilation.
				if (belowHints != null && insertedHints != null && (belowHints.IsInverseOf(_undo[insertIndex].Op) || insertedHints.IsInverseOf(below.Op)))
				{
					RemoveRangeAt(belowIndex, 2);
					_lastApplyTicks = nowTicks;
					Audit("Apply[braid-annihilate]", newEntry.Label);
					return true;
				}
				// A merge replaces the lower entry with the merged operation and then removes the
				// inserted one, so the count ends where it was before insertion.
				if (below.Key.Equals(_undo[insertIndex].Key) && below.Op.TryCoalesce(_undo[insertIndex].Op, out var merged))
				{
					_undo[belowIndex] = new Entry
					{
						Op = merged,
						MonoTicks = nowTicks,
						Key = _undo[insertIndex].Key,
						Label = merged.Label,
						Flags = ((merged is IAlgebraicHints) ? 1 : 0) | ((merged is EntangledOp<TState>) ? 2 : 0),
						AbelianClass = ((merged is IAlgebraicHints) ? ((IAlgebraicHints)merged).AbelianClass : 0),
						EntangleId = ((merged is EntangledOp<TState>) ? ((EntangledOp<TState>)merged).EntangleId : 0)
					};
					RemoveRangeAt(insertIndex, 1);
					_lastApplyTicks = nowTicks;
					Audit("Apply[braid-coalesce]", merged.Label);
					return true;
				}
			}
			_lastApplyTicks = nowTicks;
			Audit("Apply[braid-insert]", newEntry.Label);
			return true;
		}

		/// <summary>
		/// Placeholder operation for journal-restored entries: it changes nothing, is its own
		/// inverse and never merges.
		/// </summary>
		private sealed class NoopOp<TS> : IReversibleOperation<TS>
		{
			private readonly string _label;

			private readonly CoalesceKey _key;

			public NoopOp(string label, CoalesceKey key)
			{
				_label = label ?? "";
				_key = key;
			}

			public string Label => _label;

			public CoalesceKey Key => _key;

			public void Apply(ref TS state)
			{
			}

			public IReversibleOperation<TS> Inverse()
			{
				return this;
			}

			public bool TryCoalesce(IReversibleOperation<TS> next, out IReversibleOperation<TS> merged)
			{
				merged = null;
				return false;
			}
		}

		/// <summary>
		/// Collects operations that are applied immediately and, when disposed, records them as one
		/// CompoundOp entry under the scope's label and key.
		/// </summary>
		public struct Scope : IDisposable
		{
			private readonly QuantumUndoEngine<TState> _owner;

			private readonly string _label;

			private readonly CoalesceKey _key;

			private List<IReversibleOperation<TState>> _ops;

			private bool _disposed;

			internal Scope(QuantumUndoEngine<TState> owner, string label, CoalesceKey key)
			{
				_owner = owner;
				_label = string.IsNullOrEmpty(label) ? "Scope" : label;
				_key = key;
				_ops = new List<IReversibleOperation<TState>>();
				_disposed = false;
				lock (_owner._lock)
				{
					_owner._redoCount = 0;
				}
			}

			public void Apply(IReversibleOperation<TState> op, ref TState state)
			{
				if (_disposed)
				{
					throw new ObjectDisposedException("Scope");
				}
				if (op == null)
				{
					throw new ArgumentNullException("op");
				}
				// The operation changes state at once but enters history only at Dispose; if it
				// throws it is not added, while operations applied before it are still recorded.
				op.Apply(ref state);
				_ops.Add(op);
				_owner.Audit("Apply(scope)", op.Label);
			}

			public void Dispose()
			{
				if (_disposed)
				{
					return;
				}
				_disposed = true;
				// A scope with no operations records nothing and does not call OnProject.
				if (_ops.Count == 0)
				{
					return;
				}
				CompoundOp<TState> compound = new CompoundOp<TState>(_ops, _label, _key);
				long timestamp = Stopwatch.GetTimestamp();
				lock (_owner._lock)
				{
					// Pushed directly, so the compound skips annihilation, coalescing and braiding
					// on entry; Flags 0 also keeps it out of later braid searches.
					_owner.PushUndo(new Entry
					{
						Op = compound,
						MonoTicks = timestamp,
						Key = _key,
						Label = compound.Label,
						Flags = 0,
						AbelianClass = 0,
						EntangleId = 0
					});
					_owner._lastApplyTicks = timestamp;
				}
				Action onProject = _owner.OnProject;
				if (onProject != null)
				{
					onProject();
				}
			}
		}

		/// <summary>
		/// One history record: the operation plus the key, label and hint values copied from it
		/// when recorded; the journal stores every field except the operation.
		/// </summary>
		private struct Entry
		{
			public IReversibleOperation<TState> Op;

			/// <summary>
			/// Stopwatch timestamp of when the entry was recorded or last merged.
			/// </summary>
			public long MonoTicks;

			public CoalesceKey Key;

			public string Label;

			public int Flags;

			public int AbelianClass;

			public int EntangleId;
		}
	}
}
