/*
 * Hard feasibility check for a planned flight path, plus the lifecycle of the engine that owns
 * that path. VerifyHardAll runs its checks in a fixed order: readiness, then the wind axis taken
 * from the environment, an optional Mode2 slope contract, the takeoff radius, segment lengths,
 * vertex angles, terrain and obstacle clearance, self-distance, planar crossings and the wind
 * lock. The first failure sets FailReason and returns false, while the HardEvidence93 record keeps
 * the running extremes found so far. Verification is not read-only: the takeoff wind-axis operator
 * rewrites path point 2 before it is checked. All helpers share _path, _pathLength, the
 * environment data and the wind-field fields, so the order of calls matters.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using ILGPU;
using ILGPU.Runtime;
namespace ElroTec
{
    public sealed partial class ElroTecEngine : IDisposable
    {
        private int _lastFocusIndex = -1;
        /// <summary>
        /// Minimum vertical gap, in path units, that every interior point must keep above the
        /// terrain sample; VerifyHardAll allows a tolerance of 1e-6 against it.
        /// </summary>
        private double _terrainClearanceMin93 = TERRAIN_CLEAR_MIN93;
        /// <summary>
        /// These three wind-lock flags jointly select which final-segment headings pass in
        /// VerifyHardAll and which direction ApplyWindLockHard93 forces; with downwind disallowed,
        /// PreferUpwind has no effect.
        /// </summary>
        private bool _windLockEnabled93 = true;
        private bool _windLockPreferUpwind93 = true;
        private bool _windLockAllowDownwind93 = true;
        private string _lastExplain93 = "";
        private double _alpha93 = 0.05;
        private bool _debugExplain93 = true;

        /// <summary>
        /// Rejects out-of-range sizes before touching any state, then records capacities and resets
        /// counts, pointers and the auto wind-field markers. AllocateUnmanagedBuffers is called
        /// last, so the stored capacities are in place when it runs. NaN in _windFieldAutoRad93
        /// means no environment wind field has been installed yet.
        /// </summary>
        public unsafe ElroTecEngine(int maxPathPoints, int envDimension, int structureCount, int clockCount, int maxObstacles)
        {
            if (maxPathPoints < 2) throw new ArgumentException("maxPathPoints must be >= 2");
            if (envDimension <= 0) throw new ArgumentException("envDimension must be > 0");
            if (structureCount <= 0) throw new ArgumentException("structureCount must be > 0");
            if (clockCount <= 0) throw new ArgumentException("clockCount must be > 0");
            if (maxObstacles < 0) throw new ArgumentException("maxObstacles must be >= 0");

            _envDim = envDimension;
            _pathCapacity = maxPathPoints;
            _structureCount = structureCount;
            _clockCount = clockCount;
            _obstacleCapacity = maxObstacles;
            _pathLength = 0;
            _obstacleCount = 0;
            _modelInitialized = false;
            _envData = null;
            _path = null;
            _obstacles = null;
            _envPtr = null;
            _energyParamsPtr = null;
            _windFieldAutoFromEnv93 = false;
            _windFieldAutoRad93 = double.NaN;
            AllocateUnmanagedBuffers();
        }

        public void Release()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Interlocked.Exchange makes the teardown run at most once, even if Dispose is called
            // twice or races with the finalizer; later calls see state 1 and return at once.
            if (Interlocked.Exchange(ref _disposeState, 1) != 0) return;
            _modelInitialized = false;
            _pathLength = 0;
            _obstacleCount = 0;
            FreeUnmanagedBuffers();
            // The buffers are already freed here, so suppressing finalization keeps the finalizer
            // from running a second, redundant teardown.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Fallback for an engine that was never disposed. It shares the same once-only guard as
        /// Dispose. Exceptions from freeing are swallowed, because an exception escaping a
        /// finalizer would end the process.
        /// </summary>
        ~ElroTecEngine()
        {
            if (Interlocked.Exchange(ref _disposeState, 1) != 0) return;
            _modelInitialized = false;
            _pathLength = 0;
            _obstacleCount = 0;
            try
            {
                FreeUnmanagedBuffers();
            }
            catch
            {
            }
        }

        private void ThrowIfDisposed()
        {
            // Volatile.Read ensures a disposal done on another thread is seen before any buffer is
            // used.
            if (Volatile.Read(ref _disposeState) != 0)
                throw new ObjectDisposedException("ElroTecEngine");
        }

        public unsafe bool VerifyHardAll(out HardEvidence93 ev)
        {
            // Wraps an angle into [-180, 180]. For example, 270 becomes -90 and -270 becomes 90.
            // Inputs here are differences of two [0, 360) bearings, so a single correction step is
            // enough.
            double Normalize180(double deg)
            {
                double x = deg % 360.0;
                if (x > 180.0) x -= 360.0;
                if (x < -180.0) x += 360.0;
                return x;
            }
            // Interior angle at cur, in [0, 180], taken from the bearings toward its two
            // neighbors. A straight pass gives 180 (bearings 270 and 90 differ by -180), and a
            // full reversal gives 0.
            double VertexAngleDegMP(int prev, int cur, int next)
            {
                ReadNodeProjectedENU93(prev, out double prevX, out double prevY);
                ReadNodeProjectedENU93(cur, out double curX, out double curY);
                ReadNodeProjectedENU93(next, out double nextX, out double nextY);
                DistanceBearingMP93(curX, curY, prevX, prevY, out double bearingPrev);
                DistanceBearingMP93(curX, curY, nextX, nextY, out double bearingNext);
                return Math.Abs(Normalize180(bearingNext - bearingPrev));
            }
            double SegDistMP(int a, int b)
            {
                ReadNodeProjectedENU93(a, out double ax, out double ay);
                ReadNodeProjectedENU93(b, out double bx, out double by);
                return DistanceBearingMP93(ax, ay, bx, by, out _);
            }
            // Bounding-box test, widened by a small margin. It is only reached once an orientation
            // value is near zero, meaning the point is already collinear, so the box alone decides
            // whether it lies on the segment.
            bool OnSeg(double x, double y, double x1, double y1, double x2, double y2)
            {
                if (x < Math.Min(x1, x2) - Mode2SlopeStrictMarginFraction93 ||
                    x > Math.Max(x1, x2) + Mode2SlopeStrictMarginFraction93)
                    return false;
                if (y < Math.Min(y1, y2) - Mode2SlopeStrictMarginFraction93 ||
                    y > Math.Max(y1, y2) + Mode2SlopeStrictMarginFraction93)
                    return false;
                return true;
            }
            // Projects the point onto the line, clamps the parameter t to [0, 1] to stay on the
            // segment, and returns the distance to that closest point. For example, (5,5) against
            // (0,0)-(10,0) gives t=0.5, closest point (5,0), distance 5. A degenerate segment
            // falls back to plain point distance.
            double PointSegDist(double px, double py, double x1, double y1, double x2, double y2)
            {
                double dx = x2 - x1, dy = y2 - y1;
                double wx = px - x1, wy = py - y1;
                double c2 = dx * dx + dy * dy;
                if (c2 < 1e-18) return Math.Sqrt(wx * wx + wy * wy);
                double t = (wx * dx + wy * dy) / c2;
                if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
                double cx = x1 + t * dx;
                double cy = y1 + t * dy;
                double ex = px - cx, ey = py - cy;
                return Math.Sqrt(ex * ex + ey * ey);
            }
            ThrowIfDisposed();
            // Minima start at +infinity and maxima at -infinity so the first measured value
            // replaces them; an index of -1 means nothing was measured.
            ev = new HardEvidence93
            {
                Ok = false,
                DreqError = double.NaN,
                MinSegMP = double.PositiveInfinity,
                MinSegStartIdx = -1,
                MinAngleDegMP = double.PositiveInfinity,
                MinAngleVtx = -1,
                MaxAngleDegMP = double.NegativeInfinity,
                MaxAngleVtx = -1,
                MinTerrainClearance = double.PositiveInfinity,
                MinTerrainIdx = -1,
                MinObstacleClearance = double.PositiveInfinity,
                MinObstacleIdx = -1,
                MinObstacleK = -1,
                MinSelfDist = double.PositiveInfinity,
                MinSelfI = -1,
                MinSelfJ = -1,
                HasCross = false,
                MinCrossDist = double.PositiveInfinity,
                CrossSegI = -1,
                CrossSegJ = -1,
                WindLockOk = true,
                FailReason = ""
            };
            // Points 0 and 1 are treated as fixed lead-in points and are not themselves checked;
            // the checks below start at index 2.
            if (!_modelInitialized || _path == null || _pathLength < 2) { ev.FailReason = "Model/path not ready"; return false; }
            EnsureWindFieldFromEnv93();
            // Its bool result is ignored on purpose: it returns false only when there is no
            // environment wind or the path is too short, and in those cases the check that follows
            // passes anyway.
            ApplyTakeoffWindAxisOperator93();
            if (!CheckTakeoffWindAxisOperator93(out double takeoffWindErr))
            {
                ev.WindLockOk = false;
                ev.FailReason =
                    "Takeoff wind-axis operator not satisfied, errDeg=" +
                    takeoffWindErr.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
                return false;
            }

            bool mode2SlopeContract = IsMode2SlopeContractEnabled93();
            if (mode2SlopeContract)
            {
                // The slope contract may move point 2 again, so the wind-axis alignment is
                // re-checked afterwards to catch the two constraints pulling against each other.
                if (!TryApplyMode2SlopeContract93(out double contractErr, out string contractReason))
                {
                    ev.FailReason = contractReason;
                    return false;
                }
                if (!CheckTakeoffWindAxisOperator93(out takeoffWindErr))
                {
                    ev.WindLockOk = false;
                    ev.FailReason =
                        "Mode2 slope/wind contracts conflict, errDeg=" +
                        takeoffWindErr.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
                    return false;
                }
            }

            // uWp is the second-to-last index when there are at least 6 points, otherwise the
            // last. clearWp is always the last index, so a separate trailing segment exists only
            // with 6 or more points.
            int uWp = (_pathLength >= 6) ? (_pathLength - 2) : (_pathLength - 1);
            int clearWp = (_pathLength >= 6) ? (_pathLength - 1) : (_pathLength - 1);

            // sep comes from environment slot 20 when the data is long enough, is clamped to be
            // non-negative, and stays 0 otherwise.
            double sep = 0.0;
            if (_envDim > 20 && _envData != null)
            {
                sep = _envData[20];
                if (sep < 0.0) sep = 0.0;
            }

            // Minimum segment length is five times sep once sep exceeds the margin, otherwise 182;
            // the floor is 1. For example, sep=40 gives 200.
            double minSeg = (sep > Mode2SlopeStrictMarginFraction93) ? (sep * 5.0) : 182.0;
            if (minSeg < 1.0) minSeg = 1.0;

            double eps = 0.02;
            if (!(eps > 0.0)) eps = 2.0;

            // The energy parameters hold the angle limits in radians and are converted to degrees;
            // defaults of 90 and 179.5 apply when there are no parameters. The final window is
            // never below 90.25 nor above 180.
            double phiMinDeg = (_energyParamsPtr != null) ? (_energyParamsPtr->PhiMin * 180.0 / Math.PI) : 90.0;
            double phiMaxDeg = (_energyParamsPtr != null) ? (_energyParamsPtr->PhiMax * 180.0 / Math.PI) : 179.5;

            double aMin = Math.Max(90.0 + 0.25, phiMinDeg);
            double aMax = Math.Min(180.0, phiMaxDeg);

            // With 6 or more points the altitude is read at uWp; with fewer it is read at point 2
            // (or the last point).
            double taskAlt = (_pathLength >= 6) ? _path[uWp].Up : _path[Math.Min(2, _pathLength - 1)].Up;
            double Dreq = RequiredSlopeRadius93(taskAlt);

            // lookLane is true only when a distinct trailing point exists and the segment leading
            // to it is longer than 0.5 (max of 0.5 and eps). When false, vertex uWp is left out of
            // the angle and crossing checks.
            bool lookLane = (clearWp > uWp) ? (SegDistMP(uWp, clearWp) > Math.Max(0.5, eps)) : false;

            if (_pathLength > 2)
            {
                if (IsMode2SlopeContractEnabled93())
                {
                    if (!TryMeasureMode2SlopeContract93(out double actualSeg, out double actualFrac, out string measureReason))
                    {
                        ev.FailReason = measureReason;
                        return false;
                    }
                    // In Mode2, DreqError holds the measured shortfall, not an absolute radius
                    // error.
                    ev.DreqError = actualSeg;
                    double requestedFrac93 = RequestedMode2SlopeFraction93();
                    // A requested fraction of effectively zero means a level slope: point 2 must
                    // match the bottom altitude, read from environment slot 24 when finite,
                    // otherwise point 1's altitude.
                    if (requestedFrac93 <= 1e-15)
                    {
                        double bottomAlt93 = (_envDim > 24 && !double.IsNaN(_envData[24]) && !double.IsInfinity(_envData[24]))
                            ? _envData[24]
                            : _path[1].Up;
                        if (Math.Abs(_path[2].Up - bottomAlt93) > 1e-6)
                        {
                            ev.FailReason = "Mode2 0% slope contract is not level";
                            return false;
                        }
                    }
                    else if (_envDim > 27 && _envData[27] > 0.5 && _envData[27] < 1.5 &&
                             Math.Abs(_path[2].Up - taskAlt) > 1e-6)
                    {
                        ev.FailReason = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "Mode2 takeoff P2 altitude mismatch (p2={0:F6}m, task={1:F6}m)",
                            _path[2].Up, taskAlt);
                        return false;
                    }
                    // The tolerance is max(0.5, 5*0.02) = 0.5, so a shortfall above 0.5 fails.
                    if (requestedFrac93 > 1e-15 && ev.DreqError > Math.Max(0.5, 5.0 * eps))
                    {
                        ev.FailReason = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "Mode2 slope upper-bound violation (shortfall={0:F3}m, actual={1:F6}%)",
                            ev.DreqError, actualFrac);
                        return false;
                    }
                }
                else
                {
                    // Measures point 2's horizontal distance from the ENU origin, East/North norm,
                    // and compares it with Dreq for the altitude; errors above 0.5 fail.
                    double actualSeg = Math.Sqrt(_path[2].East * _path[2].East + _path[2].North * _path[2].North);
                    ev.DreqError = Math.Abs(actualSeg - Dreq);
                    if (ev.DreqError > Math.Max(0.5, 5.0 * eps))
                    {
                        ev.FailReason = string.Format(
                            "Dreq mismatch (err={0:F2}m)", ev.DreqError);
                        return false;
                    }
                }
            }

            // Checks segments 2→3 up to (uWp-1)→uWp, so the trailing uWp→clearWp segment is
            // exempt. With 6 points (uWp=4), only 2→3 and 3→4 are tested.
            for (int i = 2; i < uWp; i++)
            {
                double segLen = SegDistMP(i, i + 1);
                if (segLen < ev.MinSegMP) { ev.MinSegMP = segLen; ev.MinSegStartIdx = i; }
                if (segLen < minSeg - eps)
                {
                    ev.FailReason = string.Format(
                        "Segment too short at {0}->{1} (s={2:F2}m < {3:F2}m)",
                        i, i + 1, segLen, minSeg);
                    return false;
                }
            }
            // With no segment tested (uWp ≤ 2), the evidence reports length 0 and index -1 instead
            // of infinity.
            if (double.IsPositiveInfinity(ev.MinSegMP)) { ev.MinSegMP = 0.0; ev.MinSegStartIdx = -1; }

            // With fewer than 6 points uWp is the last index, so the range guard skips it because
            // there is no next point. The 0.005-degree slack absorbs rounding at the window edges.
            for (int v = 2; v <= uWp; v++)
            {
                if (v - 1 < 0 || v + 1 >= _pathLength) continue;
                if (v == uWp && !lookLane) continue;
                double ang = VertexAngleDegMP(v - 1, v, v + 1);
                if (ang < ev.MinAngleDegMP) { ev.MinAngleDegMP = ang; ev.MinAngleVtx = v; }
                if (ang > ev.MaxAngleDegMP) { ev.MaxAngleDegMP = ang; ev.MaxAngleVtx = v; }
                if (ang < aMin - 0.005)
                {
                    ev.FailReason = string.Format(
                        "Angle too small at v={0} (a={1:F3}deg < {2:F3}deg)", v, ang, aMin);
                    return false;
                }
                if (ang > aMax + 0.005)
                {
                    ev.FailReason = string.Format(
                        "Angle too large at v={0} (a={1:F3}deg > {2:F3}deg)", v, ang, aMax);
                    return false;
                }
            }

            if (_terrainField93 != null && _pathLength >= 3)
            {
                // Tests points 2 through the second-to-last. Non-finite terrain samples are
                // skipped rather than failing, so areas with no terrain data pass.
                for (int i = 2; i < _pathLength - 1; i++)
                {
                    double g = _terrainField93(_path[i].East, _path[i].North);
                    if (double.IsNaN(g) || double.IsInfinity(g)) continue;
                    double clr = _path[i].Up - g;
                    if (clr < ev.MinTerrainClearance) { ev.MinTerrainClearance = clr; ev.MinTerrainIdx = i; }
                    if (clr < _terrainClearanceMin93 - 1e-6)
                    {
                        ev.FailReason = string.Format(
                            "Terrain clearance low at i={0} (clr={1:F2}m < {2:F2}m)",
                            i, clr, _terrainClearanceMin93);
                        return false;
                    }
                }
            }

            if (_obstacles != null && _obstacleCount > 0)
            {
                // Margin is max(8, 1.2*sep) on top of each spherical obstacle radius, in 3D. For
                // example, with sep=10 and radius 50, a point must be at least 62 from the center.
                double minObsMargin = Math.Max(8.0, 1.2 * sep);
                for (int i = 2; i <= uWp; i++)
                {
                    for (int k = 0; k < _obstacleCount; k++)
                    {
                        var o = _obstacles[k];
                        double dx = _path[i].East - o.Center.East;
                        double dy = _path[i].North - o.Center.North;
                        double dz = _path[i].Up - o.Center.Up;
                        double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                        double clr = d - (o.Radius + minObsMargin);
                        if (clr < ev.MinObstacleClearance) { ev.MinObstacleClearance = clr; ev.MinObstacleIdx = i; ev.MinObstacleK = k; }
                        if (clr < -1e-6)
                        {
                            ev.FailReason = string.Format(
                                "Obstacle hit (idx={0}, obs={1}, over={2:F2}m)",
                                i, k, -clr);
                            return false;
                        }
                    }
                }
            }

            // Required separation is max(2*sep, 0.25*minSeg), floored at 8. With sep=0 this gives
            // 0.25*182 = 45.5.
            double selfDist = Math.Max(2.0 * sep, 0.25 * minSeg);
            if (selfDist < 8.0) selfDist = 8.0;
            // Only pairs at least 3 indices apart are compared, so close neighbors joined by short
            // segments are not flagged.
            int minIdxGap = 3;
            for (int i = 2; i <= uWp; i++)
            {
                for (int j = i + minIdxGap; j <= uWp; j++)
                {
                    double d = SegDistMP(i, j);
                    if (d < ev.MinSelfDist) { ev.MinSelfDist = d; ev.MinSelfI = i; ev.MinSelfJ = j; }
                    if (d < selfDist - 1e-6)
                    {
                        ev.FailReason = string.Format(
                            "Self-avoid fail (i={0},j={1}, d={2:F2}m < {3:F2}m)",
                            i, j, d, selfDist);
                        return false;
                    }
                }
            }

            // Segment-segment crossing (skip handled look-around vertex)
            for (int i = 2; i < clearWp; i++)
            {
                if (i == uWp && !lookLane) continue;
                double ax1 = _path[i].East, ay1 = _path[i].North;
                double ax2 = _path[i + 1].East, ay2 = _path[i + 1].North;
                // j starts at i+2, so segments sharing a vertex are never compared. The loop also
                // stops below clearWp, and lookLane decides whether segments starting at uWp take
                // part.
                for (int j = i + 2; j < clearWp; j++)
                {
                    if (j == uWp && !lookLane) continue;
                    if (j == i || j == i + 1) continue;
                    double bx1 = _path[j].East, by1 = _path[j].North;
                    double bx2 = _path[j + 1].East, by2 = _path[j + 1].North;

                    // d1 and d2 are cross products telling which side of segment A each endpoint
                    // of B lies on; d3 and d4 do the same for A against B. Opposite strict signs
                    // on both pairs mean a proper crossing.
                    double d1 = (ax2 - ax1) * (by1 - ay1) - (ay2 - ay1) * (bx1 - ax1);
                    double d2 = (ax2 - ax1) * (by2 - ay1) - (ay2 - ay1) * (bx2 - ax1);
                    double d3 = (bx2 - bx1) * (ay1 - by1) - (by2 - by1) * (ax1 - bx1);
                    double d4 = (bx2 - bx1) * (ay2 - by1) - (by2 - by1) * (ax2 - bx1);
                    // A near-zero cross product means that endpoint is collinear with the other
                    // segment; it counts as touching only if OnSeg also places it within that
                    // segment's box.
                    bool cr1 = Math.Abs(d1) <= 1e-12;
                    bool cr2 = Math.Abs(d2) <= 1e-12;
                    bool cr3 = Math.Abs(d3) <= 1e-12;
                    bool cr4 = Math.Abs(d4) <= 1e-12;
                    bool intersects =
                        (((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12)) &&
                         ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12))) ||
                        (cr1 && OnSeg(bx1, by1, ax1, ay1, ax2, ay2)) ||
                        (cr2 && OnSeg(bx2, by2, ax1, ay1, ax2, ay2)) ||
                        (cr3 && OnSeg(ax1, ay1, bx1, by1, bx2, by2)) ||
                        (cr4 && OnSeg(ax2, ay2, bx1, by1, bx2, by2));
                    if (intersects)
                    {
                        ev.HasCross = true;
                        ev.MinCrossDist = 0.0;
                        ev.CrossSegI = i;
                        ev.CrossSegJ = j;
                        ev.FailReason = string.Format(
                            "Path crossing between seg {0}->{1} and {2}->{3}",
                            i, i + 1, j, j + 1);
                        return false;
                    }

                    // Track min separation for diagnostics only
                    double d_ap1 = PointSegDist(bx1, by1, ax1, ay1, ax2, ay2);
                    double d_ap2 = PointSegDist(bx2, by2, ax1, ay1, ax2, ay2);
                    double d_bp1 = PointSegDist(ax1, ay1, bx1, by1, bx2, by2);
                    double d_bp2 = PointSegDist(ax2, ay2, bx1, by1, bx2, by2);
                    double localMin = d_ap1;
                    if (d_ap2 < localMin) localMin = d_ap2;
                    if (d_bp1 < localMin) localMin = d_bp1;
                    if (d_bp2 < localMin) localMin = d_bp2;
                    if (localMin < ev.MinCrossDist)
                    {
                        ev.MinCrossDist = localMin;
                        ev.CrossSegI = i; ev.CrossSegJ = j;
                    }
                }
            }

            // The check applies only with an explicitly supplied wind field; the auto field built
            // from the environment is skipped, since its wind is already enforced on the takeoff
            // axis.
            if (_windLockEnabled93 && _windField93 != null && !_windFieldAutoFromEnv93 && _pathLength >= 2)
            {
                int last = _pathLength - 1, prev = _pathLength - 2;
                double exH = _path[last].East - _path[prev].East, nyH = _path[last].North - _path[prev].North;
                double eH = Math.Sqrt(exH * exH + nyH * nyH);
                if (eH > 1e-6)
                {
                    double ex = exH / eH, ny = nyH / eH;
                    var last9 = _path[last];
                    var wind = _windField93(last9.East, last9.North, last9.Up, 0.0);
                    if (wind != null && wind.Length >= 2)
                    {
                        double ux = wind[0], uy = wind[1];
                        double un = Math.Sqrt(ux * ux + uy * uy);
                        if (un > 1e-6)
                        {
                            ux /= un; uy /= un;
                            // dotUp is the cosine between the final heading (prev→last) and the
                            // reversed wind vector; dotDown is the cosine with the wind vector
                            // itself. Each must reach mu5 to pass.
                            double dotUp = ex * (-ux) + ny * (-uy);
                            double dotDown = ex * ux + ny * uy;
                            double mu5 = Math.Cos(0.02617993877991494);
                            // Only when downwind is allowed and upwind is not preferred can either
                            // orientation pass; every other flag combination requires the upwind
                            // heading.
                            if (_windLockAllowDownwind93)
                            {
                                if (_windLockPreferUpwind93)
                                {
                                    if (dotUp < mu5) ev.WindLockOk = false;
                                }
                                else
                                {
                                    if (Math.Max(dotUp, dotDown) < mu5) ev.WindLockOk = false;
                                }
                            }
                            else
                            {
                                if (dotUp < mu5) ev.WindLockOk = false;
                            }
                            if (!ev.WindLockOk) { ev.FailReason = "WindLock not satisfied"; return false; }
                        }
                    }
                }
            }

            ev.Ok = true;
            return true;
        }
        /// <summary>
        /// Never throws. It first tries the full breakdown, then falls back to the plain total and
        /// notes the first error in explain, and returns NaN with the second error's message if
        /// both fail.
        /// </summary>
        private unsafe double SafeEvaluateQ93(out string explain)
        {
            explain = "";
            try
            {
                var b = _energy.ComputeQ93Breakdown(
                    _envPtr, _path, _pathLength, 0, _energyParamsPtr, _homeAlt,
                    null, null, null, null, _windField93, _densityField93, _gustField93, _terrainField93,
                    0.0, 1.0);
                double q = b.TotalQ93;
                explain =
                    $"Q93={q:F3}, BaseQ9={b.BaseQ9:F3}, " +
                    $"Gust={b.GustCost:F3}, Dens={b.DensityCost:F3}, Terr={b.TerrainClearanceCost:F3}, " +
                    $"UpwindBenefit={b.UpwindBenefit:F3}";
                return q;
            }
            catch (Exception e)
            {
                try
                {
                    var q = _energy.ComputeQ93(_envPtr, _path, _pathLength, 0, _energyParamsPtr, _homeAlt,
                        null, null, null, null, _windField93, _densityField93, _gustField93, _terrainField93,
                        0.0, 1.0);
                    explain = $"Q93={q:F3} (fallback), err={e.Message}";
                    return q;
                }
                catch (Exception e2)
                {
                    explain = "Q93 failed: " + e2.Message;
                    return double.NaN;
                }
            }
        }
        /// <summary>
        /// Prefers the environment structure's own data and falls back to the managed copy. It
        /// requires at least 8 slots, reads slot 6 as a flag (above 0.5 means set) and returns slot
        /// 7 only when it is finite.
        /// </summary>
        private unsafe bool TryGetEnvWindRad93(out double windRad)
        {
            windRad = 0.0;
            double* data = null;
            int dim = 0;
            if (_envPtr != null && _envPtr->Data != null)
            {
                data = _envPtr->Data;
                dim = _envPtr->Dimension;
            }
            else
            {
                data = _envData;
                dim = _envDim;
            }
            if (data == null || dim <= 7) return false;
            if (data[6] <= 0.5) return false;
            windRad = data[7];
            return !(double.IsNaN(windRad) || double.IsInfinity(windRad));
        }
        /// <summary>
        /// A user-supplied wind field is never replaced. An auto field is rebuilt only when the
        /// environment value changes by more than 1e-14, which avoids allocating a new delegate on
        /// every verification.
        /// </summary>
        private void EnsureWindFieldFromEnv93()
        {
            if (!TryGetEnvWindRad93(out double w)) return;
            if (_windField93 != null && !_windFieldAutoFromEnv93) return;
            if (_windFieldAutoFromEnv93 && Math.Abs(_windFieldAutoRad93 - w) <= 1e-14) return;

            StructureTemplates9.WindIncomingUnit(w, out double drawOutNeedE, out double drawOutNeedN);
            // The installed field ignores position and time: it always returns the same unit
            // vector with zero vertical part.
            _windField93 = (E, N, U, t) => new[] { drawOutNeedE, drawOutNeedN, 0.0 };
            _windFieldAutoFromEnv93 = true;
            _windFieldAutoRad93 = w;
        }
        /// <summary>
        /// Moves point 2 so that it lies along the environment wind direction from point 0, at the
        /// required radius for the task altitude. This is what CheckTakeoffWindAxisOperator93 later
        /// tests.
        /// </summary>
        private unsafe bool ApplyTakeoffWindAxisOperator93()
        {
            if (!TryGetEnvWindRad93(out double w))
                return false;
            if (_path == null || _pathLength < 3)
                return false;

            StructureTemplates9.WindIncomingUnit(w, out double ux, out double uy);
            // Same task index rule as uWp in VerifyHardAll.
            int task = (_pathLength >= 6) ? (_pathLength - 2) : (_pathLength - 1);
            if (task < 2 || task >= _pathLength) task = Math.Min(2, _pathLength - 1);

            double taskUp = _path[task].Up;
            // A non-positive or non-finite task altitude falls back to point 2's current altitude.
            if (!(taskUp > 0.0) || double.IsNaN(taskUp) || double.IsInfinity(taskUp))
                taskUp = _path[2].Up;
            double dReq = RequiredSlopeRadius93(taskUp);
            // If the radius is unusable, the current distance from point 0 to point 2 is kept, and
            // 1 is the last resort, so point 2 never collapses onto point 0.
            if (!(dReq > 1.0) || double.IsNaN(dReq) || double.IsInfinity(dReq))
            {
                double dx93 = _path[2].East - _path[0].East;
                double dy93 = _path[2].North - _path[0].North;
                dReq = Math.Sqrt(dx93 * dx93 + dy93 * dy93);
                if (!(dReq > 1.0) || double.IsNaN(dReq) || double.IsInfinity(dReq))
                    dReq = 1.0;
            }

            _path[2].East = _path[0].East + ux * dReq;
            _path[2].North = _path[0].North + uy * dReq;
            _path[2].Up = Mode2SlopePointUpOrTaskAltitude93(taskUp);
            return true;
        }
        /// <summary>
        /// Passes when the environment has no wind or the path is too short. Otherwise it passes
        /// only when the direction from point 0 to point 2 lies within 1.5 degrees of the wind unit
        /// vector.
        /// </summary>
        private unsafe bool CheckTakeoffWindAxisOperator93(out double errDeg)
        {
            errDeg = 0.0;
            if (!TryGetEnvWindRad93(out double w))
                return true;
            if (_path == null || _pathLength < 3)
                return true;

            StructureTemplates9.WindIncomingUnit(w, out double ux, out double uy);
            double dx = _path[2].East - _path[0].East;
            double dy = _path[2].North - _path[0].North;
            double n = Math.Sqrt(dx * dx + dy * dy);
            if (n < 1e-6)
            {
                // Points 0 and 2 coincide, so no direction exists; 999 is reported as the error
                // and the check fails.
                errDeg = 999.0;
                return false;
            }
            dx /= n;
            dy /= n;
            double dot = dx * ux + dy * uy;
            // Clamping guards against rounding pushing the dot product just past ±1, where Acos
            // would return NaN.
            if (dot < -1.0) dot = -1.0;
            if (dot > 1.0) dot = 1.0;
            errDeg = Math.Acos(dot) * 180.0 / Math.PI;
            return errDeg <= 1.5;
        }
        /// <summary>
        /// Rotates the second-to-last point about the last one, keeping the final segment's length,
        /// so the heading prev→last follows the direction the flags select. It uses the same flag
        /// rules and preconditions as the wind-lock test in VerifyHardAll.
        /// </summary>
        private unsafe void ApplyWindLockHard93()
        {
            EnsureWindFieldFromEnv93();
            if (!_windLockEnabled93) return;
            if (_windField93 == null) return;
            if (_windFieldAutoFromEnv93) return;
            if (_path == null || _pathLength < 2) return;

            int idx = _pathLength - 1;
            int prevIdx = _pathLength - 2;
            var wind = _windField93(_path[idx].East, _path[idx].North, _path[idx].Up, 0.0);
            if (wind == null || wind.Length < 2) return;
            double ux = wind[0], uy = wind[1];
            double un = Math.Sqrt(ux * ux + uy * uy);
            if (un < 1e-6) return;
            ux /= un; uy /= un;
            double dirX = _path[idx].East - _path[prevIdx].East;
            double dirY = _path[idx].North - _path[prevIdx].North;
            double dn = Math.Sqrt(dirX * dirX + dirY * dirY);
            // A zero-length final segment gets length 1, so the moved point ends up one unit away
            // instead of on top of the last point.
            if (dn < 1e-6) dn = 1.0;
            double ex = dirX / dn, ey = dirY / dn;
            double dotU = ex * ux + ey * uy;
            double nx, ny;
            if (_windLockAllowDownwind93)
            {
                if (_windLockPreferUpwind93)
                {
                    nx = -ux; ny = -uy;
                }
                else
                {
                    if (dotU >= 0.0) { nx = ux; ny = uy; }
                    else { nx = -ux; ny = -uy; }
                }
            }
            else
            {
                nx = -ux; ny = -uy;
            }

            // The previous point is placed at last - dn*n, so the heading toward the last point
            // equals n. For example, with wind (1,0) and upwind preferred, n=(-1,0) and the
            // previous point moves to last + (dn, 0).
            _path[prevIdx].East = _path[idx].East - dn * nx;
            _path[prevIdx].North = _path[idx].North - dn * ny;
        }

        /// <summary>
        /// Planar position of path point idx in the local ENU plane (x = East, y = North).
        /// </summary>
        private unsafe void ReadNodeProjectedENU93(int idx, out double x, out double y)
        {
            x = _path[idx].East;
            y = _path[idx].North;
        }

        /// <summary>
        /// Planar distance from (x1, y1) to (x2, y2), with the bearing clockwise from north in
        /// [0, 360). Coincident points give distance 0 and bearing 0.
        /// </summary>
        private static double DistanceBearingMP93(double x1, double y1, double x2, double y2, out double bearingDeg)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            // Atan2 with the East difference first measures clockwise from north. For example,
            // dx=1, dy=0 gives 90 and dx=0, dy=-1 gives 180.
            bearingDeg = WrapDeg360(Math.Atan2(dx, dy) * 180.0 / Math.PI);
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
