/*
 * Shapes the approach leg of the mission path held in the engine's _path buffer. The buffer runs
 * Home at index 0, the takeoff point at 1, P2 at 2, the free interior points, and then the fixed
 * Entry and Next points as its last two entries. PlanApproachFrom2ToEntry alternates geometric
 * fixes at P2 with quantum imaginary-time steps and measurements, and inserts a point on the focus
 * edge when the measurement does not pass. RefineApproachWithStructureDiversity trials structure
 * templates from a saved base path and quantum state, samples one by Boltzmann weight, then runs
 * PlanApproachFrom2ToEntry and RefineApproachUpToMaxPoints. The other passes repair the same
 * buffer through shared insertion and segment-length helpers.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MissionPlanner.Plugin;
using MissionPlanner;
using MissionPlanner.Controls;
using MissionPlanner.Utilities;
using RotateWaypointsPlugin1;
using MissionPlanner.Maps;
using GMap.NET;
using MAVLink;
using MissionPlanner.ArduPilot;

namespace ElroTec
{
    public sealed partial class ElroTecEngine : IDisposable
    {
        // ----------------------- 进场几何 -----------------------
        public unsafe void PlanApproachFrom2ToEntry(int maxExtraPoints)
        {
            ThrowIfDisposed();
            if (!_modelInitialized) throw new InvalidOperationException("Model not initialized.");
            // Six points is the smallest layout the index arithmetic here assumes: Home, takeoff,
            // P2, at least one free point at index 3, Entry and Next.
            if (_pathLength < 6)
                throw new InvalidOperationException("PlanApproachFrom2ToEntry requires pathLen>=6 with tail (Entry, Next).");
            // maxExtraPoints is clamped to 0..6 and is used only as the number of attempts in the
            // main loop; with 0 the method goes straight to the six finishing rounds.
            if (maxExtraPoints < 0) maxExtraPoints = 0;
            if (maxExtraPoints > 6) maxExtraPoints = 6;

            // Entry and Next are always the last two points. Their values are captured once here
            // and written back after every step that may move or shift them, so insertions keep
            // them as the tail.
            int entryIndex = _pathLength - 2;
            int nextIndex = _pathLength - 1;
            int firstFreeIndex = 2;

            if (firstFreeIndex >= entryIndex)
                return;

            World9.EnuVector entryFixed = _path[entryIndex];
            World9.EnuVector nextFixed = _path[nextIndex];
            // Entry's altitude serves as the task altitude, and the takeoff altitude is remembered
            // so it can be restored on every round.
            double taskAltRel = entryFixed.Up;
            double takeoffAltRel = _path[1].Up;

            // 航点半径取自 Environment9.Data[20]（米）
            double Dreq = RequiredSlopeRadius93(taskAltRel);
            // A negative waypoint radius is treated as zero, and an environment with 20 or fewer
            // values leaves it at zero.
            double wpRadius = 0.0;
            if (_envDim > 20 && _envData != null)
            {
                wpRadius = _envData[20];
                if (wpRadius < 0.0) wpRadius = 0.0;
            }

            // 角度上下界（deg）
            double phiMinDeg = _energyParamsPtr->PhiMin * 180.0 / Math.PI;
            double phiMaxDeg = _energyParamsPtr->PhiMax * 180.0 / Math.PI;
            if (phiMaxDeg > 180.0) phiMaxDeg = 180.0;

            // 顺序约束
            double minLen = wpRadius > 0.0 ? 5.0 * wpRadius : 182.0;
            if (minLen < 1.0) minLen = 1.0;
            // tolM is subtracted from phiMinDeg below, so it acts as a 0.02 degree slack on the
            // angle test.
            double tolM = 0.02;

            // Local: angle between two planar vectors (deg)
            double InlineAngleDeg(double ax, double ay, double bx, double by)
            {
                // a = IN, b = OUT
                double na = Math.Sqrt(ax * ax + ay * ay);
                // Returns 0 when either vector is shorter than Mode2SlopeStrictMarginFraction93,
                // so a degenerate leg counts as a 0° angle. The cosine is clamped to [-1, 1]
                // because rounding can push it slightly outside, and Math.Acos would then return
                // NaN.
                double nb = Math.Sqrt(bx * bx + by * by);
                if (na < Mode2SlopeStrictMarginFraction93 || nb < Mode2SlopeStrictMarginFraction93) return 0.0;
                double cosv = (ax * bx + ay * by) / (na * nb);
                if (cosv < -1.0) cosv = -1.0; if (cosv > 1.0) cosv = 1.0;
                return Math.Acos(cosv) * 180.0 / Math.PI;
            }

            int maxAttempts = maxExtraPoints;
            // Each attempt re-pins the fixed vertices, repositions P2 and checks the angle at P2.
            // It then either moves index 3, stops on a passing measurement, or inserts one point.
            for (int it = 0; it < maxAttempts; it++)
            {
                // 固定 Home，起飞点高度复位
                _path[0] = new World9.EnuVector(0.0, 0.0, 0.0);
                // Home is pinned to the ENU origin. Only the takeoff point's altitude is reset;
                // its horizontal position stays where the previous step left it.
                _path[1] = new World9.EnuVector(_path[1].East, _path[1].North, takeoffAltRel);

                // Runs before P2 is moved. P2 keeps its Mode-2 slope altitude, which is why the
                // wind branch reuses _path[2].Up.
                ApplyTaskAltitudePreservingMode2SlopePoint93(taskAltRel);

                // ----- 模式①：三点（P2,P3,Entry）= “2点至任务航线夹角” -----

                // ===== P2：有风时置于 Home 沿来风方位 Dreq 处；无风时沿当前径向归一到 Dreq =====
                if (_envPtr != null && _envPtr->Data != null && _envPtr->Dimension > 7 && _envPtr->Data[6] > 0.5)
                {
                    // 有风：沿 Data[7] 来风方位从 Home 直射 Dreq
                    double windFrom = WrapDeg180(_envPtr->Data[7] * 180.0 / Math.PI);
                    var homeGeo = _world.HomeGeo;
                    double homeLat = World9.RadToDeg(homeGeo.LatitudeRad);
                    double homeLon = World9.RadToDeg(homeGeo.LongitudeRad);
                    // The direct geodesic problem gives the point Dreq metres from Home along the
                    // wrapped bearing. That point is converted back to local ENU through the world
                    // frame, and P2's previous Up is kept.
                    RotateWaypointsPlugin1.ActiveCompensator.GeodesicDirectVincenty(
                        homeLat, homeLon, windFrom, Dreq, out double outLat, out double outLon);
                    var p3geo = new World9.GeoCoordinate(
                        World9.DegToRad(outLat), World9.DegToRad(outLon), _homeAlt + _path[2].Up);
                    World9.EnuVector outEnu;
                    _world.GeoToEnu(&p3geo, &outEnu);
                    outEnu.Up = _path[2].Up;
                    _path[2] = outEnu;
                }
                else
                {
                    // 无风：保持径向方向，半径归一到 Dreq
                    double px = _path[2].East, py = _path[2].North;
                    double pn = Math.Sqrt(px * px + py * py);
                    // Without wind only P2's radial distance changes: P2 at (300, 400) with Dreq
                    // 1000 becomes (600, 800). A P2 sitting at Home has no direction, so it is
                    // placed due east.
                    if (pn < 1e-6) { px = Dreq; py = 0.0; pn = Dreq; }
                    _path[2].East = (px / pn) * Dreq;
                    _path[2].North = (py / pn) * Dreq;
                }

                // 重新取索引并钉住 Entry/Next
                entryIndex = _pathLength - 2;
                nextIndex = _pathLength - 1;
                _path[entryIndex] = entryFixed;
                _path[nextIndex] = nextFixed;

                // 夹角 #1（模式①）：2点至任务航线夹角（P2 上）
                double p3x = _path[2].East, p3y = _path[2].North;
                double p4x = _path[3].East, p4y = _path[3].North;
                // IN = P2 -> Home = (0 - P2)
                double inX = 0.0 - p3x, inY = 0.0 - p3y;
                // OUT = P2 -> P4 = (P4 - P2)
                double outX = p4x - p3x, outY = p4y - p3y;
                // The angle at P2 lies between the leg back to Home and the leg to _path[3].
                // Example: P2 at (1000, 0) and _path[3] at (1000, 500) give IN (-1000, 0) and OUT
                // (0, 500), hence 90°.
                double ang_2_to_entry_deg = InlineAngleDeg(inX, inY, outX, outY);

                // With a minimum of 90.25°, that 90° case fails, since 90 is not above 90.23.
                bool modeOk = ang_2_to_entry_deg > (phiMinDeg - tolM);
                if (!modeOk)
                {
                    // 模式①不满足：把 _path[3] 移到 P2 切向 ±90° 方向、距离 minLen 且离 Entry 较近的一侧
                    double p3nrm = Math.Sqrt(p3x * p3x + p3y * p3y);
                    // Moving _path[3] perpendicular to the Home→P2 radial, minLen away from P2,
                    // makes the angle at P2 exactly 90°. A P2 at Home is treated as lying due east
                    // at Dreq.
                    if (p3nrm < Mode2SlopeStrictMarginFraction93) { p3x = Dreq; p3y = 0.0; p3nrm = Dreq; }
                    double u1 = p3x / p3nrm;
                    double u2 = p3y / p3nrm;
                    // 逆时针 90° 与 顺时针 90°（均为单位向量）
                    double t1x = -u2, t1y = u1;
                    double t2x = u2, t2y = -u1;

                    double e0x = _path[entryIndex].East, e0y = _path[entryIndex].North;
                    // 两个候选，取离 Entry 较近者
                    double cand1x = p3x + t1x * minLen, cand1y = p3y + t1y * minLen;
                    double cand2x = p3x + t2x * minLen, cand2y = p3y + t2y * minLen;
                    double d1 = (cand1x - e0x) * (cand1x - e0x) + (cand1y - e0y) * (cand1y - e0y);
                    double d2 = (cand2x - e0x) * (cand2x - e0x) + (cand2y - e0y) * (cand2y - e0y);
                    // Of the two perpendicular candidates, the one closer to Entry is kept, and a
                    // tie keeps the counterclockwise one. Squared distances are enough for this
                    // comparison.
                    if (d1 <= d2) { _path[3].East = cand1x; _path[3].North = cand1y; }
                    else { _path[3].East = cand2x; _path[3].North = cand2y; }
                    _path[3].Up = taskAltRel;
                    // ---- 重锚 #1 ----
                    _path[entryIndex] = entryFixed;
                    _path[nextIndex] = nextFixed;
                    QuantumImaginaryTimeStep(0.05);
                    QuantumMeasureAndCorrect();
                    _path[entryIndex] = entryFixed;
                    _path[nextIndex] = nextFixed;
                }
                else
                {
                    // 模式①满足：一次虚时间步 + 测量
                    QuantumImaginaryTimeStep(0.05);
                    QuantumMeasureAndCorrect();
                    // ---- 重锚 #2 ----
                    _path[entryIndex] = entryFixed;
                    _path[nextIndex] = nextFixed;

                    // When _lastHardOk is set after the measurement, the attempts end; otherwise
                    // an extra point is tried on the focus edge.
                    if (_lastHardOk) break;

                    // ---------------- 如果投影失败：尝试在 focus 边之间插点 ----------------
                    entryIndex = _pathLength - 2;
                    nextIndex = _pathLength - 1;

                    int focusEdge = _lastFocusIndex;
                    // The focus edge is clamped to [2, entryIndex-1]. With eight points (Entry at
                    // 6), a focus of 1 becomes 2 and a focus of 7 becomes 5. The edge then runs
                    // from in1 to in1+1, so it may end at Entry but never starts at Home or the
                    // takeoff point.
                    if (focusEdge < firstFreeIndex) focusEdge = firstFreeIndex;
                    if (focusEdge >= entryIndex) focusEdge = entryIndex - 1;
                    if (focusEdge < firstFreeIndex) focusEdge = firstFreeIndex;

                    int in1 = focusEdge;
                    int in2 = in1 + 1;
                    if (in2 >= entryIndex)
                    {
                        in1 = entryIndex - 1;
                        in2 = in1 + 1;
                    }
                    if (in1 < firstFreeIndex) { in1 = firstFreeIndex; in2 = in1 + 1; }

                    // The insertion needs one spare slot in the fixed-capacity buffer. When the
                    // buffer is full, the attempts stop and only the finishing rounds run.
                    if (_pathLength + 1 > _pathCapacity)
                    {
                        // no space, stop attempts
                        break;
                    }

                    double dfx = _path[in2].East - _path[in1].East;
                    double dfy = _path[in2].North - _path[in1].North;
                    double distFocus = Math.Sqrt(dfx * dfx + dfy * dfy);
                    // An edge shorter than 2.05 minLen is not split, so this attempt ends without
                    // changing the path length.
                    if (distFocus >= 2.05 * minLen)
                    {
                        // 在 focus 边中点两侧各取一个候选，按评分取较小者
                        int oldLenDyn = _pathLength;
                        // ScoreInsertCandidate receives this backup and may change the path while
                        // scoring. The points, length, focus index and hard flag are therefore
                        // saved first, and the path is restored from the backup after both scores.
                        World9.EnuVector[] backupDyn = new World9.EnuVector[oldLenDyn + 1];
                        for (int ii = 0; ii < oldLenDyn; ii++) backupDyn[ii] = _path[ii];
                        int oldFocusDyn = _lastFocusIndex;
                        bool oldHardOkDyn = _lastHardOk;

                        World9.EnuVector aDyn = _path[in1];
                        World9.EnuVector bDyn = _path[in2];
                        double mxDyn = 0.5 * (aDyn.East + bDyn.East);
                        double myDyn = 0.5 * (aDyn.North + bDyn.North);
                        double vxDyn = bDyn.East - aDyn.East;
                        double vyDyn = bDyn.North - aDyn.North;
                        double vlenDyn = Math.Sqrt(vxDyn * vxDyn + vyDyn * vyDyn);
                        if (vlenDyn < 1e-6) { vxDyn = 1.0; vyDyn = 0.0; vlenDyn = 1.0; }
                        vxDyn /= vlenDyn; vyDyn /= vlenDyn;
                        double nxDyn = -vyDyn;
                        double nyDyn = vxDyn;
                        // Both candidates sit a quarter of minLen off the edge's midpoint, one on
                        // each side, at the task altitude. A zero-length edge falls back to an
                        // east-pointing direction, so the normal points north.
                        double offsetDyn = 0.25 * minLen;

                        var candASelf = new World9.EnuVector(mxDyn + nxDyn * offsetDyn, myDyn + nyDyn * offsetDyn, taskAltRel);
                        var candBSelf = new World9.EnuVector(mxDyn - nxDyn * offsetDyn, myDyn - nyDyn * offsetDyn, taskAltRel);

                        int insertPosDyn = in1 + 1;
                        double scoreADyn = ScoreInsertCandidate(candASelf, ref entryFixed, ref nextFixed, ref backupDyn, oldLenDyn, insertPosDyn, taskAltRel, oldFocusDyn, oldHardOkDyn, phiMinDeg, minLen, tolM);
                        double scoreBDyn = ScoreInsertCandidate(candBSelf, ref entryFixed, ref nextFixed, ref backupDyn, oldLenDyn, insertPosDyn, taskAltRel, oldFocusDyn, oldHardOkDyn, phiMinDeg, minLen, tolM);

                        // The lower score wins, and equal scores pick candidate A on the left-hand
                        // side of the edge.
                        World9.EnuVector chosenSelf = scoreADyn <= scoreBDyn ? candASelf : candBSelf;

                        // 恢复
                        for (int ii = 0; ii < oldLenDyn; ii++) _path[ii] = backupDyn[ii];
                        _pathLength = oldLenDyn;

                        // 应用最优插点
                        for (int ii = _pathLength; ii > insertPosDyn; ii--) _path[ii] = _path[ii - 1];
                        _path[insertPosDyn] = chosenSelf; _pathLength++;

                        // 重新归一化尾端并重评估
                        entryIndex = _pathLength - 2; nextIndex = _pathLength - 1;
                        _path[entryIndex] = entryFixed; _path[nextIndex] = nextFixed;
                        ApplyTaskAltitudePreservingMode2SlopePoint93(taskAltRel);
                        _path[entryIndex] = entryFixed; _path[nextIndex] = nextFixed;
                        QuantumImaginaryTimeStep(0.05);
                        QuantumMeasureAndCorrect();
                        _path[entryIndex] = entryFixed; _path[nextIndex] = nextFixed;
                        continue;
                    }
                }
            }

            // 收尾：6 次虚时间步 + 测量，并重新钉住端点
            for (int it = 0; it < 6; it++)
            {
                QuantumImaginaryTimeStep(0.05);
                QuantumMeasureAndCorrect();
                _path[0]            = new World9.EnuVector(0.0, 0.0, 0.0);
                _path[1]            = new World9.EnuVector(_path[1].East, _path[1].North, takeoffAltRel);
                ApplyTaskAltitudePreservingMode2SlopePoint93(taskAltRel);
                // P2 is repositioned with the same wind or radial rule used in the attempts.
                if (_envPtr != null && _envPtr->Data != null && _envPtr->Dimension > 7 && _envPtr->Data[6] > 0.5)
                {
                    double wdLoop = WrapDeg180(_envPtr->Data[7] * 180.0 / Math.PI);
                    var hmLoop = _world.HomeGeo;
                    double hLatLoop = World9.RadToDeg(hmLoop.LatitudeRad);
                    double hLonLoop = World9.RadToDeg(hmLoop.LongitudeRad);
                    ActiveCompensator.GeodesicDirectVincenty(hLatLoop, hLonLoop, wdLoop, Dreq, out double oLatLoop, out double oLonLoop);
                    var outGeoLoop = new World9.GeoCoordinate(
                        World9.DegToRad(oLatLoop), World9.DegToRad(oLonLoop), _homeAlt + _path[2].Up);
                    World9.EnuVector outEnuLoop;
                    _world.GeoToEnu(&outGeoLoop, &outEnuLoop);
                    outEnuLoop.Up = _path[2].Up;
                    _path[2] = outEnuLoop;
                }
                else
                {
                    double px = _path[2].East, py = _path[2].North;
                    double pn = Math.Sqrt(px * px + py * py);
                    if (pn < 1e-6) { px = Dreq; py = 0.0; pn = Dreq; }
                    _path[2].East = (px / pn) * Dreq;
                    _path[2].North = (py / pn) * Dreq;
                }
                entryIndex = _pathLength - 2; nextIndex = _pathLength - 1;
                _path[entryIndex] = entryFixed; _path[nextIndex] = nextFixed;
            }
        }

        // ==================== 结构模板多样化初始化（同一进场接口） ====================
        /// <summary>
        /// 结构多样化入口：逐个结构模板做短程演化并打分，按 Boltzmann 权重抽取模板后，
        /// 进入进场规划与逐点细化。
        /// </summary>
        public unsafe void RefineApproachWithStructureDiversity(int maxPoints = 35, double phiMinHardDeg = 90.25, double phiPrefDeg = 125.0)
        {
            ThrowIfDisposed();
            if (!_modelInitialized) throw new InvalidOperationException("Model not initialized.");
            if (_pathLength < 6)
                throw new InvalidOperationException("RefineApproachWithStructureDiversity requires pathLen>=6 with tail (Entry, Next).");
            // maxPoints is clamped to at least 6 and at most the buffer capacity before it is
            // passed to the pointwise refinement.
            if (maxPoints < 6) maxPoints = 6;
            if (maxPoints > _pathCapacity) maxPoints = _pathCapacity;

            // With no templates, only pointwise refinement runs; template sampling and
            // PlanApproachFrom2ToEntry are both skipped.
            var templates = StructureTemplates9.Build(_envPtr, _obstacles, _obstacleCount);
            if (templates == null || templates.Length == 0)
            {
                RefineApproachUpToMaxPoints(maxPoints, phiMinHardDeg, phiPrefDeg, 8, 4);
                return;
            }

            int entryIndex = _pathLength - 2;
            int nextIndex = _pathLength - 1;
            World9.EnuVector entryFixed = _path[entryIndex];
            World9.EnuVector nextFixed = _path[nextIndex];
            double taskAltRel = entryFixed.Up;
            double takeoffAltRel = _path[1].Up;

            double Dreq = RequiredSlopeRadius93(taskAltRel);
            double wpRadius = 0.0;
            if (_envDim > 20 && _envData != null)
            {
                wpRadius = _envData[20];
                if (wpRadius < 0.0) wpRadius = 0.0;
            }
            // The same minimum-leg rule as elsewhere applies: five waypoint radii, or 182 m
            // without a radius, at least 1 m.
            double minLenFix = wpRadius > 0.0 ? 5.0 * wpRadius : 182.0;
            if (minLenFix < 1.0) minLenFix = 1.0;

            // The base path and quantum state are captured once, so that every template trial
            // starts from the same point.
            int baseLen = _pathLength;
            var basePath = new World9.EnuVector[baseLen];
            for (int i = 0; i < baseLen; i++) basePath[i] = _path[i];
            var baseState = _quantum.GetStateSnapshot();

            // Restores the base points and length, re-pins the tail and restores the quantum
            // snapshot. It runs before each template so that trials do not pile up each other's
            // changes.
            void RestoreBase()
            {
                for (int i = 0; i < baseLen; i++) _path[i] = basePath[i];
                _pathLength = baseLen;
                int e = _pathLength - 2;
                int n = _pathLength - 1;
                _path[e] = entryFixed;
                _path[n] = nextFixed;
                _quantum.RestoreStateSnapshot(baseState);
            }

            // Unlike the attempts in PlanApproachFrom2ToEntry, P2 is only renormalised radially to
            // Dreq here, and wind is ignored.
            void ApplyAxioms()
            {
                int e = _pathLength - 2;
                int n = _pathLength - 1;
                _path[0] = new World9.EnuVector(0.0, 0.0, 0.0);
                _path[1] = new World9.EnuVector(_path[1].East, _path[1].North, takeoffAltRel);
                ApplyTaskAltitudePreservingMode2SlopePoint93(taskAltRel);
                double px = _path[2].East, py = _path[2].North;
                double pn0 = Math.Sqrt(px * px + py * py);
                if (pn0 < 1e-6) { px = Dreq; py = 0.0; pn0 = Dreq; }
                _path[2].East = (px / pn0) * Dreq;
                _path[2].North = (py / pn0) * Dreq;
                _path[e] = entryFixed;
                _path[n] = nextFixed;
            }

            // Template operators act on the quantum state only, before the geometric seed is
            // applied. A ClockShiftTimes of zero or less skips the clock shift.
            void ApplyTemplateOperators(StructureTemplate9 tpl)
            {
                if (tpl.ClockShiftTimes > 0) _quantum.ApplyClockShift(tpl.ClockShiftTimes);
                if (tpl.UseTimeParity) _quantum.ApplyTimeParity();
                if (tpl.UseStructParity) _quantum.ApplyStructParity();
            }

            // Seeds _path[3] from P2 along a direction u built from the Home→P2 radial, optionally
            // mixed toward the wind and away from the first obstacle.
            void ApplyTemplateSeedToP3(StructureTemplate9 tpl)
            {
                int e3 = _pathLength - 2;
                int n3 = _pathLength - 1;

                var p2 = _path[2];
                double p2x = p2.East, p2y = p2.North;
                double nrm0 = Math.Sqrt(p2x * p2x + p2y * p2y);
                // If P2 is at Home, the Home→Entry direction is used instead; if Entry is also at
                // Home, due east is used.
                if (nrm0 < 1e-6)
                {
                    p2x = entryFixed.East; p2y = entryFixed.North;
                    nrm0 = Math.Sqrt(p2x * p2x + p2y * p2y);
                    if (nrm0 < 1e-6)
                    {
                        p2x = 1.0; p2y = 0.0; nrm0 = 1.0;
                    }
                }
                p2x /= nrm0; p2y /= nrm0;

                // 风：按 UpwindMix 把上风方向掺入 Home→P2 径向
                double ux = p2x, uy = p2y;
                if (tpl.UpwindMix > Mode2SlopeStrictMarginFraction93
                    && _envPtr != null && _envPtr->Data != null && _envPtr->Dimension > 7
                    && _envPtr->Data[6] > 0.5)
                {
                    StructureTemplates9.WindIncomingUnit(_envPtr->Data[7], out double wdx, out double wdy);
                    double a = tpl.UpwindMix;
                    // UpwindMix is clamped to [0, 1] and blends linearly. With a = 0.5, a radial
                    // (1, 0) and a wind unit (0, 1) give (0.5, 0.5), normalised to about (0.707,
                    // 0.707). A blend that nearly cancels falls back to the radial.
                    if (a < 0.0) a = 0.0; if (a > 1.0) a = 1.0;
                    ux = (1.0 - a) * p2x + a * wdx;
                    uy = (1.0 - a) * p2y + a * wdy;
                    double unrm = Math.Sqrt(ux * ux + uy * uy);
                    if (unrm > Mode2SlopeStrictMarginFraction93) { ux /= unrm; uy /= unrm; }
                    else { ux = p2x; uy = p2y; }
                }

                // 障碍：沿远离首个障碍球中心的方向偏置
                if (tpl.AvoidObstacle && _obstacleCount > 0 && _obstacles != null)
                {
                    // Only the first obstacle's centre is used. The away vector is measured from
                    // P2 and added with weight 0.55 before renormalising.
                    var o = _obstacles[0].Center;
                    double ox = p2.East - o.East;
                    double oy = p2.North - o.North;
                    var onrm = Math.Sqrt(ox * ox + oy * oy);
                    if (onrm > 1e-6)
                    {
                        ox /= onrm; oy /= onrm;
                        // 远离障碍，与风掺入合成后再作单位化
                        ux += 0.55 * ox; uy += 0.55 * oy;
                        double unrm = Math.Sqrt(ux * ux + uy * uy);
                        if (unrm > Mode2SlopeStrictMarginFraction93) { ux /= unrm; uy /= unrm; }
                    }
                }

                // _path[3] = P2 + 切向 × NormalSign × minLenFix + 方向 × PushFactor × minLenFix
                double tgx = -uy, tgy = ux;
                double tgPrimary = tpl.PushFactor * minLenFix;
                if (tgPrimary < 0.0) tgPrimary = 0.0;
                var p3 = _path[3];
                p3.East = p2.East + tpl.NormalSign * tgx * minLenFix + ux * tgPrimary;
                p3.North = p2.North + tpl.NormalSign * tgy * minLenFix + uy * tgPrimary;
                p3.Up = taskAltRel;
                _path[3] = p3;

                // Entry and Next are written back so that the seeded path keeps its fixed tail.
                _path[e3] = entryFixed;
                _path[n3] = nextFixed;
            }

            // The template cost is 0.0008 × EvaluateQ9, plus slope energy, plus
            // approach-constraint energy, plus 0.35 × the largest local observable; lower is
            // better.
            double EvalObs()
            {
                double q9 = EvaluateQ9();
                double slope = _energy.ComputeSlopeEnergy(
                    _path, _pathLength, _homeAlt, _energyParamsPtr->MaxSlope);
                double approach = ComputeApproachConstraintEnergy();
                // 取非端点航点局部可观测量的最大值
                double tau = 0.0;
                // tau starts at 0, so only positive local values raise it. Home, takeoff, P2,
                // Entry and Next are skipped, so only free interior points contribute.
                if (_pathLength > 3)
                {
                    var localProfile = stackalloc double[_pathLength];
                    for (int i = 0; i < _pathLength; i++) localProfile[i] = 0.0;
                    _energy.ComputeLocalObservableProfile(_path, _pathLength, _homeAlt, _energyParamsPtr, localProfile);
                    int e = _pathLength >= 6 ? _pathLength - 2 : _pathLength - 1;
                    int n = _pathLength >= 6 ? _pathLength - 1 : _pathLength - 1;
                    for (int i = 0; i < _pathLength; i++)
                    {
                        if (i == 0 || i == 1 || i == 2 || i == e || i == n) continue;
                        if (localProfile[i] > tau) tau = localProfile[i];
                    }
                }
                return 0.0008 * q9 + slope + approach + 0.35 * tau;
            }

            int nT = templates.Length;
            // At most the first four templates are trialled.
            if (nT > 4) nT = 4;          // 最多评估 4 个模板
            if (nT < 1) nT = 1;
            var costs = new double[nT];
            double bestCost = double.PositiveInfinity;

            for (int i = 0; i < nT; i++)
            {
                RestoreBase();
                ApplyTemplateOperators(templates[i]);
                ApplyTemplateSeedToP3(templates[i]);
                ApplyAxioms();
                // 短程评估：3 次虚时间步 + 测量 + 公理修正，仅用于比较模板
                for (int it = 0; it < 3; it++)
                {
                    QuantumImaginaryTimeStep(0.05);
                    QuantumMeasureAndCorrect();
                    ApplyAxioms();
                }

                double c = EvalObs();
                costs[i] = c;
                if (c < bestCost) bestCost = c;
            }

            // 按 Boltzmann 权重 exp(-(c−c_min)/τ) 抽取模板，τ = 0.45；
            // 随机种子取 UTC ticks、当前量子态振幅与最优代价。
            const double tauSoftmax = 0.45;
            int bestIdx = 0;
            double massSum = 0.0;
            var hardWeights = new double[nT];
            for (int i = 0; i < nT; i++)
            {
                // Every cost is at least bestCost, so z is at most 0 and the best template gets
                // weight 1. The lower clamp at -60 keeps Exp away from zero. Example: costs 1.00
                // and 1.45 give weights 1 and e^-1 ≈ 0.368.
                double z = -( (costs[i] - bestCost) / tauSoftmax);
                if (z > 60.0) z = 60.0; if (z < -60.0) z = -60.0;
                double w = Math.Exp(z);
                hardWeights[i] = w;
                massSum += w;
            }

            // With a single template, or a negligible weight sum, bestIdx stays 0.
            if (nT > 1 && massSum > 1e-18)
            {
                long ticks = DateTime.UtcNow.Ticks;
                double amp0 = 0.0;
                try
                {
                    var st = _quantum.GetStateSnapshot();
                    if (st != null && st.Length >= 4)
                    {
                        // Any exception while reading the state leaves amp0 at 0, so the seed then
                        // depends on ticks and bestCost only.
                        amp0 = st[0].Real + st[3].Real + st[0].Imag + st[3].Imag;
                    }
                }
                catch { /* 读失败时退化为仅用时间掷骰 */ }
                // One draw in [0, massSum) walks the cumulative weights. With weights 1 and 0.368,
                // a draw below 1 picks the first template and any other draw picks the second.
                var empirical = new Random((int)(ticks ^ (long)(amp0 * 1e6) ^ (long)(bestCost * 1e3))).NextDouble() * massSum;
                double acc = 0.0;
                for (int i = 0; i < nT; i++)
                {
                    acc += hardWeights[i];
                    if (acc >= empirical) { bestIdx = i; break; }
                }
            }

            // The chosen template is reapplied from the clean base, because the last trial left
            // the path and state of whichever template ran last.
            RestoreBase();
            ApplyTemplateOperators(templates[bestIdx]);
            ApplyTemplateSeedToP3(templates[bestIdx]);
            ApplyAxioms();

            // 进场规划，最多 6 次尝试
            PlanApproachFrom2ToEntry(6);

            // 逐点细化
            RefineApproachUpToMaxPoints(maxPoints, phiMinHardDeg, phiPrefDeg, 8, 4);
        }

        /// <summary>
        /// 温度采样的进场细化：每轮钉住 Home/Entry，按观测 τ_max 定出焦点最小边长与退火温度，
        /// 检查自交与最小边长；未满足时在焦点边插点，满足时做若干虚时间步、层松弛，
        /// 并按温度抽样选边插点。
        /// </summary>
        public unsafe void RefineApproachNeuroTempSampled(
            int maxPoints = 35,
            double phiMinHardDeg = 90.25,
            double phiPrefDeg = 125.0,
            double baseTemperature = 0.55,
            double neuronAlpha = 0.35,
            double entangleGamma = 0.25,
            int maxOuterIters = 28,
            int innerItersPerOuter = 5)
        {
            ThrowIfDisposed();
            if (!_modelInitialized) throw new InvalidOperationException("Model not initialized.");
            if (_pathLength < 6)
                throw new InvalidOperationException("RefineApproachNeuroTempSampled requires pathLen>=6 with tail (Entry, Next).");
            // maxPoints caps every insertion below; an insert is attempted only while the path
            // still has room for one more point.
            if (maxPoints < 6) maxPoints = 6;
            if (maxPoints > _pathCapacity) maxPoints = _pathCapacity;

            int entryIndex = _pathLength - 2;
            int nextIndex = _pathLength - 1;
            World9.EnuVector entryFixed = _path[entryIndex];
            World9.EnuVector nextFixed = _path[nextIndex];
            double taskAltRel = entryFixed.Up;
            double takeoffAltRel = _path[1].Up;

            double Dreq = RequiredSlopeRadius93(taskAltRel);
            double wpRadius = 0.0;
            if (_envDim > 20 && _envData != null)
            {
                wpRadius = _envData[20];
                if (wpRadius < 0.0) wpRadius = 0.0;
            }
            // The same minimum-leg rule applies: five waypoint radii, or 182 m without a radius,
            // at least 1 m.
            double minLenFix = wpRadius > 0.0 ? 5.0 * wpRadius : 182.0;
            if (minLenFix < 1.0) minLenFix = 1.0;
            double tolM = 0.02;
            // The random source is seeded from the clock, so edge sampling differs between runs.
            // actS holds segment activations that persist across outer iterations.
            int seed = unchecked((int)DateTime.UtcNow.Ticks);
            var rng = new Random(seed);
            var actS = new double[_pathCapacity];

            for (int outer = 0; outer < maxOuterIters; outer++)
            {
                // Each outer iteration starts from the axiom fixes, so Home, the takeoff altitude,
                // the P2 radius and the tail are restored before any check.
                AxiomFix_Entry_Home(taskAltRel, takeoffAltRel, Dreq);
                entryIndex = _pathLength - 2;

                // 1) 焦点最小边长与退火温度
                double tauMaxOverall = ComputeApproachObsTauMax93SQ(2, entryIndex);
                // The focus minimum length is the larger of 2.8 minimum legs and 65 % of the
                // horizontal span from P2 to Entry, and never below minLenFix. With minLenFix 150
                // and a span of 1000 m this is max(420, 650) = 650.
                double focusMinLen = Math.Max(2.8 * minLenFix, 0.65 * tauMaxOverall);
                if (focusMinLen < minLenFix) focusMinLen = minLenFix;
                // The temperature decays from 1.7 × baseTemperature at outer 0 toward
                // baseTemperature, clamped between Mode2SlopeUpperExclusiveFraction93 and 1.5.
                // With 0.55 it starts at 0.935 and is about 0.636 at outer 10.
                double temperature = Math.Max(
                    Mode2SlopeUpperExclusiveFraction93, Math.Min(1.5,
                        baseTemperature * (1.0 + 0.7 * Math.Exp(-0.15 * outer))));

                // Up to ten rounds of check followed by slope contract. The contract also runs on
                // the round that passes, so the loop always exits with it applied.
                for (int k = 0; k < 10; k++)
                {
                    bool okk = Mode2SelfCrossingEntryCheck93(focusMinLen,
                        out _, out _, out _);
                    SatisfyMode2DiagonalSlopeEntry93(taskAltRel, out _);
                    if (okk) break;
                }

                // This final check supplies the focus edge used for the insertion below.
                bool hardOk = Mode2SelfCrossingEntryCheck93(focusMinLen,
                    out BadKind kind, out int focusEdge, out double seg);
                if (!hardOk)
                {
                    // 2) 未满足：在焦点边插点
                    if (_pathLength + 1 <= maxPoints)
                    {
                        // The anchor is clamped to [2, entryIndex-1], so the edge passed on lies
                        // between P2 and Entry.
                        int anchor = Math.Max(2, Math.Min(entryIndex - 1, focusEdge));
                        InsertPointFromCandidatesAtBestEdge93(anchor, taskAltRel, focusMinLen,
                            temperature, neuronAlpha, entangleGamma);
                    }
                }
                else
                {
                    // 3) 已满足：虚时间步 + 检查，失败即停
                    for (int si = 0; si < innerItersPerOuter; si++)
                    {
                        QuantumImaginaryTimeStep(0.05);
                        bool okm = Mode2SelfCrossingEntryCheck93(focusMinLen,
                            out _, out _, out _);
                        SatisfyMode2DiagonalSlopeEntry93(taskAltRel, out _);
                        if (!okm) break;
                    }

                    RelaxInteriorNeuro93(focusMinLen);

                    // 4) 仍不满足时按温度抽样选边插点，失败则升温重试一次
                    if (!Mode2SelfCrossingEntryCheck93(focusMinLen, out _, out _, out _)
                        && _pathLength + 1 <= maxPoints)
                    {
                        // Sampling uses the shared rng and activations. If inserting on the
                        // sampled edge fails, one retry samples again at 1.2 times the
                        // temperature, which flattens the Boltzmann weights.
                        int sampled = SampleInsertEdgeNeuro93(temperature, rng, actS);
                        if (!InsertPointFromCandidatesAtBestEdge93(sampled, taskAltRel, focusMinLen,
                                temperature, neuronAlpha, entangleGamma)
                            && _pathLength + 1 <= maxPoints)
                        {
                            int backup = SampleInsertEdgeNeuro93(temperature * 1.2, rng, actS);
                            InsertPointFromCandidatesAtBestEdge93(backup, taskAltRel, focusMinLen,
                                temperature * 1.2, neuronAlpha, entangleGamma);
                        }
                    }

                    // Up to eight more check-and-slope rounds follow the insertion.
                    for (int si = 0; si < 8; si++)
                    {
                        bool ok2 = Mode2SelfCrossingEntryCheck93(focusMinLen,
                            out _, out _, out _);
                        SatisfyMode2DiagonalSlopeEntry93(taskAltRel, out _);
                        if (ok2) break;
                    }

                    bool midStill = Mode2SelfCrossingEntryCheck93(focusMinLen,
                        out _, out _, out _);
                    // The outer loop stops early only when the check passes and at least seven
                    // iterations (outer ≥ 6) have run.
                    if (midStill && outer >= 6) break;
                }
            }

            // A closing axiom fix restores the fixed vertices however the loop ended.
            AxiomFix_Entry_Home(taskAltRel, takeoffAltRel, Dreq);
        }

        /// <summary>
        /// 写入前的终审：修正相邻边过短与自相交。最终无违规返回 true，否则返回 false。
        /// </summary>
        public unsafe bool ForceNoSelfCrossingBeforeWrite93(int maxPoints = 35, int maxPasses = 64)
        {
            ThrowIfDisposed();
            // An uninitialised or too-short path returns true without any change.
            if (!_modelInitialized || _path == null || _pathLength < 6) return true;
            if (maxPoints < 6) maxPoints = 6;
            if (maxPoints > _pathCapacity) maxPoints = _pathCapacity;
            // Each of the two phases makes at least four passes.
            if (maxPasses < 4) maxPasses = 4;

            double wpRadius = 0.0;
            if (_envDim > 20 && _envData != null)
            {
                wpRadius = _envData[20];
                if (wpRadius < 0.0) wpRadius = 0.0;
            }
            // Here a waypoint radius at or below Mode2SlopeStrictMarginFraction93 counts as unset.
            double minLenFix = wpRadius > Mode2SlopeStrictMarginFraction93 ? 5.0 * wpRadius : 182.0;
            if (minLenFix < 1.0) minLenFix = 1.0;

            // 第一轮：按违规位置裁剪、插点或折中弦
            for (int pass = 0; pass < maxPasses; pass++)
            {
                // Each pass repairs only the first violation found and then loops, so a path that
                // is clean at the start of a pass returns true at once.
                if (!Ext93_FindBad2A_SelfCrossingOrShortNonTail(minLenFix, out int bad1, out int bad2))
                    return true;
                int e = _pathLength - 2;
                // A violation lying wholly before Entry is trimmed: a crossing reverses the points
                // between its two segments, and a short leg loses its far point. Example: crossing
                // segments 3 and 6 reverse points 4..6.
                if (bad2 < e)
                    Ext93_TrimInteriorForward(bad1 + 1, bad2, minLenFix);
                else if (bad2 == e)
                {
                    // When the second index is Entry, the point after bad1 is moved off the
                    // Entry→Next segment if it is a free interior point; otherwise the path is
                    // collapsed to six points.
                    int ex = bad1 + 1;
                    if (ex >= 3 && ex < e)
                        Ext93_InsertInteriorOrChord93(ex, e, e + 1, bad1, minLenFix);
                    else
                        Ext93_CollapseMidChord93(minLenFix);
                }
                else
                    Ext93_CollapseMidChord93(minLenFix);
            }
            // When the first phase runs out of passes, the path is collapsed to six points
            // unconditionally before a second phase that has no collapse option.
            Ext93_CollapseMidChord93(minLenFix);

            for (int pass = 0; pass < maxPasses; pass++)
            {
                if (!Ext93_FindBad2A_SelfCrossingOrShortNonTail(minLenFix, out int b1, out int b2))
                    return true;
                int e = _pathLength - 2;
                if (b2 < e)
                    Ext93_TrimInteriorForward(b1 + 1, b2, minLenFix);
                else
                {
                    int ex = b1 + 1;
                    // In the second phase, a violation at or after Entry that does not involve a
                    // free point stops the repairs.
                    if (ex < 3 || ex >= e) break;
                    Ext93_InsertInteriorOrChord93(ex, e, e + 1, b1, minLenFix);
                }
            }
            // The result comes from a fresh check, so it reflects the path left by the last
            // repair.
            return !Ext93_FindBad2A_SelfCrossingOrShortNonTail(minLenFix, out _, out _);
        }

        /// <summary>
        /// 写入前重建 6 点进场走廊：Home、起飞点、半径 Dreq 上的 P2、Entry 前的侧偏点、Entry、Next。
        /// </summary>
        private unsafe void BuildEntrySafeCorridorForWrite93(int maxPoints, double phiPrefDeg)
        {
            // Does nothing on an uninitialised or too-short path. The maxPoints clamp does not
            // affect the six-point result.
            if (!_modelInitialized || _path == null || _pathLength < 6) return;
            if (maxPoints < 6) maxPoints = 6;
            if (maxPoints > _pathCapacity) maxPoints = _pathCapacity;

            int entryIndex = _pathLength - 2;
            int nextIndex = _pathLength - 1;
            var entryFixed = _path[entryIndex];
            var nextFixed = _path[nextIndex];
            double taskAltRel = entryFixed.Up;
            double takeoff = _path[1].Up;
            double dReq = RequiredSlopeRadius93(taskAltRel);

            // P2 keeps its bearing from Home and moves onto the Dreq circle, taking its altitude
            // from Mode2SlopePointUpOrTaskAltitude93. A P2 at Home is placed due east.
            var p2 = _path[2];
            double p2n = Math.Sqrt(p2.East * p2.East + p2.North * p2.North);
            if (p2n < 1e-6)
            {
                p2.East = dReq;
                p2.North = 0;
                p2n = dReq;
            }
            p2.East = p2.East / p2n * dReq;
            p2.North = p2.North / p2n * dReq;
            p2.Up = Mode2SlopePointUpOrTaskAltitude93(taskAltRel);

            double wpRadius = 0.0;
            if (_envDim > 20 && _envData != null)
            {
                wpRadius = _envData[20];
                if (wpRadius < 0.0) wpRadius = 0.0;
            }
            double minLenFix = wpRadius > Mode2SlopeStrictMarginFraction93 ? 5.0 * wpRadius : 182.0;
            if (minLenFix < 1.0) minLenFix = 1.0;

            // The axis is the Entry→Next direction. When Entry and Next coincide it falls back to
            // P2→Entry, and then to due east.
            double ax = nextFixed.East - entryFixed.East;
            double ay = nextFixed.North - entryFixed.North;
            double anrm = Math.Sqrt(ax * ax + ay * ay);
            if (anrm < 1e-6)
            {
                ax = entryFixed.East - p2.East;
                ay = entryFixed.North - p2.North;
                anrm = Math.Sqrt(ax * ax + ay * ay);
                if (anrm < 1e-6) { ax = 1.0; ay = 0.0; anrm = 1.0; }
            }
            ax /= anrm;
            ay /= anrm;
            double ux = -ay;
            double uy = ax;
            // The cross product's sign tells which side of the Entry→Next line P2 lies on. Since
            // (ux, uy) is the left normal, sgn puts the new point on P2's side, or on the left
            // when P2 is collinear.
            double cross0 = (nextFixed.East - entryFixed.East) * (p2.North - entryFixed.North)
                          - (nextFixed.North - entryFixed.North) * (p2.East - entryFixed.East);
            double sgn = cross0 >= 0.0 ? 1.0 : -1.0;
            if (Math.Abs(cross0) < 1e-6) sgn = 1.0;

            // 进场角取 phiPrefDeg，限制在 [105°, φmax−1°]
            double hi = (_energyParamsPtr != null)
                ? _energyParamsPtr->PhiMax * 180.0 / Math.PI : 179.5;
            if (hi > 180.0) hi = 180.0;
            double ang = phiPrefDeg;
            if (ang <= 0 || double.IsNaN(ang) || double.IsInfinity(ang)) ang = 125.0;
            if (ang < 105.0) ang = 125.0;
            if (ang > hi - 1.0) ang = hi - 1.0;
            if (ang < 105.0) ang = 105.0;
            double alpha = (180.0 - ang) * Math.PI / 180.0;

            double d2e = Math.Sqrt(
                (entryFixed.East - p2.East) * (entryFixed.East - p2.East)
                + (entryFixed.North - p2.North) * (entryFixed.North - p2.North));
            // The chord from Entry is a quarter of the P2→Entry distance, kept within 1.6 to 8
            // minimum legs. Its components back along the axis and sideways are each at least 1.05
            // minimum legs. Example: minLenFix 150, a distance of 2000 and an angle of 125° give
            // chord 500, alpha 55°, pre ≈ 286.8 and lat ≈ 409.6.
            double chord = Math.Max(1.6 * minLenFix, 0.25 * d2e);
            if (chord > 8.0 * minLenFix) chord = 8.0 * minLenFix;
            double pre = Math.Max(1.05 * minLenFix, chord * Math.Cos(alpha));
            double lat = Math.Max(1.05 * minLenFix, chord * Math.Sin(alpha));
            var q = new World9.EnuVector(
                entryFixed.East - ax * pre + sgn * ux * lat,
                entryFixed.North - ay * pre + sgn * uy * lat,
                taskAltRel);

            // The path is rewritten in place to exactly six points, and the length reset drops
            // everything beyond index 5.
            _path[0] = new World9.EnuVector(0, 0, 0);
            _path[1] = new World9.EnuVector(_path[1].East, _path[1].North, takeoff);
            _path[2] = p2;
            _path[3] = q;
            _path[4] = entryFixed;
            _path[5] = nextFixed;
            _pathLength = 6;
        }

        /// <summary>
        /// Copies the live points into a new array and reports their count.
        /// </summary>
        private unsafe World9.EnuVector[] SnapshotPath93(out int len)
        {
            len = _pathLength;
            var a = new World9.EnuVector[len];
            for (int i = 0; i < len; i++) a[i] = _path[i];
            return a;
        }

        /// <summary>
        /// Restores a snapshot, with the length clamped to [2, capacity].
        /// </summary>
        private unsafe void RestorePath93(World9.EnuVector[] snap, int len)
        {
            if (snap == null || _path == null) return;
            if (len < 2) len = 2;
            if (len > _pathCapacity) len = _pathCapacity;
            for (int i = 0; i < len && i < snap.Length; i++) _path[i] = snap[i];
            _pathLength = len;
        }

        /// <summary>
        /// Returns v limited to [lo, hi]; the lower bound is tested first.
        /// </summary>
        private static double Clamp93(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        /// <summary>
        /// Gives the unsigned angle in degrees, 0..180, between two planar vectors. It returns 0
        /// when either vector is shorter than Mode2SlopeStrictMarginFraction93, and clamps the
        /// cosine so that Acos never sees rounding overshoot.
        /// </summary>
        private static double AngleDeg93(double ax, double ay, double bx, double by)
        {
            double na = Math.Sqrt(ax * ax + ay * ay);
            double nb = Math.Sqrt(bx * bx + by * by);
            if (na < Mode2SlopeStrictMarginFraction93 || nb < Mode2SlopeStrictMarginFraction93) return 0.0;
            double cosv = (ax * bx + ay * by) / (na * nb);
            if (cosv < -1.0) cosv = -1.0; if (cosv > 1.0) cosv = 1.0;
            return Math.Acos(cosv) * 180.0 / Math.PI;
        }

        // ==================== 逐点细化（HardState93 工具集驱动） ====================
        /// <summary>
        /// 逐点细化：每轮做一次虚时间步 + 测量，再按 HardState93 工具集修复段长、转角、障碍、
        /// 点间距与自交，可在 maxPoints 内插点（最多 hardInsertBudget 个）；VerifyHardAll 通过即停。
        /// </summary>
        public unsafe void RefineApproachUpToMaxPoints(int maxPoints = 35, double phiMinHardDeg = 90.25, double phiPrefDeg = 125.0, int iters = 8, int hardInsertBudget = 4)
        {
            ThrowIfDisposed();
            if (!_modelInitialized) throw new InvalidOperationException("Model not initialized.");
            if (_pathLength < 6)
                throw new InvalidOperationException("RefineApproachUpToMaxPoints requires pathLen>=6 with tail (Entry, Next).");
            if (maxPoints < 6) maxPoints = 6;
            if (maxPoints > _pathCapacity) maxPoints = _pathCapacity;
            // At least one iteration always runs.
            if (iters < 1) iters = 1;

            // HardState93 carries the fixed vertices, limits and options that every repair helper
            // shares. It is passed by ref, so all helpers see one state.
            var a = new HardState93();
            a.Engine = this;
            a.entryIndex = _pathLength - 2;
            a.nextIndex = _pathLength - 1;
            a.entryFixed = _path[a.entryIndex];
            a.nextFixed = _path[a.nextIndex];
            a.taskAltRel = a.entryFixed.Up;
            a.takeoffAltRel = _path[1].Up;
            a.Dreq = RequiredSlopeRadius93(a.taskAltRel);
            // Only a positive radius is stored; otherwise the field is 0.
            a.wpRadius = (_envDim > 20 && _envData != null && _envData[20] > 0.0) ? _envData[20] : 0.0;
            a.minLenFix = MinLegLength93();
            // The corridor width is 2.8 minimum legs; lambdaN 12 and tolM 0.02 go to the helpers
            // unchanged.
            a.corridorWidth = 2.8 * a.minLenFix;
            a.lambdaN = 12.0;
            a.tolM = 0.02;
            a.phiMinHardDeg = phiMinHardDeg;
            a.phiPrefDeg = phiPrefDeg;
            // The hard maximum angle is PhiMax in degrees, capped at 180.
            a.phiMaxHardDeg = Math.Min(180.0, _energyParamsPtr->PhiMax * 180.0 / Math.PI);
            a.maxPoints = maxPoints;
            a.hardInsertBudget = Math.Max(0, hardInsertBudget);
            a.obstacleEnabled = _obstacles != null && _obstacleCount > 0;
            // windEnabled and windRad both come from TryGetEnvWindRad93.
            a.windEnabled = TryGetEnvWindRad93(out a.windRad);
            // The side of P3 from the P2→Entry axis; a point on the axis counts as the left side.
            a.desiredSign = SignedSide(_path[3], _path[2], a.entryFixed) < 0.0 ? -1.0 : 1.0;

            for (int it = 0; it < iters; it++)
            {
                // Fixed vertices are rebuilt before and after the quantum step, so both the
                // measurement and the repairs start from a pinned path.
                RebuildFixedVertices93(ref a);
                QuantumImaginaryTimeStep(0.05);
                QuantumMeasureAndCorrect();
                RebuildFixedVertices93(ref a);

                // maxLen is the larger of 2.8 minimum legs and 65 % of SegmentLengthM93 from index
                // 2 to Entry. The two focus-local passes use it together with the current
                // _lastFocusIndex.
                double maxLen = Math.Max(2.8 * a.minLenFix, 0.65 * SegmentLengthM93(2, a.entryIndex, ref a));
                EnforceSegmentLengthsNear93(_lastFocusIndex, maxLen, ref a);
                EnforceVertexAnglesNear93(_lastFocusIndex, a.phiMinHardDeg, maxLen, ref a);
                // Repairs run in a fixed order: lengths and angles near the focus first, then
                // whole-path short segments, hard angles, obstacle clearance, minimum segment and
                // crossings. The fixed vertices are then rebuilt.
                RepairShortSegments93(3, ref a);
                RepairHardAngles93(3, ref a);
                RepairObstacleClearance(2, ref a);
                RepairMinSegment(2, ref a);
                RepairCrossings(2, ref a);
                RebuildFixedVertices93(ref a);
                // Stops as soon as VerifyHardAll passes; otherwise the next iteration measures
                // again.
                if (VerifyHardAll(out HardEvidence93 ev)) break;
            }
        }

        /// <summary>
        /// Minimum leg: 5 × Environment9.Data[20] (WP_RADIUS), or 182 m without a radius; at least
        /// 1 m.
        /// </summary>
        private unsafe double MinLegLength93()
        {
            // An environment with 20 or fewer values counts as having no radius. Example: radius
            // 40 gives 200 m.
            double wpRadius = (_envDim > 20 && _envData != null) ? _envData[20] : 0.0;
            double minLen = wpRadius > Mode2SlopeStrictMarginFraction93 ? 5.0 * wpRadius : 182.0;
            return minLen < 1.0 ? 1.0 : minLen;
        }

        /// <summary>
        /// Scores an insertion on the focus edge through EvaluateInsertCandidate.
        /// </summary>
        private unsafe double ScoreInsertCandidate(World9.EnuVector candidate, ref World9.EnuVector entryFixed, ref World9.EnuVector nextFixed,
            ref World9.EnuVector[] backup, int oldLen, int insertPos, double taskAltRel, int oldFocus, bool oldHardOk,
            double phiMinDeg, double minLen, double tolM)
        {
            // The context's maximum angle is PhiMax in degrees, capped at 180. The backup, old
            // length, insert position, old focus index and hard flag go to EvaluateInsertCandidate
            // together with the candidate, and its result is the score.
            var ctx = new AngleRepairContext
            {
                phiMinDeg = phiMinDeg,
                phiMaxDeg = Math.Min(180.0, _energyParamsPtr->PhiMax * 180.0 / Math.PI),
                Engine = this,
                minLen = minLen,
                tolM = tolM,
                taskAltRel = taskAltRel,
                entryFixed = entryFixed,
                nextFixed = nextFixed
            };
            var insert = new InsertUndoState { backup = backup, oldLen = oldLen, insertPos = insertPos, oldFocus = oldFocus, oldHardOk = oldHardOk };
            return EvaluateInsertCandidate(candidate, ref ctx, ref insert);
        }

        /// <summary>
        /// 公理修正：Home 归零、起飞点高度复位、任务高度（保留模式二坡度点）、P2 径向归一到 Dreq、
        /// 钉住 Entry/Next，再做统一硬投影。
        /// </summary>
        private unsafe void AxiomFix_Entry_Home(double taskAltRel, double takeoffAltRel, double Dreq)
        {
            // Builds a fresh insertion context, overrides its takeoff altitude and Dreq with the
            // caller's values, and lets NormalizeInsertPath apply them.
            var ctx = NeuroInsertContext93(taskAltRel);
            ctx.takeoffAltRel = takeoffAltRel;
            ctx.Dreq = Dreq;
            NormalizeInsertPath(ref ctx);
        }

        /// <summary>
        /// Horizontal span from path point 'from' to path point 'to'.
        /// </summary>
        private unsafe double ComputeApproachObsTauMax93SQ(int from, int to)
        {
            // Only the upper index is clamped, so from must already be valid. Example: points (0,
            // 0) and (600, 800) give 1000.
            if (to >= _pathLength) to = _pathLength - 1;
            double dx = _path[to].East - _path[from].East;
            double dy = _path[to].North - _path[from].North;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Insertion context over the current path: Entry/Next are the last two points.
        /// </summary>
        private unsafe InsertionContext NeuroInsertContext93(double taskAltRel)
        {
            // Each call builds a new context with its own activation array and a clock-seeded
            // Random; callers that need persistent state overwrite rng and actS.
            var ctx = new InsertionContext();
            ctx.Engine = this;
            ctx.entryIndex = _pathLength - 2;
            ctx.nextIndex = _pathLength - 1;
            ctx.entryFixed = _path[ctx.entryIndex];
            ctx.nextFixed = _path[ctx.nextIndex];
            ctx.taskAltRel = taskAltRel;
            ctx.takeoffAltRel = _path[1].Up;
            ctx.Dreq = RequiredSlopeRadius93(taskAltRel);
            ctx.tolM = 0.02;
            ctx.minLenFix = MinLegLength93();
            // The hard minimum angle is PhiMin in degrees, but never below 90.25.
            ctx.phiMinHardDeg = Math.Max(90.25, _energyParamsPtr->PhiMin * 180.0 / Math.PI);
            ctx.phiPrefDeg = 125.0;
            ctx.maxPoints = _pathCapacity;
            ctx.neuronAlpha = 0.35;
            ctx.entangleGamma = 0.25;
            ctx.actS = new double[_pathCapacity];
            ctx.rng = new Random(unchecked((int)DateTime.UtcNow.Ticks));
            return ctx;
        }

        /// <summary>
        /// Departure range, leg lengths and turn angles (CheckInsertHardConstraints), then no
        /// self-crossing; on a crossing kind is None and index is its first segment.
        /// </summary>
        private unsafe bool Mode2SelfCrossingEntryCheck93(double maxLenFix, out BadKind kind, out int index, out double value)
        {
            // The task altitude is read from Entry. The crossing search runs only after the
            // constraint check passes, and a crossing overwrites the reported index with its first
            // segment.
            var ctx = NeuroInsertContext93(_path[_pathLength - 2].Up);
            if (!CheckInsertHardConstraints(maxLenFix, out kind, out index, out value, ref ctx)) return false;
            var seg = SegmentLengthContext93(ctx.minLenFix);
            if (FindFirstCrossing(out int segI, out _, ref seg))
            {
                index = segI;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Task altitude (P2 keeps its Mode-2 slope altitude), then the Mode-2 slope contract.
        /// </summary>
        private unsafe bool SatisfyMode2DiagonalSlopeEntry93(double taskAltRel, out double actualSlopePercent)
        {
            // Altitudes are applied first, so the slope contract sees them already set.
            ApplyTaskAltitudePreservingMode2SlopePoint93(taskAltRel);
            return TryApplyMode2SlopeContract93(out actualSlopePercent, out _);
        }

        private unsafe bool InsertPointFromCandidatesAtBestEdge93(int edge, double taskAltRel, double maxLenFix, double T, double neuronAlpha, double entangleGamma)
        {
            // Uses a fresh context with the caller's neuron and entanglement weights and returns
            // TryInsertMidpoint's result, which the caller treats as success.
            var ctx = NeuroInsertContext93(taskAltRel);
            ctx.neuronAlpha = neuronAlpha;
            ctx.entangleGamma = entangleGamma;
            return TryInsertMidpoint(edge, maxLenFix, T, ref ctx);
        }

        /// <summary>
        /// One measurement with hard-constraint feedback, then normalisation of the free points.
        /// </summary>
        private unsafe void RelaxInteriorNeuro93(double maxLenFix)
        {
            // The feedback is applied whether or not the check passed, with the result telling it
            // which case holds.
            var ctx = NeuroInsertContext93(_path[_pathLength - 2].Up);
            bool good = CheckInsertHardConstraints(maxLenFix, out _, out _, out _, ref ctx);
            ApplyInsertFeedback(good, ref ctx);
        }

        /// <summary>
        /// Updates the segment activations in actS and samples a segment start by Boltzmann weight.
        /// </summary>
        private unsafe int SampleInsertEdgeNeuro93(double T, Random rng, double[] actS)
        {
            // The caller's rng and actS replace the context's fresh ones, so the random sequence
            // and the activations carry over between calls.
            var ctx = NeuroInsertContext93(_path[_pathLength - 2].Up);
            ctx.rng = rng;
            ctx.actS = actS;
            UpdateSegmentActivations(0.0, ref ctx);
            return SampleSegmentBoltzmann(T, ref ctx);
        }

        private unsafe SegmentLengthContext SegmentLengthContext93(double minLenFix)
        {
            // Only a positive radius is passed on.
            double wpRadius = (_envDim > 20 && _envData != null && _envData[20] > 0.0) ? _envData[20] : 0.0;
            return new SegmentLengthContext { Engine = this, minLenFix = minLenFix, wpRadius = wpRadius };
        }

        /// <summary>
        /// First self-crossing (segments i, j), else the first non-tail leg i→i+1 (before Entry)
        /// shorter than minLen (i, i+1).
        /// </summary>
        private unsafe bool Ext93_FindBad2A_SelfCrossingOrShortNonTail(double minLen, out int bad1, out int bad2)
        {
            var c = SegmentLengthContext93(minLen);
            // Crossings take priority over short legs. The leg scan runs i from 2 to length−3, so
            // it includes the leg into Entry but not Entry→Next, and legs within 0.02 m of minLen
            // pass.
            if (FindFirstCrossing(out bad1, out bad2, ref c)) return true;
            for (int i = 2; i < _pathLength - 2; i++)
            {
                double dx = _path[i + 1].East - _path[i].East;
                double dy = _path[i + 1].North - _path[i].North;
                if (Math.Sqrt(dx * dx + dy * dy) < minLen - 0.02)
                {
                    bad1 = i;
                    bad2 = i + 1;
                    return true;
                }
            }
            bad1 = -1;
            bad2 = -1;
            return false;
        }

        /// <summary>
        /// A range reverses the points first..last (removing the crossing); a single interior
        /// point closing a short leg is removed while the path keeps six points.
        /// </summary>
        private unsafe void Ext93_TrimInteriorForward(int first, int last, double minLen)
        {
            var c = SegmentLengthContext93(minLen);
            // first < last marks a crossing span, which is reversed in place.
            if (first < last)
            {
                ReversePathRange(first, last, ref c);
                return;
            }
            // A single point is removed only if it is a free interior point (index 3 up to just
            // before Entry) and the path has more than six points. Later points, including Entry
            // and Next, then shift down one slot.
            if (first < 3 || first >= _pathLength - 2 || _pathLength <= 6) return;
            for (int k = first; k < _pathLength - 1; k++) _path[k] = _path[k + 1];
            _pathLength--;
        }

        private unsafe void Ext93_InsertInteriorOrChord93(int pointIdx, int lineAIdx, int lineBIdx, int refIdx, double minLen)
        {
            var c = SegmentLengthContext93(minLen);
            MoveOffCrossingSegment(pointIdx, lineAIdx, lineBIdx, refIdx, ref c);
        }

        private unsafe void Ext93_CollapseMidChord93(double minLen)
        {
            var c = SegmentLengthContext93(minLen);
            // Delegates the collapse to six points to ReduceToSixPointPath, with a context
            // carrying minLen and the positive waypoint radius.
            ReduceToSixPointPath(ref c);
        }
    }
}
