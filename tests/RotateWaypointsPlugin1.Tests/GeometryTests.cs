using System;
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
    }
}
