/*
 * Supplies two owner-drawn WinForms buttons and a stateless entry point for shifting mission
 * waypoints. RoundButton clips itself to a rounded rectangle and paints its own face;
 * DropDownArrowButton paints a flat background with a downward triangle. Each WaypointShiftService
 * method forwards its arguments to CommercialWaypointShiftService and substitutes MainV2.instance
 * when no owner window is given. Whole-mission methods pass everything through. Single-waypoint
 * methods wrap one non-negative point number into a one-item selection that also serves as the
 * base. Selected-point methods hand the caller's selection and base straight on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using MissionPlanner;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Button drawn as a filled rounded rectangle with centered text; its Region is replaced on
    /// every paint, so both drawing and clicks follow the rounded outline.
    /// </summary>
    public class RoundButton : Button
    {
        /// <summary>
        /// Requested corner radius in pixels, 14 by default. OnPaint clamps it to between 0 and
        /// half the shorter side, so any value is accepted here.
        /// </summary>
        public int CornerRadius
        {
            get;
            set;
        } = 14;

        /// <summary>
        /// Paints the whole face itself without calling base.OnPaint, so only the rounded fill and
        /// the text appear. Example: a 100x30 button with radius 14 keeps 14 because the limit is
        /// 15; with radius 20 it is cut to 15, giving fully round ends.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pevent)
        {
            pevent.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rect = ClientRectangle;
            int r = CornerRadius;
            if (r < 0)
            {
                r = 0;
            }
            int limit = Math.Min(rect.Width, rect.Height) / 2;
            if (r > limit)
            {
                r = limit;
            }

            using (GraphicsPath path = CreateRoundRectanglePath(rect, r))
            {
                // Setting Region trims the window to the path, so the cut-off corners are neither
                // drawn nor hit-tested.
                Region = new Region(path);
                using (SolidBrush backBrush = new SolidBrush(BackColor))
                {
                    pevent.Graphics.FillPath(backBrush, path);
                }
                // Text is centered both ways within the full client rectangle, not within the
                // rounded path.
                TextRenderer.DrawText(
                    pevent.Graphics,
                    Text,
                    Font,
                    rect,
                    ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Builds the outline from four quarter arcs with diameter 2*radius, going clockwise from
        /// the top-left corner. GraphicsPath joins consecutive arcs with straight lines, and
        /// CloseFigure adds the last edge. Example: a 100x30 rectangle with radius 14 uses 28x28
        /// arc boxes at (0,0), (72,0), (72,2) and (0,2). A radius of 0 or less yields the plain
        /// rectangle.
        /// </summary>
        private static GraphicsPath CreateRoundRectanglePath(Rectangle rect, int radius)
        {
            int d = radius * 2;
            GraphicsPath path = new GraphicsPath();
            if (radius <= 0)
            {
                path.AddRectangle(rect);
                return path;
            }
            Rectangle arc = new Rectangle(rect.Location, new Size(d, d));

            path.AddArc(arc, 180, 90);
            arc.X = rect.Right - d;
            path.AddArc(arc, 270, 90);
            arc.Y = rect.Bottom - d;
            path.AddArc(arc, 0, 90);
            arc.X = rect.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>
    /// Button that paints only a BackColor-filled rectangle and a downward ForeColor triangle
    /// without calling base.OnPaint, so no text or standard border is drawn.
    /// </summary>
    public class DropDownArrowButton : Button
    {
        protected override void OnPaint(PaintEventArgs pevent)
        {
            pevent.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle client = ClientRectangle;
            using (SolidBrush bg = new SolidBrush(BackColor))
            {
                pevent.Graphics.FillRectangle(bg, client);
            }

            // The arrow size is the shorter side minus 8 pixels of margin, but never below 6.
            // Example: a 24x24 button gives 16, and the triangle's corners are (4,8), (20,8) and
            // (12,16), a base 16 wide and 8 high centered on the button.
            int arrowSize = Math.Min(client.Width, client.Height) - 8;
            if (arrowSize < 6)
            {
                arrowSize = 6;
            }
            int centerX = client.Left + (client.Width / 2);
            int centerY = client.Top + (client.Height / 2);
            int halfWidth = arrowSize / 2;
            int halfHeight = arrowSize / 2;

            Point p1 = new Point(centerX - halfWidth, centerY - (halfHeight / 2));
            Point p2 = new Point(centerX + halfWidth, centerY - (halfHeight / 2));
            Point p3 = new Point(centerX, centerY + (halfHeight / 2));

            using (SolidBrush arrowBrush = new SolidBrush(ForeColor))
            {
                pevent.Graphics.FillPolygon(arrowBrush, new Point[] { p1, p2, p3 });
            }
        }
    }

    /// <summary>
    /// Every method returns whatever its CommercialWaypointShiftService call returns, and
    /// outDecimals and roundOutput are forwarded unchanged in each one.
    /// </summary>
    public static class WaypointShiftService
    {
        /// <summary>
        /// Takes only a target. No base is passed, so the service alone determines the reference
        /// point.
        /// </summary>
        public static bool TryShiftMissionFromHomeToTarget(decimal targetLat, decimal targetLon, int outDecimals, IWin32Window owner = null, bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftFromHomeToTarget(targetLat, targetLon, outDecimals, owner ?? MainV2.instance, roundOutput);
        }

        /// <summary>
        /// Base and target are both decimal coordinates, so no mission point number is involved in
        /// choosing the reference.
        /// </summary>
        public static bool TryShiftMissionByDecimalTarget(
            decimal baseLat,
            decimal baseLon,
            decimal targetLat,
            decimal targetLon,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftByCoordinateBaseToTarget(
                baseLat,
                baseLon,
                targetLat,
                targetLon,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// The base is identified by its mission point number. This overload and the next two
        /// differ only in the numeric type of the target and in whether its text form is passed as
        /// well.
        /// </summary>
        public static bool TryShiftMissionFromPointNoToTarget(
            int basePointNo,
            decimal targetLat,
            decimal targetLon,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftFromPointNoToTarget(
                basePointNo,
                targetLat,
                targetLon,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// Passes the decimal target together with its text forms, which reach the service overload
        /// that takes both.
        /// </summary>
        public static bool TryShiftMissionFromPointNoToTarget(
            int basePointNo,
            decimal targetLat,
            decimal targetLon,
            string targetLatText,
            string targetLonText,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftFromPointNoToTarget(
                basePointNo,
                targetLat,
                targetLon,
                targetLatText,
                targetLonText,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// double counterpart of the previous overload; the values stay double and reach a separate
        /// service overload.
        /// </summary>
        public static bool TryShiftMissionFromPointNoToTarget(
            int basePointNo,
            double targetLat,
            double targetLon,
            string targetLatText,
            string targetLonText,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftFromPointNoToTarget(
                basePointNo,
                targetLat,
                targetLon,
                targetLatText,
                targetLonText,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// The offset is given as a bearing and a distance rather than a target coordinate, and
        /// both doubles are passed on as given.
        /// </summary>
        public static bool TryShiftMissionFromPointNoByBearingAndDistance(
            int basePointNo,
            double bearingDegFromNorth,
            double distanceMeters,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftFromPointNoByBearingDistance(
                basePointNo,
                bearingDegFromNorth,
                distanceMeters,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// Same as the numeric bearing overload, but it hands the raw bearing and distance strings
        /// to the service, so any parsing happens there.
        /// </summary>
        public static bool TryShiftMissionFromPointNoByBearingAndDistanceText(
            int basePointNo,
            string bearingDegFromNorthText,
            string distanceMetersText,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftFromPointNoByBearingDistanceText(
                basePointNo,
                bearingDegFromNorthText,
                distanceMetersText,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// Fixes the base point number at 0 and otherwise matches
        /// TryShiftMissionFromPointNoByBearingAndDistance, forwarding to the same service method.
        /// </summary>
        public static bool TryShiftMissionByBearingAndDistance(
            double bearingDegFromNorth,
            double distanceMeters,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftFromPointNoByBearingDistance(
                0,
                bearingDegFromNorth,
                distanceMeters,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// Both base and target are mission point numbers, so the offset comes from two existing
        /// points rather than typed coordinates.
        /// </summary>
        public static bool TryShiftMissionBaseToPointNo(
            int basePointNo,
            int targetPointNo,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftBaseToPointNo(
                basePointNo,
                targetPointNo,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// Single-point variant: a negative pointNo returns false without calling the service;
        /// otherwise pointNo is both the one-item selection and the base. Example: pointNo 3
        /// forwards selection {3} with base 3.
        /// </summary>
        public static bool TryShiftSingleWaypointToTarget(
            int pointNo,
            decimal targetLat,
            decimal targetLon,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            if (pointNo < 0)
            {
                return false;
            }
            return CommercialWaypointShiftService.TryShiftSelectedPointNosToTarget(
                new[] { pointNo },
                pointNo,
                targetLat,
                targetLon,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// Same guard and one-item selection as above, forwarding the decimal target together with
        /// its text forms.
        /// </summary>
        public static bool TryShiftSingleWaypointToTarget(
            int pointNo,
            decimal targetLat,
            decimal targetLon,
            string targetLatText,
            string targetLonText,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            if (pointNo < 0)
            {
                return false;
            }
            return CommercialWaypointShiftService.TryShiftSelectedPointNosToTarget(
                new[] { pointNo },
                pointNo,
                targetLat,
                targetLon,
                targetLatText,
                targetLonText,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// double version of the previous overload, with the same negative-number guard.
        /// </summary>
        public static bool TryShiftSingleWaypointToTarget(
            int pointNo,
            double targetLat,
            double targetLon,
            string targetLatText,
            string targetLonText,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            if (pointNo < 0)
            {
                return false;
            }
            return CommercialWaypointShiftService.TryShiftSelectedPointNosToTarget(
                new[] { pointNo },
                pointNo,
                targetLat,
                targetLon,
                targetLatText,
                targetLonText,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// Single-point bearing-and-distance shift in which pointNo is both the only selected point
        /// and the base; negative values return false before anything is forwarded.
        /// </summary>
        public static bool TryShiftSingleWaypointByBearingAndDistance(
            int pointNo,
            double bearingDegFromNorth,
            double distanceMeters,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            if (pointNo < 0)
            {
                return false;
            }
            return CommercialWaypointShiftService.TryShiftSelectedPointNosByBearingDistance(
                new[] { pointNo },
                pointNo,
                bearingDegFromNorth,
                distanceMeters,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// Text-input form of the single-point bearing shift; after the same non-negative check,
        /// the strings are passed on unparsed.
        /// </summary>
        public static bool TryShiftSingleWaypointByBearingAndDistanceText(
            int pointNo,
            string bearingDegFromNorthText,
            string distanceMetersText,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            if (pointNo < 0)
            {
                return false;
            }
            return CommercialWaypointShiftService.TryShiftSelectedPointNosByBearingDistanceText(
                new[] { pointNo },
                pointNo,
                bearingDegFromNorthText,
                distanceMetersText,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// Shifts a single point relative to another point number; only pointNo is checked here.
        /// </summary>
        public static bool TryShiftSingleWaypointToPointNo(
            int pointNo,
            int targetPointNo,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            if (pointNo < 0)
            {
                return false;
            }
            return CommercialWaypointShiftService.TryShiftSelectedPointNosBaseToPointNo(
                new[] { pointNo },
                pointNo,
                targetPointNo,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// Forwards the caller's selection and base unchanged; nothing is validated at this layer.
        /// </summary>
        public static bool TryShiftSelectedMissionPointNosToTarget(
            IEnumerable<int> selectedPointNos,
            int basePointNo,
            decimal targetLat,
            decimal targetLon,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftSelectedPointNosToTarget(
                selectedPointNos,
                basePointNo,
                targetLat,
                targetLon,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// double counterpart for selected points that also carries the target's text forms.
        /// </summary>
        public static bool TryShiftSelectedMissionPointNosToTarget(
            IEnumerable<int> selectedPointNos,
            int basePointNo,
            double targetLat,
            double targetLon,
            string targetLatText,
            string targetLonText,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftSelectedPointNosToTarget(
                selectedPointNos,
                basePointNo,
                targetLat,
                targetLon,
                targetLatText,
                targetLonText,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// Shifts the selected points by bearing and distance relative to basePointNo, with every
        /// argument forwarded unchanged.
        /// </summary>
        public static bool TryShiftSelectedMissionPointNosByBearingAndDistance(
            IEnumerable<int> selectedPointNos,
            int basePointNo,
            double bearingDegFromNorth,
            double distanceMeters,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftSelectedPointNosByBearingDistance(
                selectedPointNos,
                basePointNo,
                bearingDegFromNorth,
                distanceMeters,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// String form of the selected-point bearing shift; parsing is left to the service.
        /// </summary>
        public static bool TryShiftSelectedMissionPointNosByBearingAndDistanceText(
            IEnumerable<int> selectedPointNos,
            int basePointNo,
            string bearingDegFromNorthText,
            string distanceMetersText,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftSelectedPointNosByBearingDistanceText(
                selectedPointNos,
                basePointNo,
                bearingDegFromNorthText,
                distanceMetersText,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }

        /// <summary>
        /// Shifts the selected points by the offset between basePointNo and targetPointNo, both
        /// forwarded unchanged.
        /// </summary>
        public static bool TryShiftSelectedMissionBaseToPointNo(
            IEnumerable<int> selectedPointNos,
            int basePointNo,
            int targetPointNo,
            int outDecimals,
            IWin32Window owner = null,
            bool roundOutput = false)
        {
            return CommercialWaypointShiftService.TryShiftSelectedPointNosBaseToPointNo(
                selectedPointNos,
                basePointNo,
                targetPointNo,
                outDecimals,
                owner ?? MainV2.instance,
                roundOutput);
        }
    }
}
