/*
 * Holds fixed defaults, segment and command names, and validity checks for heights, near-point
 * distance and landing tags, with no dependency on UI types.
 */
using System;

namespace RotateWaypointsPlugin1
{
    /// <summary>Pure, framework-neutral business constants and invariants.</summary>
    public static class TakeoffLandingBusinessRules
    {
        public const double DefaultTakeoffHeightMeters = 40.0;
        public const double DefaultLandingHeightMeters = 50.0;
        public const double DefaultLandingNearPointDistanceMeters = 200.0;
        public const string AutoTakeoffSegment = "AUTO_TAKEOFF";
        public const string AutoLandingSegment = "AUTO_LANDING";
        public const string GeneratedWaypointCommand = "WAYPOINT";
        public const bool KeepOrdinaryLandingApproachAtTaskAltitude = true;

        public static bool IsValidHeight(double meters)
        {
            // Accepts 0 through 10000 m inclusive; NaN, infinities and negatives are rejected.
            return !double.IsNaN(meters) && !double.IsInfinity(meters) && meters >= 0.0 && meters <= 10000.0;
        }

        public static bool IsValidNearPointDistance(double meters)
        {
            // Unlike a height, 0 is rejected; the range is strictly above 0 up to 100000 m.
            return !double.IsNaN(meters) && !double.IsInfinity(meters) && meters > 0.0 && meters <= 100000.0;
        }

        public static bool IsLandingTerminalTag(string tag)
        {
            return string.Equals(tag, "Land_VTOL", StringComparison.Ordinal) ||
                   string.Equals(tag, "Land_Home", StringComparison.Ordinal);
        }

        /// <summary>
        /// Case-sensitive; for example "Land_Home" and "land_x" return false, and null or empty
        /// returns false.
        /// </summary>
        public static bool IsOrdinaryLandingApproachTag(string tag)
        {
            return !string.IsNullOrEmpty(tag) &&
                   tag.StartsWith("Land_", StringComparison.Ordinal) &&
                   !IsLandingTerminalTag(tag);
        }
    }
}
