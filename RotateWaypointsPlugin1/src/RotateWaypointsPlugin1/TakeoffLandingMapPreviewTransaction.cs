/*
 * Keeps a reversible preview of generated takeoff and landing routes on the flight planner map,
 * and offers a helper that deletes a generated route segment from the mission list. Show snapshots
 * every route point, then draws each route and its markers on a private overlay. Mouse handlers
 * attached to the map let the user drag editable markers, which writes the new position straight
 * into the preview point objects and redraws that route. ResetEdits copies the snapshots back,
 * MarkWritten hides a route once it has been written, and Clear or Dispose removes the overlay and
 * unhooks the map events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using MissionPlanner.GCSViews;
using MissionPlanner.Maps;
using MissionPlanner.Plugins;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Reversible in-memory map preview/edit layer on the Mission Planner flight planner map.
    /// It never writes mission waypoints; it owns only transient route geometry and markers.
    /// </summary>
    internal sealed class TakeoffLandingMapPreviewTransaction : IDisposable
    {
        /// <summary>
        /// Used both as the overlay name and as the key that ZoomAndCenterMarkers uses to find the
        /// overlay's markers.
        /// </summary>
        private const string OverlayId = "RWPG.TakeoffLandingPreview";
        private FlightPlanner _planner;
        private GMapControl _map;
        private GMapOverlay _overlay;
        private GMapRoute _takeoffRoute;
        private GMapRoute _landingRoute;
        /// <summary>
        /// The caller's preview object; drags change its point instances in place, so the caller
        /// sees the edited coordinates.
        /// </summary>
        private TakeoffLandingMathPreview _preview;
        private GMapMarker _hoveredMarker;
        private GMapMarker _draggingMarker;
        /// <summary>
        /// Holds only editable markers; RebuildOverlay and RemoveOverlay empty it, so a marker
        /// missing from it can never be dragged.
        /// </summary>
        private readonly Dictionary<GMapMarker, MarkerBinding> _bindings =
            new Dictionary<GMapMarker, MarkerBinding>();
        /// <summary>
        /// Snapshot of each point taken when Show runs. The first snapshot of a point wins, so a
        /// point listed in both routes keeps its earliest values.
        /// </summary>
        private readonly Dictionary<TakeoffLandingMathPreviewPoint, PointSnapshot> _original =
            new Dictionary<TakeoffLandingMathPreviewPoint, PointSnapshot>();
        /// <summary>
        /// Once a route is marked written, it is neither drawn nor restored by ResetEdits.
        /// </summary>
        private bool _takeoffWritten;
        private bool _landingWritten;
        private bool _disposed;
        /// <summary>
        /// Survives Clear, so a preview hidden by SetVisible stays hidden when the next Show builds
        /// a new overlay.
        /// </summary>
        private bool _visible = true;
        /// <summary>
        /// Private FlightPlanner fields found by reflection; either one stays null if the planner
        /// type has no such field.
        /// </summary>
        private FieldInfo _mpIsMouseDown;
        private FieldInfo _mpIsMouseDragging;

        internal bool HasPreview
        {
            get { return _preview != null; }
        }

        /// <summary>
        /// Ignores the preview unless it is valid and both routes were computed and succeeded. The
        /// snapshots are taken before the map is attached, so ResetEdits still works when the map
        /// is unavailable now and gets drawn later.
        /// </summary>
        internal void Show(TakeoffLandingMathPreview preview)
        {
            if (_disposed)
                return;

            // Clearing first means a rejected preview leaves nothing from the previous one on the
            // map.
            Clear();
            if (preview == null || !preview.IsValid || !preview.RoutesComputed ||
                !preview.TakeoffSucceeded || !preview.LandingSucceeded)
                return;

            _preview = preview;
            _takeoffWritten = preview.TakeoffWritten;
            _landingWritten = preview.LandingWritten;
            CaptureOriginal(preview.TakeoffRoute);
            CaptureOriginal(preview.LandingRoute);

            // With no usable map the preview is still kept; a later ResetEdits or MarkWritten
            // tries to attach again.
            if (!EnsureMapAttached())
                return;
            RebuildOverlay(true);
        }

        /// <summary>
        /// Returns true only if some latitude or longitude differed from its snapshot; routes that
        /// are already written are skipped.
        /// </summary>
        internal bool ResetEdits()
        {
            if (_disposed || _preview == null)
                return false;

            bool changed = false;
            // Uses non-short-circuit |= so the landing route is restored even when the takeoff
            // route already reported a change.
            changed |= RestoreRoute(_preview.TakeoffRoute, _takeoffWritten);
            changed |= RestoreRoute(_preview.LandingRoute, _landingWritten);
            if (changed && EnsureMapAttached())
                RebuildOverlay(false);
            return changed;
        }

        /// <summary>
        /// Any operation other than Takeoff counts as landing. When both routes are written,
        /// nothing remains to preview and everything is cleared.
        /// </summary>
        internal void MarkWritten(TakeoffLandingMathOperation operation)
        {
            if (_disposed)
                return;

            if (operation == TakeoffLandingMathOperation.Takeoff)
                _takeoffWritten = true;
            else
                _landingWritten = true;

            if (_takeoffWritten && _landingWritten)
                Clear();
            else if (_preview != null && EnsureMapAttached())
                RebuildOverlay(false);
        }

        /// <summary>
        /// Hover and mouse-down handling ignore markers while the preview is hidden. Any failure
        /// from a disposed map is swallowed.
        /// </summary>
        internal void SetVisible(bool visible)
        {
            _visible = visible;
            try
            {
                if (_overlay != null)
                    _overlay.IsVisibile = visible;
                if (_map != null && !_map.IsDisposed)
                    _map.Invalidate(false);
            }
            catch { }
        }

        /// <summary>
        /// Removes every transient overlay/event and drops all preview/original-point references.
        /// </summary>
        internal void Clear()
        {
            // The overlay must be removed before DetachMapEvents sets _map to null; in the other
            // order it would stay on the map.
            RemoveOverlay();
            DetachMapEvents();
            _preview = null;
            _original.Clear();
            _bindings.Clear();
            _hoveredMarker = null;
            _draggingMarker = null;
            _takeoffWritten = false;
            _landingWritten = false;
        }

        /// <summary>
        /// Null points are skipped, and a point already captured keeps its first snapshot.
        /// </summary>
        private void CaptureOriginal(IList<TakeoffLandingMathPreviewPoint> route)
        {
            if (route == null)
                return;
            for (int i = 0; i < route.Count; i++)
            {
                var point = route[i];
                if (point == null || _original.ContainsKey(point))
                    continue;
                _original.Add(point, new PointSnapshot
                {
                    Lat = point.Lat,
                    Lng = point.Lng,
                    Alt = point.Alt
                });
            }
        }

        /// <summary>
        /// Altitude is copied back as well, but only a latitude or longitude difference sets the
        /// result.
        /// </summary>
        private bool RestoreRoute(IList<TakeoffLandingMathPreviewPoint> route,
                                  bool routeAlreadyWritten)
        {
            if (route == null || routeAlreadyWritten)
                return false;
            bool changed = false;
            for (int i = 0; i < route.Count; i++)
            {
                var point = route[i];
                PointSnapshot snapshot;
                if (point == null || !_original.TryGetValue(point, out snapshot))
                    continue;

                // Compares raw bit patterns rather than using ==, so a NaN matches an identical
                // NaN, and 0.0 and -0.0 count as different. Example: a point dragged from lat 30.0
                // to 30.0001 returns true.
                if (BitConverter.DoubleToInt64Bits(point.Lat) != BitConverter.DoubleToInt64Bits(snapshot.Lat) ||
                    BitConverter.DoubleToInt64Bits(point.Lng) != BitConverter.DoubleToInt64Bits(snapshot.Lng))
                {
                    changed = true;
                }
                point.Lat = snapshot.Lat;
                point.Lng = snapshot.Lng;
                point.Alt = snapshot.Alt;
            }
            return changed;
        }

        /// <summary>
        /// Events are subscribed only when the planner or map instance changes, so repeated calls
        /// never subscribe twice. Any exception yields false.
        /// </summary>
        private bool EnsureMapAttached()
        {
            try
            {
                FlightPlanner planner = FlightPlanner.instance;
                if (planner == null || planner.IsDisposed || planner.MainMap == null ||
                    planner.MainMap.IsDisposed)
                    return false;

                if (!ReferenceEquals(_planner, planner) || !ReferenceEquals(_map, planner.MainMap))
                {
                    // Unhooks the old map before switching, so handlers never stay on a replaced
                    // map.
                    DetachMapEvents();
                    _planner = planner;
                    _map = planner.MainMap;
                    var type = planner.GetType();
                    _mpIsMouseDown = type.GetField("isMouseDown",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    _mpIsMouseDragging = type.GetField("isMouseDraging",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    _map.OnMarkerEnter += Map_OnMarkerEnter;
                    _map.OnMarkerLeave += Map_OnMarkerLeave;
                    _map.MouseDown += Map_MouseDown;
                    _map.MouseMove += Map_MouseMove;
                    _map.MouseUp += Map_MouseUp;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Releases mouse capture first, so a drag that is cut off does not leave the map capturing
        /// input. Each step has its own try, so one failing unsubscribe does not stop the others.
        /// </summary>
        private void DetachMapEvents()
        {
            if (_map != null)
            {
                try { _map.Capture = false; } catch { }
                try { _map.OnMarkerEnter -= Map_OnMarkerEnter; } catch { }
                try { _map.OnMarkerLeave -= Map_OnMarkerLeave; } catch { }
                try { _map.MouseDown -= Map_MouseDown; } catch { }
                try { _map.MouseMove -= Map_MouseMove; } catch { }
                try { _map.MouseUp -= Map_MouseUp; } catch { }
            }
            _map = null;
            _planner = null;
            _mpIsMouseDown = null;
            _mpIsMouseDragging = null;
        }

        /// <summary>
        /// Links a draggable marker to the preview point it moves and to the route that must be
        /// redrawn.
        /// </summary>
        private sealed class MarkerBinding
        {
            internal bool Takeoff;
            internal TakeoffLandingMathPreviewPoint Point;
            internal GMapMarker Marker;
        }

        /// <summary>
        /// A value copy, so later edits to the point do not change the saved values.
        /// </summary>
        private struct PointSnapshot
        {
            internal double Lat;
            internal double Lng;
            internal double Alt;
        }

        /// <summary>
        /// Replaces the whole overlay. A route that is already written is left out, so after one
        /// MarkWritten only the other route stays visible.
        /// </summary>
        private void RebuildOverlay(bool zoomToPreview)
        {
            if (_map == null || _map.IsDisposed || _preview == null)
                return;

            RemoveOverlay();
            // The new overlay takes the current visibility, so a hidden preview stays hidden after
            // a rebuild.
            _overlay = new GMapOverlay(OverlayId) { IsVisibile = _visible };
            _bindings.Clear();

            if (!_takeoffWritten)
            {
                _takeoffRoute = BuildRoute(_preview.TakeoffRoute,
                    "RWPG.TakeoffPreview.Route", Color.DeepSkyBlue);
                if (_takeoffRoute != null)
                    _overlay.Routes.Add(_takeoffRoute);
                AddPreviewMarkers(_preview.TakeoffRoute, true);
            }

            if (!_landingWritten)
            {
                _landingRoute = BuildRoute(_preview.LandingRoute,
                    "RWPG.LandingPreview.Route", Color.Orange);
                if (_landingRoute != null)
                    _overlay.Routes.Add(_landingRoute);
                AddPreviewMarkers(_preview.LandingRoute, false);
            }

            _map.Overlays.Add(_overlay);
            try { _map.Invalidate(false); }
            catch { }

            // _bindings counts only editable markers, so a preview with no draggable point does
            // not zoom.
            if (zoomToPreview && _bindings.Count > 0)
            {
                try { _map.ZoomAndCenterMarkers(OverlayId); }
                catch { }
            }
        }

        /// <summary>
        /// Invalid or null points are dropped. Example: three points with one NaN latitude give a
        /// two-point line, and one valid point gives null with no line drawn.
        /// </summary>
        private static GMapRoute BuildRoute(IList<TakeoffLandingMathPreviewPoint> points,
                                            string name, Color color)
        {
            if (points == null || points.Count < 2)
                return null;
            var raw = new List<PointLatLng>(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                if (point != null && IsValidLatLng(point.Lat, point.Lng))
                    raw.Add(new PointLatLng(point.Lat, point.Lng));
            }
            if (raw.Count < 2)
                return null;
            return new GMapRoute(raw, name) { Stroke = new Pen(color, 3f) };
        }

        /// <summary>
        /// Labels are numbered only among displayed points, while the Tag keeps the raw index.
        /// Example: [Home, Takeoff_1, Takeoff_2, entry anchor] yields T1 tagged RWPG:Takeoff:1 and
        /// T2 tagged RWPG:Takeoff:2.
        /// </summary>
        private void AddPreviewMarkers(IList<TakeoffLandingMathPreviewPoint> points,
                                       bool takeoff)
        {
            if (points == null || _overlay == null)
                return;
            int displayIndex = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                if (!IsDisplayPreviewPoint(point, takeoff))
                    continue;
                displayIndex++;
                bool editable = IsEditableGeneratedPoint(point, takeoff);
                string number = (takeoff ? "T" : "L") + displayIndex.ToString(CultureInfo.InvariantCulture);
                var marker = new GMapMarkerWP(new PointLatLng(point.Lat, point.Lng), number)
                {
                    Tag = (takeoff ? "RWPG:Takeoff:" : "RWPG:Landing:") + i.ToString(CultureInfo.InvariantCulture),
                    IsHitTestVisible = true,
                    ToolTipText = editable
                        ? (point.Label ?? number) + "\r\n拖动仅修改预览，确认写入前不会改变任务。"
                        : (point.Label ?? number) + "\r\n此点由起降约束参数控制，请在左侧参数中修改。",
                    ToolTipMode = MarkerTooltipMode.OnMouseOver
                };
                _overlay.Markers.Add(marker);
                // Non-editable markers are drawn with a tooltip that points to the side
                // parameters, but they are not bound, so hover and drag ignore them.
                if (editable)
                {
                    _bindings[marker] = new MarkerBinding
                    {
                        Takeoff = takeoff,
                        Point = point,
                        Marker = marker
                    };
                }
            }
        }

        /// <summary>
        /// Shows the generated route points, excluding Home and the mission entry/end anchors.
        /// </summary>
        private static bool IsDisplayPreviewPoint(TakeoffLandingMathPreviewPoint point, bool takeoff)
        {
            if (point == null || point.IsHome || !IsValidLatLng(point.Lat, point.Lng))
                return false;
            string label = point.Label ?? string.Empty;
            if (takeoff)
            {
                if (string.Equals(label, "H", StringComparison.Ordinal) ||
                    string.Equals(label, "任务入口", StringComparison.Ordinal))
                    return false;
                return true;
            }
            if (string.Equals(label, "任务末点", StringComparison.Ordinal) ||
                string.Equals(label, "Land_Home", StringComparison.Ordinal))
                return false;
            return true;
        }

        /// <summary>
        /// Takeoff points are editable only when their label starts with "Takeoff_". Landing points
        /// are editable when their label starts with "Land_", except "Land_Home".
        /// </summary>
        private static bool IsEditableGeneratedPoint(TakeoffLandingMathPreviewPoint point, bool takeoff)
        {
            if (point == null || point.IsHome || !IsValidLatLng(point.Lat, point.Lng))
                return false;
            string label = point.Label ?? string.Empty;
            if (takeoff)
                return label.StartsWith("Takeoff_", StringComparison.Ordinal);
            if (string.Equals(label, "Land_Home", StringComparison.Ordinal))
                return false;
            return string.Equals(label, "Land_VTOL", StringComparison.Ordinal) ||
                   label.StartsWith("Land_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Only bound (editable) markers become the hover target that a mouse-down can start
        /// dragging.
        /// </summary>
        private void Map_OnMarkerEnter(GMapMarker marker)
        {
            if (_disposed || marker == null || !_visible)
                return;
            if (_bindings.ContainsKey(marker))
                _hoveredMarker = marker;
        }

        private void Map_OnMarkerLeave(GMapMarker marker)
        {
            if (_disposed || marker == null)
                return;
            // Keeps the hover target while that marker is being dragged, since the cursor can
            // leave the marker during a fast drag.
            if (ReferenceEquals(_hoveredMarker, marker) && !ReferenceEquals(_draggingMarker, marker))
                _hoveredMarker = null;
        }

        /// <summary>
        /// A left press over a hovered editable marker starts a drag. Capturing the mouse keeps
        /// move and up events coming even outside the map.
        /// </summary>
        private void Map_MouseDown(object sender, MouseEventArgs e)
        {
            if (_disposed || !_visible || e.Button != MouseButtons.Left || _hoveredMarker == null)
                return;
            if (!_bindings.ContainsKey(_hoveredMarker))
                return;

            _draggingMarker = _hoveredMarker;
            try
            {
                if (_map != null)
                    _map.Capture = true;
            }
            catch { }
            // Clears the planner's private press and drag flags, so its own handlers on the same
            // events find them unset.
            NeutralizeMissionPlannerDragState();
        }

        private void Map_MouseMove(object sender, MouseEventArgs e)
        {
            if (_disposed || _draggingMarker == null || _map == null)
                return;
            // If the left button is no longer held, the release was missed (for example, released
            // outside the window), so the drag ends here.
            if (e.Button != MouseButtons.Left)
            {
                _draggingMarker = null;
                try { _map.Capture = false; }
                catch { }
                NeutralizeMissionPlannerDragState();
                return;
            }

            MarkerBinding binding;
            if (!_bindings.TryGetValue(_draggingMarker, out binding) || binding.Point == null)
                return;

            // Cleared on every move, not only on press, because the planner's own handlers may set
            // the flags again while the mouse moves.
            NeutralizeMissionPlannerDragState();
            // Converts pixel coordinates to lat/lng; points off the valid range are ignored, so
            // the marker stays at its last good spot.
            PointLatLng point = _map.FromLocalToLatLng(e.X, e.Y);
            if (!IsValidLatLng(point.Lat, point.Lng))
                return;

            // Writes into the shared preview point; altitude is left unchanged.
            binding.Point.Lat = point.Lat;
            binding.Point.Lng = point.Lng;
            binding.Marker.Position = point;
            try { _map.UpdateMarkerLocalPosition(binding.Marker); }
            catch { }
            RefreshRoute(binding.Takeoff);
            try { _map.Invalidate(false); }
            catch { }
        }

        /// <summary>
        /// Ends a drag started by this class; a release with no active drag is left alone.
        /// </summary>
        private void Map_MouseUp(object sender, MouseEventArgs e)
        {
            if (_draggingMarker == null)
                return;
            NeutralizeMissionPlannerDragState();
            _draggingMarker = null;
            try
            {
                if (_map != null)
                    _map.Capture = false;
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the line from every valid point in the route, including Home and anchor points
        /// that have no marker. If BuildRoute gave no line for this route, nothing is drawn.
        /// </summary>
        private void RefreshRoute(bool takeoff)
        {
            GMapRoute route = takeoff ? _takeoffRoute : _landingRoute;
            IList<TakeoffLandingMathPreviewPoint> points = takeoff
                ? (_preview == null ? null : _preview.TakeoffRoute)
                : (_preview == null ? null : _preview.LandingRoute);
            if (route == null || points == null || _map == null)
                return;
            route.Points.Clear();
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                if (point == null || !IsValidLatLng(point.Lat, point.Lng))
                    continue;
                route.Points.Add(new PointLatLng(point.Lat, point.Lng));
            }
            try
            {
                _map.UpdateRouteLocalPosition(route);
            }
            catch { }
        }

        /// <summary>
        /// Silently does nothing if either field was not found or setting it fails.
        /// </summary>
        private void NeutralizeMissionPlannerDragState()
        {
            try
            {
                if (_planner == null)
                    return;
                if (_mpIsMouseDown != null)
                    _mpIsMouseDown.SetValue(_planner, false);
                if (_mpIsMouseDragging != null)
                    _mpIsMouseDragging.SetValue(_planner, false);
            }
            catch { }
        }

        /// <summary>
        /// The route pens are disposed here because each rebuild creates new ones.
        /// </summary>
        private void RemoveOverlay()
        {
            if (_map != null && _overlay != null)
            {
                try { _map.Overlays.Remove(_overlay); }
                catch { }
                try { _map.Invalidate(false); }
                catch { }
            }
            try { if (_takeoffRoute != null && _takeoffRoute.Stroke != null) _takeoffRoute.Stroke.Dispose(); }
            catch { }
            try { if (_landingRoute != null && _landingRoute.Stroke != null) _landingRoute.Stroke.Dispose(); }
            catch { }
            _overlay = null;
            _takeoffRoute = null;
            _landingRoute = null;
            _bindings.Clear();
            _hoveredMarker = null;
            _draggingMarker = null;
        }

        /// <summary>
        /// Rejects NaN and infinity, and requires latitude in [-90, 90] and longitude in [-180,
        /// 180], bounds included.
        /// </summary>
        private static bool IsValidLatLng(double lat, double lng)
        {
            return !double.IsNaN(lat) && !double.IsInfinity(lat) &&
                   !double.IsNaN(lng) && !double.IsInfinity(lng) &&
                   lat >= -90.0 && lat <= 90.0 && lng >= -180.0 && lng <= 180.0;
        }

        /// <summary>
        /// After disposal, Show, ResetEdits and MarkWritten do nothing; a second Dispose is
        /// ignored.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            Clear();
        }
    }

    /// <summary>
    /// Deletes a generated takeoff or landing segment from the mission list through the undo
    /// broker, then refreshes the UI.
    /// </summary>
    internal static class TakeoffLandingRouteDeleteAction
    {
        /// <summary>
        /// The access gate runs first; a false result or an exception returns false with no
        /// message. Returns true only if the broker succeeded and found a registered segment.
        /// </summary>
        internal static bool TryDelete(bool isTakeoff, IWin32Window owner,
                                       Func<IWin32Window, bool> accessGate)
        {
            try
            {
                if (accessGate != null && !accessGate(owner))
                    return false;
            }
            catch
            {
                return false;
            }

            try
            {
                FlightPlanner planner = MissionPlanner.MainV2.instance == null
                    ? null : MissionPlanner.MainV2.instance.FlightPlanner;
                DataGridView commands = planner == null ? null : planner.Commands;
                if (commands == null || commands.IsDisposed)
                {
                    MessageBox.Show("任务列表当前不可用。",
                        isTakeoff ? "删除起飞航线" : "删除降落航线",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                string segment = isTakeoff ? "AUTO_TAKEOFF" : "AUTO_LANDING";
                string chineseName = isTakeoff ? "起飞航线" : "降落航线";
                bool found;
                string reason;
                // A broker failure shows its reason, or a fallback text when the reason is null.
                // Success with nothing found means no plugin-generated segment exists.
                if (!MissionPlanner.WaypointUndo.TakeoffLandingGeneratedUndoBroker
                        .TryDeleteRegisteredGeneratedSegment(
                            commands, segment, chineseName, out found, out reason))
                {
                    MessageBox.Show(
                        "删除" + chineseName + "失败。\r\n\r\n" + (reason ?? "撤回系统当前不可用。"),
                        "无法删除" + chineseName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                if (!found)
                {
                    MessageBox.Show("您未使用插件生成起降航线。",
                        isTakeoff ? "删除起飞航线" : "删除降落航线",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // Logs only real deletions; any exception is logged, shown to the user, and turned
                // into false.
                SaBinaryBlackBoxLog.Record("TakeoffLandingUndo",
                    isTakeoff ? "DeleteButton.Takeoff.Success" : "DeleteButton.Landing.Success",
                    SaBinaryBlackBoxLog.Level.Info, "segment", segment);
                return true;
            }
            catch (Exception ex)
            {
                SaBinaryBlackBoxLog.RecordException("TakeoffLandingUndo",
                    isTakeoff ? "DeleteButton.Takeoff.Exception" : "DeleteButton.Landing.Exception",
                    ex);
                MessageBox.Show("删除" + (isTakeoff ? "起飞航线" : "降落航线") + "失败：\r\n" + ex.Message,
                    "删除起降航线", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Prefers an Action stored in the AppDomain under "SA_AfterUndoRedo" and stops after it
        /// runs. If none is stored, or it throws, the flight planner and then the main window are
        /// invalidated.
        /// </summary>
        internal static void NotifyUi()
        {
            try
            {
                Action action = AppDomain.CurrentDomain.GetData("SA_AfterUndoRedo") as Action;
                if (action != null)
                {
                    action();
                    return;
                }
            }
            catch { }

            try
            {
                Control flightPlanner = MissionPlanner.MainV2.instance == null
                    ? null : MissionPlanner.MainV2.instance.FlightPlanner;
                if (flightPlanner != null)
                    flightPlanner.Invalidate(true);
            }
            catch { }
            try
            {
                Control main = MissionPlanner.MainV2.instance;
                if (main != null)
                    main.Invalidate(true);
            }
            catch { }
        }
    }
}
