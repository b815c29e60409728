using System;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Spherical fallback for the Vincenty solver: unit vectors on the mean-radius sphere.
    /// </summary>
    public static class Geo3DSphere
    {
        /// <summary>
        /// Great-circle distance in metres, with the bearing at point 1 toward point 2 (az12Deg)
        /// and at point 2 back toward point 1 (az21Deg), in degrees clockwise from north. An
        /// invalid coordinate gives NaN.
        /// </summary>
        public static double SphericalInverse3D(double lat1, double lon1, double lat2, double lon2, out double az12Deg, out double az21Deg)
        {
            az12Deg = double.NaN;
            az21Deg = double.NaN;
            if (!CommercialRigidShiftGeometry.IsValidCoordinate(lat1, lon1) || !CommercialRigidShiftGeometry.IsValidCoordinate(lat2, lon2)) return double.NaN;
            double d;
            CommercialRigidShiftGeometry.Inverse(lat1, lon1, lat2, lon2, out d, out az12Deg, out az21Deg);
            return d;
        }
    }
}
