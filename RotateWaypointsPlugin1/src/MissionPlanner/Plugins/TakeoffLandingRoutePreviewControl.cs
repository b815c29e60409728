/*
 * Draws a scaled plan view of a mission route and its generated takeoff and landing routes, all
 * held in one preview object, with wheel zoom anchored at the cursor. SetPreview stores the
 * preview and resets the view. OnPaint then lays out the plot rectangle, gathers every valid
 * coordinate, fits them into the plot with a Projection, and draws the routes, the home marker,
 * the status text, the zoom badge and the legend. Painting and the wheel handler share the zoom
 * factor, the view offsets and the last plot rectangle, so wheel zoom does nothing until a paint
 * has recorded a non-empty plot rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MissionPlanner.Plugins
{
    internal sealed class TakeoffLandingRoutePreviewControl : Control
    {
        /// <summary>
        /// Zoom stays between 1.0, where the whole extent is fitted, and 12.0. Each wheel notch
        /// multiplies it by 1.18, so going from 1.0 to the cap takes about fifteen notches (1.18^15
        /// is about 11.97).
        /// </summary>
        private const double MinimumZoom = 1.0;
        private const double MaximumZoom = 12.0;
        private const double WheelZoomStep = 1.18;
        private TakeoffLandingMathPreview _preview;
        /// <summary>
        /// Screen-pixel shift applied after zooming about the plot centre; both offsets stay 0
        /// while the zoom is 1.0, so the fitted view is centred.
        /// </summary>
        private double _viewOffsetX = 0.0;
        private double _viewOffsetY = 0.0;
        private double _zoomFactor = MinimumZoom;
        /// <summary>
        /// Plot area from the most recent paint; the wheel handler needs it to find the plot centre
        /// and does nothing while it is empty.
        /// </summary>
        private Rectangle _lastPlotRectangle = Rectangle.Empty;

        public TakeoffLandingRoutePreviewControl()
        {
            // Double buffering avoids flicker from the full clear-and-redraw on each paint.
            // ResizeRedraw is needed because the plot size and the projection follow Width and
            // Height.
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.FromArgb(30, 32, 34);
            ForeColor = Color.WhiteSmoke;
            MinimumSize = new Size(360, 300);
            TabStop = false;
            // Selectable, together with the focus grab in OnMouseEnter, lets the control receive
            // wheel messages, which WinForms sends to the focused control; TabStop false keeps it
            // out of the tab order.
            SetStyle(ControlStyles.Selectable, true);
        }

        /// <summary>
        /// Replacing the preview always discards any zoom and pan, because the offsets are pixels
        /// relative to the previous route's fitted extent.
        /// </summary>
        public void SetPreview(TakeoffLandingMathPreview preview)
        {
            _preview = preview;
            ResetView();
            Invalidate();
        }

        private void ResetView()
        {
            _zoomFactor = MinimumZoom;
            _viewOffsetX = 0.0;
            _viewOffsetY = 0.0;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            if (CanFocus)
            {
                Focus();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Wheel input goes to the base only when there is nothing to zoom: no preview, an
            // invalid preview, a zero delta, or no plot recorded yet.
            if (_preview == null || !_preview.IsValid || e.Delta == 0 || _lastPlotRectangle.Width <= 0 || _lastPlotRectangle.Height <= 0)
            {
                base.OnMouseWheel(e);
                return;
            }

            double oldZoom = _zoomFactor;
            // Delta is normalised to notches, so one standard notch (120 of 120) gives 1.0 and
            // high-resolution wheels give fractions; a negative delta shrinks the zoom by the same
            // ratio.
            double wheelNotches = e.Delta / (double)SystemInformation.MouseWheelScrollDelta;
            double requestedZoom = oldZoom * Math.Pow(WheelZoomStep, wheelNotches);
            double newZoom = Math.Max(MinimumZoom, Math.Min(MaximumZoom, requestedZoom));
            // When clamping leaves the zoom unchanged, for example scrolling down at 1.0, nothing
            // is redrawn and the offsets stay as they are.
            if (Math.Abs(newZoom - oldZoom) <= 0.000000000001)
            {
                return;
            }

            Rectangle plot = _lastPlotRectangle;
            // The anchor is clamped to the plot, so wheeling outside it zooms about the nearest
            // plot edge.
            double cursorX = Math.Max(plot.Left, Math.Min(plot.Right, e.X));
            double cursorY = Math.Max(plot.Top, Math.Min(plot.Bottom, e.Y));
            double centerX = plot.Left + plot.Width * 0.5;
            double centerY = plot.Top + plot.Height * 0.5;
            // Inverts Project's formula, screen = centre + (plane - centre) * zoom + offset, to
            // get the unzoomed offset from the centre of the point under the cursor. The new
            // offset then puts that same point back under the cursor. Example: centre 200, cursor
            // 300, offset 0, zoom 1 going to 2 gives base 100 and a new offset of 300 - 200 - 200
            // = -100, and 200 + 100 * 2 - 100 = 300.
            double baseRelativeX = (cursorX - centerX - _viewOffsetX) / oldZoom;
            double baseRelativeY = (cursorY - centerY - _viewOffsetY) / oldZoom;

            _viewOffsetX = cursorX - centerX - baseRelativeX * newZoom;
            _viewOffsetY = cursorY - centerY - baseRelativeY * newZoom;
            _zoomFactor = newZoom;
            // Reaching the minimum also clears the offsets, so zooming fully out returns to the
            // centred fitted view and leaves no pan behind.
            if (_zoomFactor <= MinimumZoom + 0.000000000001)
            {
                ResetView();
            }

            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            // The header text sits in the top 58 logical pixels, and the plot fills the rest with
            // 18-pixel side margins. Below the plot, 54 pixels are left for the status line at
            // Height-49 and the legend at Height-27.
            float uiScale = GetUiScale(g);
            int margin = UiPx(18, uiScale);
            int top = UiPx(58, uiScale);
            // Width and height never drop below 10 logical pixels, so a very small control still
            // yields a usable rectangle.
            int width = Math.Max(UiPx(10, uiScale), Width - UiPx(36, uiScale));
            int height = Math.Max(UiPx(10, uiScale), Height - UiPx(112, uiScale));
            Rectangle plot = new Rectangle(margin, top, width, height);
            _lastPlotRectangle = plot;

            DrawHeader(g, uiScale);
            DrawPlotBackground(g, plot, uiScale);

            // Each early-exit branch still draws the legend, so the footer looks the same in every
            // state.
            if (_preview == null)
            {
                DrawCentered(g, plot, "点击“生成航线预览”后，这里会同时显示起飞和降落航线。", ForeColor);
                DrawLegend(g, uiScale);
                return;
            }

            if (!_preview.IsValid)
            {
                DrawCentered(g, plot, "暂时无法显示预览，请调整设置后重试。", Color.OrangeRed);
                DrawLegend(g, uiScale);
                return;
            }

            // Points from all three routes feed the fit, so the projection frames the union of
            // mission, takeoff and landing coordinates plus their loiter circles.
            List<TakeoffLandingMathPreviewPoint> points = CollectValidPoints(_preview);
            if (points.Count == 0)
            {
                DrawCentered(g, plot, "当前没有可绘制的有效经纬度。", Color.Gainsboro);
                DrawLegend(g, uiScale);
                return;
            }

            Projection projection = BuildProjection(points, plot, uiScale, _zoomFactor, _viewOffsetX, _viewOffsetY);
            // Clipping keeps zoomed routes inside the plot. The state is restored before the
            // footer text, which lies below the plot and would otherwise be clipped away.
            GraphicsState state = g.Save();
            g.SetClip(plot);

            // Takeoff and landing are drawn over the mission, and the home marker goes over
            // everything; only takeoff and landing points get text labels. These colours must
            // match DrawLegend.
            DrawRoute(g, _preview.MissionRoute, projection, Color.Silver, 2.0f * uiScale, "M", false, uiScale);
            DrawRoute(g, _preview.TakeoffRoute, projection, Color.DeepSkyBlue, 2.8f * uiScale, "T", true, uiScale);
            DrawRoute(g, _preview.LandingRoute, projection, Color.Orange, 2.8f * uiScale, "L", true, uiScale);
            DrawHome(g, points, projection, uiScale);

            g.Restore(state);
            DrawStatus(g, uiScale);
            DrawZoomIndicator(g, plot, uiScale);
            DrawLegend(g, uiScale);
        }

        /// <summary>
        /// Maps the device DPI to a factor relative to 96 DPI, clamped to 1..3. For example, 144
        /// DPI gives 1.5, while 72 DPI or a bad reading gives 1.0, so the layout is never shrunk
        /// below its logical size.
        /// </summary>
        private static float GetUiScale(Graphics g)
        {
            if (g == null)
            {
                return 1.0f;
            }
            float scale = g.DpiX / 96.0f;
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0.0f)
            {
                return 1.0f;
            }
            return Math.Max(1.0f, Math.Min(3.0f, scale));
        }

        /// <summary>
        /// Uses Math.Round's default banker's rounding and a floor of 1 pixel; for example, 18 at
        /// scale 1.25 is 22.5 and becomes 22.
        /// </summary>
        private static int UiPx(int logicalPixels, float scale)
        {
            return Math.Max(1, (int)Math.Round(logicalPixels * scale));
        }

        /// <summary>
        /// Float overload used for pens, radii and text positions; it does not round and only
        /// floors at 1.
        /// </summary>
        private static float UiPx(float logicalPixels, float scale)
        {
            return Math.Max(1.0f, logicalPixels * scale);
        }

        private void DrawHeader(Graphics g, float uiScale)
        {
            using (Font titleFont = new Font(Font.FontFamily, 11.0f, FontStyle.Bold))
            using (Brush titleBrush = new SolidBrush(ForeColor))
            {
                g.DrawString("智能起降航线预览", titleFont, titleBrush, UiPx(16f, uiScale), UiPx(12f, uiScale));
            }

            using (Font subFont = new Font(Font.FontFamily, 8.5f, FontStyle.Regular))
            using (Brush subBrush = new SolidBrush(Color.LightGray))
            {
                g.DrawString("确认路线形状后，再选择写入起飞或降落航线。", subFont, subBrush, UiPx(17f, uiScale), UiPx(35f, uiScale));
            }
        }

        private static void DrawPlotBackground(Graphics g, Rectangle plot, float uiScale)
        {
            using (Brush bg = new SolidBrush(Color.FromArgb(42, 45, 48)))
            {
                g.FillRectangle(bg, plot);
            }
            using (Pen border = new Pen(Color.FromArgb(90, 95, 100), UiPx(1f, uiScale)))
            {
                g.DrawRectangle(border, plot);
            }
            using (Pen grid = new Pen(Color.FromArgb(58, 62, 66), UiPx(1f, uiScale)))
            {
                // Four interior lines in each direction at fifths of the plot split it into a 5 by
                // 5 grid; the grid is decorative and has no fixed distance per cell.
                for (int i = 1; i < 5; i++)
                {
                    int x = plot.Left + plot.Width * i / 5;
                    int y = plot.Top + plot.Height * i / 5;
                    g.DrawLine(grid, x, plot.Top, x, plot.Bottom);
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                }
            }
        }

        /// <summary>
        /// Order matters here. Mission points come first, so the first valid mission point becomes
        /// the projection reference, and DrawHome picks the first home point in this order.
        /// </summary>
        private static List<TakeoffLandingMathPreviewPoint> CollectValidPoints(TakeoffLandingMathPreview preview)
        {
            List<TakeoffLandingMathPreviewPoint> list = new List<TakeoffLandingMathPreviewPoint>();
            AddValid(list, preview.MissionRoute);
            AddValid(list, preview.TakeoffRoute);
            AddValid(list, preview.LandingRoute);
            return list;
        }

        /// <summary>
        /// Null routes and null or invalid entries are skipped rather than failing, so a partly
        /// filled preview still draws.
        /// </summary>
        private static void AddValid(List<TakeoffLandingMathPreviewPoint> destination, IList<TakeoffLandingMathPreviewPoint> source)
        {
            if (source == null)
            {
                return;
            }
            for (int i = 0; i < source.Count; i++)
            {
                TakeoffLandingMathPreviewPoint p = source[i];
                if (p != null && IsValid(p.Lat, p.Lng))
                {
                    destination.Add(p);
                }
            }
        }

        /// <summary>
        /// Accepts only finite, in-range coordinates. Anything else is dropped both from the fit
        /// and from drawing, so one bad point cannot distort the bounds.
        /// </summary>
        private static bool IsValid(double lat, double lng)
        {
            return !double.IsNaN(lat) &&
                   !double.IsInfinity(lat) &&
                   !double.IsNaN(lng) &&
                   !double.IsInfinity(lng) &&
                   lat >= -90.0 && lat <= 90.0 &&
                   lng >= -180.0 && lng <= 180.0;
        }

        /// <summary>
        /// Builds a local flat frame around the first point. The longitude difference times
        /// cos(reference latitude), and the latitude difference, are converted from degrees to
        /// metres by one constant, giving x east and y north. The list must be non-empty, since
        /// points[0] is read directly.
        /// </summary>
        private static Projection BuildProjection(IList<TakeoffLandingMathPreviewPoint> points, Rectangle plot, float uiScale, double zoomFactor, double viewOffsetX, double viewOffsetY)
        {
            double refLat = points[0].Lat;
            double refLng = points[0].Lng;
            double cosLat = Math.Cos(refLat * Math.PI / 180.0);
            // Near the poles cos(lat) approaches zero and would collapse every x onto one line, so
            // its magnitude is held at a tiny floor.
            if (Math.Abs(cosLat) < 0.000001)
            {
                cosLat = cosLat < 0.0 ? -0.000001 : 0.000001;
            }

            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            for (int i = 0; i < points.Count; i++)
            {
                double x = NormalizeLongitudeDelta(points[i].Lng - refLng) * cosLat * 111319.49079327358;
                double y = (points[i].Lat - refLat) * 111319.49079327358;
                // Loiter points widen the bounds by their radius in metres on every side, so the
                // circles drawn later fit inside the frame.
                double radius = points[i].IsLoiterCommand && points[i].LoiterRadiusMeters > 0.0
                    ? points[i].LoiterRadiusMeters
                    : 0.0;
                if (x - radius < minX)
                {
                    minX = x - radius;
                }
                if (x + radius > maxX)
                {
                    maxX = x + radius;
                }
                if (y - radius < minY)
                {
                    minY = y - radius;
                }
                if (y + radius > maxY)
                {
                    maxY = y + radius;
                }
            }

            // A one-metre floor prevents division by zero when all points coincide or lie on one
            // axis-aligned line; a single point then appears centred at the scale for a 1 m box.
            double dx = Math.Max(1.0, maxX - minX);
            double dy = Math.Max(1.0, maxY - minY);
            double inset = UiPx(12f, uiScale);
            double availableWidth = Math.Max(1.0, plot.Width - inset * 2.0);
            double availableHeight = Math.Max(1.0, plot.Height - inset * 2.0);
            // Pixels per metre is the smaller of the two axis ratios, so the whole box fits
            // without distortion. The slack on the other axis is split evenly by moving minX left
            // or maxY up by half of it. Example: 400 by 200 px available and a 1000 by 200 m box
            // give scale 0.4, no horizontal slack and 500 - 200 = 300 m of vertical slack, so maxY
            // rises by 150 m and the content sits centred vertically.
            double scale = Math.Min(availableWidth / dx, availableHeight / dy);
            double drawnWidth = availableWidth / scale - dx;
            double drawnHeight = availableHeight / scale - dy;
            minX -= drawnWidth * 0.5;
            maxY += drawnHeight * 0.5;

            return new Projection
            {
                ReferenceLat = refLat,
                ReferenceLng = refLng,
                MinX = minX,
                MaxY = maxY,
                Scale = scale,
                ZoomFactor = Math.Max(MinimumZoom, Math.Min(MaximumZoom, zoomFactor)),
                ViewOffsetX = viewOffsetX,
                ViewOffsetY = viewOffsetY,
                PlotInset = inset,
                Plot = plot
            };
        }

        /// <summary>
        /// Wraps a longitude difference into -180..180 so routes crossing the antimeridian stay
        /// contiguous: 179.9 minus -179.9 is 359.8, which becomes -0.2.
        /// </summary>
        private static double NormalizeLongitudeDelta(double value)
        {
            while (value > 180.0)
            {
                value -= 360.0;
            }
            while (value < -180.0)
            {
                value += 360.0;
            }
            return value;
        }

        /// <summary>
        /// Projects the route's valid points once and keeps pts and validPoints in step by index,
        /// so loiter circles and labels can find the source of each screen point. Labels are
        /// numbered by position among the valid points, not by position in the route.
        /// </summary>
        private static void DrawRoute(Graphics g, IList<TakeoffLandingMathPreviewPoint> route, Projection projection, Color color, float width, string prefix, bool labelPoints, float uiScale)
        {
            if (route == null || route.Count == 0)
            {
                return;
            }

            List<PointF> pts = new List<PointF>();
            List<TakeoffLandingMathPreviewPoint> validPoints = new List<TakeoffLandingMathPreviewPoint>();
            for (int i = 0; i < route.Count; i++)
            {
                TakeoffLandingMathPreviewPoint p = route[i];
                if (p == null || !IsValid(p.Lat, p.Lng))
                {
                    continue;
                }
                pts.Add(projection.Project(p.Lat, p.Lng));
                validPoints.Add(p);
            }

            using (Pen pen = new Pen(color, width))
            {
                pen.LineJoin = LineJoin.Round;
                // A single point gets only its dot, because DrawLines needs at least two points.
                if (pts.Count >= 2)
                {
                    g.DrawLines(pen, pts.ToArray());
                }
            }

            using (Pen pen = new Pen(color, Math.Max(UiPx(1.5f, uiScale), width - UiPx(0.5f, uiScale))))
            {
                pen.DashStyle = DashStyle.Dash;
                for (int i = 0; i < pts.Count; i++)
                {
                    TakeoffLandingMathPreviewPoint src = validPoints[i];
                    if (!src.IsLoiterCommand || src.LoiterRadiusMeters <= 0.0)
                    {
                        continue;
                    }

                    // Converts the loiter radius from metres to pixels by the fit scale times the
                    // zoom, with a 5-pixel floor so small circles stay visible; for example, 80 m
                    // at scale 0.4 and zoom 2 gives 64 px.
                    float r = (float)Math.Max((double)UiPx(5f, uiScale), src.LoiterRadiusMeters * projection.Scale * projection.ZoomFactor);
                    PointF center = pts[i];
                    g.DrawEllipse(pen, center.X - r, center.Y - r, r * 2.0f, r * 2.0f);
                }
            }

            using (Brush brush = new SolidBrush(color))
            using (Brush text = new SolidBrush(Color.WhiteSmoke))
            using (Font labelFont = new Font(SystemFonts.MessageBoxFont.FontFamily, 7.5f, FontStyle.Bold))
            {
                for (int i = 0; i < pts.Count; i++)
                {
                    PointF p = pts[i];
                    // Labelled routes get larger dots than the unlabelled mission route.
                    float r = labelPoints ? UiPx(4.5f, uiScale) : UiPx(3.2f, uiScale);
                    g.FillEllipse(brush, p.X - r, p.Y - r, r * 2.0f, r * 2.0f);
                    if (labelPoints)
                    {
                        TakeoffLandingMathPreviewPoint source = validPoints[i];
                        // Loiter points show their turn count, with negatives shown as 0, and
                        // their direction instead of a name; other points go through
                        // GetFriendlyLabel.
                        string label = source.IsLoiterCommand
                            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "盘旋{0}圈（{1}）", Math.Max(0, source.LoiterTurns), source.LoiterClockwise ? "顺时针" : "逆时针")
                            : GetFriendlyLabel(source.Label, prefix, i + 1);
                        g.DrawString(label, labelFont, text, p.X + UiPx(5f, uiScale), p.Y - UiPx(12f, uiScale));
                    }
                }
            }
        }

        /// <summary>
        /// Marks only the first home point found, in mission, takeoff, landing order, among the
        /// collected valid points; the break stops any further home markers.
        /// </summary>
        private static void DrawHome(Graphics g, IList<TakeoffLandingMathPreviewPoint> points, Projection projection, float uiScale)
        {
            for (int i = 0; i < points.Count; i++)
            {
                if (!points[i].IsHome)
                {
                    continue;
                }
                PointF p = projection.Project(points[i].Lat, points[i].Lng);
                using (Brush b = new SolidBrush(Color.LimeGreen))
                {
                    g.FillEllipse(b, p.X - UiPx(7f, uiScale), p.Y - UiPx(7f, uiScale), UiPx(14f, uiScale), UiPx(14f, uiScale));
                }
                using (Pen pen = new Pen(Color.White, UiPx(1.5f, uiScale)))
                {
                    g.DrawEllipse(pen, p.X - UiPx(7f, uiScale), p.Y - UiPx(7f, uiScale), UiPx(14f, uiScale), UiPx(14f, uiScale));
                }
                using (Brush text = new SolidBrush(Color.White))
                using (Font font = new Font(SystemFonts.MessageBoxFont.FontFamily, 8.0f, FontStyle.Bold))
                {
                    g.DrawString("起点", font, text, p.X + UiPx(8f, uiScale), p.Y - UiPx(9f, uiScale));
                }
                break;
            }
        }

        /// <summary>
        /// Shown only after routes are computed. MissionRoute must then be non-null, since its
        /// Count is read directly.
        /// </summary>
        private void DrawStatus(Graphics g, float uiScale)
        {
            if (_preview == null || !_preview.RoutesComputed)
            {
                return;
            }
            string s = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "当前任务 {0} 点   起飞 {1}   降落 {2}",
                _preview.MissionRoute.Count,
                _preview.TakeoffSucceeded ? "已生成" : "未生成",
                _preview.LandingSucceeded ? "已生成" : "未生成");
            using (Brush brush = new SolidBrush(Color.Gainsboro))
            using (Font font = new Font(Font.FontFamily, 8.5f, FontStyle.Regular))
            {
                g.DrawString(s, font, brush, UiPx(18f, uiScale), Height - UiPx(49f, uiScale));
            }
        }

        /// <summary>
        /// Hidden at the minimum zoom. Otherwise it shows the zoom as a percentage, for example
        /// 1.18 prints 118%, in a translucent box sized from the measured text and pinned 7 px
        /// inside the plot's top-right corner.
        /// </summary>
        private void DrawZoomIndicator(Graphics g, Rectangle plot, float uiScale)
        {
            if (_zoomFactor <= MinimumZoom + 0.000000001)
            {
                return;
            }

            string label = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "缩放 {0:0}%", _zoomFactor * 100.0);

            using (Font font = new Font(SystemFonts.MessageBoxFont.FontFamily, 8.0f, FontStyle.Regular))
            {
                SizeF textSize = g.MeasureString(label, font);
                float padX = UiPx(7f, uiScale);
                float padY = UiPx(4f, uiScale);
                RectangleF box = new RectangleF(plot.Right - textSize.Width - padX * 2.0f - UiPx(7f, uiScale), plot.Top + UiPx(7f, uiScale), textSize.Width + padX * 2.0f, textSize.Height + padY * 2.0f);

                using (Brush backgroundBrush = new SolidBrush(Color.FromArgb(190, 20, 22, 24)))
                {
                    g.FillRectangle(backgroundBrush, box);
                }
                using (Pen borderPen = new Pen(Color.FromArgb(105, 110, 115), UiPx(1f, uiScale)))
                {
                    g.DrawRectangle(borderPen, box.X, box.Y, box.Width, box.Height);
                }
                using (Brush textBrush = new SolidBrush(Color.Gainsboro))
                {
                    g.DrawString(label, font, textBrush, box.X + padX, box.Y + padY);
                }
            }
        }

        /// <summary>
        /// Spreads four items a quarter of the usable width apart, at least 58 px, with that width
        /// at least 240 px. The colours mirror those passed to DrawRoute and DrawHome in OnPaint.
        /// </summary>
        private void DrawLegend(Graphics g, float uiScale)
        {
            int left = UiPx(18, uiScale);
            int top = UiPx(12, uiScale);
            int width = Math.Max(UiPx(240, uiScale), Width - left - top);
            int step = Math.Max(UiPx(58, uiScale), width / 4);
            int y = Height - UiPx(27, uiScale);
            DrawLegendItem(g, left, y, Color.Silver, "当前任务", uiScale);
            DrawLegendItem(g, left + step, y, Color.DeepSkyBlue, "起飞预览", uiScale);
            DrawLegendItem(g, left + step * 2, y, Color.Orange, "降落预览", uiScale);
            DrawLegendItem(g, left + step * 3, y, Color.LimeGreen, "起点", uiScale);
        }

        private static void DrawLegendItem(Graphics g, int x, int y, Color color, string text, float uiScale)
        {
            int lineWidth = UiPx(14, uiScale);
            int textOffset = UiPx(18, uiScale);
            using (Pen pen = new Pen(color, UiPx(3f, uiScale)))
            {
                g.DrawLine(pen, x, y + UiPx(6, uiScale), x + lineWidth, y + UiPx(6, uiScale));
            }
            using (Brush text_brush = new SolidBrush(Color.Gainsboro))
            using (Font font = new Font(SystemFonts.MessageBoxFont.FontFamily, 8.0f, FontStyle.Regular))
            {
                g.DrawString(text, font, text_brush, x + textOffset, y);
            }
        }

        /// <summary>
        /// Maps internal label tags to display text by case-insensitive substring tests in a fixed
        /// order. Specific tags are checked before the bare Takeoff and Land words they contain, so
        /// reordering the tests changes results. For example, Landing_User_12 hits the landing user
        /// branch and keeps 12, while Landing_Slope hits the slope branch before the generic Land
        /// test.
        /// </summary>
        private static string GetFriendlyLabel(string source, string prefix, int index)
        {
            // Any prefix other than T gets the landing wording; the mission route is drawn without
            // labels, so it never reaches this method.
            string fallback = prefix == "T"
                ? "起飞" + index.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "降落" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Blank labels fall back to the prefix word plus the 1-based valid-point index.
            if (string.IsNullOrWhiteSpace(source))
            {
                return fallback;
            }

            string text = source.Trim();
            if (text.IndexOf("Airspace_Loiter", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "空域盘旋";
            }
            if (text.IndexOf("Airspace_Exit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "空域出口";
            }
            if (text.IndexOf("Takeoff_User_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "起飞" + ExtractTrailingNumber(text, index);
            }
            if (text.IndexOf("Land_User_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Landing_User_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "降落" + ExtractTrailingNumber(text, index);
            }
            if (text.IndexOf("Takeoff_Repair_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "起飞调整" + ExtractTrailingNumber(text, index);
            }
            if (text.IndexOf("Land_Repair_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Landing_Repair_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "降落调整" + ExtractTrailingNumber(text, index);
            }
            if (text.IndexOf("Takeoff_Slope", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "起飞过渡";
            }
            if (text.IndexOf("Land_Slope", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Landing_Slope", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "降落过渡";
            }
            if (text.IndexOf("Takeoff_VTOL", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "起飞连接";
            }
            if (text.IndexOf("Land_VTOL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Landing_VTOL", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "降落连接";
            }
            if (text.IndexOf("Home", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "起点";
            }
            if (text.IndexOf("Entry", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "任务入口";
            }
            if (text.IndexOf("TaskEnd", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "任务末点";
            }
            if (text.IndexOf("Next", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "下一点";
            }
            if (text.IndexOf("Takeoff", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "起飞" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (text.IndexOf("Land", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "降落" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // Unrecognised tags are shown trimmed, as they are.
            return text;
        }

        /// <summary>
        /// Returns the run of digits at the end of the text as written, keeping leading zeros; for
        /// example, Takeoff_User_07 gives 07. With no trailing digits it returns the fallback
        /// index.
        /// </summary>
        private static string ExtractTrailingNumber(string text, int fallback)
        {
            if (!string.IsNullOrEmpty(text))
            {
                int end = text.Length - 1;
                while (end >= 0 && char.IsDigit(text[end]))
                {
                    end--;
                }
                if (end < text.Length - 1)
                {
                    return text.Substring(end + 1);
                }
            }
            return fallback.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Draws a message centred both ways in the plot; it is used for the empty, invalid and
        /// no-coordinate states.
        /// </summary>
        private static void DrawCentered(Graphics g, Rectangle area, string text, Color color)
        {
            using (Brush b = new SolidBrush(color))
            using (Font f = new Font(SystemFonts.MessageBoxFont.FontFamily, 9.0f, FontStyle.Regular))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                g.DrawString(text ?? string.Empty, f, b, area, sf);
            }
        }

        /// <summary>
        /// Snapshot of one paint's fit and view, so every route in that paint projects with the
        /// same numbers.
        /// </summary>
        private sealed class Projection
        {
            public double ReferenceLat;
            public double ReferenceLng;
            public double MinX;
            public double MaxY;
            public double Scale;
            public double ZoomFactor;
            public double ViewOffsetX;
            public double ViewOffsetY;
            public double PlotInset;
            public Rectangle Plot;

            /// <summary>
            /// Repeats BuildProjection's metre conversion, including the cos clamp, so the two must
            /// change together. The planar step flips y so MaxY sits at the top. The zoom then
            /// scales about the plot centre and the pixel offset shifts the result, which is the
            /// formula the wheel handler inverts.
            /// </summary>
            public PointF Project(double lat, double lng)
            {
                double cosLat = Math.Cos(ReferenceLat * Math.PI / 180.0);
                if (Math.Abs(cosLat) < 0.000001)
                {
                    cosLat = cosLat < 0.0 ? -0.000001 : 0.000001;
                }
                double x = TakeoffLandingRoutePreviewControl.NormalizeLongitudeDelta(lng - ReferenceLng) * cosLat * 111319.49079327358;
                double y = (lat - ReferenceLat) * 111319.49079327358;
                double planeX = Plot.Left + PlotInset + (x - MinX) * Scale;
                double planeY = Plot.Top + PlotInset + (MaxY - y) * Scale;
                double centerX = Plot.Left + Plot.Width * 0.5;
                double centerY = Plot.Top + Plot.Height * 0.5;
                float px = (float)(centerX + (planeX - centerX) * ZoomFactor + ViewOffsetX);
                float py = (float)(centerY + (planeY - centerY) * ZoomFactor + ViewOffsetY);
                return new PointF(px, py);
            }
        }
    }
}
