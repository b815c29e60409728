/*
 * Animates a time-compressed playback of a selected span of mission rows on a plot that the
 * control draws itself. Rebuild reads each row's command definition and latitude/longitude,
 * reading the draft pointer for the row being edited. It fits a padded bounding box that also
 * holds the planner's home position and stores each located row as a point in a unit square. A 33
 * ms timer drives Step, which moves, orbits, turns or waits according to the current row's
 * behavior; Advance then moves to the next row, and jump rows can send the cursor back. OnPaint
 * layers the grid, route, home marker, row points, a rotated vehicle glyph and a status line.
 * Rebuild must run before ResetPreview, because home can only be placed once the map transform
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Lightweight synchronized schedule preview.  Parameters live in the table,
    /// and this control consumes the same snapshots/drafts as the operation panel.
    /// </summary>
    internal sealed class VisualMissionPreviewControl : Control
    {
        /// <summary>
        /// Per-row render and playback state, kept at the same index as the row in the span list
        /// and refilled in place by each Rebuild.
        /// </summary>
        private sealed class PreviewNode
        {
            internal VisualMissionRowRef Row;
            internal VisualMissionCommandDefinition Definition;
            /// <summary>
            /// True only when the row yielded valid coordinates, or, for the virtual home row, when
            /// home could be mapped; every drawing and movement decision checks it.
            /// </summary>
            internal bool HasPoint;
            /// <summary>
            /// Marks behaviors that form route legs and get number labels; loiter, ROI and other
            /// point-bearing commands are drawn as dots but are not joined into the route.
            /// </summary>
            internal bool MotionPoint;
            internal bool IsVirtualHomePoint;
            /// <summary>
            /// Position in the unit square: X grows eastward, Y grows southward so north is at the
            /// top, and Clamp01 keeps it within 0.02..0.98.
            /// </summary>
            internal PointF UnitPoint;
        }

        /// <summary>
        /// Vehicle outlines in pixels around the origin with the nose along +X, so translating to
        /// the vehicle and rotating by the heading points the nose along the direction of travel.
        /// </summary>
        private static readonly PointF[] AircraftShape =
        {
            new PointF(13f, 0f),
            new PointF(-9f, -7f),
            new PointF(-5f, 0f),
            new PointF(-9f, 7f)
        };

        private static readonly PointF[] HelicopterShape =
        {
            new PointF(11f, 0f),
            new PointF(3f, -5f),
            new PointF(-7f, -4f),
            new PointF(-10f, 0f),
            new PointF(-7f, 4f),
            new PointF(3f, 5f)
        };

        private static readonly PointF[] BoatShape =
        {
            new PointF(13f, 0f),
            new PointF(3f, -7f),
            new PointF(-10f, -5f),
            new PointF(-7f, 0f),
            new PointF(-10f, 5f),
            new PointF(3f, 7f)
        };

        private static readonly PointF[] TrackerShape =
        {
            new PointF(-7f, 8f),
            new PointF(7f, 8f),
            new PointF(0f, -2f)
        };

        private readonly VisualMissionGridBinding _binding;
        private readonly VisualMissionCommandCatalog _catalog;
        /// <summary>
        /// Rows being previewed; _nodes and _jumpRemaining are sized from its count once in the
        /// constructor and indexed in parallel with it.
        /// </summary>
        private readonly List<VisualMissionRowRef> _span;
        private readonly PreviewNode[] _nodes;
        private readonly System.Windows.Forms.Timer _timer;
        private readonly System.Windows.Forms.Timer _draftRebuildTimer;
        /// <summary>
        /// Remaining repeat count per jump row; int.MinValue means the count has not yet been read
        /// from the row since the last ResetPreview.
        /// </summary>
        private readonly int[] _jumpRemaining;
        private readonly Pen _borderPen;
        private readonly Pen _gridPen;
        private readonly Pen _routePen;
        private readonly Pen _splinePen;
        private readonly Pen _eventPen;
        private readonly Pen _planePen;
        private readonly SolidBrush _backgroundBrush;
        private readonly SolidBrush _textBrush;
        private readonly SolidBrush _pointBrush;
        private readonly SolidBrush _editedBrush;
        private readonly SolidBrush _planeBrush;
        private readonly Font _nodeFont;
        private readonly Font _statusFont;

        /// <summary>
        /// Index into _span of the row being simulated; when it passes the last index, the next
        /// Step ends playback.
        /// </summary>
        private int _cursor;
        /// <summary>
        /// Sub-state of multi-stage rows: 0 is approach or setup, 1 is the main action (landing
        /// descent, orbiting, turning). Advance resets it.
        /// </summary>
        private int _phase;
        /// <summary>
        /// Accumulated scaled time or angle for the current row, compared with a per-behavior
        /// threshold; StepOrientation instead stores its target heading here once phase 0 is done.
        /// </summary>
        private float _phaseProgress;
        private float _orbitAngle;
        private PointF _plane;
        private bool _hasPlane;
        private bool _playing;
        private VisualMissionRowRef _editedRow;
        private VisualMissionDraftPointer _draft;

        private double _mapMinLat;
        private double _mapMaxLat;
        private double _mapMinLon;
        private double _mapMaxLon;
        private bool _hasMapTransform;
        private int _infiniteJumpGuard;
        /// <summary>
        /// Multiplies every tick's time step, so a speed-change row speeds up or slows down both
        /// movement and the compressed waits that follow it.
        /// </summary>
        private float _missionSpeedFactor = 1f;
        private float _headingDegrees;
        private bool _hasHeading;
        private bool _reverseMode;
        private float _playbackRate = 1f;
        private VisualMissionVehicleKind _vehicleKind;
        private string _status = "等待预览";
        /// <summary>
        /// Larger of the padded box's north-south and east-west size in meters, used to turn loiter
        /// radii into unit-square lengths.
        /// </summary>
        private float _extentMeters = 1000f;

        /// <summary>
        /// Needs all three dependencies. Builds the pens, brushes and fonts once for reuse by each
        /// paint, then runs Rebuild before ResetPreview, so the map transform exists when the
        /// vehicle is placed at home.
        /// </summary>
        internal VisualMissionPreviewControl(
            VisualMissionGridBinding binding,
            VisualMissionCommandCatalog catalog,
            List<VisualMissionRowRef> span)
        {
            if (binding == null) throw new ArgumentNullException("binding");
            if (catalog == null) throw new ArgumentNullException("catalog");
            if (span == null) throw new ArgumentNullException("span");

            _binding = binding;
            _catalog = catalog;
            _span = span;
            _nodes = new PreviewNode[_span.Count];
            _jumpRemaining = new int[_span.Count];

            // Double-buffered user painting keeps the 30-frames-per-second animation from
            // flickering, and ResizeRedraw repaints the whole plot when the control is resized.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(18, 23, 30);
            ForeColor = Color.White;
            MinimumSize = new Size(420, 320);

            _borderPen = new Pen(Color.FromArgb(65, 78, 92), 1f);
            _gridPen = new Pen(Color.FromArgb(34, 44, 55), 1f);
            _routePen = new Pen(Color.FromArgb(90, 169, 255), 2f);
            _splinePen = new Pen(Color.FromArgb(96, 216, 181), 2f);
            _eventPen = new Pen(Color.FromArgb(120, 140, 158), 1f);
            _planePen = new Pen(Color.FromArgb(255, 247, 199), 1f);
            _backgroundBrush = new SolidBrush(Color.FromArgb(18, 23, 30));
            _textBrush = new SolidBrush(Color.FromArgb(220, 230, 238));
            _pointBrush = new SolidBrush(Color.FromArgb(90, 169, 255));
            _editedBrush = new SolidBrush(Color.FromArgb(255, 198, 77));
            _planeBrush = new SolidBrush(Color.FromArgb(255, 223, 93));
            _nodeFont = new Font("Microsoft YaHei UI", 8f, FontStyle.Regular, GraphicsUnit.Point);
            _statusFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular, GraphicsUnit.Point);

            _timer = new System.Windows.Forms.Timer();
            // About 30 ticks per second; each tick feeds Step with 0.033 s, scaled by the playback
            // rate and mission speed factor.
            _timer.Interval = 33;
            _timer.Tick += Timer_Tick;
            _draftRebuildTimer = new System.Windows.Forms.Timer();
            _draftRebuildTimer.Interval = 80;
            // One-shot: the handler stops its own timer, so a burst of edits causes a single
            // Rebuild once 80 ms pass with no further edit.
            _draftRebuildTimer.Tick += delegate { _draftRebuildTimer.Stop(); Rebuild(); Invalidate(); };

            Rebuild();
            ResetPreview();
        }

        internal bool IsPlaying { get { return _playing; } }
        internal float PlaybackRate { get { return _playbackRate; } }
        internal string StatusText { get { return _status; } }

        internal void SetVehicleKind(VisualMissionVehicleKind kind)
        {
            _vehicleKind = kind;
            Invalidate();
        }

        /// <summary>
        /// Draft values replace the stored table text for the row the draft belongs to, so the
        /// preview shows unsaved edits. Rebuilding at once places that row's point from the draft.
        /// </summary>
        internal void AttachDraftPointer(VisualMissionDraftPointer draft)
        {
            _draft = draft;
            Rebuild();
            Invalidate();
        }

        internal void NotifyDraftChanged(bool geometryOrCommandChanged)
        {
            // Geometry or command edits rebuild after an 80 ms pause; other
            // changes only repaint.
            if (geometryOrCommandChanged)
            {
                // Stopping before starting restarts the 80 ms countdown, so only the last edit in
                // a quick burst triggers the rebuild.
                _draftRebuildTimer.Stop();
                _draftRebuildTimer.Start();
            }
            Invalidate();
        }

        internal void SetEditedRow(VisualMissionRowRef row)
        {
            _editedRow = row;
            Invalidate();
        }

        /// <summary>
        /// Clamps to 0.25..20, so 0.1 becomes 0.25 and 50 becomes 20. No repaint is requested here;
        /// the status line shows the new rate at the next paint.
        /// </summary>
        internal void SetPlaybackRate(float rate)
        {
            if (rate < 0.25f) rate = 0.25f;
            if (rate > 20f) rate = 20f;
            _playbackRate = rate;
        }

        /// <summary>
        /// Playback resumes from the current cursor; if the cursor is already past the last row,
        /// the first tick ends playback again, and only ResetPreview rewinds it.
        /// </summary>
        internal void TogglePlay()
        {
            _playing = !_playing;
            if (_playing) _timer.Start(); else _timer.Stop();
            Invalidate();
        }

        internal void Pause()
        {
            _playing = false;
            _timer.Stop();
            Invalidate();
        }

        /// <summary>
        /// Rewinds all playback state: cursor, phase, speed factor, heading, reverse mode, jump
        /// counters and the infinite-loop guard. It then puts the vehicle on home, or hides it when
        /// home cannot be read or mapped.
        /// </summary>
        internal void ResetPreview()
        {
            Pause();
            _cursor = 0;
            _phase = 0;
            _phaseProgress = 0f;
            _orbitAngle = 0f;
            _missionSpeedFactor = 1f;
            _infiniteJumpGuard = 0;
            _headingDegrees = 0f;
            _hasHeading = false;
            _reverseMode = false;
            // Restores the unread sentinel so each jump row reads its repeat count again on its
            // first visit.
            for (int i = 0; i < _jumpRemaining.Length; i++) _jumpRemaining[i] = int.MinValue;

            PointF home;
            if (TryGetHomeUnitPoint(out home))
            {
                _plane = home;
                _hasPlane = true;
                _status = _span.Count > 0 ? "预览起点：H" : "H 点已定位";
            }
            else
            {
                _plane = PointF.Empty;
                _hasPlane = false;
                _status = "未找到有效 H 点，模拟载具不显示";
            }
            Invalidate();
        }

        /// <summary>
        /// Recomputes every node from current row or draft values in two passes. The first pass
        /// finds which rows have usable coordinates and grows a latitude/longitude box around them
        /// and the home position. The second pass maps each located row into the padded box. It
        /// keeps the cursor and vehicle position, so only ResetPreview rewinds playback.
        /// </summary>
        internal void Rebuild()
        {
            double minLat = double.MaxValue;
            double maxLat = double.MinValue;
            double minLon = double.MaxValue;
            double maxLon = double.MinValue;
            double latSum = 0d;
            int latCount = 0;

            for (int i = 0; i < _span.Count; i++)
            {
                VisualMissionRowRef row = _span[i];
                // The command is draft-aware; its catalog definition supplies the behavior and the
                // slot labels that decide whether slots 4 and 5 hold coordinates.
                VisualMissionCommandDefinition definition = _catalog.GetOrRaw(GetCommand(row));
                PreviewNode node = _nodes[i];
                if (node == null)
                {
                    node = new PreviewNode();
                    _nodes[i] = node;
                }
                node.Row = row;
                node.Definition = definition;
                node.HasPoint = false;
                node.MotionPoint = IsMotionPointBehavior(definition.Behavior);
                node.IsVirtualHomePoint = row != null && row.IsVirtualTakeoffPoint;
                // A row counts as located only when its definition labels slot 4 as latitude and
                // slot 5 as longitude and both values parse within range; the virtual home row is
                // placed later from the home fields instead.
                if (!node.IsVirtualHomePoint && IsCoordinateSlot(definition.SlotLabels[4], "lat") && IsCoordinateSlot(definition.SlotLabels[5], "long"))
                {
                    double lat;
                    double lon;
                    if (TryGetLatLon(row, out lat, out lon))
                    {
                        node.HasPoint = true;
                        if (lat < minLat) minLat = lat;
                        if (lat > maxLat) maxLat = lat;
                        if (lon < minLon) minLon = lon;
                        if (lon > maxLon) maxLon = lon;
                        latSum += lat;
                        latCount++;
                    }
                }
            }

            double homeLat;
            double homeLon;
            // Home joins the bounds and the mean latitude, so the route line from home to the
            // first point always fits in the plot.
            bool hasHome = TryReadHome(out homeLat, out homeLon);
            if (hasHome)
            {
                if (homeLat < minLat) minLat = homeLat;
                if (homeLat > maxLat) maxLat = homeLat;
                if (homeLon < minLon) minLon = homeLon;
                if (homeLon > maxLon) maxLon = homeLon;
                latSum += homeLat;
                latCount++;
            }

            // With nothing located there is no transform: nodes are parked at the centre with
            // HasPoint still false, and TryGetHomeUnitPoint then fails, so no vehicle or home
            // marker is drawn.
            if (latCount == 0)
            {
                for (int i = 0; i < _nodes.Length; i++) _nodes[i].UnitPoint = new PointF(0.5f, 0.5f);
                _extentMeters = 1000f;
                _hasMapTransform = false;
                return;
            }

            // The minimum span keeps a single point, or several identical ones, from dividing by
            // zero and places it at the centre.
            double spanLat = Math.Max(0.000001, maxLat - minLat);
            double spanLon = Math.Max(0.000001, maxLon - minLon);
            // A 12% margin on each side keeps the outermost points off the border; a 0.01° span
            // becomes 0.0124°.
            double padLat = spanLat * 0.12;
            double padLon = spanLon * 0.12;
            minLon -= padLon;
            maxLon += padLon;
            minLat -= padLat;
            maxLat += padLat;
            spanLat = Math.Max(0.000001, maxLat - minLat);
            spanLon = Math.Max(0.000001, maxLon - minLon);

            _mapMinLat = minLat;
            _mapMaxLat = maxLat;
            _mapMinLon = minLon;
            _mapMaxLon = maxLon;
            _hasMapTransform = true;

            double meanLat = latSum / latCount;
            double latExtentMeters = spanLat * 111320.0;
            // One degree of latitude is about 111,320 m, and a degree of longitude shrinks by the
            // cosine of latitude, never below 0.1. For 0.0124° at mean latitude 60°, the
            // north-south extent is about 1380 m and east-west about 690 m, so the extent is 1380
            // m.
            double lonExtentMeters = spanLon * 111320.0 * Math.Max(0.1, Math.Cos(meanLat * Math.PI / 180.0));
            _extentMeters = (float)Math.Max(50.0, Math.Max(latExtentMeters, lonExtentMeters));

            for (int i = 0; i < _nodes.Length; i++)
            {
                PreviewNode node = _nodes[i];
                double lat;
                double lon;
                // The virtual take-off row takes the home position, and if home cannot be mapped
                // it stays without a point.
                if (node.IsVirtualHomePoint)
                {
                    PointF homePoint;
                    if (hasHome && TryMapLatLonToCurrentUnit(homeLat, homeLon, out homePoint))
                    {
                        node.HasPoint = true;
                        node.UnitPoint = homePoint;
                    }
                    continue;
                }
                if (node.HasPoint && TryGetLatLon(node.Row, out lat, out lon))
                {
                    // Example: box longitudes 10.00..10.10 and latitudes 50.00..50.10 put lon
                    // 10.05, lat 50.025 at u 0.5, v 0.75; v is flipped so north is up.
                    float u = (float)((lon - minLon) / spanLon);
                    float v = (float)(1.0 - ((lat - minLat) / spanLat));
                    node.UnitPoint = new PointF(Clamp01(u), Clamp01(v));
                }
            }
        }

        /// <summary>
        /// Stops both timers before disposing them so no tick fires into a disposed control, then
        /// releases every cached pen, brush and font.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_timer != null) { _timer.Stop(); _timer.Dispose(); }
                if (_draftRebuildTimer != null) { _draftRebuildTimer.Stop(); _draftRebuildTimer.Dispose(); }
                _borderPen.Dispose();
                _gridPen.Dispose();
                _routePen.Dispose();
                _splinePen.Dispose();
                _eventPen.Dispose();
                _planePen.Dispose();
                _backgroundBrush.Dispose();
                _textBrush.Dispose();
                _pointBrush.Dispose();
                _editedBrush.Dispose();
                _planeBrush.Dispose();
                _nodeFont.Dispose();
                _statusFont.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Drawing order sets the layers: background and grid at the bottom, then route, home,
        /// points and vehicle, with the status text last.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Leaves a 24 px side margin, 28 px above and 58 px below the plot for the status line
            // drawn at Height - 42; width and height never drop below 20 px.
            Rectangle plot = new Rectangle(24, 28, Math.Max(20, Width - 48), Math.Max(20, Height - 86));
            g.FillRectangle(_backgroundBrush, ClientRectangle);
            DrawGrid(g, plot);
            DrawRoute(g, plot);
            DrawHome(g, plot);
            DrawNodes(g, plot);
            DrawAircraft(g, plot);
            DrawStatus(g);
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Timer_Tick does nothing when paused or when the span is empty. Otherwise it advances
            // the simulation by one scaled step and requests a repaint.
            if (!_playing || _span.Count == 0) return;
            // Example: rate 2 with speed factor 1.5 gives 0.033 × 2 × 1.5 ≈ 0.1 simulated seconds
            // per tick.
            float dt = (_timer.Interval / 1000f) * _playbackRate * _missionSpeedFactor;
            Step(dt);
            Invalidate();
        }

        /// <summary>
        /// Runs one tick of the current row's behavior. Each branch updates the status text, moves
        /// the vehicle or accumulates _phaseProgress, and calls Advance once its threshold is
        /// reached. The durations below are in scaled simulated seconds.
        /// </summary>
        private void Step(float dt)
        {
            if (_cursor < 0 || _cursor >= _nodes.Length)
            {
                _playing = false;
                _timer.Stop();
                _status = "预览完成";
                return;
            }

            PreviewNode node = _nodes[_cursor];
            VisualMissionBehavior behavior = node.Definition.Behavior;
            // Grid rows are shown 1-based, so RowIndex 4 is labelled "#5", followed by the
            // command's display name.
            string rowLabel = node.Row.IsVirtualTakeoffPoint
                ? "虚拟起飞点 A  "
                : "#" + (node.Row.RowIndex + 1).ToString(CultureInfo.InvariantCulture) + " " + _catalog.GetChineseCommandName(GetCommand(node.Row)) + "  ";

            switch (behavior)
            {
                case VisualMissionBehavior.Waypoint:
                case VisualMissionBehavior.SplineWaypoint:
                case VisualMissionBehavior.PayloadPlace:
                    _status = rowLabel + "飞向任务点";
                    // Spline legs move at 0.72 of normal speed. A target without a point just
                    // waits 0.45 s inside StepMoveToNode.
                    if (StepMoveToNode(node, dt, behavior == VisualMissionBehavior.SplineWaypoint ? 0.72f : 1f)) Advance();
                    break;

                case VisualMissionBehavior.Land:
                case VisualMissionBehavior.VtolLand:
                    // Phase 0 flies to the landing point at 0.85 speed; phase 1 is a descent that
                    // takes 1 / 0.65 ≈ 1.54 s with the vehicle standing still.
                    if (_phase == 0)
                    {
                        _status = rowLabel + "接近降落点";
                        if (StepMoveToNode(node, dt, 0.85f)) { _phase = 1; _phaseProgress = 0f; }
                    }
                    else
                    {
                        _status = rowLabel + "下降 / 着陆";
                        _phaseProgress += dt * 0.65f;
                        if (_phaseProgress >= 1f) Advance();
                    }
                    break;

                case VisualMissionBehavior.Takeoff:
                case VisualMissionBehavior.VtolTakeoff:
                    // Take-off has no horizontal movement, only a climb shown for 1 / 0.60 ≈ 1.67
                    // s, with slot 6 quoted as the altitude.
                    _status = rowLabel + "起飞 / 爬升到 Alt=" + GetSlotText(node.Row, 6);
                    _phaseProgress += dt * 0.60f;
                    if (_phaseProgress >= 1f) Advance();
                    break;

                case VisualMissionBehavior.ReturnToLaunch:
                    _status = rowLabel + "返回 Home";
                    PointF home;
                    // Flies back to home at 1.2 speed when home is mapped; otherwise it waits 0.6
                    // s and continues.
                    if (TryGetHomeUnitPoint(out home))
                    {
                        if (StepMoveTo(home, dt, 1.2f)) Advance();
                    }
                    else { _phaseProgress += dt; if (_phaseProgress >= 0.6f) Advance(); }
                    break;

                case VisualMissionBehavior.LoiterUnlimited:
                case VisualMissionBehavior.LoiterTime:
                case VisualMissionBehavior.LoiterTurns:
                case VisualMissionBehavior.LoiterToAlt:
                    StepLoiter(node, dt, rowLabel);
                    break;

                case VisualMissionBehavior.DoJump:
                    StepJump(node, dt, rowLabel);
                    break;

                case VisualMissionBehavior.DoJumpTag:
                    StepJumpTag(node, dt, rowLabel);
                    break;

                case VisualMissionBehavior.Delay:
                case VisualMissionBehavior.ConditionDelay:
                    // Slot 0 is quoted as seconds, but the wait is compressed by
                    // PreviewDelaySeconds, for example 30 s is shown as 3 s.
                    _status = rowLabel + "等待 " + GetSlotText(node.Row, 0) + " 秒（预览压缩）";
                    _phaseProgress += dt;
                    if (_phaseProgress >= PreviewDelaySeconds(node.Row)) Advance();
                    break;

                case VisualMissionBehavior.SpeedChange:
                    _status = rowLabel + "改变后续速度：" + GetSlotText(node.Row, 1) + " " + node.Definition.GetDisplayUnit(1, "m/s");
                    double speed;
                    if (TryGetSlotDouble(node.Row, 1, out speed))
                    {
                        double canonicalSpeed;
                        if (!node.Definition.TryDisplayToCanonical(1, speed, out canonicalSpeed))
                            canonicalSpeed = speed;
                        if (canonicalSpeed > 0d)
                        {
                            // The new speed, converted to canonical units when the definition
                            // allows it, is divided by 10 and clamped to 0.35..3, so 15 gives 1.5
                            // and 2 gives 0.35. A zero, negative or unreadable speed keeps the
                            // previous factor.
                            _missionSpeedFactor = (float)Math.Max(0.35, Math.Min(3.0, canonicalSpeed / 10.0));
                        }
                    }
                    _phaseProgress += dt;
                    if (_phaseProgress >= 0.45f) Advance();
                    break;

                case VisualMissionBehavior.ContinueChangeAlt:
                case VisualMissionBehavior.ConditionChangeAlt:
                    _status = rowLabel + "高度变化到 Alt=" + GetSlotText(node.Row, 6);
                    // Altitude changes take 1 / 0.8 = 1.25 s; the altitude wait below takes 1.25 /
                    // 0.7 ≈ 1.79 s.
                    _phaseProgress += dt * 0.8f;
                    if (_phaseProgress >= 1f) Advance();
                    break;

                case VisualMissionBehavior.AltitudeWait:
                    _status = rowLabel + "等待高度条件 / 高度变化（压缩预览）";
                    _phaseProgress += dt * 0.7f;
                    if (_phaseProgress >= 1.25f) Advance();
                    break;

                case VisualMissionBehavior.Orientation:
                    StepOrientation(node, dt, rowLabel);
                    break;

                case VisualMissionBehavior.AttitudeTime:
                    StepAttitudeTime(node, dt, rowLabel);
                    break;

                case VisualMissionBehavior.ReverseMode:
                    // The flag stays until another reverse row or ResetPreview and flips every
                    // later movement heading by 180°.
                    _reverseMode = ReadReverseMode(node.Row);
                    _status = rowLabel + (_reverseMode ? "切换为倒车 / 反向运动" : "切换为正向运动");
                    _phaseProgress += dt;
                    if (_phaseProgress >= 0.5f) Advance();
                    break;

                case VisualMissionBehavior.Roi:
                    // ROI commands never move the vehicle; the command name only picks which
                    // status text is shown for 0.55 s.
                    string roiCmd = GetCommand(node.Row);
                    if (string.Equals(roiCmd, "DO_SET_ROI_NONE", StringComparison.Ordinal))
                        _status = rowLabel + "取消关注目标（飞机位置不移动）";
                    else if (string.Equals(roiCmd, "DO_SET_ROI_LOCATION", StringComparison.Ordinal))
                        _status = rowLabel + "把关注目标设到指定位置（飞机位置不移动）";
                    else
                        _status = rowLabel + "设置关注目标（飞机位置不移动）";
                    _phaseProgress += dt;
                    if (_phaseProgress >= 0.55f) Advance();
                    break;

                // Any other behavior, including unrecognised commands, shows a generic action and
                // moves on after 0.45 s.
                default:
                    _status = rowLabel + "执行非位移动作";
                    _phaseProgress += dt;
                    if (_phaseProgress >= 0.45f) Advance();
                    break;
            }
        }

        /// <summary>
        /// Turns the vehicle in place. On the first tick (phase 0) it computes the target heading
        /// from the row's slots and keeps it in _phaseProgress. Later ticks rotate toward it by a
        /// limited step along the shorter way and Advance once within one step. If slot 0 is
        /// unreadable the target is the current heading, so the row completes at once.
        /// </summary>
        private void StepOrientation(PreviewNode node, float dt, string prefix)
        {
            string cmd = GetCommand(node.Row);
            float target = _hasHeading ? _headingDegrees : 0f;
            float turnSeconds = 0.9f;

            if (_phase == 0)
            {
                double angle;
                if (TryGetSlotDouble(node.Row, 0, out angle))
                {
                    if (string.Equals(cmd, "SET_YAW_SPEED", StringComparison.Ordinal))
                    {
                        // Slot 0 is read here as a rate in hundredths, so 4500 becomes 45°; a
                        // slot-2 value of at least 0.5 in magnitude makes it relative to the
                        // current heading.
                        float yawRate = (float)(angle / 100.0);
                        double direction;
                        target = TryGetSlotDouble(node.Row, 2, out direction) && Math.Abs(direction) >= 0.5
                            ? _headingDegrees + yawRate
                            : yawRate;
                    }
                    else
                    {
                        float yaw = (float)angle;
                        double relative;
                        // When slot 3 marks the yaw as relative, slot 2's sign sets the turn
                        // direction and the angle is added to the current heading; otherwise slot
                        // 0 is an absolute heading.
                        if (TryGetSlotDouble(node.Row, 3, out relative) && Math.Abs(relative) >= 0.5)
                        {
                            double direction;
                            if (TryGetSlotDouble(node.Row, 2, out direction) && direction < 0) yaw = -Math.Abs(yaw);
                            else if (direction > 0) yaw = Math.Abs(yaw);
                            target = _headingDegrees + yaw;
                        }
                        else target = yaw;
                        double turnRate;
                        if (TryGetSlotDouble(node.Row, 1, out turnRate) && turnRate > 0)
                            turnSeconds = (float)Math.Max(0.35, Math.Min(2.0, Math.Abs(turnRate) / 4.0));
                    }
                }
                _phaseProgress = NormalizeDegrees(target);
                _phase = 1;
            }

            float finalTarget = _phaseProgress;
            float delta = ShortestAngleDelta(_headingDegrees, finalTarget);
            bool conditionYawNormalSpeed = string.Equals(cmd, "CONDITION_YAW", StringComparison.Ordinal)
                && (node.Definition != null && node.Definition.SlotLabels.Length > 1
                    ? node.Definition.SlotLabels[1] ?? string.Empty
                    : string.Empty).IndexOf("Speed", StringComparison.OrdinalIgnoreCase) >= 0;
            // The turn rate is 180° per turn time with a 35°/s floor, so the default 0.9 s gives
            // 200°/s. At 0.033 s per tick, a 90° turn then takes about 14 ticks.
            float turnRateSeed = Math.Max(35f, 180f / turnSeconds);
            // For CONDITION_YAW rows whose slot-1 label mentions speed, slot 1 is taken directly
            // as degrees per second (60 when missing or not positive, never under 35).
            if (conditionYawNormalSpeed)
            {
                double yawSpeed;
                if (!TryGetSlotDouble(node.Row, 1, out yawSpeed) || yawSpeed <= 0d) yawSpeed = 60d;
                turnRateSeed = (float)Math.Max(35d, Math.Abs(yawSpeed));
            }
            float maxStep = turnRateSeed * dt;
            if (Math.Abs(delta) <= maxStep)
            {
                _headingDegrees = finalTarget;
                _hasHeading = true;
                _status = prefix + "航向调整完成";
                Advance();
            }
            else
            {
                _headingDegrees = NormalizeDegrees(_headingDegrees + Math.Sign(delta) * maxStep);
                _hasHeading = true;
                _status = prefix + "调整航向 → " + finalTarget.ToString("0.#", CultureInfo.InvariantCulture) + "°";
            }
        }

        /// <summary>
        /// Shows an attitude hold for a compressed time. Slot 0 is the duration, which defaults to
        /// 1 when missing or not positive. Slots 1 and 2 are quoted as roll and pitch, slot 3, if
        /// present, eases the heading toward a yaw, and slot 4 is quoted as climb rate.
        /// </summary>
        private void StepAttitudeTime(PreviewNode node, float dt, string prefix)
        {
            double duration;
            if (!TryGetSlotDouble(node.Row, 0, out duration) || duration <= 0d) duration = 1d;
            double roll;
            if (!TryGetSlotDouble(node.Row, 1, out roll)) roll = 0d;
            double pitch;
            if (!TryGetSlotDouble(node.Row, 2, out pitch)) pitch = 0d;
            double yaw;
            double climbRate;
            bool hasYaw = TryGetSlotDouble(node.Row, 3, out yaw);
            bool hasClimb = TryGetSlotDouble(node.Row, 4, out climbRate);
            // Duration × 0.18 clamped to 0.45..2.5 s, so 10 s is shown as 1.8 s and 60 s as 2.5 s.
            float previewSeconds = (float)Math.Max(0.45, Math.Min(2.5, duration * 0.18));

            _phaseProgress += dt / previewSeconds;
            if (hasYaw)
            {
                float target = NormalizeDegrees((float)yaw);
                float delta = ShortestAngleDelta(_headingDegrees, target);
                // Each tick closes a share dt / (35% of the preview time, at least 0.08) of the
                // remaining angle, capped at the full gap, so the heading settles before the row
                // ends.
                float factor = Math.Max(0f, Math.Min(1f, dt / Math.Max(0.08f, previewSeconds * 0.35f)));
                _headingDegrees = NormalizeDegrees(_headingDegrees + delta * factor);
                _hasHeading = true;
            }
            string status = prefix + "姿态：横滚 " + roll.ToString("0.#", CultureInfo.InvariantCulture) + "°，俯仰 " + pitch.ToString("0.#", CultureInfo.InvariantCulture) + "°";
            if (hasYaw) status += "，航向 " + yaw.ToString("0.#", CultureInfo.InvariantCulture) + "°";
            if (hasClimb) status += "，爬升速度 " + climbRate.ToString("0.##", CultureInfo.InvariantCulture);
            status += "（时间压缩预览）";
            _status = status;
            if (_phaseProgress >= 1f)
            {
                // Ending exactly on the requested yaw removes any gap left by the easing.
                if (hasYaw) { _headingDegrees = NormalizeDegrees((float)yaw); _hasHeading = true; }
                Advance();
            }
        }


        /// <summary>
        /// Any slot-0 value of magnitude 0.5 or more, such as 1 or -1, means reverse; 0 or an
        /// unreadable slot means forward.
        /// </summary>
        private bool ReadReverseMode(VisualMissionRowRef row)
        {
            double reverse;
            return TryGetSlotDouble(row, 0, out reverse) && Math.Abs(reverse) >= 0.5;
        }

        /// <summary>
        /// Phase 0 flies to the loiter point at 0.9 speed; phase 1 orbits it. The orbit angle grows
        /// by 3.2 rad per simulated second, and each loiter kind stops after its own angle or time
        /// limit.
        /// </summary>
        private void StepLoiter(PreviewNode node, float dt, string prefix)
        {
            if (_phase == 0)
            {
                _status = prefix + "进入盘旋点";
                if (StepMoveToNode(node, dt, 0.9f)) { _phase = 1; _phaseProgress = 0f; _orbitAngle = 0f; }
                return;
            }

            // A loiter row without a point orbits around wherever the vehicle currently is.
            PointF center = node.HasPoint ? node.UnitPoint : _plane;
            float radius = GetLoiterRadiusUnit(node);
            float dir = GetLoiterDirection(node) >= 0 ? 1f : -1f;
            PointF previous = _plane;
            // Screen Y grows downward, so a growing angle moves clockwise on screen and a negative
            // direction moves counter-clockwise.
            _orbitAngle += dir * dt * 3.2f;
            _plane = new PointF(center.X + (float)Math.Cos(_orbitAngle) * radius, center.Y + (float)Math.Sin(_orbitAngle) * radius);
            float dx = _plane.X - previous.X, dy = _plane.Y - previous.Y;
            if (Math.Abs(dx) + Math.Abs(dy) > 0.00001f)
            {
                // Heading follows the direction of travel along the circle, flipped 180° in
                // reverse mode.
                _headingDegrees = NormalizeDegrees((float)(Math.Atan2(dy, dx) * 180.0 / Math.PI) + (_reverseMode ? 180f : 0f));
                _hasHeading = true;
            }

            if (node.Definition.Behavior == VisualMissionBehavior.LoiterUnlimited)
            {
                _status = prefix + "无限盘旋（预览 2 圈后继续）";
                _phaseProgress += Math.Abs(dt * 3.2f);
                // Two full turns (4π rad) take about 3.9 simulated seconds before moving on.
                if (_phaseProgress >= 4f * (float)Math.PI) Advance();
            }
            else if (node.Definition.Behavior == VisualMissionBehavior.LoiterTurns)
            {
                double turns;
                if (!TryGetSlotDouble(node.Row, 0, out turns)) turns = 1;
                // The turn count is clamped to 0.25..8 turns, taken as a magnitude; an unreadable
                // slot gives one turn.
                turns = Math.Max(0.25, Math.Min(8, Math.Abs(turns)));
                _status = prefix + "盘旋 " + GetSlotText(node.Row, 0) + " 圈";
                _phaseProgress += Math.Abs(dt * 3.2f);
                if (_phaseProgress >= (float)(2.0 * Math.PI * turns)) Advance();
            }
            else if (node.Definition.Behavior == VisualMissionBehavior.LoiterTime)
            {
                double seconds;
                if (!TryGetSlotDouble(node.Row, 0, out seconds)) seconds = 1;
                // Loiter time is shown as seconds / 12, clamped to 1..9 s, so 60 s orbits for 5 s.
                float visible = (float)Math.Max(1.0, Math.Min(9.0, Math.Abs(seconds) / 12.0));
                _status = prefix + "盘旋 " + GetSlotText(node.Row, 0) + " 秒（时间压缩预览）";
                _phaseProgress += dt;
                if (_phaseProgress >= visible) Advance();
            }
            else
            {
                _status = prefix + "盘旋并改变高度";
                _phaseProgress += dt;
                if (_phaseProgress >= 3f) Advance();
            }
        }

        /// <summary>
        /// After a 0.5 s pause, sends the cursor back to the grid row given in slot 0, up to the
        /// repeat count in slot 1. It continues past the row when either slot is unreadable, when
        /// the repeats are used up, or when the target row is outside the span.
        /// </summary>
        private void StepJump(PreviewNode node, float dt, string prefix)
        {
            _status = prefix + "循环到 WP#" + GetSlotText(node.Row, 0) + "，重复 " + GetSlotText(node.Row, 1);
            _phaseProgress += dt;
            if (_phaseProgress < 0.5f) return;

            int target;
            int repeat;
            if (!TryReadIntegerSlot(node.Row, 0, out target) || !TryReadIntegerSlot(node.Row, 1, out repeat)) { Advance(); return; }
            // The repeat count is read only on the first visit after ResetPreview; later visits
            // use the stored countdown, so repeat 2 jumps twice and the third visit continues.
            if (_jumpRemaining[_cursor] == int.MinValue) _jumpRemaining[_cursor] = repeat;
            int remaining = _jumpRemaining[_cursor];
            // These countdowns are not reset when an outer jump loops back over this row, so a
            // used-up row keeps continuing until ResetPreview.
            if (remaining == 0) { Advance(); return; }
            if (remaining < 0)
            {
                // A negative repeat count loops forever; demonstrate the loop
                // three times and then continue.
                if (_infiniteJumpGuard++ >= 3) { _status = prefix + "无限循环（预览已演示 3 次并继续）"; Advance(); return; }
            }
            else
            {
                _jumpRemaining[_cursor] = remaining - 1;
            }
            // Slot 0 is a 1-based waypoint number, and span rows carry 0-based grid indices.
            int row = target - 1;
            int found = FindSpanIndexByGridRow(row);
            // Playback resumes at the target row's phase 0, so the rows between it and the jump
            // are simulated again.
            if (found < 0) { _status = prefix + "跳转目标不在当前框选预览范围，已继续。"; Advance(); return; }
            _cursor = found;
            _phase = 0;
            _phaseProgress = 0f;
        }

        /// <summary>
        /// Works like StepJump, but the target is the first JUMP_TAG row in the span whose slot 0
        /// equals this row's tag; the countdown and shared infinite-loop guard behave the same way.
        /// </summary>
        private void StepJumpTag(PreviewNode node, float dt, string prefix)
        {
            _status = prefix + "跳转到任务标签 " + GetSlotText(node.Row, 0) + "，重复 " + GetSlotText(node.Row, 1);
            _phaseProgress += dt;
            if (_phaseProgress < 0.5f) return;

            int tag;
            int repeat;
            if (!TryReadIntegerSlot(node.Row, 0, out tag) || !TryReadIntegerSlot(node.Row, 1, out repeat)) { Advance(); return; }
            if (_jumpRemaining[_cursor] == int.MinValue) _jumpRemaining[_cursor] = repeat;
            int remaining = _jumpRemaining[_cursor];
            if (remaining == 0) { Advance(); return; }
            if (remaining < 0)
            {
                // A negative tag repeat count also loops forever; demonstrate
                // it three times and then continue.
                if (_infiniteJumpGuard++ >= 3) { _status = prefix + "无限标签循环（预览已演示 3 次并继续）"; Advance(); return; }
            }
            else
            {
                _jumpRemaining[_cursor] = remaining - 1;
            }
            int found = FindJumpTagSpanIndex(tag);
            if (found < 0) { _status = prefix + "目标标签不在当前框选预览范围，已继续。"; Advance(); return; }
            _cursor = found;
            _phase = 0;
            _phaseProgress = 0f;
        }

        /// <summary>
        /// Returns the index of the first JUMP_TAG row whose slot 0 rounds to the tag, or -1; the
        /// search starts from the top of the span, not from the cursor.
        /// </summary>
        private int FindJumpTagSpanIndex(int tag)
        {
            for (int i = 0; i < _nodes.Length; i++)
            {
                PreviewNode node = _nodes[i];
                if (node == null || node.Row == null || !string.Equals(GetCommand(node.Row), "JUMP_TAG", StringComparison.Ordinal)) continue;
                int value;
                if (TryReadIntegerSlot(node.Row, 0, out value) && value == tag) return i;
            }
            return -1;
        }

        /// <summary>
        /// A row without a point cannot be flown to, so it counts as reached after 0.45 s of
        /// accumulated time.
        /// </summary>
        private bool StepMoveToNode(PreviewNode node, float dt, float speedScale)
        {
            if (!node.HasPoint)
            {
                _phaseProgress += dt;
                return _phaseProgress >= 0.45f;
            }
            return StepMoveTo(node.UnitPoint, dt, speedScale);
        }

        /// <summary>
        /// Moves the vehicle in a straight line toward a unit-square target at 0.30 units per
        /// simulated second times speedScale. The heading is set from the direction of travel, and
        /// the return value is true once the vehicle stands on the target.
        /// </summary>
        private bool StepMoveTo(PointF target, float dt, float speedScale)
        {
            float dx = target.X - _plane.X;
            float dy = target.Y - _plane.Y;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy);
            if (dist > 0.0001f)
            {
                float heading = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
                _headingDegrees = NormalizeDegrees(heading + (_reverseMode ? 180f : 0f));
                _hasHeading = true;
            }
            // Snapping within 0.003 units ends the leg instead of leaving ever smaller moves.
            if (dist <= 0.003f) { _plane = target; return true; }
            float speed = dt * 0.30f * speedScale;
            if (speed >= dist) { _plane = target; return true; }
            // Example: dist 0.2 with speed 0.0099 moves 4.95% of the way each tick, so crossing
            // the whole plot at 1× takes about 3.3 s.
            float k = speed / dist;
            _plane = new PointF(_plane.X + dx * k, _plane.Y + dy * k);
            return false;
        }

        /// <summary>
        /// Moves to the next row and clears the per-row sub-state, so the next row starts in phase
        /// 0 with no progress or orbit angle.
        /// </summary>
        private void Advance()
        {
            _cursor++;
            _phase = 0;
            _phaseProgress = 0f;
            _orbitAngle = 0f;
        }

        /// <summary>
        /// Draws the plot border and five inner lines each way, dividing the plot into a 6 × 6
        /// grid.
        /// </summary>
        private void DrawGrid(Graphics g, Rectangle plot)
        {
            g.DrawRectangle(_borderPen, plot);
            for (int i = 1; i < 6; i++)
            {
                int x = plot.Left + plot.Width * i / 6;
                int y = plot.Top + plot.Height * i / 6;
                g.DrawLine(_gridPen, x, plot.Top, x, plot.Bottom);
                g.DrawLine(_gridPen, plot.Left, y, plot.Right, y);
            }
        }

        /// <summary>
        /// Joins home and each motion row with a point in span order. Spline legs use the spline
        /// pen. Without home, the first motion point only starts the chain and gets no line.
        /// </summary>
        private void DrawRoute(Graphics g, Rectangle plot)
        {
            PointF start;
            bool hasStart = TryGetStartPoint(out start);
            for (int i = 0; i < _nodes.Length; i++)
            {
                PreviewNode node = _nodes[i];
                if (node.MotionPoint && node.HasPoint)
                {
                    if (hasStart)
                    {
                        Pen pen = node.Definition.Behavior == VisualMissionBehavior.SplineWaypoint ? _splinePen : _routePen;
                        g.DrawLine(pen, ToScreen(start, plot), ToScreen(node.UnitPoint, plot));
                    }
                    start = node.UnitPoint;
                    hasStart = true;
                }
            }
        }

        /// <summary>
        /// Home is a crosshair circle labelled H, drawn only when the home fields parse and a map
        /// transform exists.
        /// </summary>
        private void DrawHome(Graphics g, Rectangle plot)
        {
            PointF home;
            if (!TryGetHomeUnitPoint(out home)) return;
            PointF p = ToScreen(home, plot);
            using (Pen pen = new Pen(Color.FromArgb(255, 223, 93), 1.6f))
            using (Brush fill = new SolidBrush(Color.FromArgb(255, 223, 93)))
            {
                g.DrawEllipse(pen, p.X - 9f, p.Y - 9f, 18f, 18f);
                g.DrawLine(pen, p.X - 13f, p.Y, p.X + 13f, p.Y);
                g.DrawLine(pen, p.X, p.Y - 13f, p.X, p.Y + 13f);
                g.FillEllipse(fill, p.X - 4f, p.Y - 4f, 8f, 8f);
            }
            g.DrawString("H", _nodeFont, _textBrush, p.X + 11f, p.Y - 10f);
        }

        /// <summary>
        /// Draws a dot for each located row, larger and highlighted for the row being edited. Rows
        /// without a point, other than static ones, get a short tick beside the last drawn dot so
        /// their place in the sequence stays visible.
        /// </summary>
        private void DrawNodes(Graphics g, Rectangle plot)
        {
            PointF lastScreen = new PointF(float.NaN, float.NaN);
            for (int i = 0; i < _nodes.Length; i++)
            {
                PreviewNode node = _nodes[i];
                if (node.HasPoint)
                {
                    PointF p = ToScreen(node.UnitPoint, plot);
                    // The edited row is matched by the identity of its underlying row object.
                    bool edited = _editedRow != null && object.ReferenceEquals(_editedRow.Row, node.Row.Row);
                    float r = edited ? 6f : 4f;
                    g.FillEllipse(edited ? _editedBrush : _pointBrush, p.X - r, p.Y - r, r * 2f, r * 2f);
                    if (node.MotionPoint || edited)
                    {
                        string number = node.IsVirtualHomePoint ? "A" : (node.Row.RowIndex + 1).ToString(CultureInfo.InvariantCulture);
                        g.DrawString(number, _nodeFont, _textBrush, p.X + 6f, p.Y - 9f);
                    }
                    lastScreen = p;
                }
                else if (node.Definition.Behavior != VisualMissionBehavior.Static && !float.IsNaN(lastScreen.X))
                {
                    // The tick offset cycles through 4, 8, 12 and 16 px by row index, so up to
                    // four events after one point do not overlap.
                    float offset = 4f + (i % 4) * 4f;
                    g.DrawLine(_eventPen, lastScreen.X + offset, lastScreen.Y - 5f, lastScreen.X + offset, lastScreen.Y + 5f);
                }
            }
        }

        private void DrawAircraft(Graphics g, Rectangle plot)
        {
            if (!_hasPlane) return;
            PointF p = ToScreen(_plane, plot);
            // Before any heading has been simulated, the vehicle points at the current row's
            // target, or at home during return-to-launch, so it does not sit facing east.
            float heading = _hasHeading ? _headingDegrees : 0f;
            PointF target;
            if (!_hasHeading && TryGetCurrentTarget(out target))
            {
                float tdx = target.X - _plane.X;
                float tdy = target.Y - _plane.Y;
                if (Math.Abs(tdx) + Math.Abs(tdy) > 0.0001f)
                    heading = (float)(Math.Atan2(tdy, tdx) * 180.0 / Math.PI);
            }

            VisualMissionVehicleKind kind = ResolveVehicleKind();
            // The transform is saved and restored so the translation and rotation apply only to
            // the vehicle glyph and not to later drawing.
            GraphicsState state = g.Save();
            g.TranslateTransform(p.X, p.Y);
            g.RotateTransform(heading);
            switch (kind)
            {
                case VisualMissionVehicleKind.Copter:
                    DrawCopter(g);
                    break;
                case VisualMissionVehicleKind.Vtol:
                    DrawVtol(g);
                    break;
                case VisualMissionVehicleKind.Helicopter:
                    DrawHelicopter(g);
                    break;
                case VisualMissionVehicleKind.Rover:
                    DrawRover(g);
                    break;
                case VisualMissionVehicleKind.Boat:
                    DrawBoat(g);
                    break;
                case VisualMissionVehicleKind.Sub:
                    DrawSub(g);
                    break;
                case VisualMissionVehicleKind.Tracker:
                    DrawTracker(g);
                    break;
                default:
                    g.FillPolygon(_planeBrush, AircraftShape);
                    g.DrawPolygon(_planePen, AircraftShape);
                    break;
            }
            g.Restore(state);
        }

        /// <summary>
        /// An explicit vehicle kind is used as given; Auto is mapped from the catalog's firmware
        /// family name. Unmatched names give Generic, which, like FixedWing, falls through to the
        /// default aircraft outline.
        /// </summary>
        private VisualMissionVehicleKind ResolveVehicleKind()
        {
            if (_vehicleKind != VisualMissionVehicleKind.Auto) return _vehicleKind;
            string family = _catalog.FirmwareName ?? string.Empty;
            if (string.Equals(family, "ArduPlane", StringComparison.Ordinal) || string.Equals(family, "Ateryx", StringComparison.Ordinal)) return VisualMissionVehicleKind.FixedWing;
            if (string.Equals(family, "ArduRover", StringComparison.Ordinal)) return VisualMissionVehicleKind.Rover;
            if (string.Equals(family, "ArduSub", StringComparison.Ordinal)) return VisualMissionVehicleKind.Sub;
            if (string.Equals(family, "ArduTracker", StringComparison.Ordinal) || string.Equals(family, "Gimbal", StringComparison.Ordinal)) return VisualMissionVehicleKind.Tracker;
            if (string.Equals(family, "ArduCopter2", StringComparison.Ordinal)) return VisualMissionVehicleKind.Copter;
            return VisualMissionVehicleKind.Generic;
        }

        /// <summary>
        /// The vehicle drawers below all paint around the origin in pixels with the nose toward +X,
        /// after DrawAircraft has translated and rotated the graphics.
        /// </summary>
        private void DrawCopter(Graphics g)
        {
            g.DrawLine(_planePen, -9, -9, 9, 9);
            g.DrawLine(_planePen, -9, 9, 9, -9);
            g.FillEllipse(_planeBrush, -5, -5, 10, 10);
            g.DrawEllipse(_planePen, -5, -5, 10, 10);
            g.DrawEllipse(_planePen, -12, -12, 6, 6);
            g.DrawEllipse(_planePen, 6, -12, 6, 6);
            g.DrawEllipse(_planePen, -12, 6, 6, 6);
            g.DrawEllipse(_planePen, 6, 6, 6, 6);
        }

        private void DrawHelicopter(Graphics g)
        {
            g.FillPolygon(_planeBrush, HelicopterShape);
            g.DrawPolygon(_planePen, HelicopterShape);
            g.DrawLine(_planePen, -3, -11, -3, 11);
            g.DrawLine(_planePen, -14, 0, -8, 0);
            g.DrawEllipse(_planePen, -16, -3, 5, 6);
        }

        private void DrawRover(Graphics g)
        {
            g.FillRectangle(_planeBrush, -10, -6, 20, 12);
            g.DrawRectangle(_planePen, -10, -6, 20, 12);
            g.FillRectangle(_planeBrush, 8, -3, 6, 6);
            g.FillRectangle(_textBrush, -8, -9, 5, 3);
            g.FillRectangle(_textBrush, 3, -9, 5, 3);
            g.FillRectangle(_textBrush, -8, 6, 5, 3);
            g.FillRectangle(_textBrush, 3, 6, 5, 3);
        }

        private void DrawBoat(Graphics g)
        {
            g.FillPolygon(_planeBrush, BoatShape);
            g.DrawPolygon(_planePen, BoatShape);
            g.DrawLine(_planePen, -3, -5, -3, 5);
        }

        private void DrawSub(Graphics g)
        {
            g.FillEllipse(_planeBrush, -11, -6, 22, 12);
            g.DrawEllipse(_planePen, -11, -6, 22, 12);
            g.DrawLine(_planePen, -11, 0, -16, -6);
            g.DrawLine(_planePen, -11, 0, -16, 6);
            g.DrawLine(_planePen, 0, -6, 0, -10);
        }

        private void DrawTracker(Graphics g)
        {
            g.FillPolygon(_planeBrush, TrackerShape);
            g.DrawPolygon(_planePen, TrackerShape);
            g.DrawLine(_planePen, 0, -2, 7, -10);
            g.DrawArc(_planePen, 1, -14, 14, 10, 190, 100);
        }

        private void DrawVtol(Graphics g)
        {
            g.FillPolygon(_planeBrush, AircraftShape);
            g.DrawPolygon(_planePen, AircraftShape);
            g.DrawEllipse(_planePen, -9, -10, 6, 6);
            g.DrawEllipse(_planePen, -9, 4, 6, 6);
            g.DrawEllipse(_planePen, 2, -9, 6, 6);
            g.DrawEllipse(_planePen, 2, 3, 6, 6);
        }

        /// <summary>
        /// The status line shows the play state, the playback rate such as "2.5x", and the current
        /// status text, below the plot.
        /// </summary>
        private void DrawStatus(Graphics g)
        {
            string prefix = _playing ? "▶ 播放中" : "Ⅱ 已暂停";
            string text = prefix + "   " + _playbackRate.ToString("0.#", CultureInfo.InvariantCulture) + "x   " + _status;
            g.DrawString(text, _statusFont, _textBrush, 18f, Height - 42f);
        }

        /// <summary>
        /// Returns the point the current row is heading for: its own point, or home for
        /// return-to-launch. Otherwise it returns false, with target left at the vehicle's
        /// position.
        /// </summary>
        private bool TryGetCurrentTarget(out PointF target)
        {
            target = _plane;
            if (_cursor < 0 || _cursor >= _nodes.Length) return false;
            PreviewNode node = _nodes[_cursor];
            if (node.HasPoint) { target = node.UnitPoint; return true; }
            if (node.Definition.Behavior == VisualMissionBehavior.ReturnToLaunch && TryGetHomeUnitPoint(out target)) return true;
            return false;
        }

        private bool TryGetStartPoint(out PointF start)
        {
            return TryGetHomeUnitPoint(out start);
        }

        /// <summary>
        /// The home position needs both valid text fields and the current map transform; on failure
        /// the out value is the plot centre.
        /// </summary>
        private bool TryGetHomeUnitPoint(out PointF home)
        {
            home = new PointF(0.5f, 0.5f);
            double lat;
            double lon;
            if (!TryReadHome(out lat, out lon)) return false;
            return TryMapLatLonToCurrentUnit(lat, lon, out home);
        }

        /// <summary>
        /// Maps with the padded box saved by Rebuild, so a position outside the box is pinned to
        /// the nearest edge by Clamp01.
        /// </summary>
        private bool TryMapLatLonToCurrentUnit(double lat, double lon, out PointF point)
        {
            point = new PointF(0.5f, 0.5f);
            if (!_hasMapTransform) return false;
            double width = Math.Max(0.000001, _mapMaxLon - _mapMinLon);
            double height = Math.Max(0.000001, _mapMaxLat - _mapMinLat);
            float u = Clamp01((float)((lon - _mapMinLon) / width));
            float v = Clamp01((float)(1.0 - ((lat - _mapMinLat) / height)));
            point = new PointF(u, v);
            return true;
        }

        /// <summary>
        /// Returns the loiter radius as a share of the plot. LOITER_TURNS and LOITER_TO_ALT read
        /// their Radius slot. On the APM firmware section other loiters read WP_LOITER_RAD from the
        /// connected vehicle's parameters.
        /// </summary>
        private float GetLoiterRadiusUnit(PreviewNode node)
        {
            double radiusMeters = 0;
            string cmd = GetCommand(node.Row);
            if (string.Equals(cmd, "LOITER_TURNS", StringComparison.Ordinal) || string.Equals(cmd, "LOITER_TO_ALT", StringComparison.Ordinal))
            {
                int slot = node.Definition.FindSlotContaining("Radius");
                double value;
                if (slot >= 0 && TryGetSlotDouble(node.Row, slot, out value))
                {
                    double canonical;
                    if (!node.Definition.TryDisplayToCanonical(slot, value, out canonical)) canonical = value;
                    radiusMeters = Math.Abs(canonical);
                }
            }
            else if (string.Equals(_catalog.FirmwareSection, "APM", StringComparison.Ordinal))
            {
                try
                {
                    // Any exception while reading the connected vehicle's parameters is caught and
                    // treated as no radius.
                    if (MissionPlanner.MainV2.comPort != null && MissionPlanner.MainV2.comPort.MAV != null && MissionPlanner.MainV2.comPort.MAV.param != null && MissionPlanner.MainV2.comPort.MAV.param.ContainsKey("WP_LOITER_RAD"))
                        radiusMeters = Math.Abs((float)MissionPlanner.MainV2.comPort.MAV.param["WP_LOITER_RAD"]);
                }
                catch { radiusMeters = 0; }
            }
            if (radiusMeters <= 0) return 0.055f;
            // Radius divided by the extent (at least 100 m), clamped to 0.025..0.18. Example: 80 m
            // over a 1380 m extent gives 0.058, and no radius gives 0.055.
            float unit = (float)(radiusMeters / Math.Max(100f, _extentMeters));
            if (unit < 0.025f) unit = 0.025f;
            if (unit > 0.18f) unit = 0.18f;
            return unit;
        }

        /// <summary>
        /// Returns 1 or -1 for the orbit direction. It checks the first four slots for a label
        /// containing "Dir 1=CW", then the sign of a LOITER_TURNS radius, and defaults to 1.
        /// </summary>
        private int GetLoiterDirection(PreviewNode node)
        {
            for (int i = 0; i < 4; i++)
            {
                string label = node.Definition.SlotLabels[i] ?? string.Empty;
                if (label.IndexOf("Dir 1=CW", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    double value;
                    if (TryGetSlotDouble(node.Row, i, out value))
                        return value < 0 ? -1 : 1;
                }
            }
            if (string.Equals(GetCommand(node.Row), "LOITER_TURNS", StringComparison.Ordinal))
            {
                int radiusSlot = node.Definition.FindSlotContaining("Radius");
                double radius;
                if (radiusSlot >= 0 && TryGetSlotDouble(node.Row, radiusSlot, out radius))
                    return radius < 0 ? -1 : 1;
            }
            return 1;
        }

        /// <summary>
        /// Delay seconds divided by 10, clamped to 0.5..5, so 3 s shows for 0.5 s, 30 s for 3 s,
        /// and an unreadable slot for 0.6 s.
        /// </summary>
        private float PreviewDelaySeconds(VisualMissionRowRef row)
        {
            double value;
            if (!TryGetSlotDouble(row, 0, out value)) return 0.6f;
            return (float)Math.Max(0.5, Math.Min(5.0, Math.Abs(value) / 10.0));
        }

        /// <summary>
        /// Rounds the parsed number to the nearest integer, so "3.6" gives 4; values outside the
        /// int range are rejected.
        /// </summary>
        private bool TryReadIntegerSlot(VisualMissionRowRef row, int slot, out int value)
        {
            value = 0;
            double raw;
            if (!TryGetSlotDouble(row, slot, out raw)) return false;
            if (raw < int.MinValue || raw > int.MaxValue) return false;
            value = (int)Math.Round(raw);
            return true;
        }

        /// <summary>
        /// The draft's command wins for the row it belongs to; a null row gives an empty command.
        /// </summary>
        private string GetCommand(VisualMissionRowRef row)
        {
            if (_draft != null && _draft.IsFor(row)) return _draft.CommandText;
            return row == null ? string.Empty : row.Command;
        }

        private string GetSlotText(VisualMissionRowRef row, int slot)
        {
            if (_draft != null && _draft.IsFor(row)) return _draft.GetSlotText(slot);
            return row == null ? string.Empty : row.GetSlotText(slot);
        }

        /// <summary>
        /// The current culture is tried first, then the invariant one. NumberStyles.Float allows no
        /// group separators, so "1.5" typed under a comma-decimal culture fails the first parse and
        /// is read by the second.
        /// </summary>
        private bool TryGetSlotDouble(VisualMissionRowRef row, int slot, out double value)
        {
            string text = GetSlotText(row, slot);
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return true;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Latitude comes from slot 4 and longitude from slot 5; NaN, infinite or out-of-range
        /// values count as missing.
        /// </summary>
        private bool TryGetLatLon(VisualMissionRowRef row, out double lat, out double lon)
        {
            lat = 0d;
            lon = 0d;
            if (!TryGetSlotDouble(row, 4, out lat) || !TryGetSlotDouble(row, 5, out lon)) return false;
            return !double.IsNaN(lat) && !double.IsInfinity(lat) && !double.IsNaN(lon) && !double.IsInfinity(lon) && !(lat < -90d || lat > 90d || lon < -180d || lon > 180d);
        }

        /// <summary>
        /// Returns the first span index whose row has the given 0-based grid index, or -1 when that
        /// row was not selected.
        /// </summary>
        private int FindSpanIndexByGridRow(int gridRow)
        {
            for (int i = 0; i < _span.Count; i++) if (_span[i].RowIndex == gridRow) return i;
            return -1;
        }

        /// <summary>
        /// Home comes from the planner's home latitude and longitude text boxes. Any exception, a
        /// missing box, unparseable text or an out-of-range value returns false.
        /// </summary>
        private bool TryReadHome(out double lat, out double lon)
        {
            lat = 0d;
            lon = 0d;
            try
            {
                if (_binding.Planner.TXT_homelat == null || _binding.Planner.TXT_homelng == null) return false;
                string latText = _binding.Planner.TXT_homelat.Text;
                string lonText = _binding.Planner.TXT_homelng.Text;
                if (!double.TryParse(latText, NumberStyles.Float, CultureInfo.CurrentCulture, out lat) && !double.TryParse(latText, NumberStyles.Float, CultureInfo.InvariantCulture, out lat)) return false;
                if (!double.TryParse(lonText, NumberStyles.Float, CultureInfo.CurrentCulture, out lon) && !double.TryParse(lonText, NumberStyles.Float, CultureInfo.InvariantCulture, out lon)) return false;
                return lat >= -90d && lat <= 90d && lon >= -180d && lon <= 180d;
            }
            catch { return false; }
        }

        /// <summary>
        /// Matches labels case-insensitively: "lat" looks for "Lat", and any other kind accepts
        /// "Long" or "Lon".
        /// </summary>
        private static bool IsCoordinateSlot(string label, string kind)
        {
            string text = label ?? string.Empty;
            if (string.Equals(kind, "lat", StringComparison.Ordinal)) return text.IndexOf("Lat", StringComparison.OrdinalIgnoreCase) >= 0;
            return text.IndexOf("Long", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Lon", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsMotionPointBehavior(VisualMissionBehavior behavior)
        {
            return behavior == VisualMissionBehavior.Waypoint ||
                behavior == VisualMissionBehavior.SplineWaypoint ||
                behavior == VisualMissionBehavior.PayloadPlace ||
                behavior == VisualMissionBehavior.Land ||
                behavior == VisualMissionBehavior.Takeoff ||
                behavior == VisualMissionBehavior.VtolLand ||
                behavior == VisualMissionBehavior.VtolTakeoff;
        }


        /// <summary>
        /// Wraps any finite angle into [0, 360), so -90 becomes 270 and 725 becomes 5.
        /// </summary>
        private static float NormalizeDegrees(float degrees)
        {
            while (degrees >= 360f) degrees -= 360f;
            while (degrees < 0f) degrees += 360f;
            return degrees;
        }

        /// <summary>
        /// Returns the signed turn in (-180, 180] that reaches the target along the shorter way, so
        /// 350° to 10° gives +20° rather than -340°.
        /// </summary>
        private static float ShortestAngleDelta(float fromDegrees, float toDegrees)
        {
            float delta = NormalizeDegrees(toDegrees) - NormalizeDegrees(fromDegrees);
            while (delta > 180f) delta -= 360f;
            while (delta < -180f) delta += 360f;
            return delta;
        }

        /// <summary>
        /// Scales unit coordinates linearly onto the plot, so (0.5, 0.5) is the plot centre.
        /// </summary>
        private static PointF ToScreen(PointF unit, Rectangle plot)
        {
            return new PointF(plot.Left + unit.X * plot.Width, plot.Top + unit.Y * plot.Height);
        }

        /// <summary>
        /// Clamps to 0.02..0.98 rather than 0..1, so points on the box edge stay slightly inside
        /// the plot border.
        /// </summary>
        private static float Clamp01(float value)
        {
            if (value < 0.02f) return 0.02f;
            if (value > 0.98f) return 0.98f;
            return value;
        }
    }
}
