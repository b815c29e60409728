using System;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// WGS-84 ellipsoidal geodesics by Vincenty's formulae. Angles are in degrees, bearings
    /// clockwise from north in [0, 360), distances in metres.
    /// </summary>
    public static class ActiveCompensator
    {
        private const double A = 6378137.0;
        private const double F = 1.0 / 298.257223563;
        private const double B = A * (1.0 - F);
        private const double DegToRad = Math.PI / 180.0;
        private const double RadToDeg = 180.0 / Math.PI;

        /// <summary>
        /// Distance from point 1 to point 2, with the bearing at point 1 toward point 2 (az12Deg)
        /// and the bearing at point 2 back toward point 1 (az21Deg). It returns NaN, with NaN
        /// bearings, when an input is not finite or the iteration does not converge (nearly
        /// antipodal points); callers then fall back to the sphere.
        /// </summary>
        public static double GeodesicInverseVincenty(double lat1, double lon1, double lat2, double lon2, out double az12Deg, out double az21Deg)
        {
            az12Deg = double.NaN;
            az21Deg = double.NaN;
            if (!IsFinite(lat1) || !IsFinite(lon1) || !IsFinite(lat2) || !IsFinite(lon2)) return double.NaN;
            if (Math.Abs(lat1) > 90.0 || Math.Abs(lat2) > 90.0) return double.NaN;

            double L = (lon2 - lon1) * DegToRad;
            double U1 = Math.Atan((1.0 - F) * Math.Tan(lat1 * DegToRad));
            double U2 = Math.Atan((1.0 - F) * Math.Tan(lat2 * DegToRad));
            double sinU1 = Math.Sin(U1), cosU1 = Math.Cos(U1);
            double sinU2 = Math.Sin(U2), cosU2 = Math.Cos(U2);

            double lambda = L, lambdaPrev;
            double sinLambda, cosLambda, sinSigma, cosSigma, sigma, cosSqAlpha, cos2SigmaM;
            int iter = 0;
            do
            {
                sinLambda = Math.Sin(lambda);
                cosLambda = Math.Cos(lambda);
                double t1 = cosU2 * sinLambda;
                double t2 = cosU1 * sinU2 - sinU1 * cosU2 * cosLambda;
                sinSigma = Math.Sqrt(t1 * t1 + t2 * t2);
                if (sinSigma == 0.0)
                {
                    // Coincident points.
                    az12Deg = 0.0;
                    az21Deg = 180.0;
                    return 0.0;
                }
                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                double sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
                cosSqAlpha = 1.0 - sinAlpha * sinAlpha;
                // On the equator cosSqAlpha is 0 and cos2SigmaM is taken as 0.
                cos2SigmaM = cosSqAlpha != 0.0 ? cosSigma - 2.0 * sinU1 * sinU2 / cosSqAlpha : 0.0;
                double C = F / 16.0 * cosSqAlpha * (4.0 + F * (4.0 - 3.0 * cosSqAlpha));
                lambdaPrev = lambda;
                lambda = L + (1.0 - C) * F * sinAlpha * (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1.0 + 2.0 * cos2SigmaM * cos2SigmaM)));
                if (++iter > 200) return double.NaN;
            } while (Math.Abs(lambda - lambdaPrev) > 1e-12);

            double uSq = cosSqAlpha * (A * A - B * B) / (B * B);
            double bigA = 1.0 + uSq / 16384.0 * (4096.0 + uSq * (-768.0 + uSq * (320.0 - 175.0 * uSq)));
            double bigB = uSq / 1024.0 * (256.0 + uSq * (-128.0 + uSq * (74.0 - 47.0 * uSq)));
            double deltaSigma = bigB * sinSigma * (cos2SigmaM + bigB / 4.0 * (cosSigma * (-1.0 + 2.0 * cos2SigmaM * cos2SigmaM)
                - bigB / 6.0 * cos2SigmaM * (-3.0 + 4.0 * sinSigma * sinSigma) * (-3.0 + 4.0 * cos2SigmaM * cos2SigmaM)));
            double s = B * bigA * (sigma - deltaSigma);

            double alpha1 = Math.Atan2(cosU2 * sinLambda, cosU1 * sinU2 - sinU1 * cosU2 * cosLambda);
            double alpha2 = Math.Atan2(cosU1 * sinLambda, -sinU1 * cosU2 + cosU1 * sinU2 * cosLambda);
            az12Deg = Wrap360(alpha1 * RadToDeg);
            az21Deg = Wrap360(alpha2 * RadToDeg + 180.0);
            return s;
        }

        /// <summary>
        /// The point reached from (latDeg, lonDeg) after distM metres on initial bearing
        /// bearingDeg. Longitude is returned in [-180, 180). Non-finite input gives NaN.
        /// </summary>
        public static void GeodesicDirectVincenty(double latDeg, double lonDeg, double bearingDeg, double distM, out double lat2, out double lon2)
        {
            lat2 = double.NaN;
            lon2 = double.NaN;
            if (!IsFinite(latDeg) || !IsFinite(lonDeg) || !IsFinite(bearingDeg) || !IsFinite(distM)) return;

            double alpha1 = bearingDeg * DegToRad;
            double sinAlpha1 = Math.Sin(alpha1), cosAlpha1 = Math.Cos(alpha1);
            double tanU1 = (1.0 - F) * Math.Tan(latDeg * DegToRad);
            double cosU1 = 1.0 / Math.Sqrt(1.0 + tanU1 * tanU1), sinU1 = tanU1 * cosU1;
            double sigma1 = Math.Atan2(tanU1, cosAlpha1);
            double sinAlpha = cosU1 * sinAlpha1;
            double cosSqAlpha = 1.0 - sinAlpha * sinAlpha;
            double uSq = cosSqAlpha * (A * A - B * B) / (B * B);
            double bigA = 1.0 + uSq / 16384.0 * (4096.0 + uSq * (-768.0 + uSq * (320.0 - 175.0 * uSq)));
            double bigB = uSq / 1024.0 * (256.0 + uSq * (-128.0 + uSq * (74.0 - 47.0 * uSq)));

            double sigma = distM / (B * bigA), sigmaPrev;
            double sinSigma, cosSigma, cos2SigmaM;
            int iter = 0;
            do
            {
                cos2SigmaM = Math.Cos(2.0 * sigma1 + sigma);
                sinSigma = Math.Sin(sigma);
                cosSigma = Math.Cos(sigma);
                double deltaSigma = bigB * sinSigma * (cos2SigmaM + bigB / 4.0 * (cosSigma * (-1.0 + 2.0 * cos2SigmaM * cos2SigmaM)
                    - bigB / 6.0 * cos2SigmaM * (-3.0 + 4.0 * sinSigma * sinSigma) * (-3.0 + 4.0 * cos2SigmaM * cos2SigmaM)));
                sigmaPrev = sigma;
                sigma = distM / (B * bigA) + deltaSigma;
                if (++iter > 200) return;
            } while (Math.Abs(sigma - sigmaPrev) > 1e-12);

            cos2SigmaM = Math.Cos(2.0 * sigma1 + sigma);
            sinSigma = Math.Sin(sigma);
            cosSigma = Math.Cos(sigma);
            double tmp = sinU1 * sinSigma - cosU1 * cosSigma * cosAlpha1;
            double phi2 = Math.Atan2(sinU1 * cosSigma + cosU1 * sinSigma * cosAlpha1, (1.0 - F) * Math.Sqrt(sinAlpha * sinAlpha + tmp * tmp));
            double lambda = Math.Atan2(sinSigma * sinAlpha1, cosU1 * cosSigma - sinU1 * sinSigma * cosAlpha1);
            double C = F / 16.0 * cosSqAlpha * (4.0 + F * (4.0 - 3.0 * cosSqAlpha));
            double L = lambda - (1.0 - C) * F * sinAlpha * (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1.0 + 2.0 * cos2SigmaM * cos2SigmaM)));

            lat2 = phi2 * RadToDeg;
            lon2 = lonDeg + L * RadToDeg;
            lon2 = Wrap360(lon2 + 180.0) - 180.0;
        }

        private static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        private static double Wrap360(double deg)
        {
            double x = deg % 360.0;
            if (x < 0.0) x += 360.0;
            return x;
        }
    }
}
