/*
 * Plans a landing approach from the last usable mission waypoint back to Home and returns it as
 * geographic points. It picks that last task point and a distinct predecessor, works out an
 * approach altitude, and loads the engine's environment vector, obstacle and a six-slot seed path.
 * The six slots are Home, the VTOL switch point, two structural points, the entry and the next
 * point. It then runs the engine's planning, refinement and hard-constraint repair stages until
 * VerifyHardAll passes. Only then does it convert the path to latitude and longitude in reverse
 * order, ending with Land_VTOL and Land_Home. On success the verified engine is handed to
 * _landingEngine and the seed evidence is kept in _mode2LandingSeedEvidence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MissionPlanner.Utilities;
using RotateWaypointsPlugin1;

namespace MissionPlanner.Plugins
{
    public partial class LandingPointGeneratorForm
    {
        /// <summary>
        /// Declared unsafe because it reads and writes the engine's environment, obstacle and path
        /// buffers through raw pointers. Every failure goes through LandingFail93 with the same
        /// result object, so callers always get a PlanResult rather than an exception. The
        /// exception is cancellation, which ThrowIfMode2CalculationCancelled may raise.
        /// TakeoffPoints stays empty here; only LandingPoints is filled. When a mode-two section is
        /// active, the wind argument takes no part in the geometry.
        /// </summary>
        private unsafe PlanResult PlanLandingWorldline(
            double? windDirectionDegOpt,
            MountainUI? mountainOpt,
            double vtolSwitchAltRelMeters = 50.0,
            double vtolLegMeters = 200.0,
            int maxPoints = 64,
            double phiMinHardDeg = HardVertexAngleMinDeg,
            double phiPrefDeg = 125.0)
        {
            // Returns its argument unchanged. It is applied to the latitude and longitude of the
            // Land_VTOL and Land_Home points at write-back.
            double Q(double v) => v;

            // Returns the unsigned angle between two 2D vectors in degrees, or 0 when either is
            // shorter than 1e-9.
            double AngleDeg(double aX, double aY, double bX, double bY)
            {
                double na = Math.Sqrt(aX * aX + aY * aY);
                double nb = Math.Sqrt(bX * bX + bY * bY);
                if (na < 1e-9 || nb < 1e-9) return 0.0;

                // Rounding can push the normalised dot product slightly past ±1, and Math.Acos
                // returns NaN outside that range. The clamp keeps parallel or opposite vectors at
                // exactly 0° or 180°.
                double c = (aX * bX + aY * bY) / (na * nb);
                if (c < -1.0) c = -1.0;
                if (c > 1.0) c = 1.0;
                return Math.Acos(c) * 180.0 / Math.PI;
            }
            // Checked first so a cancelled calculation does no logging or engine allocation; the
            // same check is repeated before each expensive engine stage below.
            ThrowIfMode2CalculationCancelled();

            // Starts as a failure with empty lists, so every early return through LandingFail93
            // hands back a well-formed object. Success is set to true only at the very end, after
            // hard verification.
            var result = new PlanResult
            {
                Success = false,
                TakeoffPoints = new List<GeoPoint>(),
                LandingPoints = new List<GeoPoint>()
            };

            // A non-null section switches the whole method into mode-two behaviour: point budget,
            // slope, approach altitude, extra environment slots, the structural seed and the
            // direct model-owned solve all depend on it.
            var localActiveMode2Section = ActiveMode2Section(false);
            string precheck = "PrecheckNotRun";
            if (localActiveMode2Section != null)
            {
                // With a mode-two section, the adapter decides the point budget starting from the
                // passed value, so the 64 floor below does not apply.
                maxPoints = TakeoffLandingParameterizedAdapter.ComputeMaximumPathPoints(localActiveMode2Section, maxPoints);
            }
            else if (maxPoints < 64)
            {
                // Without a mode-two section, a caller-supplied budget below 64 is raised to 64;
                // larger values pass through unchanged.
                maxPoints = 64;
            }

            // The text log and the black-box record below carry the same inputs. A missing wind
            // direction shows up as "OFF" in both, and a null waypoint array is logged as a count
            // of 0 rather than throwing.
            LandingDiag93("Start",
                string.Format(CultureInfo.InvariantCulture,
                    "wind={0}; landingAlt={1:F2}m; nearDistance={2:F2}m; maxPoints={3}; phiMin={4:F2}; phiPref={5:F2}; waypointCount={6}",
                    windDirectionDegOpt.HasValue
                        ? windDirectionDegOpt.Value.ToString("F3", CultureInfo.InvariantCulture)
                        : "OFF",
                    vtolSwitchAltRelMeters, vtolLegMeters, maxPoints,
                    phiMinHardDeg, phiPrefDeg,
                    _waypoints == null ? 0 : _waypoints.Length));
            SaBinaryBlackBoxLog.RecordAlgorithmStep(
                "TakeoffLanding", "Landing.Plan93.Begin",
                "wind", windDirectionDegOpt.HasValue ? windDirectionDegOpt.Value.ToString("G17", CultureInfo.InvariantCulture) : "OFF",
                "landingAlt", vtolSwitchAltRelMeters,
                "nearDistance", vtolLegMeters,
                "maxPoints", maxPoints,
                "phiMinDeg", phiMinHardDeg,
                "phiPrefDeg", phiPrefDeg,
                "waypointCount", _waypoints == null ? 0 : _waypoints.Length);

            // Both guards return before any engine is created, so the finally block has nothing to
            // release on these paths.
            if (_waypoints == null || _waypoints.Length == 0)
            {
                return LandingFail93(result, "NO_WAYPOINTS",
                    "当前没有可用航点，无法进入 9.3 降落规划。",
                    "_waypoints is null or empty.");
            }

            // All three Home values are needed: latitude and longitude fix the ENU origin, and the
            // altitude is the base that waypoint altitudes are added to.
            if (_homeLatDeg == null || _homeLonDeg == null || _homeAltMeters == null)
            {
                return LandingFail93(result, "NO_HOME",
                    "无法获取 Home 位置，无法建立 9.3 降落坐标系。",
                    "Home Lat/Lng/Alt is missing.");
            }

            // lastIdx and prevIdx stay at -1 until a qualifying waypoint is found; validTaskCount
            // counts every non-home waypoint with a valid position, not only the two used.
            int lastIdx = -1;
            int prevIdx = -1;
            int validTaskCount = 0;


            // A forward scan so lastIdx ends on the highest-index waypoint that is neither Home
            // nor an invalid position. Trailing waypoints without valid coordinates are skipped
            // rather than chosen.
            for (int i = 0; i < _waypoints.Length; i++)
            {
                var wp = _waypoints[i];
                // Any non-zero IsHome marks a home row, which never serves as a task endpoint.
                if (wp.IsHome != 0) continue;
                if (!IsValidLatLng(wp.Lat, wp.Lng)) continue;

                validTaskCount++;
                lastIdx = i;
            }

            if (lastIdx < 0)
            {
                return LandingFail93(result, "NO_VALID_TASK",
                    "任务表里没有可用于降落接入的真实任务点。",
                    "No non-home waypoint with valid Lat/Lng was found.");
            }

            // last supplies both the horizontal target (entry point) and, through its altitude,
            // zTask.
            var last = _waypoints[lastIdx];

            // duplicateLast is set when some earlier valid task point lies at the same place as
            // last by NearSameGeo93. It feeds the logs and the precheck but does not change which
            // points are picked.
            bool duplicateLast = false;
            bool trailingNonGeo = false;

            // Stops at the first match; only whether a duplicate exists matters, not how many.
            for (int i = 0; i < lastIdx; i++)
            {
                var wp = _waypoints[i];
                if (wp.IsHome != 0) continue;
                if (!IsValidLatLng(wp.Lat, wp.Lng)) continue;
                if (NearSameGeo93(wp.Lat, wp.Lng, last.Lat, last.Lng))
                {
                    duplicateLast = true;
                    break;
                }
            }

            // 不能无条件使用 lastIdx - 1。
            // 如果 WP3 是纯“绘图/高度点”或不应参与降落切线的点，
            // 它应该保留报告，但不能参与 PrevReal。
            for (int i = lastIdx - 1; i >= 0; i--)
            {
                var wp = _waypoints[i];
                if (wp.IsHome != 0) continue;
                if (!IsValidLatLng(wp.Lat, wp.Lng)) continue;

                // A fixed 1e-7 degree tolerance on each axis, about a centimetre in latitude. A
                // predecessor inside it would give a zero-length tangent, so the search moves
                // further back instead.
                bool sameAsLast =
                    Math.Abs(wp.Lat - last.Lat) <= 1e-7 &&
                    Math.Abs(wp.Lng - last.Lng) <= 1e-7;

                if (sameAsLast) continue;

                prevIdx = i;
                break;
            }

            if (prevIdx < 0)
            {
                // 严格 assert 模式：找不到真实 prev 只记录诊断，不弹窗、不 CheckBox、不 MessageBox。
                LandingDiag93("TaskTangent",
                    "没有找到不同于末点的真实前驱任务点，继续沿用末点作为退化前驱；该风险不再由 UI 层 fatal 拦截，后续 9.3 测地候选/硬验收决定是否允许输出。");
                // Falling back to lastIdx makes prev equal to last. The tangent from last toward
                // prev then has zero length, and the seed code below switches to the Home-to-last
                // direction in that case.
                prevIdx = lastIdx;
            }
                

            // prev is read only for its position; its altitude appears in the logs but is replaced
            // by zApproach when converted to ENU.
            var prev = _waypoints[prevIdx];

            LandingDiag93("TaskPick",
                string.Format(CultureInfo.InvariantCulture,
                    "validTaskCount={0}; lastIdx={1}; prevIdx={2}; duplicateLast={3}; trailingNonGeo={4}; last=({5:F7},{6:F7},{7:F2}); prev=({8:F7},{9:F7},{10:F2})",
                    validTaskCount, lastIdx, prevIdx,
                    duplicateLast ? "YES" : "NO",
                    trailingNonGeo ? "YES" : "NO",
                    last.Lat, last.Lng, last.Alt,
                    prev.Lat, prev.Lng, prev.Alt));
            SaBinaryBlackBoxLog.RecordAlgorithmStep(
                "TakeoffLanding", "Landing.TaskEndpoints",
                "validTaskCount", validTaskCount,
                "lastIdx", lastIdx,
                "prevIdx", prevIdx,
                "duplicateLast", duplicateLast,
                "lastLat", last.Lat,
                "lastLng", last.Lng,
                "lastAlt", last.Alt,
                "prevLat", prev.Lat,
                "prevLng", prev.Lng,
                "prevAlt", prev.Alt);

            // Task altitude is taken as relative to Home, since it is later added to homeAlt to
            // build absolute geo altitudes.
            double zTask = last.Alt;
            // Without a section the requested percent defaults to 10, but in that case it is only
            // used where a section exists. The non-mode-two slope comes from FixedWingMaxSlope
            // instead.
            double requestedSlopePercent = localActiveMode2Section != null
                ? localActiveMode2Section.MaxSlopePercent
                : 10.0;
            // A fraction (rise over run), not a percent. It becomes the engine's MaxSlope and, in
            // the non-mode-two seed, the divisor that turns approach height into horizontal
            // distance.
            double landingSlopeFraction = localActiveMode2Section != null
                ? ElroTec.ElroTecEngine.ResolveMode2HardSlopeFraction93(requestedSlopePercent)
                : FixedWingMaxSlope;
            // True only when there is a section, a profile, and that profile asks to keep the task
            // altitude; any missing piece means the altitude is computed.
            bool preserveLandingApproachAltitude = localActiveMode2Section != null
                && _activeMathMode2Profile != null
                && _activeMathMode2Profile.PreserveLandingApproachAltitudeOnWriteback;
            // Non-mode-two example with a slope fraction of 0.1: zTask 100, switch altitude 50,
            // leg 200 gives max(max(100, 50), 50 + 0.1*200 + 1 = 71) = 100. With zTask 30 it gives
            // max(50, 20 + 20 + 1 = 41) = 50. The result is never below the switch altitude or the
            // task altitude.
            double zApproach = localActiveMode2Section != null
                ? preserveLandingApproachAltitude
                    ? Math.Max(0.0, zTask)
                    : ElroTec.ElroTecEngine.ComputeMode2LandingApproachAltitude93(
                    zTask, vtolSwitchAltRelMeters, vtolLegMeters, requestedSlopePercent)
                : Math.Max(
                Math.Max(zTask, vtolSwitchAltRelMeters),
                Math.Abs(zTask - vtolSwitchAltRelMeters) + landingSlopeFraction * vtolLegMeters + 1.0);
            if (localActiveMode2Section != null)
            {
                SaBinaryBlackBoxLog.RecordAlgorithmStep(
                    "TakeoffLanding", "Mode2.LandingSlope.ModelContract",
                    "requestedPercent", requestedSlopePercent,
                    "reference", "9.3:P1->P2:max-upper-bound",
                    "preserveTaskAltitude", preserveLandingApproachAltitude,
                    "approachAltitude", zApproach,
                    "uiProjection", "disabled");
            }

            // Absolute Home altitude; every GeoToEnu call below adds zApproach to it, so ENU
            // heights are relative to Home.
            double homeAlt = _homeAltMeters.Value;

            // Kept outside the try so the finally block can dispose it. It is set to null once
            // ownership moves to _landingEngine, so the engine that is kept is not disposed.
            ElroTec.ElroTecEngine enginePtr = null;

            try
            {
                // 9.3 降落没有 _coverageLoopMask，必须显式启用严格任务闭弧。
                // 起点 P1/Entry、终点 P2/Next 仍然没有匹配弧；但 P1 附近的病态
                // 近重叠双环必须被完整局部检测出来。
                enginePtr = new ElroTec.ElroTecEngine(256, 32, 1, 256, 8);

                // The ENU origin is Home at its absolute altitude; angles are converted to radians
                // because the engine's geo types use radians.
                var origin = new ElroTec.World9.GeoCoordinate(
                    ElroTec.World9.DegToRad(_homeLatDeg.Value),
                    ElroTec.World9.DegToRad(_homeLonDeg.Value),
                    homeAlt);

                // PhiMin uses the class constant HardVertexAngleMinDeg, not the phiMinHardDeg
                // argument. The two can differ when a caller passes its own value, and only
                // phiMinHardDeg reaches the seed scoring and the refinement calls.
                var energyParams = new ElroTec.Energy9.Parameters
                {
                    MaxSlope = landingSlopeFraction,
                    PhiMin = HardVertexAngleMinDeg * Math.PI / 180.0,
                    PhiMax = Math.PI,
                    LambdaSlope = 1.0,
                    LambdaAngle = 0.16,
                    LambdaLength = 0.02,
                    LambdaPot = 0.0,
                    LambdaDisc = 0.0,
                    LambdaParity = 0.0,
                    LambdaConstraint = 1.0
                };

                // Fixed tuning values handed to InitializeModel together with the energy
                // parameters; nothing in this method changes them afterwards.
                var quantumParams = new ElroTec.QuantumSystem9.QuantumParams
                {
                    HbarEff = 1.0,
                    KineticCoeff = 0.01,
                    SlopeEnergyThreshold = 0.5,
                    LocalPotentialCoeff = 0.35,
                    MeasurementTemperature = 0.35,
                    MeasurementSharpness = 6.0,
                    MaxCorrectionRepeats = 2
                };

                // Must run before the environment, obstacle and path buffers are touched; the
                // pointers below are fetched only after initialisation.
                enginePtr.InitializeModel(origin, energyParams, quantumParams);

                // Raw pointer into the engine's environment array; every write below is guarded by
                // an envDim check so that shorter vectors are not overrun.
                double* env = enginePtr.GetEnvironmentPointer();
                int envDim = enginePtr.EnvironmentDimension;

                // Zeroing first means every optional slot (wind, mountain, radius, mode-two) reads
                // as disabled unless it is filled in below.
                for (int i = 0; i < envDim; i++) env[i] = 0.0;

                // Slots 0–2 hold Home and slots 3–5 hold the last task point, in radians, with
                // slot 5 set to the approach height rather than the task altitude.
                env[0] = origin.LatitudeRad;
                env[1] = origin.LongitudeRad;
                env[2] = origin.AltitudeMeters;
                env[3] = ElroTec.World9.DegToRad(last.Lat);
                env[4] = ElroTec.World9.DegToRad(last.Lng);
                env[5] = zApproach;

                // 风向缺失不再中断程序。无风只禁用 ENV[6]。
                bool hasWind = windDirectionDegOpt.HasValue;
                // Stays 0 when there is no wind or the vector is too short; it is read only when
                // hasWind is true.
                double windRad = 0.0;
                if (hasWind && envDim >= 8)
                {
                    env[6] = 1.0;
                    // The input is the direction the wind blows from; adding 180° gives the
                    // direction it flows toward. Example: 270 becomes 90, and -200 gives -20 % 360
                    // = -20 (C# keeps the dividend's sign), which the next line lifts to 340.
                    double flowDirDeg = (windDirectionDegOpt.Value + 180.0) % 360.0;
                    if (flowDirDeg < 0.0) flowDirDeg += 360.0;
                    env[7] = ElroTec.World9.DegToRad(flowDirDeg);
                    windRad = env[7];
                }

                // ENV[20] 是 9.3 引擎的硬几何退避装载点。
                // 这里必须使用“二维几何 bug 修正后的降落距离下限”，不能再传旧的 vtolLegMeters。
                // 若 vtolLegMeters=5001m，但 raw WP3 距离只有 7m，
                // 旧版会把 ENV[20] 装成 5001m，然后 P2Disc/ConstraintBetween 的片段曲线
                // 会在最近点取到很高的值，触发“降落约束影响区域对当前路径仍然过大”的假失败。
                double effectiveLandingConstraintRadius = EffectiveLandingConstraintRadius93(
                    _nativeHeader.WaypointRadius,
                    vtolLegMeters);
                // Needs at least 21 slots; with a shorter vector the engine never sees the
                // effective radius, though the seed lengths below still use it.
                if (envDim > 20) env[20] = effectiveLandingConstraintRadius;

                if (localActiveMode2Section != null && envDim > 27)
                {
                    // Mode-two slots: 23 is an enable flag, 24 the switch altitude, 25 the leg
                    // length clamped at zero, and 26 the slope as a fraction (10 percent becomes
                    // 0.1). Slot 27 is set to 2.0. All of these need at least 28 slots.
                    env[23] = 1.0;
                    env[24] = vtolSwitchAltRelMeters;
                    env[25] = Math.Max(0.0, vtolLegMeters);
                    env[26] = localActiveMode2Section.MaxSlopePercent / 100.0;
                    env[27] = 2.0;
                }
                // 状态诊断：如果 rawWpRadius 很小但 effectiveLandingRadius 很大，
                // 说明旧逻辑里“硬几何钩子半径”已经被降落距离撑大。
                LandingDiag93("ConstraintRadius",
                    string.Format(CultureInfo.InvariantCulture,
                        "rawWpRadius={0:F2}m; effectiveLandingRadius={1:F2}m; terminalMinLen={2:F2}m; nearDistance={3:F2}m",
                        _nativeHeader.WaypointRadius,
                        effectiveLandingConstraintRadius,
                        5.0 * effectiveLandingConstraintRadius,
                        vtolLegMeters));

                // Slots 8–11 mark the mountain as present and store its length, width and height;
                // the obstacle sphere below is added only if the engine has obstacle capacity.
                if (mountainOpt.HasValue && envDim >= 12)
                {
                    var mt = mountainOpt.Value;
                    env[8] = 1.0;
                    env[9] = mt.Length;
                    env[10] = mt.Width;
                    env[11] = mt.Height;

                    // When a mountain is given but capacity is zero, this method makes no
                    // SetObstacleCount call at all.
                    if (enginePtr.ObstacleCapacity > 0)
                    {
                        var landGeo = new ElroTec.World9.GeoCoordinate(
                            ElroTec.World9.DegToRad(last.Lat),
                            ElroTec.World9.DegToRad(last.Lng),
                            homeAlt + zApproach);

                        ElroTec.World9 obstacleWorld;
                        obstacleWorld = enginePtr.GetWorld();
                        ElroTec.World9.EnuVector landEnu;
                        obstacleWorld.GeoToEnu(&landGeo, &landEnu);

                        // The sphere is centred halfway between Home and the landing point
                        // horizontally, at half the mountain height.
                        var center =
                            new ElroTec.World9.EnuVector(landEnu.East * 0.5, landEnu.North * 0.5, mt.Height * 0.5);
                        // Example: length 300, width 400, height 100 gives max(0.5*500, 50) = 250
                        // m, so the footprint diagonal usually decides the radius.
                        double radius = Math.Max(
                            0.5 * Math.Sqrt(mt.Length * mt.Length + mt.Width * mt.Width),
                            mt.Height * 0.5);

                        // Only slot 0 of the obstacle buffer is written, matching the count of 1
                        // set right after.
                        enginePtr.GetObstaclePointer()[0] = new ElroTec.ConstraintOperators9.ObstacleSphere(center, radius);
                        enginePtr.SetObstacleCount(1);
                    }
                }
                else
                {
                    // Clears any obstacle count the engine might otherwise keep when no mountain
                    // is requested.
                    enginePtr.SetObstacleCount(0);
                }

                // Both endpoints are converted at homeAlt + zApproach, so the local frame places
                // them at approach height; the seed code uses only their East and North parts.
                var world = enginePtr.GetWorld();
                var lastGeo = new ElroTec.World9.GeoCoordinate(
                    ElroTec.World9.DegToRad(last.Lat),
                    ElroTec.World9.DegToRad(last.Lng),
                    homeAlt + zApproach);
                ElroTec.World9.EnuVector lastEnu;
                world.GeoToEnu(&lastGeo, &lastEnu);

                // prev gets the same altitude as last, so the tangent between them is purely
                // horizontal.
                var prevGeo = new ElroTec.World9.GeoCoordinate(
                    ElroTec.World9.DegToRad(prev.Lat),
                    ElroTec.World9.DegToRad(prev.Lng),
                    homeAlt + zApproach);
                ElroTec.World9.EnuVector prevEnu;
                world.GeoToEnu(&prevGeo, &prevEnu);

                // The pointer is fetched before SetPathLength and fetched again before write-back,
                // after the engine stages have run.
                var pathPtr = enginePtr.GetPathPointer();
                // v1.7.9.34：降落路径必须为 Home/A/P2/P3/Entry/Next 六个结构点预留容量。
                // 若引擎构造或复用时 PathCapacity 小于 6，直接拒绝输出，不能静默裁掉 P2/Entry/Next，
                // 否则参考截图中的结构点会突然消失。
                if (enginePtr.PathCapacity < 6)
                {
                    return LandingFail93(result, "ENGINE_PATH_CAPACITY",
                        "9.3 引擎 path 容量不足，无法放入 Home/A/P2/P3/Entry/Next 基本结构。",
                        "PathCapacity=" + enginePtr.PathCapacity.ToString(CultureInfo.InvariantCulture));
                }
                // Fixes the seed to six slots: 0 Home, 1 VTOL switch point, 2 and 3 structural
                // points, 4 the entry (last task point), 5 the next point (prev). In the mode-two
                // branch this method writes nothing to slots 2 and 3 itself.
                enginePtr.SetPathLength(6);

                // Slot 0 is Home at ground level of the frame, and slot 1 starts straight above
                // Home at the switch altitude. The non-mode-two branch later moves slot 1 out
                // along a bearing.
                pathPtr[0] = new ElroTec.World9.EnuVector(0.0, 0.0, 0.0);
                pathPtr[1] = new ElroTec.World9.EnuVector(0.0, 0.0, vtolSwitchAltRelMeters);

                // Horizontal components are copied out because the seed geometry below works in 2D
                // and reuses them many times.
                double lastEast = lastEnu.East;
                double lastNorth = lastEnu.North;
                double prevEast = prevEnu.East;
                double prevNorth = prevEnu.North;

                // P4 是 ENV[20] 的自然硬基点：它可以是近距离锚点，
                // 但最终 P2=P4+Dn 的 V(P1,P2,P3) 和 Entry/P2/Next 夹角
                // 必须重新由常规 90.25° 下限验收，不再绕开几何角约束。
                pathPtr[4] = new ElroTec.World9.EnuVector(lastEast, lastNorth, zApproach);
                // Slot 5 holds the predecessor, which gives the engine the direction the mission
                // arrives from at the entry point.
                pathPtr[5] = new ElroTec.World9.EnuVector(prevEast, prevNorth, zApproach);

                // entryDistance is the horizontal Home-to-entry range; entryNextDistance is the
                // length of the task tangent, which is 0 when prev fell back to last.
                double entryDistance = Math.Sqrt(lastEast * lastEast + lastNorth * lastNorth);
                double entryNextDistance = Math.Sqrt((prevEast - lastEast) * (prevEast - lastEast) + (prevNorth - lastNorth) * (prevNorth - lastNorth));

                LandingDiag93("Geometry",
                    string.Format(CultureInfo.InvariantCulture,
                        "entryRadius={0:F2}m; entryNextDistance={1:F2}m; approachAlt={2:F2}m; taskAlt={3:F2}m; homeAltAbs={4:F2}m",
                        entryDistance, entryNextDistance, zApproach, zTask, homeAlt));

                if (localActiveMode2Section != null)
                {
                    // 模式二方案 C：无条件忽略 INI/外部火控提供的风向和所有点位坐标。
                    // 只使用 Home/Last Waypoint 生成的 ENU 坐标、高度和模式二参数。
                    double terminalMinLen = effectiveLandingConstraintRadius > 1e-9
                        ? 5.0 * effectiveLandingConstraintRadius
                        : 182.0;
                    // Same derivation as L23 in the other branch: five times the effective radius,
                    // 182 m when the radius is essentially zero, never below 1 m.
                    if (terminalMinLen < 1.0) terminalMinLen = 1.0;

                    // On failure the engine's message is passed on as the detail and the method
                    // returns before any planning stage runs.
                    if (!enginePtr.TryInitializeMode2StructuralSeed93(
                        terminalMinLen,
                        out double mode2StructuralDistance,
                        out string mode2StructuralFailure))
                    {
                        return LandingFail93(result, "MODE2_93_STRUCTURAL_SEED",
                            "9.3 无法建立模式二降落坡度结构。", mode2StructuralFailure);
                    }
                    // Marks that no external precheck ran; this text is carried into the later
                    // verification logs and failure details.
                    precheck = "Mode2OwnedBy9.3; external geometry precheck disabled";
                    LandingDiag93("Mode2StructuralSeed93", string.Format(CultureInfo.InvariantCulture,
                        "requested={0:F6}%; structuralDistance={1:F3}m; minLen={2:F3}m; owner=9.3",
                        localActiveMode2Section.MaxSlopePercent, mode2StructuralDistance, terminalMinLen));
                    LandingDiag93("VtolLeg93", string.Format(CultureInfo.InvariantCulture,
                        "P1=({0:F3},{1:F3},{2:F3}); distanceInput={3:F3}m; owner=9.3",
                        pathPtr[1].East, pathPtr[1].North, pathPtr[1].Up, vtolLegMeters));
                }
                else
                {
                    // v1.7.9.34：旧版只把 15m 的 entry 放到 P4，结果几何角很容易塌成 60.556°，
                    // 工程校验会报 Entry/P2/Next angle。这里改为按常量引擎最大坡度建立下限：
                    // Dreq = H / MaxSlope，L(P2,P3)=sqrt(Dreq^2+minLen^2)。
                    double Dreq = zApproach / Math.Max(1e-9, energyParams.MaxSlope);
                    // Example: zApproach 100 m with MaxSlope 0.1 gives Dreq = 1000 m, the
                    // horizontal run needed to descend that height at the maximum slope. The 1 m
                    // floor keeps later divisions and lengths positive.
                    if (Dreq < 1.0) Dreq = 1.0;

                    // Example: an effective radius of 10 m gives L23 = 50 m; a radius at or below
                    // 1e-9 gives 182 m.
                    double L23 = effectiveLandingConstraintRadius;
                    if (L23 > 1e-9) L23 *= 5.0;
                    else L23 = 182.0;
                    if (L23 < 1.0) L23 = 1.0;

                    LandingDiag93("ConstraintScales",
                        string.Format(CultureInfo.InvariantCulture,
                            "Dreq={0:F2}m; minLen={1:F2}m; waypointRadius={2:F2}m; fixedWingMaxSlope={3:F3}",
                            Dreq, L23, effectiveLandingConstraintRadius, energyParams.MaxSlope));

                    // The angle at the entry point between the direction back to Home and the
                    // direction to the predecessor; with prev equal to last the helper receives a
                    // zero vector.
                    double entryNextAngle = AngleDegLanding93(-lastEast, -lastNorth, prevEast - lastEast, prevNorth - lastNorth);
                    // Business and geometry checks are collected first, so a plan that is
                    // impossible from its inputs fails with a precheck code and not a later engine
                    // verification failure.
                    var landingPrecheck = BuildLandingPrecheck93(
                        validTaskCount, duplicateLast, trailingNonGeo,
                        entryDistance, entryNextDistance, entryNextAngle, zApproach, vtolLegMeters,
                        Dreq, L23, effectiveLandingConstraintRadius, phiMinHardDeg,
                        _homeLatDeg.Value, _homeLonDeg.Value,
                        last.Lat, last.Lng, prev.Lat, prev.Lng);
                    precheck = landingPrecheck.Format();
                    LandingDiag93("Precheck", precheck);
                    // Only a fatal precheck returns here; non-fatal findings are kept in the
                    // precheck text and planning continues.
                    if (TryGetFatalLandingPrecheck93(landingPrecheck, out string precheckCode, out string precheckMessage))
                    {
                        return LandingFail93(result, precheckCode, precheckMessage,
                            precheck + "; 本次未进入最终写回，避免把业务/几何不可行误报成 9.3 硬约束失败。");
                    }

                    // Unit vector from the entry point toward the predecessor. P3 is placed on the
                    // opposite ray, so the path leaves the entry point in the direction the
                    // mission was flying.
                    double bvx = prevEast - lastEast;
                    double bvy = prevNorth - lastNorth;
                    double bLen = Math.Sqrt(bvx * bvx + bvy * bvy);

                    // With no usable tangent, the Home-to-entry direction is used, and if the
                    // entry point is at Home, due East, so the normalisation below never divides
                    // by zero.
                    if (bLen < 1e-9)
                    {
                        bvx = lastEast;
                        bvy = lastNorth;
                        bLen = Math.Sqrt(bvx * bvx + bvy * bvy);
                        if (bLen < 1e-9)
                        {
                            bvx = 1.0;
                            bvy = 0.0;
                            bLen = 1.0;
                        }
                    }
                    bvx /= bLen;
                    bvy /= bLen;

                    // Dside is the Home-to-P3 distance that makes a right triangle with legs Dreq
                    // (Home to P2) and L23 (P2 to P3). Example: 1000 and 50 give about 1001.25 m.
                    double Dside = Math.Sqrt(Dreq * Dreq + L23 * L23);
                    // P3 = last − y·b. Requiring |P3| = Dside gives y² + 2·dPrev·y + qA = 0, where
                    // dPrev = last·(−b) and qA = |last|² − Dside².
                    double dPrev = lastEast * (-bvx) + lastNorth * (-bvy);
                    double qA = lastEast * lastEast + lastNorth * lastNorth - Dside * Dside;
                    // A negative discriminant means the extension ray never reaches the circle of
                    // radius Dside around Home, so no closed-form seed exists and the fallback is
                    // used.
                    double discY = dPrev * dPrev - qA;

                    double bestP2East = 0.0;
                    double bestP2North = 0.0;
                    double bestP3East = 0.0;
                    double bestP3North = 0.0;
                    // Any finite score beats 1e300, so the first admissible candidate is always
                    // recorded.
                    double bestScore = 1e300;
                    bool found = false;

                    double windSin = 0.0;
                    double windCos = 0.0;

                    if (hasWind)
                    {
                        // ENU local frame positive X is East, positive Y is North. Outside Core,
                        // the exposed wind azimuth remains clockwise degrees measured from North.
                        windSin = Math.Sin(windRad);
                        windCos = Math.Cos(windRad);
                        double windLength = Math.Sqrt(windSin * windSin + windCos * windCos);
                        if (windLength < 1e-12)
                        {
                            windSin = 1.0;
                            windCos = 0.0;
                        }
                        else
                        {
                            windSin /= windLength;
                            windCos /= windLength;
                        }
                    }

                    if (discY >= 0.0)
                    {
                        double sy0 = Math.Sqrt(discY);
                        // Example: last (0, 500), prev (0, 1000), Dreq 1000, L23 50. Then dPrev =
                        // −500, qA = −752500 and discY = 1002500, whose root is about 1001.25. So
                        // y01 ≈ 1501.25, putting P3 at (0, −1001.25), and y02 ≈ −501.25.
                        double y01 = -dPrev + sy0;
                        double y02 = -dPrev - sy0;

                        for (int yi = 0; yi < 2; yi++)
                        {
                            double p3Extension = (yi == 0) ? y01 : y02;
                            // A root shorter than L23, including any negative root that would
                            // point back toward prev, is rejected; at most two roots times two
                            // rotations gives at most four candidates.
                            if (p3Extension < L23) continue;

                            double p3East = lastEast + (-bvx) * p3Extension;
                            double p3North = lastNorth + (-bvy) * p3Extension;

                            // (un, vn) is the unit direction from Home to P3.
                            double inv = 1.0 / Dside;
                            double un = p3East * inv;
                            double vn = p3North * inv;

                            // cos φ = Dreq / Dside, so rotating the Home-to-P3 direction by ±φ and
                            // scaling by Dreq puts P2 at the right-angle corner. In the example φ
                            // ≈ 2.86°. The clamp only guards Acos; the ratio never exceeds 1
                            // because Dside ≥ Dreq.
                            double t = Dreq / Dside;
                            if (t > 1.0) t = 1.0;
                            if (t < -1.0) t = -1.0;

                            double phi = Math.Acos(t);

                            for (int bi = 0; bi < 2; bi++)
                            {
                                // The two signs give the two mirror-image corners on either side
                                // of the Home-to-P3 line; both are scored.
                                double yaw = (bi == 0) ? phi : -phi;

                                double ca = Math.Cos(yaw);
                                double sa = Math.Sin(yaw);

                                // A standard 2D rotation of (un, vn) by yaw, counter-clockwise in
                                // the East/North plane.
                                double p2DirEast = un * ca - vn * sa;
                                double p2DirNorth = un * sa + vn * ca;

                                double p2East = Dreq * p2DirEast;
                                double p2North = Dreq * p2DirNorth;

                                double p2ToHomeEast = -p2East;
                                double p2ToHomeNorth = -p2North;

                                double p2ToP3East = p3East - p2East;
                                double p2ToP3North = p3North - p2North;

                                // The angle at P2 between Home and P3. The right-triangle
                                // construction puts it close to 90°, so whenever phiMinHardDeg is
                                // above that, every candidate pays a similar penalty here.
                                double newOW = AngleDeg(
                                    p2ToHomeEast,
                                    p2ToHomeNorth,
                                    p2ToP3East, p2ToP3North);

                                // The angle at P3 between P2 and the entry point.
                                double prevOW = AngleDeg(
                                    p2East - p3East,
                                    p2North - p3North,
                                    lastEast - p3East, lastNorth - p3North);

                                // The angle at the entry point between P3 and the predecessor.
                                // With a real tangent P3 lies opposite prev, so this comes out
                                // near 180° and its penalties stay small.
                                double currentOW = AngleDeg(p3East - lastEast, p3North - lastNorth, prevEast - lastEast, prevNorth - lastNorth);
                                double score = 0.0;

                                // Large hard-constraint penalties reject angles below 90.25°.
                                if (!(newOW > phiMinHardDeg))
                                {
                                    // Each hard penalty grows with the square of the shortfall
                                    // below phiMinHardDeg. The entry-point angle has the largest
                                    // weight (90), then P2 (80), then P3 (60).
                                    double hp = phiMinHardDeg - newOW;
                                    if (hp < 0.0) hp = 0.0;
                                    score += 80.0 * hp * hp;
                                }

                                if (!(prevOW > phiMinHardDeg))
                                {
                                    double hp = phiMinHardDeg - prevOW;
                                    if (hp < 0.0) hp = 0.0;
                                    score += 60.0 * hp * hp;
                                }

                                if (!(currentOW > phiMinHardDeg))
                                {
                                    double hp = phiMinHardDeg - currentOW;
                                    if (hp < 0.0) hp = 0.0;
                                    score += 90.0 * hp * hp;
                                }

                                // 最大角 180° 时也继续压扁，与正确引擎的软能量保持一致。
                                score += 0.18 * (HardVertexAngleMaxDeg - newOW) * (HardVertexAngleMaxDeg - newOW);
                                // Soft terms pull all three angles toward HardVertexAngleMaxDeg,
                                // so among candidates that clear the hard minimum, straighter
                                // corners score lower.
                                score += 0.12 * (HardVertexAngleMaxDeg - prevOW) * (HardVertexAngleMaxDeg - prevOW);
                                score += 0.22 * (HardVertexAngleMaxDeg - currentOW) * (HardVertexAngleMaxDeg - currentOW);

                                // windSin and windCos form the unit flow vector (East, North),
                                // because the azimuth is measured clockwise from North.
                                if (hasWind)
                                {
                                    double p2Length = Math.Sqrt(p2East * p2East + p2North * p2North);
                                    if (p2Length > 1e-9)
                                    {
                                        double p2UnitEast = p2East / p2Length;
                                        double p2UnitNorth = p2North / p2Length;

                                        // alignment is the cosine between the Home-to-P2 direction
                                        // and the flow direction. A P2 straight downwind adds 0,
                                        // and one straight upwind adds 35·2² = 140.
                                        double alignment = p2UnitEast * windSin + p2UnitNorth * windCos;
                                        double missWind = 1.0 - alignment;
                                        score += 35.0 * missWind * missWind;
                                    }
                                }

                                // A light preference for the shorter extension root; in the
                                // example the admissible root is 1451.25 m past L23, which adds
                                // about 1053.
                                score += 0.0005 * (p3Extension - L23) * (p3Extension - L23);

                                // Strict less-than keeps the earlier candidate on ties, so yi = 0
                                // and the positive rotation win equal scores.
                                if (score < bestScore)
                                {
                                    bestScore = score;
                                    bestP2East = p2East;
                                    bestP2North = p2North;
                                    bestP3East = p3East;
                                    bestP3North = p3North;
                                    found = true;
                                }
                            }
                        }
                    }

                    // When no root passes, found stays false and slots 2 and 3 are built by the
                    // fallback below, so both slots are always written before planning.
                    if (found)
                    {
                        LandingDiag93("Seed",
                            string.Format(CultureInfo.InvariantCulture,
                                "closed-form seed selected; score={0:F3}; P2=({1:F2},{2:F2}); P3=({3:F2},{4:F2})",
                                bestScore, bestP2East, bestP2North, bestP3East, bestP3North));
                        // bestP2East/bestP2North hold P2 and bestP3East/bestP3North hold P3, both at
                        // the approach altitude.
                        pathPtr[2] = new ElroTec.World9.EnuVector(bestP2East, bestP2North, zApproach);
                        pathPtr[3] = new ElroTec.World9.EnuVector(bestP3East, bestP3North, zApproach);
                    }
                    else
                    {
                        // 解析种子失败时退回保守几何。若 prev-last 是短距离，也至少用 Dreq 和 minLen 构造 P3，
                        // 不让页面报降落距离过短。
                        LandingDiag93("SeedFallback",
                            string.Format(CultureInfo.InvariantCulture,
                                "closed-form seed failed; using legacy fallback. disc={0:F3}; Dreq={1:F2}; minLen={2:F2}; entryRadius={3:F2}; entryNextDistance={4:F2}",
                                discY, Dreq, L23, entryDistance, entryNextDistance));

                        // The fallback puts P2 at distance Dreq along the Home-to-entry direction.
                        // For an entry point within 1e-6 m of Home it uses due East.
                        double lastDirEast = lastEast;
                        double lastDirNorth = lastNorth;
                        double lastLength = Math.Sqrt(lastDirEast * lastDirEast + lastDirNorth * lastDirNorth);
                        if (lastLength < 1e-6) { lastDirEast = 1.0; lastDirNorth = 0.0; lastLength = 1.0; }
                        lastDirEast /= lastLength;
                        lastDirNorth /= lastLength;

                        double p2x = Dreq * lastDirEast;
                        double p2y = Dreq * lastDirNorth;

                        // (−North, East) is the direction rotated 90° counter-clockwise, so P3
                        // sits L23 to the left of the Home-to-P2 line, again making a right angle
                        // at P2.
                        double outX0 = -lastDirNorth;
                        double outY0 = lastDirEast;

                        pathPtr[2] = new ElroTec.World9.EnuVector(p2x, p2y, zApproach);
                        pathPtr[3] = new ElroTec.World9.EnuVector(
                            p2x + outX0 * L23,
                            p2y + outY0 * L23,
                            zApproach);
                    }

                    // The bearing for slot 1 is measured clockwise from North in degrees: the wind
                    // flow direction when wind is known, otherwise the bearing of P2 from Home.
                    double distanceBearing;
                    if (hasWind)
                    {
                        // Preserve the old geometric wind convention exactly:
                        // directionFromNorth = (wind + 180) % 360.
                        distanceBearing = (windDirectionDegOpt.Value + 180.0) % 360.0;
                        // Same normalisation as the flow direction in environment slot 7, so with
                        // wind the VTOL leg points downwind from Home.
                        if (distanceBearing < 0.0) distanceBearing += 360.0;
                    }
                    else
                    {
                        double seedDirEast = pathPtr[2].East;
                        double seedDirNorth = pathPtr[2].North;
                        double seedDirLength = Math.Sqrt(seedDirEast * seedDirEast + seedDirNorth * seedDirNorth);
                        // P2 can only be at Home if Dreq scaled a zero direction, which the floors
                        // above rule out. The switch to the entry direction is a further guard.
                        if (seedDirLength < 1e-9)
                        {
                            seedDirEast = lastEast;
                            seedDirNorth = lastNorth;
                        }

                        // Atan2(East, North) gives a compass bearing; for example, a P2 at (100,
                        // 0) yields 90°.
                        distanceBearing = Math.Atan2(seedDirEast, seedDirNorth)
                            * 180.0 / Math.PI;
                        if (distanceBearing < 0.0) distanceBearing += 360.0;
                    }

                    // Example: bearing 90° with a 200 m leg puts slot 1 at (200, 0) at the switch
                    // altitude, so the VTOL transition point lies on the leg from Home.
                    double distanceOffsetRad = distanceBearing * Math.PI / 180.0;
                    pathPtr[1] = new ElroTec.World9.EnuVector(
                        Math.Sin(distanceOffsetRad) * vtolLegMeters,
                        Math.Cos(distanceOffsetRad) * vtolLegMeters,
                        vtolSwitchAltRelMeters);

                    LandingDiag93("VtolLeg",
                        string.Format(CultureInfo.InvariantCulture,
                            "bearing={0:F3}deg; distance={1:F2}m; alt={2:F2}m; hasWind={3}",
                            distanceBearing, vtolLegMeters, vtolSwitchAltRelMeters, hasWind ? "YES" : "NO"));
                }

                // Stays null unless TryApplyModelSeed supplies evidence; non-null evidence later
                // selects the direct model-owned solve over the repair cascade.
                TakeoffLandingParameterizedAdapter.SeedEvidence landingVariationSeed = null;
                // The independent route seed is applied only in mode two when the user gave no
                // distance points; it runs before the model seed so that seed starts from it.
                if (localActiveMode2Section != null && localActiveMode2Section.UserDistancePointCount <= 0)
                {
                    if (!TakeoffLandingParameterizedAdapter.TryApplyIndependentRouteSeed(
                        enginePtr, ActiveMode2VariationSeed(false), out string independentSeedDetail))
                    {
                        return LandingFail93(result, "MODE2_ROUTE_SEED", "模式二无法建立本次独立降落路线种子。", independentSeedDetail);
                    }
                }
                // Called even without a mode-two section, with a null section, and any failure
                // aborts the plan before the engine's own planning runs.
                if (!TakeoffLandingParameterizedAdapter.TryApplyModelSeed(
                    enginePtr,
                    localActiveMode2Section,
                    ActiveMode2VariationSeed(false),
                    out landingVariationSeed,
                    out string variationSeedDetail))
                {
                    return LandingFail93(result, "MODE2_DISTANCE_SEED",
                        "模式二无法建立 9.3 数学初始种子。",
                        variationSeedDetail);
                }
                // Stored before planning, so the field holds this attempt's seed evidence even if
                // a later stage fails.
                _mode2LandingSeedEvidence = landingVariationSeed;
                LandingDiag93("EnginePathBeforePlan", LandingPathSnapshot93(enginePtr));

                ThrowIfMode2CalculationCancelled();
                // The extra point budget is derived from the section with 6 as the base, matching
                // the six seed slots.
                enginePtr.PlanApproachFrom2ToEntry(
                    TakeoffLandingParameterizedAdapter.ComputeApproachExtraPointBudget(localActiveMode2Section, 6));
                LandingDiag93("EnginePathAfterPlan", LandingPathSnapshot93(enginePtr));

                ThrowIfMode2CalculationCancelled();
                // Refinement is bounded by maxPoints and the hard and preferred vertex angles; the
                // candidate attempt count defaults to 8 when no section overrides it.
                enginePtr.RefineApproachUpToMaxPoints(
                    maxPoints,
                    phiMinHardDeg,
                    phiPrefDeg,
                    ActiveMode2CandidateAttempts(8),
                    4);
                LandingDiag93("EnginePathAfterRefine", LandingPathSnapshot93(enginePtr));

                // ------------------------------------------------------------
                // v1.7.9.96 降落 9.3 核心求解前移排查：
                // 原逻辑先调用 PlanApproachFrom2ToEntry + RefineApproachUpToMaxPoints
                // 得到一条未经 9.3 父引擎时式主求解/时序证据的中间点链；后续虽然会跑
                // RefineApproachNeuroTempSampled / RepairHardBeforeWrite93，但在错误链诊断里
                // 很容易像“尚未进入降落求解链”。
                //
                // 新顺序：先走 9.3 父引擎 Lagrange/自由能主优化与时序证据；只有对其输出
                // 做真实验收后仍硬不通过，才进入后续局部 Refine/Repair。
                // 这样如果父引擎已经生成可写回路线，合成 refinement 的 right-angle repair
                // 不再抢先改动双环/多环初始链。
                // ------------------------------------------------------------
                ElroTec.ElroTecEngine.HardEvidence93 verifyEvidence4 =
                    default(ElroTec.ElroTecEngine.HardEvidence93);
                bool repairedHard;
                bool verifiedHard;
                // With seed evidence the model-owned solve is the only path: it either verifies or
                // the method returns, and none of the repair passes below run.
                if (landingVariationSeed != null)
                {
                    SaBinaryBlackBoxLog.RecordAlgorithmStep(
                        "TakeoffLanding", "Landing.Mode2DirectSolve.Begin",
                        "maxPoints", maxPoints,
                        "phiMinDeg", phiMinHardDeg,
                        "phiPrefDeg", phiPrefDeg);
                    ThrowIfMode2CalculationCancelled();
                    // The numerical tolerance and the cancellation token are passed in, so
                    // cancellation during the long solve is handled inside it.
                    bool directModelOwnedSolved = TakeoffLandingParameterizedAdapter.TrySolveModelOwnedRoute(
                        enginePtr, localActiveMode2Section, landingVariationSeed, maxPoints,
                        phiMinHardDeg, phiPrefDeg, ActiveMode2CandidateAttempts(8),
                        ActiveMode2HybridCandidateBatchSize(512), ActiveMode2HybridGpuEnabled(),
                        Mode2NumericalToleranceMeters, _mode2CancellationToken,
                        out string modelOwnedDetail);
                    // Verification runs only when the solver reports success; otherwise
                    // verifyEvidence4 stays default and the failure is returned directly.
                    bool modelOwnedVerified = false;
                    if (directModelOwnedSolved) modelOwnedVerified = enginePtr.VerifyHardAll(out verifyEvidence4);
                    repairedHard = modelOwnedVerified;
                    verifiedHard = modelOwnedVerified;
                    SaBinaryBlackBoxLog.RecordAlgorithmDecision(
                        "TakeoffLanding", "Landing.Mode2DirectSolve.Final",
                        modelOwnedVerified, "precheck", precheck, "evidence", HardEvidenceSummary93(verifyEvidence4),
                        "detail", modelOwnedDetail ?? string.Empty);
                    if (!directModelOwnedSolved || !modelOwnedVerified)
                    {
                        return LandingFail93(result, "MODE2_CONSTRAINED_SOLVE",
                            "9.3 数学模型尚未收敛到可写入的降落航线。",
                            modelOwnedDetail);
                    }
                }
                else
                {

                // ------------------------------------------------------------
                // v1.7.9.97 降落最终自接触收口：
                // 9.3 SamplePath 现在带完整线段卷积门限；即点内部自交和相邻
                // 扇形/射线过近也必须在写入点前被退化。若父引擎主求解仍未收敛，
                // 再继续做降落方向局部修复；但绝妙近似 revisit 必须作为公共硬过门先处理，
                // 不能再由降落专属逻辑或渲染重叠提示绕过。
                // ------------------------------------------------------------
                for (int bridgeLoop = 0; bridgeLoop < 2; bridgeLoop++)
                {
                    // At most two rounds: a round that verifies stops the loop, and a failing one
                    // logs the evidence and runs one sampled refinement before checking again.
                    if (enginePtr.VerifyHardAll(out ElroTec.ElroTecEngine.HardEvidence93 loopEvidence))
                    {
                        LandingDiag93("VerifyLoop" + bridgeLoop.ToString(CultureInfo.InvariantCulture),
                            "OK; " + LandingPathSnapshot93(enginePtr));
                        break;
                    }
                    LandingDiag93("VerifyLoop" + bridgeLoop.ToString(CultureInfo.InvariantCulture),
                        HardEvidenceSummary93(loopEvidence) + "; " + LandingPathSnapshot93(enginePtr));
                    enginePtr.RefineApproachNeuroTempSampled(
                        maxPoints,
                        phiMinHardDeg,
                        phiPrefDeg,
                        0.55,
                        0.35,
                        0.25,
                        6,
                        2);
                    LandingDiag93("EnginePathAfterNeuroTemp" + bridgeLoop.ToString(CultureInfo.InvariantCulture), LandingPathSnapshot93(enginePtr));
                }

                SaBinaryBlackBoxLog.RecordAlgorithmStep(
                    "TakeoffLanding", "Landing.RepairHardBeforeWrite93.Round4.Begin",
                    "maxPoints", maxPoints,
                    "phiMinDeg", phiMinHardDeg,
                    "phiPrefDeg", phiPrefDeg);
                // The four-round repair runs even when the loop above already verified, and its
                // result sets repairedHard independently of verification.
                repairedHard = enginePtr.RepairHardBeforeWrite93(maxPoints, phiMinHardDeg, phiPrefDeg, 4);
                LandingDiag93("EnginePathAfterRepair4", LandingPathSnapshot93(enginePtr));
                verifiedHard = enginePtr.VerifyHardAll(out verifyEvidence4);
                LandingDiag93("VerifyAfterRepair4", HardEvidenceSummary93(verifyEvidence4) + "; hardReady=" + (repairedHard ? "YES" : "NO"));
                SaBinaryBlackBoxLog.RecordAlgorithmDecision(
                    "TakeoffLanding", "Landing.VerifyHardAll.AfterRepair4", verifiedHard,
                    "hardReady", repairedHard, "evidence", HardEvidenceSummary93(verifyEvidence4));

                // Either flag failing triggers a stronger pass: self-crossings are removed first,
                // then a shorter two-round repair reapplies the angle constraints.
                if (!repairedHard || !verifiedHard)
                {
                    LandingDiag93("EnginePathBeforeForceNoCross", LandingPathSnapshot93(enginePtr));
                    // Pass 3：先清除绝对开弧端点越界，再做硬角和硬相交收口。
                    // 这可以让 P2/P1/A/点内部越界走仿射帽盖，不污染非法预置。
                    enginePtr.ForceNoSelfCrossingBeforeWrite93(maxPoints, 12);
                    LandingDiag93("EnginePathAfterForceNoCross", LandingPathSnapshot93(enginePtr));
                    repairedHard = enginePtr.RepairHardBeforeWrite93(maxPoints, phiMinHardDeg, phiPrefDeg, 2);
                    LandingDiag93("EnginePathAfterRepair2", LandingPathSnapshot93(enginePtr));
                }

                // Verification is run again because the repair's own flag does not show the
                // engine's final hard-check result.
                verifiedHard = enginePtr.VerifyHardAll(out verifyEvidence4);
                LandingDiag93("VerifyFinal", HardEvidenceSummary93(verifyEvidence4) + "; hardReady=" + (repairedHard ? "YES" : "NO") + "; Precheck={" + precheck + "}" );
                SaBinaryBlackBoxLog.RecordAlgorithmDecision(
                    "TakeoffLanding", "Landing.VerifyHardAll.Final",
                    verifiedHard && repairedHard,
                    "hardReady", repairedHard, "precheck", precheck, "evidence", HardEvidenceSummary93(verifyEvidence4));
                // The geodesic takeover is the last fallback. verifiedHard is reset to false and
                // is set true only when the takeover succeeds and a fresh VerifyHardAll also
                // passes.
                if (!repairedHard || !verifiedHard)
                {
                    bool geodesicTakeoverSucceeded = enginePtr.TryGeodesicTakeoverRepairAndVerify93(
                        maxPoints, phiMinHardDeg, phiPrefDeg,
                        (message, state) => LandingDiag93(message, state),
                        () => LandingPathSnapshot93(enginePtr),
                        evidence => HardEvidenceSummary93(evidence),
                        out verifyEvidence4);
                    repairedHard = geodesicTakeoverSucceeded;
                    verifiedHard = false;
                    if (geodesicTakeoverSucceeded)
                    {
                        verifiedHard = enginePtr.VerifyHardAll(out verifyEvidence4);
                    }
                    LandingDiag93("VerifyFinalAfterGeodesicTakeover", HardEvidenceSummary93(verifyEvidence4) + "; hardReady=" + (repairedHard ? "YES" : "NO") + "; Precheck={" + precheck + "}" );
                }
                } // v1.7.9.96：Core 未收敛后的局部 Refine/Repair 兜底结束。

                // Both branches meet here. Any path that is not repaired and verified is refused,
                // and no unverified point is written into the result.
                if (!repairedHard || !verifiedHard)
                {
                    string failDetail = HardEvidenceSummary93(verifyEvidence4) + "; Precheck={" + precheck + "}; " + LandingPathSnapshot93(enginePtr);
                    // The failure code comes from the last verification evidence and the precheck
                    // text, so callers get the specific hard check that failed.
                    string geodesicFailureCode = GeodesicFailureCodeFromEvidence93(verifyEvidence4, precheck);
                    QuantumModelDebugForm.Current?.LogMessage($"[降落规划] 测地候选空间未找到满足全硬约束的可写回降落航线，拒绝输出：{failDetail}");
                    return LandingFail93(result, geodesicFailureCode,
                        "测地候选空间未找到同时满足 9.3 全部硬约束的降落航线，已拒绝输出未验证路径。",
                        failDetail);
                }

                // ------------------------------------------------------------
                // v1.7.9.79 降落写回：
                // 先把 Entry 之前的路径点倒序写回到 P2，再写 P1(Land_VTOL)，
                // 最后追加真实 Home。
                // ------------------------------------------------------------
                pathPtr = enginePtr.GetPathPointer();
                // Path length after all stages; the engine may have added intermediate points
                // beyond the six seed slots.
                int pathLen = enginePtr.PathLength;
                // With six or more slots the last two (entry and next) are left out of write-back,
                // because they already exist as mission waypoints.
                int bridgeStart = pathLen >= 6 ? (pathLen - 2) : pathLen;
                // row numbers only the points actually written, so a skipped non-finite point
                // leaves no gap in the tags.
                int row = 1;


                // Reverse order runs from the point nearest the entry toward slot 2. Example:
                // pathLen 10 gives bridgeStart 8 and writes slots 7 down to 2, six points. Slots 0
                // and 1 are added separately after the loop.
                for (int i = bridgeStart - 1; i >= 2; i--)
                {
                    var bridgeEnu = pathPtr[i];
                    ElroTec.World9.GeoCoordinate bridgeGeo;
                    // Converts back through the same world frame that produced the ENU points, so
                    // altitudes are interpreted relative to Home.
                    world.EnuToGeo(&bridgeEnu, &bridgeGeo);

                    double bridgeLat = ElroTec.World9.RadToDeg(bridgeGeo.LatitudeRad);
                    double bridgeLng = ElroTec.World9.RadToDeg(bridgeGeo.LongitudeRad);
                    // A point whose conversion yields NaN or infinity is dropped instead of
                    // failing the whole plan.
                    if (double.IsNaN(bridgeLat) || double.IsInfinity(bridgeLat) ||
                        double.IsNaN(bridgeLng) || double.IsInfinity(bridgeLng))
                        continue;

                    // Alt is the ENU Up component, a height relative to Home, not the absolute geo
                    // altitude.
                    result.LandingPoints.Add(new GeoPoint
                    {
                        Lat = bridgeLat,
                        Lng = bridgeLng,
                        Alt = bridgeEnu.Up,
                        Tag = BuildMode2GeneratedPointTag(false, i, landingVariationSeed, row)
                    });
                    row++;
                }

                // pathPtr[1] 是引擎内部中间落地点 P1 / Land_VTOL。
                // P1 必须作为连接线段的中间航点保存；只有 Home 是模式二坡度专用终点。
                {
                    // Slot 1 is written after the bridge points as the Land_VTOL transition; slot
                    // 0 is not written, and Home is added as its own point instead.
                    var p1Pure = pathPtr[1];
                    ElroTec.World9.GeoCoordinate p1Geo;
                    world.EnuToGeo(&p1Pure, &p1Geo);
                    result.LandingPoints.Add(new GeoPoint
                    {
                        Lat = Q(ElroTec.World9.RadToDeg(p1Geo.LatitudeRad)),
                        Lng = Q(ElroTec.World9.RadToDeg(p1Geo.LongitudeRad)),
                        Alt = p1Pure.Up,
                        Tag = "Land_VTOL"
                    });

                    // Home is written at the switch altitude, not ground level, and is the last
                    // landing point.
                    result.LandingPoints.Add(new GeoPoint
                    {
                        Lat = Q(_homeLatDeg.Value),
                        Lng = Q(_homeLonDeg.Value),
                        Alt = vtolSwitchAltRelMeters,
                        Tag = "Land_Home"
                    });

                    // Ownership handover: the verified engine becomes _landingEngine, the local is
                    // cleared so finally does not dispose it, and the engine previously held there
                    // is disposed.
                    var oldLandingEngine = _landingEngine;
                    _landingEngine = enginePtr;
                    enginePtr = null;
                    DisposeEngine(oldLandingEngine);
                    LandingDiag93("Success",
                        string.Format(CultureInfo.InvariantCulture,
                            "landingPoints={0}; pathLen={1}; engineVerified=YES",
                            result.LandingPoints == null ? 0 : result.LandingPoints.Count,
                            pathLen));

                    // Success is set only after all points are written and the engine is stored,
                    // so a result marked successful always carries a verified path.
                    result.Success = true;
                    return result;
                }
            }
            finally
            {
                // Releases the engine on every early return or exception after creation; on the
                // success path enginePtr was set to null before this runs.
                DisposeEngine(enginePtr);
            }
        }
    }

}
