/*
 * Performs spherical and WGS84 geodesy in 512-bit binary fixed point held in BigInteger. Double or
 * decimal-text inputs are converted in exactly, and results are rounded back to double or to
 * fixed-decimal text. Points become unit vectors through ToUnit, and bearings, central angles,
 * direct-problem destinations, frame-to-frame transforms and pivot rotations are all built from
 * vector algebra and the series-based SinCos and Atan2 defined here. The analytic solver turns
 * "which clockwise rotation about the pivot gives the reference pair a target bearing" into one
 * harmonic equation, then checks each candidate by rotating the pair and measuring the bearing.
 * RigidTransformCore and RigidRotationCore compute their frames or rotation terms once and can
 * then map many points.
 */
using System;
using System.Globalization;
using System.Numerics;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Holds no mutable state: every static field is a value fixed at type initialization, and the
    /// methods work only on their arguments and those constants.
    /// </summary>
    internal static class CommercialHighPrecisionMath
    {
        // Fixed-point values with 512 fractional bits. All arithmetic below uses
        // BigInteger and no platform floating-point transcendental functions.
        private const int FractionBits = 512;
        /// <summary>
        /// Upper bound on terms in the SinCos and Atan series loops. Both loops exit earlier once
        /// their terms round to a zero raw value, so the cap only limits work.
        /// </summary>
        private const int MaxSeriesIterations = 640;

        /// <summary>
        /// Static readonly fields are initialized in textual order, so each must stay below the
        /// fields it uses. For example, TwoPi, HalfPi and the degree factors need Pi, and Wgs84E2
        /// needs Wgs84F. A field moved above its inputs would be built from a zero Real.
        /// </summary>
        private static readonly Real Zero = new Real(BigInteger.Zero);
        /// <summary>
        /// Raw 2^512 stands for 1.0, since a Real's value is Raw / 2^FractionBits.
        /// </summary>
        private static readonly Real One = new Real(BigInteger.One << FractionBits);
        private static readonly Real Two = FromInt32(2);
        /// <summary>
        /// Pi is parsed from decimal text and rounded half-even to the nearest raw value, so no
        /// floating-point constant enters the angle constants derived from it.
        /// </summary>
        private static readonly Real Pi = ParseDecimalExact(
            "3.1415926535897932384626433832795028841971693993751058209749445923078164062862089986280348253421170679821480865132823066470938446095505822317253594081284811174502841027019385");
        private static readonly Real TwoPi = Pi * Two;
        private static readonly Real HalfPi = Pi / Two;
        private static readonly Real QuarterPi = Pi / FromInt32(4);
        /// <summary>
        /// Multiplying degrees by this factor gives radians. RadiansToDegrees is its own quotient
        /// of an exact integer by Pi, not the reciprocal of this factor.
        /// </summary>
        private static readonly Real DegreesToRadians = Pi / FromInt32(180);
        private static readonly Real RadiansToDegrees = FromInt32(180) / Pi;
        /// <summary>
        /// Sphere radius in meters, used by the plain Direct overload and
        /// DistanceMetersExactDouble. The projection-axis overloads pass their own radius instead.
        /// </summary>
        private static readonly Real EarthRadius = ParseDecimalExact("6371008.8");
        /// <summary>
        /// Equals tan(pi/8), the threshold in Atan's argument reduction. Arguments above it are
        /// shifted by pi/4, so the series runs on a value of magnitude at most about 0.414.
        /// </summary>
        private static readonly Real SqrtTwoMinusOne = Sqrt(Two) - One;

        /// <summary>
        /// The WGS84 semi-major axis in meters and the flattening, used only by
        /// TryLocalEnuWgs84Fixed.
        /// </summary>
        private static readonly Real Wgs84A = ParseDecimalExact("6378137");
        private static readonly Real Wgs84F = ParseDecimalExact("0.0033528106647474807198455286185205559557326361780097639825890");
        /// <summary>
        /// First eccentricity squared, e^2 = f(2 - f).
        /// </summary>
        private static readonly Real Wgs84E2 = Wgs84F * (Two - Wgs84F);

        /// <summary>
        /// The returned transform carries the source point onto the target point and the source
        /// north direction onto the target north direction.
        /// </summary>
        internal static RigidTransformCore CreateRigidTransform(
            double sourceLatitude,
            double sourceLongitude,
            double targetLatitude,
            double targetLongitude)
        {
            return new RigidTransformCore(sourceLatitude, sourceLongitude, targetLatitude, targetLongitude);
        }

        internal static RigidRotationCore CreateRigidRotation(
            double pivotLatitude,
            double pivotLongitude,
            double angleClockwiseDegrees)
        {
            return new RigidRotationCore(pivotLatitude, pivotLongitude, angleClockwiseDegrees);
        }

        /// <summary>
        /// BuildRigidRotationSolveCore uses this overload, so the solved angle reaches SinCos at
        /// full precision instead of going through a double.
        /// </summary>
        internal static RigidRotationCore CreateRigidRotation(
            double pivotLatitude,
            double pivotLongitude,
            Real angleClockwiseDegrees)
        {
            return new RigidRotationCore(pivotLatitude, pivotLongitude, angleClockwiseDegrees);
        }

        /// <summary>
        /// Finds a clockwise rotation delta about the pivot after which the initial great-circle
        /// bearing from A to B equals the target. It returns false when A and B define no baseline
        /// direction, when the equation has no real root, or when no root passes verification. On
        /// success, solution holds the chosen delta and the bearing it achieves.
        /// </summary>
        internal static bool TrySolveRigidRotationCoreForTargetBearingAnalytic(
            double refALatitude,
            double refALongitude,
            double refBLatitude,
            double refBLongitude,
            double pivotLatitude,
            double pivotLongitude,
            double targetBearingDegrees,
            out RigidRotationSolveCore solution)
        {
            // Cleared first so that every false return leaves solution null.
            solution = null;
            Vector refAUnit = Normalize(ToUnit(FromDoubleExact(refALatitude), FromDoubleExact(refALongitude)));
            Vector refBUnit = Normalize(ToUnit(FromDoubleExact(refBLatitude), FromDoubleExact(refBLongitude)));
            Vector pivotUnit = Normalize(ToUnit(FromDoubleExact(pivotLatitude), FromDoubleExact(pivotLongitude)));
            Real targetBearing = NormalizeBearingDegrees(FromDoubleExact(targetBearingDegrees));

            // After rotating the baseline tangent and its side vector about the
            // pivot by delta, the target-bearing condition becomes a single
            // harmonic u*cos(delta) + v*sin(delta) + c = 0 with zero, one or two
            // real roots. Each candidate root is then verified exactly.
            Real cosB = Dot(refAUnit, refBUnit);
            // This is the part of B perpendicular to A, which is the initial great-circle
            // direction from A toward B in A's tangent plane. Its length is the sine of the
            // central angle between A and B.
            Vector baselineTangent = refBUnit - refAUnit * cosB;
            Real tangentNorm = Sqrt(Dot(baselineTangent, baselineTangent));
            Real zeroBaselineToleranceRadians = ParseDecimalExact("0.000000000000000000000000000001");
            // Coincident or antipodal A and B leave the tangent near zero, so the baseline has no
            // bearing and there is nothing to solve.
            if (tangentNorm <= zeroBaselineToleranceRadians)
            {
                return false;
            }
            baselineTangent = new Vector(
                baselineTangent.X / tangentNorm,
                baselineTangent.Y / tangentNorm,
                baselineTangent.Z / tangentNorm);
            // sideUnit = A x t lies in A's tangent plane, 90 degrees from t. If t has bearing
            // beta, then t's z component is cos(beta)*cos(latA) and sideUnit's is
            // sin(beta)*cos(latA), both sharing the same non-negative factor.
            Vector sideUnit = Normalize(Cross(refAUnit, baselineTangent));
            Real targetBearingRadians;
            Real targetSin;
            Real targetCos;
            targetBearingRadians = targetBearing * DegreesToRadians;
            SinCos(targetBearingRadians, out targetSin, out targetCos);

            Real aCos;
            Real aSin;
            Real aCons;
            // Each triple gives the rotated vector's z component as cosCoef*cos(theta) +
            // sinCoef*sin(theta) + constCoef, where theta is the counterclockwise angle about the
            // pivot axis.
            ProjectionOnNorthAxisAfterRotationCoefficients(baselineTangent, pivotUnit, out aCos, out aSin, out aCons);

            Real bCos;
            Real bSin;
            Real bCons;
            ProjectionOnNorthAxisAfterRotationCoefficients(sideUnit, pivotUnit, out bCos, out bSin, out bCons);

            // u, v and c are the coefficients of sideZ*cos(target) - tangentZ*sin(target). That
            // expression is proportional to sin(achieved - target), so it vanishes at the target
            // bearing and also at target + 180. This is why each root is verified afterwards.
            Real u = bCos * targetCos - aCos * targetSin;
            Real v = bSin * targetCos - aSin * targetSin;
            Real c = bCons * targetCos - aCons * targetSin;
            // Writing u*cos(theta) + v*sin(theta) as amplitude*cos(theta - phase) reduces the
            // equation to cos(theta - phase) = -c / amplitude.
            Real amplitude = Sqrt(u * u + v * v);
            // rootEpsilon absorbs rounding in the harmonic coefficients. rootToleranceDegrees,
            // which is 5e-13 degrees, is the largest bearing error that a verified root may leave.
            Real rootEpsilon = ParseDecimalExact("0.00000000000000000000000000000000000000000000000001");
            Real rootToleranceDegrees = ParseDecimalExact("0.0000000000005");
            if (amplitude <= rootEpsilon)
            {
                // Degenerate harmonic: accept the identity rotation only if it
                // already meets the target bearing.
                Real identityAchieved;
                Real identityError;
                EvaluateRigidRotationBearingError(
                    refAUnit,
                    refBUnit,
                    pivotUnit,
                    targetBearing,
                    Zero,
                    out identityAchieved,
                    out identityError);
                if (Abs(identityError) > rootToleranceDegrees)
                {
                    return false;
                }
                solution = BuildRigidRotationSolveCore(
                    pivotLatitude,
                    pivotLongitude,
                    Zero,
                    identityAchieved,
                    identityError);
                return true;
            }

            // A value outside [-1, 1] by at most rootEpsilon is treated as rounding and clamped. A
            // value farther out means the harmonic never reaches -c, so no rotation meets the
            // target.
            Real cosArgument = -c / amplitude;
            if (cosArgument > One)
            {
                if (cosArgument - One > rootEpsilon) return false;
                cosArgument = One;
            }
            else if (cosArgument < -One)
            {
                if (-One - cosArgument > rootEpsilon) return false;
                cosArgument = -One;
            }
            // This is the squared sine of the offset angle. Tiny negative values from rounding are
            // clamped to zero for the same reason as above.
            Real sinArgumentSquared = One - cosArgument * cosArgument;
            if (sinArgumentSquared < Zero)
            {
                if (-sinArgumentSquared > rootEpsilon) return false;
                sinArgumentSquared = Zero;
            }

            // The offset is acos(cosArgument), computed as atan2(sqrt(1 - x^2), x), so the roots
            // are theta = phase +/- offset. The offset lies in [0, pi], and when it is 0 the two
            // candidates coincide.
            Real phase = Atan2(v, u);
            Real offset = Atan2(Sqrt(sinArgumentSquared), cosArgument);
            // Theta is counterclockwise radians about the pivot, while delta is clockwise degrees,
            // hence the negation and unit conversion. Example: phase 0.5 rad and offset 0.2 rad
            // give theta 0.7 rad, so candidateA is about -40.107 degrees.
            Real candidateA = NormalizeSignedDegrees(-((phase + offset) * RadiansToDegrees));
            Real candidateB = NormalizeSignedDegrees(-((phase - offset) * RadiansToDegrees));
            Real achievedA;
            Real signedErrorA;
            Real achievedB;
            Real signedErrorB;
            // Each candidate is checked by actually rotating A and B and measuring the bearing.
            // This rejects a root that lands on the opposite bearing, target + 180, and any root
            // spoiled by rounding.
            bool validA = TryEvaluateAnalyticRootExact(
                refAUnit,
                refBUnit,
                pivotUnit,
                targetBearing,
                candidateA,
                rootToleranceDegrees,
                out achievedA,
                out signedErrorA);
            bool validB = TryEvaluateAnalyticRootExact(
                refAUnit,
                refBUnit,
                pivotUnit,
                targetBearing,
                candidateB,
                rootToleranceDegrees,
                out achievedB,
                out signedErrorB);
            // Both roots may give the opposite bearing. Since they are the equation's only zeros,
            // no rotation about this pivot then reaches the target.
            if (!validA && !validB)
            {
                return false;
            }

            Real selectedExact;
            Real selectedAchieved;
            Real selectedError;
            if (validA && validB)
            {
                // When both roots pass, the one nearer the plain bearing difference (target -
                // current, as a wrapped signed angle) is preferred. Example: current 80 and target
                // 90 give a step of 10, so a root at 10.3 beats one at -170. Equal distances fall
                // back to the smaller error, and then to A.
                Real currentBearing = BearingDegreesFromUnitVectors(refAUnit, refBUnit);
                Real absoluteStep = NormalizeSignedDegrees(targetBearing - currentBearing);
                Real rootADistance = Abs(NormalizeSignedDegrees(candidateA - absoluteStep));
                Real rootBDistance = Abs(NormalizeSignedDegrees(candidateB - absoluteStep));
                if (rootBDistance < rootADistance || (rootBDistance == rootADistance && Abs(signedErrorB) < Abs(signedErrorA)))
                {
                    selectedExact = candidateB;
                    selectedAchieved = achievedB;
                    selectedError = signedErrorB;
                }
                else
                {
                    selectedExact = candidateA;
                    selectedAchieved = achievedA;
                    selectedError = signedErrorA;
                }
            }
            else if (validA)
            {
                selectedExact = candidateA;
                selectedAchieved = achievedA;
                selectedError = signedErrorA;
            }
            else
            {
                selectedExact = candidateB;
                selectedAchieved = achievedB;
                selectedError = signedErrorB;
            }

            solution = BuildRigidRotationSolveCore(
                pivotLatitude,
                pivotLongitude,
                selectedExact,
                selectedAchieved,
                selectedError);
            // The double-converted error must also be within 5e-13 degrees. The identity branch
            // above returns true without this check.
            return solution.AbsoluteBearingErrorDegrees <= 5e-13;
        }

        /// <summary>
        /// Flattens the solve result into doubles. On failure, delta and the achieved bearing are 0
        /// and the error is 360, a value a successful solve cannot report.
        /// </summary>
        internal static bool TrySolveRigidRotationDeltaForTargetBearingAnalytic(
            double refALatitude,
            double refALongitude,
            double refBLatitude,
            double refBLongitude,
            double pivotLatitude,
            double pivotLongitude,
            double targetBearingDegrees,
            out double deltaClockwiseDegrees,
            out double achievedBearingDegrees,
            out double absoluteBearingErrorDegrees)
        {
            deltaClockwiseDegrees = 0.0;
            achievedBearingDegrees = 0.0;
            absoluteBearingErrorDegrees = 360.0;
            RigidRotationSolveCore solution;
            if (!TrySolveRigidRotationCoreForTargetBearingAnalytic(
                refALatitude,
                refALongitude,
                refBLatitude,
                refBLongitude,
                pivotLatitude,
                pivotLongitude,
                targetBearingDegrees,
                out solution))
            {
                return false;
            }
            deltaClockwiseDegrees = solution.DeltaClockwiseDegrees;
            achievedBearingDegrees = solution.AchievedBearingDegrees;
            absoluteBearingErrorDegrees = solution.AbsoluteBearingErrorDegrees;
            return true;
        }

        internal static bool TryRefineRigidRotationDeltaForTargetBearing(
            double refALatitude,
            double refALongitude,
            double refBLatitude,
            double refBLongitude,
            double pivotLatitude,
            double pivotLongitude,
            double targetBearingDegrees,
            double approximateDeltaClockwiseDegrees,
            out double deltaClockwiseDegrees,
            out double achievedBearingDegrees,
            out double absoluteBearingErrorDegrees)
        {
            // The analytic solver needs no starting point; approximateDeltaClockwiseDegrees
            // is ignored and remains for source compatibility.
            return TrySolveRigidRotationDeltaForTargetBearingAnalytic(
                refALatitude,
                refALongitude,
                refBLatitude,
                refBLongitude,
                pivotLatitude,
                pivotLongitude,
                targetBearingDegrees,
                out deltaClockwiseDegrees,
                out achievedBearingDegrees,
                out absoluteBearingErrorDegrees);
        }

        /// <summary>
        /// Both forms of delta are canonical signed degrees. The double is normalized again after
        /// conversion because a Real just below 180 can round to 180.0, which
        /// NormalizeSignedDegrees(double) then maps to -180. The Rotation is built from the
        /// high-precision delta, not from the double.
        /// </summary>
        private static RigidRotationSolveCore BuildRigidRotationSolveCore(
            double pivotLatitude,
            double pivotLongitude,
            Real exactDeltaClockwiseDegrees,
            Real achievedBearingDegrees,
            Real signedErrorDegrees)
        {
            Real canonicalDelta = NormalizeSignedDegrees(exactDeltaClockwiseDegrees);
            return new RigidRotationSolveCore
            {
                DeltaClockwiseDegreesExact = canonicalDelta,
                DeltaClockwiseDegrees = NormalizeSignedDegrees(ToDouble(canonicalDelta)),
                AchievedBearingDegrees = NormalizeBearingDouble(ToDouble(achievedBearingDegrees)),
                AbsoluteBearingErrorDegrees = Math.Abs(ToDouble(signedErrorDegrees)),
                Rotation = CreateRigidRotation(pivotLatitude, pivotLongitude, canonicalDelta)
            };
        }

        /// <summary>
        /// Evaluates one candidate at full precision and accepts it when the wrapped signed error
        /// is within toleranceDegrees. The achieved bearing and the error are returned in either
        /// case.
        /// </summary>
        private static bool TryEvaluateAnalyticRootExact(
            Vector a,
            Vector b,
            Vector axis,
            Real target,
            Real exactDelta,
            Real toleranceDegrees,
            out Real achievedBearing,
            out Real signedError)
        {
            EvaluateRigidRotationBearingError(a, b, axis, target, exactDelta, out achievedBearing, out signedError);
            return Abs(signedError) <= toleranceDegrees;
        }

        /// <summary>
        /// Both inputs are normalized here, so callers may pass vectors of any nonzero length. A
        /// zero vector throws from Normalize.
        /// </summary>
        private static void ProjectionOnNorthAxisAfterRotationCoefficients(
            Vector point,
            Vector axis,
            out Real cosineCoefficient,
            out Real sineCoefficient,
            out Real constantCoefficient)
        {
            Vector pointUnit = Normalize(point);
            Vector axisUnit = Normalize(axis);
            Real axisDotPoint = Dot(axisUnit, pointUnit);
            Vector axisCrossPoint = Cross(axisUnit, pointUnit);
            // Rodrigues' formula: the z component of P rotated about A is
            // cos * (P.z - A.z (A dot P)) + sin * (A cross P).z + A.z (A dot P).
            cosineCoefficient = pointUnit.Z - axisUnit.Z * axisDotPoint;
            sineCoefficient = axisCrossPoint.Z;
            constantCoefficient = axisUnit.Z * axisDotPoint;
        }

        /// <summary>
        /// Solves the direct problem on a sphere of radius EarthRadius: from a start point, a
        /// bearing clockwise from north and a positive distance, it finds the destination. A zero
        /// or negative distance throws ArgumentOutOfRangeException from BuildDirectDestination.
        /// </summary>
        internal static void Direct(
            double startLatitude,
            double startLongitude,
            double bearingDegrees,
            double distanceMeters,
            out double resultLatitude,
            out double resultLongitude)
        {
            Vector destination = BuildDirectDestination(
                startLatitude,
                startLongitude,
                bearingDegrees,
                distanceMeters,
                EarthRadius);
            FromUnit(destination, out resultLatitude, out resultLongitude);
        }

        /// <summary>
        /// Same direct problem, but with projectionAxisMeters as the sphere radius, which must be
        /// positive.
        /// </summary>
        internal static void Direct(
            double startLatitude,
            double startLongitude,
            double bearingDegrees,
            double distanceMeters,
            double projectionAxisMeters,
            out double resultLatitude,
            out double resultLongitude)
        {
            Vector destination = BuildDirectDestination(
                startLatitude,
                startLongitude,
                bearingDegrees,
                distanceMeters,
                FromDoubleExact(projectionAxisMeters));
            FromUnit(destination, out resultLatitude, out resultLongitude);
        }

        /// <summary>
        /// The destination is quantized to the given number of decimals and returned both as
        /// canonical text and as the double parsed from that text. It returns false when
        /// quantization fails, such as for decimals outside 0..100.
        /// </summary>
        internal static bool TryDirectFixed(
            double startLatitude,
            double startLongitude,
            double bearingDegrees,
            double distanceMeters,
            double projectionAxisMeters,
            int decimals,
            bool roundOutput,
            out double resultLatitude,
            out string resultLatitudeText,
            out double resultLongitude,
            out string resultLongitudeText)
        {
            Vector destination = BuildDirectDestination(
                startLatitude,
                startLongitude,
                bearingDegrees,
                distanceMeters,
                FromDoubleExact(projectionAxisMeters));
            return TryFromUnitFixed(
                destination,
                decimals,
                roundOutput,
                out resultLatitude,
                out resultLatitudeText,
                out resultLongitude,
                out resultLongitudeText);
        }

        /// <summary>
        /// Bearing and distance arrive as decimal text, so they enter the computation without a
        /// binary round trip. A nonpositive distance returns false, but malformed text throws
        /// FormatException from ParseDecimalExact, since nothing here catches it.
        /// </summary>
        internal static bool TryDirectFixed(
            double startLatitude,
            double startLongitude,
            string bearingDegreesText,
            string distanceMetersText,
            double projectionAxisMeters,
            int decimals,
            bool roundOutput,
            out double resultLatitude,
            out string resultLatitudeText,
            out double resultLongitude,
            out string resultLongitudeText)
        {
            // Outputs are cleared first so that the early false return leaves them at null and
            // zero.
            resultLatitude = 0.0;
            resultLatitudeText = null;
            resultLongitude = 0.0;
            resultLongitudeText = null;
            Real bearingDegrees = ParseDecimalExact(bearingDegreesText);
            Real distanceMeters = ParseDecimalExact(distanceMetersText);
            if (distanceMeters.Sign <= 0) return false;
            Vector destination = BuildDirectDestination(
                startLatitude,
                startLongitude,
                bearingDegrees,
                distanceMeters,
                FromDoubleExact(projectionAxisMeters));
            return TryFromUnitFixed(
                destination,
                decimals,
                roundOutput,
                out resultLatitude,
                out resultLatitudeText,
                out resultLongitude,
                out resultLongitudeText);
        }

        private static Vector BuildDirectDestination(
            double startLatitude,
            double startLongitude,
            double bearingDegrees,
            double distanceMeters,
            Real radius)
        {
            return BuildDirectDestination(
                startLatitude,
                startLongitude,
                FromDoubleExact(bearingDegrees),
                FromDoubleExact(distanceMeters),
                radius);
        }

        /// <summary>
        /// Computes destination = up*cos(d) + t*sin(d), where d = distance / radius in radians and
        /// t is the unit tangent at the start along the bearing. This moves d radians along the
        /// great circle. Example: distance = radius*pi/2 gives d = pi/2, so the destination is t
        /// itself, a quarter circle away.
        /// </summary>
        private static Vector BuildDirectDestination(
            double startLatitude,
            double startLongitude,
            Real bearingDegrees,
            Real distanceMeters,
            Real radius)
        {
            if (radius.Sign <= 0) throw new ArgumentOutOfRangeException("radius");
            if (distanceMeters.Sign <= 0) throw new ArgumentOutOfRangeException("distanceMeters");
            Real startLat = FromDoubleExact(startLatitude);
            Real startLon = FromDoubleExact(startLongitude);
            Real bearing = bearingDegrees * DegreesToRadians;
            Real angularDistance = distanceMeters / radius;

            Vector east, north, up;
            BuildEnuFrame(startLat, startLon, out east, out north, out up);
            Real sinBearing;
            Real cosBearing;
            SinCos(bearing, out sinBearing, out cosBearing);
            // bearingDegrees is true clockwise from geographic true north; East is 90 deg.
            Vector tangentDirection = Normalize(north * cosBearing + east * sinBearing);
            Real sinAngular;
            Real cosAngular;
            SinCos(angularDistance, out sinAngular, out cosAngular);
            return Normalize(up * cosAngular + tangentDirection * sinAngular);
        }

        /// <summary>
        /// Places a point the given north and east meters from an origin on the WGS84 ellipsoid and
        /// returns its geodetic latitude and longitude as fixed decimals. All inputs are decimal
        /// text. A parse error, a zero-vector or division failure, or any other exception returns
        /// false with cleared outputs.
        /// </summary>
        internal static bool TryLocalEnuWgs84Fixed(
            string originLatitudeDegreesText,
            string originLongitudeDegreesText,
            string northMetersText,
            string eastMetersText,
            int decimals,
            bool roundOutput,
            out double resultLatitude,
            out string resultLatitudeText,
            out double resultLongitude,
            out string resultLongitudeText)
        {
            resultLatitude = 0.0;
            resultLatitudeText = null;
            resultLongitude = 0.0;
            resultLongitudeText = null;
            try
            {
                Real latitude0 = ParseDecimalExact(originLatitudeDegreesText);
                Real longitude0 = ParseDecimalExact(originLongitudeDegreesText);
                Real north = ParseDecimalExact(northMetersText);
                Real east = ParseDecimalExact(eastMetersText);
                Real phi0 = latitude0 * DegreesToRadians;
                Real lambda0 = longitude0 * DegreesToRadians;
                Real sinPhi0;
                Real cosPhi0;
                SinCos(phi0, out sinPhi0, out cosPhi0);
                Real sinLambda0;
                Real cosLambda0;
                SinCos(lambda0, out sinLambda0, out cosLambda0);
                // nu is the prime-vertical radius of curvature at the origin latitude. The
                // origin's ECEF point lies on the ellipsoid at zero height, with its z scaled by
                // (1 - e^2).
                Real nu = Wgs84A / Sqrt(One - Wgs84E2 * sinPhi0 * sinPhi0);
                Vector origin = new Vector(
                    nu * cosPhi0 * cosLambda0,
                    nu * cosPhi0 * sinLambda0,
                    nu * (One - Wgs84E2) * sinPhi0);
                Vector eastUnit = new Vector(-sinLambda0, cosLambda0, Zero);
                Vector northUnit = new Vector(
                    -sinPhi0 * cosLambda0,
                    -sinPhi0 * sinLambda0,
                    cosPhi0);
                // The offset is added as a straight line along the origin's east and north unit
                // vectors, with no up component, so the resulting point sits slightly above the
                // ellipsoid.
                Vector ecef = origin + eastUnit * east + northUnit * north;

                // Iterative geodetic latitude from ECEF in BigInteger arithmetic,
                // stopping once the fixed-point value no longer changes.
                Real lambda = Atan2(ecef.Y, ecef.X);
                // Distance from the polar axis. A point on the axis has no defined longitude, so
                // it is rejected.
                Real p = Sqrt(ecef.X * ecef.X + ecef.Y * ecef.Y);
                if (p.IsZero) return false;
                // The starting value is the latitude a point on the ellipsoid surface would have.
                // The update phi = atan2(z + e^2*N*sin(phi), p) holds at any height, so the offset
                // point's height never needs to be computed.
                Real latitude = Atan2(ecef.Z, p * (One - Wgs84E2));
                // Capped at 96 passes. The loop ends earlier once an update leaves the raw
                // fixed-point value identical.
                for (int iteration = 0; iteration < 96; iteration++)
                {
                    Real sinPhi;
                    Real cosPhi;
                    SinCos(latitude, out sinPhi, out cosPhi);
                    Real nIteration = Wgs84A / Sqrt(One - Wgs84E2 * sinPhi * sinPhi);
                    Real next = Atan2(ecef.Z + Wgs84E2 * nIteration * sinPhi, p);
                    if (next.Raw == latitude.Raw)
                    {
                        latitude = next;
                        break;
                    }
                    latitude = next;
                }
                Real latitudeDegrees = latitude * RadiansToDegrees;
                // Longitude is wrapped into [-180, 180] before quantizing.
                Real longitudeDegrees = NormalizeLongitudeDegrees(lambda * RadiansToDegrees);
                if (!TryQuantizeFixedCoordinate(
                        latitudeDegrees,
                        decimals,
                        roundOutput,
                        out resultLatitude,
                        out resultLatitudeText)
                    || !TryQuantizeFixedCoordinate(
                        longitudeDegrees,
                        decimals,
                        roundOutput,
                        out resultLongitude,
                        out resultLongitudeText))
                {
                    resultLatitude = 0.0;
                    resultLatitudeText = null;
                    resultLongitude = 0.0;
                    resultLongitudeText = null;
                    return false;
                }
                return true;
            }
            catch
            {
                resultLatitude = 0.0;
                resultLatitudeText = null;
                resultLongitude = 0.0;
                resultLongitudeText = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the initial great-circle bearing in degrees, computed at high precision and
        /// rounded once to double. Coincident or antipodal points throw InvalidOperationException
        /// rather than getting the zero that BearingDegreesFromUnitVectors would return.
        /// </summary>
        internal static double BearingDegreesExactDouble(double fromLatitude, double fromLongitude, double toLatitude, double toLongitude)
        {
            Vector fromUnit = Normalize(ToUnit(FromDoubleExact(fromLatitude), FromDoubleExact(fromLongitude)));
            Vector toUnit = Normalize(ToUnit(FromDoubleExact(toLatitude), FromDoubleExact(toLongitude)));
            Real dot = Dot(fromUnit, toUnit);
            Vector tangent = toUnit - fromUnit * dot;
            Real tangentNorm = Sqrt(Dot(tangent, tangent));
            if (tangentNorm <= ParseDecimalExact("0.000000000000000000000000000001"))
            {
                throw new InvalidOperationException("Reference line does not define a stable initial bearing.");
            }
            return NormalizeBearingDouble(ToDouble(BearingDegreesFromUnitVectors(fromUnit, toUnit)));
        }

        /// <summary>
        /// Computes the central angle as atan2(|a x b|, a . b), which keeps accuracy for nearly
        /// identical and nearly antipodal points, where acos of the dot product would not. Because
        /// the first argument is non-negative, the result lies in [0, pi] radians.
        /// </summary>
        internal static double CentralAngleRadiansExactDouble(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            Vector a = Normalize(ToUnit(FromDoubleExact(latitude1), FromDoubleExact(longitude1)));
            Vector b = Normalize(ToUnit(FromDoubleExact(latitude2), FromDoubleExact(longitude2)));
            Vector cross = Cross(a, b);
            Real crossNorm = Sqrt(Dot(cross, cross));
            Real dot = Dot(a, b);
            return ToDouble(Atan2(crossNorm, dot));
        }

        /// <summary>
        /// Multiplies the same central angle by EarthRadius to give a great-circle distance in
        /// meters on that sphere.
        /// </summary>
        internal static double DistanceMetersExactDouble(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            Vector a = Normalize(ToUnit(FromDoubleExact(latitude1), FromDoubleExact(longitude1)));
            Vector b = Normalize(ToUnit(FromDoubleExact(latitude2), FromDoubleExact(longitude2)));
            Vector cross = Cross(a, b);
            Real crossNorm = Sqrt(Dot(cross, cross));
            Real dot = Dot(a, b);
            return ToDouble(Atan2(crossNorm, dot) * EarthRadius);
        }

        /// <summary>
        /// Converts decimal text to the double nearest its exact value, with ties to even. It
        /// returns false on malformed text or when the value overflows to infinity. "-0" yields
        /// positive zero because the parser drops the sign of zero.
        /// </summary>
        internal static bool TryParseCanonicalDouble(string canonicalText, out double value)
        {
            value = 0.0;
            try
            {
                BigInteger n, d;
                bool negative;
                ParseDecimalRational(canonicalText, out n, out d, out negative);
                value = RationalToDouble(n, d, negative);
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            catch
            {
                value = 0.0;
                return false;
            }
        }

        /// <summary>
        /// Rotates both reference points clockwise by delta about the axis. It reports the bearing
        /// from rotated a to rotated b, plus that bearing's signed error from the target wrapped
        /// into [-180, 180).
        /// </summary>
        private static void EvaluateRigidRotationBearingError(
            Vector a,
            Vector b,
            Vector axis,
            Real targetBearingDegrees,
            Real deltaClockwiseDegrees,
            out Real achievedBearingDegrees,
            out Real signedErrorDegrees)
        {
            Real sin;
            Real cos;
            // A clockwise-positive angle is applied as a negative rotation about the axis.
            SinCos(-(deltaClockwiseDegrees * DegreesToRadians), out sin, out cos);
            Real oneMinusCos = One - cos;
            Vector rotatedA = RotateVectorAroundAxis(a, axis, sin, cos, oneMinusCos);
            Vector rotatedB = RotateVectorAroundAxis(b, axis, sin, cos, oneMinusCos);
            achievedBearingDegrees = BearingDegreesFromUnitVectors(rotatedA, rotatedB);
            signedErrorDegrees = NormalizeSignedDegrees(achievedBearingDegrees - targetBearingDegrees);
        }

        /// <summary>
        /// Applies Rodrigues' rotation to the normalized point about the normalized axis. Sine,
        /// cosine and 1 - cosine are passed in so that one SinCos call serves both reference
        /// points. The final Normalize removes length drift from rounding.
        /// </summary>
        private static Vector RotateVectorAroundAxis(Vector point, Vector axis, Real sine, Real cosine, Real oneMinusCosine)
        {
            Vector u = Normalize(point);
            Vector k = Normalize(axis);
            Real d = Dot(k, u);
            Vector p = Cross(k, u);
            return Normalize(u * cosine + p * sine + k * (d * oneMinusCosine));
        }

        /// <summary>
        /// Projects "to" onto the tangent plane at "from" to get the initial great-circle
        /// direction. It then reads that direction's east and north components and applies
        /// atan2(east, north), so 0 is north and 90 is east. Coincident or antipodal points yield
        /// 0.
        /// </summary>
        private static Real BearingDegreesFromUnitVectors(Vector from, Vector to)
        {
            Vector u = Normalize(from);
            Vector v = Normalize(to);
            Real cosine = Dot(u, v);
            Vector projected = v - u * cosine;
            Real projectedNorm = Sqrt(Dot(projected, projected));
            if (projectedNorm <= ParseDecimalExact("0.000000000000000000000000000001"))
            {
                return Zero;
            }
            projected = new Vector(projected.X / projectedNorm, projected.Y / projectedNorm, projected.Z / projectedNorm);
            Vector east;
            Vector north;
            BuildTangentBasisFromUp(u, out east, out north);
            Real x = Dot(projected, east);
            Real y = Dot(projected, north);
            return NormalizeBearingDegrees(Atan2(x, y) * RadiansToDegrees);
        }

        /// <summary>
        /// East is z x up normalized, that is (-y, x, 0) / h, and north is up x east. At a pole,
        /// where h is near zero, east is pinned to the +Y axis so that a basis still exists.
        /// </summary>
        private static void BuildTangentBasisFromUp(Vector upVector, out Vector east, out Vector north)
        {
            Vector up = Normalize(upVector);
            Real horizontalNorm = Sqrt(up.X * up.X + up.Y * up.Y);
            if (horizontalNorm <= ParseDecimalExact("0.000000000000000000000000000001"))
            {
                east = new Vector(Zero, One, Zero);
                north = Normalize(Cross(up, east));
            }
            else
            {
                east = new Vector(-up.Y / horizontalNorm, up.X / horizontalNorm, Zero);
                north = Normalize(Cross(up, east));
            }
        }

        private static Vector Cross(Vector a, Vector b)
        {
            return new Vector(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// Wraps a bearing to [0, 360) by subtracting a floored count of full turns. Example: -370
        /// gives -2 wraps and a value of 350. The two guards keep the half-open range if the
        /// subtraction lands on a boundary.
        /// </summary>
        private static Real NormalizeBearingDegrees(Real bearing)
        {
            Real full = FromInt32(360);
            BigInteger wraps = FloorIntegerRatio(bearing.Raw, full.Raw);
            Real value = bearing - new Real(full.Raw * wraps);
            if (value < Zero) value = value + full;
            if (value >= full) value = value - full;
            return value;
        }

        /// <summary>
        /// Wraps an angle to [-180, 180) using the nearest count of turns, with ties to even.
        /// Example: 190 gives 1 wrap and -170. Exactly 180 gives 0 wraps and is then mapped to
        /// -180.
        /// </summary>
        private static Real NormalizeSignedDegrees(Real angle)
        {
            Real full = FromInt32(360);
            Real half = FromInt32(180);
            BigInteger wraps = RoundIntegerRatio(angle.Raw, full.Raw);
            Real value = angle - new Real(full.Raw * wraps);
            if (value >= half) value = value - full;
            if (value < -half) value = value + full;
            return value;
        }

        /// <summary>
        /// Double counterpart of the Real version. The % operator keeps the dividend's sign, so 540
        /// becomes 180 and then -180.
        /// </summary>
        private static double NormalizeSignedDegrees(double value)
        {
            value %= 360.0;
            if (value >= 180.0) value -= 360.0;
            if (value < -180.0) value += 360.0;
            return value;
        }

        /// <summary>
        /// Wraps a double into [0, 360) with %, adding one turn to negative remainders. Example:
        /// -30 becomes 330.
        /// </summary>
        private static double NormalizeBearingDouble(double value)
        {
            value %= 360.0;
            if (value < 0.0) value += 360.0;
            return value;
        }

        /// <summary>
        /// Builds orthonormal east, north and up vectors at a geographic point in the same
        /// Earth-fixed axes that ToUnit uses, so up equals ToUnit of that point. East depends only
        /// on longitude, so the frame exists even at the poles.
        /// </summary>
        private static void BuildEnuFrame(
            Real latitudeDegrees,
            Real longitudeDegrees,
            out Vector east,
            out Vector north,
            out Vector up)
        {
            Real latitude = latitudeDegrees * DegreesToRadians;
            Real longitude = longitudeDegrees * DegreesToRadians;
            Real sinLat;
            Real cosLat;
            Real sinLon;
            Real cosLon;
            SinCos(latitude, out sinLat, out cosLat);
            SinCos(longitude, out sinLon, out cosLon);
            east = new Vector(-sinLon, cosLon, Zero);
            north = new Vector(-sinLat * cosLon, -sinLat * sinLon, cosLat);
            up = new Vector(cosLat * cosLon, cosLat * sinLon, sinLat);
        }

        /// <summary>
        /// Returns a point on the unit sphere with x toward latitude 0, longitude 0, y toward
        /// longitude 90 east, and z toward the north pole. Series rounding can leave the length
        /// slightly off 1, which is why most callers wrap the result in Normalize.
        /// </summary>
        private static Vector ToUnit(Real latitudeDegrees, Real longitudeDegrees)
        {
            Real latitude = latitudeDegrees * DegreesToRadians;
            Real longitude = longitudeDegrees * DegreesToRadians;
            Real sinLat;
            Real cosLat;
            Real sinLon;
            Real cosLon;
            SinCos(latitude, out sinLat, out cosLat);
            SinCos(longitude, out sinLon, out cosLon);
            return new Vector(cosLat * cosLon, cosLat * sinLon, sinLat);
        }

        /// <summary>
        /// Converts back to double degrees. The final line turns a negative-zero longitude into
        /// positive zero, since -0.0 == 0.0 is true and the assignment stores +0.0.
        /// </summary>
        private static void FromUnit(Vector vector, out double latitude, out double longitude)
        {
            Real latitudeDegrees;
            Real longitudeDegrees;
            FromUnitDegrees(vector, out latitudeDegrees, out longitudeDegrees);
            latitude = ToDouble(latitudeDegrees);
            longitude = ToDouble(longitudeDegrees);
            if (longitude == 0.0) longitude = 0.0;
        }

        /// <summary>
        /// Quantizes both coordinates. If either one fails, all four outputs are reset, so callers
        /// never see one coordinate filled and the other empty.
        /// </summary>
        private static bool TryFromUnitFixed(
            Vector vector,
            int decimals,
            bool roundOutput,
            out double latitude,
            out string latitudeText,
            out double longitude,
            out string longitudeText)
        {
            latitude = 0.0;
            longitude = 0.0;
            latitudeText = null;
            longitudeText = null;

            Real latitudeDegrees;
            Real longitudeDegrees;
            FromUnitDegrees(vector, out latitudeDegrees, out longitudeDegrees);
            if (!TryQuantizeFixedCoordinate(latitudeDegrees, decimals, roundOutput, out latitude, out latitudeText)
                || !TryQuantizeFixedCoordinate(longitudeDegrees, decimals, roundOutput, out longitude, out longitudeText))
            {
                latitude = 0.0;
                longitude = 0.0;
                latitudeText = null;
                longitudeText = null;
                return false;
            }
            if (longitude == 0.0) longitude = 0.0;
            return true;
        }

        /// <summary>
        /// Latitude comes from atan2(z, horizontal) and stays in [-90, 90]. Longitude at a pole is
        /// set to 0 because atan2(0, 0) carries no direction.
        /// </summary>
        private static void FromUnitDegrees(
            Vector vector,
            out Real latitudeDegrees,
            out Real longitudeDegrees)
        {
            Vector u = Normalize(vector);
            Real horizontalNorm = Sqrt(u.X * u.X + u.Y * u.Y);
            Real latitude = Atan2(u.Z, horizontalNorm);
            Real longitude = horizontalNorm.IsZero ? Zero : Atan2(u.Y, u.X);
            latitudeDegrees = latitude * RadiansToDegrees;
            longitudeDegrees = NormalizeLongitudeDegrees(longitude * RadiansToDegrees);
        }

        private static bool TryQuantizeFixedCoordinate(
            Real value,
            int decimals,
            bool roundOutput,
            out double binary64Value,
            out string canonicalText)
        {
            binary64Value = 0.0;
            canonicalText = null;
            // Precision is limited to 0 through 100 decimals.
            if (decimals < 0 || decimals > 100) return false;

            // Truncate, or round half up when roundOutput is set, the magnitude of
            // the high-precision value to the requested number of decimals.
            BigInteger absoluteValue = BigInteger.Abs(value.Raw);
            BigInteger scale = BigInteger.Pow(10, decimals);
            BigInteger denominator = BigInteger.One << FractionBits;
            BigInteger remainder;
            // scaled is floor(|value| * 10^decimals). With roundOutput, a remainder of at least
            // half a unit adds one, which rounds half away from zero because the sign is applied
            // afterwards. Example: 2.5 with 0 decimals gives 2 with a remainder of half, so 3, and
            // -2.5 gives -3.
            BigInteger scaled = BigInteger.DivRem(absoluteValue * scale, denominator, out remainder);
            if (roundOutput && !remainder.IsZero && (remainder << 1) >= denominator)
            {
                scaled += BigInteger.One;
            }

            canonicalText = FormatFixedScaledInteger(
                scaled,
                decimals,
                value.Raw.Sign < 0);
            // The double is parsed from the printed text, so it is the nearest double to exactly
            // that decimal and agrees with the returned string.
            if (!TryParseCanonicalDouble(canonicalText, out binary64Value)
                || double.IsNaN(binary64Value)
                || double.IsInfinity(binary64Value))
            {
                binary64Value = 0.0;
                canonicalText = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Inserts the decimal point into the digit string, left-padding with zeros so that at
        /// least one integer digit remains. Example: 5 with 3 decimals becomes 0005 and then 0.005.
        /// </summary>
        private static string FormatFixedScaledInteger(
            BigInteger scaledAbsoluteValue,
            int decimals,
            bool negative)
        {
            if (scaledAbsoluteValue.Sign < 0) scaledAbsoluteValue = BigInteger.Abs(scaledAbsoluteValue);
            string digits = scaledAbsoluteValue.ToString(CultureInfo.InvariantCulture);
            string result;
            if (decimals == 0)
            {
                result = digits;
            }
            else
            {
                if (digits.Length <= decimals)
                {
                    digits = new string('0', decimals + 1 - digits.Length) + digits;
                }
                int integerDigits = digits.Length - decimals;
                result = digits.Substring(0, integerDigits) + "." + digits.Substring(integerDigits);
            }

            // A value that quantizes to zero prints without a minus sign, so -0.001 truncated to 2
            // decimals gives 0.00.
            if (negative && !scaledAbsoluteValue.IsZero) result = "-" + result;
            return result;
        }

        /// <summary>
        /// Wraps using the nearest count of turns with ties to even, so the result lies in [-180,
        /// 180]. -180 also stays -180, because its half-turn tie rounds to zero turns. Example: 190
        /// gives -170.
        /// </summary>
        private static Real NormalizeLongitudeDegrees(Real longitude)
        {
            Real full = FromInt32(360);
            Real half = FromInt32(180);
            BigInteger wraps = RoundIntegerRatio(longitude.Raw, full.Raw); // nearest multiple
            Real value = longitude - new Real(full.Raw * wraps);
            // +180 is kept as is rather than converted to -180.
            if (value > half) value = value - full;
            if (value < -half) value = value + full;
            return value;
        }

        /// <summary>
        /// Throws InvalidOperationException for the zero vector, instead of the
        /// DivideByZeroException the Real divisions would raise.
        /// </summary>
        private static Vector Normalize(Vector vector)
        {
            Real norm = Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);
            if (norm.IsZero) throw new InvalidOperationException("Cannot normalize a zero high-precision vector.");
            return new Vector(vector.X / norm, vector.Y / norm, vector.Z / norm);
        }

        private static Real Dot(Vector a, Vector b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        private static Real Abs(Real value)
        {
            return value.Raw.Sign < 0 ? new Real(-value.Raw) : value;
        }

        private static Real FromInt32(int value)
        {
            return new Real(new BigInteger(value) << FractionBits);
        }

        /// <summary>
        /// Converts a finite double exactly, except that bits below 2^-512 are rounded half-even.
        /// Example: 1.5 has significand 3*2^51 and exponent -52, so a shift of 460 gives raw
        /// 3*2^511, which is 1.5*2^512.
        /// </summary>
        private static Real FromDoubleExact(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException("value", "High-precision input must be finite.");
            }
            if (value == 0.0) return Zero;
            long bits = BitConverter.DoubleToInt64Bits(value);
            bool negative = (bits >> 63) != 0;
            int rawExponent = (int)((bits >> 52) & 0x7FFL);
            ulong rawMantissa = (ulong)(bits & 0x000FFFFFFFFFFFFFL);
            BigInteger significand;
            int exponent;
            // Subnormal doubles have no implicit leading bit and a fixed exponent of -1074.
            if (rawExponent == 0)
            {
                significand = new BigInteger(rawMantissa);
                exponent = -1074;
            }
            else
            {
                significand = new BigInteger(rawMantissa | 0x0010000000000000UL);
                exponent = rawExponent - 1023 - 52;
            }
            int shift = exponent + FractionBits;
            BigInteger raw = shift >= 0 ? significand << shift : RoundShift(significand, -shift);
            if (negative) raw = BigInteger.Negate(raw);
            return new Real(raw);
        }

        /// <summary>
        /// Rounds the exact decimal value n/d to the nearest raw value with ties to even. The sign
        /// is applied afterwards, so rounding is symmetric about zero.
        /// </summary>
        private static Real ParseDecimalExact(string text)
        {
            BigInteger numerator;
            BigInteger denominator;
            bool negative;
            ParseDecimalRational(text, out numerator, out denominator, out negative);
            BigInteger raw = RoundRatio(numerator << FractionBits, denominator);
            if (negative) raw = BigInteger.Negate(raw);
            return new Real(raw);
        }

        /// <summary>
        /// Splits decimal text into a non-negative rational, digits / 10^scale, plus a sign flag.
        /// It accepts a leading + or -, a comma or dot separator, an optional e/E integer exponent,
        /// and an empty integer part. Null, empty or non-digit text throws FormatException.
        /// Example: 1.25e1 gives digits 125 and scale 2 - 1 = 1, so 125/10 = 12.5.
        /// </summary>
        private static void ParseDecimalRational(
            string text,
            out BigInteger numerator,
            out BigInteger denominator,
            out bool negative)
        {
            string s = (text ?? string.Empty).Trim();
            if (s.Length == 0) throw new FormatException("Empty decimal text.");
            // The comma becomes the decimal point, so text with both a grouping comma and a dot
            // ends up with two dots and fails the digit check.
            s = s.Replace(',', '.');
            negative = false;
            if (s[0] == '+') s = s.Substring(1);
            else if (s[0] == '-') { negative = true; s = s.Substring(1); }

            int exponent = 0;
            int exponentIndex = s.IndexOfAny(new char[] { 'e', 'E' });
            if (exponentIndex >= 0)
            {
                string exponentText = s.Substring(exponentIndex + 1);
                s = s.Substring(0, exponentIndex);
                if (!int.TryParse(exponentText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent))
                {
                    throw new FormatException("Invalid decimal exponent.");
                }
            }

            int dot = s.IndexOf('.');
            string intPart = dot >= 0 ? s.Substring(0, dot) : s;
            string fracPart = dot >= 0 ? s.Substring(dot + 1) : string.Empty;
            if (intPart.Length == 0) intPart = "0";
            if (!AllDigits(intPart) || !AllDigits(fracPart)) throw new FormatException("Invalid decimal number.");
            string digits = (intPart + fracPart).TrimStart('0');
            // All-zero input returns 0/1 and clears negative, so -0 parses as positive zero.
            if (digits.Length == 0)
            {
                numerator = BigInteger.Zero;
                denominator = BigInteger.One;
                negative = false;
                return;
            }
            numerator = BigInteger.Parse(digits, CultureInfo.InvariantCulture);
            int scale = fracPart.Length - exponent;
            // A positive exponent larger than the fraction length moves into the numerator, which
            // keeps the denominator a power of ten of at least 1.
            if (scale < 0)
            {
                numerator = numerator * BigInteger.Pow(10, -scale);
                scale = 0;
            }
            denominator = BigInteger.Pow(10, scale);
        }

        /// <summary>
        /// Rounds a rational to the nearest double with ties to even. It first finds e with 2^e
        /// &lt;= n/d &lt; 2^(e+1), then rounds n/d * 2^(52 - e) to a 53-bit significand. Example:
        /// 3/2 gives e = 0, scaled = 3*2^51, exponent bits 1023 and mantissa 2^51.
        /// </summary>
        private static double RationalToDouble(BigInteger numerator, BigInteger denominator, bool negative)
        {
            // Expects a non-negative numerator and a positive denominator, with the sign passed
            // separately, as ParseDecimalRational supplies them.
            if (numerator.Sign < 0 || denominator.Sign <= 0) throw new ArgumentOutOfRangeException("Invalid rational.");
            if (numerator.IsZero) return negative ? -0.0 : 0.0;

            // The difference in bit lengths is within one of the true exponent, and the two loops
            // correct it.
            int e = BitLength(numerator) - BitLength(denominator);
            while (CompareRationalWithPowerOfTwo(numerator, denominator, e) < 0) e--;
            while (CompareRationalWithPowerOfTwo(numerator, denominator, e + 1) >= 0) e++;

            // Exponents beyond the largest finite double return infinity, which
            // TryParseCanonicalDouble reports as failure.
            if (e > 1023) return negative ? double.NegativeInfinity : double.PositiveInfinity;

            ulong exponentBits;
            ulong mantissaBits;
            if (e >= -1022)
            {
                int shift = 52 - e;
                BigInteger scaled = shift >= 0
                    ? RoundRatio(numerator << shift, denominator)
                    : RoundRatio(numerator, denominator << (-shift));
                // Rounding up can reach 2^53. Halving and incrementing the exponent restores a
                // 53-bit significand, and can overflow to infinity.
                if (scaled >= (BigInteger.One << 53))
                {
                    scaled = scaled >> 1;
                    e++;
                    if (e > 1023) return negative ? double.NegativeInfinity : double.PositiveInfinity;
                }
                exponentBits = (ulong)(e + 1023);
                mantissaBits = (ulong)(scaled - (BigInteger.One << 52));
            }
            else
            {
                // Subnormal doubles use a fixed exponent of -1074.
                const int shift = 1074;
                BigInteger scaled = RoundRatio(numerator << shift, denominator);
                if (scaled.IsZero) return negative ? -0.0 : 0.0;
                // A subnormal that rounds up to 2^52 becomes the smallest normal double.
                if (scaled >= (BigInteger.One << 52))
                {
                    exponentBits = 1UL;
                    mantissaBits = 0UL;
                }
                else
                {
                    exponentBits = 0UL;
                    mantissaBits = (ulong)scaled;
                }
            }

            long bits = (negative ? long.MinValue : 0L)
                | ((long)exponentBits << 52)
                | ((long)mantissaBits & 0x000FFFFFFFFFFFFFL);
            return BitConverter.Int64BitsToDouble(bits);
        }

        /// <summary>
        /// Compares n/d with 2^exponent2 without dividing, by shifting whichever side needs it.
        /// </summary>
        private static int CompareRationalWithPowerOfTwo(BigInteger numerator, BigInteger denominator, int exponent2)
        {
            if (exponent2 >= 0)
            {
                return numerator.CompareTo(denominator << exponent2);
            }
            return (numerator << (-exponent2)).CompareTo(denominator);
        }

        /// <summary>
        /// Rounds a Real to the nearest double, ties to even, by keeping its top 53 bits. exponent2
        /// is floor(log2 |value|), taken from the bit length. Example: raw 3*2^511 has a bit length
        /// of 513, so exponent2 = 0, the shift is 460, scaled = 3*2^51, and the result is 1.5.
        /// </summary>
        private static double ToDouble(Real value)
        {
            if (value.Raw.IsZero) return 0.0;
            bool negative = value.Raw.Sign < 0;
            BigInteger absRaw = BigInteger.Abs(value.Raw);
            int bitLength = BitLength(absRaw);
            int exponent2 = bitLength - 1 - FractionBits;
            if (exponent2 > 1023) return negative ? double.NegativeInfinity : double.PositiveInfinity;

            ulong exponentBits;
            ulong mantissaBits;
            if (exponent2 >= -1022)
            {
                int shift = bitLength - 53;
                BigInteger scaled = shift >= 0 ? RoundShift(absRaw, shift) : absRaw << (-shift);
                BigInteger limit = BigInteger.One << 53;
                if (scaled >= limit)
                {
                    scaled = scaled >> 1;
                    exponent2++;
                    if (exponent2 > 1023) return negative ? double.NegativeInfinity : double.PositiveInfinity;
                }
                exponentBits = (ulong)(exponent2 + 1023);
                BigInteger mantissaBigInt = scaled - (BigInteger.One << 52);
                mantissaBits = (ulong)mantissaBigInt;
            }
            else
            {
                int shift = FractionBits - 1074;
                BigInteger scaled = shift >= 0 ? RoundShift(absRaw, shift) : absRaw << (-shift);
                if (scaled.IsZero) return negative ? -0.0 : 0.0;
                BigInteger limit = BigInteger.One << 52;
                if (scaled >= limit)
                {
                    exponentBits = 1;
                    mantissaBits = 0;
                }
                else
                {
                    exponentBits = 0;
                    mantissaBits = (ulong)scaled;
                }
            }

            long bits = (negative ? long.MinValue : 0L)
                | ((long)exponentBits << 52)
                | ((long)mantissaBits & 0x000FFFFFFFFFFFFFL);
            return BitConverter.Int64BitsToDouble(bits);
        }

        private static Real Sqrt(Real value)
        {
            // Negative input throws ArgumentOutOfRangeException.
            if (value.Raw.Sign < 0) throw new ArgumentOutOfRangeException("value", "Square root input is negative.");
            if (value.Raw.IsZero) return Zero;
            // Result = sqrt(value.Raw / 2^FractionBits), rounded to nearest integer raw fixed-point.
            BigInteger scaledSquareCandidate = value.Raw << FractionBits;
            BigInteger floorRoot = IntegerSqrt(scaledSquareCandidate);
            BigInteger floorSquareRemainder = scaledSquareCandidate - floorRoot * floorRoot;
            BigInteger nextRoot = floorRoot + BigInteger.One;
            BigInteger nextSquareDistance = nextRoot * nextRoot - scaledSquareCandidate;
            // Picks floor or floor + 1 by which square lies closer to the scaled input. On equal
            // distance, the even candidate is kept.
            if (nextSquareDistance < floorSquareRemainder
                || (nextSquareDistance == floorSquareRemainder && !floorRoot.IsEven))
            {
                floorRoot = nextRoot;
            }
            return new Real(floorRoot);
        }

        /// <summary>
        /// Uses Newton's method for floor(sqrt(value)). The start 2^ceil(bits/2) is at least the
        /// root, so the iterates decrease, and the first non-decrease marks the floor. Example: 10
        /// has 4 bits, so the start is 4, then 3, then 3 again, and 3 is returned.
        /// </summary>
        private static BigInteger IntegerSqrt(BigInteger value)
        {
            if (value.Sign < 0) throw new ArgumentOutOfRangeException("value");
            if (value.IsZero) return BigInteger.Zero;
            BigInteger x = BigInteger.One << ((BitLength(value) + 1) / 2);
            while (true)
            {
                BigInteger y = (x + value / x) >> 1;
                if (y >= x) return x;
                x = y;
            }
        }

        private static void SinCos(Real angle, out Real sine, out Real cosine)
        {
            // Reduce to [-pi, pi] deterministically.
            BigInteger wraps = RoundIntegerRatio(angle.Raw, TwoPi.Raw);
            Real reduced = angle - new Real(TwoPi.Raw * wraps);
            if (reduced > Pi) reduced = reduced - TwoPi;
            if (reduced < -Pi) reduced = reduced + TwoPi;
            // Folding into [-pi/2, pi/2] uses sin(pi - x) = sin x and cos(pi - x) = -cos x, with
            // the mirrored identity below -pi/2. Only the cosine's sign changes, and |x| stays at
            // most about 1.571, so the series converge quickly.
            int cosineSign = 1;
            if (reduced > HalfPi)
            {
                reduced = Pi - reduced;
                cosineSign = -1;
            }
            else if (reduced < -HalfPi)
            {
                reduced = -Pi - reduced;
                cosineSign = -1;
            }

            // Each new term is the previous one times -x^2, divided by the next two factorial
            // factors. The loop stops when both terms round to a zero raw value, or at
            // MaxSeriesIterations.
            Real x2 = reduced * reduced;
            Real sinTerm = reduced;
            Real cosTerm = One;
            Real sinSum = reduced;
            Real cosSum = One;
            for (int i = 1; i < MaxSeriesIterations; i++)
            {
                sinTerm = -(sinTerm * x2) / FromInt32((2 * i) * (2 * i + 1));
                cosTerm = -(cosTerm * x2) / FromInt32((2 * i - 1) * (2 * i));
                sinSum = sinSum + sinTerm;
                cosSum = cosSum + cosTerm;
                if (sinTerm.IsZero && cosTerm.IsZero) break;
            }
            sine = sinSum;
            cosine = cosineSign < 0 ? -cosSum : cosSum;
        }

        /// <summary>
        /// Quadrant-aware arctangent with its result in (-pi, pi]. When x is negative, Atan(y/x) is
        /// shifted by pi toward y's side, and y = 0 with negative x gives +pi. When both are zero,
        /// it returns 0.
        /// </summary>
        private static Real Atan2(Real y, Real x)
        {
            if (x.IsZero)
            {
                if (y.Sign > 0) return HalfPi;
                if (y.Sign < 0) return -HalfPi;
                return Zero;
            }
            Real result = Atan(y / x);
            if (x.Sign < 0)
            {
                result = result + (y.Sign >= 0 ? Pi : -Pi);
            }
            return result;
        }

        /// <summary>
        /// Computes atan by series after two reductions. Values above 1 use atan z = pi/2 -
        /// atan(1/z), and values above tan(pi/8) use atan z = pi/4 + atan((z - 1)/(z + 1)). That
        /// leaves |z| at most about 0.414 for the alternating series z - z^3/3 + z^5/5 ... Example:
        /// z = 1 reduces to 0, so the result is pi/4.
        /// </summary>
        private static Real Atan(Real value)
        {
            if (value.IsZero) return Zero;
            int sign = value.Sign < 0 ? -1 : 1;
            Real z = Abs(value);
            Real offset = Zero;
            bool reciprocal = false;
            if (z > One)
            {
                z = One / z;
                reciprocal = true;
            }
            if (z > SqrtTwoMinusOne)
            {
                z = (z - One) / (z + One);
                offset = QuarterPi;
            }
            Real x2 = z * z;
            Real term = z;
            Real sum = z;
            for (int i = 1; i < MaxSeriesIterations; i++)
            {
                term = -(term * x2);
                Real next = term / FromInt32(2 * i + 1);
                sum = sum + next;
                if (next.IsZero) break;
            }
            Real result = offset + sum;
            if (reciprocal) result = HalfPi - result;
            return sign >= 0 ? result : -result;
        }

        /// <summary>
        /// Divides by 2^shift with round-half-to-even on the magnitude, then restores the sign. A
        /// non-positive shift is a left shift. Example: 5 shifted by 1 is 2.5, which rounds to 2,
        /// while 7 gives 3.5, which rounds to 4.
        /// </summary>
        private static BigInteger RoundShift(BigInteger value, int shift)
        {
            if (shift <= 0) return value << (-shift);
            if (value.IsZero) return BigInteger.Zero;
            int sign = value.Sign;
            BigInteger absValue = BigInteger.Abs(value);
            BigInteger q = absValue >> shift;
            BigInteger remainder = absValue - (q << shift);
            BigInteger half = BigInteger.One << (shift - 1);
            if (remainder > half || (remainder == half && !q.IsEven)) q = q + BigInteger.One;
            return sign >= 0 ? q : BigInteger.Negate(q);
        }

        /// <summary>
        /// Returns n/d rounded to nearest with ties to even, with the sign taken from both
        /// operands. A zero denominator throws. Example: 5/2 gives 2, 7/2 gives 4, and -7/2 gives
        /// -4.
        /// </summary>
        private static BigInteger RoundRatio(BigInteger numerator, BigInteger denominator)
        {
            if (denominator.IsZero) throw new DivideByZeroException();
            if (numerator.IsZero) return BigInteger.Zero;
            int sign = numerator.Sign * denominator.Sign;
            BigInteger n = BigInteger.Abs(numerator);
            BigInteger d = BigInteger.Abs(denominator);
            BigInteger remainder;
            BigInteger q = BigInteger.DivRem(n, d, out remainder);
            BigInteger twiceRemainder = remainder << 1;
            if (twiceRemainder > d || (twiceRemainder == d && !q.IsEven)) q = q + BigInteger.One;
            return sign >= 0 ? q : BigInteger.Negate(q);
        }

        /// <summary>
        /// Floor division. DivRem truncates toward zero, so a nonzero remainder whose sign differs
        /// from the denominator's means the quotient must drop by one. Example: -370/360 gives -1
        /// with remainder -10, corrected to -2.
        /// </summary>
        private static BigInteger FloorIntegerRatio(BigInteger numerator, BigInteger denominator)
        {
            if (denominator.IsZero) throw new DivideByZeroException();

            BigInteger remainder;
            BigInteger quotient = BigInteger.DivRem(numerator, denominator, out remainder);
            if (!remainder.IsZero && (remainder.Sign < 0) != (denominator.Sign < 0))
            {
                quotient = quotient - BigInteger.One;
            }
            return quotient;
        }

        /// <summary>
        /// Nearest integer with ties to even. Half turns therefore round to the even count, which
        /// decides the boundary cases of the signed and longitude wraps.
        /// </summary>
        private static BigInteger RoundIntegerRatio(BigInteger numerator, BigInteger denominator)
        {
            return RoundRatio(numerator, denominator);
        }

        /// <summary>
        /// Counts the significant bits in |value|. ToByteArray is little-endian two's complement
        /// and can end with a zero sign byte for positive numbers, which the loop drops before
        /// counting the bits of the top byte. Example: 255 is bytes FF 00, so n drops to 1 and the
        /// result is 8.
        /// </summary>
        private static int BitLength(BigInteger value)
        {
            value = BigInteger.Abs(value);
            if (value.IsZero) return 0;
            byte[] bytes = value.ToByteArray();
            int n = bytes.Length;
            while (n > 1 && bytes[n - 1] == 0) n--;
            byte top = bytes[n - 1];
            int bits = 0;
            while (top != 0)
            {
                top >>= 1;
                bits++;
            }
            return (n - 1) * 8 + bits;
        }

        /// <summary>
        /// An empty string counts as all digits, so an empty fraction part passes.
        /// </summary>
        private static bool AllDigits(string value)
        {
            if (value == null) return false;
            for (int i = 0; i < value.Length; i++) if (value[i] < '0' || value[i] > '9') return false;
            return true;
        }

        /// <summary>
        /// A signed fixed-point number whose value is Raw / 2^512. Addition and subtraction are
        /// exact, while multiplication and division each round once to nearest, ties to even.
        /// Dividing by a zero Real throws DivideByZeroException. default(Real) equals Zero, and
        /// equality and ordering compare Raw exactly, with no tolerance.
        /// </summary>
        internal struct Real
        {
            internal BigInteger Raw;
            internal Real(BigInteger raw) { Raw = raw; }
            internal bool IsZero { get { return Raw.IsZero; } }
            internal int Sign { get { return Raw.Sign; } }
            public static Real operator +(Real a, Real b) { return new Real(a.Raw + b.Raw); }
            public static Real operator -(Real a, Real b) { return new Real(a.Raw - b.Raw); }
            public static Real operator -(Real a) { return new Real(-a.Raw); }
            public static Real operator *(Real a, Real b) { return new Real(RoundShift(a.Raw * b.Raw, FractionBits)); }
            public static Real operator /(Real a, Real b) { return new Real(RoundRatio(a.Raw << FractionBits, b.Raw)); }
            public static bool operator >(Real a, Real b) { return a.Raw > b.Raw; }
            public static bool operator <(Real a, Real b) { return a.Raw < b.Raw; }
            public static bool operator >=(Real a, Real b) { return a.Raw >= b.Raw; }
            public static bool operator <=(Real a, Real b) { return a.Raw <= b.Raw; }
            public static bool operator ==(Real a, Real b) { return a.Raw == b.Raw; }
            public static bool operator !=(Real a, Real b) { return a.Raw != b.Raw; }
            public override bool Equals(object obj) { return obj is Real && ((Real)obj).Raw == Raw; }
            public override int GetHashCode() { return Raw.GetHashCode(); }
        }

        /// <summary>
        /// A plain three-component vector of Reals with no implied length. Each component rounds as
        /// a Real does.
        /// </summary>
        internal struct Vector
        {
            internal Real X;
            internal Real Y;
            internal Real Z;
            internal Vector(Real x, Real y, Real z) { X = x; Y = y; Z = z; }
            public static Vector operator +(Vector a, Vector b) { return new Vector(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
            public static Vector operator -(Vector a, Vector b) { return new Vector(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
            public static Vector operator *(Vector a, Real scalar) { return new Vector(a.X * scalar, a.Y * scalar, a.Z * scalar); }
        }

        /// <summary>
        /// A rotation of the sphere that carries the source point to the target point and the
        /// source's north to the target's north. A point is expressed by its east, north and up
        /// components in the source frame, and the same components are reassembled in the target
        /// frame. The source point therefore maps to the target up vector. Both frames are built
        /// once in the constructor and never change.
        /// </summary>
        internal sealed class RigidTransformCore
        {
            private readonly Vector _sourceEast;
            private readonly Vector _sourceNorth;
            private readonly Vector _sourceUp;
            private readonly Vector _targetEast;
            private readonly Vector _targetNorth;
            private readonly Vector _targetUp;

            internal RigidTransformCore(
                double sourceLatitude,
                double sourceLongitude,
                double targetLatitude,
                double targetLongitude)
            {
                BuildEnuFrame(
                    FromDoubleExact(sourceLatitude),
                    FromDoubleExact(sourceLongitude),
                    out _sourceEast,
                    out _sourceNorth,
                    out _sourceUp);
                BuildEnuFrame(
                    FromDoubleExact(targetLatitude),
                    FromDoubleExact(targetLongitude),
                    out _targetEast,
                    out _targetNorth,
                    out _targetUp);
            }

            internal void Transform(
                double latitude,
                double longitude,
                out double resultLatitude,
                out double resultLongitude)
            {
                FromUnit(TransformVector(latitude, longitude), out resultLatitude, out resultLongitude);
            }

            internal bool TryTransformFixed(
                double latitude,
                double longitude,
                int decimals,
                bool roundOutput,
                out double resultLatitude,
                out string resultLatitudeText,
                out double resultLongitude,
                out string resultLongitudeText)
            {
                return TryFromUnitFixed(
                    TransformVector(latitude, longitude),
                    decimals,
                    roundOutput,
                    out resultLatitude,
                    out resultLatitudeText,
                    out resultLongitude,
                    out resultLongitudeText);
            }

            private Vector TransformVector(double latitude, double longitude)
            {
                Vector source = ToUnit(FromDoubleExact(latitude), FromDoubleExact(longitude));
                Real east = Dot(source, _sourceEast);
                Real north = Dot(source, _sourceNorth);
                Real up = Dot(source, _sourceUp);
                // The up component is included so the mapping is a full rotation. For a unit input
                // the result has unit length up to rounding, which Normalize trims.
                return Normalize(_targetEast * east + _targetNorth * north + _targetUp * up);
            }
        }

        /// <summary>
        /// A fixed rotation about the axis through the pivot, clockwise as seen from above the
        /// pivot. The constructor negates the clockwise angle, because a positive rotation about
        /// the outward axis is counterclockwise when viewed from outside. Sine, cosine and 1 -
        /// cosine are computed once, so each point only needs Rodrigues' formula, and the pivot
        /// maps to itself.
        /// </summary>
        internal sealed class RigidRotationCore
        {
            private readonly Vector _axis;
            private readonly Real _sine;
            private readonly Real _cosine;
            private readonly Real _oneMinusCosine;

            internal RigidRotationCore(
                double pivotLatitude,
                double pivotLongitude,
                double angleClockwiseDegrees)
                : this(pivotLatitude, pivotLongitude, FromDoubleExact(angleClockwiseDegrees))
            {
            }

            internal RigidRotationCore(
                double pivotLatitude,
                double pivotLongitude,
                Real angleClockwiseDegrees)
            {
                _axis = Normalize(ToUnit(
                    FromDoubleExact(pivotLatitude),
                    FromDoubleExact(pivotLongitude)));
                SinCos(
                    -(angleClockwiseDegrees * CommercialHighPrecisionMath.DegreesToRadians),
                    out _sine,
                    out _cosine);
                _oneMinusCosine = One - _cosine;
            }

            internal void Transform(
                double latitude,
                double longitude,
                out double resultLatitude,
                out double resultLongitude)
            {
                Vector source = ToUnit(FromDoubleExact(latitude), FromDoubleExact(longitude));
                FromUnit(RotateVector(source), out resultLatitude, out resultLongitude);
            }

            /// <summary>
            /// Applies Rodrigues' formula with the cached terms. The result is normalized to absorb
            /// rounding.
            /// </summary>
            internal Vector RotateVector(Vector source)
            {
                Vector u = Normalize(source);
                Real k = Dot(_axis, u);
                Vector p = Cross(_axis, u);
                return Normalize(u * _cosine + p * _sine + _axis * (k * _oneMinusCosine));
            }
        }

        /// <summary>
        /// Holds the result of the analytic solve. It carries the canonical delta both at high
        /// precision and as a double in [-180, 180), the achieved bearing wrapped into [0, 360),
        /// the absolute bearing error in degrees, and the rotation built from the high-precision
        /// delta.
        /// </summary>
        internal sealed class RigidRotationSolveCore
        {
            internal Real DeltaClockwiseDegreesExact;
            internal double DeltaClockwiseDegrees;
            internal double AchievedBearingDegrees;
            internal double AbsoluteBearingErrorDegrees;
            internal RigidRotationCore Rotation;
        }
    }
}
