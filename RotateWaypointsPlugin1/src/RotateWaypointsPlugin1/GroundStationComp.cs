using System;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Closed-loop write of a point given by start, bearing and distance: the point is written,
    /// read back, and the written coordinate corrected until the read-back lies within 2 cm of the
    /// geodesic target.
    /// </summary>
    internal static class GroundStationComp
    {
        private const double ToleranceMeters = 0.02;
        private const int MaxWrites = 5;

        /// <summary>
        /// Returns true when the read-back converged to 2 cm or less. A refused write or an
        /// unreadable point throws, since nothing can be measured then.
        /// </summary>
        internal static bool ClosedLoopInsert(double startLat, double startLon, double bearingDeg, double distM,
                                              Func<(double, double), bool> write,
                                              Func<(double Lat, double Lng)> read,
                                              out (double Lat, double Lng) final,
                                              out double errAbs)
        {
            var target = CommercialRigidShiftGeometry.Direct(startLat, startLon, bearingDeg, distM);
            double lat = target.Latitude, lng = target.Longitude;
            final = (double.NaN, double.NaN);
            errAbs = double.NaN;
            for (int i = 0; i < MaxWrites; i++)
            {
                if (!write((lat, lng)))
                    throw new InvalidOperationException("起飞点写入失败。");
                final = read();
                if (double.IsNaN(final.Lat) || double.IsNaN(final.Lng))
                    throw new InvalidOperationException("写入后无法读回起飞点。");
                errAbs = CommercialRigidShiftGeometry.DistanceMeters(final.Lat, final.Lng, target.Latitude, target.Longitude);
                if (errAbs <= ToleranceMeters) return true;
                lat += target.Latitude - final.Lat;
                lng += target.Longitude - final.Lng;
            }
            return false;
        }
    }
}
