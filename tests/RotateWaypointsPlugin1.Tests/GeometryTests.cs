using System;
using System.Globalization;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    public class GeometryTests
    {
        [Fact]
        public void VincentyDirectThenInverseGivesTheStartBearingAndDistance()
        {
            ActiveCompensator.GeodesicDirectVincenty(30.0, 120.0, 37.5, 25000.0, out double lat2, out double lon2);
            double d = ActiveCompensator.GeodesicInverseVincenty(30.0, 120.0, lat2, lon2, out double az12, out double az21);
            Assert.Equal(25000.0, d, 6);
            Assert.Equal(37.5, az12, 8);
            Assert.InRange(az21, 180.0, 240.0);
        }

        [Fact]
        public void VincentyInverseMatchesFlindersPeakToBuninyong()
        {
            // Vincenty's (1975) worked example on the ellipsoid: 54 972.271 m, initial bearing
            // 306°52'05.37".
            double lat1 = -(37 + 57 / 60.0 + 3.72030 / 3600.0), lon1 = 144 + 25 / 60.0 + 29.52440 / 3600.0;
            double lat2 = -(37 + 39 / 60.0 + 10.15610 / 3600.0), lon2 = 143 + 55 / 60.0 + 35.38390 / 3600.0;
            double d = ActiveCompensator.GeodesicInverseVincenty(lat1, lon1, lat2, lon2, out double az12, out _);
            Assert.Equal(54972.271, d, 3);
            Assert.Equal(306 + 52 / 60.0 + 5.37 / 3600.0, az12, 5);
        }

        [Fact]
        public void VincentyFailureIsNaNAndTheSphereTakesOver()
        {
            // Nearly antipodal points: the iteration does not converge.
            double d = ActiveCompensator.GeodesicInverseVincenty(0.0, 0.0, 0.5, 179.7, out _, out _);
            Assert.True(double.IsNaN(d));
            double s = Geo3DSphere.SphericalInverse3D(0.0, 0.0, 0.0, 90.0, out double az12, out double az21);
            Assert.Equal(6371008.8 * Math.PI / 2.0, s, 3);
            Assert.Equal(90.0, az12, 9);
            Assert.Equal(270.0, az21, 9);
        }

        [Fact]
        public void RigidRotationReachesTheTargetBearingAndKeepsDistances()
        {
            double aLat = 30.0, aLng = 120.0, bLat = 30.01, bLng = 120.02, cLat = 29.99, cLng = 120.015;
            Assert.True(WaypointRigidRotationMath.TrySolveTargetBearing(aLat, aLng, bLat, bLng, aLat, aLng, 200.0,
                out WaypointRigidRotationMath.Solution s, out string rejection), rejection);
            Assert.Equal(200.0, s.TargetBearingDegrees);
            Assert.True(s.MathematicalBearingErrorDegrees <= 5e-13);

            WaypointRigidRotationMath.Transform(s.ExactRotation, bLat, bLng, out double b2Lat, out double b2Lng);
            WaypointRigidRotationMath.Transform(s.ExactRotation, cLat, cLng, out double c2Lat, out double c2Lng);
            Assert.Equal(s.StoredReferenceBLatitude, b2Lat);
            Assert.True(WaypointRigidRotationMath.BearingErrorDegrees(
                WaypointRigidRotationMath.BearingDegrees(s.StoredReferenceALatitude, s.StoredReferenceALongitude, b2Lat, b2Lng), 200.0) < 1e-9);
            Assert.Equal(WaypointRigidRotationMath.DistanceMeters(bLat, bLng, cLat, cLng),
                WaypointRigidRotationMath.DistanceMeters(b2Lat, b2Lng, c2Lat, c2Lng), 4);
            Assert.Equal(WaypointRigidRotationMath.DistanceMeters(aLat, aLng, cLat, cLng),
                WaypointRigidRotationMath.DistanceMeters(s.StoredReferenceALatitude, s.StoredReferenceALongitude, c2Lat, c2Lng), 4);

            // A reference line with both ends on one point has no bearing to rotate.
            Assert.False(WaypointRigidRotationMath.TrySolveTargetBearing(aLat, aLng, aLat, aLng, aLat, aLng, 10.0, out _, out rejection));
            Assert.False(string.IsNullOrEmpty(rejection));
        }

        [Fact]
        public void DecimalAndDmsRoundTripAndAMalformedCoordinateIsRefused()
        {
            Assert.True(CoordinateConversionService.TryConvertDecimalCoordinateToDmsText("纬度", true, "-30.5125", 10, false,
                out string deg, out string min, out string sec, out string error), error);
            Assert.True(CoordinateConversionService.TryConvertDmsCoordinateToDecimalText("纬度", true, deg, min, sec, 10, false,
                out string text, out error), error);
            Assert.Equal(-30.5125m, decimal.Parse(text, CultureInfo.InvariantCulture));

            Assert.False(CoordinateConversionService.TryConvertDecimalCoordinateToDmsText("纬度", true, "30.5x", 10, false,
                out deg, out min, out sec, out error));
            Assert.Null(deg);
            Assert.Contains("格式不正确", error);
        }
    }
}
