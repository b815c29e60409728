// Stand-in for the GMap.NET map library (GMap.NET.Core and GMap.NET.WindowsForms), which no
// registry serves. Only the types and members that the plug-in and the host stand-in call are
// here: a map control on real Web-Mercator maths that draws overlays (markers, routes, polygons)
// on a plain background. It loads no map tiles.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace GMap.NET
{
    public struct PointLatLng
    {
        public PointLatLng(double lat, double lng)
        {
            Lat = lat;
            Lng = lng;
        }

        public double Lat { get; set; }
        public double Lng { get; set; }

        public override string ToString()
        {
            return "{Lat=" + Lat + ", Lng=" + Lng + "}";
        }
    }

    public struct GPoint
    {
        public GPoint(long x, long y)
        {
            X = x;
            Y = y;
        }

        public long X { get; set; }
        public long Y { get; set; }
    }

    /// <summary>Spherical (Web) Mercator projection with 256-pixel tiles.</summary>
    public static class MercatorProjection
    {
        public const double MinLatitude = -85.05112878;
        public const double MaxLatitude = 85.05112878;

        public static double MapSize(double zoom)
        {
            return 256.0 * Math.Pow(2.0, zoom);
        }

        public static void ToPixel(PointLatLng p, double zoom, out double x, out double y)
        {
            double lat = Math.Min(Math.Max(p.Lat, MinLatitude), MaxLatitude);
            double size = MapSize(zoom);
            double sin = Math.Sin(lat * Math.PI / 180.0);
            x = (p.Lng + 180.0) / 360.0 * size;
            y = (0.5 - Math.Log((1.0 + sin) / (1.0 - sin)) / (4.0 * Math.PI)) * size;
        }

        public static PointLatLng FromPixel(double x, double y, double zoom)
        {
            double size = MapSize(zoom);
            double lng = x / size * 360.0 - 180.0;
            double n = Math.PI - 2.0 * Math.PI * y / size;
            double lat = 180.0 / Math.PI * Math.Atan(Math.Sinh(n));
            return new PointLatLng(lat, lng);
        }
    }
}

namespace GMap.NET.WindowsForms
{
    public delegate void MarkerEnter(GMapMarker item);
    public delegate void MarkerLeave(GMapMarker item);
    public delegate void MarkerClick(GMapMarker item, MouseEventArgs e);

    public enum MarkerTooltipMode
    {
        OnMouseOver,
        Never,
        Always
    }

    public class GMapControl : UserControl
    {
        private PointLatLng _position = new PointLatLng(0, 0);
        private double _zoom = 2;
        private GMapMarker _hovered;
        private Point _dragStart;
        private PointLatLng _dragStartPosition;
        private bool _dragging;

        public GMapControl()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(222, 226, 214);
            Overlays = new ObservableCollection<GMapOverlay>();
            Overlays.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (GMapOverlay o in e.NewItems) o.Control = this;
                Invalidate();
            };
        }

        public ObservableCollection<GMapOverlay> Overlays { get; private set; }
        public int MinZoom { get; set; } = 1;
        public int MaxZoom { get; set; } = 22;
        public bool CanDragMap { get; set; } = true;
        public MouseButtons DragButton { get; set; } = MouseButtons.Left;

        public event MarkerEnter OnMarkerEnter;
        public event MarkerLeave OnMarkerLeave;
        public event MarkerClick OnMarkerClick;
        public event EventHandler OnPositionChanged;

        public PointLatLng Position
        {
            get { return _position; }
            set
            {
                _position = value;
                OnPositionChanged?.Invoke(this, EventArgs.Empty);
                Invalidate();
            }
        }

        public double Zoom
        {
            get { return _zoom; }
            set
            {
                _zoom = Math.Min(Math.Max(value, MinZoom), MaxZoom);
                Invalidate();
            }
        }

        public GPoint FromLatLngToLocal(PointLatLng point)
        {
            double cx, cy, px, py;
            MercatorProjection.ToPixel(_position, _zoom, out cx, out cy);
            MercatorProjection.ToPixel(point, _zoom, out px, out py);
            return new GPoint((long)Math.Round(px - cx + Width / 2.0), (long)Math.Round(py - cy + Height / 2.0));
        }

        public PointLatLng FromLocalToLatLng(int x, int y)
        {
            double cx, cy;
            MercatorProjection.ToPixel(_position, _zoom, out cx, out cy);
            return MercatorProjection.FromPixel(cx + x - Width / 2.0, cy + y - Height / 2.0, _zoom);
        }

        public void UpdateMarkerLocalPosition(GMapMarker marker)
        {
            GPoint p = FromLatLngToLocal(marker.Position);
            marker.LocalPosition = new Point((int)p.X, (int)p.Y);
        }

        public void UpdateRouteLocalPosition(GMapRoute route)
        {
            route.LocalPoints.Clear();
            foreach (PointLatLng p in route.Points)
            {
                GPoint l = FromLatLngToLocal(p);
                route.LocalPoints.Add(new Point((int)l.X, (int)l.Y));
            }
        }

        /// <summary>Centres on the markers of the overlay with this id and zooms so they all fit.</summary>
        public bool ZoomAndCenterMarkers(string overlayId)
        {
            var points = new List<PointLatLng>();
            foreach (GMapOverlay o in Overlays)
                if (overlayId == null || o.Id == overlayId)
                    foreach (GMapMarker m in o.Markers) points.Add(m.Position);
            if (points.Count == 0)
                return false;
            double minLat = double.MaxValue, maxLat = double.MinValue, minLng = double.MaxValue, maxLng = double.MinValue;
            foreach (PointLatLng p in points)
            {
                minLat = Math.Min(minLat, p.Lat); maxLat = Math.Max(maxLat, p.Lat);
                minLng = Math.Min(minLng, p.Lng); maxLng = Math.Max(maxLng, p.Lng);
            }
            _position = new PointLatLng((minLat + maxLat) / 2, (minLng + maxLng) / 2);
            double zoom = MaxZoom;
            while (zoom > MinZoom)
            {
                double x1, y1, x2, y2;
                MercatorProjection.ToPixel(new PointLatLng(maxLat, minLng), zoom, out x1, out y1);
                MercatorProjection.ToPixel(new PointLatLng(minLat, maxLng), zoom, out x2, out y2);
                if (x2 - x1 <= Math.Max(1, Width - 40) && y2 - y1 <= Math.Max(1, Height - 40))
                    break;
                zoom--;
            }
            Zoom = zoom;
            return true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            foreach (GMapOverlay overlay in Overlays)
            {
                if (!overlay.IsVisibile)
                    continue;
                foreach (GMapPolygon polygon in overlay.Polygons)
                {
                    UpdateRouteLocalPosition(polygon);
                    if (polygon.LocalPoints.Count > 2)
                    {
                        g.FillPolygon(polygon.Fill, polygon.LocalPoints.ToArray());
                        g.DrawPolygon(polygon.Stroke, polygon.LocalPoints.ToArray());
                    }
                }
                foreach (GMapRoute route in overlay.Routes)
                {
                    UpdateRouteLocalPosition(route);
                    if (route.LocalPoints.Count > 1)
                        g.DrawLines(route.Stroke, route.LocalPoints.ToArray());
                }
                foreach (GMapMarker marker in overlay.Markers)
                {
                    UpdateMarkerLocalPosition(marker);
                    marker.OnRender(g);
                    bool tip = marker.ToolTipMode == MarkerTooltipMode.Always ||
                               (marker.ToolTipMode == MarkerTooltipMode.OnMouseOver && ReferenceEquals(marker, _hovered));
                    if (tip && !string.IsNullOrEmpty(marker.ToolTipText))
                        g.DrawString(marker.ToolTipText, Font, Brushes.Black, marker.LocalPosition.X + 10, marker.LocalPosition.Y - 20);
                }
            }
        }

        private GMapMarker HitTest(Point p)
        {
            for (int i = Overlays.Count - 1; i >= 0; i--)
            {
                GMapOverlay overlay = Overlays[i];
                if (!overlay.IsVisibile)
                    continue;
                for (int j = overlay.Markers.Count - 1; j >= 0; j--)
                {
                    GMapMarker m = overlay.Markers[j];
                    if (m.IsHitTestVisible && m.LocalArea.Contains(p))
                        return m;
                }
            }
            return null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            GMapMarker hit = HitTest(e.Location);
            if (hit != null)
                OnMarkerClick?.Invoke(hit, e);
            if (CanDragMap && e.Button == DragButton && hit == null)
            {
                _dragging = true;
                _dragStart = e.Location;
                _dragStartPosition = _position;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                double cx, cy;
                MercatorProjection.ToPixel(_dragStartPosition, _zoom, out cx, out cy);
                Position = MercatorProjection.FromPixel(cx - (e.X - _dragStart.X), cy - (e.Y - _dragStart.Y), _zoom);
                return;
            }
            GMapMarker hit = HitTest(e.Location);
            if (!ReferenceEquals(hit, _hovered))
            {
                if (_hovered != null)
                {
                    _hovered.IsMouseOver = false;
                    OnMarkerLeave?.Invoke(_hovered);
                }
                _hovered = hit;
                if (hit != null)
                {
                    hit.IsMouseOver = true;
                    OnMarkerEnter?.Invoke(hit);
                }
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragging = false;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Zoom = Zoom + (e.Delta > 0 ? 1 : -1);
        }
    }

    public class GMapOverlay
    {
        public GMapOverlay()
            : this(string.Empty)
        {
        }

        public GMapOverlay(string id)
        {
            Id = id;
            Markers = Watch(new ObservableCollection<GMapMarker>());
            Routes = Watch(new ObservableCollection<GMapRoute>());
            Polygons = Watch(new ObservableCollection<GMapPolygon>());
        }

        public string Id { get; set; }
        public GMapControl Control { get; internal set; }
        // The library's own spelling.
        public bool IsVisibile { get; set; } = true;
        public ObservableCollection<GMapMarker> Markers { get; private set; }
        public ObservableCollection<GMapRoute> Routes { get; private set; }
        public ObservableCollection<GMapPolygon> Polygons { get; private set; }

        public void Clear()
        {
            Markers.Clear();
            Routes.Clear();
            Polygons.Clear();
        }

        private ObservableCollection<T> Watch<T>(ObservableCollection<T> items)
        {
            items.CollectionChanged += (s, e) => { if (Control != null) Control.Invalidate(); };
            return items;
        }
    }

    public class GMapMarker
    {
        public GMapMarker(PointLatLng position)
        {
            Position = position;
            Size = new Size(16, 16);
            Offset = new Point(-8, -8);
        }

        public PointLatLng Position { get; set; }
        public object Tag { get; set; }
        public string ToolTipText { get; set; }
        public MarkerTooltipMode ToolTipMode { get; set; } = MarkerTooltipMode.OnMouseOver;
        public bool IsHitTestVisible { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public bool IsMouseOver { get; internal set; }
        public Point LocalPosition { get; set; }
        public Size Size { get; set; }
        public Point Offset { get; set; }

        public Rectangle LocalArea
        {
            get { return new Rectangle(LocalPosition.X + Offset.X, LocalPosition.Y + Offset.Y, Size.Width, Size.Height); }
        }

        public virtual void OnRender(Graphics g)
        {
            if (!IsVisible)
                return;
            Rectangle r = LocalArea;
            g.FillEllipse(Brushes.Red, r);
            g.DrawEllipse(Pens.Black, r);
        }
    }

    public class GMapRoute
    {
        public GMapRoute(string name)
            : this(new List<PointLatLng>(), name)
        {
        }

        public GMapRoute(IEnumerable<PointLatLng> points, string name)
        {
            Name = name;
            Points = new List<PointLatLng>(points ?? new PointLatLng[0]);
            Stroke = new Pen(Color.MidnightBlue, 2f);
        }

        public string Name { get; set; }
        public List<PointLatLng> Points { get; private set; }
        public List<Point> LocalPoints { get; } = new List<Point>();
        public Pen Stroke { get; set; }
        public object Tag { get; set; }
    }

    public class GMapPolygon : GMapRoute
    {
        public GMapPolygon(List<PointLatLng> points, string name)
            : base(points, name)
        {
            Fill = new SolidBrush(Color.FromArgb(60, Color.Blue));
        }

        public Brush Fill { get; set; }
    }
}

namespace GMap.NET.WindowsForms.Markers
{
    public enum GMarkerGoogleType
    {
        green,
        red,
        blue,
        yellow
    }

    public class GMarkerGoogle : GMapMarker
    {
        private readonly Brush _brush;

        public GMarkerGoogle(PointLatLng position, GMarkerGoogleType type)
            : base(position)
        {
            Size = new Size(14, 22);
            Offset = new Point(-7, -22);
            switch (type)
            {
                case GMarkerGoogleType.green: _brush = Brushes.LimeGreen; break;
                case GMarkerGoogleType.blue: _brush = Brushes.RoyalBlue; break;
                case GMarkerGoogleType.yellow: _brush = Brushes.Gold; break;
                default: _brush = Brushes.Red; break;
            }
        }

        public override void OnRender(Graphics g)
        {
            if (!IsVisible)
                return;
            Rectangle r = LocalArea;
            var pin = new[] { new Point(r.Left, r.Top + 7), new Point(r.Right, r.Top + 7), new Point(LocalPosition.X, LocalPosition.Y) };
            g.FillPolygon(_brush, pin);
            g.FillEllipse(_brush, r.Left, r.Top, r.Width, r.Width);
            g.DrawEllipse(Pens.Black, r.Left, r.Top, r.Width, r.Width);
        }
    }
}
