/*
 * Repairs a route held as ENU points in _path during Mode 2, and holds the planar and geodesic
 * helpers and small state structs those repairs use. RepairObstacleClearance, RepairMinSegment and
 * RepairCrossings share one pattern: clamp passes to 1..3, call RebuildFixedVertices93, and scan
 * for the single worst violation. Each returns true if no violation remains and false on its last
 * round; otherwise it moves one or two unlocked points, sets them to the task altitude, and runs
 * one round each of RepairShortSegments93 and RepairHardAngles93. All three edit _path in place
 * and take limits and indices from the HardState93 passed by ref; obstacles come from _obstacles
 * and _obstacleCount. Distance and crossing tests here use only East/North, except obstacle
 * distance, which is 3D.
 */
using System;
using System.Linq;
using System.Net.Http;
using RotateWaypointsPlugin1;

namespace ElroTec
{
    public sealed partial class ElroTecEngine : IDisposable
    {

        // ========== Mode 2 segment geometry helpers (local, no external deps) ==========
        internal static double PointSegmentDist2(double px, double py, double ax, double ay, double bx, double by)
        {
            // distance^2 from point P to segment AB (XY)
            double abx = bx - ax;
            double aby = by - ay;
            double apx = px - ax;
            double apy = py - ay;

            double ab2 = abx * abx + aby * aby;
            // A segment shorter than about 1e-6 is treated as point A, which also avoids dividing
            // by a near-zero squared length.
            if (ab2 < 1e-12) return apx * apx + apy * apy;

            // t is P's projection onto AB as a fraction of AB, clamped to the segment. Example:
            // A=(0,0), B=(10,0), P=(15,3) gives t=1.5, clamped to 1, so Q=(10,0) and the result is
            // 25+9=34.
            double t = (apx * abx + apy * aby) / ab2;
            if (t < 0) t = 0;
            if (t > 1) t = 1;

            double qx = ax + t * abx;
            double qy = ay + t * aby;

            double dx = px - qx;
            double dy = py - qy;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Reports a proper crossing, or a near-collinear endpoint lying inside the other segment's
        /// bounding box, so touching and overlapping segments also count as intersecting. The
        /// constant Mode2SlopeStrictMarginFraction93 serves both as the threshold on the
        /// orientation value and as the margin added to the box.
        /// </summary>
        internal static bool SegmentsIntersect(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
        {
            double o1 = Orient(ax, ay, bx, by, cx, cy);
            double o2 = Orient(ax, ay, bx, by, dx, dy);
            double o3 = Orient(cx, cy, dx, dy, ax, ay);
            double o4 = Orient(cx, cy, dx, dy, bx, by);

            // Each segment's endpoints lie strictly on opposite sides of the other segment's line.
            if (((o1 > 0 && o2 < 0) || (o1 < 0 && o2 > 0)) &&
                ((o3 > 0 && o4 < 0) || (o3 < 0 && o4 > 0)))
                return true;

            // An orientation near zero means that endpoint is almost collinear with the other
            // segment; the box test then decides whether it lies on that segment rather than on
            // its extension.
            if (Math.Abs(o1) < Mode2SlopeStrictMarginFraction93 && WithinBoundsPointLast(ax, ay, bx, by, cx, cy)) return true;
            if (Math.Abs(o2) < Mode2SlopeStrictMarginFraction93 && WithinBoundsPointLast(ax, ay, bx, by, dx, dy)) return true;
            if (Math.Abs(o3) < Mode2SlopeStrictMarginFraction93 && WithinBoundsPointLast(cx, cy, dx, dy, ax, ay)) return true;
            if (Math.Abs(o4) < Mode2SlopeStrictMarginFraction93 && WithinBoundsPointLast(cx, cy, dx, dy, bx, by)) return true;

            return false;
        }

        /// <summary>
        /// Gives twice the signed area of the triangle P1 P2 P3: positive when P3 is left of the
        /// direction P1→P2, negative when right, zero when collinear. Example: (0,0), (1,0), (0,1)
        /// gives 1.
        /// </summary>
        internal static double Orient(double x1, double y1, double x2, double y2, double x3, double y3)
        {
            return (x2 - x1) * (y3 - y1) - (y2 - y1) * (x3 - x1);
        }

        /// <summary>
        /// The point to test comes last. Only the axis-aligned box of the segment, widened by the
        /// margin on every side, is checked; collinearity is left to the caller.
        /// </summary>
        internal static bool WithinBoundsPointLast(double x1, double y1, double x2, double y2, double x, double y)
        {
            return Math.Min(x1, x2) - Mode2SlopeStrictMarginFraction93 <= x && x <= Math.Max(x1, x2) + Mode2SlopeStrictMarginFraction93
                && Math.Min(y1, y2) - Mode2SlopeStrictMarginFraction93 <= y && y <= Math.Max(y1, y2) + Mode2SlopeStrictMarginFraction93;
        }

        // -------------------------
        // Mode 2: push route points out of obstacle clearance spheres
        private unsafe bool RepairObstacleClearance(int passes, ref HardState93 a)
        {
            // With obstacles disabled or none loaded there is nothing to violate, so the repair
            // reports success.
            if (!a.obstacleEnabled || _obstacleCount <= 0 || _obstacles == null) return true;
            if (passes < 1) passes = 1;
            if (passes > 3) passes = 3;
            // This is the extra clearance beyond each obstacle's radius: 1.2 × wpRadius, but never
            // below 8. For example, wpRadius 10 gives 12.
            double requiredDist = Math.Max(8.0, 1.2 * a.wpRadius);

            // Runs passes + 1 scans: the first passes rounds may push a point, and the final one
            // only checks and reports.
            for (int pass = 0; pass <= passes; pass++)
            {
                // Fixed vertices are rebuilt every round because the previous push and follow-up
                // repairs change the path.
                RebuildFixedVertices93(ref a);

                int badSeg = -1;
                int badObs = -1;
                double worstViol = 0.0;

                // Only indices 2 through entryIndex are scanned, and points for which IsLockedVertex93 returns
                // true are never moved here.
                for (int seg = 2; seg <= a.entryIndex; seg++)
                {
                    if (IsLockedVertex93(seg, ref a)) continue;

                    for (int oi = 0; oi < _obstacleCount; oi++)
                    {
                        var obs = _obstacles[oi];
                        double dx = _path[seg].East - obs.Center.East;
                        double dy = _path[seg].North - obs.Center.North;
                        double dz = _path[seg].Up - obs.Center.Up;
                        double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                        double need = obs.Radius + requiredDist;
                        // viol is positive when the point is inside the required sphere. Only the
                        // single worst (point, obstacle) pair over the whole scan is repaired per
                        // round.
                        double viol = need - d;

                        if (viol > worstViol)
                        {
                            worstViol = viol;
                            badSeg = seg;
                            badObs = oi;
                        }
                    }
                }

                // A violation of 1e-6 or less counts as cleared.
                if (worstViol <= 1e-6) return true;
                if (pass == passes) return false;

                // Push badSeg away from bad obstacle center
                var bad = _obstacles[badObs];
                double ox = _path[badSeg].East - bad.Center.East;
                double oy = _path[badSeg].North - bad.Center.North;
                double oz = _path[badSeg].Up - bad.Center.Up;
                // len is the horizontal distance only, so the push below is horizontal and the
                // height difference to the centre is discarded.
                double len = Math.Sqrt(ox * ox + oy * oy);
                // A point at, directly above or directly below the obstacle centre has no
                // horizontal outward direction, so it is pushed along +East or -East as
                // desiredSign chooses.
                if (len < 1e-6)
                {
                    // fallback horizontal push
                    ox = a.desiredSign >= 0 ? 1.0 : -1.0;
                    oy = 0.0;
                    oz = 0.0;
                    len = 1.0;
                }

                // Places the point at the clearance distance horizontally along the outward ray, so
                // it is at least that far from the centre in 3D. Example: radius 20, requiredDist
                // 12 and a point 16 from the centre give scale 2, so it lands 32 from the centre.
                double scale = (bad.Radius + requiredDist) / len;
                _path[badSeg].East = bad.Center.East + ox * scale;
                _path[badSeg].North = bad.Center.North + oy * scale;
                // Up is set before the ENU-to-geodetic conversion so the stored latitude and
                // longitude match a point on the task plane.
                _path[badSeg].Up = a.taskAltRel;

                // refresh lat/lon/alt
                World9.GeoCoordinate geo;
                // Converts the moved point to geodetic coordinates, normalises the degrees, and
                // passes them to ApplyGeoOnlyVertex9 so the point's geographic values follow the
                // ENU move.
                _world.EnuToGeo(_path + badSeg, &geo);
                double latDeg = NormalizeGeoDeg93(World9.RadToDeg(geo.LatitudeRad));
                double lonDeg = NormalizeGeoDeg93(World9.RadToDeg(geo.LongitudeRad));
                ApplyGeoOnlyVertex9(badSeg, latDeg, lonDeg, ref a);

                // keep alt consistent with task plane
                _path[badSeg].Up = a.taskAltRel;

                // These follow-up repairs may move other points, including the one just pushed,
                // which is why the next round rescans everything.
                RepairShortSegments93(1, ref a);
                RepairHardAngles93(1, ref a);
            }

            // Final: still violating after all passes
            return false;
        }

    // ------------------------------------------------------------
        // Mode 2: MIN segment length
        // If two non-adjacent points are closer than minLen, push them apart along their connecting direction.
        private unsafe bool RepairMinSegment(int passes, ref HardState93 a)
        {
            if (passes < 1) passes = 1;
            if (passes > 3) passes = 3;

            // The minimum spacing is the larger of 2 × wpRadius and a quarter of minLenFix, never
            // below 8. Example: wpRadius 5 and minLenFix 100 give max(10, 25) = 25.
            double minSegM = Math.Max(2.0 * a.wpRadius, 0.25 * a.minLenFix);
            if (minSegM < 8.0) minSegM = 8.0;

            // Only pairs with j ≥ i + 3 are compared, so points joined by one segment or separated
            // by a single point are never tested against each other.
            const int minNeighborStride = 3;

            for (int pass = 0; pass <= passes; pass++)
            {
                RebuildFixedVertices93(ref a);

                int worstA = -1;
                int worstB = -1;
                double worstLen = double.MaxValue;

                // Find the closest pair of points at least minNeighborStride apart in the route
                for (int i = 2; i <= a.entryIndex; i++)
                {
                    for (int j = i + minNeighborStride; j <= a.entryIndex; j++)
                    {
                        double dx = _path[j].East - _path[i].East;
                        double dy = _path[j].North - _path[i].North;
                        double len = Math.Sqrt(dx * dx + dy * dy);
                        if (len < worstLen)
                        {
                            worstLen = len;
                            worstA = i;
                            worstB = j;
                        }
                    }
                }

                // When entryIndex is below 5 no such pair exists, and the repair reports success.
                if (worstA < 0 || worstB < 0)
                    return true;

                if (worstLen >= minSegM - 1e-6)
                    return true;
                if (pass == passes) return false;

                // The unit direction runs from A toward B; coincident points fall back to +East.
                double ddx = _path[worstB].East - _path[worstA].East;
                double ddy = _path[worstB].North - _path[worstA].North;
                double dist = Math.Sqrt(ddx * ddx + ddy * ddy);
                if (dist < 1e-6)
                {
                    ddx = 1.0;
                    ddy = 0.0;
                    dist = 1.0;
                }
                ddx /= dist;
                ddy /= dist;

                // delta is the shortfall. When both points can move, each goes half of it apart
                // along the joining line; otherwise the movable one takes all of it. Example:
                // minSegM 25 and worstLen 15 give delta 10, so each moves 5 and they end 25 apart.
                double delta = minSegM - worstLen;

                bool aLockedWF = IsLockedVertex93(worstA, ref a);
                bool bLockedWF = IsLockedVertex93(worstB, ref a);

                // An index of −1 marks a point that IsLockedVertex93 holds in place.
                int ia = aLockedWF ? -1 : worstA;
                int ib = bLockedWF ? -1 : worstB;

                // Both points are held by IsLockedVertex93, so this pair cannot be fixed and the repair reports
                // failure without trying other pairs.
                if (ia < 0 && ib < 0)
                    return false;

                if (ia >= 0 && ib >= 0)
                {
                    _path[ia].East -= 0.5 * delta * ddx;
                    _path[ia].North -= 0.5 * delta * ddy;
                    _path[ib].East += 0.5 * delta * ddx;
                    _path[ib].North += 0.5 * delta * ddy;
                }
                else if (ia >= 0)
                {
                    _path[ia].East -= delta * ddx;
                    _path[ia].North -= delta * ddy;
                }
                else
                {
                    _path[ib].East += delta * ddx;
                    _path[ib].North += delta * ddy;
                }

                // Only points that were moved get the task altitude.
                if (ia >= 0) _path[ia].Up = a.taskAltRel;
                if (ib >= 0) _path[ib].Up = a.taskAltRel;

                RepairShortSegments93(1, ref a);
                RepairHardAngles93(1, ref a);
            }
            return false;
        }

        // Mode 2: CROSS removal
        private unsafe bool RepairCrossings(int passes, ref HardState93 a)
        {
            if (passes < 1) passes = 1;
            if (passes > 3) passes = 3;

            // The crossing tolerance is the larger of 1.8 × wpRadius and 0.18 × minLenFix, never
            // below 6. Example: wpRadius 10 and minLenFix 200 give 36, so tol2 = 1296.
            double tolSegHard = Math.Max(1.8 * a.wpRadius, 0.18 * a.minLenFix);
            if (tolSegHard < 6.0) tolSegHard = 6.0;
            double tol2 = tolSegHard * tolSegHard;

            for (int pass = 0; pass <= passes; pass++)
            {
                RebuildFixedVertices93(ref a);

                int badSeg1 = -1;
                int badSeg2 = -1;
                bool found = false;
                double bestViol = 0.0;

                // Segments i→i+1 are taken for i from 2 to nextIndex − 2 and j up to nextIndex −
                // 1, so the last segment tested ends at nextIndex.
                int nMinusOne = a.nextIndex - 1;

                for (int i = 2; i <= nMinusOne - 1; i++)
                {
                    double ax = _path[i].East;
                    double ay = _path[i].North;
                    double bx = _path[i + 1].East;
                    double by = _path[i + 1].North;

                    // Starting at i + 2 skips the next segment, which shares an endpoint with
                    // segment i.
                    for (int j = i + 2; j <= nMinusOne; j++)
                    {
                        if (j == i + 1) continue;

                        double cx = _path[j].East;
                        double cy = _path[j].North;
                        double dx = _path[j + 1].East;
                        double dy = _path[j + 1].North;

                        bool proper = SegmentsIntersect(ax, ay, bx, by, cx, cy, dx, dy);
                        if (proper)
                        {
                            // A proper crossing gets a fixed huge violation, so it outranks every
                            // near miss. Later crossings only tie, so the first crossing found is
                            // the one repaired.
                            double viol = 1e12;
                            if (!found || viol > bestViol)
                            {
                                found = true;
                                bestViol = viol;
                                badSeg1 = i;
                                badSeg2 = j;
                            }
                            continue;
                        }

                        // For segments that do not cross, the least of the four
                        // endpoint-to-other-segment distances is their separation.
                        double d2 = Math.Min(
                            Math.Min(
                                PointSegmentDist2(ax, ay, cx, cy, dx, dy),
                                PointSegmentDist2(bx, by, cx, cy, dx, dy)),
                            Math.Min(
                                PointSegmentDist2(cx, cy, ax, ay, bx, by),
                                PointSegmentDist2(dx, dy, ax, ay, bx, by)));

                        if (d2 < tol2)
                        {
                            double viol = tol2 - d2;
                            // Near misses are recorded only while no crossing has been found,
                            // keeping the one with the largest shortfall tol2 − d2.
                            if (!found && viol > bestViol)
                            {
                                bestViol = viol;
                                badSeg1 = i;
                                badSeg2 = j;
                            }
                        }
                    }
                }

                if (badSeg1 < 0 || badSeg2 < 0)
                    return true;
                if (pass == passes) return false;

                // candD2 starts at MaxValue so the first eligible endpoint is always taken.
                CrossCandidate cross;
                cross.cand = -1;
                cross.candD2 = double.MaxValue;
                cross.candCx = 0.0;
                cross.candCy = 0.0;
                cross.a1x = _path[badSeg1].East;
                cross.a1y = _path[badSeg1].North;
                cross.a2x = _path[badSeg1 + 1].East;
                cross.a2y = _path[badSeg1 + 1].North;
                cross.b1x = _path[badSeg2].East;
                cross.b1y = _path[badSeg2].North;
                cross.b2x = _path[badSeg2 + 1].East;
                cross.b2y = _path[badSeg2 + 1].North;

                // Each endpoint is measured against the opposite segment. The closest movable
                // endpoint, together with its nearest point on that segment, is the one to push.
                ConsiderCrossCandidate(badSeg1, true, ref a, ref cross);
                ConsiderCrossCandidate(badSeg1 + 1, true, ref a, ref cross);
                ConsiderCrossCandidate(badSeg2, false, ref a, ref cross);
                ConsiderCrossCandidate(badSeg2 + 1, false, ref a, ref cross);

                // All four endpoints are held by IsLockedVertex93 or lie outside 2..entryIndex, so this pair
                // cannot be fixed.
                if (cross.cand < 0)
                    return false;

                // The push goes away from the nearest point on the opposite segment.
                double dirX = _path[cross.cand].East - cross.candCx;
                double dirY = _path[cross.cand].North - cross.candCy;
                double dist = Math.Sqrt(dirX * dirX + dirY * dirY);

                // An endpoint lying on the other segment, for example exactly at the crossing, has
                // no away direction. It is instead pushed along a normal of the other segment: the
                // left normal (−ty, tx) when desiredSign ≥ 0, the right one otherwise.
                if (dist < 1e-6)
                {
                    double tgX, tgY;
                    if (cross.cand == badSeg1 || cross.cand == badSeg1 + 1)
                    {
                        tgX = cross.b2x - cross.b1x;
                        tgY = cross.b2y - cross.b1y;
                    }
                    else
                    {
                        tgX = cross.a2x - cross.a1x;
                        tgY = cross.a2y - cross.a1y;
                    }

                    double tgLen = Math.Sqrt(tgX * tgX + tgY * tgY);
                    if (tgLen < 1e-6)
                    {
                        tgX = 1.0;
                        tgY = 0.0;
                        tgLen = 1.0;
                    }
                    tgX /= tgLen;
                    tgY /= tgLen;

                    dirX = (a.desiredSign >= 0) ? (-tgY) : (tgY);
                    dirY = (a.desiredSign >= 0) ? (tgX) : (-tgX);
                    dist = 1.0;
                }
                else
                {
                    dirX /= dist;
                    dirY /= dist;
                }

                // The push covers the remaining shortfall, or the whole tolerance if the endpoint
                // is already farther than tolSegHard, plus 0.35 × wpRadius. It is then raised to
                // at least max(tolSegHard, 0.35 × minLenFix) and lastly capped at 1.25 ×
                // minLenFix. Example: tolSegHard 36, distance 0, wpRadius 10, minLenFix 200 give
                // 39.5, raised to 70, under the 250 cap.
                double tgt = Math.Sqrt(Math.Max(0.0, cross.candD2));
                double crossViol = tolSegHard - tgt;
                if (crossViol < 0.0) crossViol = tolSegHard;

                double push = crossViol + 0.35 * a.wpRadius;
                double minPush = Math.Max(tolSegHard, 0.35 * a.minLenFix);
                if (push < minPush) push = minPush;

                double maxPush = 1.25 * a.minLenFix;
                if (push > maxPush) push = maxPush;

                _path[cross.cand].East += push * dirX;
                _path[cross.cand].North += push * dirY;
                _path[cross.cand].Up = a.taskAltRel;

                RepairShortSegments93(1, ref a);
                RepairHardAngles93(1, ref a);
            }
            return false;
        }


        /// <summary>
        /// Works like PointSegmentDist2 but also returns the closest point on the segment, which is
        /// A when the segment is degenerate.
        /// </summary>
        internal static double PointSegmentDist2Closest(
            double px, double py,
            double ax, double ay,
            double bx, double by,
            out double cx, out double cy)
        {
            double abx = bx - ax;
            double aby = by - ay;
            double apx = px - ax;
            double apy = py - ay;

            double ab2 = abx * abx + aby * aby;
            if (ab2 < 1e-12)
            {
                cx = ax; cy = ay;
                double ddx = px - cx, ddy = py - cy;
                return ddx * ddx + ddy * ddy;
            }

            double t = (apx * abx + apy * aby) / ab2;
            if (t < 0) t = 0;
            if (t > 1) t = 1;

            cx = ax + t * abx;
            cy = ay + t * aby;

            double dx = px - cx;
            double dy = py - cy;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Keeps in b the movable point nearest to the opposite segment: segment B when againstB is
        /// true, segment A otherwise. Indices outside 2..entryIndex, or for which IsLockedVertex93 returns true,
        /// are ignored. On a tie the earlier candidate stays.
        /// </summary>
        private unsafe void ConsiderCrossCandidate(int idx, bool againstB, ref HardState93 a, ref CrossCandidate b)
        {
            if (idx < 2 || idx > a.entryIndex) return;
            if (IsLockedVertex93(idx, ref a)) return;

            double px = _path[idx].East;
            double py = _path[idx].North;

            double cxBest, cyBest;
            double bestDist;

            if (againstB)
                bestDist = PointSegmentDist2Closest(px, py, b.b1x, b.b1y, b.b2x, b.b2y, out cxBest, out cyBest);
            else
                bestDist = PointSegmentDist2Closest(px, py, b.a1x, b.a1y, b.a2x, b.a2y, out cxBest, out cyBest);

            if (bestDist < b.candD2)
            {
                b.candD2 = bestDist;
                b.cand = idx;
                b.candCx = cxBest;
                b.candCy = cyBest;
            }
        }


        // Guard: Mission.WaypointsEnu[0] is HOME, [1] is TAKEOFF.
        private bool IsLockedIndex(int idx, ref LockContext a)
        {
            // HOME and TAKEOFF are locked.
            if (idx == 0 || idx == 1) return true;

            // First route point after TAKEOFF is locked.
            if (idx == 2) return true;

            // Inside route: entry & end are locked.
            if (a.hasEntryNext)
            {
                if (idx == a.entryIndex || idx == a.nextIndex) return true;
            }

            // When hasEntryNext is false, only indices 0, 1 and 2 are locked.
            return false;
        }



        /// <summary>
        /// Returns its argument unchanged, so GetLatLonDeg passes degrees through without wrapping.
        /// </summary>
        internal static double KeepDegrees(double v) { return v; }

        private unsafe void GetLatLonDeg(int idx, out double latDeg, out double lonDeg, ref LockContext a)
        {
            World9.GeoCoordinate geo;
            _world.EnuToGeo(_path + idx, &geo);
            latDeg = KeepDegrees(World9.RadToDeg(geo.LatitudeRad));
            lonDeg = KeepDegrees(World9.RadToDeg(geo.LongitudeRad));
        }

        /// <summary>
        /// Returns the geodesic distance and the forward azimuth in degrees from the Vincenty
        /// inverse. If that distance is negative, NaN or infinite, both values come from the
        /// spherical inverse instead.
        /// </summary>
        internal static double InverseDistance(double lat1, double lon1, double lat2, double lon2, out double az12Deg)
        {
            double az;
            double dist = ActiveCompensator.GeodesicInverseVincenty(lat1, lon1, lat2, lon2, out az12Deg, out az);
            if (dist < 0 || double.IsNaN(dist) || double.IsInfinity(dist))
            {
                double az_sphere, az21_sphere;
                dist = Geo3DSphere.SphericalInverse3D(lat1, lon1, lat2, lon2, out az_sphere, out az21_sphere);
                az12Deg = az_sphere;
            }
            return dist;
        }

        // ----- Wrap angle to [-180, 180] -----
        internal static double WrapDeg180(double deg)
        {
            // C# % keeps the sign of the dividend, so x starts in (−360, 360) and one correction
            // suffices. Example: 350 gives −10, −190 gives 170, and 540 gives 180.
            double x = deg % 360.0;
            if (x > 180.0) x -= 360.0;
            if (x < -180.0) x += 360.0;
            return x;
        }

        /// <summary>
        /// Takes the bearings from cur back to prev and from cur on to next, and returns their
        /// absolute wrapped difference in [0, 180]. This is the interior angle at cur: a straight
        /// pass gives 180 and a full reversal gives 0.
        /// </summary>
        private double TurnAngleDeg(int prev, int cur, int next, ref LockContext a)
        {
            double lat0, lon0;
            GetLatLonDeg(prev, out lat0, out lon0, ref a);
            double latP, lonP;
            GetLatLonDeg(cur, out latP, out lonP, ref a);
            double latN, lonN;
            GetLatLonDeg(next, out latN, out lonN, ref a);

            double bIn, bOut;
            InverseDistance(latP, lonP, lat0, lon0, out bIn);
            InverseDistance(latP, lonP, latN, lonN, out bOut);

            return Math.Abs(WrapDeg180(bOut - bIn));
        }

        private struct AngleRepairContext
        {
            public double phiMinDeg;
            public double phiMaxDeg;
            public int entryIndex;
            public int nextIndex;
            public ElroTecEngine Engine;
            public double minLen;
            public double tolM;
            public double taskAltRel;
            public unsafe World9.EnuVector entryFixed;
            public unsafe World9.EnuVector nextFixed;
        }

        private struct InsertUndoState
        {
            public unsafe World9.EnuVector[] backup;
            public int oldLen;
            public int insertPos;
            public int oldFocus;
            public bool oldHardOk;
        }

        private struct InsertionContext
        {

            public int entryIndex;
            public int nextIndex;
            public ElroTecEngine Engine;
            public double takeoffAltRel;
            public double taskAltRel;
            public unsafe World9.EnuVector entryFixed;
            public unsafe World9.EnuVector nextFixed;
            public double Dreq;
            public double tolM;
            public double minLenFix;
            public double phiMinHardDeg;
            public unsafe double[] actS;
            public double neuronAlpha;
            public double entangleGamma;
            public unsafe System.Random rng;
            public int maxPoints;
            public double phiPrefDeg;
        }

        private struct LengthInsertUndoState
        {
            public unsafe World9.EnuVector[] backup;
            public int oldLen;
            public int insertPos;
            public double maxLenFix;
        }

        private struct SegmentLengthContext
        {
            public ElroTecEngine Engine;
            public double minLenFix;
            public double wpRadius;
        }

        /// <summary>
        /// The methods here read entryIndex as the last movable scan index and nextIndex as the end
        /// of the crossing scan. wpRadius and minLenFix feed the tolerances, desiredSign picks
        /// fallback push directions, and taskAltRel is the altitude given to every moved point.
        /// </summary>
        private struct HardState93
        {
            public int entryIndex;
            public int nextIndex;
            public ElroTecEngine Engine;
            public double taskAltRel;
            public World9.EnuVector entryFixed;
            public bool tplHas;
            public double tplNormalSign;
            public double corridorWidth;
            public bool tplAvoidObstacle;
            public bool obstacleEnabled;
            public double phiPrefDeg;
            public double minLenFix;
            public double lambdaN;
            public double wpRadius;
            public double phiMinHardDeg;
            public double takeoffAltRel;
            public World9.EnuVector nextFixed;
            public bool windEnabled;
            public double windRad;
            public double Dreq;
            public double desiredSign;
            public double tolM;
            public double phiMaxHardDeg;
            public int maxPoints;
            public int hardInsertBudget;
        }

        private struct VertexMoveState
        {
            public int move;
            public World9.EnuVector backup;
            public int cur;
            public double L;
            public int prev;
            public int next;
            public bool needMin;
            public double phiTargetDeg;
        }

        private struct SegmentInsertUndoState
        {
            public double tolSegHard;
            public int oldLen;
            public World9.EnuVector[] backup;
            public int insertPos;
        }

        private struct SegmentToleranceContext
        {
            public double tolSegHard;
        }

        private struct VertexInsertUndoState
        {
            public int oldLen;
            public World9.EnuVector[] backup;
            public int insertPos;
            public int cur;
            public double L;
        }

        /// <summary>
        /// a1/a2 and b1/b2 are the endpoints of the two offending segments. cand is the chosen
        /// endpoint index (−1 for none), candD2 its squared distance to the opposite segment, and
        /// candCx/candCy the nearest point on that segment.
        /// </summary>
        private struct CrossCandidate
        {
            public double b1x;
            public double b1y;
            public double b2x;
            public double b2y;
            public double a1x;
            public double a1y;
            public double a2x;
            public double a2y;
            public double candD2;
            public int cand;
            public double candCx;
            public double candCy;
        }

        private struct FanContext
        {
            public int entryIndex;
            public int nextIndex;
            public double taskAltRel;
        }

        /// <summary>
        /// entryIndex and nextIndex are used by IsLockedIndex only when hasEntryNext is true.
        /// </summary>
        private struct LockContext
        {
            public bool hasEntryNext;
            public int entryIndex;
            public int nextIndex;
            public ElroTecEngine Engine;
        }


        private enum BadKind
        {
            None = 0,
            SegTooShort = 1,
            AngleTooSmall = 2,
            DreqBad = 3,
        }

        public struct HardEvidence93
        {
            public bool Ok;
            public double DreqError;

            // MIN seg
            public double MinSegMP;
            public int MinSegStartIdx;

            // MIN angle
            public double MinAngleDegMP;
            public int MinAngleVtx;

            // MAX corner angle
            public double MaxAngleDegMP;
            public int MaxAngleVtx;

            // Terrain clearance
            public double MinTerrainClearance;
            public int MinTerrainIdx;

            // Obstacles
            public double MinObstacleClearance;
            public int MinObstacleIdx;
            public int MinObstacleK;

            // Self-crossing
            public double MinSelfDist;
            public int MinSelfI;
            public int MinSelfJ;

            // Cross check evidence
            public bool HasCross;
            public double MinCrossDist;
            public int CrossSegI;
            public int CrossSegJ;


            // Wind lock
            public bool WindLockOk;

            public string FailReason;
        }
    }
}
