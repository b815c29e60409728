/*
 * Finds Mission Planner's flight-plan waypoint grid and keeps one undo broker attached to it,
 * shared through a single static handle. TryResolve searches under MainV2.instance's
 * FlightPlanner, first through the control tree and then through its DataGridView fields.
 * EnsureAttached builds the broker on first use and after that returns the same handle.
 * EnsureAttachedDirect rebinds whenever the host or grid reference changes and disposes the
 * previous broker. The undo, redo and query methods report false until a handle exists, and Detach
 * disposes the broker and clears the handle so the next attach call builds a new one.
 */
using MissionPlanner;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace RotateWaypointsPlugin
{
    public static class UndoGateway
    {
        /// <summary>
        /// The only broker state in this class; every public method reads or replaces it.
        /// </summary>
        private static Handle _handle;

        public static bool TryResolve(out Control host, out DataGridView grid)
        {
            host = null; grid = null;
            var mavInst = MissionPlanner.MainV2.instance;
            if (mavInst == null) return false;

            // 每次解析都从 MainV2.instance 重新查找 FlightPlanner，
            // 先在控件树中找航点表，找不到再反射其字段。
            host = (Control)MissionPlanner.MainV2.instance?.FlightPlanner ?? mavInst;
            grid = FindWaypointGridInTree(host);
            // The reflection fallback runs only when the tree search found nothing and a
            // FlightPlanner exists.
            if (grid == null && MissionPlanner.MainV2.instance?.FlightPlanner is var fp && fp != null)
                grid = FindWaypointGridByReflection(fp);
            return host != null && grid != null;
        }

        // Attach on first Undo/Redo rather than plugin Init: grid/host may not be
        // ready during Init.
        public static Handle EnsureAttached(bool attachButtons = true)
        {
            // Once a handle exists it is returned as is, without re-resolving the host or checking
            // the stored grid.
            if (_handle != null) return _handle;
            if (!TryResolve(out var host, out var grid)) return null;

            var broker = new MissionPlanner.WaypointUndo.WaypointGenerationUndoBroker(host, grid);
            var eng = broker.GetEngineDirect();
            // Annihilation, coalescing and braiding are switched off on the engine before the
            // broker attaches; when no engine is returned, this step is skipped.
            if (eng != null) { eng.EnableAnnihilation = false; eng.EnableCoalescing = false; eng.EnableBraiding = false; }
            broker.Attach();
            // Buttons are attached to the same host control, and only when the caller requests
            // them.
            if (attachButtons)
                broker.AttachButtons(host);

            _handle = new Handle { Host = host, Grid = grid, Broker = broker };
            return _handle;
        }

        /// <summary>
        /// Bind to the given host/grid references. If a prior handle exists for the same
        /// references, it is reused; a different reference disposes the old broker and rebuilds.
        /// </summary>
        public static Handle EnsureAttachedDirect(Control host, DataGridView grid, bool attachButtons = true)
        {
            // A disposed grid is refused, so no broker is ever built on one.
            if (host == null || grid == null || grid.IsDisposed) return null;

            if (_handle != null)
            {
                // Reuse requires the same object references, not merely equal ones, plus an
                // existing broker.
                if (ReferenceEquals(_handle.Host, host) && ReferenceEquals(_handle.Grid, grid) && _handle.Broker != null)
                    return _handle;
                // The old broker is disposed before the replacement is built, so at most one
                // broker from this class is attached at a time; a disposal failure is ignored.
                try { _handle.Broker?.Dispose(); } catch { }
                _handle = null;
            }

            var broker = new MissionPlanner.WaypointUndo.WaypointGenerationUndoBroker(host, grid);
            var eng = broker.GetEngineDirect();
            if (eng != null) { eng.EnableAnnihilation = false; eng.EnableCoalescing = false; eng.EnableBraiding = false; }
            broker.Attach();
            if (attachButtons)
                broker.AttachButtons(host);

            _handle = new Handle { Host = host, Grid = grid, Broker = broker };
            return _handle;
        }

        /// <summary>
        /// Without a handle or broker, these queries and UndoOne/RedoOne return false instead of
        /// throwing.
        /// </summary>
        public static bool CanUndo() => _handle?.Broker != null && _handle.Broker.HasUndo();
        public static bool CanRedo() => _handle?.Broker != null && _handle.Broker.HasRedo();
        public static void Detach()
        {
            // With no handle this does nothing, and any disposal failure is ignored.
            try { _handle?.Broker?.Dispose(); } catch { }
            _handle = null;
        }

        /// <summary>
        /// 在控件树中查找带 Lat/Long 列、行数最多的航点表格。
        /// </summary>
        private static DataGridView FindWaypointGridInTree(Control root)
        {
            // Walks the whole tree depth-first using an explicit stack. Among grids that have
            // latitude and longitude columns, the one with the most non-placeholder rows wins, and
            // on a tie the first one found is kept. A qualifying grid with zero rows still beats
            // having none.
            if (root == null) return null;
            DataGridView best = null;
            int bestRows = -1;
            var stack = new System.Collections.Generic.Stack<Control>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var c = stack.Pop();
                if (c is DataGridView dgv)
                {
                    int latCol = FindColumnIndex(dgv, "lat", "纬", "纬度", "latitude");
                    int lngCol = FindColumnIndex(dgv, "lng", "long", "经", "经度", "longitude");
                    if (latCol >= 0 && lngCol >= 0)
                    {
                        int rows = System.Linq.Enumerable.Cast<DataGridViewRow>(dgv.Rows).Count(r => !r.IsNewRow);
                        if (rows > bestRows) { best = dgv; bestRows = rows; }
                    }
                }
                foreach (Control ch in c.Controls) stack.Push(ch);
            }
            return best;
        }

        /// <summary>
        /// MissionPlanner.FlightPlanner 内部持有表格引用（字段，非属性）。
        /// 扫描其所有 DataGridView 类型字段，取第一个具有 Lat/Long 列的。
        /// </summary>
        private static DataGridView FindWaypointGridByReflection(object fpObj)
        {
            try
            {
                // Public and non-public instance fields are scanned in the order reflection
                // returns them, and the first non-null grid with both columns wins. Any reflection
                // failure yields null.
                var flds = fpObj.GetType().GetFields(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (var fi in flds)
                {
                    if (typeof(DataGridView).IsAssignableFrom(fi.FieldType))
                    {
                        if (fi.GetValue(fpObj) is DataGridView d)
                        {
                            int latCol = FindColumnIndex(d, "lat", "纬", "纬度", "latitude");
                            int lngCol = FindColumnIndex(d, "lng", "long", "经", "经度", "longitude");
                            if (latCol >= 0 && lngCol >= 0)
                                return d;
                        }
                    }
                }
            }
            catch { }
            return null;
        }
        public static bool UndoOne() => _handle?.Broker != null && _handle.Broker.UndoOne();
        public static bool RedoOne() => _handle?.Broker != null && _handle.Broker.RedoOne();

        // Column lookup by keyword substring in Name, HeaderText or DataPropertyName
        // (lowercased invariant compare). Returns -1 if absent.
        private static int FindColumnIndex(DataGridView grid, params string[] keywords)
        {
            if (grid == null) return -1;
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                var c = grid.Columns[i];
                string name = (c.Name ?? "").ToLowerInvariant();
                string header = (c.HeaderText ?? "").ToLowerInvariant();
                string dataProp = (c.DataPropertyName ?? "").ToLowerInvariant();
                // When several columns match, column order decides; keyword order only matters
                // within a single column.
                if (keywords.Any(k =>
                {
                    var kw = k.ToLowerInvariant();
                    return name.Contains(kw) || header.Contains(kw) || dataProp.Contains(kw);
                }))
                    return i;
            }
            return -1;
        }

        /// <summary>Live broker handle returned by <see cref="EnsureAttached"/>.</summary>
        public sealed class Handle
        {
            /// <summary>
            /// Host and Grid are the exact references the broker was built with, and
            /// EnsureAttachedDirect compares them by reference to decide whether to reuse it.
            /// </summary>
            public Control Host;
            public DataGridView Grid;
            public MissionPlanner.WaypointUndo.WaypointGenerationUndoBroker Broker;
        }
    }
}
