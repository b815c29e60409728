using System;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Rigid rotation of waypoints about a pivot on the sphere, over CommercialHighPrecisionMath.
    /// Bearings are degrees clockwise from north in [0, 360).
    /// </summary>
    internal static class WaypointRigidRotationMath
    {
        /// <summary>
        /// A rotation that brings the reference line A→B to the target bearing. The stored
        /// reference points are the binary64 coordinates A and B land on after the rotation.
        /// </summary>
        internal sealed class Solution
        {
            internal double CurrentBearingDegrees;
            internal double TargetBearingDegrees;
            internal double DeltaClockwiseDegrees;
            internal double MathematicalBearingDegrees;
            internal double MathematicalBearingErrorDegrees;
            internal bool StoredBearingDefined;
            internal double StoredBearingDegrees;
            internal double StoredBearingErrorDegrees;
            internal double StoredReferenceALatitude;
            internal double StoredReferenceALongitude;
            internal double StoredReferenceBLatitude;
            internal double StoredReferenceBLongitude;
            internal CommercialHighPrecisionMath.RigidRotationCore ExactRotation;
        }

        internal static bool TrySolveTargetBearing(
            double aLat, double aLng, double bLat, double bLng,
            double pivotLat, double pivotLng, double targetBearingDegrees,
            out Solution solution, out string rejection)
        {
            solution = null;
            rejection = string.Empty;
            if (!CommercialRigidShiftGeometry.IsValidCoordinate(aLat, aLng) || !CommercialRigidShiftGeometry.IsValidCoordinate(bLat, bLng) ||
                !CommercialRigidShiftGeometry.IsValidCoordinate(pivotLat, pivotLng))
            {
                rejection = "参考线端点或旋转基点坐标无效。";
                return false;
            }
            if (double.IsNaN(targetBearingDegrees) || double.IsInfinity(targetBearingDegrees))
            {
                rejection = "目标航向角无效。";
                return false;
            }

            double current;
            try
            {
                current = BearingDegrees(aLat, aLng, bLat, bLng);
            }
            catch (InvalidOperationException)
            {
                rejection = "参考线两端重合或对跖，无法确定当前航向。";
                return false;
            }

            CommercialHighPrecisionMath.RigidRotationSolveCore core;
            if (!CommercialHighPrecisionMath.TrySolveRigidRotationCoreForTargetBearingAnalytic(
                    aLat, aLng, bLat, bLng, pivotLat, pivotLng, targetBearingDegrees, out core) ||
                core == null || core.Rotation == null)
            {
                rejection = "绕该基点的刚体旋转无法使参考线达到目标航向。";
                return false;
            }

            var s = new Solution
            {
                CurrentBearingDegrees = current,
                TargetBearingDegrees = Normalize360(targetBearingDegrees),
                DeltaClockwiseDegrees = core.DeltaClockwiseDegrees,
                MathematicalBearingDegrees = core.AchievedBearingDegrees,
                MathematicalBearingErrorDegrees = core.AbsoluteBearingErrorDegrees,
                ExactRotation = core.Rotation
            };
            Transform(core.Rotation, aLat, aLng, out s.StoredReferenceALatitude, out s.StoredReferenceALongitude);
            Transform(core.Rotation, bLat, bLng, out s.StoredReferenceBLatitude, out s.StoredReferenceBLongitude);
            try
            {
                s.StoredBearingDegrees = BearingDegrees(s.StoredReferenceALatitude, s.StoredReferenceALongitude, s.StoredReferenceBLatitude, s.StoredReferenceBLongitude);
                s.StoredBearingDefined = true;
                s.StoredBearingErrorDegrees = BearingErrorDegrees(s.StoredBearingDegrees, s.TargetBearingDegrees);
            }
            catch (InvalidOperationException)
            {
                s.StoredBearingDefined = false;
                s.StoredBearingDegrees = double.NaN;
                s.StoredBearingErrorDegrees = double.NaN;
            }
            solution = s;
            return true;
        }

        /// <summary>
        /// Throws InvalidOperationException when the line defines no bearing (coincident or
        /// antipodal ends).
        /// </summary>
        internal static double BearingDegrees(double lat1, double lng1, double lat2, double lng2)
        {
            return CommercialHighPrecisionMath.BearingDegreesExactDouble(lat1, lng1, lat2, lng2);
        }

        /// <summary>
        /// Smallest angle between two bearings, in [0, 180].
        /// </summary>
        internal static double BearingErrorDegrees(double a, double b)
        {
            double d = Normalize360(a - b);
            return d > 180.0 ? 360.0 - d : d;
        }

        internal static double DistanceMeters(double lat1, double lng1, double lat2, double lng2)
        {
            return CommercialHighPrecisionMath.DistanceMetersExactDouble(lat1, lng1, lat2, lng2);
        }

        internal static double CentralAngleRadians(double lat1, double lng1, double lat2, double lng2)
        {
            return CommercialHighPrecisionMath.CentralAngleRadiansExactDouble(lat1, lng1, lat2, lng2);
        }

        internal static CommercialHighPrecisionMath.RigidRotationCore CreateRotation(double pivotLat, double pivotLng, double angleClockwiseDegrees)
        {
            return CommercialHighPrecisionMath.CreateRigidRotation(pivotLat, pivotLng, angleClockwiseDegrees);
        }

        internal static void Transform(CommercialHighPrecisionMath.RigidRotationCore rotation, double lat, double lng, out double newLat, out double newLng)
        {
            rotation.Transform(lat, lng, out newLat, out newLng);
        }

        private static double Normalize360(double deg)
        {
            double x = deg % 360.0;
            return x < 0.0 ? x + 360.0 : x;
        }
    }
}
