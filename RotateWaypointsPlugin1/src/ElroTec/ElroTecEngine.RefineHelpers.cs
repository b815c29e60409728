/*
 * Geometry helpers for the engine's path refinement, all working on the shared `_path` buffer of
 * `_pathLength` ENU points. Points 0, 1 and 2 and the last two points (entry and next) are treated
 * as fixed, and each helper refreshes `entryIndex`/`nextIndex` in its context from `_pathLength`
 * before relying on them. Short-leg repair lengthens legs that are too short by moving their free
 * end along a geodesic bearing. Insertion builds two candidates on either side of a leg's
 * midpoint. Each candidate is tried on a path rebuilt from a backup copy, scored, and one is
 * picked with Boltzmann weights. Other helpers detect crossing legs and untangle them by reversal,
 * by moving a point off a leg or by collapsing the path to six points, plus azimuth and angle
 * conversions.
 */
using System;

namespace ElroTec {
    public sealed partial class ElroTecEngine : IDisposable {
        /// <summary>
        /// Returns its argument unchanged; every latitude and longitude read by PathPointLatLon
        /// passes through it.
        /// </summary>
        internal static System.Double PassLatLonValue(System.Double v) {

            return v;
        }
        /// <summary>
        /// Converts the path point at idx from the world's ENU frame to geodetic degrees; _path is
        /// a raw pointer, so idx is not bounds-checked and must lie inside the allocated buffer.
        /// </summary>
        private unsafe void PathPointLatLon(System.Int32 idx, out System.Double latDeg, out System.Double lonDeg) {

            World9.GeoCoordinate geo; _world.EnuToGeo(_path + idx, &geo);
            latDeg = PassLatLonValue(World9.RadToDeg(geo.LatitudeRad));
            lonDeg = PassLatLonValue(World9.RadToDeg(geo.LongitudeRad));
        }
        /// <summary>
        /// Returns the Vincenty ellipsoidal distance and forward azimuth between two points given
        /// in degrees; when that distance comes back negative, NaN or infinite, the spherical 3D
        /// inverse result replaces both the distance and the azimuth output.
        /// </summary>
        internal static System.Double GeodesicInverseWithFallback(System.Double lat1, System.Double lon1, System.Double lat2, System.Double lon2, out System.Double az12Deg) {

            System.Double az21;
            System.Double d = RotateWaypointsPlugin1.ActiveCompensator.GeodesicInverseVincenty(lat1, lon1, lat2, lon2, out az12Deg, out az21);
            if (!(d >= 0.0) || System.Double.IsNaN(d) || System.Double.IsInfinity(d)) {
                System.Double az12SphereRad;
                System.Double az21SphereRad;
                d = RotateWaypointsPlugin1.Geo3DSphere.SphericalInverse3D(lat1, lon1, lat2, lon2, out az12SphereRad, out az21SphereRad);
                az12Deg = az12SphereRad;
            }
            return d;
        }
        internal static System.Double PassShortLegValue(System.Double v) {

            return v;
        }
        /// <summary>
        /// Result lies in [0, 360): in C# the remainder keeps the dividend's sign, so -30 stays -30
        /// and one +360 gives 330; 725 gives 5.
        /// </summary>
        internal static System.Double WrapDeg360(System.Double angle) {

            angle %= 360.0;
            if (angle < 0.0) angle += 360.0;
            return angle;
        }
        /// <summary>
        /// Accepts aDeg inside [phiMinDeg, phiMaxDeg] widened by 0.001 on each side, so a value
        /// sitting on a bound with rounding error still passes.
        /// </summary>
        private System.Boolean IsAngleWithinBounds(System.Double aDeg, ref AngleRepairContext ctx) {

            return aDeg >= ctx.phiMinDeg - 1e-3 && aDeg <= ctx.phiMaxDeg + 1e-3;
        }
        /// <summary>
        /// Indices 0 and 1, departure point 2 and the entry and next points are fixed;
        /// ctx.entryIndex and ctx.nextIndex must already match the current path length.
        /// </summary>
        private System.Boolean IsShortLegFixedIndex(System.Int32 idx, ref AngleRepairContext ctx) {

            if (idx == 0 || idx == 1) return true;
            if (idx == 2) return true;
            if (idx == ctx.entryIndex) return true;
            if (idx == ctx.nextIndex) return true;
            return false;
        }
        /// <summary>
        /// Same ENU-to-degrees conversion as PathPointLatLon, with values passed through
        /// PassShortLegValue.
        /// </summary>
        private unsafe void ShortLegPointLatLon(System.Int32 idx, out System.Double latDeg, out System.Double lonDeg, ref AngleRepairContext ctx) {

            World9.GeoCoordinate geo; _world.EnuToGeo(_path + idx, &geo);
            latDeg = PassShortLegValue(World9.RadToDeg(geo.LatitudeRad));
            lonDeg = PassShortLegValue(World9.RadToDeg(geo.LongitudeRad));
        }
        /// <summary>
        /// Same Vincenty-then-spherical fallback as GeodesicInverseWithFallback, used by the
        /// short-leg repair.
        /// </summary>
        internal static System.Double ShortLegGeodesicInverse(System.Double lat1, System.Double lon1, System.Double lat2, System.Double lon2, out System.Double az12Deg) {

            System.Double az21;
            System.Double d = RotateWaypointsPlugin1.ActiveCompensator.GeodesicInverseVincenty(lat1, lon1, lat2, lon2, out az12Deg, out az21);
            if (!(d >= 0.0) || System.Double.IsNaN(d) || System.Double.IsInfinity(d)) {
                System.Double az12SphereRad;
                System.Double az21SphereRad;
                d = RotateWaypointsPlugin1.Geo3DSphere.SphericalInverse3D(lat1, lon1, lat2, lon2, out az12SphereRad, out az21SphereRad);
                az12Deg = az12SphereRad;
            }
            return d;
        }
        /// <summary>
        /// Places point idxToSet distM along bearingDeg from the start point on the ellipsoid and
        /// converts back to ENU at home altitude plus upRel. It then writes upRel straight into Up,
        /// so the stored relative height is exactly upRel rather than the value the conversion
        /// returns.
        /// </summary>
        private unsafe void SetShortLegPointByBearing(System.Int32 idxToSet, System.Double latFrom, System.Double lonFrom, System.Double bearingDeg, System.Double distM, System.Double upRel, ref AngleRepairContext ctx) {

            System.Double latTo;
            System.Double lonTo;
            RotateWaypointsPlugin1.ActiveCompensator.GeodesicDirectVincenty(latFrom, lonFrom, bearingDeg, distM, out latTo, out lonTo);
            latTo = PassShortLegValue(latTo);
            lonTo = PassShortLegValue(lonTo);
            World9.GeoCoordinate geo = new World9.GeoCoordinate(World9.DegToRad(latTo), World9.DegToRad(lonTo), _homeAlt + upRel);
            World9.EnuVector vv; _world.GeoToEnu(&geo, &vv);
            vv.Up = upRel;
            _path[idxToSet] = vv;
        }
        /// <summary>
        /// Geodesic distance from departure point 2 to the entry point; ctx.entryIndex must be set
        /// before the call.
        /// </summary>
        private System.Double DepartureToEntryDistance(ref AngleRepairContext ctx) {

            System.Double latCur;
            System.Double lonCur;
            ShortLegPointLatLon(2, out latCur, out lonCur, ref ctx);
            System.Double latEntry;
            System.Double lonEntry;
            ShortLegPointLatLon(ctx.entryIndex, out latEntry, out lonEntry, ref ctx);
            // Current P2/departure to entry fixed point.
            System.Double az;
            return ShortLegGeodesicInverse(latCur, lonCur, latEntry, lonEntry, out az);
        }
        /// <summary>
        /// Walks legs i→i+1 from the departure point to the leg ending at the entry point. Each leg
        /// shorter than minLen minus tolM is brought to minLen by moving its free end along the
        /// leg's bearing. Returns true if any point moved.
        /// </summary>
        private System.Boolean RepairShortLegs(ref AngleRepairContext ctx) {

            // Pairwise distance only; fixed points are not moved.
            ctx.entryIndex = _pathLength - 2;
            ctx.nextIndex = _pathLength - 1;
            System.Double directDist = DepartureToEntryDistance(ref ctx);
            // Upper bound for a repaired leg: the larger of 2.8 × minLen and 0.65 × the
            // departure-to-entry distance, never below minLen. Example: minLen 50 and direct
            // distance 400 give max(140, 260) = 260.
            System.Double autoShortMax = 2.8 * ctx.minLen;
            System.Double candidateMax = 0.65 * directDist;
            if (candidateMax > autoShortMax) autoShortMax = candidateMax;
            if (autoShortMax < ctx.minLen) autoShortMax = ctx.minLen;
            System.Boolean changed = false;
            // Forward order matters: a moved end point b becomes the start of the next leg
            // checked, so the repair carries on toward the entry point.
            for (System.Int32 i = 2; i < ctx.entryIndex; i++) {
                System.Int32 a1i = i;
                System.Int32 b1i = i + 1;
                System.Boolean fixedA = IsShortLegFixedIndex(a1i, ref ctx);
                System.Boolean fixedB = IsShortLegFixedIndex(b1i, ref ctx);
                // Both ends are fixed only when the entry point is index 3, i.e. no free point
                // lies between departure and entry; that leg is left as is.
                if (fixedA && fixedB) continue;
                System.Double lat1, lon1, lat2, lon2;
                ShortLegPointLatLon(a1i, out lat1, out lon1, ref ctx);
                ShortLegPointLatLon(b1i, out lat2, out lon2, ref ctx);
                System.Double az12;
                System.Double d12 = ShortLegGeodesicInverse(lat1, lon1, lat2, lon2, out az12);
                // Legs already within tolerance of minLen are skipped.
                if (d12 >= ctx.minLen - ctx.tolM) continue;
                // A negative or non-finite bearing, or coincident points under 1e-3 apart, gives
                // no usable direction. The bearing toward the entry point is used instead, and
                // north (0) if that also fails.
                if (!(az12 >= 0.0) || System.Double.IsNaN(az12) || System.Double.IsInfinity(az12) || d12 < 1e-3) {
                    System.Double latEntry;
                    System.Double lonEntry;
                    ShortLegPointLatLon(ctx.entryIndex, out latEntry, out lonEntry, ref ctx);
                    System.Double azToEntry;
                    ShortLegGeodesicInverse(lat1, lon1, latEntry, lonEntry, out azToEntry);
                    az12 = azToEntry;
                    if (!(az12 >= 0.0) || System.Double.IsNaN(az12) || System.Double.IsInfinity(az12)) az12 = 0.0;
                }
                // autoShortMax was floored at minLen above, so for finite inputs the new leg
                // length works out to minLen.
                System.Double candidate = ctx.minLen;
                if (candidate > autoShortMax) candidate = autoShortMax;
                // The end point b is moved when it is free, measured from a along az12. Otherwise
                // a is moved back from b along the reverse bearing, with az12 + 180 wrapped as
                // fallback (az12 350 gives 170).
                if (!fixedB) {
                    SetShortLegPointByBearing(b1i, lat1, lon1, az12, candidate, ctx.taskAltRel, ref ctx);
                    changed = true;
                }
                else if (!fixedA) {
                    System.Double az21;
                    ShortLegGeodesicInverse(lat2, lon2, lat1, lon1, out az21);
                    if (!(az21 >= 0.0) || System.Double.IsNaN(az21) || System.Double.IsInfinity(az21)) az21 = WrapDeg360(az12 + 180.0);
                    SetShortLegPointByBearing(a1i, lat2, lon2, az21, candidate, ctx.taskAltRel, ref ctx);
                    changed = true;
                }
            }
            return changed;
        }
        /// <summary>
        /// Cost of an accepted insertion trial: 0.0008 × EvaluateQ9() plus slope energy plus
        /// approach-constraint energy plus 12 per path point, so each extra point raises the cost
        /// by 12. _energyParamsPtr is dereferenced here and must be non-null.
        /// </summary>
        private unsafe System.Double InsertCandidateCost(ref AngleRepairContext ctx) {

            System.Double pathLen = EvaluateQ9();
            System.Double slopeE = _energy.ComputeSlopeEnergy(_path, _pathLength, _homeAlt, (*_energyParamsPtr).MaxSlope);
            System.Double approachE = ComputeApproachConstraintEnergy();
            return 0.0008 * pathLen + slopeE + approachE + 12.0 * _pathLength;
        }
        /// <summary>
        /// Rebuilds the path from insert.backup, inserts the candidate, re-pins entry and next,
        /// then runs short-leg repair and up to two quantum step/correct/repair rounds. Returns
        /// 1e300 when _lastHardOk stays false, otherwise InsertCandidateCost. Only _lastFocusIndex
        /// and _lastHardOk are restored, so the path remains in its trial state. The buffer must
        /// hold oldLen + 1 points.
        /// </summary>
        private unsafe System.Double EvaluateInsertCandidate(World9.EnuVector candidate, ref AngleRepairContext ctx, ref InsertUndoState insert) {

            for (System.Int32 i = 0; i < insert.oldLen; i++) _path[i] = insert.backup[i];
            _pathLength = insert.oldLen;
            // Shifts from the end downward so no point is overwritten before it has moved; the old
            // entry and next points move up one slot.
            for (System.Int32 j = _pathLength; j > insert.insertPos; j--) _path[j] = _path[j - 1];
            _path[insert.insertPos] = candidate;
            _pathLength++;
            ctx.entryIndex = _pathLength - 2;
            ctx.nextIndex = _pathLength - 1;
            // The fixed entry and next points overwrite whatever the shift left in the last two
            // slots.
            _path[ctx.entryIndex] = ctx.entryFixed;
            _path[ctx.nextIndex] = ctx.nextFixed;
            ApplyTaskAltitudePreservingMode2SlopePoint93(ctx.taskAltRel);
            RepairShortLegs(ref ctx);
            for (System.Int32 k = 0; k < 2; k++) {
                QuantumImaginaryTimeStep(0.05);
                QuantumMeasureAndCorrect();
                RepairShortLegs(ref ctx);
                // Stops early once the hard constraints report OK.
                if (_lastHardOk) break;
            }
            if (!_lastHardOk) {
                _lastFocusIndex = insert.oldFocus;
                _lastHardOk = insert.oldHardOk;
                return 1e300;
            }
            System.Double value = InsertCandidateCost(ref ctx);
            _lastFocusIndex = insert.oldFocus;
            _lastHardOk = insert.oldHardOk;
            return value;
        }
        internal static System.Double PassInsertValue(System.Double v) {

            return v;
        }
        /// <summary>
        /// Same fixed-index rule as IsShortLegFixedIndex, for the insertion context.
        /// </summary>
        private System.Boolean IsInsertFixedIndex(System.Int32 idx, ref InsertionContext ctx) {

            if (idx == 0 || idx == 1) return true;
            if (idx == 2) return true;
            if (idx == ctx.entryIndex) return true;
            if (idx == ctx.nextIndex) return true;
            return false;
        }
        /// <summary>
        /// Same ENU-to-degrees conversion as PathPointLatLon, through PassInsertValue.
        /// </summary>
        private unsafe void InsertPointLatLon(System.Int32 idx, out System.Double latDeg, out System.Double lonDeg, ref InsertionContext ctx) {

            World9.GeoCoordinate geo; _world.EnuToGeo(_path + idx, &geo);
            latDeg = PassInsertValue(World9.RadToDeg(geo.LatitudeRad));
            lonDeg = PassInsertValue(World9.RadToDeg(geo.LongitudeRad));
        }
        /// <summary>
        /// Same Vincenty-then-spherical fallback as GeodesicInverseWithFallback, for the insertion
        /// helpers.
        /// </summary>
        internal static System.Double InsertGeodesicInverse(System.Double lat1, System.Double lon1, System.Double lat2, System.Double lon2, out System.Double az12Deg) {

            System.Double az21;
            System.Double d = RotateWaypointsPlugin1.ActiveCompensator.GeodesicInverseVincenty(lat1, lon1, lat2, lon2, out az12Deg, out az21);
            if (!(d >= 0.0) || System.Double.IsNaN(d) || System.Double.IsInfinity(d)) {
                System.Double az12SphereRad;
                System.Double az21SphereRad;
                d = RotateWaypointsPlugin1.Geo3DSphere.SphericalInverse3D(lat1, lon1, lat2, lon2, out az12SphereRad, out az21SphereRad);
                az12Deg = az12SphereRad;
            }
            return d;
        }
        /// <summary>
        /// Geodesic length of the leg between two path points.
        /// </summary>
        private System.Double InsertSegmentLength(System.Int32 fromIdx, System.Int32 toIdx, ref InsertionContext ctx) {

            System.Double lat1, lon1, lat2, lon2;
            InsertPointLatLon(fromIdx, out lat1, out lon1, ref ctx);
            InsertPointLatLon(toIdx, out lat2, out lon2, ref ctx);
            System.Double az;
            return InsertGeodesicInverse(lat1, lon1, lat2, lon2, out az);
        }
        /// <summary>
        /// Angle at cur between the azimuths toward prev and toward next, folded by WrapDeg180 and
        /// made non-negative; the same computation as FanTurnAngle.
        /// </summary>
        private System.Double InsertTurnAngle(System.Int32 prev, System.Int32 cur, System.Int32 next, ref InsertionContext ctx) {

            System.Double lp, ltp, lc, ltc, ln, lnn;
            InsertPointLatLon(prev, out lp, out ltp, ref ctx);
            InsertPointLatLon(cur, out lc, out ltc, ref ctx);
            InsertPointLatLon(next, out ln, out lnn, ref ctx);
            System.Double azPrev;
            System.Double azNext;
            InsertGeodesicInverse(lc, ltc, lp, ltp, out azPrev);
            InsertGeodesicInverse(lc, ltc, ln, lnn, out azNext);
            return System.Math.Abs(WrapDeg180(azNext - azPrev));
        }
        /// <summary>
        /// Restores the path invariants after any change: home at the origin, takeoff Up at
        /// takeoffAltRel, task altitude applied, entry and next re-pinned, and departure exactly
        /// Dreq horizontally from home. Free points from index 3 are then snapped to task altitude
        /// via a geo round trip, followed by hard projections and terrain clearance. Also refreshes
        /// ctx.entryIndex and ctx.nextIndex.
        /// </summary>
        private unsafe void NormalizeInsertPath(ref InsertionContext ctx) {

            _path[0] = new World9.EnuVector(0.0, 0.0, 0.0);
            _path[1] = new World9.EnuVector(_path[1].East, _path[1].North, ctx.takeoffAltRel);
            ApplyTaskAltitudePreservingMode2SlopePoint93(ctx.taskAltRel);
            ctx.entryIndex = _pathLength - 2;
            ctx.nextIndex = _pathLength - 1;
            // Pinned after ApplyTaskAltitudePreservingMode2SlopePoint93, so whatever that call did
            // to the last two points is overwritten.
            _path[ctx.entryIndex] = ctx.entryFixed;
            _path[ctx.nextIndex] = ctx.nextFixed;
            // Rescales point 2's horizontal offset to length Dreq and keeps its direction: (30,
            // 40) with Dreq 100 becomes (60, 80). A point 2 sitting on home is put Dreq due east.
            System.Double e = _path[2].East;
            System.Double n = _path[2].North;
            System.Double len = System.Math.Sqrt(e * e + n * n);
            if (len < 1e-6) {
                e = ctx.Dreq;
                n = 0.0;
                len = ctx.Dreq;
            }
            _path[2].East = e / len * ctx.Dreq;
            _path[2].North = n / len * ctx.Dreq;
            // Each free point keeps its latitude and longitude but gets Up set to taskAltRel.
            for (System.Int32 i = 3; i < _pathLength; i++) {
                if (IsInsertFixedIndex(i, ref ctx)) continue;
                System.Double latDeg, lonDeg;
                InsertPointLatLon(i, out latDeg, out lonDeg, ref ctx);
                World9.GeoCoordinate geo = new World9.GeoCoordinate(World9.DegToRad(latDeg), World9.DegToRad(lonDeg), _homeAlt + ctx.taskAltRel);
                World9.EnuVector vv; _world.GeoToEnu(&geo, &vv);
                vv.Up = ctx.taskAltRel;
                _path[i] = vv;
            }
            ApplyHardProjections93();
            ApplyTerrainClearanceHard93();
        }
        /// <summary>
        /// Checks hard constraints in order and reports the first failure's kind, index and amount.
        /// Departure radius must be within max(0.5, 5 × tolM) of Dreq; tolM 0.2 allows 1.0. Each
        /// leg from point 2 to the entry point must be at least minLenFix − tolM. Each turn angle
        /// at points 2..entryIndex must be at least phiMinHardDeg.
        /// </summary>
        private unsafe System.Boolean CheckInsertHardConstraints(System.Double maxLenFix, out BadKind kind, out System.Int32 index, out System.Double value, ref InsertionContext ctx) {

            kind = BadKind.None;
            index = -1;
            value = 0.0;
            System.Double dep = System.Math.Abs(System.Math.Sqrt(_path[2].East * _path[2].East + _path[2].North * _path[2].North) - ctx.Dreq);
            if (dep > System.Math.Max(0.5, 5.0 * ctx.tolM)) {
                kind = BadKind.DreqBad;
                index = 2;
                value = dep;
                return false;
            }
            for (System.Int32 i = 2; i < ctx.entryIndex; i++) {
                System.Double d = InsertSegmentLength(i, i + 1, ref ctx);
                if (d < ctx.minLenFix - ctx.tolM) {
                    kind = BadKind.SegTooShort;
                    index = i;
                    value = ctx.minLenFix - d;
                    return false;
                }
            }
            // The turn check includes the entry point itself, whose following point is nextIndex.
            for (System.Int32 i = 2; i <= ctx.entryIndex; i++) {
                System.Double turn = InsertTurnAngle(i - 1, i, i + 1, ref ctx);
                if (turn < ctx.phiMinHardDeg - 1e-6) {
                    kind = BadKind.AngleTooSmall;
                    index = i;
                    value = ctx.phiMinHardDeg - turn;
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Feeds a binary signal, 0 when the hard check passed and 1 when it failed, to the quantum
        /// correction with the path-correction callback. It then re-normalizes so the fixed points
        /// and departure radius hold again.
        /// </summary>
        private unsafe void ApplyInsertFeedback(System.Boolean good, ref InsertionContext ctx) {

            _quantum.MeasureAndCorrect(_path, _pathLength, good ? 0.0 : 1.0, _pathCorrection.ApplyCorrection);
            NormalizeInsertPath(ref ctx);
        }
        /// <summary>
        /// Updates each leg's activation actS[i] as an exponential moving average of a badness
        /// score. The score is 50 × shortfall² below minLenFix plus 200 × (phiMinHardDeg − turn)²
        /// for a too-sharp turn at the leg's end point. With neuronAlpha 0.2, old 10 and badness 0
        /// give 8.
        /// </summary>
        private void UpdateSegmentActivations(System.Double maxLenFix, ref InsertionContext ctx) {

            for (System.Int32 i = 2; i < ctx.entryIndex; i++) {
                System.Double badness = 0.0;
                System.Double d = InsertSegmentLength(i, i + 1, ref ctx);
                System.Double shortBy = ctx.minLenFix - d;
                if (shortBy > 0.0) badness += 50.0 * shortBy * shortBy;
                // A turn at i+1 is only measured when i+2 is still at or before the entry point.
                if (i + 2 <= ctx.entryIndex) {
                    System.Double turn = InsertTurnAngle(i, i + 1, i + 2, ref ctx);
                    System.Double sharpBy = ctx.phiMinHardDeg - turn;
                    if (sharpBy > 0.0) badness += 200.0 * sharpBy * sharpBy;
                }
                ctx.actS[i] = (1.0 - ctx.neuronAlpha) * ctx.actS[i] + ctx.neuronAlpha * badness;
            }
            // Adds entangleGamma × actS[i] to the mirrored leg. Example: entryIndex 7 pairs 3→6,
            // 4→5, 5→4 and 6→3, while i = 2 maps to 7 and is skipped. Updates are in place, so
            // later iterations read values already raised earlier in this loop.
            for (System.Int32 i = 2; i < ctx.entryIndex; i++) {
                System.Int32 mirrored = ctx.entryIndex - (i - 2);
                if (mirrored < 2 || mirrored >= ctx.entryIndex || mirrored == i) continue;
                ctx.actS[mirrored] += ctx.entangleGamma * ctx.actS[i];
            }
        }
        /// <summary>
        /// Picks a leg index in [2, max(2, entryIndex − 1)] with probability proportional to
        /// exp(actS / T), T floored at 1e-6, so worse legs are sampled more often. Subtracting the
        /// maximum keeps every weight in (0, 1] and avoids overflow. Example: activations 0 and 1
        /// at T = 1 give about 27% and 73%. actS must hold entries up to maxSeg.
        /// </summary>
        private System.Int32 SampleSegmentBoltzmann(System.Double T, ref InsertionContext ctx) {

            System.Int32 minSeg = 2;
            System.Int32 maxSeg = System.Math.Max(2, ctx.entryIndex - 1);
            System.Double max = Double.NegativeInfinity;
            for (System.Int32 i = minSeg; i <= maxSeg; i++) if (ctx.actS[i] > max) max = ctx.actS[i];
            System.Double sum = 0.0;
            System.Double[] w = new System.Double[maxSeg - minSeg + 1];
            for (System.Int32 i = minSeg; i <= maxSeg; i++) {
                System.Double x = System.Math.Exp((ctx.actS[i] - max) / System.Math.Max(1e-6, T));
                w[i - minSeg] = x;
                sum += x;
            }
            if (sum <= 1e-18) return minSeg;
            // Roulette selection returns the first index whose running sum reaches r; maxSeg
            // covers rounding that leaves acc just below r.
            System.Double r = ctx.rng.NextDouble() * sum;
            System.Double acc = 0.0;
            for (System.Int32 i = minSeg; i <= maxSeg; i++) {
                acc += w[i - minSeg];
                if (acc >= r) return i;
            }
            return maxSeg;
        }
        /// <summary>
        /// Tries to add one point on leg segStart→segStart+1. Candidates 0.35 × minLenFix either
        /// side of the midpoint are scored; one is chosen with Boltzmann weights and inserted, then
        /// up to ten check-and-feedback passes must satisfy the hard constraints. Returns true with
        /// one more point; otherwise restores the backup and returns false. Fails early on
        /// maxPoints, capacity, or a leg outside [2, entryIndex).
        /// </summary>
        private unsafe System.Boolean TryInsertMidpoint(System.Int32 segStart, System.Double maxLenFix, System.Double T, ref InsertionContext ctx) {

            LengthInsertUndoState bb = new LengthInsertUndoState(); bb.maxLenFix = maxLenFix;
            if (_pathLength + 1 > ctx.maxPoints) return false;
            if (_pathLength + 1 > _pathCapacity) return false;
            ctx.entryIndex = _pathLength - 2;
            if (segStart < 2 || segStart >= ctx.entryIndex) return false;
            System.Int32 ii = segStart;
            System.Int32 jj = segStart + 1;
            World9.EnuVector p1 = _path[ii];
            World9.EnuVector p2 = _path[jj];
            // Example: p1 (0,0), p2 (100,0), minLenFix 40: midpoint (50,0), direction (1,0), left
            // normal (0,1), offset 14, candidates (50,14) and (50,−14).
            System.Double mx = 0.5 * (p1.East + p2.East);
            System.Double my = 0.5 * (p1.North + p2.North);
            System.Double ux = p2.East - p1.East;
            System.Double uy = p2.North - p1.North;
            System.Double ulen = System.Math.Sqrt(ux * ux + uy * uy);
            // Coincident end points get direction east so the normal is still defined.
            if (ulen < 1e-6) { ux = 1.0; uy = 0.0; ulen = 1.0; }
            ux /= ulen;
            uy /= ulen;
            System.Double nx = -uy;
            System.Double ny = ux;
            System.Double off = 0.35 * ctx.minLenFix;
            World9.EnuVector cCandidate = new World9.EnuVector(mx + nx * off, my + ny * off, ctx.taskAltRel);
            World9.EnuVector cMirror = new World9.EnuVector(mx - nx * off, my - ny * off, ctx.taskAltRel);
            bb.insertPos = jj;
            bb.oldLen = _pathLength;
            // Each scoring call starts from this copy, because scoring mutates the path.
            bb.backup = new World9.EnuVector[bb.oldLen];
            for (System.Int32 k = 0; k < bb.oldLen; k++) bb.backup[k] = _path[k];
            System.Double valA = ScoreInsertCandidate(cCandidate, ref ctx, ref bb);
            System.Double valB = ScoreInsertCandidate(cMirror, ref ctx, ref bb);
            System.Double m = System.Math.Min(valA, valB);
            // The lower score is chosen more often; equal scores, including both at 1e300, give an
            // even choice.
            System.Double wa = System.Math.Exp(-(valA - m) / System.Math.Max(1e-6, T));
            System.Double wb = System.Math.Exp(-(valB - m) / System.Math.Max(1e-6, T));
            System.Double sw = wa + wb;
            if (sw <= 1e-18) return false;
            World9.EnuVector chosen = ((ctx.rng.NextDouble() * sw) <= wa) ? cCandidate : cMirror;
            // Scoring left the path in a trial state, so it is rebuilt from the backup before the
            // chosen point goes in.
            for (System.Int32 k = 0; k < bb.oldLen; k++) _path[k] = bb.backup[k];
            _pathLength = bb.oldLen;
            for (System.Int32 k = _pathLength; k > bb.insertPos; k--) _path[k] = _path[k - 1];
            _path[bb.insertPos] = chosen;
            _pathLength++;
            NormalizeInsertPath(ref ctx);
            for (System.Int32 pass = 0; pass < 10; pass++) {
                System.Boolean good = CheckInsertHardConstraints(bb.maxLenFix, out BadKind kind, out System.Int32 idx, out System.Double val, ref ctx);
                ApplyInsertFeedback(good, ref ctx);
                if (good) return true;
            }
            // No pass met the constraints, so the original path is restored.
            for (System.Int32 k = 0; k < bb.oldLen; k++) _path[k] = bb.backup[k];
            _pathLength = bb.oldLen;
            NormalizeInsertPath(ref ctx);
            return false;
        }
        /// <summary>
        /// Scores one candidate: rebuilds from the backup, inserts, normalizes, and runs up to
        /// eight feedback passes. Returns 1e300 if the final check still fails. Otherwise the score
        /// is 10 per point plus 0.05 × the summed squared shortfall of each turn below phiPrefDeg.
        /// Example: 7 points and one 100° turn with phiPrefDeg 120 give 70 + 0.05 × 400 = 90. The
        /// path stays in its trial state.
        /// </summary>
        private unsafe System.Double ScoreInsertCandidate(World9.EnuVector candidate, ref InsertionContext ctx, ref LengthInsertUndoState insert) {

            for (System.Int32 i = 0; i < insert.oldLen; i++) _path[i] = insert.backup[i];
            _pathLength = insert.oldLen;
            for (System.Int32 i = _pathLength; i > insert.insertPos; i--) _path[i] = _path[i - 1];
            _path[insert.insertPos] = candidate;
            _pathLength++;
            NormalizeInsertPath(ref ctx);
            for (System.Int32 pass = 0; pass < 8; pass++) {
                System.Boolean good = CheckInsertHardConstraints(insert.maxLenFix, out BadKind kind, out System.Int32 idx, out System.Double val, ref ctx);
                ApplyInsertFeedback(good, ref ctx);
                if (good) break;
            }
            if (!CheckInsertHardConstraints(insert.maxLenFix, out BadKind k2, out System.Int32 i2, out System.Double v2, ref ctx)) return 1e300;
            System.Double turnPenalty = 0.0;
            for (System.Int32 i = 2; i <= ctx.entryIndex; i++) {
                System.Double turn = InsertTurnAngle(i - 1, i, i + 1, ref ctx);
                System.Double over = ctx.phiPrefDeg - turn;
                if (over > 0.0) turnPenalty += over * over;
            }
            return 10.0 * _pathLength + 0.05 * turnPenalty;
        }
        /// <summary>
        /// z component of the 2D cross product a × b.
        /// </summary>
        internal static System.Double Cross2D(System.Double ax, System.Double ay, System.Double bx, System.Double by) {

            return ax * by - ay * bx;
        }
        /// <summary>
        /// Positive when p lies left of the directed line a→b in the East/North plane, negative on
        /// the right, zero on the line.
        /// </summary>
        internal static System.Double SignedSide(World9.EnuVector p, World9.EnuVector a, World9.EnuVector b) {

            return Cross2D(b.East - a.East, b.North - a.North, p.East - a.East, p.North - a.North);
        }
        /// <summary>
        /// Point-in-box test against the box spanned by two end points, grown on every side by
        /// Mode2SlopeStrictMarginFraction93; only reached after a collinearity test.
        /// </summary>
        internal static System.Boolean WithinBounds(System.Double px, System.Double py, System.Double x1, System.Double y1, System.Double x2, System.Double y2) {

            if (px < System.Math.Min(x1, x2) - Mode2SlopeStrictMarginFraction93 || px > System.Math.Max(x1, x2) + Mode2SlopeStrictMarginFraction93) return false;
            if (py < System.Math.Min(y1, y2) - Mode2SlopeStrictMarginFraction93 || py > System.Math.Max(y1, y2) + Mode2SlopeStrictMarginFraction93) return false;
            return true;
        }
        /// <summary>
        /// Horizontal test that ignores Up. A proper crossing needs each segment's end points
        /// strictly on opposite sides of the other, beyond 1e-12. Otherwise any end point collinear
        /// with the other segment and inside its widened box counts as touching, so shared end
        /// points also report true.
        /// </summary>
        internal static System.Boolean SegmentsIntersect(World9.EnuVector A, World9.EnuVector B, World9.EnuVector C, World9.EnuVector D) {

            System.Double ax = A.East;
            System.Double ay = A.North;
            System.Double bx = B.East;
            System.Double by = B.North;
            System.Double cx = C.East;
            System.Double cy = C.North;
            System.Double dx = D.East;
            System.Double dy = D.North;
            System.Double d1 = Cross2D(bx - ax, by - ay, cx - ax, cy - ay);
            System.Double d2 = Cross2D(bx - ax, by - ay, dx - ax, dy - ay);
            System.Double d3 = Cross2D(dx - cx, dy - cy, ax - cx, ay - cy);
            System.Double d4 = Cross2D(dx - cx, dy - cy, bx - cx, by - cy);
            System.Boolean properInter = ((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12)) && ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12));
            if (properInter) return true;
            System.Boolean b1 = System.Math.Abs(d1) <= 1e-12;
            System.Boolean b2 = System.Math.Abs(d2) <= 1e-12;
            System.Boolean b3 = System.Math.Abs(d3) <= 1e-12;
            System.Boolean b4 = System.Math.Abs(d4) <= 1e-12;
            if (b1 && WithinBounds(cx, cy, ax, ay, bx, by)) return true;
            if (b2 && WithinBounds(dx, dy, ax, ay, bx, by)) return true;
            if (b3 && WithinBounds(ax, ay, cx, cy, dx, dy)) return true;
            if (b4 && WithinBounds(bx, by, cx, cy, dx, dy)) return true;
            return false;
        }
        /// <summary>
        /// Returns the first intersecting pair of non-adjacent legs, scanning i upward from point 2
        /// and j from i+2. Skipping neighbours matters because legs sharing an end point always
        /// test as touching. The entry→last leg is skipped when it has no horizontal length.
        /// </summary>
        private unsafe System.Boolean FindFirstCrossing(out System.Int32 segI, out System.Int32 segJ, ref SegmentLengthContext ctx) {

            segI = -1;
            segJ = -1;
            System.Int32 N = _pathLength - 1;
            System.Int32 p = _pathLength - 2;
            System.Double finalDx = _path[N].East - _path[p].East;
            System.Double finalDy = _path[N].North - _path[p].North;
            System.Boolean hasFinalLeg = (finalDx * finalDx + finalDy * finalDy) > 1e-12;
            for (System.Int32 i = 2; i < N; i++) {
                if (i == p && !hasFinalLeg) continue;
                for (System.Int32 j = i + 2; j < N; j++) {
                    if (j == p && !hasFinalLeg) continue;
                    if (j == i || j == i + 1) continue;
                    if (SegmentsIntersect(_path[i], _path[i + 1], _path[j], _path[j + 1])) {
                        segI = i;
                        segJ = j;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Reverses _path[first..last] inclusive, in place, after clamping both ends to the path.
        /// </summary>
        private unsafe void ReversePathRange(System.Int32 first, System.Int32 last, ref SegmentLengthContext ctx) {

            if (first < 0) first = 0;
            if (last >= _pathLength) last = _pathLength - 1;
            while (first < last) {
                World9.EnuVector t = _path[first];
                _path[first] = _path[last];
                _path[last] = t;
                first++;
                last--;
            }
        }
        /// <summary>
        /// Moves pointIdx sideways from line A→B by corr = max(1.35 × minLenFix, 2 × wpRadius +
        /// 25), on the side where refIdx lies, keeping its projection along the line. Up is copied
        /// from A. Points 0–2 and the last two are never moved.
        /// </summary>
        private unsafe void MoveOffCrossingSegment(System.Int32 pointIdx, System.Int32 lineAIdx, System.Int32 lineBIdx, System.Int32 refIdx, ref SegmentLengthContext ctx) {

            if (pointIdx < 3 || pointIdx >= _pathLength - 2) return;
            World9.EnuVector A = _path[lineAIdx];
            World9.EnuVector B = _path[lineBIdx];
            World9.EnuVector Rp = _path[refIdx];
            System.Double ux = B.East - A.East;
            System.Double uy = B.North - A.North;
            System.Double ul = System.Math.Sqrt(ux * ux + uy * uy);
            // For a degenerate line, the departure-to-entry direction is used instead, then east.
            if (ul < 1e-6) {
                ux = _path[_pathLength - 2].East - _path[2].East;
                uy = _path[_pathLength - 2].North - _path[2].North;
                ul = System.Math.Sqrt(ux * ux + uy * uy);
                if (ul < 1e-6) { ux = 1.0; uy = 0.0; ul = 1.0; }
            }
            ux /= ul;
            uy /= ul;
            System.Double nx = -uy;
            System.Double ny = ux;

            // Side is taken from the reference point relative to the crossing segment.
            System.Double dd = SignedSide(Rp, A, B);
            System.Double side = (dd >= 0.0) ? 1.0 : -1.0;
            // A reference point lying on the line counts as the left side.
            if (System.Math.Abs(dd) < 1e-6) side = 1.0;
            World9.EnuVector P = _path[pointIdx];
            System.Double pdx = P.East - A.East;
            System.Double pdy = P.North - A.North;
            System.Double along = pdx * ux + pdy * uy;
            System.Double corr = System.Math.Max(1.35 * ctx.minLenFix, 2.0 * ctx.wpRadius + 25.0);

            // On the final leg the point goes onto the backward extension before A, at corr /
            // tan(180 − turn limit) clamped to [orthoFloor, orthoCap]. The 125° limit is kept
            // within [105, PhiMax − 1], and the lower bound wins a conflict. Example: minLenFix
            // 40, wpRadius 10 give corr 54 and 54 / tan 55° ≈ 37.8 within [30, 140], so along =
            // −37.8.
            if (lineAIdx == _pathLength - 2 && lineBIdx == _pathLength - 1) {
                System.Double lastMaxTurnDeg = 125.0;
                // PhiMax is converted from radians; 179.5 is used when no energy parameters are
                // attached.
                System.Double maxPhiDeg = (_energyParamsPtr != null) ? ((*_energyParamsPtr).PhiMax * 180.0 / System.Math.PI) : 179.5;
                if (maxPhiDeg > 180.0) maxPhiDeg = 180.0;
                if (lastMaxTurnDeg > maxPhiDeg - 1.0) lastMaxTurnDeg = maxPhiDeg - 1.0;
                if (lastMaxTurnDeg < 105.0) lastMaxTurnDeg = 105.0;
                System.Double tanHalfExteriorDeg = System.Math.Abs(System.Math.Tan((180.0 - lastMaxTurnDeg) * System.Math.PI / 180.0));
                if (tanHalfExteriorDeg < 1e-6) tanHalfExteriorDeg = 1.0;
                System.Double geometricMinForDm1Into125 = corr / tanHalfExteriorDeg;
                System.Double orthoFloor = System.Math.Max(0.75 * ctx.minLenFix, 2.0 * ctx.wpRadius + 10.0);
                System.Double orthoCap = System.Math.Max(orthoFloor, 3.5 * ctx.minLenFix);
                if (geometricMinForDm1Into125 < orthoFloor) geometricMinForDm1Into125 = orthoFloor;
                if (geometricMinForDm1Into125 > orthoCap) geometricMinForDm1Into125 = orthoCap;
                along = -geometricMinForDm1Into125;
            }

            System.Double cx = A.East + ux * along;
            System.Double cy = A.North + uy * along;
            _path[pointIdx].East = cx + side * nx * corr;
            _path[pointIdx].North = cy + side * ny * corr;
            _path[pointIdx].Up = A.Up;
        }
        /// <summary>
        /// Replaces everything between departure point 2 and the entry point with one new point.
        /// The result is 0, 1, 2, new point 3, entry as 4 and the last point as 5. Points past
        /// index 5 stay in the buffer but fall outside _pathLength. Paths under six points are
        /// untouched.
        /// </summary>
        private unsafe void ReduceToSixPointPath(ref SegmentLengthContext ctx) {

            if (_pathLength < 6) return;
            System.Int32 p = _pathLength - 2;
            System.Int32 N = _pathLength - 1;
            World9.EnuVector Wp = _path[2];
            World9.EnuVector P = _path[p];
            World9.EnuVector D = _path[N];
            System.Double ux = D.East - P.East;
            System.Double uy = D.North - P.North;
            System.Double ul = System.Math.Sqrt(ux * ux + uy * uy);
            if (ul < 1e-6) {
                ux = P.East - Wp.East; uy = P.North - Wp.North; ul = System.Math.Sqrt(ux * ux + uy * uy);
                if (ul < 1e-6) { ux = 1.0; uy = 0.0; ul = 1.0; }
            }
            ux /= ul; uy /= ul;
            System.Double nx = -uy;
            System.Double ny = ux;
            // The new point goes on the same side of the final leg as the departure point.
            System.Double wpRef = SignedSide(Wp, P, D);
            System.Double side = (wpRef >= 0.0) ? 1.0 : -1.0;
            if (System.Math.Abs(wpRef) < 1e-6) side = 1.0;

            System.Double incomingEast = P.East - Wp.East;
            System.Double incomingNorth = P.North - Wp.North;
            System.Double incomingLen = System.Math.Sqrt(incomingEast * incomingEast + incomingNorth * incomingNorth);

            System.Double defaultTurnDeg = 125.0;
            System.Double maxPhiDeg = (_energyParamsPtr != null) ? ((*_energyParamsPtr).PhiMax * 180.0 / System.Math.PI) : 179.5;
            if (maxPhiDeg > 180.0) maxPhiDeg = 180.0;
            if (defaultTurnDeg > maxPhiDeg - 1.0) defaultTurnDeg = maxPhiDeg - 1.0;
            if (defaultTurnDeg < 105.0) defaultTurnDeg = 105.0;
            System.Double tanHalfExteriorDeg2 = System.Math.Abs(System.Math.Tan((180.0 - defaultTurnDeg) * System.Math.PI / 180.0));
            if (tanHalfExteriorDeg2 < 0.25) tanHalfExteriorDeg2 = 0.25;
            // along = max(1.15 × minLenFix, a quarter of the departure-to-entry distance), capped
            // at 4 × minLenFix. The sideways offset is max(1.35 × minLenFix, along × tan(180 −
            // turn)), capped at 6 × minLenFix. Example: minLenFix 40, incomingLen 400, turn 125
            // give along 100 and offset max(54, 142.8) = 142.8.
            System.Double along = System.Math.Max(1.15 * ctx.minLenFix, incomingLen * 0.25);
            if (along > 4.0 * ctx.minLenFix) along = 4.0 * ctx.minLenFix;

            System.Double geometricMinForDefaultTurn = System.Math.Max(1.35 * ctx.minLenFix, along * tanHalfExteriorDeg2);
            // Example: turn 105, tan 75° ≈ 3.73 and along 160 would give 597. The offset is capped
            // at 240 and along recomputed as max(46, 240 / 3.73 ≈ 64.3) = 64.3.
            if (geometricMinForDefaultTurn > 6.0 * ctx.minLenFix) {
                geometricMinForDefaultTurn = 6.0 * ctx.minLenFix;
                along = System.Math.Max(1.15 * ctx.minLenFix, geometricMinForDefaultTurn / tanHalfExteriorDeg2);
                if (along > 4.0 * ctx.minLenFix) along = 4.0 * ctx.minLenFix;
            }
            System.Double corr = geometricMinForDefaultTurn;

            // The new point sits `along` behind the entry point against the final leg's direction
            // and `corr` to the chosen side, at the entry's Up.
            World9.EnuVector e4 = new World9.EnuVector(P.East - ux * along + side * nx * corr, P.North - uy * along + side * ny * corr, P.Up);
            _path[3] = e4;
            _path[4] = P;
            _path[5] = D;
            _pathLength = 6;
        }
        internal static System.Double DegToRadFan(System.Double deg) {

            return deg * System.Math.PI / 180.0;
        }
        /// <summary>
        /// Unit vector for a compass azimuth measured clockwise from north: 0 gives (0, 1) and 90
        /// gives (1, 0).
        /// </summary>
        internal static void AzimuthToEastNorth(System.Double deg, out System.Double east, out System.Double north) {

            System.Double r = DegToRadFan(deg);
            east = System.Math.Sin(r);
            north = System.Math.Cos(r);
        }
        /// <summary>
        /// Same fixed-index rule as IsShortLegFixedIndex, for the fan context.
        /// </summary>
        private System.Boolean IsFanFixedIndex(System.Int32 idx, ref FanContext ctx) {

            if (idx == 0 || idx == 1) return true;
            if (idx == 2) return true;
            if (idx == ctx.entryIndex) return true;
            if (idx == ctx.nextIndex) return true;
            return false;
        }
        internal static System.Double PassFanValue(System.Double v) {

            return v;
        }
        /// <summary>
        /// Same ENU-to-degrees conversion as PathPointLatLon, through PassFanValue.
        /// </summary>
        private unsafe void FanPointLatLon(System.Int32 idx, out System.Double latDeg, out System.Double lonDeg, ref FanContext ctx) {

            World9.GeoCoordinate geo; _world.EnuToGeo(_path + idx, &geo);
            latDeg = PassFanValue(World9.RadToDeg(geo.LatitudeRad));
            lonDeg = PassFanValue(World9.RadToDeg(geo.LongitudeRad));
        }
        /// <summary>
        /// Writes a latitude and longitude back to path index idx at task altitude, with Up set
        /// exactly to taskAltRel.
        /// </summary>
        private unsafe void SetFanPointLatLon(System.Int32 idx, System.Double latDeg, System.Double lonDeg, ref FanContext ctx) {

            World9.GeoCoordinate geo = new World9.GeoCoordinate(World9.DegToRad(latDeg), World9.DegToRad(lonDeg), _homeAlt + ctx.taskAltRel);
            World9.EnuVector vv; _world.GeoToEnu(&geo, &vv);
            vv.Up = ctx.taskAltRel;
            _path[idx] = vv;
        }
        /// <summary>
        /// Same Vincenty-then-spherical fallback as GeodesicInverseWithFallback, for the fan
        /// helpers.
        /// </summary>
        internal static System.Double FanGeodesicInverse(System.Double lat1, System.Double lon1, System.Double lat2, System.Double lon2, out System.Double az12Deg) {

            System.Double az21;
            System.Double d = RotateWaypointsPlugin1.ActiveCompensator.GeodesicInverseVincenty(lat1, lon1, lat2, lon2, out az12Deg, out az21);
            if (!(d >= 0.0) || System.Double.IsNaN(d) || System.Double.IsInfinity(d)) { System.Double az12Sphere; System.Double az21Sphere; d = RotateWaypointsPlugin1.Geo3DSphere.SphericalInverse3D(lat1, lon1, lat2, lon2, out az12Sphere, out az21Sphere); az12Deg = az12Sphere; }
            return d;
        }
        internal static System.Double WrapDeg360Fan(System.Double deg) {

            System.Double d = deg % 360.0;
            if (d < 0.0) d += 360.0;
            return d;
        }
        /// <summary>
        /// Folds an angle into [−180, 180]: 270 gives −90 and −190 gives 170. The remainder always
        /// lies in (−360, 360), so one adjustment is enough.
        /// </summary>
        internal static System.Double WrapDeg180Fan(System.Double deg) {

            System.Double d = deg % 360.0;
            if (d > 180.0) d -= 360.0;
            if (d < -180.0) d += 360.0;
            return d;
        }
        /// <summary>
        /// Angle at cur between the azimuths to prev and next, in [0, 180]. Prev due west (270) and
        /// next due east (90) give |WrapDeg180Fan(−180)| = 180, a straight pass; smaller values
        /// mean a sharper reversal.
        /// </summary>
        private System.Double FanTurnAngle(System.Int32 prev, System.Int32 cur, System.Int32 next, ref FanContext ctx) {

            System.Double lp, ltp, lc, ltc, ln, lnn;
            FanPointLatLon(prev, out lp, out ltp, ref ctx);
            FanPointLatLon(cur, out lc, out ltc, ref ctx);
            FanPointLatLon(next, out ln, out lnn, ref ctx);
            System.Double ap;
            System.Double an;
            FanGeodesicInverse(lc, ltc, lp, ltp, out ap);
            FanGeodesicInverse(lc, ltc, ln, lnn, out an);
            return System.Math.Abs(WrapDeg180Fan(an - ap));
        }
        /// <summary>
        /// Geodesic length between two path points.
        /// </summary>
        private System.Double FanSegmentLength(System.Int32 fromIdx, System.Int32 toIdx, ref FanContext ctx) {

            System.Double la, lta, lb, ltb;
            FanPointLatLon(fromIdx, out la, out lta, ref ctx);
            FanPointLatLon(toIdx, out lb, out ltb, ref ctx);
            System.Double az;
            return FanGeodesicInverse(la, lta, lb, ltb, out az);
        }
        /// <summary>
        /// Inverse of AzimuthToEastNorth: atan2(east, north) measures clockwise from north, so (0,
        /// −1) gives 180 and (−1, 0) gives −90, wrapped to 270.
        /// </summary>
        internal static System.Double AzimuthFromEastNorth(System.Double dxE, System.Double dyN) {

            return WrapDeg360Fan(System.Math.Atan2(dxE, dyN) * 180.0 / System.Math.PI);
        }
    }
}
