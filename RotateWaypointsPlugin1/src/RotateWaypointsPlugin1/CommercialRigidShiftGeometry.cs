/*
 * Provides spherical great-circle geometry on a sphere scaled by a mean Earth radius: coordinate
 * validation, longitude normalization, distance and bearing from cross and dot products, and local
 * east/north offsets measured as arcs from a reference point. RigidTransform pairs a base and a
 * target coordinate. It delegates point mapping and fixed-decimal text output to
 * CommercialHighPrecisionMath, and keeps its own east-north-up frames at both ends for offset
 * queries. Direct and TryDirectForMpWrite validate inputs here and hand the forward computation to
 * the same helper. Invalid latitude or longitude passed to the distance, bearing, offset, direct
 * and transform methods raises ArgumentOutOfRangeException, while the Try methods return false for
 * their other failures.
 */
using System;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Shared high-precision great-circle geometry.
    /// </summary>
    public static class CommercialRigidShiftGeometry
    {
        /// <summary>
        /// Mean radius used for arc lengths here, both as DistanceMeters' default and for the
        /// offset arcs in OffsetMetersFromFrameComponents. At this radius one degree of arc is
        /// about 111,195 m.
        /// </summary>
        public const double EarthRadiusMeters = 6371008.8;
        public const double MissionPlannerDefaultProjectionAxisMeters = 6378137.0;
        public const double CommercialToleranceMeters = 0.0001;

        /// <summary>
        /// Latitude is stored as given, while longitude passes through NormalizeLongitude in the
        /// constructor, so 190 is kept as -170. The fields stay mutable and are not checked after
        /// construction.
        /// </summary>
        public struct GeoPoint
        {
            public double Latitude;
            public double Longitude;

            public GeoPoint(double latitude, double longitude)
            {
                Latitude = latitude;
                Longitude = NormalizeLongitude(longitude);
            }
        }

        /// <summary>
        /// Cartesian vector for the sphere model. Points from ToUnit have length 1, with X toward
        /// latitude 0 longitude 0, Y toward longitude 90 and Z toward the north pole.
        /// </summary>
        private struct Vec3
        {
            public double X, Y, Z;

            public Vec3(double x, double y, double z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public double Norm()
            {
                return Math.Sqrt(X * X + Y * Y + Z * Z);
            }

            public Vec3 Normalize()
            {
                double norm = Norm();
                // The test !(norm > 0.0) also catches NaN, so a zero or non-finite length throws
                // instead of yielding NaN components.
                if (!(norm > 0.0) || Double.IsNaN(norm) || Double.IsInfinity(norm))
                {
                    throw new InvalidOperationException("Cannot normalize a zero or non-finite vector.");
                }
                return new Vec3(X / norm, Y / norm, Z / norm);
            }

            public static double Dot(Vec3 a, Vec3 b)
            {
                return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
            }

            /// <summary>
            /// For unit vectors the length of the cross product is the sine of the angle between
            /// them, which DistanceMeters and Inverse pair with the dot product.
            /// </summary>
            public static Vec3 Cross(Vec3 a, Vec3 b)
            {
                return new Vec3(
                    a.Y * b.Z - a.Z * b.Y,
                    a.Z * b.X - a.X * b.Z,
                    a.X * b.Y - a.Y * b.X
                );
            }

            public static Vec3 operator +(Vec3 a, Vec3 b)
            {
                return new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
            }

            public static Vec3 operator *(Vec3 a, double s)
            {
                return new Vec3(a.X * s, a.Y * s, a.Z * s);
            }
        }

        /// <summary>
        /// Maps points so that the base coordinate lands on the target. The mapping itself is done
        /// by the high-precision core, and the east-north-up frames at base and target serve only
        /// the offset queries. Instances come from Create, which validates both ends before
        /// returning.
        /// </summary>
        public sealed class RigidTransform
        {
            private readonly double _baseLatitude;
            private readonly double _baseLongitude;
            private readonly double _targetLatitude;
            private readonly double _targetLongitude;
            private readonly Vec3 _baseEast;
            private readonly Vec3 _baseNorth;
            private readonly Vec3 _baseUp;
            private readonly Vec3 _targetEast;
            private readonly Vec3 _targetNorth;
            private readonly Vec3 _targetUp;
            /// <summary>
            /// Built in the constructor from the normalized base and target. Transform and
            /// TryTransformForMpWrite delegate to it.
            /// </summary>
            private readonly CommercialHighPrecisionMath.RigidTransformCore _highPrecisionCore;

            /// <summary>
            /// Longitudes are normalized before the frames and the core are built, so the stored
            /// base longitude matches what Transform compares against after normalizing its input.
            /// </summary>
            private RigidTransform(double baseLat, double baseLon, double targetLat, double targetLon)
            {
                _baseLatitude = baseLat;
                _baseLongitude = NormalizeLongitude(baseLon);
                _targetLatitude = targetLat;
                _targetLongitude = NormalizeLongitude(targetLon);
                BuildEnuFrame(_baseLatitude, _baseLongitude, out _baseEast, out _baseNorth, out _baseUp);
                BuildEnuFrame(_targetLatitude, _targetLongitude, out _targetEast, out _targetNorth, out _targetUp);
                _highPrecisionCore = CommercialHighPrecisionMath.CreateRigidTransform(_baseLatitude, _baseLongitude, _targetLatitude, _targetLongitude);
            }

            /// <summary>
            /// Validates both coordinates, builds the transform, maps the base through Transform
            /// and throws InvalidOperationException, reporting the residual at G17 precision, if
            /// the result lies more than 1e-6 m from the target.
            /// </summary>
            public static RigidTransform Create(double baseLat, double baseLon, double targetLat, double targetLon)
            {
                ValidateCoordinate(baseLat, baseLon, "base");
                ValidateCoordinate(targetLat, targetLon, "target");
                RigidTransform transform = new RigidTransform(baseLat, baseLon, targetLat, targetLon);
                GeoPoint mapped = transform.Transform(baseLat, baseLon);
                double residual = DistanceMeters(mapped.Latitude, mapped.Longitude, targetLat, targetLon);
                if (residual > 1e-6)
                {
                    throw new InvalidOperationException("Graph rigid translation cannot map the base to the target. Residual(m)=" + residual.ToString("G17"));
                }
                return transform;
            }

            public GeoPoint Transform(double latitude, double longitude)
            {
                ValidateCoordinate(latitude, longitude, "point");
                // This is a bitwise comparison. When the latitude and normalized longitude are
                // exactly the stored base values, the stored target is returned without calling
                // the core. NormalizeLongitude turns -0.0 into +0.0, so longitudes 0.0 and -0.0
                // both match, but a latitude of -0.0 does not match a stored +0.0 and goes through
                // the core.
                if (BitConverter.DoubleToInt64Bits(latitude) == BitConverter.DoubleToInt64Bits(_baseLatitude)
                    && BitConverter.DoubleToInt64Bits(NormalizeLongitude(longitude)) == BitConverter.DoubleToInt64Bits(_baseLongitude))
                {
                    return new GeoPoint(_targetLatitude, _targetLongitude);
                }

                double outLat;
                double outLon;
                // The longitude is normalized before the core sees it, so inputs such as 190 and
                // -170 map identically.
                _highPrecisionCore.Transform(latitude, NormalizeLongitude(longitude), out outLat, out outLon);
                return new GeoPoint(outLat, outLon);
            }

            /// <summary>
            /// Outputs are reset before any work, so every false return leaves mappedPoint at (0,
            /// 0). An invalid input coordinate still throws rather than returning false. decimals
            /// and roundOutput go unchanged to the core, which also produces the two texts.
            /// </summary>
            public bool TryTransformForMpWrite(double latitude, double longitude, int decimals, bool roundOutput,
                out GeoPoint mappedPoint, out string latitudeText, out string longitudeText)
            {
                ValidateCoordinate(latitude, longitude, "point");
                mappedPoint = new GeoPoint(0.0, 0.0);
                latitudeText = null;
                longitudeText = null;

                double outLat;
                double outLon;
                if (!_highPrecisionCore.TryTransformFixed(latitude, NormalizeLongitude(longitude), decimals, roundOutput,
                    out outLat, out latitudeText, out outLon, out longitudeText))
                {
                    return false;
                }

                // The core's longitude is normalized and the pair is checked against the valid
                // ranges before it is accepted.
                outLon = NormalizeLongitude(outLon);
                if (!IsValidCoordinate(outLat, outLon))
                {
                    return false;
                }

                mappedPoint = new GeoPoint(outLat, outLon);
                return true;
            }

            /// <summary>
            /// Gives the same arc-based offset as GraphVectorMeters with the base as reference, but
            /// reuses the cached base frame instead of rebuilding it.
            /// </summary>
            public void SourceOffsetFromBase(double latitude, double longitude, out double eastMeters, out double northMeters)
            {
                ValidateCoordinate(latitude, longitude, "point");
                Vec3 point = ToUnit(latitude, longitude);
                OffsetMetersFromFrameComponents(Vec3.Dot(point, _baseEast), Vec3.Dot(point, _baseNorth), Vec3.Dot(point, _baseUp), out eastMeters, out northMeters);
            }

            /// <summary>
            /// Mirror of SourceOffsetFromBase, using the cached target frame as reference.
            /// </summary>
            public void TargetOffsetFromTarget(double latitude, double longitude, out double eastMeters, out double northMeters)
            {
                ValidateCoordinate(latitude, longitude, "point");
                Vec3 point = ToUnit(latitude, longitude);
                OffsetMetersFromFrameComponents(Vec3.Dot(point, _targetEast), Vec3.Dot(point, _targetNorth), Vec3.Dot(point, _targetUp), out eastMeters, out northMeters);
            }

            /// <summary>
            /// Plain difference with no wrapping, since both latitudes lie in [-90, 90].
            /// </summary>
            public double DeltaLatitude
            {
                get { return _targetLatitude - _baseLatitude; }
            }

            /// <summary>
            /// Signed shortest difference in [-180, 180]. For base 179 and target -179 the raw
            /// difference is -358, which LongitudeDeltaDegrees wraps to 2.
            /// </summary>
            public double DeltaLongitude
            {
                get { return LongitudeDeltaDegrees(_baseLongitude, _targetLongitude); }
            }

            public double BaseLatitude { get { return _baseLatitude; } }
            public double BaseLongitude { get { return _baseLongitude; } }
            public double TargetLatitude { get { return _targetLatitude; } }
            public double TargetLongitude { get { return _targetLongitude; } }
        }

        public static RigidTransform CreateRigidTransform(double baseLat, double baseLon, double targetLat, double targetLon)
        {
            return RigidTransform.Create(baseLat, baseLon, targetLat, targetLon);
        }

        /// <summary>
        /// Both ranges are inclusive, so longitudes 180 and -180 are both valid. NaN and infinities
        /// fail.
        /// </summary>
        public static bool IsValidCoordinate(double latitude, double longitude)
        {
            return IsFinite(latitude) && IsFinite(longitude) && latitude >= -90.0 && latitude <= 90.0 && longitude >= -180.0 && longitude <= 180.0;
        }

        /// <summary>
        /// Maps finite longitudes into [-180, 180] using C#'s remainder, which keeps the sign of
        /// the dividend: 190 gives -170, -190 gives 170, 540 gives 180 and -540 gives -180. NaN and
        /// infinities come back unchanged for callers to reject.
        /// </summary>
        public static double NormalizeLongitude(double longitude)
        {
            if (!IsFinite(longitude))
            {
                return longitude;
            }
            double normalized = longitude % 360.0;
            if (normalized > 180.0)
            {
                normalized -= 360.0;
            }
            if (normalized < -180.0)
            {
                normalized += 360.0;
            }
            // A result within 1e-14 of -180 that came from a positive input is reported as +180,
            // keeping the input's side of the antimeridian.
            if (Math.Abs(normalized + 180.0) < 1e-14 && longitude > 0.0)
            {
                normalized = 180.0;
            }
            // -0.0 compares equal to 0.0, so this replaces negative zero with positive zero.
            // Transform's bitwise base check depends on a single zero representation.
            if (normalized == 0.0)
            {
                normalized = 0.0;
            }
            return normalized;
        }

        /// <summary>
        /// Throws for non-finite input. Finite differences are wrapped by NormalizeLongitude, so
        /// the result is the signed eastward change within [-180, 180].
        /// </summary>
        public static double LongitudeDeltaDegrees(double fromLongitude, double toLongitude)
        {
            if (!IsFinite(fromLongitude) || !IsFinite(toLongitude))
            {
                throw new ArgumentOutOfRangeException("longitude", "Longitude must be finite.");
            }
            return NormalizeLongitude(toLongitude - fromLongitude);
        }

        /// <summary>
        /// Gives the east and north metres of the destination in the start point's local frame,
        /// measured as great-circle arc length along the direction of travel rather than as a flat
        /// projection.
        /// </summary>
        public static void GraphVectorMeters(double fromLat, double fromLon, double toLat, double toLon, out double eastMeters, out double northMeters)
        {
            OffsetMeters(fromLat, fromLon, toLat, toLon, out eastMeters, out northMeters);
        }

        /// <summary>
        /// The norm equals the arc length, because OffsetMetersFromFrameComponents scales east and
        /// north so that their combined length is that arc. It therefore agrees with DistanceMeters
        /// apart from rounding.
        /// </summary>
        public static double GraphDistanceMeters(double lat1, double lon1, double lat2, double lon2)
        {
            double eastMeters;
            double northMeters;
            GraphVectorMeters(lat1, lon1, lat2, lon2, out eastMeters, out northMeters);
            return Math.Sqrt(eastMeters * eastMeters + northMeters * northMeters);
        }

        /// <summary>
        /// Compares a leg before and after a move. Each leg is expressed in its own start point's
        /// frame, and the result is the length of the difference. A 100 m east leg that becomes 99
        /// m east and 1 m north gives sqrt(1 + 1), about 1.414 m.
        /// </summary>
        public static double GraphVectorResidualMeters(double beforeFromLat, double beforeFromLon, double beforeToLat, double beforeToLon,
            double afterFromLat, double afterFromLon, double afterToLat, double afterToLon)
        {
            double beforeEast;
            double beforeNorth;
            double afterEast;
            double afterNorth;
            GraphVectorMeters(beforeFromLat, beforeFromLon, beforeToLat, beforeToLon, out beforeEast, out beforeNorth);
            GraphVectorMeters(afterFromLat, afterFromLon, afterToLat, afterToLon, out afterEast, out afterNorth);
            double dx = afterEast - beforeEast;
            double dy = afterNorth - beforeNorth;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Atan2 of east over north gives a clockwise angle from north. For example, east 10 and
        /// north 10 gives 45. Legs shorter than 1e-12 m return 0.
        /// </summary>
        public static double GraphBearingDegrees(double fromLat, double fromLon, double toLat, double toLon)
        {
            double eastMeters;
            double northMeters;
            GraphVectorMeters(fromLat, fromLon, toLat, toLon, out eastMeters, out northMeters);
            double magnitude = Math.Sqrt(eastMeters * eastMeters + northMeters * northMeters);
            if (magnitude <= 1e-12)
            {
                return 0.0;
            }
            return NormalizeBearing(Math.Atan2(eastMeters, northMeters) * 180.0 / Math.PI);
        }

        public static double DistanceMeters(double lat1, double lon1, double lat2, double lon2)
        {
            return DistanceMeters(lat1, lon1, lat2, lon2, EarthRadiusMeters);
        }

        /// <summary>
        /// The angle between the unit vectors is taken as atan2(|a×b|, a·b), which stays accurate
        /// for very small and for nearly opposite separations. The dot product is clamped to [-1,
        /// 1] against rounding. At the default radius, 0,0 to 0,1 is an angle of π/180, about
        /// 111,195 m.
        /// </summary>
        public static double DistanceMeters(double lat1, double lon1, double lat2, double lon2, double radiusMeters)
        {
            ValidateCoordinate(lat1, lon1, "point 1");
            ValidateCoordinate(lat2, lon2, "point 2");
            if (!IsFinite(radiusMeters) || !(radiusMeters > 0.0))
            {
                throw new ArgumentOutOfRangeException("radiusMeters");
            }

            Vec3 a = ToUnit(lat1, lon1);
            Vec3 b = ToUnit(lat2, lon2);
            Vec3 cross = Vec3.Cross(a, b);
            double sine = cross.Norm();
            double cosine = Clamp(Vec3.Dot(a, b), -1.0, 1.0);
            return radiusMeters * Math.Atan2(sine, cosine);
        }

        /// <summary>
        /// Distance uses the default radius. The reverse bearing is the heading at point 2 back
        /// toward point 1, not the forward bearing plus 180. For 0,0 to 0,1 the two bearings are 90
        /// and 270.
        /// </summary>
        public static void Inverse(double lat1, double lon1, double lat2, double lon2,
            out double distanceMeters, out double initialBearingDeg, out double reverseBearingDeg)
        {
            ValidateCoordinate(lat1, lon1, "point 1");
            ValidateCoordinate(lat2, lon2, "point 2");
            Vec3 a = ToUnit(lat1, lon1);
            Vec3 b = ToUnit(lat2, lon2);
            Vec3 cross = Vec3.Cross(a, b);
            double sine = cross.Norm();
            double cosine = Clamp(Vec3.Dot(a, b), -1.0, 1.0);
            distanceMeters = EarthRadiusMeters * Math.Atan2(sine, cosine);

            initialBearingDeg = BearingAtPoint(a, b, lat1, lon1);
            reverseBearingDeg = BearingAtPoint(b, a, lat2, lon2);
        }

        /// <summary>
        /// Throws for an invalid start, a non-finite bearing, or a negative or non-finite distance.
        /// Zero distance returns the start point without calling CommercialHighPrecisionMath, with
        /// its longitude normalized by GeoPoint.
        /// </summary>
        public static GeoPoint Direct(double startLat, double startLon, double bearingFromNorthCwDeg, double distanceMeters)
        {
            ValidateCoordinate(startLat, startLon, "start");
            if (!IsFinite(bearingFromNorthCwDeg))
            {
                throw new ArgumentOutOfRangeException("bearingFromNorthCwDeg");
            }
            if (!IsFinite(distanceMeters) || distanceMeters < 0.0)
            {
                throw new ArgumentOutOfRangeException("distanceMeters");
            }
            if (distanceMeters == 0.0)
            {
                return new GeoPoint(startLat, startLon);
            }

            double lat2;
            double lon2;
            CommercialHighPrecisionMath.Direct(startLat, NormalizeLongitude(startLon), bearingFromNorthCwDeg, distanceMeters, out lat2, out lon2);
            return new GeoPoint(lat2, lon2);
        }

        /// <summary>
        /// Runs the same checks as the four-argument overload, plus a positive finite
        /// projectionAxisMeters that is passed through to the helper.
        /// </summary>
        public static GeoPoint Direct(double startLat, double startLon, double bearingFromNorthCwDeg, double distanceMeters, double projectionAxisMeters)
        {
            ValidateCoordinate(startLat, startLon, "start");
            if (!IsFinite(bearingFromNorthCwDeg))
            {
                throw new ArgumentOutOfRangeException("bearingFromNorthCwDeg");
            }
            if (!IsFinite(distanceMeters) || distanceMeters < 0.0)
            {
                throw new ArgumentOutOfRangeException("distanceMeters");
            }
            if (!IsFinite(projectionAxisMeters) || !(projectionAxisMeters > 0.0))
            {
                throw new ArgumentOutOfRangeException("projectionAxisMeters");
            }
            if (distanceMeters == 0.0)
            {
                return new GeoPoint(startLat, startLon);
            }

            double lat2;
            double lon2;
            CommercialHighPrecisionMath.Direct(startLat, NormalizeLongitude(startLon), bearingFromNorthCwDeg, distanceMeters, projectionAxisMeters, out lat2, out lon2);
            return new GeoPoint(lat2, lon2);
        }

        /// <summary>
        /// Reports a bad bearing, distance or axis as false instead of throwing, and unlike Direct
        /// it treats zero distance as a failure. An invalid start point still throws. target is
        /// assigned only on success, so every false return leaves it at (0, 0).
        /// </summary>
        public static bool TryDirectForMpWrite(
            double startLat,
            double startLon,
            double bearingFromNorthCwDeg,
            double distanceMeters,
            double projectionAxisMeters,
            int decimals,
            bool roundOutput,
            out GeoPoint target,
            out string latitudeText,
            out string longitudeText)
        {
            target = new GeoPoint(0.0, 0.0);
            latitudeText = null;
            longitudeText = null;

            ValidateCoordinate(startLat, startLon, "start");
            if (!IsFinite(bearingFromNorthCwDeg) || !IsFinite(distanceMeters) || !(distanceMeters > 0.0) ||
                !IsFinite(projectionAxisMeters) || !(projectionAxisMeters > 0.0))
            {
                return false;
            }

            double lat2;
            double lon2;
            if (!CommercialHighPrecisionMath.TryDirectFixed(startLat, NormalizeLongitude(startLon), bearingFromNorthCwDeg, distanceMeters, projectionAxisMeters, decimals, roundOutput,
                out lat2, out latitudeText, out lon2, out longitudeText))
            {
                return false;
            }

            // As in TryTransformForMpWrite, the helper's longitude is normalized and validated
            // before it is accepted.
            lon2 = NormalizeLongitude(lon2);
            if (!IsValidCoordinate(lat2, lon2))
            {
                return false;
            }

            target = new GeoPoint(lat2, lon2);
            return true;
        }

        /// <summary>
        /// In this overload bearing and distance arrive as strings and are handed to the helper as
        /// text. Only null, empty or whitespace text is rejected locally. Any exception from the
        /// helper becomes a false return with both texts cleared.
        /// </summary>
        public static bool TryDirectForMpWrite(
            double startLat,
            double startLon,
            string bearingFromNorthCwDegText,
            string distanceMetersText,
            double projectionAxisMeters,
            int decimals,
            bool roundOutput,
            out GeoPoint target,
            out string latitudeText,
            out string longitudeText)
        {
            target = new GeoPoint(0.0, 0.0);
            latitudeText = null;
            longitudeText = null;

            ValidateCoordinate(startLat, startLon, "start");
            if (string.IsNullOrWhiteSpace(bearingFromNorthCwDegText) ||
                string.IsNullOrWhiteSpace(distanceMetersText) ||
                !IsFinite(projectionAxisMeters) || !(projectionAxisMeters > 0.0))
            {
                return false;
            }

            double lat2;
            double lon2;
            try
            {
                if (!CommercialHighPrecisionMath.TryDirectFixed(startLat, NormalizeLongitude(startLon),
                    bearingFromNorthCwDegText, distanceMetersText, projectionAxisMeters, decimals, roundOutput,
                    out lat2, out latitudeText, out lon2, out longitudeText))
                {
                    return false;
                }
            }
            catch
            {
                latitudeText = null;
                longitudeText = null;
                return false;
            }

            lon2 = NormalizeLongitude(lon2);
            if (!IsValidCoordinate(lat2, lon2))
            {
                return false;
            }

            target = new GeoPoint(lat2, lon2);
            return true;
        }

        /// <summary>
        /// The point's angular distance from the frame's up axis is atan2(horizontal, up), scaled
        /// by the Earth radius. That arc is split into east and north in proportion to the
        /// horizontal components. A point 90 degrees due east (e=1, n=0, u=0) gives about
        /// 10,007,557 m east and 0 north. Non-finite components count as 0.
        /// </summary>
        private static void OffsetMetersFromFrameComponents(double eastComponent, double northComponent, double upComponent,
            out double eastMeters, out double northMeters)
        {
            double e = IsFinite(eastComponent) ? eastComponent : 0.0;
            double n = IsFinite(northComponent) ? northComponent : 0.0;
            double u = Clamp(upComponent, -1.0, 1.0);
            double horizontal = Math.Sqrt(e * e + n * n);
            double angle = EarthRadiusMeters * Math.Atan2(horizontal, u);
            // For coincident points, zeros are returned before any division by a zero horizontal
            // length.
            if (angle <= 1e-12)
            {
                eastMeters = 0.0;
                northMeters = 0.0;
                return;
            }
            // Near the antipode the direction is undefined, so the whole arc, up to about
            // 20,015,114 m, is reported as north.
            if (horizontal <= 1e-6 && u < 0.0)
            {
                eastMeters = 0.0;
                northMeters = angle;
                return;
            }
            double scale = angle / horizontal;
            eastMeters = e * scale;
            northMeters = n * scale;
        }

        /// <summary>
        /// Re-normalizes the point so that rounding in its length does not skew the dot products.
        /// </summary>
        private static void OffsetMetersFromFrame(Vec3 referenceUp, Vec3 referenceEast, Vec3 referenceNorth, Vec3 pointUnit,
            out double eastMeters, out double northMeters)
        {
            Vec3 point = pointUnit.Normalize();
            OffsetMetersFromFrameComponents(Vec3.Dot(point, referenceEast), Vec3.Dot(point, referenceNorth), Vec3.Dot(point, referenceUp), out eastMeters, out northMeters);
        }

        /// <summary>
        /// Builds a fresh frame at the reference on every call. RigidTransform avoids this by
        /// caching its two frames.
        /// </summary>
        private static void OffsetMeters(double referenceLat, double referenceLon, double pointLat, double pointLon,
            out double eastMeters, out double northMeters)
        {
            ValidateCoordinate(referenceLat, referenceLon, "reference");
            ValidateCoordinate(pointLat, pointLon, "point");
            Vec3 east;
            Vec3 north;
            Vec3 up;
            BuildEnuFrame(referenceLat, referenceLon, out east, out north, out up);
            OffsetMetersFromFrame(up, east, north, ToUnit(pointLat, pointLon), out eastMeters, out northMeters);
        }

        /// <summary>
        /// Inverse of the offset mapping: it turns east/north metres into a bearing and a distance
        /// and walks them with Direct from the reference. Offsets under 1e-12 m return the
        /// reference itself.
        /// </summary>
        private static GeoPoint PointFromOffset(double referenceLat, double referenceLon, double eastMeters, double northMeters)
        {
            ValidateCoordinate(referenceLat, referenceLon, "reference");
            if (!IsFinite(eastMeters) || !IsFinite(northMeters))
            {
                throw new ArgumentOutOfRangeException("offset", "Graph offset must be finite.");
            }
            double distance = Math.Sqrt(eastMeters * eastMeters + northMeters * northMeters);
            if (distance <= 1e-12)
            {
                return new GeoPoint(referenceLat, referenceLon);
            }
            double bearing = NormalizeBearing(Math.Atan2(eastMeters, northMeters) * 180.0 / Math.PI);
            return Direct(referenceLat, referenceLon, bearing, distance);
        }

        /// <summary>
        /// Removing the component of to along from leaves the great circle's tangent direction at
        /// from, and its east and north projections give the bearing. Identical or opposite points
        /// leave no tangent and return 0. The frame must be built at the coordinates of from.
        /// </summary>
        private static double BearingAtPoint(Vec3 from, Vec3 to, double fromLat, double fromLon)
        {
            Vec3 east;
            Vec3 north;
            Vec3 up;
            BuildEnuFrame(fromLat, fromLon, out east, out north, out up);
            double projection = Vec3.Dot(from, to);
            Vec3 tangent = new Vec3(to.X - projection * from.X, to.Y - projection * from.Y, to.Z - projection * from.Z);
            if (!(tangent.Norm() > 1e-30))
            {
                return 0.0;
            }
            tangent = tangent.Normalize();
            double eastComponent = Vec3.Dot(tangent, east);
            double northComponent = Vec3.Dot(tangent, north);
            return NormalizeBearing(Math.Atan2(eastComponent, northComponent) * 180.0 / Math.PI);
        }

        /// <summary>
        /// Builds east, north and up unit vectors at a point on the sphere, in the same axes as
        /// ToUnit. East depends only on longitude, so the frame stays defined at the poles, where
        /// its orientation follows the longitude given.
        /// </summary>
        private static void BuildEnuFrame(double latitude, double longitude,
            out Vec3 east, out Vec3 north, out Vec3 up)
        {
            double latRad = latitude * Math.PI / 180.0;
            double lonRad = longitude * Math.PI / 180.0;
            double sinLat = Math.Sin(latRad);
            double cosLat = Math.Cos(latRad);
            double sinLon = Math.Sin(lonRad);
            double cosLon = Math.Cos(lonRad);

            east = new Vec3(-sinLon, cosLon, 0.0).Normalize();
            north = new Vec3(-sinLat * cosLon, -sinLat * sinLon, cosLat).Normalize();
            up = new Vec3(cosLat * cosLon, cosLat * sinLon, sinLat).Normalize();
        }

        /// <summary>
        /// The model is spherical, not ellipsoidal: latitude is placed directly on a sphere.
        /// </summary>
        private static Vec3 ToUnit(double latitude, double longitude)
        {
            double latRad = latitude * Math.PI / 180.0;
            double lonRad = longitude * Math.PI / 180.0;
            double cosLat = Math.Cos(latRad);
            return new Vec3(
                cosLat * Math.Cos(lonRad),
                cosLat * Math.Sin(lonRad),
                Math.Sin(latRad)
            );
        }

        /// <summary>
        /// Inverse of ToUnit. At a pole, where the horizontal length is below 1e-30, longitude is
        /// undefined and set to 0.
        /// </summary>
        private static GeoPoint FromUnit(Vec3 unit)
        {
            Vec3 n = unit.Normalize();
            double horizontal = Math.Sqrt(n.X * n.X + n.Y * n.Y);
            double latitude = Math.Atan2(n.Z, horizontal) * 180.0 / Math.PI;
            double longitude = horizontal > 1e-30 ? Math.Atan2(n.Y, n.X) * 180.0 / Math.PI : 0.0;
            return new GeoPoint(latitude, longitude);
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException naming the parameter, with both values printed at G17
        /// precision.
        /// </summary>
        private static void ValidateCoordinate(double latitude, double longitude, string name)
        {
            if (!IsValidCoordinate(latitude, longitude))
            {
                throw new ArgumentOutOfRangeException(name, "Invalid latitude/longitude: " + latitude.ToString("G17") + ", " + longitude.ToString("G17"));
            }
        }

        /// <summary>
        /// The result lies in [0, 360). For example, -90 becomes 270 and 450 becomes 90.
        /// </summary>
        private static double NormalizeBearing(double bearing)
        {
            double result = bearing % 360.0;
            if (result < 0.0)
            {
                result += 360.0;
            }
            return result;
        }

        private static bool IsFinite(double value)
        {
            return !Double.IsNaN(value) && !Double.IsInfinity(value);
        }

        /// <summary>
        /// A NaN value fails both comparisons and comes back unchanged.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }
    }
}
