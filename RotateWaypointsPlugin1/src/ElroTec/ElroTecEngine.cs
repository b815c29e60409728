/*
 * Builds and enforces the mode-two slope rule on an unmanaged waypoint path: the climb from the
 * start point P1 (or home at the ENU origin) to the slope point P2 must not exceed a requested
 * grade below 15%. Settings come from indexed slots of _envData, and the grade comes from slot 26
 * or the energy parameters' MaxSlope. TryInitializeMode2StructuralSeed93 places P1, P2 and P3,
 * then calls TryApplyMode2SlopeContract93. That call pushes P2 outward along a Vincenty geodesic
 * until the grade holds, and TryMeasureMode2SlopeContract93 then rechecks the result. Static
 * helpers give the same slope arithmetic to callers that hold only altitudes and percents.
 */
using System;
using System.Globalization;
using RotateWaypointsPlugin1;
namespace ElroTec
{
    public sealed partial class ElroTecEngine : IDisposable
    {
        private int _disposeState;

        /// <summary>
        /// Count of readable _envData slots. Each slot read below first checks that _envDim exceeds
        /// the slot index, so a shorter buffer simply switches that option off.
        /// </summary>
        private readonly int _envDim;
        private readonly int _pathCapacity;
        private readonly int _structureCount;
        private readonly int _clockCount;
        private readonly int _obstacleCapacity;

        /// <summary>
        /// Number of valid entries in _path. The slope code treats index 1 as P1, 2 as the slope
        /// point P2, 3 as P3, length-2 as the terminal point and length-1 as the entry after it.
        /// </summary>
        private int _pathLength;
        private int _obstacleCount;

        private unsafe double* _envData;
        /// <summary>
        /// Unmanaged array of ENU waypoints that the slope routines rewrite in place. Entries are
        /// passed to World9 conversions as _path + i.
        /// </summary>
        private unsafe World9.EnuVector* _path;
        private unsafe ConstraintOperators9.ObstacleSphere* _obstacles;
        private unsafe Environment9* _envPtr;
        /// <summary>
        /// Source of MaxSlope, PhiMin and PhiMax; the angles are radians and are converted to
        /// degrees for the home arc. Each use checks for null and falls back to a fixed value.
        /// </summary>
        private unsafe Energy9.Parameters* _energyParamsPtr;

        /// <summary>
        /// Converts between ENU and geodetic coordinates and supplies HomeGeo. The slope routines
        /// fail when it is null.
        /// </summary>
        private World9 _world;
        private PathSpace9 _pathSpace;
        private PathHilbert9 _pathHilbert;
        private Energy9 _energy;
        private ConstraintOperators9 _constraintOps;
        private ConstraintProjection9 _constraintProj;
        private PathKinetic9 _pathKinetic;
        private QuantumSystem9 _quantum;
        private ClockSpace9 _clockSpace;
        private PathCorrection9 _pathCorrection;

        private QuantumSystem9.Dimensions _dims;
        private QuantumSystem9.QuantumParams _qParams;

        private bool _lastHardOk;

        /// <summary>
        /// Added to an ENU Up value to give the geodetic altitude passed to GeoToEnu. The resulting
        /// Up is then overwritten, so only the horizontal result is kept.
        /// </summary>
        private double _homeAlt;

        // ========== 模型复用 ==========
        private bool _modelInitialized;

        // ========== 风场注入钩子 ==========
        private Func<double, double, double, double, double[]> _windField93;              // 风场 wind(x,y,z,t) -> [u, v, w]
        private bool _windFieldAutoFromEnv93;
        private double _windFieldAutoRad93;
        private Func<double, double, double, double, double> _densityField93;            // 可选：密度 density(x,y,z,t)
        private Func<double, double, double, double, double> _gustField93;               // 可选：阵风 gust(x,y,z,t)
        private Func<double, double, double> _terrainField93;                            // 可选：地形 terrain(x,y)

        private const double TERRAIN_CLEAR_MIN93 = 15.0;

        // ========== 模式二坡度硬约束上限 ==========
        private const double Mode2SlopeUpperExclusiveFraction93 = 0.15;
        /// <summary>
        /// A 1e-9 tolerance with three uses: slack when comparing an actual slope with the allowed
        /// percent, the smallest climb that shortens the seed distance, and the length below which
        /// the P2-to-P1 direction counts as degenerate.
        /// </summary>
        private const double Mode2SlopeStrictMarginFraction93 = 1e-9;

        public int LastFocusIndex { get { return _lastFocusIndex; } }
        public string LastExplain93 { get { return _lastExplain93; } }

        /// <summary>设置 α，限制在 [0, 1]。</summary>
        public void SetAlpha93(double a)
        {
            // The disposal check runs before the clamp. A NaN argument fails both comparisons and
            // is stored unchanged.
            ThrowIfDisposed();
            if (a < 0.0) a = 0.0;
            if (a > 1.0) a = 1.0;
            _alpha93 = a;
        }

        /// <summary>
        /// Accepts finite percents from 0 up to, but not including, 15.0. So
        /// 14.9 passes and 15 is rejected.
        /// </summary>
        public static bool IsMode2SlopePercentSupported93(double slopePercent)
        {
            // Takes a percent (10 means 10%), while the engine's internal slope values are
            // fractions (0.10). NaN and infinities are rejected before the range test.
            return !double.IsNaN(slopePercent) &&
                   !double.IsInfinity(slopePercent) &&
                   slopePercent >= 0.0 &&
                   slopePercent < 15.0;
        }

        public static double ResolveMode2HardSlopeFraction93(double requestedSlopePercent)
        {
            if (!IsMode2SlopePercentSupported93(requestedSlopePercent))
            {
                throw new ArgumentOutOfRangeException("requestedSlopePercent");
            }

            // Every accepted request maps to the same fraction, which sits 1e-9 below the 0.15
            // exclusive bound; a requested 5% and a requested 14.9% both yield 0.149999999.
            return 0.14999999900000000;
        }

        public static double ComputeMode2SlopeDistance93(
            double anchorAltitudeMeters,
            double slopePointAltitudeMeters,
            double requestedSlopePercent)
        {
            if (!IsMode2SlopePercentSupported93(requestedSlopePercent))
            {
                throw new ArgumentOutOfRangeException("requestedSlopePercent");
            }

            // A zero grade returns zero distance instead of dividing by zero.
            if (requestedSlopePercent <= 0.0)
            {
                return 0.0;
            }

            double altitudeDelta = Math.Abs(slopePointAltitudeMeters - anchorAltitudeMeters);
            if (double.IsNaN(altitudeDelta) || double.IsInfinity(altitudeDelta))
            {
                return double.NaN;
            }

            // Horizontal run needed for the climb at the given grade. Example: anchor 100 m, slope
            // point 130 m and 10% give 30 / 0.10 = 300 m. The delta is absolute, so climbs and
            // descents give the same result.
            return altitudeDelta / (requestedSlopePercent / 100.0);
        }

        public static double ComputeMode2LandingApproachAltitude93(
            double taskAltitudeMeters,
            double terminalAltitudeMeters,
            double terminalLegMeters,
            double requestedSlopePercent)
        {
            if (!IsMode2SlopePercentSupported93(requestedSlopePercent))
            {
                throw new ArgumentOutOfRangeException("requestedSlopePercent");
            }

            // The margin uses the fixed hard fraction, not the requested percent.
            double slope = ResolveMode2HardSlopeFraction93(requestedSlopePercent);
            // The margin is the altitude gap, plus the climb the terminal leg allows at the hard
            // slope, plus 1 m. Example: task 50, terminal 20 and a 400 m leg give 30 +
            // 0.149999999*400 + 1 ≈ 91.0, which beats 50. With a 100 m leg the margin is about 46,
            // so 50 wins. A negative leg counts as zero.
            double geometryMargin = Math.Abs(taskAltitudeMeters - terminalAltitudeMeters) +
                slope * Math.Max(0.0, terminalLegMeters) + 1.0;
            double requested = Math.Max(Math.Max(taskAltitudeMeters, terminalAltitudeMeters), geometryMargin);
            // The final clamp keeps the approach altitude non-negative.
            return Math.Max(0.0, requested);
        }

        /// <summary>
        /// Seeds P2 and P3 for mode two, and P1 too in previous-start mode, then applies and
        /// measures the slope rule. Needs at least six path entries. With a positive grade,
        /// structuralDistanceMeters returns the geodesic P1-to-P2 length; otherwise it returns the
        /// planar seed distance. error is filled on every false return.
        /// </summary>
        public unsafe bool TryInitializeMode2StructuralSeed93(
            double minimumSegmentMeters, out double structuralDistanceMeters, out string error)
        {
            // Maps a degree value into [0, 360); for example, -30 becomes 330.
            double Normalize360Seed93(double deg)
            {
                double canonical = deg % 360.0;
                if (canonical < 0.0) canonical += 360.0;
                return canonical;
            }
            // Smallest angle between two bearings, in [0, 180]; 350 and 10 give 20.
            double AbsBearingDeltaSeed93(double aDeg, double bDeg)
            {
                double delta = Normalize360Seed93(aDeg) - Normalize360Seed93(bDeg);
                while (delta > 180.0) delta -= 360.0;
                while (delta < -180.0) delta += 360.0;
                return Math.Abs(delta);
            }

            structuralDistanceMeters = double.NaN;
            error = string.Empty;
            // With the contract off, nothing is written and the distance stays NaN.
            if (!IsMode2SlopeContractEnabled93()) return true;
            if (_path == null || _pathLength < 6 || _world == null)
            {
                error = "9.3 模式二结构种子缺少 Home/P1/P2/P3/Entry/Next。";
                return false;
            }
            // Fails when neither slot 26 nor MaxSlope gives a usable fraction, because the helper
            // then returns NaN.
            double requestedSlope = RequestedMode2SlopeFraction93();
            if (double.IsNaN(requestedSlope) || double.IsInfinity(requestedSlope) ||
                requestedSlope < 0.0 || requestedSlope >= ElroTecEngine.Mode2SlopeUpperExclusiveFraction93)
            {
                error = "9.3 模式二坡度必须满足 0% <= slope < 15%。";
                return false;
            }
            // A missing, zero, negative or non-finite minimum segment falls back to 1 m. It sets
            // how far P3 is offset from P2.
            double minimumSegment = minimumSegmentMeters;
            if (!(minimumSegment > 0.0) || double.IsNaN(minimumSegment) || double.IsInfinity(minimumSegment))
                minimumSegment = 1.0;
            // Slot 27 selects the start. A value in (0.5, 1.5) starts at home, the ENU origin. A
            // value in [1.5, 2.5) starts from a point rebuilt into _path[1]. Anything else uses
            // _path[1] as given.
            bool startHome = _envDim > 27 && _envData[27] > 0.5 && _envData[27] < 1.5;
            bool startPrevious = _envDim > 27 && _envData[27] >= 1.5 && _envData[27] < 2.5;
            // The terminal is the second-to-last entry. Its horizontal position sets the seed
            // direction and its Up is the task altitude.
            int terminalIndex = _pathLength - 2;
            World9.EnuVector terminalInput = _path[terminalIndex];

            if (startPrevious)
            {
                // Slot 25 is the distance from the origin at which P1 is rebuilt. Negative or
                // non-finite values place P1 at the origin.
                double requestedPreviousDistance = _envDim > 25 ? _envData[25] : 0.0;
                if (!(requestedPreviousDistance >= 0.0) || double.IsNaN(requestedPreviousDistance) ||
                    double.IsInfinity(requestedPreviousDistance))
                {
                    requestedPreviousDistance = 0.0;
                }
                double previousEast;
                double previousNorth;
                // When slot 6 is set, slot 7 is an angle in radians turned into a unit vector with
                // east = sin and north = cos, so 0 points north and π/2 points east.
                if (_envDim > 7 && _envData[6] > 0.5 &&
                    !double.IsNaN(_envData[7]) && !double.IsInfinity(_envData[7]))
                {
                    previousEast = Math.Sin(_envData[7]);
                    previousNorth = Math.Cos(_envData[7]);
                }
                else
                {
                    // Otherwise the direction is the terminal's horizontal direction from the
                    // origin, then the last entry's, then due east if both lie on the origin.
                    previousEast = terminalInput.East;
                    previousNorth = terminalInput.North;
                    double previousNorm = Math.Sqrt(previousEast * previousEast + previousNorth * previousNorth);
                    if (!(previousNorm > 1e-9) || double.IsNaN(previousNorm) || double.IsInfinity(previousNorm))
                    {
                        World9.EnuVector previousInput = _path[_pathLength - 1];
                        previousEast = previousInput.East;
                        previousNorth = previousInput.North;
                        previousNorm = Math.Sqrt(previousEast * previousEast + previousNorth * previousNorth);
                    }
                    if (!(previousNorm > 1e-9) || double.IsNaN(previousNorm) || double.IsInfinity(previousNorm))
                    {
                        previousEast = 1.0;
                        previousNorth = 0.0;
                        previousNorm = 1.0;
                    }
                    previousEast /= previousNorm;
                    previousNorth /= previousNorm;
                }
                // A finite slot 24 supplies P1's Up; otherwise the existing Up is kept.
                double previousUp = _envDim > 24 && !double.IsNaN(_envData[24]) && !double.IsInfinity(_envData[24]) ?
                    _envData[24] : _path[1].Up;
                _path[1] = new World9.EnuVector(previousEast * requestedPreviousDistance,
                    previousNorth * requestedPreviousDistance, previousUp);
            }

            // A home start sits at the origin with slot 24's Up. A finite slot 24 also overrides
            // the Up of a non-home start.
            World9.EnuVector start = startHome ? new World9.EnuVector(0.0, 0.0, _envData[24]) : _path[1];
            if (_envDim > 24 && !double.IsNaN(_envData[24]) && !double.IsInfinity(_envData[24])) start.Up = _envData[24];

            // The seed direction runs from start to terminal. It falls back to the last entry,
            // then to due east, when the points coincide horizontally.
            double eastTotal = terminalInput.East - start.East;
            double northTotal = terminalInput.North - start.North;
            double yawNorm = Math.Sqrt(eastTotal * eastTotal + northTotal * northTotal);
            if (!(yawNorm > 1e-9) || double.IsNaN(yawNorm) || double.IsInfinity(yawNorm))
            {
                World9.EnuVector laterInput = _path[_pathLength - 1];
                eastTotal = laterInput.East - start.East;
                northTotal = laterInput.North - start.North;
                yawNorm = Math.Sqrt(eastTotal * eastTotal + northTotal * northTotal);
            }
            if (!(yawNorm > 1e-9) || double.IsNaN(yawNorm) || double.IsInfinity(yawNorm))
            {
                eastTotal = 1.0;
                northTotal = 0.0;
                yawNorm = 1.0;
            }
            double unitEast = eastTotal / yawNorm;
            double unitNorth = northTotal / yawNorm;
            // A home start with a positive grade takes the home-seed path: P2 climbs to the
            // terminal altitude and P3 is placed on a geodesic arc.
            bool homeSlopeSeed = startHome && requestedSlope > 1e-15;
            if (homeSlopeSeed && _envDim > 7 && _envData[6] > 0.5 &&
                !double.IsNaN(_envData[7]) && !double.IsInfinity(_envData[7]))
            {
                // For the home seed with slot 6 set, the direction comes from
                // StructureTemplates9.WindIncomingUnit applied to slot 7 instead of the
                // start-to-terminal vector.
                StructureTemplates9.WindIncomingUnit(_envData[7], out unitEast, out unitNorth);
            }
            // The seed length is 35% of the start-to-terminal distance, at least 1 m; a terminal
            // 400 m away gives 140 m.
            structuralDistanceMeters = Math.Max(1.0, yawNorm * 0.35);
            // Outside the home seed, a climb shortens the seed to the run the grade needs when
            // that run is shorter. A 10 m climb at 0.10 needs 100 m, which replaces 140 m.
            // Descents keep the 35% length.
            if (!homeSlopeSeed && requestedSlope > 1e-15)
            {
                double altitudeDelta = terminalInput.Up - start.Up;
                if (altitudeDelta > Mode2SlopeStrictMarginFraction93 &&
                    !double.IsNaN(altitudeDelta) && !double.IsInfinity(altitudeDelta))
                {
                    double safeSlopeDistance = altitudeDelta / requestedSlope;
                    if (safeSlopeDistance > 1e-6 && safeSlopeDistance < structuralDistanceMeters)
                        structuralDistanceMeters = safeSlopeDistance;
                }
            }
            if (!(structuralDistanceMeters > 0.0) || double.IsNaN(structuralDistanceMeters) ||
                double.IsInfinity(structuralDistanceMeters))
            {
                error = "9.3 模式二结构段初始尺度无效。";
                return false;
            }

            double terminalTaskAltitude = terminalInput.Up - start.Up;
            if (double.IsNaN(terminalTaskAltitude) || double.IsInfinity(terminalTaskAltitude))
            {
                error = "9.3 模式二结构种子的任务高度差无效。";
                return false;
            }
            // Sets P2's Up. The home seed climbs all the way to the terminal altitude. A zero
            // grade or a flat task keeps the start altitude. Otherwise the climb is capped at
            // grade times seed length: a 30 m rise at 0.10 over 140 m lets P2 reach start + 14 m.
            double slopePointUp;
            if (homeSlopeSeed)
            {
                slopePointUp = terminalInput.Up;
            }
            else if (requestedSlope <= 1e-15 || Math.Abs(terminalTaskAltitude) <= 1e-12)
            {
                slopePointUp = start.Up;
            }
            else
            {
                double maxEligibleTaskAltitudeDelta = requestedSlope * structuralDistanceMeters;
                double allowedTaskAltitudeDelta = Math.Sign(terminalTaskAltitude) *
                    Math.Min(Math.Abs(terminalTaskAltitude), maxEligibleTaskAltitudeDelta);
                slopePointUp = start.Up + allowedTaskAltitudeDelta;
            }
            World9.EnuVector slopePoint = new World9.EnuVector(
                start.East + unitEast * structuralDistanceMeters,
                start.North + unitNorth * structuralDistanceMeters,
                slopePointUp);
            // P2 is written before the contract runs because TryApplyMode2SlopeContract93 reads
            // _path[2] and may move it. The local copy is refreshed from the path afterwards.
            _path[2] = slopePoint;
            double preProjectionActualSlopePercent;
            if (!TryApplyMode2SlopeContract93(out preProjectionActualSlopePercent, out error)) return false;
            slopePoint = _path[2];

            if (homeSlopeSeed)
            {
                // The home arc angle comes from PhiMin and PhiMax in degrees, clamped to [90.25,
                // 180] and inset by 0.75 on each side. The lower inset edge is used when the band
                // is non-empty, otherwise the midpoint. PhiMin 100° and PhiMax 170° give 100.75°;
                // without parameters the angle is 91°.
                double homeArcMinDeg = _energyParamsPtr != null ?
                    Math.Max(90.25, _energyParamsPtr->PhiMin * 180.0 / Math.PI) : 90.25;
                double homeArcMaxDeg = _energyParamsPtr != null ?
                    Math.Min(180.0, _energyParamsPtr->PhiMax * 180.0 / Math.PI) : 180.0;
                double homeArcLower = homeArcMinDeg + 0.75;
                double homeArcUpper = homeArcMaxDeg - 0.75;
                double homeArcDeg = homeArcUpper >= homeArcLower ?
                    homeArcLower : 0.5 * (homeArcMinDeg + homeArcMaxDeg);
                // P1, P2 and the terminal are converted to geodetic form, so bearings and
                // distances come from Vincenty geodesics rather than the planar ENU frame.
                World9.GeoCoordinate p1Geo;
                _world.EnuToGeo(_path + 1, &p1Geo);
                World9.GeoCoordinate slopeGeo;
                _world.EnuToGeo(_path + 2, &slopeGeo);
                World9.GeoCoordinate terminalGeo;
                _world.EnuToGeo(_path + terminalIndex, &terminalGeo);
                double slopeLat = World9.RadToDeg(slopeGeo.LatitudeRad);
                double slopeLon = World9.RadToDeg(slopeGeo.LongitudeRad);
                double slopeToP1Bearing;
                double measuredSlopeToP1 = ActiveCompensator.GeodesicInverseVincenty(
                    slopeLat, slopeLon, World9.RadToDeg(p1Geo.LatitudeRad),
                    World9.RadToDeg(p1Geo.LongitudeRad), out slopeToP1Bearing, out _);
                double slopeToTerminalBearing;
                double measuredSlopeToTerminal = ActiveCompensator.GeodesicInverseVincenty(
                    slopeLat, slopeLon, World9.RadToDeg(terminalGeo.LatitudeRad),
                    World9.RadToDeg(terminalGeo.LongitudeRad), out slopeToTerminalBearing, out _);
                // Both geodesics must have positive length and finite bearings; otherwise the
                // planar fallback below is used.
                if (measuredSlopeToP1 > 1e-6 && measuredSlopeToTerminal > 1e-6 &&
                    !double.IsNaN(slopeToP1Bearing) && !double.IsInfinity(slopeToP1Bearing) &&
                    !double.IsNaN(slopeToTerminalBearing) && !double.IsInfinity(slopeToTerminalBearing))
                {
                    // P3 lies at the home arc angle from the P2->P1 bearing, on the side closer to the terminal.
                    double plusBearing = Normalize360Seed93(slopeToP1Bearing + homeArcDeg);
                    double minusBearing = Normalize360Seed93(slopeToP1Bearing - homeArcDeg);
                    double p3Bearing =
                        AbsBearingDeltaSeed93(plusBearing, slopeToTerminalBearing) <=
                        AbsBearingDeltaSeed93(minusBearing, slopeToTerminalBearing) ?
                        plusBearing : minusBearing;
                    // P3 is minimumSegment metres from P2 along the chosen bearing. Its ENU Up is
                    // then reset to the terminal altitude.
                    double p3Lat, p3Lon;
                    ActiveCompensator.GeodesicDirectVincenty(slopeLat, slopeLon, p3Bearing,
                        minimumSegment, out p3Lat, out p3Lon);
                    World9.GeoCoordinate p3Geo = new World9.GeoCoordinate(World9.DegToRad(p3Lat),
                        World9.DegToRad(p3Lon), _homeAlt + terminalInput.Up);
                    World9.EnuVector p3;
                    _world.GeoToEnu(&p3Geo, &p3);
                    p3.Up = terminalInput.Up;
                    _path[3] = p3;
                }
                else
                {
                    // Degenerate geodesic fallback in the local plane.
                    double awayEast = _path[1].East - slopePoint.East;
                    double awayNorth = _path[1].North - slopePoint.North;
                    double awayNorm = Math.Sqrt(awayEast * awayEast + awayNorth * awayNorth);
                    // If P1 and P2 coincide horizontally, the reverse of the seed direction stands
                    // in for the P2-to-P1 direction.
                    if (awayNorm < Mode2SlopeStrictMarginFraction93)
                    {
                        awayEast = -unitEast;
                        awayNorth = -unitNorth;
                        awayNorm = 1.0;
                    }
                    awayEast /= awayNorm;
                    awayNorth /= awayNorm;
                    double arcRadians = homeArcDeg * Math.PI / 180.0;
                    double cos = Math.Cos(arcRadians), sin = Math.Sin(arcRadians);
                    // The plus and minus vectors rotate the away direction by the arc angle in
                    // each sense. The one with the larger dot product toward the terminal wins,
                    // and a tie goes to plus.
                    double plusEast = awayEast * cos - awayNorth * sin;
                    double plusNorth = awayEast * sin + awayNorth * cos;
                    double minusEast = awayEast * cos + awayNorth * sin;
                    double minusNorth = -awayEast * sin + awayNorth * cos;
                    double candidateEastTotal = terminalInput.East - slopePoint.East;
                    double candidateNorthTotal = terminalInput.North - slopePoint.North;
                    double plusScore = plusEast * candidateEastTotal + plusNorth * candidateNorthTotal;
                    double minusScore = minusEast * candidateEastTotal + minusNorth * candidateNorthTotal;
                    double chosenEast = plusScore >= minusScore ? plusEast : minusEast;
                    double chosenNorth = plusScore >= minusScore ? plusNorth : minusNorth;
                    _path[3] = new World9.EnuVector(slopePoint.East + chosenEast * minimumSegment,
                        slopePoint.North + chosenNorth * minimumSegment, terminalInput.Up);
                }
            }
            else
            {
                // P3 放在坡度点法向两侧中离终点较近的一侧。
                double halfWidth = minimumSegment;
                // The side vector is the seed direction rotated 90° in the east-north plane. Both
                // candidates sit minimumSegment from P2 at the terminal altitude, and the one
                // nearer the terminal is kept, with a tie going to plus.
                double sideEast = -unitNorth, sideNorth = unitEast;
                World9.EnuVector plus = new World9.EnuVector(
                    slopePoint.East + sideEast * halfWidth, slopePoint.North + sideNorth * halfWidth, terminalInput.Up);
                World9.EnuVector minus = new World9.EnuVector(
                    slopePoint.East - sideEast * halfWidth, slopePoint.North - sideNorth * halfWidth, terminalInput.Up);
                double plusDist2 = (plus.East - terminalInput.East) * (plus.East - terminalInput.East) +
                    (plus.North - terminalInput.North) * (plus.North - terminalInput.North);
                double minusDist2 = (minus.East - terminalInput.East) * (minus.East - terminalInput.East) +
                    (minus.North - terminalInput.North) * (minus.North - terminalInput.North);
                _path[3] = plusDist2 <= minusDist2 ? plus : minus;
            }

            // With a positive grade the seed is re-measured, and a shortfall of more than 0.5 m
            // from the required run fails. The reported distance then becomes the geodesic length
            // from P1 (or home) to P2.
            if (requestedSlope > 1e-15)
            {
                double measuredError;
                string measureError;
                if (!TryMeasureMode2SlopeContract93(out measuredError, out preProjectionActualSlopePercent, out measureError))
                {
                    error = measureError;
                    return false;
                }
                if (measuredError > 5e-1)
                {
                    error = string.Format(CultureInfo.InvariantCulture,
                        "9.3 模式二结构种子坡度闭合失败：err={0:F3}m, actual={1:F6}%.",
                        measuredError, preProjectionActualSlopePercent);
                    return false;
                }
                World9.GeoCoordinate p1Geo2;
                if (startHome) p1Geo2 = _world.HomeGeo;
                else _world.EnuToGeo(_path + 1, &p1Geo2);
                World9.GeoCoordinate p2Geo2;
                _world.EnuToGeo(_path + 2, &p2Geo2);
                double finalBearing2;
                structuralDistanceMeters = ActiveCompensator.GeodesicInverseVincenty(
                    World9.RadToDeg(p1Geo2.LatitudeRad), World9.RadToDeg(p1Geo2.LongitudeRad),
                    World9.RadToDeg(p2Geo2.LatitudeRad), World9.RadToDeg(p2Geo2.LongitudeRad), out finalBearing2, out _);
            }
            return true;
        }

        /// <summary>
        /// The contract is on only when slot 23 exists and exceeds 0.5. The Try routines return
        /// true without changes when it is off.
        /// </summary>
        private unsafe bool IsMode2SlopeContractEnabled93()
        {
            return _envData != null && _envDim > 23 && _envData[23] > 0.5;
        }

        /// <summary>
        /// Slot 26 takes priority when it is a fraction in [0, 0.15); otherwise MaxSlope is used
        /// under the same range. NaN signals that neither is usable. For example, a slot value of
        /// 0.2 is ignored and a MaxSlope of 0.08 is returned.
        /// </summary>
        private unsafe double RequestedMode2SlopeFraction93()
        {
            if (!IsMode2SlopeContractEnabled93()) return double.NaN;
            if (_envDim > 26)
            {
                double evaluatorFraction = _envData[26];
                if (!double.IsNaN(evaluatorFraction) && !double.IsInfinity(evaluatorFraction) &&
                    evaluatorFraction >= 0.0 && evaluatorFraction < ElroTecEngine.Mode2SlopeUpperExclusiveFraction93)
                    return evaluatorFraction;
            }
            double fraction = _energyParamsPtr != null ? _energyParamsPtr->MaxSlope : double.NaN;
            if (!double.IsNaN(fraction) && !double.IsInfinity(fraction) &&
                fraction >= 0.0 && fraction < ElroTecEngine.Mode2SlopeUpperExclusiveFraction93)
                return fraction;
            return double.NaN;
        }

        /// <summary>
        /// With the contract on, returns P2's current Up so that task-altitude updates do not undo
        /// the slope point. Returns the task altitude when the contract is off or P2's Up is not
        /// finite.
        /// </summary>
        private unsafe double Mode2SlopePointUpOrTaskAltitude93(double taskAltRel)
        {
            if (IsMode2SlopeContractEnabled93() && _path != null && _pathLength > 2)
            {
                double slopePointUp = _path[2].Up;
                if (!double.IsNaN(slopePointUp) && !double.IsInfinity(slopePointUp)) return slopePointUp;
            }
            return taskAltRel;
        }

        /// <summary>
        /// Entries 0 and 1 keep their altitudes. P2 keeps its own Up under the contract, and every
        /// later entry, terminal included, takes taskAltRel.
        /// </summary>
        private unsafe void ApplyTaskAltitudePreservingMode2SlopePoint93(double taskAltRel)
        {
            if (_path == null || _pathLength <= 2) return;
            double slopePointUp = Mode2SlopePointUpOrTaskAltitude93(taskAltRel);
            _path[2].Up = slopePointUp;
            for (int i = 3; i < _pathLength; i++) _path[i].Up = taskAltRel;
        }

        /// <summary>
        /// Makes the P1-to-P2 grade no steeper than requested by moving P2 horizontally along its
        /// current bearing from P1. P2's Up is never changed except to level it for a zero grade.
        /// actualSlopePercent reports the resulting grade.
        /// </summary>
        public unsafe bool TryApplyMode2SlopeContract93(out double actualSlopePercent, out string error)
        {
            actualSlopePercent = double.NaN;
            error = string.Empty;
            if (!IsMode2SlopeContractEnabled93()) return true;
            if (_path == null || _pathLength < 3 || _world == null)
            {
                error = "9.3 坡度合同缺少 P1/P2 数学路径。";
                return false;
            }

            double requestedSlope = RequestedMode2SlopeFraction93();
            if (double.IsNaN(requestedSlope) || double.IsInfinity(requestedSlope) ||
                requestedSlope < 0.0 || requestedSlope >= ElroTecEngine.Mode2SlopeUpperExclusiveFraction93)
            {
                error = "9.3 坡度合同参数必须满足 0% <= slope < 15%。";
                return false;
            }

            // Uses the same start rules as the seed: home at the origin when slot 27 is in (0.5,
            // 1.5), else _path[1], with slot 24 overriding the Up.
            bool startHome = _envDim > 27 && _envData[27] > 0.5 && _envData[27] < 1.5;
            World9.EnuVector start = startHome ? new World9.EnuVector(0.0, 0.0, _envData[24]) : _path[1];
            if (_envDim > 24 && !double.IsNaN(_envData[24]) && !double.IsInfinity(_envData[24])) start.Up = _envData[24];
            World9.EnuVector slopePoint = _path[2];
            // A zero grade is met by levelling P2 with the start instead of moving it.
            if (requestedSlope <= 1e-15)
            {
                slopePoint.Up = start.Up;
                _path[2] = slopePoint;
                actualSlopePercent = 0.0;
                return true;
            }

            double altitudeDelta = Math.Abs(slopePoint.Up - start.Up);
            if (double.IsNaN(altitudeDelta) || double.IsInfinity(altitudeDelta))
            {
                error = "9.3 坡度合同的 P1/P2 高度差无效。";
                return false;
            }
            // With no climb, any horizontal distance satisfies the grade, so P2 is left as it is.
            if (altitudeDelta <= 1e-12)
            {
                actualSlopePercent = 0.0;
                return true;
            }
            // Run needed at the limit; a 12 m climb at 0.08 needs 150 m.
            double targetHorizontalDistance = altitudeDelta / requestedSlope;
            if (!(targetHorizontalDistance > 0.0) || double.IsNaN(targetHorizontalDistance) ||
                double.IsInfinity(targetHorizontalDistance))
            {
                error = "9.3 目标坡度对应的水平距离无效。";
                return false;
            }

            // Home starts use HomeGeo directly; other starts convert P1 to geodetic form.
            World9.GeoCoordinate p1Geo, p2Geo;
            if (startHome) p1Geo = _world.HomeGeo;
            else { World9.EnuVector p1 = start; _world.EnuToGeo(&p1, &p1Geo); }
            _world.EnuToGeo(_path + 2, &p2Geo);
            double p1Lat = World9.RadToDeg(p1Geo.LatitudeRad), p1Lon = World9.RadToDeg(p1Geo.LongitudeRad);
            double p2Lat = World9.RadToDeg(p2Geo.LatitudeRad), p2Lon = World9.RadToDeg(p2Geo.LongitudeRad);
            double currentBearing;
            double distance0 = ActiveCompensator.GeodesicInverseVincenty(p1Lat, p1Lon, p2Lat, p2Lon, out currentBearing, out _);
            if (!(distance0 > 1e-6) || double.IsNaN(distance0) || double.IsInfinity(distance0) ||
                double.IsNaN(currentBearing) || double.IsInfinity(currentBearing))
            {
                // P1/P2 share a horizontal position: take the bearing from a later path point.
                int horizontalOwnerIndex = _pathLength >= 6 ? _pathLength - 2 : _pathLength - 1;
                World9.GeoCoordinate bearingOwnerGeo;
                _world.EnuToGeo(_path + horizontalOwnerIndex, &bearingOwnerGeo);
                double ownerLat = World9.RadToDeg(bearingOwnerGeo.LatitudeRad);
                double ownerLon = World9.RadToDeg(bearingOwnerGeo.LongitudeRad);
                double ownerDistance = ActiveCompensator.GeodesicInverseVincenty(p1Lat, p1Lon, ownerLat, ownerLon,
                    out currentBearing, out _);
                if (!(ownerDistance > 1e-6) || double.IsNaN(ownerDistance) || double.IsInfinity(ownerDistance) ||
                    double.IsNaN(currentBearing) || double.IsInfinity(currentBearing))
                {
                    error = "9.3 没有可用于坡度段的模型方向。";
                    return false;
                }
            }
            // P2 stays put when the grade is already within the limit plus 1e-9 of slack. Only
            // too-steep segments are lengthened, never shortened. Example: 12 m over 100 m is 12%,
            // above 8%, so P2 is moved.
            actualSlopePercent = 100.0 * altitudeDelta / distance0;
            double allowedPercent = requestedSlope * 100.0;
            if (actualSlopePercent <= allowedPercent + ElroTecEngine.Mode2SlopeStrictMarginFraction93)
                return true;

            double distance = targetHorizontalDistance;
            double bestError = double.PositiveInfinity;
            double bestLat = double.NaN, bestLon = double.NaN, bestDistance = double.NaN;
            // Runs up to eight correction passes. Each pass projects the trial distance along the
            // bearing with the direct solution, measures it back with the inverse solution, and
            // adds the shortfall to the trial distance. The closest result is kept even if 1e-6 m
            // is never reached.
            for (int iteration = 0; iteration < 8; iteration++)
            {
                double directedLat, directedLon;
                ActiveCompensator.GeodesicDirectVincenty(p1Lat, p1Lon, currentBearing, distance,
                    out directedLat, out directedLon);
                double measuredBearing;
                double measuredDistance = ActiveCompensator.GeodesicInverseVincenty(p1Lat, p1Lon,
                    directedLat, directedLon, out measuredBearing, out _);
                if (!(measuredDistance > 0.0) || double.IsNaN(measuredDistance) || double.IsInfinity(measuredDistance))
                {
                    error = "9.3 坡度段测地闭合失败。";
                    return false;
                }
                double closureError = targetHorizontalDistance - measuredDistance;
                double absError = Math.Abs(closureError);
                if (absError < bestError)
                {
                    bestError = absError;
                    bestLat = directedLat;
                    bestLon = directedLon;
                    bestDistance = measuredDistance;
                }
                if (absError <= 1e-6) break;
                distance += closureError;
                if (!(distance > 0.0) || double.IsNaN(distance) || double.IsInfinity(distance))
                {
                    error = "9.3 坡度段闭合迭代失效。";
                    return false;
                }
            }
            if (double.IsNaN(bestLat) || double.IsNaN(bestLon) || !(bestDistance > 0.0) || double.IsNaN(bestDistance))
            {
                error = "9.3 没有得到可写入的坡度点。";
                return false;
            }
            // The geodetic altitude only feeds GeoToEnu. Up is restored afterwards, so only P2's
            // horizontal position moves.
            World9.GeoCoordinate corrected = new World9.GeoCoordinate(World9.DegToRad(bestLat), World9.DegToRad(bestLon),
                _homeAlt + slopePoint.Up);
            World9.EnuVector correctedP2;
            _world.GeoToEnu(&corrected, &correctedP2);
            correctedP2.Up = slopePoint.Up;
            _path[2] = correctedP2;
            // The slope is recomputed from the kept geodesic length and must stay within 1e-5
            // percentage points of the limit, a looser bound than the early-exit test.
            actualSlopePercent = 100.0 * altitudeDelta / bestDistance;
            if (actualSlopePercent > allowedPercent + 1e-5)
            {
                error = string.Format(CultureInfo.InvariantCulture,
                    "9.3 坡度上限闭合失败：上限={0:F9}%，实际={1:F9}%。", allowedPercent, actualSlopePercent);
                return false;
            }
            return true;
        }

        // Read-only check.  It recomputes the P1/P2 slope and never mutates the path.
        private unsafe bool TryMeasureMode2SlopeContract93(out double errorMeters, out double actualSlopePercent, out string error)
        {
            // errorMeters starts at infinity and is only overwritten on success paths that measure
            // something; with the contract off it stays infinite.
            errorMeters = double.PositiveInfinity;
            actualSlopePercent = double.NaN;
            error = string.Empty;
            if (!IsMode2SlopeContractEnabled93()) return true;
            if (_path == null || _pathLength < 3 || _world == null)
            {
                error = "9.3 坡度合同缺少 P1/P2。";
                return false;
            }
            double requestedSlope = RequestedMode2SlopeFraction93();
            if (double.IsNaN(requestedSlope) || requestedSlope < 0.0 ||
                requestedSlope >= ElroTecEngine.Mode2SlopeUpperExclusiveFraction93)
            {
                error = "9.3 坡度合同参数越界。";
                return false;
            }
            bool startHome = _envDim > 27 && _envData[27] > 0.5 && _envData[27] < 1.5;
            // The start altitude is slot 24, or P1's Up when slot 24 is missing or not finite. For
            // a home start the horizontal end is HomeGeo.
            double start0 = _envDim > 24 && !double.IsNaN(_envData[24]) && !double.IsInfinity(_envData[24]) ?
                _envData[24] : _path[1].Up;
            double altitudeDelta = Math.Abs(_path[2].Up - start0);
            World9.GeoCoordinate p1Geo, p2Geo;
            if (startHome) p1Geo = _world.HomeGeo;
            else _world.EnuToGeo(_path + 1, &p1Geo);
            _world.EnuToGeo(_path + 2, &p2Geo);
            double horizontal = ActiveCompensator.GeodesicInverseVincenty(
                World9.RadToDeg(p1Geo.LatitudeRad), World9.RadToDeg(p1Geo.LongitudeRad),
                World9.RadToDeg(p2Geo.LatitudeRad), World9.RadToDeg(p2Geo.LongitudeRad), out _, out _);
            if (!(horizontal > 0.0) || double.IsNaN(horizontal) || double.IsInfinity(horizontal))
            {
                error = "9.3 坡度段水平距离无效。";
                return false;
            }
            actualSlopePercent = 100.0 * altitudeDelta / horizontal;
            // For a zero grade any climb counts as error, given in metres of altitude rather than
            // distance.
            if (requestedSlope <= 1e-15)
            {
                errorMeters = altitudeDelta;
                return true;
            }
            if (altitudeDelta <= 1e-12)
            {
                actualSlopePercent = 0.0;
                errorMeters = 0.0;
                return true;
            }
            double allowedPercent = requestedSlope * 100.0;
            if (actualSlopePercent <= allowedPercent + ElroTecEngine.Mode2SlopeStrictMarginFraction93)
            {
                errorMeters = 0.0;
                return true;
            }
            // The error is how far P2 falls short of the minimum horizontal
            // distance altitudeDelta / slope.
            double minimumHorizontalDistance = altitudeDelta / requestedSlope;
            // Example: a 12 m climb at 0.08 needs 150 m, so a 140 m horizontal gives an error of
            // 10 m.
            errorMeters = Math.Max(0.0, minimumHorizontalDistance - horizontal);
            return true;
        }

        private unsafe double RequiredSlopeRadius93(double taskAltRel)
        {
            if (IsMode2SlopeContractEnabled93())
            {
                // Mode 2: use P2's existing horizontal distance, otherwise 1.
                if (_path != null && _pathLength > 2)
                {
                    // Measured from the ENU origin, not from P1.
                    double distance = Math.Sqrt(_path[2].East * _path[2].East +
                        _path[2].North * _path[2].North);
                    if (distance > 1e-6 && !double.IsNaN(distance) && !double.IsInfinity(distance))
                        return distance;
                }
                return 1.0;
            }
            // Outside mode two, the radius is the task altitude over MaxSlope, with 0.1 used when
            // the parameters are absent or not positive, and at least 1. Example: 50 m at 0.1
            // gives 500 m; a negative or non-finite altitude counts as zero and gives 1.
            double fraction = _energyParamsPtr != null ? _energyParamsPtr->MaxSlope : 0.1;
            if (!(fraction > 1e-15) || double.IsNaN(fraction) || double.IsInfinity(fraction)) fraction = 0.1;
            double incomingAltitude = taskAltRel;
            if (!(incomingAltitude >= 0.0) || double.IsNaN(incomingAltitude) || double.IsInfinity(incomingAltitude))
                incomingAltitude = 0.0;
            double radius = incomingAltitude / fraction;
            if (!(radius > 1.0) || double.IsNaN(radius) || double.IsInfinity(radius))
                radius = 1.0;
            return radius;
        }

    }
}
