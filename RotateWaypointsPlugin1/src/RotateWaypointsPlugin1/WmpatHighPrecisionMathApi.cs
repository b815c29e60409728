/*
 * Turns bearing/distance rows into geographic waypoints on a sphere, starting from a base
 * latitude, longitude and altitude. Each row is first summed into a decimal north/east mother
 * state whose exact text key shows a return to an earlier state; a second pass then places each
 * row, reusing stored placements of revisited states. The Contract value picks the placement rule:
 * per-leg direct solves from a terminal or initial bearing, closure snapping with a re-solved
 * predecessor, or projection of the decimal state from the base. Other public methods append to,
 * invert and sample that projection over shared spherical helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Holds no mutable static state: every method works only on its arguments and the constants
    /// below, so results depend only on inputs.
    /// </summary>
    public static class WmpatHighPrecisionMathApi
    {
        /// <summary>
        /// Within this class it appears only in RadiusEqualizedForwardLength and
        /// TryInitialBearingDirect, where it is multiplied in and divided out again, so the angular
        /// distance comes out as meters over MpDistanceRadiusMeters.
        /// </summary>
        public const double MpForwardRadiusMeters = 6378100;
        /// <summary>
        /// Sphere radius behind every distance measurement, the mother-state projection and its
        /// inverse, the terminal-bearing solve, circle intersection and great-circle sampling; one
        /// full circumference of it is the lift step used when unprojecting near a reference.
        /// </summary>
        public const double MpDistanceRadiusMeters = 6371000;
        /// <summary>
        /// Digit count for formatted coordinate text, used whenever a caller passes a value outside
        /// 0 through 15.
        /// </summary>
        public const int DefaultCoordinateDecimals = 13;

        /// <summary>
        /// Placement rule for TryGenerateChain; AutoUnified is resolved to a concrete value and
        /// reported back in ChainResult.EffectiveContract.
        /// </summary>
        public enum Contract
        {
            /// <summary>
            /// Becomes MpLegExactWithAffineClosure when pass 1 finds any repeated mother state,
            /// otherwise MpLegExact.
            /// </summary>
            AutoUnified = 0,
            /// <summary>
            /// New points come from TryTerminalBearingDirect; a revisited state is solved afresh
            /// from the previous point like any other leg, though it keeps the stored altitude.
            /// </summary>
            MpLegExact = 1,
            /// <summary>
            /// New points come from TryInitialBearingDirect; a row that reaches an already placed
            /// state snaps to that placement.
            /// </summary>
            ClosureExact = 2,
            /// <summary>
            /// Combines terminal-bearing legs with the snapping of revisited states.
            /// </summary>
            MpLegExactWithAffineClosure = 3,
            /// <summary>
            /// Handled entirely by TryGenerateMotherProjectedChain: each new state is projected
            /// from the base instead of being reached leg by leg.
            /// </summary>
            HighPrecisionMotherProjection = 4
        }

        /// <summary>
        /// One output waypoint with its placement, the decimal mother state that produced it, the
        /// requested row, and observations measured from the point before it. Setters are internal
        /// because the closure branch of TryGenerateChain rewrites a point that was already added.
        /// </summary>
        public sealed class ChainPoint
        {
            /// <summary>
            /// Zero-based position in the returned list; TryAppendMotherProjectedChain renumbers
            /// copied points to their new positions.
            /// </summary>
            public int Index { get; internal set; }
            public double Latitude { get; internal set; }
            public double Longitude { get; internal set; }
            public double Altitude { get; internal set; }
            /// <summary>
            /// Fixed-decimal text from FormatCoordinate; when a row takes a stored placement it
            /// also takes the stored text, so the repeated points print identically.
            /// </summary>
            public string LatitudeText { get; internal set; }
            public string LongitudeText { get; internal set; }

            /// <summary>
            /// Cumulative decimal north offset from the base after this row; together with
            /// DesignEastMeters it is the state that TryAppendMotherProjectedChain resumes from.
            /// </summary>
            public decimal DesignNorthMeters { get; internal set; }
            public decimal DesignEastMeters { get; internal set; }

            /// <summary>
            /// The input bearing reduced to [0, 360), e.g. -90 is stored as 270.
            /// </summary>
            public double RequestedBearingDegrees { get; internal set; }
            /// <summary>
            /// Raw input distance; TryGenerateChain treats it as the slant table distance, while
            /// the projection paths add it straight into the horizontal mother state.
            /// </summary>
            public double RequestedDistanceMeters { get; internal set; }

            // The horizontal observation X1 whose effective-radius forward length reproduces the
            // requested WMPAT table distance together with altitude.
            public double HorizontalObservationTargetMeters { get; internal set; }

            // WMPAT MP-format observable values derived from the final polar coordinates.
            // The input command word is not copied here.
            public double MpHorizontalObservationMeters { get; internal set; }
            /// <summary>
            /// Slant length: MpHorizontalDistance combined with the altitude change by Pythagoras,
            /// e.g. 80 m horizontal and 60 m vertical give 100 m.
            /// </summary>
            public double MpTableObservationMeters { get; internal set; }
            /// <summary>
            /// Bearing from the previous point toward this one, as InitialBearing measures it at
            /// departure.
            /// </summary>
            public double MpInitialBearingObservationDegrees { get; internal set; }
            /// <summary>
            /// Bearing on arrival at this point, which is the quantity TryTerminalBearingDirect
            /// solves for in the MpLegExact contracts.
            /// </summary>
            public double MpContinuousAzObservationDegrees { get; internal set; }

            /// <summary>
            /// True when this row's mother state was already in the observed-state map at the
            /// moment the row was placed, which includes a return to the base.
            /// </summary>
            public bool ReusedMotherState { get; internal set; }
            /// <summary>
            /// In TryGenerateChain only set when a closure contract snapped this row to a stored
            /// placement; for new rows in the projection paths it simply mirrors ReusedMotherState.
            /// </summary>
            public bool ClosedLoopHere { get; internal set; }
        }

        /// <summary>
        /// Outcome of a successful generate or append call.
        /// </summary>
        public sealed class ChainResult
        {
            /// <summary>
            /// The contract actually applied, never AutoUnified.
            /// </summary>
            public Contract EffectiveContract { get; internal set; }
            /// <summary>
            /// Set from the decimal mother states alone, so it reports a repeated state even when
            /// the applied contract does not snap to it.
            /// </summary>
            public bool ContainsClosedLoop { get; internal set; }
            /// <summary>
            /// Read-only wrapper over the list built during the call.
            /// </summary>
            public IList<ChainPoint> Points { get; internal set; }
        }

        /// <summary>
        /// Stored placement of one mother state, keyed by its state text, so later rows that reach
        /// the same state can reuse its coordinates, text and altitude.
        /// </summary>
        private sealed class MotherObservation
        {
            internal double Lat;
            internal double Lon;
            internal double Alt;
            internal string LatText;
            internal string LonText;
            /// <summary>
            /// Row that first placed the state, or -1 for the base; TryGenerateChain adds one to
            /// find the first leg of a closing loop.
            /// </summary>
            internal int PointIndex;
        }

        /// <summary>
        /// Converts a decimal feasibility-table row into exact heterogeneous targets:
        /// ordinary legs keep requested bearing/X1; closure rows point to earlier mother states;
        /// revisiting a state introduces a non-horizontal affine node/loop mutation.
        /// </summary>
        public static bool TryGenerateChain(
            double baseLatitude,
            double baseLongitude,
            double baseAltitude,
            double defaultWaypointAltitude,
            IList<double> bearingsDegrees,
            IList<double> distancesMeters,
            int coordinateDecimals,
            Contract contract,
            out ChainResult result,
            out string failure)
        {
            // Both outs are assigned before any check, so every false return leaves result null
            // and failure set.
            result = null;
            failure = null;
            // The base must be finite and inside the latitude and longitude ranges; 180 is
            // accepted here and later normalized to -180.
            if (!IsFinite(baseLatitude) || !IsFinite(baseLongitude) ||
                baseLatitude < -90d || baseLatitude > 90d ||
                baseLongitude < -180d || baseLongitude > 180d)
            {
                failure = "WMPAT base coordinate is invalid.";
                return false;
            }
            if (!IsFinite(baseAltitude) || !IsFinite(defaultWaypointAltitude))
            {
                failure = "WMPAT altitude is invalid.";
                return false;
            }
            // Rows come in bearing/distance pairs, so the lists must be non-null, non-empty and
            // equal in length.
            if (bearingsDegrees == null || distancesMeters == null ||
                bearingsDegrees.Count == 0 || bearingsDegrees.Count != distancesMeters.Count)
            {
                failure = "WMPAT bearing/distance arrays are invalid.";
                return false;
            }
            // An out-of-range digit count is replaced rather than rejected.
            if (coordinateDecimals < 0 || coordinateDecimals > 15)
                coordinateDecimals = DefaultCoordinateDecimals;

            // The projection contract skips both passes below and runs its own state loop.
            if (contract == Contract.HighPrecisionMotherProjection)
            {
                return TryGenerateMotherProjectedChain(
                    baseLatitude, baseLongitude, baseAltitude, defaultWaypointAltitude,
                    bearingsDegrees, distancesMeters, coordinateDecimals,
                    out result, out failure);
            }

            // Index 0 of each array is the base state (0, 0) and index i+1 the state after row i,
            // so the arrays have one more slot than there are rows.
            int pointCount = bearingsDegrees.Count;
            decimal[] north = new decimal[pointCount + 1];
            decimal[] east = new decimal[pointCount + 1];
            string[] stateKey = new string[pointCount + 1];

            stateKey[0] = BuildStateKey(0m, 0m);
            bool requestedTableContainsAffineRevisit = false;
            // Maps each state text to the first index that reached it; a hit means the command
            // revisits a state, e.g. 100 m at 0, 90, 180 and 270 degrees sums back to 0|0.
            Dictionary<string, int> firstVisit = new Dictionary<string, int>(StringComparer.Ordinal);
            firstVisit[stateKey[0]] = 0;

            // Pass 1: exactly integrate the authoritative decimal mother command.
            for (int i = 0; i < pointCount; i++)
            {
                // Normalize360 keeps NaN and turns infinity into NaN, so the finite check below
                // also rejects bad bearings; 370 becomes 10.
                double azimuth = Normalize360(bearingsDegrees[i]);
                double distance = distancesMeters[i];
                if (!IsFinite(azimuth) || !IsFinite(distance) || distance < 0d)
                {
                    failure = "WMPAT command contains an invalid bearing or distance at index " +
                              i.ToString(CultureInfo.InvariantCulture) + ".";
                    return false;
                }
                decimal distanceDecimal;
                // Distances outside the decimal range cannot enter the mother state and end the
                // call.
                if (!TryDecimal(distance, out distanceDecimal))
                {
                    failure = "WMPAT distance cannot be represented by the mother decimal state.";
                    return false;
                }

                decimal dn, de;
                // Cardinal bearings give exact decimal components; other bearings multiply by
                // decimal copies of the double cosine and sine.
                GetDesignVector(azimuth, distanceDecimal, out dn, out de);

                // Decimal addition is always checked, so a sum beyond the decimal range throws
                // here instead of wrapping or becoming infinite.
                try
                {
                    north[i + 1] = north[i] + dn;
                    east[i + 1] = east[i] + de;
                }
                catch (OverflowException)
                {
                    failure = "WMPAT mother state overflow.";
                    return false;
                }

                // Equality is an exact text comparison, so a state that misses an earlier one by
                // any nonzero amount counts as new.
                stateKey[i + 1] = BuildStateKey(north[i + 1], east[i + 1]);
                int previous;
                if (firstVisit.TryGetValue(stateKey[i + 1], out previous))
                    requestedTableContainsAffineRevisit = true;
                else
                    firstVisit[stateKey[i + 1]] = i + 1;
            }

            // AutoUnified is settled here from the pass-1 revisit flag; explicit contracts pass
            // through unchanged.
            Contract effective = contract;
            if (effective == Contract.AutoUnified)
                effective = requestedTableContainsAffineRevisit ? Contract.MpLegExactWithAffineClosure : Contract.MpLegExact;

            // Unlike firstVisit, this map is filled as points are placed, so a lookup only finds
            // states placed by earlier rows; it is seeded with the base so a return to 0|0 reuses
            // the base coordinates and base altitude.
            List<ChainPoint> points = new List<ChainPoint>(pointCount);
            Dictionary<string, MotherObservation> observedStates = new Dictionary<string, MotherObservation>(StringComparer.Ordinal);
            observedStates[stateKey[0]] = new MotherObservation
            {
                Lat = baseLatitude,
                Lon = NormalizeLongitude(baseLongitude),
                Alt = baseAltitude,
                LatText = FormatCoordinate(baseLatitude, coordinateDecimals),
                LonText = FormatCoordinate(NormalizeLongitude(baseLongitude), coordinateDecimals),
                PointIndex = -1
            };

            // Position of the point before the current row; every leg is solved from it and every
            // observation measured from it.
            double currentLatitude = baseLatitude;
            double currentLongitude = NormalizeLongitude(baseLongitude);
            double currentAltitude = baseAltitude;

            // Pass 2: assign observable values.  A horizontal-preserving lift/descent is valid;
            // an affine AGL node move and its AGL closure move are valid geometry-editor operations.
            for (int i = 0; i < pointCount; i++)
            {
                // Keys come from pass 1, so pass 2 only places states and never recomputes them.
                string key = stateKey[i + 1];
                MotherObservation observed;
                bool reused = observedStates.TryGetValue(key, out observed);
                // A revisited state keeps its stored altitude; any new state gets the default
                // waypoint altitude.
                double targetAltitude = reused ? observed.Alt : defaultWaypointAltitude;

                double targetHorizontalObservation;
                // Converts the requested slant distance into the horizontal leg for this altitude
                // change, e.g. 100 m with a 60 m climb leaves 80 m; a climb larger than the
                // distance has no solution.
                if (!TryHorizontalDistanceForTableDistance(
                        distancesMeters[i], targetAltitude - currentAltitude, out targetHorizontalObservation))
                {
                    failure = "WMPAT vertical inverse has no real solution at index " +
                              i.ToString(CultureInfo.InvariantCulture) + ".";
                    return false;
                }

                double latFinal;
                double lonFinal;
                string latText;
                string lonText;
                bool closedLoopHere = false;

                // Closure snapping needs both a closure contract and a state placed by an earlier
                // row in this pass.
                if (IsClosureContract(effective) && reused)
                {
                    // Exact geometric intersection: the predecessor may float in altitude, because
                    // both the predecessor-forward return and requested closure-inverse are exact.
                    int closureSourceIndex = observed.PointIndex + 1;
                    // Legs in the loop, e.g. a square from the base back to it closes at i = 3
                    // with source 0 and count 4.
                    int closureLegCount = i + 1 - closureSourceIndex;

                    // A decimal-table row that merely revisits the base is not an AGL
                    // node-closure pair.  Keep every base-AGL constraint exact instead of
                    // importing an arbitrary waypoint altitude through predecessor adjustment.
                    bool previousWasReused = i >= 1 && points[i - 1].ReusedMotherState;
                    // Only loops of at least three legs whose predecessor was freshly placed get
                    // the predecessor re-solved; shorter loops such as out-and-back just snap.
                    if (closureLegCount >= 3 && i >= 1 && !previousWasReused)
                    {
                        // Point i-2 begins leg i-1; its coordinates and altitude form the centre
                        // of the first circle.
                        ChainPoint predecessorOfClosure = i >= 2 ? points[i - 2] : null;
                        double closureBaseLatitude = predecessorOfClosure == null ? baseLatitude : predecessorOfClosure.Latitude;
                        double closureBaseLongitude = predecessorOfClosure == null ? baseLongitude : predecessorOfClosure.Longitude;
                        double closureBaseAltitude = predecessorOfClosure == null ? baseAltitude : predecessorOfClosure.Altitude;

                        // This branch has true bearing/table pairs at both closure boundaries.
                        // Placing the predecessor at the exact returning-leg table target on its
                        // required offset line lets the final great-circle leg consume its true
                        // closing distance while the predecessor is solved in altitude.
                        double forcedAltitude = defaultWaypointAltitude;
                        double predecessorHorizontal;
                        double closureHorizontal;
                        // The predecessor is held at the default altitude; radius one is leg i-1's
                        // horizontal length from its start, radius two the closing leg's
                        // horizontal length back from the stored state, each derived from its own
                        // slant distance and altitude change.
                        if (!TryHorizontalDistanceForTableDistance(
                                distancesMeters[i - 1], forcedAltitude - closureBaseAltitude, out predecessorHorizontal) ||
                            !TryHorizontalDistanceForTableDistance(
                                distancesMeters[i], observed.Alt - forcedAltitude, out closureHorizontal))
                        {
                            failure = "WMPAT closure vertical inverse has no real solution.";
                            return false;
                        }

                        double closureChoiceLatitude;
                        double closureChoiceLongitude;
                        // Placing leg i-1 along its requested bearing gives a guess used only to
                        // pick between the two circle intersections.
                        if (!TryInitialBearingDirect(
                                closureBaseLatitude, closureBaseLongitude, bearingsDegrees[i - 1],
                                predecessorHorizontal,
                                out closureChoiceLatitude, out closureChoiceLongitude))
                        {
                            failure = "WMPAT closure predictor failed.";
                            return false;
                        }

                        double predecessorLatitude;
                        double predecessorLongitude;
                        // The intersection nearest the guess lies at the right horizontal distance
                        // from both the leg's start and the closing state, so both table distances
                        // hold for the moved predecessor.
                        if (!TrySphericalCircleIntersection(
                                closureBaseLatitude, closureBaseLongitude, predecessorHorizontal,
                                observed.Lat, observed.Lon, closureHorizontal,
                                closureChoiceLatitude, closureChoiceLongitude,
                                out predecessorLatitude, out predecessorLongitude))
                        {
                            failure = "WMPAT exact closure circles do not intersect for the requested command word.";
                            return false;
                        }

                        // Rewrites the already added predecessor in place, including observations
                        // measured from its own start point.
                        ChainPoint previousPoint = points[i - 1];
                        previousPoint.Latitude = predecessorLatitude;
                        previousPoint.Longitude = predecessorLongitude;
                        previousPoint.Altitude = forcedAltitude;
                        previousPoint.LatitudeText = FormatCoordinate(predecessorLatitude, coordinateDecimals);
                        previousPoint.LongitudeText = FormatCoordinate(predecessorLongitude, coordinateDecimals);
                        previousPoint.HorizontalObservationTargetMeters = predecessorHorizontal;
                        previousPoint.MpHorizontalObservationMeters = MpHorizontalDistance(
                            closureBaseLatitude, closureBaseLongitude, predecessorLatitude, predecessorLongitude);
                        previousPoint.MpTableObservationMeters = MpTableDistance(
                            closureBaseLatitude, closureBaseLongitude, closureBaseAltitude,
                            predecessorLatitude, predecessorLongitude, forcedAltitude);
                        previousPoint.MpInitialBearingObservationDegrees = InitialBearing(
                            closureBaseLatitude, closureBaseLongitude, predecessorLatitude, predecessorLongitude);
                        previousPoint.MpContinuousAzObservationDegrees = MpContinuousAz(
                            closureBaseLatitude, closureBaseLongitude, predecessorLatitude, predecessorLongitude);

                        // The predecessor's state entry was created when it was placed, so it is
                        // moved too and any later revisit of that state reuses the new position.
                        string ownKey = stateKey[i];
                        MotherObservation ownObservation;
                        if (observedStates.TryGetValue(ownKey, out ownObservation))
                        {
                            ownObservation.Lat = predecessorLatitude;
                            ownObservation.Lon = predecessorLongitude;
                            ownObservation.Alt = forcedAltitude;
                            ownObservation.LatText = previousPoint.LatitudeText;
                            ownObservation.LonText = previousPoint.LongitudeText;
                        }

                        // The closing leg is then measured from the moved predecessor, and its
                        // horizontal target becomes the closure radius.
                        currentLatitude = predecessorLatitude;
                        currentLongitude = predecessorLongitude;
                        currentAltitude = forcedAltitude;
                        targetHorizontalObservation = closureHorizontal;
                    }

                    // Every snapping row, whether or not its predecessor moved, ends exactly on
                    // the stored placement and its text.
                    latFinal = observed.Lat;
                    lonFinal = observed.Lon;
                    targetAltitude = observed.Alt;
                    latText = observed.LatText;
                    lonText = observed.LonText;
                    closedLoopHere = true;
                }
                else
                {
                    bool ok;
                    // This path also serves closure contracts for new states and MpLegExact for
                    // revisited ones, which are placed afresh.
                    if (effective == Contract.MpLegExact || effective == Contract.MpLegExactWithAffineClosure)
                        ok = TryTerminalBearingDirect(
                            currentLatitude, currentLongitude,
                            bearingsDegrees[i],
                            targetHorizontalObservation, out latFinal, out lonFinal);
                    else
                        ok = TryInitialBearingDirect(
                            currentLatitude, currentLongitude,
                            bearingsDegrees[i],
                            targetHorizontalObservation, out latFinal, out lonFinal);
                    if (!ok)
                    {
                        failure = "WMPAT geographic direct solve failed at index " +
                                  i.ToString(CultureInfo.InvariantCulture) + ".";
                        return false;
                    }
                    // Writing the entry here also replaces a revisited state's earlier placement
                    // under MpLegExact, so later lookups use the newest one while its altitude
                    // still came from the old entry.
                    latText = FormatCoordinate(latFinal, coordinateDecimals);
                    lonText = FormatCoordinate(lonFinal, coordinateDecimals);
                    observedStates[key] = new MotherObservation
                    {
                        Lat = latFinal,
                        Lon = lonFinal,
                        Alt = targetAltitude,
                        LatText = latText,
                        LonText = lonText,
                        PointIndex = i
                    };
                }

                // Observations are measured from the current point, which the closure branch may
                // have moved, to the final placement.
                ChainPoint point = new ChainPoint
                {
                    Index = i,
                    Latitude = latFinal,
                    Longitude = lonFinal,
                    Altitude = targetAltitude,
                    LatitudeText = latText,
                    LongitudeText = lonText,
                    DesignNorthMeters = north[i + 1],
                    DesignEastMeters = east[i + 1],
                    RequestedBearingDegrees = Normalize360(bearingsDegrees[i]),
                    RequestedDistanceMeters = distancesMeters[i],
                    HorizontalObservationTargetMeters = targetHorizontalObservation,
                    MpHorizontalObservationMeters = MpHorizontalDistance(currentLatitude, currentLongitude, latFinal, lonFinal),
                    MpTableObservationMeters = MpTableDistance(currentLatitude, currentLongitude, currentAltitude, latFinal, lonFinal, targetAltitude),
                    MpInitialBearingObservationDegrees = InitialBearing(currentLatitude, currentLongitude, latFinal, lonFinal),
                    MpContinuousAzObservationDegrees = MpContinuousAz(currentLatitude, currentLongitude, latFinal, lonFinal),
                    ReusedMotherState = reused,
                    ClosedLoopHere = closedLoopHere
                };
                points.Add(point);
                // The next row starts from this point at its assigned altitude.
                currentLatitude = latFinal;
                currentLongitude = lonFinal;
                currentAltitude = targetAltitude;
            }

            // ContainsClosedLoop reports the pass-1 revisit flag whether or not any snapping
            // happened.
            result = new ChainResult
            {
                EffectiveContract = effective,
                ContainsClosedLoop = requestedTableContainsAffineRevisit,
                Points = points.AsReadOnly()
            };
            return true;
        }

        private static bool TryGenerateMotherProjectedChain(
            double baseLatitude,
            double baseLongitude,
            double baseAltitude,
            double defaultWaypointAltitude,
            IList<double> bearingsDegrees,
            IList<double> distancesMeters,
            int coordinateDecimals,
            out ChainResult result,
            out string failure)
        {
            // Relies on TryGenerateChain having already validated the base, altitudes, list shapes
            // and digit count.
            result = null;
            failure = null;
            // Same state layout as TryGenerateChain: slot 0 is the base, slot i+1 the state after
            // row i.
            int pointCount = bearingsDegrees.Count;
            decimal[] north = new decimal[pointCount + 1];
            decimal[] east = new decimal[pointCount + 1];
            string[] stateKey = new string[pointCount + 1];

            stateKey[0] = BuildStateKey(0m, 0m);
            bool requestedTableContainsRepeatedState = false;
            Dictionary<string, int> firstVisit = new Dictionary<string, int>(StringComparer.Ordinal);
            firstVisit[stateKey[0]] = 0;

            for (int i = 0; i < pointCount; i++)
            {
                double azimuth = Normalize360(bearingsDegrees[i]);
                double distance = distancesMeters[i];
                if (!IsFinite(azimuth) || !IsFinite(distance) || distance < 0d)
                {
                    failure = "HighPrecision mother command contains an invalid bearing or distance at index " +
                              i.ToString(CultureInfo.InvariantCulture) + ".";
                    return false;
                }

                decimal distanceDecimal;
                if (!TryDecimal(distance, out distanceDecimal))
                {
                    failure = "HighPrecision distance cannot be represented by the decimal mother state.";
                    return false;
                }

                decimal dn, de;
                // Quadrant-reduced vector: 30 and 210 degrees share the local angle 30, so their
                // vectors are exact opposites and equal distances cancel back to 0|0.
                GetHighPrecisionMotherVector(azimuth, distanceDecimal, out dn, out de);

                try
                {
                    north[i + 1] = north[i] + dn;
                    east[i + 1] = east[i] + de;
                }
                catch (OverflowException)
                {
                    failure = "HighPrecision mother state overflow.";
                    return false;
                }

                // This flag only feeds ContainsClosedLoop; placement below relies on
                // observedStates.
                stateKey[i + 1] = BuildStateKey(north[i + 1], east[i + 1]);
                int previous;
                if (firstVisit.TryGetValue(stateKey[i + 1], out previous))
                    requestedTableContainsRepeatedState = true;
                else
                    firstVisit[stateKey[i + 1]] = i + 1;
            }

            List<ChainPoint> points = new List<ChainPoint>(pointCount);
            Dictionary<string, MotherObservation> observedStates = new Dictionary<string, MotherObservation>(StringComparer.Ordinal);
            // Seeding the base lets a row that sums back to 0|0 reuse the base coordinates and
            // base altitude.
            observedStates[stateKey[0]] = new MotherObservation
            {
                Lat = baseLatitude,
                Lon = NormalizeLongitude(baseLongitude),
                Alt = baseAltitude,
                LatText = FormatCoordinate(baseLatitude, coordinateDecimals),
                LonText = FormatCoordinate(NormalizeLongitude(baseLongitude), coordinateDecimals),
                PointIndex = -1
            };

            double currentLatitude = baseLatitude;
            double currentLongitude = NormalizeLongitude(baseLongitude);
            double currentAltitude = baseAltitude;

            for (int i = 0; i < pointCount; i++)
            {
                string key = stateKey[i + 1];
                MotherObservation observed;
                bool reused = observedStates.TryGetValue(key, out observed);
                double latFinal;
                double lonFinal;
                double targetAltitude;
                string latText;
                string lonText;

                // A revisited state reuses the earlier point exactly, including its altitude, with
                // no leg solve.
                if (reused)
                {
                    latFinal = observed.Lat;
                    lonFinal = observed.Lon;
                    targetAltitude = observed.Alt;
                    latText = observed.LatText;
                    lonText = observed.LonText;
                }
                else
                {
                    // New states sit at the default altitude and are projected straight from the
                    // base, so their position does not depend on earlier points' rounding.
                    targetAltitude = defaultWaypointAltitude;
                    if (!TryProjectMotherState(baseLatitude, baseLongitude,
                            north[i + 1], east[i + 1], out latFinal, out lonFinal))
                    {
                        failure = "HighPrecision mother-state projection failed at index " +
                                  i.ToString(CultureInfo.InvariantCulture) + ".";
                        return false;
                    }
                    latText = FormatCoordinate(latFinal, coordinateDecimals);
                    lonText = FormatCoordinate(lonFinal, coordinateDecimals);
                    observedStates[key] = new MotherObservation
                    {
                        Lat = latFinal,
                        Lon = lonFinal,
                        Alt = targetAltitude,
                        LatText = latText,
                        LonText = lonText,
                        PointIndex = i
                    };
                }

                // Observations here are measured, not targeted: the horizontal target equals the
                // measured horizontal distance, and the slant length adds the altitude change.
                double horizontalObservation = MpHorizontalDistance(
                    currentLatitude, currentLongitude, latFinal, lonFinal);
                double verticalDelta = targetAltitude - currentAltitude;
                double tableObservation = Math.Sqrt(
                    horizontalObservation * horizontalObservation + verticalDelta * verticalDelta);
                double initialBearing = InitialBearing(currentLatitude, currentLongitude, latFinal, lonFinal);
                double continuousAz = MpContinuousAz(currentLatitude, currentLongitude, latFinal, lonFinal);

                points.Add(new ChainPoint
                {
                    Index = i,
                    Latitude = latFinal,
                    Longitude = lonFinal,
                    Altitude = targetAltitude,
                    LatitudeText = latText,
                    LongitudeText = lonText,
                    DesignNorthMeters = north[i + 1],
                    DesignEastMeters = east[i + 1],
                    RequestedBearingDegrees = Normalize360(bearingsDegrees[i]),
                    RequestedDistanceMeters = distancesMeters[i],
                    HorizontalObservationTargetMeters = horizontalObservation,
                    MpHorizontalObservationMeters = horizontalObservation,
                    MpTableObservationMeters = tableObservation,
                    MpInitialBearingObservationDegrees = initialBearing,
                    MpContinuousAzObservationDegrees = continuousAz,
                    ReusedMotherState = reused,
                    ClosedLoopHere = reused
                });

                currentLatitude = latFinal;
                currentLongitude = lonFinal;
                currentAltitude = targetAltitude;
            }

            result = new ChainResult
            {
                EffectiveContract = Contract.HighPrecisionMotherProjection,
                ContainsClosedLoop = requestedTableContainsRepeatedState,
                Points = points.AsReadOnly()
            };
            return true;
        }

        public static bool TryAppendMotherProjectedChain(
            double baseLatitude,
            double baseLongitude,
            double baseAltitude,
            double defaultWaypointAltitude,
            IList<ChainPoint> existingPoints,
            IList<double> newBearingsDegrees,
            IList<double> newDistancesMeters,
            int coordinateDecimals,
            out ChainResult result,
            out string failure)
        {
            result = null;
            failure = null;
            // Validates the base as TryGenerateChain does; existingPoints may be null, meaning
            // there is nothing to copy.
            if (!IsFinite(baseLatitude) || !IsFinite(baseLongitude) ||
                baseLatitude < -90d || baseLatitude > 90d ||
                baseLongitude < -180d || baseLongitude > 180d ||
                !IsFinite(baseAltitude) || !IsFinite(defaultWaypointAltitude))
            {
                failure = "HighPrecision append origin is invalid.";
                return false;
            }
            if (newBearingsDegrees == null || newDistancesMeters == null ||
                newBearingsDegrees.Count == 0 || newBearingsDegrees.Count != newDistancesMeters.Count)
            {
                failure = "HighPrecision append command arrays are invalid.";
                return false;
            }
            if (coordinateDecimals < 0 || coordinateDecimals > 15)
                coordinateDecimals = DefaultCoordinateDecimals;

            List<ChainPoint> points = new List<ChainPoint>();
            Dictionary<string, MotherObservation> observedStates = new Dictionary<string, MotherObservation>(StringComparer.Ordinal);
            Dictionary<string, int> firstVisit = new Dictionary<string, int>(StringComparer.Ordinal);
            string rootKey = BuildStateKey(0m, 0m);
            // The base is seeded as state 0|0 so new rows that return to the origin reuse the base
            // placement.
            observedStates[rootKey] = new MotherObservation
            {
                Lat = baseLatitude,
                Lon = NormalizeLongitude(baseLongitude),
                Alt = baseAltitude,
                LatText = FormatCoordinate(baseLatitude, coordinateDecimals),
                LonText = FormatCoordinate(NormalizeLongitude(baseLongitude), coordinateDecimals),
                PointIndex = -1
            };
            firstVisit[rootKey] = 0;
            bool containsRepeatedState = false;

            // Running mother state and position start at the base and are advanced by each copied
            // point.
            decimal currentNorth = 0m;
            decimal currentEast = 0m;
            double currentLatitude = baseLatitude;
            double currentLongitude = NormalizeLongitude(baseLongitude);
            double currentAltitude = baseAltitude;

            if (existingPoints != null)
            {
                for (int i = 0; i < existingPoints.Count; i++)
                {
                    ChainPoint source = existingPoints[i];
                    // A null entry ends the call; points copied so far are dropped with the failed
                    // result.
                    if (source == null)
                    {
                        failure = "HighPrecision append contains a null existing point.";
                        return false;
                    }
                    // Copies leave the caller's points unchanged while Index is rewritten.
                    ChainPoint copied = CloneChainPoint(source);
                    copied.Index = points.Count;
                    points.Add(copied);
                    // The copied point's stored design state is taken as-is, so appended rows
                    // continue from its exact decimal state.
                    currentNorth = copied.DesignNorthMeters;
                    currentEast = copied.DesignEastMeters;
                    string existingKey = BuildStateKey(currentNorth, currentEast);
                    int firstIndex;
                    if (firstVisit.TryGetValue(existingKey, out firstIndex))
                        containsRepeatedState = true;
                    else
                        firstVisit[existingKey] = i + 1;
                    // Only the first placement of a state is recorded, so a later duplicate, or a
                    // copied point at 0|0, keeps the earlier placement or the base.
                    if (!observedStates.ContainsKey(existingKey))
                    {
                        observedStates[existingKey] = new MotherObservation
                        {
                            Lat = copied.Latitude,
                            Lon = copied.Longitude,
                            Alt = copied.Altitude,
                            LatText = copied.LatitudeText,
                            LonText = copied.LongitudeText,
                            PointIndex = i
                        };
                    }
                    currentLatitude = copied.Latitude;
                    currentLongitude = copied.Longitude;
                    currentAltitude = copied.Altitude;
                }
            }

            // New rows get the same validation and decimal accumulation as the projection
            // contract, continuing from the last copied state.
            for (int i = 0; i < newBearingsDegrees.Count; i++)
            {
                double azimuth = Normalize360(newBearingsDegrees[i]);
                double distance = newDistancesMeters[i];
                if (!IsFinite(azimuth) || !IsFinite(distance) || distance < 0d)
                {
                    failure = "HighPrecision append command is invalid at index " +
                              i.ToString(CultureInfo.InvariantCulture) + ".";
                    return false;
                }
                decimal distanceDecimal;
                if (!TryDecimal(distance, out distanceDecimal))
                {
                    failure = "HighPrecision append distance cannot be represented by the mother decimal state.";
                    return false;
                }
                decimal dn, de;
                GetHighPrecisionMotherVector(azimuth, distanceDecimal, out dn, out de);
                try
                {
                    currentNorth += dn;
                    currentEast += de;
                }
                catch (OverflowException)
                {
                    failure = "HighPrecision append mother state overflow.";
                    return false;
                }

                // Lookups cover the base, all copied points and rows appended earlier in this
                // call.
                string stateKey = BuildStateKey(currentNorth, currentEast);
                MotherObservation observed;
                bool reused = observedStates.TryGetValue(stateKey, out observed);
                double latFinal;
                double lonFinal;
                double targetAltitude;
                string latText;
                string lonText;
                if (reused)
                {
                    latFinal = observed.Lat;
                    lonFinal = observed.Lon;
                    targetAltitude = observed.Alt;
                    latText = observed.LatText;
                    lonText = observed.LonText;
                    // A new row reaching a known state always marks the result as containing a
                    // loop.
                    containsRepeatedState = true;
                }
                else
                {
                    // New states are projected from the same base as any copied points, so an
                    // appended point lands where projecting its cumulative state from the base
                    // puts it.
                    targetAltitude = defaultWaypointAltitude;
                    if (!TryProjectMotherState(baseLatitude, baseLongitude,
                            currentNorth, currentEast, out latFinal, out lonFinal))
                    {
                        failure = "HighPrecision append projection failed at index " +
                                  i.ToString(CultureInfo.InvariantCulture) + ".";
                        return false;
                    }
                    latText = FormatCoordinate(latFinal, coordinateDecimals);
                    lonText = FormatCoordinate(lonFinal, coordinateDecimals);
                    // PointIndex uses the list position the new point is about to take.
                    observedStates[stateKey] = new MotherObservation
                    {
                        Lat = latFinal,
                        Lon = lonFinal,
                        Alt = targetAltitude,
                        LatText = latText,
                        LonText = lonText,
                        PointIndex = points.Count
                    };
                    firstVisit[stateKey] = points.Count + 1;
                }

                double horizontalObservation = MpHorizontalDistance(
                    currentLatitude, currentLongitude, latFinal, lonFinal);
                double verticalDelta = targetAltitude - currentAltitude;
                double tableObservation = Math.Sqrt(
                    horizontalObservation * horizontalObservation + verticalDelta * verticalDelta);
                // Index is the list count before adding, so appended points continue the copied
                // numbering.
                points.Add(new ChainPoint
                {
                    Index = points.Count,
                    Latitude = latFinal,
                    Longitude = lonFinal,
                    Altitude = targetAltitude,
                    LatitudeText = latText,
                    LongitudeText = lonText,
                    DesignNorthMeters = currentNorth,
                    DesignEastMeters = currentEast,
                    RequestedBearingDegrees = azimuth,
                    RequestedDistanceMeters = distance,
                    HorizontalObservationTargetMeters = horizontalObservation,
                    MpHorizontalObservationMeters = horizontalObservation,
                    MpTableObservationMeters = tableObservation,
                    MpInitialBearingObservationDegrees = InitialBearing(currentLatitude, currentLongitude, latFinal, lonFinal),
                    MpContinuousAzObservationDegrees = MpContinuousAz(currentLatitude, currentLongitude, latFinal, lonFinal),
                    ReusedMotherState = reused,
                    ClosedLoopHere = reused
                });

                currentLatitude = latFinal;
                currentLongitude = lonFinal;
                currentAltitude = targetAltitude;
            }

            result = new ChainResult
            {
                EffectiveContract = Contract.HighPrecisionMotherProjection,
                ContainsClosedLoop = containsRepeatedState,
                Points = points.AsReadOnly()
            };
            return true;
        }

        /// <summary>
        /// True inverse of <see cref="TryProjectMotherState"/>. The returned decimal mother
        /// coordinates identify the exact pre-quantisation geodetic state represented by the
        /// supplied latitude/longitude, so a deleted waypoint can be reconstructed without
        /// accumulating display-rounding error from neighbouring rows.
        /// </summary>
        public static bool TryUnprojectMotherState(
            double originLatitudeDeg,
            double originLongitudeDeg,
            double latitudeDeg,
            double longitudeDeg,
            out decimal northMeters,
            out decimal eastMeters)
        {
            northMeters = 0m;
            eastMeters = 0m;
            // Longitudes need only be finite here because both are normalized below.
            if (!IsFinite(originLatitudeDeg) || !IsFinite(originLongitudeDeg) ||
                !IsFinite(latitudeDeg) || !IsFinite(longitudeDeg) ||
                originLatitudeDeg < -90d || originLatitudeDeg > 90d ||
                latitudeDeg < -90d || latitudeDeg > 90d)
                return false;

            double lat0 = DegreesToRadians(originLatitudeDeg);
            double lon0 = DegreesToRadians(NormalizeLongitude(originLongitudeDeg));
            double lat = DegreesToRadians(latitudeDeg);
            // The longitude difference is wrapped into [-π, π) so crossing the antimeridian takes
            // the short way.
            double delta = DegreesToRadians(NormalizeLongitude(longitudeDeg)) - lon0;
            while (delta < -Math.PI) delta += Math.PI * 2d;
            while (delta >= Math.PI) delta -= Math.PI * 2d;

            double sin0 = Math.Sin(lat0);
            double cos0 = Math.Cos(lat0);
            double sinLat = Math.Sin(lat);
            double cosLat = Math.Cos(lat);
            // Angular distance from the origin by the spherical law of cosines, clamped against
            // rounding outside [-1, 1].
            double deltaAngle = Math.Acos(Clamp(
                sin0 * sinLat + cos0 * cosLat * Math.Cos(delta), -1d, 1d));
            // A point on the origin maps to state (0, 0) with success.
            if (deltaAngle <= 1e-15)
                return true;
            // Near the antipode every direction from the origin fits, so no single state is
            // returned.
            if (Math.PI - deltaAngle <= 1e-12)
                return false;

            double sinDelta = Math.Sin(deltaAngle);
            if (Math.Abs(sinDelta) <= 1e-15)
                return false;
            // Turns the sine of the angle back into the arc, so the state length is R times the
            // angle; e.g. a point 0.01 rad due north gives north 63,710 m, east 0.
            double k = deltaAngle / sinDelta;
            // North and east are the same two bearing terms InitialBearing uses, scaled to the arc
            // length.
            double north = MpDistanceRadiusMeters * k *
                (cos0 * sinLat - sin0 * cosLat * Math.Cos(delta));
            double east = MpDistanceRadiusMeters * k * cosLat * Math.Sin(delta);
            if (!IsFinite(north) || !IsFinite(east))
                return false;
            // Fails if either component does not fit in a decimal.
            return TryDecimal(north, out northMeters) && TryDecimal(east, out eastMeters);
        }

        /// <summary>
        /// Computes the decimal mother-state inverse, then lifts it along its ray by integer
        /// multiples of the WMPAT sphere's full great-circle circumference, choosing the
        /// inverse-solution branch nearest the supplied reference.  This repairs visualization
        /// discontinuities between adjacent track rows.
        /// </summary>
        public static bool TryUnprojectMotherStateNearReference(
            double originLatitudeDeg,
            double originLongitudeDeg,
            double latitudeDeg,
            double longitudeDeg,
            decimal referenceNorthMeters,
            decimal referenceEastMeters,
            out decimal northMeters,
            out decimal eastMeters)
        {
            northMeters = 0m;
            eastMeters = 0m;

            decimal inverseNorth;
            decimal inverseEast;
            // Starts from the principal inverse, whose length is at most half the circumference.
            if (!TryUnprojectMotherState(originLatitudeDeg, originLongitudeDeg,
                                         latitudeDeg, longitudeDeg,
                                         out inverseNorth, out inverseEast))
                return false;

            // The search runs in double; the result is converted back to decimal at the end.
            double rawNorth = (double)inverseNorth;
            double rawEast = (double)inverseEast;
            double reference1 = (double)referenceNorthMeters;
            double reference2 = (double)referenceEastMeters;

            double rawRadius = StableHypot(rawNorth, rawEast);
            double referenceRadius = StableHypot(reference1, reference2);
            // One circumference, about 40,030,174 m: the projection reduces its angle by whole
            // turns, so states along one ray that differ by this length map to the same point.
            double liftStep = 2d * Math.PI * MpDistanceRadiusMeters;

            if (!IsFinite(rawRadius) || !IsFinite(referenceRadius) ||
                !IsFinite(liftStep) || !(liftStep > 0d))
                return false;

            double finalNorth = rawNorth;
            double finalEast = rawEast;
            // The unlifted inverse is the first candidate, so a lift is kept only if strictly
            // closer to the reference.
            double bestDistance2 = SquaredDistance(
                finalNorth, finalEast, reference1, reference2);

            // At the origin the inverse gives no direction, so candidates are laid along the
            // reference direction instead.
            if (rawRadius <= 1e-9)
            {
                if (referenceRadius > 1e-9)
                {
                    double unitNorth = reference1 / referenceRadius;
                    double unitEast = reference2 / referenceRadius;
                    // e.g. a reference 45,000,000 m out rounds to one step; candidates at zero and
                    // at one, two and three circumferences are tried, and the one at about
                    // 40,030,174 m wins.
                    double selectedSteps = Math.Round(referenceRadius / liftStep);
                    for (int offset = -2; offset <= 2; offset++)
                    {
                        // Negative step counts clamp to zero, so several candidates can repeat the
                        // origin.
                        double range = Math.Max(0d, selectedSteps + offset) * liftStep;
                        double candidate0 = unitNorth * range;
                        double candidate1 = unitEast * range;
                        double candidateDistance2 = SquaredDistance(
                            candidate0, candidate1, reference1, reference2);
                        if (candidateDistance2 < bestDistance2)
                        {
                            bestDistance2 = candidateDistance2;
                            finalNorth = candidate0;
                            finalEast = candidate1;
                        }
                    }
                }
            }
            else
            {
                // Project onto the ray first, then test both the lifted point and its
                // antipodal complement on the opposite side of the branch point.
                double unitNorth = rawNorth / rawRadius;
                double unitEast = rawEast / rawRadius;
                // Steps are floored from the reference radius and tried two either side, clamped
                // at zero.
                double liftedSteps = Math.Floor(referenceRadius / liftStep);
                for (int offset = -2; offset <= 2; offset++)
                {
                    double radius;
                    // Same ray, extended by whole circumferences.
                    radius = Math.Max(0d, liftedSteps + offset) * liftStep + rawRadius;
                    ConsiderLiftCandidate(
                        unitNorth * radius, unitEast * radius,
                        reference1, reference2,
                        ref finalNorth, ref finalEast, ref bestDistance2);

                    // Opposite ray: going the other way past the antipode reaches the same point
                    // after one circumference minus the raw length, e.g. raw (1,000, 0) with
                    // reference (-40,029,000, 0) picks about (-40,029,174, 0).
                    double complement = liftStep - rawRadius + Math.Max(0d, liftedSteps + offset) * liftStep;
                    ConsiderLiftCandidate(
                        -unitNorth * complement, -unitEast * complement,
                        reference1, reference2,
                        ref finalNorth, ref finalEast, ref bestDistance2);
                }
            }

            return TryDecimal(finalNorth, out northMeters) &&
                   TryDecimal(finalEast, out eastMeters);
        }

        /// <summary>
        /// Keeps the candidate if it is finite and strictly closer to the reference than the best
        /// so far; ties keep the earlier candidate.
        /// </summary>
        private static void ConsiderLiftCandidate(
            double candidateNorth,
            double candidateEast,
            double referenceNorth,
            double referenceEast,
            ref double bestNorth,
            ref double bestEast,
            ref double bestDistance2)
        {
            if (!IsFinite(candidateNorth) || !IsFinite(candidateEast))
                return;
            double candidateDistance2 = SquaredDistance(
                candidateNorth, candidateEast, referenceNorth, referenceEast);
            if (candidateDistance2 < bestDistance2)
            {
                bestDistance2 = candidateDistance2;
                bestNorth = candidateNorth;
                bestEast = candidateEast;
            }
        }

        /// <summary>
        /// Squared planar distance; only comparisons use it, so no root is taken.
        /// </summary>
        private static double SquaredDistance(
            double n1,
            double e1,
            double n2,
            double e2)
        {
            double dn = n1 - n2;
            double de = e1 - e2;
            return dn * dn + de * de;
        }
        /// <summary>
        /// Field-by-field copy so renumbering the copy leaves the caller's point untouched; null
        /// gives null.
        /// </summary>
        private static ChainPoint CloneChainPoint(ChainPoint source)
        {
            if (source == null)
                return null;
            return new ChainPoint
            {
                Index = source.Index,
                Latitude = source.Latitude,
                Longitude = source.Longitude,
                Altitude = source.Altitude,
                LatitudeText = source.LatitudeText,
                LongitudeText = source.LongitudeText,
                DesignNorthMeters = source.DesignNorthMeters,
                DesignEastMeters = source.DesignEastMeters,
                RequestedBearingDegrees = source.RequestedBearingDegrees,
                RequestedDistanceMeters = source.RequestedDistanceMeters,
                HorizontalObservationTargetMeters = source.HorizontalObservationTargetMeters,
                MpHorizontalObservationMeters = source.MpHorizontalObservationMeters,
                MpTableObservationMeters = source.MpTableObservationMeters,
                MpInitialBearingObservationDegrees = source.MpInitialBearingObservationDegrees,
                MpContinuousAzObservationDegrees = source.MpContinuousAzObservationDegrees,
                ReusedMotherState = source.ReusedMotherState,
                ClosedLoopHere = source.ClosedLoopHere
            };
        }

        /// <summary>
        /// Maps a decimal north/east state to latitude/longitude by treating the vector as an arc:
        /// its length over MpDistanceRadiusMeters is the angle travelled from the origin, and its
        /// direction is the starting bearing, with north at 0 degrees.
        /// </summary>
        public static bool TryProjectMotherState(
            double originLatitudeDeg,
            double originLongitudeDeg,
            decimal northMeters,
            decimal eastMeters,
            out double latitudeDeg,
            out double longitudeDeg)
        {
            latitudeDeg = double.NaN;
            longitudeDeg = double.NaN;
            if (!IsFinite(originLatitudeDeg) || !IsFinite(originLongitudeDeg) ||
                originLatitudeDeg < -90d || originLatitudeDeg > 90d ||
                originLongitudeDeg < -180d || originLongitudeDeg > 180d)
            {
                return false;
            }

            // Conversion to double rounds the decimal state to double precision before any
            // trigonometry.
            double north = (double)northMeters;
            double east = (double)eastMeters;
            if (!IsFinite(north) || !IsFinite(east))
                return false;

            double range = StableHypot(north, east);
            if (!IsFinite(range))
                return false;
            // Within 1e-12 m the origin itself is returned, avoiding a zero divisor below.
            if (range <= 1e-12)
            {
                latitudeDeg = originLatitudeDeg;
                longitudeDeg = NormalizeLongitude(originLongitudeDeg);
                return true;
            }

            double lat0 = DegreesToRadians(originLatitudeDeg);
            double lon0 = DegreesToRadians(originLongitudeDeg);
            double deltaAngle = range / MpDistanceRadiusMeters;
            // Angles past a full turn are reduced; since sine and cosine repeat, this changes the
            // result only by rounding.
            if (Math.Abs(deltaAngle) > Math.PI * 2d)
                deltaAngle %= Math.PI * 2d;

            double sinDelta = Math.Sin(deltaAngle);
            double cosDelta = Math.Cos(deltaAngle);
            double sinLat0 = Math.Sin(lat0);
            double cosLat0 = Math.Cos(lat0);

            // north / range is the cosine of the bearing, so this is the destination-latitude
            // formula for travel from the origin.
            double lat = Math.Asin(Clamp(
                cosDelta * sinLat0 + north * sinDelta * cosLat0 / range,
                -1d, 1d));
            // Destination-longitude formula with both terms scaled by range, so east and north
            // stand in for the sine and cosine of the bearing.
            double lon = lon0 + Math.Atan2(
                east * sinDelta,
                range * cosLat0 * cosDelta - north * sinLat0 * sinDelta);

            latitudeDeg = RadiansToDegrees(lat);
            longitudeDeg = NormalizeLongitude(RadiansToDegrees(lon));
            return IsFinite(latitudeDeg) && IsFinite(longitudeDeg);
        }

        /// <summary>
        /// Latitude/longitude pair returned by the sampling methods; its constructor is internal,
        /// so outside code only receives them.
        /// </summary>
        public sealed class GeoPoint
        {
            public double Latitude { get; private set; }
            public double Longitude { get; private set; }
            internal GeoPoint(double latitude, double longitude)
            {
                Latitude = latitude;
                Longitude = longitude;
            }
        }

        /// <summary>
        /// Samples the straight segment between two mother states and projects each sample, so the
        /// drawn line follows the projection of that segment rather than a great circle between its
        /// ends.
        /// </summary>
        public static IList<GeoPoint> SampleMotherProjectedSegment(
            double originLatitudeDeg,
            double originLongitudeDeg,
            decimal fromNorthMeters,
            decimal fromEastMeters,
            decimal toNorthMeters,
            decimal toEastMeters,
            double maximumSampleSpacingMeters)
        {
            List<GeoPoint> samples = new List<GeoPoint>();
            // An invalid origin gives an empty list instead of failing.
            if (!IsFinite(originLatitudeDeg) || !IsFinite(originLongitudeDeg))
                return samples.AsReadOnly();
            // A non-positive, NaN or infinite spacing falls back to 25,000 m.
            if (!(maximumSampleSpacingMeters > 0d) || !IsFinite(maximumSampleSpacingMeters))
                maximumSampleSpacingMeters = 25000d;

            double dn = (double)(toNorthMeters - fromNorthMeters);
            double de = (double)(toEastMeters - fromEastMeters);
            double deltaDistance = StableHypot(dn, de);
            if (!IsFinite(deltaDistance))
                return samples.AsReadOnly();

            // e.g. 100,000 m at 25,000 m spacing gives 4 intervals and 5 samples; zero length
            // still gives 1 interval, and more than 1,024 intervals are capped, widening the
            // spacing.
            double raw = Math.Ceiling(deltaDistance / maximumSampleSpacingMeters);
            int intervalCount = IsFinite(raw) && raw < 1024d ? (raw <= 1d ? 1 : (int)raw) : 1024;
            for (int k = 0; k <= intervalCount; k++)
            {
                // Interpolation runs in decimal, with t exactly 0 and 1 at the ends.
                decimal t = intervalCount == 0 ? 1m : (decimal)k / intervalCount;
                decimal north = fromNorthMeters + (toNorthMeters - fromNorthMeters) * t;
                decimal east = fromEastMeters + (toEastMeters - fromEastMeters) * t;
                double lat;
                double lon;
                // One failed projection discards all samples.
                if (!TryProjectMotherState(originLatitudeDeg, originLongitudeDeg,
                        north, east, out lat, out lon))
                    return new List<GeoPoint>().AsReadOnly();
                samples.Add(new GeoPoint(lat, lon));
            }
            return samples.AsReadOnly();
        }

        /// <summary>
        /// Splits the bearing into a quadrant and a local angle in [0, 90) degrees, takes cosine
        /// and sine of that local angle only, and assigns signs per quadrant; e.g. 135 degrees is
        /// quadrant 1 with local 45, giving north -d·sin 45 and east d·cos 45.
        /// </summary>
        private static void GetHighPrecisionMotherVector(double bearingDeg,
                                                         decimal distance,
                                                         out decimal north,
                                                         out decimal east)
        {
            double az = Normalize360(bearingDeg);
            // Cardinal bearings put the distance exactly on one axis.
            if (az == 0d) { north = distance; east = 0m; return; }
            if (az == 90d) { north = 0m; east = distance; return; }
            if (az == 180d) { north = -distance; east = 0m; return; }
            if (az == 270d) { north = 0m; east = -distance; return; }

            int quadrant = (int)Math.Floor(az / 90d);
            // Guards keep the quadrant in 0..3 even if rounding lands on a boundary.
            if (quadrant < 0) quadrant = 0;
            if (quadrant > 3) quadrant = 3;
            double local = DegreesToRadians(az - quadrant * 90d);
            decimal c, s;
            // A conversion failure leaves a zero vector, so the row adds nothing to the state.
            if (!TryDecimal(Math.Cos(local), out c) || !TryDecimal(Math.Sin(local), out s))
            {
                north = 0m; east = 0m; return;
            }

            switch (quadrant)
            {
                case 0: north = distance * c; east = distance * s; break;
                case 1: north = -distance * s; east = distance * c; break;
                case 2: north = -distance * c; east = -distance * s; break;
                default: north = distance * s; east = -distance * c; break;
            }
        }

        /// <summary>
        /// Scales by the larger magnitude so squaring cannot overflow or underflow; e.g. (3, 4): a
        /// = 4, ratio 0.75, 4·√1.5625 = 5.
        /// </summary>
        private static double StableHypot(double a, double b)
        {
            a = Math.Abs(a);
            b = Math.Abs(b);
            if (a < b)
            {
                double t = a; a = b; b = t;
            }
            // Both inputs zero returns 0 before dividing by a.
            if (a == 0d) return 0d;
            double ratio = b / a;
            return a * Math.Sqrt(1d + ratio * ratio);
        }

        /// <summary>
        /// Inverts MpTableDistance's Pythagoras: horizontal = √(table² - vertical²).
        /// </summary>
        public static bool TryHorizontalDistanceForTableDistance(
            double requestedTableDistanceMeters,
            double verticalDeltaMeters,
            out double horizontalMeters)
        {
            horizontalMeters = double.NaN;
            if (!IsFinite(requestedTableDistanceMeters) ||
                !IsFinite(verticalDeltaMeters) ||
                requestedTableDistanceMeters < 0d)
                return false;

            double valueInsideRoot =
                requestedTableDistanceMeters * requestedTableDistanceMeters -
                verticalDeltaMeters * verticalDeltaMeters;

            // A small negative residue can legitimately arise from WMPAT decimal rounding;
            // materially negative altitude contrasts are infeasible for the requested B/A word.
            double tolerance = Math.Max(1d, requestedTableDistanceMeters * requestedTableDistanceMeters) * 1e-15;
            // The tolerance grows with the squared distance, e.g. 1e-11 m² for a 100 m row.
            if (valueInsideRoot < -tolerance)
                return false;
            // Residues inside the tolerance are treated as a purely vertical leg.
            if (valueInsideRoot < 0d)
                valueInsideRoot = 0d;

            horizontalMeters = Math.Sqrt(valueInsideRoot);
            return IsFinite(horizontalMeters);
        }

        /// <summary>
        /// Scales a horizontal length by the ratio of the two radii; dividing the result by
        /// MpForwardRadiusMeters yields the same angle as dividing the input by
        /// MpDistanceRadiusMeters.
        /// </summary>
        public static double RadiusEqualizedForwardLength(double horizontalObservationMeters)
        {
            return (MpForwardRadiusMeters / MpDistanceRadiusMeters) *
                   horizontalObservationMeters;
        }

        /// <summary>
        /// Destination-point solve from a start, an initial bearing and an arc length on the
        /// sphere; for legs up to half a circumference, MpHorizontalDistance of the result
        /// reproduces the horizontal input apart from rounding.
        /// </summary>
        public static bool TryInitialBearingDirect(
            double startLatDeg,
            double startLonDeg,
            double initialBearingDeg,
            double horizontalObservationMeters,
            out double latDeg,
            out double lonDeg)
        {
            latDeg = double.NaN;
            lonDeg = double.NaN;
            if (!ValidateDirectInputs(startLatDeg, startLonDeg,
                                      initialBearingDeg, horizontalObservationMeters))
                return false;

            double lat0 = DegreesToRadians(startLatDeg);
            double lon0 = DegreesToRadians(startLonDeg);
            double bearing = DegreesToRadians(Normalize360(initialBearingDeg));
            // Angular distance, equal to meters over MpDistanceRadiusMeters.
            double deltaAngle = RadiusEqualizedForwardLength(horizontalObservationMeters) / MpForwardRadiusMeters;

            double sinLat0 = Math.Sin(lat0);
            double cosLat0 = Math.Cos(lat0);
            double sinDelta = Math.Sin(deltaAngle);
            double cosDelta = Math.Cos(deltaAngle);

            double lat = Math.Asin(Clamp(
                sinLat0 * cosDelta + cosLat0 * sinDelta * Math.Cos(bearing),
                -1d, 1d));
            double y = Math.Sin(bearing) * sinDelta * cosLat0;
            double x = cosDelta - sinLat0 * Math.Sin(lat);
            double lon = lon0 + Math.Atan2(y, x);

            latDeg = RadiansToDegrees(lat);
            lonDeg = NormalizeLongitude(RadiansToDegrees(lon));
            return IsFinite(latDeg) && IsFinite(lonDeg);
        }

        /// <summary>
        /// Finds the destination that is reached with the given bearing on arrival. It treats the
        /// leg in reverse: the start must lie on the path leaving the unknown destination with
        /// bearing terminal+180 degrees, which fixes the destination latitude through sin(lat1) =
        /// amplitude · sin(lat2 + phase).
        /// </summary>
        public static bool TryTerminalBearingDirect(
            double startLatDeg,
            double startLonDeg,
            double terminalBearingDeg,
            double horizontalObservationMeters,
            out double latDeg,
            out double lonDeg)
        {
            latDeg = double.NaN;
            lonDeg = double.NaN;
            if (!ValidateDirectInputs(startLatDeg, startLonDeg,
                                      terminalBearingDeg, horizontalObservationMeters))
                return false;

            // A zero-length leg leaves the start unchanged, since no bearing applies.
            if (horizontalObservationMeters == 0d)
            {
                latDeg = startLatDeg;
                lonDeg = NormalizeLongitude(startLonDeg);
                return true;
            }

            double lat1 = DegreesToRadians(startLatDeg);
            double lon1 = DegreesToRadians(startLonDeg);
            double terminalBearing = DegreesToRadians(Normalize360(terminalBearingDeg));
            double delta = horizontalObservationMeters / MpDistanceRadiusMeters;

            double cosDelta = Math.Cos(delta);
            // Coefficient of cos(lat2) in the reverse leg: sin(delta) times the cosine of the
            // reversed bearing.
            double terminalSine = -Math.Sin(delta) * Math.Cos(terminalBearing);
            double amplitude = Math.Sqrt(cosDelta * cosDelta + terminalSine * terminalSine);
            // Zero when delta is a quarter turn and the terminal bearing is due east or west; the
            // call then fails.
            if (!(amplitude > 0d)) return false;
            double normalizedSine = Math.Sin(lat1) / amplitude;
            // Entry/exit-inverse convention: at a coordinate pole, a terminal bearing
            // that approaches the pole also names its representative arrival line.
            if (normalizedSine < -1.00000000000001d || normalizedSine > 1.00000000000001d)
                return false;
            normalizedSine = Clamp(normalizedSine, -1d, 1d);

            // Phase of the combined sinusoid; e.g. terminal 0 and delta 0.1 rad give phase -0.1
            // and amplitude 1.
            double terminalPhase = Math.Atan2(terminalSine, cosDelta);
            // Both solutions of the sine equation; continuing the example from latitude 0, primary
            // is 0.1 rad and alternate π+0.1, so the leg moves 0.1 rad north.
            double primaryLat = Math.Asin(normalizedSine) - terminalPhase;
            double alternateLat = (Math.PI - Math.Asin(normalizedSine)) - terminalPhase;
            // Picks the solution whose latitude change from the start is smaller after wrapping.
            double lat2 = AngularAbs(primaryLat - lat1) <= AngularAbs(alternateLat - lat1)
                ? primaryLat : alternateLat;
            // WMPAT.py normalizes the inverse latitude into [-90, 90].
            if (lat2 > Math.PI * 0.5d || lat2 < -Math.PI * 0.5d)
            {
                if (lat2 > Math.PI * 0.5d) lat2 = Math.PI - lat2;
                if (lat2 < -Math.PI * 0.5d) lat2 = -Math.PI - lat2;
            }

            // Reverse-leg longitude formula with the sign flipped to go from start to destination;
            // in the example sin 0 makes y zero, so longitude is unchanged.
            double y = Math.Sin(terminalBearing) * Math.Sin(delta) * Math.Cos(lat2);
            double x = Math.Cos(delta) - Math.Sin(lat2) * Math.Sin(lat1);
            double lon2 = lon1 + Math.Atan2(y, x);
            latDeg = RadiansToDegrees(lat2);
            lonDeg = NormalizeLongitude(RadiansToDegrees(lon2));
            return IsFinite(latDeg) && IsFinite(lonDeg);
        }

        /// <summary>
        /// Haversine great-circle distance on the MpDistanceRadiusMeters sphere.
        /// </summary>
        public static double MpHorizontalDistance(double lat1Deg,
                                                  double lon1Deg,
                                                  double lat2Deg,
                                                  double lon2Deg)
        {
            double phi1 = DegreesToRadians(lat1Deg);
            double phi2 = DegreesToRadians(lat2Deg);
            double dPhi = phi2 - phi1;
            // The longitude difference is normalized first, e.g. 179 to -179 becomes 2 degrees,
            // not -358.
            double dLambda = DegreesToRadians(NormalizeLongitude(lon2Deg - lon1Deg));
            double sinPhi = Math.Sin(dPhi * 0.5d);
            double sinLambda = Math.Sin(dLambda * 0.5d);
            double h = sinPhi * sinPhi + Math.Cos(phi1) * Math.Cos(phi2) * sinLambda * sinLambda;
            // Clamping keeps the roots real when rounding pushes h just outside [0, 1].
            h = Clamp(h, 0d, 1d);
            double centralAngle = 2d * Math.Atan2(Math.Sqrt(h), Math.Sqrt(Math.Max(0d, 1d - h)));
            return MpDistanceRadiusMeters * centralAngle;
        }

        /// <summary>
        /// Slant length from the spherical horizontal distance and the altitude difference;
        /// TryHorizontalDistanceForTableDistance inverts it.
        /// </summary>
        public static double MpTableDistance(double lat1Deg,
                                             double lon1Deg,
                                             double alt1,
                                             double lat2Deg,
                                             double lon2Deg,
                                             double alt2)
        {
            double horizontal = MpHorizontalDistance(lat1Deg, lon1Deg, lat2Deg, lon2Deg);
            double dz = alt2 - alt1;
            return Math.Sqrt(horizontal * horizontal + dz * dz);
        }

        /// <summary>
        /// Forward azimuth at the first point, in [0, 360) degrees, with 0 north and 90 east.
        /// </summary>
        public static double InitialBearing(double lat1Deg,
                                            double lon1Deg,
                                            double lat2Deg,
                                            double lon2Deg)
        {
            // The literal is π/180.
            const double deg2rad = 0.017453292519943295d;
            double phi1 = lat1Deg * deg2rad;
            double phi2 = lat2Deg * deg2rad;
            double deltaLambda = NormalizeLongitude(lon2Deg - lon1Deg) * deg2rad;
            double y = Math.Sin(deltaLambda) * Math.Cos(phi2);
            double x = Math.Cos(phi1) * Math.Sin(phi2) -
                       Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(deltaLambda);
            double theta = Math.Atan2(y, x) * (180d / Math.PI);
            return Normalize360(theta);
        }

        /// <summary>
        /// Bearing at arrival: the bearing from the current point back to the previous one, turned
        /// half a circle.
        /// </summary>
        public static double MpContinuousAz(double previousLatDeg,
                                            double previousLonDeg,
                                            double currentLatDeg,
                                            double currentLonDeg)
        {
            return Normalize360(InitialBearing(currentLatDeg, currentLonDeg, previousLatDeg, previousLonDeg) + 180d);
        }

        /// <summary>
        /// Each circle is the set of unit vectors x with c·x = cos(radius / R). The point p0 in the
        /// plane of the two centres meeting both conditions is found first, then moved along the
        /// centres' cross product by ±√(1 - |p0|²) to reach the sphere.
        /// </summary>
        private static bool TrySphericalCircleIntersection(
            double center1Lat,
            double center1Lon,
            double radius1Meters,
            double center2Lat,
            double center2Lon,
            double radius2Meters,
            double preferredLat,
            double preferredLon,
            out double lat,
            out double lon)
        {
            lat = double.NaN;
            lon = double.NaN;
            if (radius1Meters < 0d || radius2Meters < 0d) return false;

            UnitVector c1 = ToUnit(center1Lat, center1Lon);
            UnitVector c2 = ToUnit(center2Lat, center2Lon);
            UnitVector preferred = ToUnit(preferredLat, preferredLon);
            double k1 = Math.Cos(radius1Meters / MpDistanceRadiusMeters);
            double k2 = Math.Cos(radius2Meters / MpDistanceRadiusMeters);
            double dot = Dot(c1, c2);
            double denom = 1d - dot * dot;
            // Coincident or antipodal centres leave no unique plane, so the call fails.
            if (denom <= 1e-20d) return false;

            // Solves the 2×2 system c1·p0 = k1, c2·p0 = k2 for p0 = alpha·c1 + beta·c2.
            double alpha = (k1 - dot * k2) / denom;
            double beta = (k2 - dot * k1) / denom;
            UnitVector p0 = Add(Scale(c1, alpha), Scale(c2, beta));
            double p0NormSquared = Dot(p0, p0);
            double remainder = 1d - p0NormSquared;
            // p0 outside the sphere beyond the tolerance means the circles do not meet.
            if (remainder < -1e-12d) return false;
            if (remainder < 0d) remainder = 0d;

            UnitVector normal = Normalize(Cross(c1, c2));
            double t = Math.Sqrt(remainder);
            UnitVector candidate1 = Normalize(Add(p0, Scale(normal, t)));
            UnitVector candidate2 = Normalize(Add(p0, Scale(normal, -t)));

            // The candidate with the larger dot product with the preferred point is the nearer
            // one.
            UnitVector best = Dot(candidate1, preferred) >= Dot(candidate2, preferred)
                ? candidate1 : candidate2;
            FromUnit(best, out lat, out lon);
            if (!IsFinite(lat) || !IsFinite(lon)) return false;

            RefineCircleIntersection(c1, k1, c2, k2, ref lat, ref lon);
            return IsFinite(lat) && IsFinite(lon);
        }

        /// <summary>
        /// Newton iteration on latitude and longitude to drive both residuals c·x - k to zero, at
        /// most 10 steps.
        /// </summary>
        private static void RefineCircleIntersection(UnitVector c1,
                                                     double k1,
                                                     UnitVector c2,
                                                     double k2,
                                                     ref double latDeg,
                                                     ref double lonDeg)
        {
            double lat = DegreesToRadians(latDeg);
            double lon = DegreesToRadians(lonDeg);
            for (int iter = 0; iter < 10; iter++)
            {
                double cosLat = Math.Cos(lat);
                double sinLat = Math.Sin(lat);
                double cosLon = Math.Cos(lon);
                double sinLon = Math.Sin(lon);

                UnitVector x = new UnitVector(cosLat * cosLon, cosLat * sinLon, sinLat);
                double f1 = Dot(c1, x) - k1;
                double f2 = Dot(c2, x) - k2;
                if (Math.Abs(f1) + Math.Abs(f2) < 2e-16) break;

                // Partial derivatives of the unit vector with respect to latitude and longitude
                // give the Jacobian entries.
                UnitVector xLat = new UnitVector(-sinLat * cosLon,
                                                 -sinLat * sinLon,
                                                 cosLat);
                UnitVector xLon = new UnitVector(-cosLat * sinLon,
                                                 cosLat * cosLon,
                                                 0d);
                double a11 = Dot(c1, xLat);
                double a12 = Dot(c1, xLon);
                double a21 = Dot(c2, xLat);
                double a22 = Dot(c2, xLon);
                double det = a11 * a22 - a12 * a21;
                // A near-singular Jacobian, as at a pole where the longitude derivative vanishes,
                // stops refinement with the current estimate.
                if (Math.Abs(det) < 1e-24) break;

                // Cramer's rule for the Newton step J·d = -f.
                double dLat = (-f1 * a22 + a12 * f2) / det;
                double dLon = (a21 * f1 - a11 * f2) / det;
                lat += dLat;
                lon += dLon;
                if (Math.Abs(dLat) + Math.Abs(dLon) < 1e-16) break;
            }
            latDeg = RadiansToDegrees(lat);
            lonDeg = NormalizeLongitude(RadiansToDegrees(lon));
        }

        /// <summary>
        /// Contracts whose revisited states snap to their stored placement in TryGenerateChain.
        /// </summary>
        private static bool IsClosureContract(Contract contract)
        {
            return contract == Contract.ClosureExact ||
                   contract == Contract.MpLegExactWithAffineClosure;
        }

        /// <summary>
        /// Points along the shorter great circle between two ends by spherical interpolation of
        /// their unit vectors; the ends are copied as given with longitude normalized.
        /// </summary>
        public static IList<GeoPoint> SampleGreatCircle(double startLatDeg,
                                                        double startLonDeg,
                                                        double endLatDeg,
                                                        double endLonDeg,
                                                        double maximumSampleSpacingMeters)
        {
            List<GeoPoint> samples = new List<GeoPoint>();
            if (!IsFinite(startLatDeg) || !IsFinite(startLonDeg) ||
                !IsFinite(endLatDeg) || !IsFinite(endLonDeg))
                return samples.AsReadOnly();
            if (!(maximumSampleSpacingMeters > 0d) || !IsFinite(maximumSampleSpacingMeters))
                maximumSampleSpacingMeters = 25000d;

            UnitVector a = ToUnit(startLatDeg, startLonDeg);
            UnitVector b = ToUnit(endLatDeg, endLonDeg);
            double angle = Math.Acos(Clamp(Dot(a, b), -1d, 1d));
            samples.Add(new GeoPoint(startLatDeg, NormalizeLongitude(startLonDeg)));
            // Identical ends give just the two end points.
            if (angle <= 1e-15d)
            {
                samples.Add(new GeoPoint(endLatDeg, NormalizeLongitude(endLonDeg)));
                return samples.AsReadOnly();
            }

            // e.g. a 60,000 m arc at 25,000 m spacing gives 3 intervals: the start, two interior
            // points and the end; at most 256 intervals are used.
            int intervals = (int)Math.Ceiling((MpDistanceRadiusMeters * angle) / maximumSampleSpacingMeters);
            if (intervals < 1) intervals = 1;
            if (intervals > 256) intervals = 256;
            double sinAngle = Math.Sin(angle);
            for (int i = 1; i < intervals; i++)
            {
                double t = i / (double)intervals;
                UnitVector v;
                // Near-antipodal ends make sin(angle) tiny, so a normalized straight blend
                // replaces spherical interpolation.
                if (Math.Abs(sinAngle) < 1e-14d)
                    v = Normalize(Add(Scale(a, 1d - t), Scale(b, t)));
                else
                    v = Normalize(Add(Scale(a, Math.Sin((1d - t) * angle) / sinAngle),
                                      Scale(b, Math.Sin(t * angle) / sinAngle)));
                double lat;
                double lon;
                FromUnit(v, out lat, out lon);
                samples.Add(new GeoPoint(lat, lon));
            }
            samples.Add(new GeoPoint(endLatDeg, NormalizeLongitude(endLonDeg)));
            return samples.AsReadOnly();
        }

        /// <summary>
        /// The start must be finite and in range and the distance finite and non-negative; any
        /// finite bearing is allowed.
        /// </summary>
        private static bool ValidateDirectInputs(double lat, double lon, double bearing, double distance)
        {
            return IsFinite(lat) && IsFinite(lon) && IsFinite(bearing) && IsFinite(distance) &&
                   lat >= -90d && lat <= 90d && lon >= -180d && lon <= 180d && distance >= 0d;
        }

        /// <summary>
        /// North/east components from the full-angle cosine and sine; unlike
        /// GetHighPrecisionMotherVector it does not reduce to a quadrant first.
        /// </summary>
        private static void GetDesignVector(double bearingDeg, decimal distance, out decimal north, out decimal east)
        {
            double az = Normalize360(bearingDeg);
            if (az == 0d) { north = distance; east = 0m; return; }
            if (az == 90d) { north = 0m; east = distance; return; }
            if (az == 180d) { north = -distance; east = 0m; return; }
            if (az == 270d) { north = 0m; east = -distance; return; }

            double rad = DegreesToRadians(az);
            decimal c;
            // A failed conversion zeroes that component.
            if (!TryDecimal(Math.Cos(rad), out c)) c = 0m;
            decimal s;
            if (!TryDecimal(Math.Sin(rad), out s)) s = 0m;
            north = distance * c;
            east = distance * s;
        }

        /// <summary>
        /// Converts via the round-trip string so the decimal holds the digits that reproduce the
        /// double, including exponent forms such as 1E-05; values beyond decimal's range fail.
        /// </summary>
        private static bool TryDecimal(double value, out decimal result)
        {
            result = 0m;
            if (!IsFinite(value)) return false;
            return decimal.TryParse(value.ToString("R", CultureInfo.InvariantCulture),
                                    NumberStyles.Float,
                                    CultureInfo.InvariantCulture,
                                    out result);
        }

        /// <summary>
        /// Text key of a state as north|east, e.g. 100|0; two states match only when both decimals
        /// print identically.
        /// </summary>
        private static string BuildStateKey(decimal north, decimal east)
        {
            // Any zero is replaced by the plain literal so every zero state prints the same.
            if (north == 0m) north = 0m;
            if (east == 0m) east = 0m;
            return north.ToString("G29", CultureInfo.InvariantCulture) + "|" +
                   east.ToString("G29", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fixed-point text with the requested digits in invariant culture; e.g. 13 digits turn
        /// 47.5 into 47.5000000000000.
        /// </summary>
        private static string FormatCoordinate(double value, int decimals)
        {
            // Preserve the high-precision double branch before writing the compact
            // fixed-precision text used by Mission Planner and the original WMPAT plugin.
            if (value == 0d) value = 0d; // suppress -0
            return value.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture),
                                  CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Plain three-component vector; sums, scalings and cross products stored in it are not
        /// unit length.
        /// </summary>
        private struct UnitVector
        {
            internal double X;
            internal double Y;
            internal double Z;
            internal UnitVector(double x, double y, double z) { X = x; Y = y; Z = z; }
        }

        /// <summary>
        /// Earth-centred unit vector: x toward latitude 0 longitude 0, y toward longitude 90 east,
        /// z toward the north pole.
        /// </summary>
        private static UnitVector ToUnit(double latDeg, double lonDeg)
        {
            double lat = DegreesToRadians(latDeg);
            double lon = DegreesToRadians(lonDeg);
            double c = Math.Cos(lat);
            return new UnitVector(c * Math.Cos(lon), c * Math.Sin(lon), Math.Sin(lat));
        }

        /// <summary>
        /// Normalizes first so scaled vectors still give correct angles; a zero vector yields NaN
        /// coordinates.
        /// </summary>
        private static void FromUnit(UnitVector v, out double latDeg, out double lonDeg)
        {
            v = Normalize(v);
            latDeg = RadiansToDegrees(Math.Atan2(v.Z, Math.Sqrt(v.X * v.X + v.Y * v.Y)));
            lonDeg = NormalizeLongitude(RadiansToDegrees(Math.Atan2(v.Y, v.X)));
        }

        private static UnitVector Add(UnitVector a, UnitVector b)
        {
            return new UnitVector(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        private static UnitVector Scale(UnitVector a, double s)
        {
            return new UnitVector(a.X * s, a.Y * s, a.Z * s);
        }

        private static double Dot(UnitVector a, UnitVector b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        private static UnitVector Cross(UnitVector a, UnitVector b)
        {
            return new UnitVector(a.Y * b.Z - a.Z * b.Y,
                                  a.Z * b.X - a.X * b.Z,
                                  a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// Zero or NaN length returns a NaN vector, which reaches the later finite checks instead
        /// of throwing.
        /// </summary>
        private static UnitVector Normalize(UnitVector a)
        {
            double norm = Math.Sqrt(Dot(a, a));
            if (!(norm > 0d))
                return new UnitVector(double.NaN, double.NaN, double.NaN);
            return Scale(a, 1d / norm);
        }

        /// <summary>
        /// Result in [0, 360): C# % keeps the sign, so -30 becomes 330; a tiny negative like -1e-14
        /// rounds to 360 after adding and is folded to 0.
        /// </summary>
        private static double Normalize360(double degrees)
        {
            double value = degrees % 360d;
            if (value < 0d) value += 360d;
            if (value >= 360d) value -= 360d;
            return value;
        }

        /// <summary>
        /// Result in [-180, 180): 190 becomes -170 and 180 becomes -180.
        /// </summary>
        private static double NormalizeLongitude(double degrees)
        {
            double value = degrees % 360d;
            if (value < -180d) value += 360d;
            if (value >= 180d) value -= 360d;
            return value;
        }

        private static double DegreesToRadians(double d)
        {
            return d * (Math.PI / 180d);
        }

        private static double RadiansToDegrees(double r)
        {
            return r * (180d / Math.PI);
        }

        /// <summary>
        /// NaN fails both tests and comes back unchanged.
        /// </summary>
        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        /// <summary>
        /// Absolute angle after wrapping into [-π, π], used to compare latitude candidates.
        /// </summary>
        private static double AngularAbs(double radians)
        {
            double value = radians % (Math.PI * 2d);
            if (value < -Math.PI) value += Math.PI * 2d;
            if (value > Math.PI) value -= Math.PI * 2d;
            return Math.Abs(value);
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool IsFinite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }
    }
}
