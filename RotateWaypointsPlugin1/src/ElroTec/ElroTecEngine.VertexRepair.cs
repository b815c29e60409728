/*
 * Repairs a waypoint path held in _path as ENU vertices so its turn angles and segment lengths
 * meet the hard limits carried in a HardState93. Home sits at index 0, and the last two slots are
 * always entry and next. Lengths and angles are measured geodesically on each vertex's latitude
 * and longitude. Edits move vertices horizontally and keep their relative altitude. Local edits
 * each change one or two vertices and re-pin the path with RebuildFixedVertices93: stretching a
 * segment, swinging an arm about a vertex, inserting a midpoint or angle vertex, or removing a
 * near-straight vertex; most score two candidates with ComputeShapeObjective93 and keep the
 * cheaper. RepairShortSegments93 and RepairHardAngles93 run these edits in up to three passes, and
 * every change to _pathLength must reset a.entryIndex and a.nextIndex to the last two slots and
 * rewrite entryFixed and nextFixed there.
 */
using System;
using System.Numerics;
using static System.Math;
using static RotateWaypointsPlugin1.ActiveCompensator;
using static ElroTec.World9;

namespace ElroTec
{
    public sealed partial class ElroTecEngine : IDisposable
    {
        /// <summary>
        /// Places targetIdx distM metres along bearingDeg from baseIdx's current latitude and
        /// longitude, using the Vincenty direct solution. Only the target's horizontal position
        /// changes, because ApplyGeoOnlyVertex9 keeps its own Up. The base vertex is only read, so
        /// callers use it as a pivot: EnforceSegmentLength93 passes the anchor end, and the angle
        /// routines pass cur.
        /// </summary>
        private void MoveVertexFromBase93(int baseIdx, int targetIdx, double bearingDeg, double distM, ref HardState93 a)
        {
            GetVertexGeo93(baseIdx, out double baseLat, out double baseLon, ref a);
            GeodesicDirectVincenty(baseLat, baseLon, bearingDeg, distM, out double lat, out double lon);
            lat = NormalizeGeoDeg93(lat);
            lon = NormalizeGeoDeg93(lon);
            ApplyGeoOnlyVertex9(targetIdx, lat, lon, ref a);
        }

        /// <summary>
        /// Reads the state snapshot in groups of four amplitudes and returns the share of squared
        /// magnitude held by the fourth element of each group, against the first plus the fourth.
        /// The middle two elements of each group and any trailing partial group are ignored.
        /// Example: magnitudes 0.6 at k and 0.8 at k+3 give total 1.0 and upper 0.64, so the result
        /// is 0.64. The result lies in 0..1 and feeds the 0.01 term of ComputeShapeObjective93.
        /// </summary>
        private double ComputeQuantumUpperFraction93(ref HardState93 a)
        {
            Complex[] state = _quantum.GetStateSnapshot();
            // A null or empty snapshot contributes nothing to the objective.
            if (state == null || state.Length == 0)
                return 0.0;

            double total = 0.0;
            double upper = 0.0;
            for (int k = 0; k + 3 < state.Length; k += 4)
            {
                double low = state[k].Magnitude;
                double high = state[k + 3].Magnitude;
                total += low * low + high * high;
                upper += high * high;
            }

            // A near-zero norm would make the ratio meaningless or divide by zero, so it reads as
            // 0.
            if (total <= 1e-18)
                return 0.0;

            return upper / total;
        }

        /// <summary>
        /// Returns the perpendicular distance in the east/north plane from p to the corridor's
        /// centre line, which runs from vertex 2 toward a.entryFixed and may be shifted sideways by
        /// a template offset. The line is unbounded: the along-axis part of p is removed without
        /// clamping, so points before vertex 2 or past the entry are measured only sideways.
        /// Altitude is ignored.
        /// </summary>
        private unsafe double CorridorDistance93(EnuVector p, ref HardState93 a)
        {
            EnuVector start = _path[2];
            EnuVector entry = a.entryFixed;
            double ux = entry.East - start.East;
            double uy = entry.North - start.North;
            double len = Sqrt(ux * ux + uy * uy);
            // A degenerate axis, with vertex 2 sitting on the entry, gives no direction, so every
            // point reads as on the centre line.
            if (len < 1e-6)
                return 0.0;

            ux /= len;
            uy /= len;
            // (nx, ny) is the axis rotated 90 degrees counter-clockwise, that is, to the left when
            // looking from vertex 2 toward the entry.
            double nx = -uy;
            double ny = ux;

            double offset = 0.0;
            // With a template side chosen (|tplNormalSign| above 0.1), the centre line shifts
            // along the normal by 0.35 of the corridor width, scaled by that sign. When the
            // template asks to avoid the obstacle and the obstacle is enabled, the offset is
            // negated if the first obstacle's centre lies on the positive-normal side of the axis.
            if (a.tplHas && Abs(a.tplNormalSign) > 0.1)
            {
                offset = a.tplNormalSign * 0.35 * a.corridorWidth;
                if (a.tplAvoidObstacle && a.obstacleEnabled)
                {
                    EnuVector center = _obstacles[0].Center;
                    double ox = center.East - start.East;
                    double oy = center.North - start.North;
                    if (ox * nx + oy * ny > 0.0)
                        offset = -offset;
                }
            }

            // Example: vertex 2 at (0,0) and entry at (100,0) give u=(1,0) and n=(0,1). Sign 1 and
            // width 20 shift the line to north 7, so p=(50,10) is 3 m from it.
            double cx = start.East + nx * offset;
            double cy = start.North + ny * offset;
            double dx = p.East - cx;
            double dy = p.North - cy;
            double along = dx * ux + dy * uy;
            double px = dx - along * ux;
            double py = dy - along * uy;
            return Sqrt(px * px + py * py);
        }

        /// <summary>
        /// Scores the current path as a weighted sum of smaller-is-better terms: the energy Q from
        /// _energy, squared angle deficits below phiPrefDeg, squared corridor overshoot, squared
        /// segment overlength, a.lambdaN per vertex, and the quantum upper fraction.
        /// ApplyHardProjections93 runs first, so every term sees the path after those projections.
        /// The trial routines in this class compare values from this method and reserve 1e300 for
        /// rejected candidates.
        /// </summary>
        private unsafe double ComputeShapeObjective93(ref HardState93 a)
        {
            ApplyHardProjections93();
            double q = _energy.ComputeQ93(_envPtr, _path, _pathLength, 0, _energyParamsPtr, _homeAlt, null, null, null, null, _windField93, _densityField93, _gustField93, _terrainField93, 0.0, 1.0);

            double anglePenalty = 0.0;
            // Turns from vertex 2 through the entry are penalised only when sharper than
            // phiPrefDeg; turns wider than the preference cost nothing here.
            for (int v = 2; v <= a.entryIndex; v++)
            {
                double deficit = a.phiPrefDeg - VertexAngleDeg93(v - 1, v, v + 1, ref a);
                if (deficit > 0.0)
                    anglePenalty += deficit * deficit;
            }

            double corridorPenalty = 0.0;
            // Only free vertices between 3 and the entry count. A vertex up to corridorWidth from
            // the centre line costs nothing.
            for (int v = 3; v < a.entryIndex; v++)
            {
                if (IsLockedVertex93(v, ref a))
                    continue;
                double excess = CorridorDistance93(_path[v], ref a) - a.corridorWidth;
                if (excess > 0.0)
                    corridorPenalty += excess * excess;
            }

            // The length cap is the larger of 2.8 minLenFix and 65 percent of the geodesic span
            // from vertex 2 to the entry. Example: minLenFix 50 and span 300 give max(140, 195) =
            // 195 m. RepairShortSegments93 and RepairHardAngles93 compute the same cap.
            double span = SegmentLengthM93(2, a.entryIndex, ref a);
            double maxLen = Max(2.8 * a.minLenFix, 0.65 * span);
            if (maxLen < a.minLenFix)
                maxLen = a.minLenFix;

            double lengthPenalty = 0.0;
            // Checks segments from vertex 2 through the one ending at nextIndex, including
            // entry-to-next.
            for (int s = 2; s < a.nextIndex; s++)
            {
                double excess = SegmentLengthM93(s, s + 1, ref a) - maxLen;
                if (excess > 0.0)
                    lengthPenalty += excess * excess;
            }

            double upper = ComputeQuantumUpperFraction93(ref a);
            // The a.lambdaN * _pathLength term charges lambdaN for each vertex, so dropping a
            // vertex in TryRemoveStraightVertex93 lowers this term by lambdaN.
            return 0.0008 * q + 0.05 * anglePenalty + 0.002 * corridorPenalty + 0.0005 * lengthPenalty + a.lambdaN * _pathLength + 0.01 * upper;
        }

        /// <summary>
        /// Returns the lower bound for the segment starting at segStart. Segments starting at or
        /// after the entry have no bound (0), so the repair routines never lengthen the
        /// entry-to-next leg.
        /// </summary>
        private double MinSegmentLength93(int segStart, ref HardState93 a)
        {
            if (segStart >= a.entryIndex)
                return 0.0;

            double minLen = a.minLenFix;
            // Turn angles raise the bound only when wpRadius exceeds
            // Mode2SlopeStrictMarginFraction93; otherwise the bound is minLenFix. An end whose
            // neighbours fall out of range counts as 180, a straight pass that adds nothing.
            if (a.wpRadius > Mode2SlopeStrictMarginFraction93)
            {
                double angleStart = 180.0;
                double angleEnd = 180.0;
                int s0 = segStart;
                int s1 = segStart + 1;
                if (s0 - 1 >= 0 && s0 + 1 < _pathLength)
                    angleStart = VertexAngleDeg93(s0 - 1, s0, s0 + 1, ref a);
                if (s1 - 1 >= 0 && s1 + 1 < _pathLength)
                    angleEnd = VertexAngleDeg93(s1 - 1, s1, s1 + 1, ref a);

                // The sharper end sets the bound: within 2.5 degrees of phiMinHardDeg it becomes
                // at least 8 wpRadius, and within 8 degrees at least 7 wpRadius. Example: with
                // phiMinHardDeg 90, end angles 95 and 120, wpRadius 10 and minLenFix 50, 95 is not
                // below 92.5 but is below 98, so the bound is max(50, 70) = 70 m.
                double sharpest = Min(angleStart, angleEnd);
                if (sharpest < a.phiMinHardDeg + 2.5)
                    minLen = Max(minLen, 8.0 * a.wpRadius);
                else if (sharpest < a.phiMinHardDeg + 8.0)
                    minLen = Max(minLen, 7.0 * a.wpRadius);
            }
            return minLen;
        }

        /// <summary>
        /// Re-pins the vertices every repair step relies on and re-projects the free ones. Every
        /// trial and commit in this class calls it after moving vertices, so anything it sets is
        /// rewritten on each call. Home goes to the ENU origin, vertex 1 keeps its horizontal spot
        /// at takeoff altitude, and entry and next are restored from a. Vertex 2 is then set Dreq
        /// metres from home, along either the wind bearing or its current bearing. Terrain
        /// clearance is applied last.
        /// </summary>
        private unsafe void RebuildFixedVertices93(ref HardState93 a)
        {
            _path[0] = new EnuVector(0.0, 0.0, 0.0);
            _path[1] = new EnuVector(_path[1].East, _path[1].North, a.takeoffAltRel);
            ApplyTaskAltitudePreservingMode2SlopePoint93(a.taskAltRel);
            _path[a.entryIndex] = a.entryFixed;
            _path[a.nextIndex] = a.nextFixed;

            // The wind layout applies only when wind is enabled and the environment vector has an
            // element 22 above 0.5. A shorter or null vector falls through to the plain layout.
            if (a.windEnabled && _envDim > 22 && _envData != null && _envData[22] > 0.5)
            {
                // windRad is converted to degrees and wrapped to a compass bearing, and vertex 2
                // is placed a.Dreq metres from home along it.
                double windBearing = NormalizeBearing93(NormalizeBearing93(a.windRad * 180.0 / PI));
                MoveVertexFromBase93(0, 2, windBearing, a.Dreq, ref a);
                _path[2].Up = Mode2SlopePointUpOrTaskAltitude93(a.taskAltRel);

                // When vertex 3 exists and is free, it is pushed clear of vertex 2 along the wind
                // axis and off the axis sideways. Because home is the origin, along and across are
                // vertex 3's ENU coordinates projected onto the wind direction (sin and cos of the
                // bearing as east and north) and onto its left normal.
                if (_pathLength > 3 && !IsLockedVertex93(3, ref a))
                {
                    // The clearance beyond Dreq is the minimum length of segment 2-3, floored at 1
                    // m, so vertex 3 always ends at least 1 m further along than Dreq.
                    double gap = MinSegmentLength93(2, ref a);
                    if (gap < 1.0)
                        gap = 1.0;

                    double rad = windBearing * PI / 180.0;
                    double ux = Sin(rad);
                    double uy = Cos(rad);
                    double nx = -uy;
                    double ny = ux;

                    double east = _path[3].East;
                    double north = _path[3].North;
                    double along = east * ux + north * uy;
                    double across = east * nx + north * ny;
                    double minAlong = a.Dreq + gap;
                    // Example: Dreq 100, gap 50 and vertex 3 at along 120 push it 30 m downwind,
                    // to along 150.
                    if (along < minAlong)
                    {
                        double push = minAlong - along;
                        east += push * ux;
                        north += push * uy;
                        across = east * nx + north * ny;
                    }

                    // The sideways clearance is 18 percent of minLenFix, raised to 1.2 wpRadius
                    // under the strict-margin condition. For example, minLenFix 50 gives 9 m, and
                    // wpRadius 10 lifts it to 12 m.
                    double minAcross = 0.18 * a.minLenFix;
                    if (a.wpRadius > Mode2SlopeStrictMarginFraction93)
                        minAcross = Max(minAcross, 1.2 * a.wpRadius);

                    if (Abs(across) < minAcross)
                    {
                        double side;
                        // Vertex 3 stays on the side it is already on. Exactly on the axis, the
                        // template sign is used when set, otherwise a.desiredSign.
                        if (Abs(across) > 1e-6)
                            side = Sign(across);
                        else
                            side = a.tplHas && Abs(a.tplNormalSign) > 0.1 ? a.tplNormalSign : a.desiredSign;

                        double shift = minAcross - Abs(across);
                        east += side * shift * nx;
                        north += side * shift * ny;
                    }

                    // Up is set to task altitude, and the vertex then goes through a
                    // latitude/longitude round trip so its stored ENU matches what
                    // ApplyGeoOnlyVertex9 produces for that position. Up is written again
                    // afterwards.
                    _path[3].East = east;
                    _path[3].North = north;
                    _path[3].Up = a.taskAltRel;
                    GetVertexGeo93(3, out double lat3, out double lon3, ref a);
                    ApplyGeoOnlyVertex9(3, lat3, lon3, ref a);
                    _path[3].Up = a.taskAltRel;
                }
            }
            else
            {
                // Without wind, vertex 2 keeps its current bearing from home but is moved to
                // exactly Dreq metres geodesically. If it sits on home, the east axis (Dreq, 0)
                // supplies the direction.
                double east = _path[2].East;
                double north = _path[2].North;
                if (Sqrt(east * east + north * north) < 1e-6)
                {
                    east = a.Dreq;
                    north = 0.0;
                }

                double bearing = BearingFromEnu93(east, north);
                GeoCoordinate home = _world.HomeGeo;
                double homeLat = NormalizeGeoDeg93(RadToDeg(home.LatitudeRad));
                double homeLon = NormalizeGeoDeg93(RadToDeg(home.LongitudeRad));

                GeodesicDirectVincenty(homeLat, homeLon, bearing, a.Dreq, out double lat, out double lon);
                lat = NormalizeGeoDeg93(lat);
                lon = NormalizeGeoDeg93(lon);
                ApplyGeoOnlyVertex9(2, lat, lon, ref a);
                _path[2].Up = Mode2SlopePointUpOrTaskAltitude93(a.taskAltRel);
            }

            // Free vertices from 3 on get the same latitude/longitude round trip; the locked entry
            // and next keep the fixed values written above.
            for (int v = 3; v < _pathLength; v++)
            {
                if (IsLockedVertex93(v, ref a))
                    continue;
                GetVertexGeo93(v, out double vLat, out double vLon, ref a);
                ApplyGeoOnlyVertex9(v, vLat, vLon, ref a);
            }

            ApplyTerrainClearanceHard93();
        }

        /// <summary>
        /// Brings segment i-j inside [minimum length, maxLenFix], each bound widened by tol, by
        /// moving one end along its current bearing from the other. Returns true only when a vertex
        /// moved. A non-finite length, a length within tolerance, or two locked ends all give
        /// false.
        /// </summary>
        private bool EnforceSegmentLength93(int i, int j, double maxLenFix, ref HardState93 a)
        {
            double len = SegmentLengthM93(i, j, ref a);
            if (double.IsNaN(len) || double.IsInfinity(len))
                return false;

            // tol is at most 2 m. A non-positive or NaN tolM falls back to 2, because !(tol > 0)
            // is also true for NaN.
            double tol = Min(2.0, a.tolM);
            if (!(tol > 0.0))
                tol = 2.0;

            // Raising the cap to the minimum keeps the bounds ordered, so a length can never be
            // both too short and too long.
            double minLen = MinSegmentLength93(i, ref a);
            if (maxLenFix < minLen)
                maxLenFix = minLen;

            double targetLen = len;
            bool changed = false;
            // Example: with minimum 70, tol 2 and length 60, 60 < 68, so the target becomes 70 m.
            if (len < minLen - tol)
            {
                targetLen = minLen;
                changed = true;
            }
            if (len > maxLenFix + tol)
            {
                targetLen = maxLenFix;
                changed = true;
            }
            if (!changed)
                return false;

            // The j end moves when free, otherwise i; if both are locked, nothing moves. The other
            // end becomes the anchor, and the moved end keeps its bearing from it, so only the
            // distance changes.
            int moved = !IsLockedVertex93(j, ref a) ? j : !IsLockedVertex93(i, ref a) ? i : -1;
            if (moved < 0)
                return false;

            int anchor = moved == j ? i : j;
            GetVertexGeo93(anchor, out double anchorLat, out double anchorLon, ref a);
            GetVertexGeo93(moved, out double movedLat, out double movedLon, ref a);
            InitialBearingDeg93(anchorLat, anchorLon, movedLat, movedLon, out double bearing);
            MoveVertexFromBase93(anchor, moved, bearing, targetLen, ref a);
            return true;
        }

        /// <summary>
        /// Fixes the turn at cur when it is sharper than phiTargetDeg or wider than a.phiMaxHardDeg
        /// (180 being straight) by swinging one arm around cur. The new arm makes exactly the aim
        /// angle with the fixed arm, on either side; both sides are tried and the cheaper by
        /// ComputeShapeObjective93 is kept. Returns false when no fix is needed or both neighbours
        /// are locked, otherwise true after moving.
        /// </summary>
        private unsafe bool EnforceVertexAngle93(int prev, int cur, int next, double phiTargetDeg, double maxLenFix, ref HardState93 a)
        {
            double angle = VertexAngleDeg93(prev, cur, next, ref a);
            bool needMin = angle < phiTargetDeg - 1e-6;
            bool needMax = angle > a.phiMaxHardDeg + 1e-6;
            if (!needMin && !needMax)
                return false;

            // A turn that is too wide aims at the hard maximum, and one that is too sharp aims at
            // the target, so each lands on its own limit.
            double aim = needMax ? a.phiMaxHardDeg : phiTargetDeg;

            int move;
            // next is swung when free, otherwise prev; cur itself is never moved.
            if (!IsLockedVertex93(next, ref a))
                move = next;
            else if (!IsLockedVertex93(prev, ref a))
                move = prev;
            else
                return false;

            GetVertexGeo93(cur, out double curLat, out double curLon, ref a);
            GetVertexGeo93(prev, out double prevLat, out double prevLon, ref a);
            GetVertexGeo93(next, out double nextLat, out double nextLon, ref a);
            InitialBearingDeg93(curLat, curLon, prevLat, prevLon, out double bearingToPrev);
            InitialBearingDeg93(curLat, curLon, nextLat, nextLon, out double bearingToNext);

            // The swung arm keeps its current length, clamped to [minLenFix, maxLenFix]. If
            // maxLenFix is below minLenFix, the cap wins.
            double len = move == next ? SegmentLengthM93(cur, next, ref a) : SegmentLengthM93(cur, prev, ref a);
            if (len < a.minLenFix)
                len = a.minLenFix;
            if (len > maxLenFix)
                len = maxLenFix;

            double bearingA;
            double bearingB;
            // The candidate bearings are the fixed arm's bearing plus and minus aim. For example,
            // prev at bearing 270 with aim 120 gives 30 and 150.
            if (move == next)
            {
                bearingA = NormalizeBearing93(bearingToPrev + aim);
                bearingB = NormalizeBearing93(bearingToPrev - aim);
            }
            else
            {
                bearingA = NormalizeBearing93(bearingToNext + aim);
                bearingB = NormalizeBearing93(bearingToNext - aim);
            }

            // backup holds the swung vertex so each trial starts from the same position.
            // RebuildFixedVertices93 runs before and after the move so the trial is measured on a
            // re-pinned path.
            EnuVector backup = _path[move];

            // A trial that still misses the target, or exceeds the maximum by more than 0.001
            // degrees, costs 1e300; otherwise it costs the shape objective.
            double TryBearing(double bearingDeg, ref HardState93 s)
            {
                _path[move] = backup;
                RebuildFixedVertices93(ref s);
                MoveVertexFromBase93(cur, move, bearingDeg, len, ref s);
                RebuildFixedVertices93(ref s);

                double trial = VertexAngleDeg93(prev, cur, next, ref s);
                if (needMin && trial < phiTargetDeg - 0.001)
                    return 1e300;
                if (trial > s.phiMaxHardDeg + 0.001)
                    return 1e300;
                return ComputeShapeObjective93(ref s);
            }

            double costA = TryBearing(bearingA, ref a);
            double costB = TryBearing(bearingB, ref a);

            // The swung vertex is restored and the winning bearing is applied once more for real.
            // Ties, including two rejected trials, go to bearing A.
            _path[move] = backup;
            RebuildFixedVertices93(ref a);
            if (costA <= costB)
                MoveVertexFromBase93(cur, move, bearingA, len, ref a);
            else
                MoveVertexFromBase93(cur, move, bearingB, len, ref a);
            RebuildFixedVertices93(ref a);
            return true;
        }

        /// <summary>
        /// Runs EnforceSegmentLength93 on the segments around focus. focus is clamped to [2,
        /// entryIndex], and the segments starting from center-2 to center+1 are handled, none
        /// before vertex 2 and none past the one ending at nextIndex. Example: focus 5 handles
        /// segments 3-4 through 6-7. Using |= makes every segment run even after one changes; the
        /// result is true if any changed.
        /// </summary>
        private bool EnforceSegmentLengthsNear93(int focus, double maxLenFix, ref HardState93 a)
        {
            int center = focus;
            if (center < 2)
                center = 2;
            if (center > a.entryIndex)
                center = a.entryIndex;

            bool changed = false;
            int first = Max(2, center - 2);
            int last = Min(a.nextIndex - 1, center + 1);
            for (int s = first; s <= last; s++)
                changed |= EnforceSegmentLength93(s, s + 1, maxLenFix, ref a);
            return changed;
        }

        /// <summary>
        /// Applies the same window to turns: vertices center-2 to center+2, limited to
        /// 2..entryIndex, each checked by EnforceVertexAngle93 in order, so a later vertex sees the
        /// edits made at earlier ones.
        /// </summary>
        private bool EnforceVertexAnglesNear93(int focus, double phiTargetDeg, double maxLenFix, ref HardState93 a)
        {
            int center = focus;
            if (center < 2)
                center = 2;
            if (center > a.entryIndex)
                center = a.entryIndex;

            bool changed = false;
            int first = Max(2, center - 2);
            int last = Min(a.entryIndex, center + 2);
            for (int v = first; v <= last; v++)
                changed |= EnforceVertexAngle93(v - 1, v, v + 1, phiTargetDeg, maxLenFix, ref a);
            return changed;
        }

        /// <summary>
        /// Splits segment segStart by inserting one vertex beside its midpoint, offset
        /// perpendicular to the left or right, and keeps the side with the lower trial objective.
        /// The path needs room under both a.maxPoints and _pathCapacity, and the segment must lie
        /// between vertex 2 and next. If either half fails the length check after commit, the
        /// vertex stays inserted but false is returned, so callers also compare _pathLength.
        /// </summary>
        private unsafe bool TryInsertMidpoint93(int segStart, ref HardState93 a)
        {
            if (_pathLength + 1 > a.maxPoints)
                return false;
            if (_pathLength + 1 > _pathCapacity)
                return false;
            if (segStart < 2 || segStart >= a.nextIndex)
                return false;

            int i0 = segStart;
            int i1 = segStart + 1;
            if (i1 >= _pathLength)
                return false;

            double segLen = SegmentLengthM93(i0, i1, ref a);
            double minLen = MinSegmentLength93(i0, ref a);
            // The segment must be at least 2.05 times its minimum, so the two halves, each
            // slightly over half because of the sideways offset, have a chance to meet it. For
            // example, a minimum of 70 needs at least 143.5 m, so a 150 m segment qualifies.
            if (segLen < 2.05 * minLen)
                return false;

            EnuVector p0 = _path[i0];
            EnuVector p1 = _path[i1];
            double midEast = 0.5 * (p0.East + p1.East);
            double midNorth = 0.5 * (p0.North + p1.North);
            double ux = p1.East - p0.East;
            double uy = p1.North - p0.North;
            double len = Sqrt(ux * ux + uy * uy);
            // Coincident ends leave no direction, so the east axis is used instead.
            if (len < 1e-6)
            {
                ux = 1.0;
                uy = 0.0;
                len = 1.0;
            }
            ux /= len;
            uy /= len;
            double nx = -uy;
            double ny = ux;

            // The sideways offset is 0.35 of the larger of the segment minimum and minLenFix; a
            // minimum of 70 gives 24.5 m. Both candidates sit at task altitude before conversion
            // to latitude/longitude.
            double offset = 0.35 * minLen;
            if (offset < 0.35 * a.minLenFix)
                offset = 0.35 * a.minLenFix;

            EnuVector left = new EnuVector(midEast + nx * offset, midNorth + ny * offset, a.taskAltRel);
            EnuVector right = new EnuVector(midEast - nx * offset, midNorth - ny * offset, a.taskAltRel);
            GeoCoordinate leftGeo;
            _world.EnuToGeo(&left, &leftGeo);
            GeoCoordinate rightGeo;
            _world.EnuToGeo(&right, &rightGeo);
            double leftLat = NormalizeGeoDeg93(RadToDeg(leftGeo.LatitudeRad));
            double leftLon = NormalizeGeoDeg93(RadToDeg(leftGeo.LongitudeRad));
            double rightLat = NormalizeGeoDeg93(RadToDeg(rightGeo.LatitudeRad));
            double rightLon = NormalizeGeoDeg93(RadToDeg(rightGeo.LongitudeRad));

            // The new vertex goes into slot i1, pushing i1 and all later vertices one slot right.
            // backup has room for the longer path but holds only the original oldLen vertices.
            int insertPos = i1;
            int oldLen = _pathLength;
            EnuVector[] backup = new EnuVector[oldLen + 1];
            for (int k = 0; k < oldLen; k++)
                backup[k] = _path[k];

            // Uses the same 2 m ceiling and NaN fallback as EnforceSegmentLength93.
            double tolSegHard = Min(2.0, a.tolM);
            if (!(tolSegHard > 0.0))
                tolSegHard = 2.0;

            // Segments before vertex 2 or past the end count as long enough.
            bool SegmentLongEnough(int leftStart, ref HardState93 s)
            {
                if (leftStart < 2 || leftStart + 1 >= _pathLength)
                    return true;
                double lenHere = SegmentLengthM93(leftStart, leftStart + 1, ref s);
                double minHere = MinSegmentLength93(leftStart, ref s);
                return lenHere >= minHere - tolSegHard;
            }

            // Each trial rebuilds the inserted path from backup: restore, shift right, increase
            // the length, point entry and next at the last two slots, and rewrite their fixed
            // values. The new vertex keeps the Up of the vertex that was shifted out of insertPos.
            // The trial scores 1e300 if either new half is short or any turn from insertPos-2 to
            // insertPos+1 is outside the hard limits.
            double TryInsertion(double lat, double lon, ref HardState93 s)
            {
                _pathLength = oldLen;
                for (int r = 0; r < oldLen; r++)
                    _path[r] = backup[r];
                for (int sh = _pathLength; sh > insertPos; sh--)
                    _path[sh] = _path[sh - 1];
                _pathLength++;
                s.entryIndex = _pathLength - 2;
                s.nextIndex = _pathLength - 1;
                _path[s.entryIndex] = s.entryFixed;
                _path[s.nextIndex] = s.nextFixed;

                ApplyGeoOnlyVertex9(insertPos, lat, lon, ref s);
                RebuildFixedVertices93(ref s);

                if (!SegmentLongEnough(insertPos - 1, ref s))
                    return 1e300;
                if (!SegmentLongEnough(insertPos, ref s))
                    return 1e300;

                int firstVertex = Max(2, insertPos - 2);
                int lastVertex = Min(s.entryIndex, insertPos + 1);
                for (int v = firstVertex; v <= lastVertex; v++)
                {
                    double angle = VertexAngleDeg93(v - 1, v, v + 1, ref s);
                    if (angle < s.phiMinHardDeg - 0.001)
                        return 1e300;
                    if (angle > s.phiMaxHardDeg + 0.001)
                        return 1e300;
                }
                return ComputeShapeObjective93(ref s);
            }

            double costLeft = TryInsertion(leftLat, leftLon, ref a);
            double costRight = TryInsertion(rightLat, rightLon, ref a);

            // The committed path is rebuilt the same way, so the state after return matches the
            // chosen trial, and a's entry and next indices now point one slot later.
            _pathLength = oldLen;
            for (int k = 0; k < oldLen; k++)
                _path[k] = backup[k];
            for (int k = _pathLength; k > insertPos; k--)
                _path[k] = _path[k - 1];
            _pathLength++;
            a.entryIndex = _pathLength - 2;
            a.nextIndex = _pathLength - 1;
            _path[a.entryIndex] = a.entryFixed;
            _path[a.nextIndex] = a.nextFixed;

            if (costLeft <= costRight)
                ApplyGeoOnlyVertex9(insertPos, leftLat, leftLon, ref a);
            else
                ApplyGeoOnlyVertex9(insertPos, rightLat, rightLon, ref a);
            RebuildFixedVertices93(ref a);

            if (!SegmentLongEnough(insertPos - 1, ref a))
                return false;
            if (!SegmentLongEnough(insertPos, ref a))
                return false;
            return true;
        }

        /// <summary>
        /// Removes at most one nearly straight free vertex, meaning a turn of 175 degrees or more
        /// between vertex 3 and the vertex before the entry, if removing it lowers the shape
        /// objective. Paths of 6 or fewer points are left alone. Each candidate is removed,
        /// checked, scored and put back; only the one with the largest gain above 1e-6 is then
        /// removed for good.
        /// </summary>
        private unsafe bool TryRemoveStraightVertex93(ref HardState93 a)
        {
            if (_pathLength <= 6)
                return false;

            double baseCost = ComputeShapeObjective93(ref a);
            double bestGain = 0.0;
            int bestVertex = -1;

            double tolSegHard = Min(2.0, a.tolM);
            if (!(tolSegHard > 0.0))
                tolSegHard = 2.0;

            bool SegmentLongEnough(int segStart, ref HardState93 s)
            {
                if (segStart < 2 || segStart + 1 >= _pathLength)
                    return true;
                double lenHere = SegmentLengthM93(segStart, segStart + 1, ref s);
                double minHere = MinSegmentLength93(segStart, ref s);
                return lenHere >= minHere - tolSegHard;
            }

            // The loop bound reads a.entryIndex, which each trial restores before the next test,
            // so every candidate is tested against the full path.
            for (int v = 3; v < a.entryIndex; v++)
            {
                if (IsLockedVertex93(v, ref a) || VertexAngleDeg93(v - 1, v, v + 1, ref a) < 175.0)
                    continue;

                EnuVector removed = _path[v];
                for (int r = v; r < _pathLength - 1; r++)
                    _path[r] = _path[r + 1];
                _pathLength--;
                a.entryIndex = _pathLength - 2;
                a.nextIndex = _pathLength - 1;
                _path[a.entryIndex] = a.entryFixed;
                _path[a.nextIndex] = a.nextFixed;
                RebuildFixedVertices93(ref a);

                bool feasible = true;
                // After removal, the turns from v-2 to v+1 and the segment now spanning the gap,
                // starting at v-1, must pass the hard checks. An infeasible trial scores infinity
                // and so yields a negative gain.
                int firstVertex = Max(2, v - 2);
                int lastVertex = Min(a.entryIndex, v + 1);
                for (int w = firstVertex; w <= lastVertex; w++)
                {
                    double angle = VertexAngleDeg93(w - 1, w, w + 1, ref a);
                    if (angle < a.phiMinHardDeg - 0.001)
                    {
                        feasible = false;
                        break;
                    }
                    if (angle > a.phiMaxHardDeg + 0.001)
                    {
                        feasible = false;
                        break;
                    }
                }
                if (feasible)
                    feasible = SegmentLongEnough(Max(2, v - 1), ref a);

                double cost = feasible ? ComputeShapeObjective93(ref a) : double.PositiveInfinity;
                double gain = baseCost - cost;

                // Reinsertion mirrors the removal: the indices grow back, later vertices shift
                // right, the saved vertex returns to v, and the path is re-pinned.
                _pathLength++;
                a.entryIndex = _pathLength - 2;
                a.nextIndex = _pathLength - 1;
                for (int r = _pathLength - 1; r > v; r--)
                    _path[r] = _path[r - 1];
                _path[v] = removed;
                _path[a.entryIndex] = a.entryFixed;
                _path[a.nextIndex] = a.nextFixed;
                RebuildFixedVertices93(ref a);

                if (feasible && gain > bestGain)
                {
                    bestGain = gain;
                    bestVertex = v;
                }
            }

            // bestGain starts at 0, so a removal is kept only if it lowers the objective by more
            // than 1e-6.
            if (bestVertex < 0 || bestGain <= 1e-6)
                return false;

            for (int r = bestVertex; r < _pathLength - 1; r++)
                _path[r] = _path[r + 1];
            _pathLength--;
            a.entryIndex = _pathLength - 2;
            a.nextIndex = _pathLength - 1;
            _path[a.entryIndex] = a.entryFixed;
            _path[a.nextIndex] = a.nextFixed;
            RebuildFixedVertices93(ref a);
            return true;
        }

        /// <summary>
        /// Lengthens short segments between vertex 2 and next in up to three passes (passes is
        /// clamped to 1..3). Each pass fixes, in order, every segment that falls below its minimum
        /// by more than tol, then rechecks them all. It returns true as soon as none is short, and
        /// false when a pass changed nothing or the passes run out. maxLen is only passed through
        /// as EnforceSegmentLength93's cap.
        /// </summary>
        private bool RepairShortSegments93(int passes, ref HardState93 a)
        {
            if (passes < 1)
                passes = 1;
            if (passes > 3)
                passes = 3;

            double tol = Min(2.0, a.tolM);
            if (!(tol > 0.0))
                tol = 2.0;

            for (int pass = 0; pass < passes; pass++)
            {
                RebuildFixedVertices93(ref a);
                double span = SegmentLengthM93(2, a.entryIndex, ref a);
                double maxLen = Max(2.8 * a.minLenFix, 0.65 * span);
                if (maxLen < a.minLenFix)
                    maxLen = a.minLenFix;

                bool changed = false;
                for (int s = 2; s < a.nextIndex; s++)
                {
                    double minLen = MinSegmentLength93(s, ref a);
                    double len = SegmentLengthM93(s, s + 1, ref a);
                    // NaN or infinite lengths are skipped rather than treated as short.
                    if (!double.IsNaN(len) && !double.IsInfinity(len) && len < minLen - tol)
                        changed |= EnforceSegmentLength93(s, s + 1, maxLen, ref a);
                }

                RebuildFixedVertices93(ref a);

                bool allLongEnough = true;
                for (int s = 2; s < a.nextIndex; s++)
                {
                    double minLen = MinSegmentLength93(s, ref a);
                    double len = SegmentLengthM93(s, s + 1, ref a);
                    if (!double.IsNaN(len) && !double.IsInfinity(len) && len < minLen - tol)
                    {
                        allLongEnough = false;
                        break;
                    }
                }

                if (allLongEnough)
                    return true;
                // No vertex moved, yet some segment is still short, so another pass would only
                // repeat the same result.
                if (!changed)
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Scans turns from vertex 2 through the entry and reports the sharpest and the widest,
        /// with their vertices. With no vertex in range, it returns 180 and 0, both at vertex 2,
        /// which pass the hard checks whenever phiMinHardDeg is at most 180 and phiMaxHardDeg at
        /// least 0.
        /// </summary>
        private void FindAngleExtremes93(out double minAngDeg, out int minVtx, out double maxAngDeg, out int maxVtx, ref HardState93 a)
        {
            minAngDeg = 1e300;
            maxAngDeg = -1e300;
            minVtx = -1;
            maxVtx = -1;

            for (int v = 2; v <= a.entryIndex; v++)
            {
                // Strict comparisons keep the first vertex when angles tie.
                if (v - 1 >= 0 && v + 1 < _pathLength)
                {
                    double angle = VertexAngleDeg93(v - 1, v, v + 1, ref a);
                    if (angle < minAngDeg)
                    {
                        minAngDeg = angle;
                        minVtx = v;
                    }
                    if (angle > maxAngDeg)
                    {
                        maxAngDeg = angle;
                        maxVtx = v;
                    }
                }
            }

            if (minVtx < 0)
            {
                minAngDeg = 180.0;
                minVtx = 2;
            }
            if (maxVtx < 0)
            {
                maxAngDeg = 0.0;
                maxVtx = 2;
            }
        }

        /// <summary>
        /// Inserts a new vertex right after cur so that the turn at cur equals phiAimDeg, placing
        /// it len metres from cur on either side of the bearing back to prev; the side with the
        /// lower trial objective is committed. cur must lie between 2 and entryIndex-1, and the new
        /// slot must fall before next. Once these guards pass, it commits the better side and
        /// returns true without requiring either trial to pass.
        /// </summary>
        private unsafe bool TryInsertAngleVertex93(int cur, double phiAimDeg, double maxLenFix, ref HardState93 a)
        {
            if (_pathLength + 1 > a.maxPoints)
                return false;
            if (_pathLength + 1 > _pathCapacity)
                return false;
            if (cur < 2 || cur >= a.entryIndex)
                return false;

            int prev = cur - 1;
            int insertPos = cur + 1;
            if (insertPos >= a.nextIndex)
                return false;

            GetVertexGeo93(cur, out double curLat, out double curLon, ref a);
            GetVertexGeo93(prev, out double prevLat, out double prevLon, ref a);
            InitialBearingDeg93(curLat, curLon, prevLat, prevLon, out double bearingToPrev);

            // len is the larger of the minimum for segment cur and minLenFix, raised to 6 wpRadius
            // under the strict-margin condition and then capped at maxLenFix. For example, a
            // minimum of 70, wpRadius 15 and a cap of 195 give 90 m.
            double len = Max(MinSegmentLength93(cur, ref a), a.minLenFix);
            if (a.wpRadius > Mode2SlopeStrictMarginFraction93)
                len = Max(len, 6.0 * a.wpRadius);
            if (len > maxLenFix)
                len = maxLenFix;

            // Each bearing makes the angle phiAimDeg with the arm to prev, one on each side.
            double bearingA = NormalizeBearing93(bearingToPrev + phiAimDeg);
            double bearingB = NormalizeBearing93(bearingToPrev - phiAimDeg);

            EnuVector[] backup = new EnuVector[_pathLength + 1];
            for (int k = 0; k < _pathLength; k++)
                backup[k] = _path[k];
            int oldLen = _pathLength;

            // Each trial restores from backup, shifts, and re-points entry and next exactly as
            // TryInsertMidpoint93 does, then scores 1e300 if any turn from cur-1 to insertPos+1 is
            // outside the hard limits.
            double TryBearing(double bearingDeg, ref HardState93 s)
            {
                _pathLength = oldLen;
                for (int r = 0; r < oldLen; r++)
                    _path[r] = backup[r];
                for (int sh = _pathLength; sh > insertPos; sh--)
                    _path[sh] = _path[sh - 1];
                _pathLength++;
                s.entryIndex = _pathLength - 2;
                s.nextIndex = _pathLength - 1;
                _path[s.entryIndex] = s.entryFixed;
                _path[s.nextIndex] = s.nextFixed;

                MoveVertexFromBase93(cur, insertPos, bearingDeg, len, ref s);
                RebuildFixedVertices93(ref s);

                int firstVertex = Max(2, cur - 1);
                int lastVertex = Min(s.entryIndex, insertPos + 1);
                for (int v = firstVertex; v <= lastVertex; v++)
                {
                    double angle = VertexAngleDeg93(v - 1, v, v + 1, ref s);
                    if (angle < s.phiMinHardDeg - 0.001)
                        return 1e300;
                    if (angle > s.phiMaxHardDeg + 0.001)
                        return 1e300;
                }
                return ComputeShapeObjective93(ref s);
            }

            double costA = TryBearing(bearingA, ref a);
            double costB = TryBearing(bearingB, ref a);
            double chosenBearing = costA <= costB ? bearingA : bearingB;

            _pathLength = oldLen;
            for (int k = 0; k < oldLen; k++)
                _path[k] = backup[k];
            for (int k = _pathLength; k > insertPos; k--)
                _path[k] = _path[k - 1];
            _pathLength++;
            a.entryIndex = _pathLength - 2;
            a.nextIndex = _pathLength - 1;
            _path[a.entryIndex] = a.entryFixed;
            _path[a.nextIndex] = a.nextFixed;

            MoveVertexFromBase93(cur, insertPos, chosenBearing, len, ref a);
            RebuildFixedVertices93(ref a);
            return true;
        }

        /// <summary>
        /// Works toward the hard angle limits in up to three passes (clamped to 1..3). Each pass
        /// picks the worst vertex and tries two angle fixes there. Then, if a.hardInsertBudget and
        /// a.maxPoints allow, it inserts a midpoint near that vertex and after that an angle
        /// vertex, relaxing the path three times after each insertion. Returns true as soon as
        /// every turn from vertex 2 to the entry is within the limits, and false after the last
        /// pass.
        /// </summary>
        private unsafe bool RepairHardAngles93(int passes, ref HardState93 a)
        {
            if (passes < 1)
                passes = 1;
            if (passes > 3)
                passes = 3;

            for (int pass = 0; pass < passes; pass++)
            {
                RebuildFixedVertices93(ref a);
                double span = SegmentLengthM93(2, a.entryIndex, ref a);
                double maxLen = Max(2.8 * a.minLenFix, 0.65 * span);
                if (maxLen < a.minLenFix)
                    maxLen = a.minLenFix;

                FindAngleExtremes93(out double minAng, out int minVtx, out double maxAng, out int maxVtx, ref a);
                bool minOk = minAng >= a.phiMinHardDeg - 1e-6;
                bool maxOk = maxAng <= a.phiMaxHardDeg + 1e-6;
                if (minOk && maxOk)
                    return true;

                double minDeficit = a.phiMinHardDeg - minAng;
                // The worst vertex carries the larger violation, comparing excess over the maximum
                // with deficit below the minimum; ties go to the sharpest vertex. Example: with
                // limits 90..170, sharpest 80 and widest 175, the deficit of 10 beats the excess
                // of 5, so the sharpest vertex is chosen.
                int worst = maxAng - a.phiMaxHardDeg > minDeficit ? maxVtx : minVtx;
                if (worst < 2)
                    worst = 2;
                if (worst > a.entryIndex)
                    worst = a.entryIndex;

                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // These fixes aim at phiMinHardDeg, the hard minimum, rather than the
                    // preferred angle.
                    EnforceVertexAngle93(worst - 1, worst, worst + 1, a.phiMinHardDeg, maxLen, ref a);
                    RebuildFixedVertices93(ref a);

                    FindAngleExtremes93(out minAng, out minVtx, out maxAng, out maxVtx, ref a);
                    minOk = minAng >= a.phiMinHardDeg - 1e-6;
                    maxOk = maxAng <= a.phiMaxHardDeg + 1e-6;
                    if (minOk && maxOk)
                        return true;

                    minDeficit = a.phiMinHardDeg - minAng;
                    worst = maxAng - a.phiMaxHardDeg > minDeficit ? maxVtx : minVtx;
                    if (worst < 2)
                        worst = 2;
                    if (worst > a.entryIndex)
                        worst = a.entryIndex;
                }

                if (a.hardInsertBudget > 0 && _pathLength + 1 <= a.maxPoints)
                {
                    // The segment to split starts at the worst vertex, kept within
                    // 2..entryIndex-1. The neighbouring segments are tried only when nothing was
                    // inserted.
                    int segStart = Min(worst, a.entryIndex - 1);
                    if (segStart < 2)
                        segStart = 2;
                    if (segStart >= a.nextIndex)
                        segStart = a.nextIndex - 1;

                    int lenBeforeInsert = _pathLength;
                    bool inserted = TryInsertMidpoint93(segStart, ref a);
                    if (!inserted && _pathLength == lenBeforeInsert)
                    {
                        if (segStart - 1 >= 2)
                            inserted = TryInsertMidpoint93(segStart - 1, ref a);
                        if (!inserted && _pathLength == lenBeforeInsert && segStart + 1 < a.nextIndex)
                            inserted = TryInsertMidpoint93(segStart + 1, ref a);
                    }
                    // TryInsertMidpoint93 can insert a vertex and still return false, so a grown
                    // path also counts as an insertion and uses up budget.
                    inserted |= _pathLength > lenBeforeInsert;

                    if (inserted)
                    {
                        a.hardInsertBudget--;
                        // Three relaxation steps follow. Each runs an imaginary-time step of 0.05,
                        // then a measurement whose energy is slope energy plus approach energy
                        // plus 0.0006 of the shape objective, with correction through
                        // _pathCorrection, then re-pinning and one short-segment pass.
                        for (int step = 0; step < 3; step++)
                        {
                            RebuildFixedVertices93(ref a);
                            _quantum.ImaginaryTimeStep(0.05, _path, _pathLength, null, null, null, null);
                            double slopeEnergy = _energy.ComputeSlopeEnergy(_path, _pathLength, _homeAlt, _energyParamsPtr->MaxSlope);
                            double approachEnergy = ComputeApproachConstraintEnergy();
                            double energy = slopeEnergy + approachEnergy + 0.0006 * ComputeShapeObjective93(ref a);
                            _quantum.MeasureAndCorrect(_path, _pathLength, energy, new QuantumSystem9.PathCorrectionDelegate(_pathCorrection.ApplyCorrection));
                            RebuildFixedVertices93(ref a);
                            RepairShortSegments93(1, ref a);
                        }

                        FindAngleExtremes93(out minAng, out minVtx, out maxAng, out maxVtx, ref a);
                        minOk = minAng >= a.phiMinHardDeg - 1e-6;
                        maxOk = maxAng <= a.phiMaxHardDeg + 1e-6;
                        if (minOk && maxOk)
                            return true;
                    }
                }

                // If the midpoint route left either limit unmet, an angle vertex is tried at the
                // worst vertex and then at the vertex before it.
                if (!minOk || !maxOk)
                {
                    if (a.hardInsertBudget > 0 && _pathLength + 1 <= a.maxPoints)
                    {
                        // The aim is phiPrefDeg held 0.25 degrees inside the hard limits, with the
                        // lower bound winning if the limits cross. For example, limits 90..170
                        // give 120 for a preference of 120 and 169.75 for a preference of 175.
                        double aim = Max(a.phiMinHardDeg + 0.25, Min(a.phiPrefDeg, a.phiMaxHardDeg - 0.25));
                        bool inserted = TryInsertAngleVertex93(worst, aim, maxLen, ref a);
                        if (!inserted && worst - 1 >= 2)
                            inserted = TryInsertAngleVertex93(worst - 1, aim, maxLen, ref a);

                        if (inserted)
                        {
                            a.hardInsertBudget--;
                            for (int step = 0; step < 3; step++)
                            {
                                RebuildFixedVertices93(ref a);
                                _quantum.ImaginaryTimeStep(0.05, _path, _pathLength, null, null, null, null);
                                // This relaxation calls QuantumMeasureAndCorrect instead of
                                // building the explicit energy sum used in the midpoint branch.
                                QuantumMeasureAndCorrect();
                                RebuildFixedVertices93(ref a);
                                RepairShortSegments93(1, ref a);
                            }

                            FindAngleExtremes93(out minAng, out minVtx, out maxAng, out maxVtx, ref a);
                            minOk = minAng >= a.phiMinHardDeg - 1e-6;
                            maxOk = maxAng <= a.phiMaxHardDeg + 1e-6;
                            if (minOk && maxOk)
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads vertex idx as latitude and longitude in degrees through PathPointLatLon; a is not
        /// used.
        /// </summary>
        private unsafe void GetVertexGeo93(int idx, out double latDeg, out double lonDeg, ref HardState93 a)
        {
            PathPointLatLon(idx, out latDeg, out lonDeg);
        }

        /// <summary>
        /// Moves vertex idx to the given latitude and longitude and keeps its relative altitude.
        /// </summary>
        private unsafe void ApplyGeoOnlyVertex9(int idx, double latDeg, double lonDeg, ref HardState93 a)
        {
            // Up is read before conversion and written back after it, so only the horizontal part
            // of the GeoToEnu result replaces the vertex.
            double up = _path[idx].Up;
            GeoCoordinate geo = new GeoCoordinate(DegToRad(latDeg), DegToRad(lonDeg), _homeAlt + up);
            EnuVector v;
            _world.GeoToEnu(&geo, &v);
            v.Up = up;
            _path[idx] = v;
        }

        /// <summary>
        /// Forwarding wrappers that give the statically imported helpers the 93 names used above.
        /// </summary>
        internal static double NormalizeGeoDeg93(double deg) { return KeepDegrees(deg); }

        internal static double NormalizeBearing93(double deg) { return WrapDeg360(deg); }

        internal static double BearingFromEnu93(double east, double north) { return AzimuthFromEastNorth(east, north); }

        /// <summary>
        /// Discards the distance returned by GeodesicInverseWithFallback and keeps only the initial
        /// bearing from point 1 to point 2.
        /// </summary>
        internal static void InitialBearingDeg93(double lat1, double lon1, double lat2, double lon2, out double bearingDeg)
        {
            GeodesicInverseWithFallback(lat1, lon1, lat2, lon2, out bearingDeg);
        }

        /// <summary>
        /// Returns the distance from the geodesic inverse between the two vertices' latitude and
        /// longitude, so any altitude difference is ignored.
        /// </summary>
        private double SegmentLengthM93(int i, int j, ref HardState93 a)
        {
            GetVertexGeo93(i, out double lat1, out double lon1, ref a);
            GetVertexGeo93(j, out double lat2, out double lon2, ref a);
            return GeodesicInverseWithFallback(lat1, lon1, lat2, lon2, out _);
        }

        /// <summary>
        /// Turn angle at cur in 0..180 from the geodesic bearings to prev and to next; 180 is
        /// straight on.
        /// </summary>
        private double VertexAngleDeg93(int prev, int cur, int next, ref HardState93 a)
        {
            // Example: bearings from cur of 270 to prev and 90 to next differ by 180, a straight
            // pass, while bearings of 0 and 90 give a 90-degree turn.
            GetVertexGeo93(prev, out double latP, out double lonP, ref a);
            GetVertexGeo93(cur, out double latC, out double lonC, ref a);
            GetVertexGeo93(next, out double latN, out double lonN, ref a);
            GeodesicInverseWithFallback(latC, lonC, latP, lonP, out double bPrev);
            GeodesicInverseWithFallback(latC, lonC, latN, lonN, out double bNext);
            return Abs(WrapDeg180(bNext - bPrev));
        }

        /// <summary>
        /// Home, takeoff, P2, entry and next are locked.
        /// </summary>
        private bool IsLockedVertex93(int idx, ref HardState93 a)
        {
            // entryIndex and nextIndex are read from a, so after an insertion or removal the
            // locked set moves with them. Indices 0 to 2 stay locked whatever the path length.
            return idx == 0 || idx == 1 || idx == 2 || idx == a.entryIndex || idx == a.nextIndex;
        }
    }
}
