/*
 * Repairs the waypoint path held in the engine's unmanaged `_path` buffer until VerifyHardAll
 * accepts it, before a mission is written. RepairHardBeforeWrite93 snapshots the path and first
 * tries TryTerminalHardProjectionForWrite93. It then runs time-bounded rounds of
 * RefineApproachUpToMaxPoints, a no-crossing projection and another terminal projection, and
 * restores the snapshot if nothing passes. The terminal projection keeps the first two and last
 * two points fixed and rebuilds the middle from three candidate families; each builder writes
 * `_path` and `_pathLength` directly, so the path is restored from a snapshot before every build.
 * TryGeodesicTakeoverRepairAndVerify93 wraps these steps in up to five logged rounds, and the file
 * also injects environment fields and snaps a VTOL segment onto the wind line.
 */
using System;
using System.Linq;
using EnuVector = ElroTec.World9.EnuVector;

namespace ElroTec
{
    public sealed partial class ElroTecEngine : IDisposable
    {
        public unsafe bool TryGeodesicTakeoverRepairAndVerify93(
            int maxPoints,
            double phiMinHardDeg,
            double phiPrefDeg,
            Action<string, string> diagnostics,
            Func<string> pathSnapshotProvider,
            Func<HardEvidence93, string> evidenceSummaryProvider,
            out HardEvidence93 ev)
        {
            // Each local helper swallows exceptions from the caller's callbacks, so logging can
            // never abort the repair. A null callback becomes a no-op or returns an empty string.
            void Log93(string tag, string message)
            {
                if (diagnostics == null) return;
                try { diagnostics(tag ?? string.Empty, message ?? string.Empty); }
                catch { }
            }
            string Snapshot93()
            {
                if (pathSnapshotProvider == null) return string.Empty;
                try { return pathSnapshotProvider() ?? string.Empty; }
                catch { return string.Empty; }
            }
            string Evidence93(HardEvidence93 current)
            {
                // If no evidence summarizer is given, or it throws, the evidence's FailReason is
                // used as the summary text.
                if (evidenceSummaryProvider == null) return current.FailReason ?? string.Empty;
                try { return evidenceSummaryProvider(current) ?? string.Empty; }
                catch { return current.FailReason ?? string.Empty; }
            }

            ThrowIfDisposed();
            ev = default(HardEvidence93);
            // `ev` is assigned before this check, so the out value is the default record whenever
            // no model or path buffer exists.
            if (!_modelInitialized || (IntPtr)_path == IntPtr.Zero) return false;
            Log93("GeodesicTakeoverStart", Snapshot93());
            // Each round verifies first, so an already valid path returns at once. It then runs
            // neuro-sampled refinement, an 8-round hard repair, a no-crossing projection and a
            // 6-round repair. Success is reported only when VerifyHardAll passes on the modified
            // path.
            for (int round = 0; round < 5; round++)
            {
                if (VerifyHardAll(out ev))
                {
                    Log93("GeodesicTakeoverRound" + round.ToString(System.Globalization.CultureInfo.InvariantCulture), "OK_BEFORE; " + Evidence93(ev) + "; " + Snapshot93());
                    return true;
                }
                Log93("GeodesicTakeoverRound" + round.ToString(System.Globalization.CultureInfo.InvariantCulture), "BEFORE; " + Evidence93(ev) + "; " + Snapshot93());
                // Only the fifth argument changes between rounds: it is 0.85 in round 0, 1.05 in
                // round 1 and 1.65 in round 4.
                RefineApproachNeuroTempSampled(maxPoints, phiMinHardDeg, phiPrefDeg, 0.85 + 0.20 * round, 0.48, 0.36, 10, 3);
                Log93("GeodesicTakeoverAfterNeuro" + round.ToString(System.Globalization.CultureInfo.InvariantCulture), Snapshot93());
                if (RepairHardBeforeWrite93(maxPoints, phiMinHardDeg, phiPrefDeg, 8) && VerifyHardAll(out ev))
                {
                    Log93("GeodesicTakeoverRound" + round.ToString(System.Globalization.CultureInfo.InvariantCulture), "OK_AFTER_REPAIR8; " + Evidence93(ev) + "; " + Snapshot93());
                    return true;
                }
                Log93("GeodesicTakeoverAfterRepair8_" + round.ToString(System.Globalization.CultureInfo.InvariantCulture), Evidence93(ev) + "; " + Snapshot93());
                // The no-crossing budget grows by 6 per round, giving 18, 24, 30, 36 and 42.
                ForceNoSelfCrossingBeforeWrite93(maxPoints, 18 + round * 6);
                Log93("GeodesicTakeoverAfterNoCross" + round.ToString(System.Globalization.CultureInfo.InvariantCulture), Snapshot93());
                if (RepairHardBeforeWrite93(maxPoints, phiMinHardDeg, phiPrefDeg, 6) && VerifyHardAll(out ev))
                {
                    Log93("GeodesicTakeoverRound" + round.ToString(System.Globalization.CultureInfo.InvariantCulture), "OK_AFTER_NOCROSS_REPAIR6; " + Evidence93(ev) + "; " + Snapshot93());
                    return true;
                }
            }
            // Re-verifying after the last round makes `ev` describe the final path rather than an
            // intermediate result.
            VerifyHardAll(out ev);
            Log93("GeodesicTakeoverFailed", Evidence93(ev) + "; " + Snapshot93());
            return false;
        }

        /// <summary>
        /// Ranks failing evidence by a single score; lower is better and passing evidence scores 0.
        /// The weights make structural failures dominate: a crossing adds 1e8, each negative
        /// clearance at least 1e7, and a wind-lock failure 1e6, while distance, segment and angle
        /// shortfalls grow quadratically. For example, MinSegMP 172 adds 5·10² = 500, and
        /// MinAngleDegMP 89.25 adds 2000·1² = 2000.
        /// </summary>
        static double EvidencePenalty93(HardEvidence93 ev)
        {
            if (ev.Ok) return 0.0;
            double penalty = 0.0;
            // NaN or infinite metrics add nothing, so an unmeasured quantity cannot make the
            // comparison undefined.
            if (!double.IsNaN(ev.DreqError) && !double.IsInfinity(ev.DreqError))
                penalty += 50.0 * ev.DreqError * ev.DreqError;
            if (!double.IsInfinity(ev.MinSegMP) && ev.MinSegMP >= 0.0)
            {
                // 182 is the same value as the fallback minimum segment length in
                // TryTerminalHardProjectionForWrite93. A shorter minimum segment is penalized by
                // the square of the shortfall.
                double segDeficit = 182.0 - ev.MinSegMP;
                if (segDeficit > 0.0) penalty += 5.0 * segDeficit * segDeficit;
            }
            if (!double.IsInfinity(ev.MinAngleDegMP) && ev.MinAngleDegMP > 0.0)
            {
                // 90.25 equals the default phiMinHardDeg of RepairHardBeforeWrite93, and the
                // larger weight ranks angle shortfalls above short segments.
                double angleDeficit = 90.25 - ev.MinAngleDegMP;
                if (angleDeficit > 0.0) penalty += 2000.0 * angleDeficit * angleDeficit;
            }
            if (ev.HasCross) penalty += 1e8;
            if (!ev.WindLockOk) penalty += 1e6;
            if (!double.IsInfinity(ev.MinObstacleClearance) && ev.MinObstacleClearance < 0.0)
                penalty += 1e7 + ev.MinObstacleClearance * ev.MinObstacleClearance * 1000.0;
            if (!double.IsInfinity(ev.MinTerrainClearance) && ev.MinTerrainClearance < 0.0)
                penalty += 1e7 + ev.MinTerrainClearance * ev.MinTerrainClearance * 1000.0;
            return penalty;
        }

        /// <summary>
        /// Builds one terminal-geometry candidate: P2 projected onto the required radius (optionally rotated),
        /// an optional helper gate leaving P2 at the aimed turn angle, a P4 offset to one side of the
        /// fixed entry heading, then the fixed entry and next points.
        /// </summary>
        unsafe void BuildTerminalCandidate93(EnuVector p0,
                                      EnuVector p1,
                                      EnuVector p2Original,
                                      EnuVector entryFixed,
                                      EnuVector nextFixed,
                                      double dreq,
                                      double minLenFix,
                                      double phiAimDeg,
                                      int sideSign,
                                      bool useHelperGate,
                                      double lengthScale,
                                      double p2RotationDeg)
        {
            // Every point this method creates uses the entry altitude, except P2, whose Up comes
            // from Mode2SlopePointUpOrTaskAltitude93.
            double alt = entryFixed.Up;
            EnuVector origIn = p2Original;
            // P2 keeps its bearing from the local origin but is scaled onto the circle of radius
            // dreq; a P2 at the origin defaults to due east. For example, (30, 40) with dreq 100
            // becomes (60, 80).
            double inNorm = Math.Sqrt(origIn.East * origIn.East + origIn.North * origIn.North);
            if (inNorm < 1e-6) { origIn.East = dreq; origIn.North = 0.0; inNorm = dreq; }
            origIn.East = origIn.East / inNorm * dreq;
            origIn.North = origIn.North / inNorm * dreq;
            // A rotation above the threshold turns P2 about the origin, counterclockwise from east
            // toward north for positive angles, so P2 stays on the dreq circle.
            if (Math.Abs(p2RotationDeg) > Mode2SlopeStrictMarginFraction93)
            {
                double th = p2RotationDeg * Math.PI / 180.0;
                double c = Math.Cos(th);
                double s = Math.Sin(th);
                double rx = origIn.East;
                double ry = origIn.North;
                origIn.East = rx * c - ry * s;
                origIn.North = rx * s + ry * c;
            }
            origIn.Up = Mode2SlopePointUpOrTaskAltitude93(alt);

            // Unit direction of the fixed final leg from entry to next. If those two points
            // coincide, the P2→entry direction is used instead, and due east if that is degenerate
            // too.
            double dfx = nextFixed.East - entryFixed.East;
            double dfy = nextFixed.North - entryFixed.North;
            double dfl = Math.Sqrt(dfx * dfx + dfy * dfy);
            if (dfl < 1e-6)
            {
                dfx = entryFixed.East - origIn.East;
                dfy = entryFixed.North - origIn.North;
                dfl = Math.Sqrt(dfx * dfx + dfy * dfy);
                if (dfl < 1e-6) { dfx = 1.0; dfy = 0.0; dfl = 1.0; }
            }
            dfx /= dfl; dfy /= dfl;
            // (leftX, leftY) is the final-leg direction rotated 90° counterclockwise, used to
            // offset P4 sideways.
            double leftX = -dfy, leftY = dfx;

            // The turn aim stays at least 95° and below the energy model's PhiMax, converted from
            // radians; 179.5° is used when no energy parameters exist.
            double maxTurnDeg = (IntPtr)_energyParamsPtr != IntPtr.Zero ? _energyParamsPtr->PhiMax * 180.0 / Math.PI : 179.5;
            if (maxTurnDeg > 180.0) maxTurnDeg = 180.0;
            phiAimDeg = Clamp93(phiAimDeg, 95.0, maxTurnDeg - 1.0);
            if (phiAimDeg < 95.0) phiAimDeg = 125.0;
            // theta is the deviation from flying straight, so an aim of 125° gives theta = 55°.
            double theta = (180.0 - phiAimDeg) * Math.PI / 180.0;
            // The P3 leg length is the largest of 1.3·minLenFix, lengthScale·minLenFix and 18% of
            // the P2–entry distance, capped at 10·minLenFix. For example, minLenFix 182, scale 1.6
            // and a distance of 1000 give max(236.6, 291.2, 180) = 291.2.
            double p3Len = Math.Max(1.30 * minLenFix, lengthScale * minLenFix);
            double fc = Math.Sqrt((entryFixed.East - origIn.East) * (entryFixed.East - origIn.East) + (entryFixed.North - origIn.North) * (entryFixed.North - origIn.North));
            p3Len = Math.Max(p3Len, 0.18 * fc);
            p3Len = Math.Min(p3Len, 10.0 * minLenFix);
            // P4 sits behind the entry along the final leg by p4Long and to one side by p4Lat,
            // each at least 1.03·minLenFix; sideSign +1 puts it on the left. With length 291.2,
            // theta 55° and minLenFix 182, p4Long = max(187.5, 167.0) = 187.5 and p4Lat =
            // max(187.5, 238.5) = 238.5.
            double p4Long = Math.Max(1.03 * minLenFix, p3Len * Math.Cos(theta));
            double p4Lat = Math.Max(1.03 * minLenFix, p3Len * Math.Sin(theta));
            EnuVector p4 = new EnuVector(
                entryFixed.East - dfx * p4Long + sideSign * leftX * p4Lat,
                entryFixed.North - dfy * p4Long + sideSign * leftY * p4Lat,
                alt);

            // Only indices up to the new `_pathLength` are written; slots beyond it keep whatever
            // they held.
            _path[0] = p0;
            _path[1] = new EnuVector(p1.East, p1.North, p1.Up);
            _path[2] = origIn;
            // The helper gate needs seven slots; without it the candidate has six points.
            if (useHelperGate && _pathCapacity >= 7)
            {
                // c is the unit direction from P2 back toward P1, falling back to P2 toward the
                // origin and then west. Rotating c by ±phiAim gives two exits that each make angle
                // phiAim with the incoming leg, and the exit pointing more toward P4 is kept.
                double cx = p1.East - origIn.East;
                double cy = p1.North - origIn.North;
                double cl = Math.Sqrt(cx * cx + cy * cy);
                if (cl < 1e-6) { cx = -origIn.East; cy = -origIn.North; cl = Math.Sqrt(cx * cx + cy * cy); if (cl < 1e-6) { cx = -1.0; cy = 0.0; cl = 1.0; } }
                cx /= cl; cy /= cl;
                double wgx = p4.East - origIn.East;
                double wgy = p4.North - origIn.North;
                double wgl = Math.Sqrt(wgx * wgx + wgy * wgy);
                if (wgl < 1e-6) { wgx = -dfx; wgy = -dfy; wgl = 1.0; }
                wgx /= wgl; wgy /= wgl;
                double outAngle = phiAimDeg * Math.PI / 180.0;
                double cs = Math.Cos(outAngle);
                double sn = Math.Sin(outAngle);
                double outPlusX = cx * cs - cy * sn;
                double outPlusY = cx * sn + cy * cs;
                double outMinusX = cx * cs + cy * sn;
                double outMinusY = -cx * sn + cy * cs;
                double dotPlus = outPlusX * wgx + outPlusY * wgy;
                double dotMinus = outMinusX * wgx + outMinusY * wgy;
                double outX = dotPlus >= dotMinus ? outPlusX : outMinusX;
                double outY = dotPlus >= dotMinus ? outPlusY : outMinusY;
                // The gate leg is 35% of the P2–P4 distance, clamped to between 1.35 and 5 times
                // minLenFix.
                double p3Out = Math.Max(1.35 * minLenFix, Math.Min(5.0 * minLenFix, 0.35 * wgl));
                EnuVector p3 = new EnuVector(origIn.East + outX * p3Out, origIn.North + outY * p3Out, alt);
                _path[3] = p3;
                _path[4] = p4;
                _path[5] = entryFixed;
                _path[6] = nextFixed;
                _pathLength = 7;
            }
            else
            {
                _path[3] = p4;
                _path[4] = entryFixed;
                _path[5] = nextFixed;
                _pathLength = 6;
            }
        }
        /// <summary>
        /// Builds a seven-point candidate with a fresh P2 on the dreq circle at the given bearing.
        /// P3 leaves P2 at the incoming bearing plus departureTurnDeg, and P4 approaches entry at
        /// the final-leg bearing plus arrivalTurnDeg; both legs have the same length. The caller
        /// must guarantee capacity for seven points.
        /// </summary>
        unsafe void BuildBridgeTerminalCandidate93(EnuVector p0,
                                            EnuVector p1,
                                            EnuVector entryFixed,
                                            EnuVector nextFixed,
                                            double dreq,
                                            double minLenFix,
                                            double p2BearingDeg,
                                            double departureTurnDeg,
                                            double arrivalTurnDeg,
                                            double legScale)
        {
            // Bearings use 0 = north and 90 = east, normalized to [0, 360) from Atan2(east,
            // north).
            double BearingDeg(double east, double north)
            {
                double deg = Math.Atan2(east, north) * 180.0 / Math.PI;
                return deg < 0.0 ? deg + 360.0 : deg;
            }

            double alt = entryFixed.Up;
            double bx, by;
            AzimuthToEastNorth(p2BearingDeg, out bx, out by);
            // P2 is dreq times the east/north components that AzimuthToEastNorth returns for the
            // bearing, at the entry altitude.
            EnuVector p2 = new EnuVector(bx * dreq, by * dreq, alt);

            // The incoming bearing runs from P1 to P2. It falls back to the origin→P2 bearing, and
            // then to due north, when a leg has no length.
            double prevX = p2.East - p1.East;
            double prevY = p2.North - p1.North;
            if (Math.Sqrt(prevX * prevX + prevY * prevY) < 1e-6)
            {
                prevX = p2.East;
                prevY = p2.North;
                if (Math.Sqrt(prevX * prevX + prevY * prevY) < 1e-6) { prevX = 0.0; prevY = 1.0; }
            }
            double prevBearing = BearingDeg(prevX, prevY);

            // The final-leg bearing falls back to the P2→entry bearing when entry and next
            // coincide.
            double nextX = nextFixed.East - entryFixed.East;
            double nextY = nextFixed.North - entryFixed.North;
            double nextBearing;
            if (Math.Sqrt(nextX * nextX + nextY * nextY) > 1e-6)
                nextBearing = BearingDeg(nextX, nextY);
            else
            {
                double hx = entryFixed.East - p2.East;
                double hy = entryFixed.North - p2.North;
                nextBearing = BearingDeg(hx, hy);
            }

            double departureBearing = prevBearing + departureTurnDeg;
            double arrivalBearing = nextBearing + arrivalTurnDeg;

            double dx, dy, ax, ay;
            AzimuthToEastNorth(departureBearing, out dx, out dy);
            AzimuthToEastNorth(arrivalBearing, out ax, out ay);

            // Both bridge legs share this length, which is at least 1.3·minLenFix; legScale 5 with
            // minLenFix 182 gives 910.
            double bridgeLen = Math.Max(1.30 * minLenFix, legScale * minLenFix);
            EnuVector p3 = new EnuVector(p2.East + dx * bridgeLen, p2.North + dy * bridgeLen, alt);
            EnuVector p4 = new EnuVector(entryFixed.East - ax * bridgeLen, entryFixed.North - ay * bridgeLen, alt);

            _path[0] = p0;
            _path[1] = new EnuVector(p1.East, p1.North, p1.Up);
            _path[2] = p2;
            _path[3] = p3;
            _path[4] = p4;
            _path[5] = entryFixed;
            _path[6] = nextFixed;
            _pathLength = 7;
        }

        /// <summary>
        /// Projects and rotates P2 exactly as BuildTerminalCandidate93 does, then fills the points
        /// between P2 and entry with samples of a cubic Bézier curve. The curve's control points
        /// lie along the incoming direction after P2 and along the final leg before entry. The
        /// result has subdivisions+4 points, so the caller must check capacity first.
        /// </summary>
        unsafe void BuildSmoothTerminalCandidate93(EnuVector p0,
                                           EnuVector p1,
                                           EnuVector p2Original,
                                           EnuVector entryFixed,
                                           EnuVector nextFixed,
                                           double dreq,
                                           double minLenFix,
                                           int subdivisions,
                                           double startHandleScale,
                                           double endHandleScale,
                                           double p2RotationDeg)
        {
            double alt = entryFixed.Up;
            // At least 3 subdivisions are used, which gives at least two interior samples.
            if (subdivisions < 3) subdivisions = 3;
            EnuVector origIn = p2Original;
            double inNorm = Math.Sqrt(origIn.East * origIn.East + origIn.North * origIn.North);
            if (inNorm < 1e-6) { origIn.East = dreq; origIn.North = 0.0; inNorm = dreq; }
            origIn.East = origIn.East / inNorm * dreq;
            origIn.North = origIn.North / inNorm * dreq;
            if (Math.Abs(p2RotationDeg) > Mode2SlopeStrictMarginFraction93)
            {
                double th = p2RotationDeg * Math.PI / 180.0;
                double c = Math.Cos(th);
                double s = Math.Sin(th);
                double rx = origIn.East;
                double ry = origIn.North;
                origIn.East = rx * c - ry * s;
                origIn.North = rx * s + ry * c;
            }
            origIn.Up = Mode2SlopePointUpOrTaskAltitude93(alt);
            // The start tangent follows P1→P2 so the curve continues the incoming leg. It falls
            // back to origin→P2, then east.
            double inDx = origIn.East - p1.East;
            double inDy = origIn.North - p1.North;
            double inLen = Math.Sqrt(inDx * inDx + inDy * inDy);
            if (inLen < 1e-6)
            {
                inDx = origIn.East;
                inDy = origIn.North;
                inLen = Math.Sqrt(inDx * inDx + inDy * inDy);
                if (inLen < 1e-6) { inDx = 1.0; inDy = 0.0; inLen = 1.0; }
            }
            inDx /= inLen;
            inDy /= inLen;

            // The end tangent follows the final leg so the curve arrives aligned with it. It falls
            // back to P2→entry, then to the start tangent.
            double outDx = nextFixed.East - entryFixed.East;
            double outDy = nextFixed.North - entryFixed.North;
            double outLen = Math.Sqrt(outDx * outDx + outDy * outDy);
            if (outLen < 1e-6)
            {
                outDx = entryFixed.East - origIn.East;
                outDy = entryFixed.North - origIn.North;
                outLen = Math.Sqrt(outDx * outDx + outDy * outDy);
                if (outLen < 1e-6) { outDx = inDx; outDy = inDy; outLen = 1.0; }
            }
            outDx /= outLen;
            outDy /= outLen;

            double chord = Math.Sqrt((entryFixed.East - origIn.East) * (entryFixed.East - origIn.East) + (entryFixed.North - origIn.North) * (entryFixed.North - origIn.North));
            // The handle floor is max(1.5, 0.52·subdivisions)·minLenFix, and the base handle is at
            // least 65% of the chord; each end then scales the base handle separately. For
            // example, 10 subdivisions with minLenFix 182 give a floor of 946.4.
            double handleMin = Math.Max(1.5 * minLenFix, 0.52 * subdivisions * minLenFix);
            double baseHandle = Math.Max(handleMin, 0.65 * chord);
            double startHandle = Math.Max(handleMin, startHandleScale * baseHandle);
            double endHandle = Math.Max(handleMin, endHandleScale * baseHandle);

            EnuVector c1 = new EnuVector(origIn.East + inDx * startHandle, origIn.North + inDy * startHandle, alt);
            EnuVector c2 = new EnuVector(entryFixed.East - outDx * endHandle, entryFixed.North - outDy * endHandle, alt);

            _path[0] = p0;
            _path[1] = new EnuVector(p1.East, p1.North, p1.Up);
            _path[2] = origIn;
            // Samples are taken at u = i/subdivisions for i = 1 to subdivisions−1 using Bernstein
            // weights; u = 0 and u = 1 are P2 and entry, which are written separately. With 4
            // subdivisions, u = 0.25, 0.5 and 0.75 go to indices 3–5, entry to 6 and next to 7,
            // giving length 8.
            for (int i = 1; i < subdivisions; i++)
            {
                double u = (double)i / (double)subdivisions;
                double a = 1.0 - u;
                double b0 = a * a * a;
                double b1 = 3.0 * a * a * u;
                double b2 = 3.0 * a * u * u;
                double b3 = u * u * u;
                _path[2 + i] = new EnuVector(
                    b0 * origIn.East + b1 * c1.East + b2 * c2.East + b3 * entryFixed.East,
                    b0 * origIn.North + b1 * c1.North + b2 * c2.North + b3 * entryFixed.North,
                    alt);
            }
            _path[2 + subdivisions] = entryFixed;
            _path[3 + subdivisions] = nextFixed;
            _pathLength = subdivisions + 4;
        }

        /// <summary>
        /// Searches fixed candidate grids in order (side-offset terminals, bridges, then Bézier
        /// curves) and returns true on the first one VerifyHardAll accepts. Otherwise the path is
        /// left as the lowest-penalty side-offset candidate, or as the projected original if none
        /// was recorded, and false is returned.
        /// </summary>
        unsafe bool TryTerminalHardProjectionForWrite93(int maxPoints, double phiPrefDeg, out HardEvidence93 finalEvidence)
        {
            finalEvidence = default(HardEvidence93);
            // A path that is uninitialized or shorter than six points is only verified, not
            // changed.
            if (!_modelInitialized || (IntPtr)_path == IntPtr.Zero || _pathLength < 6)
                return VerifyHardAll(out finalEvidence);

            // Immutable original references. Candidate generation must never feed back on itself.
            ApplyHardProjections93();
            // maxPoints is clamped to between 6 and the buffer capacity.
            if (maxPoints < 6) maxPoints = 6;
            if (maxPoints > _pathCapacity) maxPoints = _pathCapacity;

            int origLen;
            // The snapshot is taken after ApplyHardProjections93, so every candidate starts from
            // the projected path. Its first two points and its last two points (entry and next)
            // are reused unchanged.
            EnuVector[] orig = SnapshotPath93(out origLen);
            int i2 = origLen - 2;
            int i4 = origLen - 1;
            EnuVector p0 = orig[0];
            EnuVector p1 = orig[1];
            EnuVector origIn = orig[2];
            EnuVector entryFixed = orig[i2];
            EnuVector nextFixed = orig[i4];
            // The required radius depends on the entry altitude.
            double dreq = RequiredSlopeRadius93(entryFixed.Up);
            // minLenFix is five times environment slot 20 when that value exceeds the threshold,
            // otherwise 182, and never below 1. For example, a value of 40 gives 200.
            double vmaxEnv93 = (_envDim > 20 && (IntPtr)_envData != IntPtr.Zero) ? _envData[20] : 0.0;
            if (vmaxEnv93 < 0.0) vmaxEnv93 = 0.0;
            double minLenFix = (vmaxEnv93 > Mode2SlopeStrictMarginFraction93)
                ? (5.0 * vmaxEnv93)
                : 182.0;
            if (minLenFix < 1.0) minLenFix = 1.0;

            // The preferred angle is tried first, then angles spreading outward from 125°.
            // Non-positive, NaN or infinite aims are skipped, which can only happen to phiPrefDeg.
            double[] phiCandidates = new double[] {
                phiPrefDeg,
                125.0, 135.0, 115.0, 145.0, 105.0, 155.0, 98.0, 165.0
            };
            // This family allows at most 2 gates × 9 angles × 7 scales × 16 rotations × 2 sides =
            // 4032 builds.
            double[] geomScales = new double[] { 1.6, 2.2, 3.0, 4.5, 6.0, 8.0, 10.0 };
            int[] sideSigns = new int[] { +1, -1 };
            bool[] helperGates = new bool[] { true, false };

            double[] p2AngleOffsetsDeg = new double[] {
                 0.0, 15.0, -15.0, 30.0, -30.0, 45.0, -45.0, 60.0, -60.0,
                90.0, -90.0, 120.0, -120.0, 150.0, -150.0, 180.0
            };

            EnuVector[] bestPath = null;
            int bestLen = 0;
            double bestPenalty = double.PositiveInfinity;
            HardEvidence93 bestEvidence = default(HardEvidence93);

            for (int h = 0; h < helperGates.Length; h++)
            {
                bool useHelperGate = helperGates[h];
                if (useHelperGate && maxPoints < 7) continue;
                for (int c0 = 0; c0 < phiCandidates.Length; c0++)
                {
                    double phiAim = phiCandidates[c0];
                    if (phiAim <= 0.0 || double.IsNaN(phiAim) || double.IsInfinity(phiAim)) continue;
                    for (int gs = 0; gs < geomScales.Length; gs++)
                    {
                        double scale = geomScales[gs];
                        for (int ro = 0; ro < p2AngleOffsetsDeg.Length; ro++)
                        {
                            double p2RotationDeg = p2AngleOffsetsDeg[ro];
                            for (int ss = 0; ss < sideSigns.Length; ss++)
                            {
                                // Restoring before each build makes every candidate derive only
                                // from `orig`, never from the previous candidate or from a
                                // no-crossing projection.
                                RestorePath93(orig, origLen);
                                BuildTerminalCandidate93(p0, p1, origIn, entryFixed, nextFixed, dreq, minLenFix, phiAim, sideSigns[ss], useHelperGate, scale, p2RotationDeg);
                                if (VerifyHardAll(out finalEvidence)) { return true; }
                                double pen = EvidencePenalty93(finalEvidence);
                                // Only this family is ranked. The penalty is taken before any
                                // no-crossing step, so the stored best is the unprojected
                                // candidate.
                                if (pen < bestPenalty)
                                {
                                    bestPenalty = pen;
                                    bestLen = _pathLength;
                                    bestPath = SnapshotPath93(out bestLen);
                                    bestEvidence = finalEvidence;
                                }
                                if (finalEvidence.HasCross)
                                {
                                    // If the remaining failure is a self-crossing, run a bounded
                                    // no-cross projection and re-verify the full hard gate immediately.
                                    ForceNoSelfCrossingBeforeWrite93(maxPoints, 8);
                                    if (VerifyHardAll(out finalEvidence)) { return true; }
                                }
                            }
                        }
                    }
                }
            }

            // Bridge search: enumerate deterministic
            // P1 -> fresh P2 -> P3 -> P4 -> entry corridors before giving up.
            // This is a constructive/verifier search, not a post-check fabrication.
            if (_pathCapacity >= 7 && maxPoints >= 7)
            {
                // This bearing is measured from the origin to the original P2, so an offset of 0
                // keeps P2's direction.
                double prevBearing = Math.Atan2(origIn.East, origIn.North) * 180.0 / Math.PI;
                if (prevBearing < 0.0) prevBearing += 360.0;
                double[] bearingOffsets = new double[] { 0,5,-5,10,-10,20,-20,30,-30,40,-40,50,-50,60,-60,70,-70,80,-80,90,-90,100,-100,110,-110,120,-120,130,-130,140,-140,150,-150,160,-160,170,-170,180 };
                double[] turnCandidates = new double[] { 0,25,-25,50,-50,75,-75 };
                double[] bridgeScales = new double[] { 1.3,1.8,2.5,3.5,5.0,7.0,9.0,12.0,16.0,20.0 };
                for (int bo=0;bo<bearingOffsets.Length;bo++)
                {
                    double p2Bearing = prevBearing + bearingOffsets[bo];
                    for (int d0=0;d0<turnCandidates.Length;d0++)
                    for (int d1=0;d1<turnCandidates.Length;d1++)
                    for (int bs=0;bs<bridgeScales.Length;bs++)
                    {
                        RestorePath93(orig, origLen);
                        BuildBridgeTerminalCandidate93(p0, p1, entryFixed, nextFixed, dreq, minLenFix, p2Bearing, turnCandidates[d0], turnCandidates[d1], bridgeScales[bs]);
                        if (VerifyHardAll(out finalEvidence)) { return true; }
                    }
                }
            }

            // Backup branch: smooth cubic Bezier bridge from P2 to the fixed entry point.
            if (maxPoints >= 8)
            {
            double[] rotBack = new double[] { 0.0, 5.0, -5.0, 10.0, -10.0, 15.0, -15.0, 20.0, -20.0, 30.0, -30.0, 40.0, -40.0, 50.0, -50.0, 60.0, -60.0, 75.0, -75.0, 90.0, -90.0, 105.0, -105.0, 120.0, -120.0, 135.0, -135.0, 150.0, -150.0, 165.0, -165.0, 180.0 };
                int[] subsOpts = new int[] { 3, 4, 5, 6, 8, 10, 12, 16, 20, 24, 28, 31 };
                double[] handleScales = new double[] { 0.55, 0.75, 1.0, 1.35, 1.8, 2.5, 3.5, 5.0, 7.0, 10.0, 14.0 };
                double[] asym = new double[] { 1.0, 0.6, 1.65 };
                for (int rb=0; rb<rotBack.Length; rb++)
                for (int ss=0; ss<subsOpts.Length; ss++)
                {
                    int subs = subsOpts[ss];
                    if (subs + 4 > maxPoints || subs + 4 > _pathCapacity) continue;
                    for (int hs=0; hs<handleScales.Length; hs++)
                    for (int as0=0; as0<asym.Length; as0++)
                    {
                        // asym splits one handle scale between the two ends while keeping their
                        // product at handleScale². For example, 0.6 gives the start 0.6× and the
                        // end about 1.667×.
                        double sc = handleScales[hs] * asym[as0];
                        double ec = handleScales[hs] / asym[as0];
                        RestorePath93(orig, origLen);
                        BuildSmoothTerminalCandidate93(p0, p1, origIn, entryFixed, nextFixed, dreq, minLenFix, subs, sc, ec, rotBack[rb]);
                        if (VerifyHardAll(out finalEvidence)) { return true; }
                    }
                }
            }

            // On failure the best ranked candidate is restored together with its recorded
            // evidence; otherwise the original is restored and re-verified.
            if (bestPath != null)
            {
                RestorePath93(bestPath, bestLen);
                finalEvidence = bestEvidence;
            }
            else
            {
                RestorePath93(orig, origLen);
                VerifyHardAll(out finalEvidence);
            }
            return false;
        }

        /// <summary>
        /// Public final hard-projection pass before the mission is written.
        /// It does not replace verifiers and does not write. It lets the engine repair
        /// a finite path before the final mission is emitted.
        /// The pass is bounded by time/rounds.
        /// </summary>
        public unsafe bool RepairHardBeforeWrite93(int maxPoints = 35, double phiMinHardDeg = 90.25, double phiPrefDeg = 125.0, int maxRounds = 4)
        {
            // maxPoints is clamped to between 6 and capacity, and maxRounds to between 1 and 12,
            // before any work is done.
            ThrowIfDisposed();
            if (!_modelInitialized || (IntPtr)_path == IntPtr.Zero || _pathLength < 6)
                return VerifyHardAll(out HardEvidence93 dummy);
            if (maxPoints < 6) maxPoints = 6;
            if (maxPoints > _pathCapacity) maxPoints = _pathCapacity;
            if (maxRounds < 1) maxRounds = 1;
            if (maxRounds > 12) maxRounds = 12;

            int origLen;
            // This snapshot is taken before any change and is restored only if every step fails.
            EnuVector[] orig = SnapshotPath93(out origLen);
            HardEvidence93 ev;
            bool stateOk = VerifyHardAll(out ev);
            if (stateOk) return true;

            // Deterministic terminal projection runs before the generic refinement search.
            // If it succeeds, the resulting path is already fully hard-verified.
            if (TryTerminalHardProjectionForWrite93(maxPoints, phiPrefDeg, out ev))
                return true;

            // The 4000 ms budget is checked only at the start of a round, so a round already
            // running and the final projection after the loop can exceed it.
            int t0 = Environment.TickCount;
            bool TimeExceeded() { return (Environment.TickCount - t0) > 4000; }
            for (int r = 0; r < maxRounds; r++)
            {
                if (TimeExceeded()) break;
                try
                {
                    // The first round runs 5 refinement iterations and later rounds run 3.
                    RefineApproachUpToMaxPoints(maxPoints, phiMinHardDeg, phiPrefDeg, r == 0 ? 5 : 3, 2);
                }
                catch
                {
                    // A failed refinement shows up in the verification that follows.
                }

                if (VerifyHardAll(out ev)) return true;

                // If the path crosses itself, run a bounded no-crossing projection
                // and re-run the full composite verifier immediately.
                if (ev.HasCross || (ev.FailReason ?? "").IndexOf("cross", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ForceNoSelfCrossingBeforeWrite93(maxPoints, 12);
                    if (VerifyHardAll(out ev)) return true;
                }

                // Deterministic angle/geometry repair after each attempt.
                if (TryTerminalHardProjectionForWrite93(maxPoints, phiPrefDeg, out ev))
                    return true;
            }

            if (TryTerminalHardProjectionForWrite93(maxPoints, phiPrefDeg, out ev))
                return true;

            // Failure: restore the pre-repair state and report the hard verification result.
            RestorePath93(orig, origLen);
            return VerifyHardAll(out HardEvidence93 ignored);
        }

        /// <summary>
        /// Sets the wind, density, gust and terrain fields used by the hard gates
        /// and turns off automatic wind derivation from the environment.
        /// </summary>
        public void InjectEnvironmentFields93(
            Func<double, double, double, double, double[]> windField = null,
            Func<double, double, double, double, double> densityField = null,
            Func<double, double, double, double, double> gustField = null,
            Func<double, double, double> terrainField = null)
        {
            ThrowIfDisposed();
            // Any call turns off automatic wind derivation and sets the cached wind value to NaN,
            // even if windField is null; a null argument clears the corresponding field.
            _windField93 = windField;
            _windFieldAutoFromEnv93 = false;
            _windFieldAutoRad93 = double.NaN;
            _densityField93 = densityField;
            _gustField93 = gustField;
            _terrainField93 = terrainField;
        }

        /// <summary>
        /// These accessors throw once the engine is disposed.
        /// </summary>
        public Energy9 GetEnergy() { ThrowIfDisposed(); return _energy; }
        public PathCorrection9 GetPathCorrection() { ThrowIfDisposed(); return _pathCorrection; }
        public QuantumSystem9 GetQuantum() { ThrowIfDisposed(); return _quantum; }

        // =========================================================
        // Hard wind gate: align the first constructive segment with the wind
        // =========================================================
        public unsafe void HardWindLineGate(double windIncomingDeg, int idxVtol, int idxHome = 0, double tolDeg = 1.5)
        {
            // Nothing changes if there is no buffer, if either index is not below `_pathLength`,
            // or if idxVtol does not come after idxHome.
            ThrowIfDisposed();
            if ((IntPtr)_path == IntPtr.Zero) return;
            if (_pathLength <= Math.Max(idxVtol, idxHome)) return;
            if (idxVtol <= idxHome) return;

            // Direction the wind blows toward (meteorological +180)
            double wDir = windIncomingDeg + 180.0;
            // The result is normalized to [0, 360); wind from 270° gives 90°, pointing east.
            wDir %= 360.0; if (wDir < 0.0) wDir += 360.0;

            EnuVector home = _path[idxHome];
            EnuVector v = _path[idxVtol];
            double dx = v.East - home.East;
            double dy = v.North - home.North;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A segment with no horizontal length has no bearing to compare, so it is left
            // unchanged.
            if (len < 1e-6) return;

            // Bearing of constructive segment: 0=N, 90=E
            double brg = Math.Atan2(dx, dy) * 180.0 / Math.PI;
            if (brg < 0.0) brg += 360.0;

            // Angular difference in [-180, 180]
            double diff = brg - wDir;
            while (diff > 180.0) diff -= 360.0;
            while (diff < -180.0) diff += 360.0;

            // Small misalignments are left unchanged. With wind toward 90° and tolerance 1.5°, a
            // segment bearing of 91° is kept, while 100° is moved.
            if (Math.Abs(diff) <= tolDeg) return;

            // Hard project: rotate VTOL so segment aligns exactly with wind
            double rad = wDir * Math.PI / 180.0;
            // The move keeps the horizontal distance from home and the VTOL altitude and changes
            // only the direction. For example, length 500 and a wind direction of 90° put the VTOL
            // at home + (500, 0).
            double nx = Math.Sin(rad) * len;
            double ny = Math.Cos(rad) * len;
            _path[idxVtol] = new EnuVector(home.East + nx, home.North + ny, v.Up);
        }
    }
}
