using System;
using System.Globalization;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Mission Planner shows altitude, distance and speed in the user's units: display = metres
    /// (or m/s) × CurrentState.multiplieralt / multiplierdist / multiplierspeed. A multiplier
    /// that is not finite and positive counts as 1.
    /// </summary>
    internal static class MpUnitCompatibility
    {
        internal static double SafeAltitudeMultiplier() { return Safe(MissionPlanner.CurrentState.multiplieralt); }

        internal static double SafeDistanceMultiplier() { return Safe(MissionPlanner.CurrentState.multiplierdist); }

        internal static double SafeSpeedMultiplier() { return Safe(MissionPlanner.CurrentState.multiplierspeed); }

        internal static double AltitudeDisplayToMeters(double display) { return display / SafeAltitudeMultiplier(); }

        internal static double AltitudeMetersToDisplay(double meters) { return meters * SafeAltitudeMultiplier(); }

        internal static double DistanceDisplayToMeters(double display) { return display / SafeDistanceMultiplier(); }

        internal static double DistanceMetersToDisplay(double meters) { return meters * SafeDistanceMultiplier(); }

        /// <summary>
        /// Parses a display altitude (invariant culture first, then the current one) and returns
        /// it in metres; empty, unparseable or non-finite text gives false.
        /// </summary>
        internal static bool TryParseDisplayAltitudeMeters(string text, out double meters)
        {
            meters = double.NaN;
            if (string.IsNullOrWhiteSpace(text)) return false;
            double display;
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out display) &&
                !double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out display))
                return false;
            if (double.IsNaN(display) || double.IsInfinity(display)) return false;
            meters = AltitudeDisplayToMeters(display);
            return true;
        }

        private static double Safe(double multiplier)
        {
            return multiplier > 0.0 && !double.IsInfinity(multiplier) ? multiplier : 1.0;
        }
    }
}
