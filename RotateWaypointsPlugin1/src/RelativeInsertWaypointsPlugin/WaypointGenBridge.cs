/*
 * Connects the azimuth-and-distance tool's shared input state to Mission Planner's FlightPlanner
 * waypoint grid. Generate and PublishHighPrecisionToMissionPlanner move onto the grid's UI thread
 * and take one process-wide busy flag. Generation then parses the heading and distance lists from
 * State, clamps the insert and base indices to the mission row count and passes them to
 * RelativeWaypointGenerator. Insert/base combo pairs are registered so that grid row add/remove
 * and data-binding events queue one coalesced refresh. That refresh rebuilds the combo item lists
 * from the row count and resets State's indices whenever the count changes. A successful
 * generation asks every registration on that grid to refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MissionPlanner.GCSViews;
using System.Threading;
using RotateWaypointsPlugin1;

namespace RelativeInsertWaypointsPlugin
{
	public static class WaypointGenBridge
	{
		/// <summary>
		/// 0 when idle and 1 while Generate or PublishHighPrecisionToMissionPlanner runs; it is
		/// swapped with Interlocked, so a request arriving while one is running is dropped rather
		/// than queued.
		/// </summary>
		private static int _generationInProgress;
		/// <summary>
		/// The one shared input state: GenerateCore reads it, and RebuildBindingNow writes its
		/// indices when the mission row count changes.
		/// </summary>
		private static readonly WaypointGenState _state = new WaypointGenState();
		/// <summary>
		/// Guards _comboBindings, _lastMissionRowCount and each registration's Grid,
		/// LastMissionRowCount and Released fields; grid event subscription itself happens outside
		/// the lock.
		/// </summary>
		private static readonly object _comboBindingGate = new object();

		/// <summary>
		/// One insert/base combo pair, matched by reference identity, where either combo may be
		/// null; the handler delegates are stored so the same instances can be unsubscribed when
		/// the grid changes or the pair is released.
		/// </summary>
		private sealed class ComboBindingRegistration
		{
			internal DataGridView Grid;
			internal ComboBox InsertCombo;
			internal ComboBox BaseCombo;
			/// <summary>
			/// 1 while a refresh is queued or running, so a burst of row events produces a single
			/// rebuild.
			/// </summary>
			internal int RefreshQueued;
			internal bool Released;
			internal DataGridViewRowsAddedEventHandler RowsAddedHandler;
			internal DataGridViewRowsRemovedEventHandler RowsRemovedHandler;
			internal DataGridViewBindingCompleteEventHandler DataBindingCompleteHandler;
			/// <summary>
			/// Mission row count the combo items were last built for; -1 forces the next rebuild.
			/// </summary>
			internal int LastMissionRowCount = -1;
		}

		private static readonly List<ComboBindingRegistration> _comboBindings = new List<ComboBindingRegistration>();
		/// <summary>
		/// Row count shared by all registrations; a change here is what resets State.InsertIndex
		/// and BaseIndex, and it goes back to -1 when the last registration is released.
		/// </summary>
		private static int _lastMissionRowCount = -1;

		public static WaypointGenState State
		{
			get { return _state; }
		}

		/// <summary>
		/// Only blank fields get a default; non-blank text, even if invalid, is left for
		/// TryParseNumberList to reject.
		/// </summary>
		public static void EnsureBackendReady(object hostFromThisPlugin)
		{
			if (string.IsNullOrWhiteSpace(_state.HeadingDeg)) _state.HeadingDeg = "90";
			if (string.IsNullOrWhiteSpace(_state.DistanceM)) _state.DistanceM = "200";
			if (string.IsNullOrWhiteSpace(_state.SemanticMode)) _state.SemanticMode = "mp";
		}

		/// <summary>
		/// Trims the text and lowercases it; null becomes "mp". Any text outside the high-precision
		/// and closure alias lists, for example "foo", falls back to MpTableExact.
		/// </summary>
		private static RelativeWaypointGenerator.WaypointGenerateSemanticMode ResolveSemanticMode(string semanticMode)
		{
			string mode = (semanticMode ?? "mp").Trim().ToLowerInvariant();
			if (mode == "high" || mode == "highprecision" || mode == "precision" || mode == "高精度" || mode == "高精度模式")
			{
				return RelativeWaypointGenerator.WaypointGenerateSemanticMode.HighPrecision;
			}
			if (mode == "closure" || mode == "vector" || mode == "closed" || mode == "闭合" || mode == "图形闭合")
			{
				return RelativeWaypointGenerator.WaypointGenerateSemanticMode.VectorClosure;
			}
			return RelativeWaypointGenerator.WaypointGenerateSemanticMode.MpTableExact;
		}

		/// <summary>
		/// When called off the UI thread of a grid that already has a handle, it reposts itself to
		/// that thread and returns; with no grid or no handle it runs on the calling thread. A
		/// BeginInvoke failure drops the request.
		/// </summary>
		public static void Generate(object host)
		{
			DataGridView activeGrid = TryGetCurrentWaypointGrid();
			if (activeGrid != null && !activeGrid.IsDisposed && activeGrid.IsHandleCreated && activeGrid.InvokeRequired)
			{
				try
				{
					activeGrid.BeginInvoke(new Action(() => Generate(host)));
				}
				catch
				{
				}
				return;
			}

			// Only one generation or publish runs at a time; a concurrent or re-entrant call
			// returns at once, and the finally block clears the flag even if GenerateCore throws.
			if (Interlocked.CompareExchange(ref _generationInProgress, 1, 0) != 0)
			{
				return;
			}
			try
			{
				GenerateCore(host);
			}
			finally
			{
				Interlocked.Exchange(ref _generationInProgress, 0);
			}
		}

		/// <summary>
		/// Uses the same thread marshalling and busy flag as Generate, so a publish cannot overlap
		/// a generation.
		/// </summary>
		public static void PublishHighPrecisionToMissionPlanner(object host)
		{
			DataGridView activeGrid = TryGetCurrentWaypointGrid();
			if (activeGrid != null && !activeGrid.IsDisposed && activeGrid.IsHandleCreated && activeGrid.InvokeRequired)
			{
				try
				{
					activeGrid.BeginInvoke(new Action(() => PublishHighPrecisionToMissionPlanner(host)));
				}
				catch
				{
				}
				return;
			}

			if (Interlocked.CompareExchange(ref _generationInProgress, 1, 0) != 0)
			{
				return;
			}
			try
			{
				// Uses the host as the dialog owner when it is a window, and otherwise the Mission
				// Planner main window.
				IWin32Window owner = host as IWin32Window ?? MissionPlanner.MainV2.instance;
				RelativeWaypointGenerator.PublishHighPrecisionNativeWaypoints(owner);
			}
			finally
			{
				Interlocked.Exchange(ref _generationInProgress, 0);
			}
		}

		/// <summary>
		/// Checks run in this order: headings, distances, matching counts, FlightPlanner, grid,
		/// pending edit. Each failure shows a message and stops before anything is inserted.
		/// </summary>
		private static void GenerateCore(object host)
		{
			EnsureBackendReady(host);

			string angStr = _state.HeadingDeg;
			string distStr = _state.DistanceM;
			string semanticMode = _state.SemanticMode;

			// 2) INC / BAS
			int baseZeroBased = _state.BaseIndex;
			int insertZeroBased = _state.InsertIndex;

			IWin32Window owner = host as IWin32Window;
			if (owner == null)
			{
				owner = MissionPlanner.MainV2.instance;
			}

			List<double> bearings = new List<double>();
			if (!TryParseNumberList(angStr, bearings))
			{
				MessageBox.Show(owner,
					"方位角输入格式不正确，请使用逗号、分号或空格分隔多个数值，例如：90 180 270。",
					"输入错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			List<double> distances = new List<double>();
			if (!TryParseNumberList(distStr, distances))
			{
				MessageBox.Show(owner,
					"距离输入格式不正确，请使用逗号、分号或空格分隔多个数值，例如：100 200 300。",
					"输入错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			// Each heading pairs with the distance at the same position, so headings "90 180" with
			// the single distance "100" are rejected.
			if (bearings.Count != distances.Count)
			{
				MessageBox.Show(owner,
					"方位角数量与距离数量不一致，请一一对应填写。",
					"输入错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			FlightPlanner fp = FlightPlanner.instance;
			if (fp == null)
			{
				MessageBox.Show(owner,
					"在 Mission Planner 中找不到 FlightPlanner 界面。",
					"航点生成失败",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				return;
			}

			var grid = fp.Commands;
			if (grid == null)
			{
				MessageBox.Show(owner,
					"在 FlightPlanner 界面中找不到航点列表控件。",
					"航点生成失败",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				return;
			}

			// Pending cell edits are committed first, so the generator reads the grid's current
			// values and not a half-edited cell.
			if (!CommitGridEditForGenerate(grid, owner))
			{
				return;
			}

			// The stored indices come from the combo selections and are clamped to
			// 0..missionCount, the same range as the combo item lists.
			int missionCount = GetMissionRowCount(grid);
			int baseRowIndex = baseZeroBased;
			if (baseRowIndex < 0) baseRowIndex = 0;
			if (baseRowIndex > missionCount) baseRowIndex = missionCount;

			int afterRowIndex = insertZeroBased;
			if (afterRowIndex < 0) afterRowIndex = 0;
			if (afterRowIndex > missionCount) afterRowIndex = missionCount;

			// Base index 0 is the "H (-1)" combo entry and is passed as -1; any other base index k
			// is passed as k, the kth mission row. With 5 rows, index 0 gives -1 and index 3 gives
			// 3.
			int? existingBaseRow = (baseRowIndex == 0) ? (int?)(-1) : baseRowIndex;
			// The value passed is one more than the index, which equals the number shown in the
			// insert combo; with 5 rows, the default index 5 is passed as 6.
			int? existingAfterRow = (int?)(afterRowIndex + 1);

			bool ok = RelativeWaypointGenerator.InsertRelativeWaypoints(
				bearings,
				distances,
				12,
				existingAfterRow,
				existingBaseRow,
				owner,
				ResolveSemanticMode(semanticMode)
			);

			// Combos are refreshed only after a successful insert.
			if (ok)
			{
				RequestAllBindingsRefresh(grid);
			}
		}

		/// <summary>
		/// Reuses or creates the registration for this exact pair, hooks it to the current
		/// FlightPlanner grid and builds its items at once. Returns true only when every non-null
		/// combo has missionCount+1 items and a selection. Returns false if both combos are null,
		/// no grid exists, or the build was deferred to the combos' UI thread.
		/// </summary>
		public static bool AttachNativeWaypointBinding(object host, ComboBox toInsert, ComboBox toBase)
		{
			if (toInsert == null && toBase == null)
			{
				return false;
			}

			ComboBindingRegistration binding = GetOrCreateComboBinding(toInsert, toBase);
			if (binding == null || binding.Released)
			{
				return false;
			}

			DataGridView grid = TryGetCurrentWaypointGrid();
			if (grid == null || grid.IsDisposed)
			{
				return false;
			}

			BindRegistrationToGrid(binding, grid);
			return RebuildBindingNow(binding, grid);
		}

		/// <summary>
		/// Matches on both combos by reference, so it needs the same pair that was attached. The
		/// registration is marked Released inside the lock so queued refreshes skip it, and its
		/// grid handlers are removed after the lock is dropped. Null entries found during the scan
		/// are pruned.
		/// </summary>
		public static void ReleaseComboBinding(ComboBox toInsert, ComboBox toBase)
		{
			ComboBindingRegistration releasedBinding = null;
			lock (_comboBindingGate)
			{
				for (int i = _comboBindings.Count - 1; i >= 0; i--)
				{
					ComboBindingRegistration binding = _comboBindings[i];
					if (binding == null)
					{
						_comboBindings.RemoveAt(i);
						continue;
					}

					if (ReferenceEquals(binding.InsertCombo, toInsert) && ReferenceEquals(binding.BaseCombo, toBase))
					{
						binding.Released = true;
						releasedBinding = binding;
						_comboBindings.RemoveAt(i);
						break;
					}
				}

				// With no registrations left, the next attach starts from an unknown count and
				// resets the selections to their defaults.
				if (_comboBindings.Count == 0)
				{
					_lastMissionRowCount = -1;
				}
			}

			if (releasedBinding != null)
			{
				DetachRegistrationGridEvents(releasedBinding);
			}
		}

		/// <summary>
		/// Lookup and insertion share one lock, so two callers with the same pair cannot create
		/// duplicate registrations; released entries are never reused.
		/// </summary>
		private static ComboBindingRegistration GetOrCreateComboBinding(ComboBox toInsert, ComboBox toBase)
		{
			lock (_comboBindingGate)
			{
				for (int i = 0; i < _comboBindings.Count; i++)
				{
					ComboBindingRegistration binding = _comboBindings[i];
					if (binding == null || binding.Released)
					{
						continue;
					}

					if (ReferenceEquals(binding.InsertCombo, toInsert) && ReferenceEquals(binding.BaseCombo, toBase))
					{
						return binding;
					}
				}

				ComboBindingRegistration newBinding = new ComboBindingRegistration
				{
					InsertCombo = toInsert,
					BaseCombo = toBase
				};
				_comboBindings.Add(newBinding);
				return newBinding;
			}
		}

		/// <summary>
		/// Returns null instead of throwing when FlightPlanner is unavailable.
		/// </summary>
		private static DataGridView TryGetCurrentWaypointGrid()
		{
			try
			{
				FlightPlanner fp = FlightPlanner.instance;
				if (fp == null)
				{
					return null;
				}
				return fp.Commands;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Moves a registration's event subscriptions to a new grid; binding again to the same grid
		/// does nothing, so the handlers are never added twice. The handlers are created once per
		/// registration and reused, so later unsubscription removes the same delegate instances.
		/// </summary>
		private static void BindRegistrationToGrid(ComboBindingRegistration binding, DataGridView grid)
		{
			if (binding == null || binding.Released || grid == null || grid.IsDisposed)
			{
				return;
			}

			DataGridView oldGrid = null;
			bool changed = false;
			lock (_comboBindingGate)
			{
				if (binding.Released)
				{
					return;
				}

				if (!ReferenceEquals(binding.Grid, grid))
				{
					oldGrid = binding.Grid;
					binding.Grid = grid;
					// The new grid may hold a different row count, so the next rebuild is forced.
					binding.LastMissionRowCount = -1;
					changed = true;
				}
			}

			if (!changed)
			{
				return;
			}

			DetachRegistrationGridEventsFrom(binding, oldGrid);

			if (binding.RowsAddedHandler == null)
			{
				binding.RowsAddedHandler = delegate(object sender, DataGridViewRowsAddedEventArgs e)
				{
					QueueBindingRefresh(binding, sender as DataGridView);
				};
			}
			if (binding.RowsRemovedHandler == null)
			{
				binding.RowsRemovedHandler = delegate(object sender, DataGridViewRowsRemovedEventArgs e)
				{
					QueueBindingRefresh(binding, sender as DataGridView);
				};
			}
			if (binding.DataBindingCompleteHandler == null)
			{
				binding.DataBindingCompleteHandler = delegate(object sender, DataGridViewBindingCompleteEventArgs e)
				{
					QueueBindingRefresh(binding, sender as DataGridView);
				};
			}

			// Each subscription is tried on its own, so one failure does not skip the others.
			try
			{
				grid.RowsAdded += binding.RowsAddedHandler;
			}
			catch
			{
			}
			try
			{
				grid.RowsRemoved += binding.RowsRemovedHandler;
			}
			catch
			{
			}
			try
			{
				grid.DataBindingComplete += binding.DataBindingCompleteHandler;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Clears the registration's grid under the lock and unsubscribes outside it.
		/// </summary>
		private static void DetachRegistrationGridEvents(ComboBindingRegistration binding)
		{
			if (binding == null)
			{
				return;
			}

			DataGridView oldGrid = null;
			lock (_comboBindingGate)
			{
				oldGrid = binding.Grid;
				binding.Grid = null;
				binding.LastMissionRowCount = -1;
			}

			DetachRegistrationGridEventsFrom(binding, oldGrid);
		}

		/// <summary>
		/// Removes the stored handlers from the given grid; a null grid or a missing handler is
		/// skipped, and each removal swallows its own exception.
		/// </summary>
		private static void DetachRegistrationGridEventsFrom(ComboBindingRegistration binding, DataGridView grid)
		{
			if (binding == null || grid == null)
			{
				return;
			}

			try
			{
				if (binding.RowsAddedHandler != null)
				{
					grid.RowsAdded -= binding.RowsAddedHandler;
				}
			}
			catch
			{
			}
			try
			{
				if (binding.RowsRemovedHandler != null)
				{
					grid.RowsRemoved -= binding.RowsRemovedHandler;
				}
			}
			catch
			{
			}
			try
			{
				if (binding.DataBindingCompleteHandler != null)
				{
					grid.DataBindingComplete -= binding.DataBindingCompleteHandler;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Coalesces refreshes: events from a grid other than the bound one are ignored, and
		/// RefreshQueued lets only the first of a burst through until its action finishes. The
		/// action rebinds to the current FlightPlanner grid if it changed, then rebuilds. It is
		/// posted to the first live combo, else to the event grid, else run inline; if that control
		/// has no handle or BeginInvoke throws, the flag is cleared and the refresh is dropped.
		/// </summary>
		private static void QueueBindingRefresh(ComboBindingRegistration binding, DataGridView eventGrid)
		{
			if (binding == null || binding.Released)
			{
				return;
			}
			if (eventGrid != null && binding.Grid != null && !ReferenceEquals(binding.Grid, eventGrid))
			{
				return;
			}

			if (Interlocked.Exchange(ref binding.RefreshQueued, 1) != 0)
			{
				return;
			}

			Action refreshAction = delegate
			{
				try
				{
					if (binding.Released)
					{
						return;
					}

					DataGridView current = TryGetCurrentWaypointGrid();
					if (current != null && !current.IsDisposed && !ReferenceEquals(binding.Grid, current))
					{
						BindRegistrationToGrid(binding, current);
					}

					DataGridView targetGrid = binding.Grid;
					if (targetGrid != null && !targetGrid.IsDisposed)
					{
						RebuildBindingNow(binding, targetGrid);
					}
				}
				finally
				{
					// Clearing the flag in finally lets the next event queue a fresh refresh even
					// if the rebuild throws.
					Interlocked.Exchange(ref binding.RefreshQueued, 0);
				}
			};

			Control dispatcher = GetBindingDispatcher(binding);
			if (dispatcher != null && !dispatcher.IsDisposed)
			{
				if (!dispatcher.IsHandleCreated)
				{
					// Do not queue Control.BeginInvoke before the WinForms handle exists.
					Interlocked.Exchange(ref binding.RefreshQueued, 0);
					return;
				}

				try
				{
					dispatcher.BeginInvoke(refreshAction);
				}
				catch
				{
					Interlocked.Exchange(ref binding.RefreshQueued, 0);
				}
				return;
			}

			if (eventGrid != null && !eventGrid.IsDisposed)
			{
				if (!eventGrid.IsHandleCreated)
				{
					// The grid reported a row event before its WinForms handle exists.
					Interlocked.Exchange(ref binding.RefreshQueued, 0);
					return;
				}

				try
				{
					eventGrid.BeginInvoke(refreshAction);
					return;
				}
				catch
				{
					Interlocked.Exchange(ref binding.RefreshQueued, 0);
					return;
				}
			}

			// Reached only when neither a live combo nor a live event grid exists, so the action
			// runs on the calling thread.
			refreshAction();
		}

		/// <summary>
		/// Picks the insert combo, then the base combo, as the control whose UI thread runs the
		/// rebuild; returns null if both are missing or disposed.
		/// </summary>
		private static Control GetBindingDispatcher(ComboBindingRegistration binding)
		{
			if (binding == null)
			{
				return null;
			}
			if (binding.InsertCombo != null && !binding.InsertCombo.IsDisposed)
			{
				return binding.InsertCombo;
			}
			if (binding.BaseCombo != null && !binding.BaseCombo.IsDisposed)
			{
				return binding.BaseCombo;
			}
			return null;
		}

		/// <summary>
		/// Rebuilds the combo items on their UI thread; when called from another thread it queues
		/// itself and returns false. Both lists get missionCount+1 entries: the insert list shows
		/// "1" to "missionCount+1", and the base list shows "H (-1)" then "1" to "missionCount".
		/// </summary>
		private static bool RebuildBindingNow(ComboBindingRegistration binding, DataGridView grid)
		{
			if (binding == null || binding.Released || grid == null || grid.IsDisposed)
			{
				return false;
			}

			Control dispatcher = GetBindingDispatcher(binding);
			if (dispatcher != null && dispatcher.IsHandleCreated && dispatcher.InvokeRequired)
			{
				QueueBindingRefresh(binding, grid);
				return false;
			}

			int missionCount = GetMissionRowCount(grid);
			int insertCount = missionCount + 1;
			int baseCount = missionCount + 1;

			// The row-count check is global, so only the first registration to see a new count
			// resets State; the others then read the reset values.
			bool resetSelections = false;
			lock (_comboBindingGate)
			{
				// Only reset numeric state when the mission row count changes.
				if (missionCount != _lastMissionRowCount)
				{
					_lastMissionRowCount = missionCount;
					resetSelections = true;
				}
			}

			int insertGuiSelection = _state.InsertIndex;
			int baseGuiSelection = _state.BaseIndex;
			if (resetSelections)
			{
				// The defaults select the last entry in both lists. With 4 rows, insert index 4
				// shows "5" and base index 4 shows "4", the last row. With 0 rows both indices are
				// 0, where base 0 is "H (-1)".
				insertGuiSelection = missionCount;
				baseGuiSelection = (missionCount > 0) ? missionCount : 0;
				_state.InsertIndex = insertGuiSelection;
				_state.BaseIndex = baseGuiSelection;
			}

			// Rebuilds when this registration's count is stale or when either live combo has the
			// wrong number of items.
			bool needRebuild = (binding.LastMissionRowCount != missionCount)
				|| (binding.InsertCombo != null && !binding.InsertCombo.IsDisposed && binding.InsertCombo.Items.Count != insertCount)
				|| (binding.BaseCombo != null && !binding.BaseCombo.IsDisposed && binding.BaseCombo.Items.Count != baseCount);

			if (needRebuild)
			{
				if (binding.InsertCombo != null && !binding.InsertCombo.IsDisposed)
				{
					binding.InsertCombo.BeginUpdate();
					try
					{
						binding.InsertCombo.Items.Clear();
						for (int i = 1; i <= insertCount; i++)
						{
							binding.InsertCombo.Items.Add(i.ToString());
						}

						if (insertCount > 0)
						{
							// A stored index outside the list falls back to the last entry.
							if (insertGuiSelection < 0 || insertGuiSelection >= insertCount)
							{
								insertGuiSelection = insertCount - 1;
							}
							binding.InsertCombo.SelectedIndex = insertGuiSelection;
						}
					}
					finally
					{
						binding.InsertCombo.EndUpdate();
					}
				}

				if (binding.BaseCombo != null && !binding.BaseCombo.IsDisposed)
				{
					binding.BaseCombo.BeginUpdate();
					try
					{
						binding.BaseCombo.Items.Clear();
						binding.BaseCombo.Items.Add("H (-1)");
						for (int i = 1; i <= missionCount; i++)
						{
							binding.BaseCombo.Items.Add(i.ToString());
						}

						if (baseCount > 0)
						{
							if (baseGuiSelection < 0 || baseGuiSelection >= baseCount)
							{
								baseGuiSelection = baseCount - 1;
							}
							binding.BaseCombo.SelectedIndex = baseGuiSelection;
						}
					}
					finally
					{
						binding.BaseCombo.EndUpdate();
					}
				}

				binding.LastMissionRowCount = missionCount;
			}

			// Readiness is checked again even when nothing was rebuilt.
			return IsBindingReady(binding, missionCount);
		}

		/// <summary>
		/// A null combo counts as ready; a live combo needs exactly missionCount+1 items and a
		/// selection, and a disposed combo makes the binding not ready.
		/// </summary>
		private static bool IsBindingReady(ComboBindingRegistration binding, int missionCount)
		{
			if (binding == null || binding.Released)
			{
				return false;
			}

			int expectedCount = missionCount + 1;
			bool insertReady = binding.InsertCombo == null
				|| (!binding.InsertCombo.IsDisposed && binding.InsertCombo.Items.Count == expectedCount && binding.InsertCombo.SelectedIndex >= 0);
			bool baseReady = binding.BaseCombo == null
				|| (!binding.BaseCombo.IsDisposed && binding.BaseCombo.Items.Count == expectedCount && binding.BaseCombo.SelectedIndex >= 0);

			return insertReady && baseReady;
		}

		/// <summary>
		/// Works on a snapshot taken under the lock, so the list can change while refreshes are
		/// queued. Registrations bound to another grid are skipped, while unbound ones are
		/// refreshed.
		/// </summary>
		private static void RequestAllBindingsRefresh(DataGridView grid)
		{
			ComboBindingRegistration[] snapshot;
			lock (_comboBindingGate)
			{
				snapshot = _comboBindings.ToArray();
			}

			for (int i = 0; i < snapshot.Length; i++)
			{
				ComboBindingRegistration binding = snapshot[i];
				if (binding == null || binding.Released)
				{
					continue;
				}
				if (grid != null && binding.Grid != null && !ReferenceEquals(binding.Grid, grid))
				{
					continue;
				}
				QueueBindingRefresh(binding, grid);
			}
		}

		/// <summary>
		/// Counts rows without the grid's trailing new-row placeholder: 6 rows with
		/// AllowUserToAddRows and a new last row give 5. A null or disposed grid counts as 0.
		/// </summary>
		private static int GetMissionRowCount(DataGridView grid)
		{
			if (grid == null || grid.IsDisposed)
			{
				return 0;
			}

			int count = grid.Rows.Count;
			if (count > 0 && grid.AllowUserToAddRows)
			{
				try
				{
					if (grid.Rows[count - 1].IsNewRow)
					{
						count--;
					}
				}
				catch
				{
				}
			}
			return count < 0 ? 0 : count;
		}

		/// <summary>
		/// Returns true when there is nothing to commit or the commit succeeds, and false only when
		/// committing the grid edit throws, after telling the user. Ending the binding source's
		/// current edit is best-effort, and its failure is ignored.
		/// </summary>
		private static bool CommitGridEditForGenerate(DataGridView grid, IWin32Window owner)
		{
			if (grid == null || grid.IsDisposed)
			{
				return true;
			}

			try
			{
				if (grid.IsCurrentCellInEditMode)
				{
					grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
					grid.EndEdit(DataGridViewDataErrorContexts.Commit);
				}
				else
				{
					grid.EndEdit();
				}

				try
				{
					CurrencyManager cm = null;
					if (grid.DataSource != null && grid.BindingContext != null)
					{
						cm = grid.BindingContext[grid.DataSource] as CurrencyManager;
					}
					if (cm != null)
					{
						cm.EndCurrentEdit();
					}
				}
				catch
				{
				}
				return true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(owner,
					"当前航点表格正在编辑，无法提交高度单元格。请先按 Enter 或离开当前单元格后再生成航点。" + "\r\n" + ex.Message,
					"航点生成失败",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return false;
			}
		}

		/// <summary>
		/// Turns the full-width comma and semicolon, the enumeration comma, "|" and "/" into
		/// separators, then parses each token with the invariant culture; "90，180/270" gives 90,
		/// 180 and 270. A comma is always a separator, so "1,5" yields 1 and 5, not 1.5. Any
		/// unparsable token, blank input or no tokens returns false.
		/// </summary>
		private static bool TryParseNumberList(string raw, List<double> output)
		{
			output.Clear();
			if (string.IsNullOrWhiteSpace(raw))
				return false;

			string s = raw.Replace("，", ",")
				.Replace("；", ";")
				.Replace("、", ",")
				.Replace("|", ",")
				.Replace("/", ",")
				.Replace("  ", " ");

			char[] seps = new char[] { ',', ';', ' ', '\t' };
			var tokens = s.Split(seps, StringSplitOptions.RemoveEmptyEntries);
			foreach (var token in tokens)
			{
				string t = token.Trim();
				if (t.Length == 0) continue;
				double v;
				if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
					return false;
				output.Add(v);
			}
			return output.Count > 0;
		}

		/// <summary>
		/// Returns the first visible column's index, 0 when columns exist but none is visible, and
		/// -1 for a null grid or one without columns.
		/// </summary>
		private static int FindFirstVisibleColumn(DataGridView grid)
		{
			if (grid == null) return -1;
			for (int i = 0; i < grid.Columns.Count; i++)
			{
				if (grid.Columns[i].Visible)
					return i;
			}
			return grid.Columns.Count > 0 ? 0 : -1;
		}
	}
}
