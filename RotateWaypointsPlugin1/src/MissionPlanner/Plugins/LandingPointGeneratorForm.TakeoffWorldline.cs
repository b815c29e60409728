/*
 * Plans a takeoff path from Home up to the first mission waypoint and turns it into geographic
 * takeoff points. The first valid non-Home waypoint becomes P1, and the next one at a different
 * position becomes P2. Home, P1, wind, waypoint radius, slope and an optional obstacle are written
 * into the engine's environment buffer, and a six-slot ENU path is seeded. In Mode 2 the adapter
 * and engine seed and solve the route. Otherwise a closed-form climb geometry seeds the two
 * connecting points, the engine plans and refines, a bounded loop inserts points at short legs or
 * sharp turns, and repair passes must satisfy VerifyHardAll. Only the interior path points are
 * written to TakeoffPoints; each early return leaves Success false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Web.UI;
using System.Security.Cryptography;
using MissionPlanner.Utilities;
using static MissionPlanner.Maps.MapProviders;
using System.Security.Policy;
using MissionPlanner.ArduPilot;
using System.Numerics;
using System.Security.AccessControl;
using MissionPlanner.Maps;
using System.Net.Http; // HttpClient
using Application = System.Windows.Forms.Application;
using System.ComponentModel.Design;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using GMap.NET.WindowsForms;
using GMap.NET;
using System.Windows.Forms.VisualStyles;
using MissionPlanner.Controls;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Web.Script.Serialization;
using ElroTec;
using MissionPlannerMessageBoxResult = System.Windows.Forms.DialogResult;
using static MissionPlanner.Plugins.LandingPointGeneratorForm;
using RotateWaypointsPlugin.NativeSync;


namespace MissionPlanner.Plugins
{
    /// <summary>
    /// 降落/起飞点规划窗口（ILGPU 后端）
    /// </summary>
    public partial class LandingPointGeneratorForm : System.Windows.Forms.Form
    {
/// <summary>
/// Returns a PlanResult whose TakeoffPoints holds a tagged first entry followed by the solved
/// interior points. A null windDirectionDegOpt leaves the wind slots at zero, and a null
/// mountainOpt sets the engine's obstacle count to 0. The method works through raw pointers into
/// engine-owned buffers, so it is unsafe, and the path pointer is read again from the engine after
/// steps that can resize the path.
/// </summary>
private unsafe PlanResult PlanTakeoffWorldline(double? windDirectionDegOpt, MountainUI? mountainOpt)
        {
            // Angle in degrees between two 2D vectors: 0 means same direction and 180 means
            // opposite. A zero-length vector yields 0 instead of NaN. The cosine is clamped
            // because rounding can push it slightly past ±1, where Acos returns NaN. Example:
            // (1,0) and (0,1) give cos 0, which is 90°.
            double AngleDeg(double aX, double aY, double bX, double bY)
            {
                double len1 = Math.Sqrt(aX * aX + aY * aY);
                double len2 = Math.Sqrt(bX * bX + bY * bY);
                if (len1 < 1e-9 || len2 < 1e-9)
                {
                    return 0.0;
                }

                double cos = (aX * bX + aY * bY) / (len1 * len2);
                if (cos < -1.0) cos = -1.0;
                if (cos > 1.0) cos = 1.0;
                return Math.Acos(cos) * 180.0 / Math.PI;
            }

            // Horizontal distance only; Up is ignored, so the purely vertical leg from path[0] to
            // path[1] measures 0.
            double SegLen2D(ElroTec.World9.EnuVector a, ElroTec.World9.EnuVector b)
            {
                double dx = b.East - a.East;
                double dy = b.North - a.North;
                return Math.Sqrt(dx * dx + dy * dy);
            }

            // Turn angle at v between the leg back to prev and the leg on to next. 180 is a
            // straight pass and small values are hairpins. Example: prev (0,0), v (100,0), next
            // (200,0) gives 180; with next at (0,10) the result is about 5.7°.
            double VertexAngleDeg2D(ElroTec.World9.EnuVector prev, ElroTec.World9.EnuVector v, ElroTec.World9.EnuVector next)
            {
                double ax = prev.East - v.East;
                double ay = prev.North - v.North;
                double bx = next.East - v.East;
                double by = next.North - v.North;
                return AngleDeg(ax, ay, bx, by);
            }
// Cancellation is checked before any engine work, and again before each long engine call further
// down.
ThrowIfMode2CalculationCancelled();
            // Success starts false, so every early return below reports failure with empty point
            // lists; only some of those returns also set a FailureCode.
            PlanResult result = new PlanResult
            {
                Success = false,
                TakeoffPoints = new System.Collections.Generic.List<GeoPoint>(),
                LandingPoints = new System.Collections.Generic.List<GeoPoint>()
            };

            // BlackBox:algorithm-step Takeoff.Plan93.Begin -- records entry branch flags
            var mode2CoordinationForBlackBox = ActiveMode2Section(takeoff: true);
            // The wind value is logged with G17 and the invariant culture so it round-trips
            // exactly; "OFF" marks a plan without wind.
            RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmStep(
                "TakeoffLanding", "Takeoff.Plan93.Begin",
                "wind", windDirectionDegOpt.HasValue ? windDirectionDegOpt.Value.ToString("G17", System.Globalization.CultureInfo.InvariantCulture) : "OFF",
                "hasObstacle", mountainOpt.HasValue,
                "homeLatKnown", _homeLatDeg.HasValue,
                "homeLonKnown", _homeLonDeg.HasValue,
                "waypointCount", _waypoints != null ? _waypoints.Length : 0);

            // Without waypoints there is no P1 to climb towards.
            if (_waypoints == null || _waypoints.Length == 0)
            {
                return result;
            }

            // All three Home values are required: latitude and longitude anchor the ENU frame
            // built by InitializeModel, and the altitude becomes the Home height in every geo
            // conversion.
            if (!_homeLatDeg.HasValue || !_homeLonDeg.HasValue || !_homeAltMeters.HasValue)
            {
                return result;
            }

            // 起飞时：绝对坐标为第 1 个非 Home 航点；相对坐标为其后第 1 个 Lat/Lng 与之不同的非 Home 航点
            NativeWaypointSimple? firstAbsolute = null;
            NativeWaypointSimple? firstSlopeRelative = null;
            int firstAbsoluteIndex = -1;

            // First pass: Home entries and invalid coordinates are skipped, and the first survivor
            // becomes P1; its index bounds the second pass.
            for (int i = 0; i < _waypoints.Length; i++)
            {
                NativeWaypointSimple wp = _waypoints[i];
                if (wp.IsHome != 0) continue;
                if (!IsValidLatLng(wp.Lat, wp.Lng))
                {
                    continue;
                }

                firstAbsolute = wp;
                firstAbsoluteIndex = i;
                break;
            }

            if (!firstAbsolute.HasValue)
            {
                return result;
            }

            NativeWaypointSimple abs = firstAbsolute.Value;
            // Second pass, starting after P1: finds the first valid non-Home waypoint that differs
            // from P1 by more than 1e-7 degrees in latitude or longitude (about a centimetre of
            // latitude). This keeps repeated waypoints at P1's spot from producing a zero-length
            // P1→P2 direction.
            for (int i = firstAbsoluteIndex + 1; i < _waypoints.Length; i++)
            {
                NativeWaypointSimple wp = _waypoints[i];
                if (wp.IsHome != 0) continue;
                if (!IsValidLatLng(wp.Lat, wp.Lng)) continue;

                double dLatPrev = Math.Abs(wp.Lat - abs.Lat);
                double dLngPrev = Math.Abs(wp.Lng - abs.Lng);
                if (dLatPrev <= 1e-7 && dLngPrev <= 1e-7)
                {
                    continue;
                }

                firstSlopeRelative = wp;
                break;
            }

            // When no such waypoint exists, P2 falls back to P1 itself; the non-Mode-2 seed then
            // takes its direction from Home→P1 instead.
            NativeWaypointSimple slopeRef = firstSlopeRelative.HasValue ? firstSlopeRelative.Value : abs;

            RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmStep(
                "TakeoffLanding", "Takeoff.TaskEndpoints",
                "firstIndex", firstAbsoluteIndex,
                "firstLat", abs.Lat, "firstLng", abs.Lng, "firstAlt", abs.Alt,
                "secondLat", slopeRef.Lat, "secondLng", slopeRef.Lng, "secondAlt", slopeRef.Alt);

            // P1's Alt is used directly as the ENU Up of task points, while the geo conversions
            // below add it to the Home height, so it is treated as height above Home.
            double flightAltitudeM = abs.Alt;
            double homeHeightM = _homeAltMeters.Value;
            // The configured takeoff height becomes the vertical rise stored at path[1]; a
            // negative value clamps to 0, putting path[1] on Home.
            double takeoffDisperseM = _configuredTakeoffHeightMeters;
            if (takeoffDisperseM < 0.0)
            {
                takeoffDisperseM = 0.0;
            }

            // maxSlopePercent is used only for the log record below. The solver slope comes from
            // ResolveMode2HardSlopeFraction93 or from FixedWingMaxSlope.
            double maxSlopePercent = mode2CoordinationForBlackBox != null
                ? mode2CoordinationForBlackBox.MaxSlopePercent
                : 10.0;
            if (mode2CoordinationForBlackBox != null)
            {
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmStep(
                    "TakeoffLanding",
                    "Mode2.TakeoffSlope.ModelContract",
                    "requestedPercent", maxSlopePercent,
                    "reference", "9.3:P1->P2",
                    "uiProjection", "disabled");
            }

            // 9.3：起飞/降落共用固定维度主柜与数学守恒链；起飞专属输入写入 Home 与首个任务点。
            if (_engine == null)
            {
                // The engine is created once and reused across plans; InitializeModel is still
                // called on every plan with the current Home and parameters.
                _engine = new ElroTecEngine(256, 32, 1, 256, 8);
            }

            // 为本次起飞规划构建 Home 的地理坐标
            var homeGeo = new ElroTec.World9.GeoCoordinate(
                ElroTec.World9.DegToRad(_homeLatDeg.Value),
                ElroTec.World9.DegToRad(_homeLonDeg.Value),
                homeHeightM);

            // 起飞坡度参数（冻结 9.3 契约）：
            // maxSlopePercent 对应 -m（8=0.08, 10=0.10 …），不得整数除 100 得 0。
            ElroTec.Energy9.Parameters p = new ElroTec.Energy9.Parameters
            {
                MaxSlope = mode2CoordinationForBlackBox != null
                    ? ElroTecEngine.ResolveMode2HardSlopeFraction93(mode2CoordinationForBlackBox.MaxSlopePercent)
                    : FixedWingMaxSlope,
                PhiMin = HardVertexAngleMinDeg * (Math.PI / 180.0),
                PhiMax = Math.PI,
                LambdaSlope = 1.0,
                LambdaAngle = 0.1,
                LambdaLength = 0.01,
                LambdaPot = 0.0,
                LambdaDisc = 0.0,
                LambdaParity = 0.0,
                LambdaConstraint = 1.0
            };
            ElroTec.QuantumSystem9.QuantumParams qp = new ElroTec.QuantumSystem9.QuantumParams
            {
                HbarEff = 1.0,
                KineticCoeff = 0.01,
                SlopeEnergyThreshold = 0.5
            };
            // Called before the environment and path pointers are taken, so the buffers below are
            // the ones belonging to this model.
            _engine.InitializeModel(homeGeo, p, qp);

            // 填充 Environment 向量（与当前模型维度一致）：
            // [0..2] lat0,lon0,alt0: Home
            // [3..5] lat1,lon1,alt1: P1 (也作为 P2 参考)
            // [6..7] wind: hasWind, windYaw（rad）
            double* envPtr = _engine.GetEnvironmentPointer();
            int envDim = _engine.EnvironmentDimension;
            // Every slot is cleared first, so wind, obstacle, radius or slope values from an
            // earlier plan do not carry over when this plan leaves them out.
            for (int i = 0; i < envDim; i++)
            {
                envPtr[i] = 0.0;
            }

            envPtr[0] = homeGeo.LatitudeRad;
            envPtr[1] = homeGeo.LongitudeRad;
            envPtr[2] = homeGeo.AltitudeMeters;
            envPtr[3] = ElroTec.World9.DegToRad(abs.Lat);
            envPtr[4] = ElroTec.World9.DegToRad(abs.Lng);
            // Slot 5 holds P1's height above Home, not an absolute altitude.
            envPtr[5] = flightAltitudeM;

            // 风向：若已知风向角，则 hasWind=1，windYaw=用户设定的 9.3 风矢量方向角(rad)（基于正北顺时针角度）
            if (windDirectionDegOpt.HasValue && envDim >= 8)
            {
                envPtr[6] = 1.0;
                envPtr[7] = ElroTec.World9.DegToRad(windDirectionDegOpt.Value);
            }

            // Radius 同步进 Environment (9.3 GPU)
            if (envDim > 20)
            {
                // Written only when the buffer has more than 20 slots; a smaller buffer simply
                // lacks the radius.
                envPtr[20] = _nativeHeader.WaypointRadius;
            }

            // 同步起飞坡度参数（给 GPU 的 LayerEnergy 算子）
            if (mode2CoordinationForBlackBox != null && envDim > 27)
            {
                // Slots 23–27 are filled only in Mode 2 and only when the buffer is large enough.
                // Slot 26 carries the slope as a fraction, for example 8 percent becomes 0.08; the
                // other slots get fixed values.
                envPtr[23] = 1.0;
                envPtr[24] = 0.0;
                envPtr[25] = 0.0;
                envPtr[26] = (mode2CoordinationForBlackBox.MaxSlopePercent / 100.0);
                envPtr[27] = 1.0;
            }

            // 如果外部有山体/障碍物参数，则写入 Environment 供 GPU kernel 读取
            if (mountainOpt.HasValue && envDim >= 12)
            {
                MountainUI m = mountainOpt.Value;
                envPtr[8] = 1.0;      // hasObstacle
                // The raw obstacle dimensions are stored alongside the hasObstacle flag; the
                // engine sphere below is built from the same values.
                envPtr[9] = m.Length;
                envPtr[10] = m.Width;
                envPtr[11] = m.Height;

                // The obstacle sphere is only written when the engine has room for at least one
                // obstacle.
                if (_engine.ObstacleCapacity > 0)
                {
                    ElroTec.World9.EnuVector p1Enu;
                    ElroTec.World9.GeoCoordinate gp1 = new ElroTec.World9.GeoCoordinate(
                        ElroTec.World9.DegToRad(abs.Lat),
                        ElroTec.World9.DegToRad(abs.Lng),
                        homeHeightM + flightAltitudeM);
                    // P1 is converted to ENU; only its horizontal components feed the sphere
                    // centre, and the ENU origin stands for Home, matching path[0] = (0,0,0).
                    _engine.GetWorld().GeoToEnu(&gp1, &p1Enu);

                    // 起飞障碍物中心设定为 Home 与 P1 连线的水平中点，中心高度为高度一半
                    ElroTec.World9.EnuVector center = new ElroTec.World9.EnuVector(
                        p1Enu.East * 0.5,
                        p1Enu.North * 0.5,
                        m.Height * 0.5
                    );

                    // Radius = max(HalfHorizontal, HalfHeight)，兼顾水平覆盖与垂直高度
                    double halfHorizontal = 0.5 * Math.Sqrt(m.Length * m.Length + m.Width * m.Width);
                    double halfHeight = m.Height * 0.5;
                    // Example: Length 300 and Width 400 give a diagonal of 500, so halfHorizontal
                    // is 250; Height 200 gives halfHeight 100; the radius is 250.
                    double radius = Math.Max(halfHorizontal, halfHeight);

                    *_engine.GetObstaclePointer() = new ElroTec.ConstraintOperators9.ObstacleSphere(center, radius);
                    _engine.SetObstacleCount(1);
                }
            }
            else
            {
                // The count is reset to 0 so an obstacle from an earlier plan is not applied to
                // this one.
                _engine.SetObstacleCount(0);
            }

            // 为第一阶段坡度规划，构造候选起飞路线
            ElroTec.World9.EnuVector p1EnuGeo;
            ElroTec.World9.GeoCoordinate gpAbs = new ElroTec.World9.GeoCoordinate(
                ElroTec.World9.DegToRad(abs.Lat),
                ElroTec.World9.DegToRad(abs.Lng),
                homeHeightM + flightAltitudeM);
            // P1 and P2 are converted at the same altitude, so only their East/North components
            // are used; the path's Up values come from flightAltitudeM.
            _engine.GetWorld().GeoToEnu(&gpAbs, &p1EnuGeo);
            double p1x = p1EnuGeo.East;
            double p1y = p1EnuGeo.North;

            ElroTec.World9.EnuVector p2EnuGeo;
            ElroTec.World9.GeoCoordinate gpRel = new ElroTec.World9.GeoCoordinate(
                ElroTec.World9.DegToRad(slopeRef.Lat),
                ElroTec.World9.DegToRad(slopeRef.Lng),
                homeHeightM + flightAltitudeM);
            _engine.GetWorld().GeoToEnu(&gpRel, &p2EnuGeo);
            double p2x = p2EnuGeo.East;
            double p2y = p2EnuGeo.North;

            double waypointRadius = _nativeHeader.WaypointRadius;
            // Minimum task point spacing is five waypoint radii. Example: a radius of 40 gives 200
            // m; a radius of zero or less gives 182 m. The spacing never drops below 1 m.
            double taskPointSpacingM = waypointRadius > 1e-9 ? waypointRadius * 5.0 : 182.0;
            if (taskPointSpacingM < 1.0)
            {
                taskPointSpacingM = 1.0;
            }

            double phiMinHardDeg = HardVertexAngleMinDeg;
            double phiMaxHardDeg = HardVertexAngleMaxDeg;
            double phiPrefDeg = PreferredVertexAngleDeg;

            ElroTec.World9.EnuVector* takeoffPathPtr = _engine.GetPathPointer();
            int takeoffPathCapacity = _engine.PathCapacity;
            // The seed layout needs six slots; a smaller capacity fails without a FailureCode.
            if (takeoffPathCapacity < 6)
            {
                return result;
            }

            // Seed layout: 0 is Home on the ground, 1 is the vertical rise, 2 and 3 are the
            // connecting points, 4 is P1 and 5 is P2. Slots 2 and 3 are written by the non-Mode-2
            // branch below; Mode 2 leaves them to TryInitializeMode2StructuralSeed93.
            _engine.SetPathLength(6);
            takeoffPathPtr[0] = new ElroTec.World9.EnuVector(0.0, 0.0, 0.0);
            takeoffPathPtr[1] = new ElroTec.World9.EnuVector(0.0, 0.0, takeoffDisperseM);
            takeoffPathPtr[4] = new ElroTec.World9.EnuVector(p1x, p1y, flightAltitudeM);
            takeoffPathPtr[5] = new ElroTec.World9.EnuVector(p2x, p2y, flightAltitudeM);

            if (mode2CoordinationForBlackBox != null)
            {
                // In Mode 2 the engine builds the slope structure from the spacing. On failure the
                // engine's detail text is returned with the failure code; on success the
                // structural distance is logged.
                if (!_engine.TryInitializeMode2StructuralSeed93(
                        taskPointSpacingM,
                        out double takeoffStructuralDistanceMeters,
                        out string takeoffStructuralDetail))
                {
                    result.FailureCode = "MODE2_93_STRUCTURAL_SEED";
                    result.FailureMessage = "9.3 无法建立模式二起飞坡度结构。";
                    result.FailureDetail = takeoffStructuralDetail;
                    return result;
                }

                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmStep(
                    "TakeoffLanding",
                    "Mode2.Takeoff.StructuralSeed93",
                    "requestedPercent", mode2CoordinationForBlackBox.MaxSlopePercent,
                    "structuralDistanceMeters", takeoffStructuralDistanceMeters,
                    "owner", "9.3");
            }
            else
            {
                // Guards against a zero slope before dividing. horizontal is the ground distance
                // needed to reach flight altitude at the maximum slope, for example 100 m at 0.10
                // needs 1000 m, and it is kept at least 1 m.
                double maxSlopeRatio = p.MaxSlope > 1e-9 ? p.MaxSlope : FixedWingMaxSlope;
                double horizontal = flightAltitudeM / maxSlopeRatio;
                if (horizontal < 1.0)
                {
                    horizontal = 1.0;
                }

                // Unit direction P1→P2. If P2 coincides with P1, the direction falls back to
                // Home→P1; if P1 also sits on Home, it falls back to due east.
                double dx = p2x - p1x;
                double dy = p2y - p1y;
                double mag = Math.Sqrt(dx * dx + dy * dy);
                if (mag < 1e-9)
                {
                    dx = p1x;
                    dy = p1y;
                    mag = Math.Sqrt(dx * dx + dy * dy);
                    if (mag < 1e-9)
                    {
                        dx = 1.0;
                        dy = 0.0;
                        mag = 1.0;
                    }
                }
                dx /= mag;
                dy /= mag;

                // P2 -> P1 方向向量
                double v3x = -dx;
                // v3 runs from P2 back through P1, so positive t moves behind P1 against the first
                // mission leg.
                double v3y = -dy;

                // r2 is the distance from Home to the P4 candidate: the hypotenuse of a right
                // triangle with legs horizontal and spacing. Example: 1000 and 200 give about
                // 1019.8.
                double r2 = Math.Sqrt(horizontal * horizontal + taskPointSpacingM * taskPointSpacingM);
                double bAns = p1x * v3x + p1y * v3y;
                double cAns = p1x * p1x + p1y * p1y - r2 * r2;
                // Solves |P1 + t·v3| = r2 for t. Since v3 is a unit vector, this becomes t² + 2bt
                // + c = 0 with b = P1·v3 and c = |P1|² − r2², so t = −b ± sqrt(b² − c). A negative
                // discriminant means the backward line never comes r2 from Home, and no candidate
                // exists.
                double discAns = bAns * bAns - cAns;

                bool solvedP3 = false;
                double bestSolvedP3x = 0.0;
                double bestSolvedP3y = 0.0;
                double bestSolvedP4x = 0.0;
                double bestSolvedP4y = 0.0;
                // Despite its name, this holds the best score found so far; a lower score wins.
                double bestSolvedAngle = 1e300;
                if (discAns >= 0.0)
                {
                    double sqrtDisc = Math.Sqrt(discAns);
                    double[] tCandidates = new[]
                    {
                        -bAns + sqrtDisc,
                        -bAns - sqrtDisc
                    };

                    for (int candidateIndex = 0; candidateIndex < 2; candidateIndex++)
                    {
                        double t = tCandidates[candidateIndex];
                        // |Z − P1| equals t, so this rejects P4 candidates closer than one spacing
                        // behind P1.
                        if (t < taskPointSpacingM)
                        {
                            continue;
                        }

                        double selectedZx = p1x + v3x * t;
                        double selectedZy = p1y + v3y * t;
                        double invR2Sol = 1.0 / r2;
                        double n2SelX = selectedZx * invR2Sol;
                        double n2SelY = selectedZy * invR2Sol;
                        // θ is the angle at Home in the right triangle Home–P3–P4. Example: 1000 /
                        // 1019.8 gives θ ≈ 11.3°.
                        double cosTheta = horizontal / r2;

                        if (cosTheta > 1.0) cosTheta = 1.0;
                        if (cosTheta < -1.0) cosTheta = -1.0;
                        double thetaRad = Math.Acos(cosTheta);

                        for (int signIdx = 0; signIdx < 2; signIdx++)
                        {
                            // Rotating the unit Home→Z vector by +θ or −θ and scaling by
                            // horizontal gives two P3 positions. Each lies exactly horizontal from
                            // Home, with a right angle at P3 and a P3→P4 leg exactly one spacing
                            // long.
                            double angle = signIdx == 0 ? thetaRad : -thetaRad;
                            double cosA = Math.Cos(angle);
                            double sinA = Math.Sin(angle);

                            double rotX = n2SelX * cosA - n2SelY * sinA;
                            double rotY = n2SelX * sinA + n2SelY * cosA;

                            double p3x = horizontal * rotX;
                            double p3y = horizontal * rotY;

                            double p4x = selectedZx;
                            double p4y = selectedZy;

                            // a1 is the angle at P3 (90° by construction), a2 the angle at P4
                            // between P3 and P1, and a3 the angle at P1 between P4 and P2. When
                            // P1→P2 has length, P4 lies on its backward extension, so a3 is 180°.
                            double a1 = AngleDeg(-p3x, -p3y, selectedZx - p3x, selectedZy - p3y);
                            double a2 = AngleDeg(p3x - selectedZx, p3y - selectedZy, p1x - selectedZx, p1y - selectedZy);
                            double a3 = AngleDeg(selectedZx - p1x, selectedZy - p1y, p2x - p1x, p2y - p1y);

                            if (IsAngleInRange(a1, phiMinHardDeg) &&
                                IsAngleInRange(a2, phiMinHardDeg) &&
                                IsAngleInRange(a3, phiMinHardDeg))
                            {
                                // The score is the squared gap between a3 and
                                // HardVertexAngleMaxDeg. Up to four candidates (two t values × two
                                // rotation signs) are compared, and on a tie the strict < keeps
                                // the earlier one.
                                double score = (HardVertexAngleMaxDeg - a3) * (HardVertexAngleMaxDeg - a3);
                                if (score < bestSolvedAngle)
                                {
                                    bestSolvedAngle = score;
                                    bestSolvedP3x = p3x;
                                    bestSolvedP3y = p3y;
                                    bestSolvedP4x = p4x;
                                    bestSolvedP4y = p4y;
                                    solvedP3 = true;
                                }
                            }
                        }
                    }
                }

                // Fallback when the discriminant is negative or no candidate passes the angle
                // checks: P3 goes horizontal metres out along Home→P1, or due east if P1 is at
                // Home.
                if (!solvedP3)
                {
                    double u1x = p1x;
                    double u1y = p1y;
                    double auLen = Math.Sqrt(u1x * u1x + u1y * u1y);
                    if (auLen < 1e-6)
                    {
                        u1x = 1.0;
                        u1y = 0.0;
                        auLen = 1.0;
                    }
                    u1x /= auLen;
                    u1y /= auLen;

                    double p3aX = horizontal * u1x;
                    double p3aY = horizontal * u1y;

                    // (tx, ty) is the Home→P1 direction rotated 90° counter-clockwise. P4 is tried
                    // one spacing to either side of P3, and the side nearer P1 is kept; a tie
                    // keeps the counter-clockwise side.
                    double tx = -u1y;
                    double ty = u1x;
                    double p4aX = p3aX + tx * taskPointSpacingM;
                    double p4aY = p3aY + ty * taskPointSpacingM;

                    double p4bX = p3aX - tx * taskPointSpacingM;
                    double p4bY = p3aY - ty * taskPointSpacingM;

                    double d4a = (p4aX - p1x) * (p4aX - p1x) + (p4aY - p1y) * (p4aY - p1y);
                    double d4b = (p4bX - p1x) * (p4bX - p1x) + (p4bY - p1y) * (p4bY - p1y);

                    if (d4a <= d4b)
                    {
                        bestSolvedP4x = p4aX;
                        bestSolvedP4y = p4aY;
                    }
                    else
                    {
                        bestSolvedP4x = p4bX;
                        bestSolvedP4y = p4bY;
                    }

                    bestSolvedP3x = p3aX;
                    bestSolvedP3y = p3aY;
                    QuantumModelDebugForm.Current?.LogMessage("【起飞规划】闭式推导失败：启用 seed 初态（交给 9.3 收敛）。");
                }

                // Both connecting points sit at flight altitude, so the whole climb happens before
                // P3.
                takeoffPathPtr[2] = new ElroTec.World9.EnuVector(bestSolvedP3x, bestSolvedP3y, flightAltitudeM);
                takeoffPathPtr[3] = new ElroTec.World9.EnuVector(bestSolvedP4x, bestSolvedP4y, flightAltitudeM);
            }

            TakeoffLandingParameterizedAdapter.SeedEvidence takeoffSeedEvidence = null;
            // In Mode 2 without user distance points, an independent route seed is applied first.
            // The && short-circuit skips that call whenever either earlier condition is false.
            if (mode2CoordinationForBlackBox != null
                && mode2CoordinationForBlackBox.UserDistancePointCount <= 0
                && !TakeoffLandingParameterizedAdapter.TryApplyIndependentRouteSeed(
                    _engine,
                    ActiveMode2VariationSeed(takeoff: true),
                    out string takeoffRouteSeedDetail))
            {
                result.FailureCode = "MODE2_ROUTE_SEED";
                result.FailureMessage = "模式二无法建立本次独立起飞路线种子。";
                result.FailureDetail = takeoffRouteSeedDetail;
                return result;
            }
            // The model seed is applied in both modes, and mode2CoordinationForBlackBox may be
            // null here. A non-null takeoffSeedEvidence later selects the model-owned direct solve
            // over the repair chain, and the evidence is also kept in a field.
            if (!TakeoffLandingParameterizedAdapter.TryApplyModelSeed(
                    _engine,
                    mode2CoordinationForBlackBox,
                    ActiveMode2VariationSeed(takeoff: true),
                    out takeoffSeedEvidence,
                    out string takeoffSeedDetail))
            {
                result.FailureCode = "MODE2_DISTANCE_SEED";
                result.FailureMessage = "模式二无法建立 9.3 数学初始种子。";
                result.FailureDetail = takeoffSeedDetail;
                return result;
            }
            _mode2TakeoffSeedEvidence = takeoffSeedEvidence;

            // 35 and 6 are the defaults handed to the adapter along with the Mode 2 coordination
            // object.
            int maxPointsHardTakeoff = TakeoffLandingParameterizedAdapter.ComputeMaximumPathPoints(mode2CoordinationForBlackBox, 35);
            int takeoffApproachExtraPoints = TakeoffLandingParameterizedAdapter.ComputeApproachExtraPointBudget(mode2CoordinationForBlackBox, 6);

            if (mode2CoordinationForBlackBox == null)
            {
                ThrowIfMode2CalculationCancelled();
                // Non-Mode-2 only: the engine plans the approach with the extra point budget, then
                // refines it up to the point limit against the hard minimum and preferred angles,
                // with a cancellation check before each call.
                _engine.PlanApproachFrom2ToEntry(takeoffApproachExtraPoints);

                ThrowIfMode2CalculationCancelled();
                _engine.RefineApproachUpToMaxPoints(
                    maxPointsHardTakeoff,
                    phiMinHardDeg,
                    phiPrefDeg,
                    ActiveMode2CandidateAttempts(8),
                    4);
            }
            else
            {
                // In Mode 2 these engine passes are skipped and only the current path length and
                // point limit are logged.
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmStep(
                    "TakeoffLanding", "Mode2.Takeoff.LegacyPreRefine.Skipped",
                    "reason", "9.3 model-owned solver is the sole Mode-2 solve path",
                    "pathLength", _engine.PathLength,
                    "maxPoints", maxPointsHardTakeoff);
            }

            // The preferred angle is clamped into [min + 0.5, max − 0.5]. Example: with min 60 and
            // max 179, a preference of 179 becomes 178.5; if the interval is empty, min + 0.5
            // wins.
            double takeoffPreferredAngleDeg = Math.Max(
                phiMinHardDeg + 0.5,
                Math.Min(phiPrefDeg, phiMaxHardDeg - 0.5));

            // In Mode 2 the total budget is 0, so the loop body never runs. Otherwise there are at
            // most 3 passes and 4 insertions. takeoffExtensionBudget is a separate counter drained
            // by ConsumeReplanExtraBudget, and the loop stops when that call reports it exhausted.
            int takeoffExtensionBudgetTotal = mode2CoordinationForBlackBox != null ? 0 : 4;
            int takeoffMaxExtensionsPerIteration = 3;
            int takeoffExtensionBudget = 6;
            for (int takeoffRepairIteration = 0;
                 takeoffRepairIteration < takeoffMaxExtensionsPerIteration && takeoffExtensionBudgetTotal > 0;
                 takeoffRepairIteration++)
            {
                // The insertion helpers update the pointer and length by ref. Each pass still
                // re-reads both from the engine, so scans run on the engine's current buffer.
                takeoffPathPtr = _engine.GetPathPointer();
                int currentPathLength = _engine.PathLength;
                if (currentPathLength < 6)
                {
                    break;
                }

                bool extended = false;

                int worstSegIndex = -1;
                double worstSegLen = 1e300;
                {
                    // Segments are scanned from slot 1 up to slot len−2, which leaves out the
                    // vertical Home leg and the final P1→P2 leg. With six points this covers 1–2,
                    // 2–3 and 3–4.
                    int lastInteriorForSegScan = currentPathLength >= 6 ? currentPathLength - 2 : currentPathLength - 1;
                    for (int segIdx = 1; segIdx < lastInteriorForSegScan; segIdx++)
                    {
                        double L = SegLen2D(takeoffPathPtr[segIdx], takeoffPathPtr[segIdx + 1]);
                        if (L < worstSegLen)
                        {
                            worstSegLen = L;
                            worstSegIndex = segIdx;
                        }
                    }
                }
                // A leg shorter than the spacing gets a point after its far end, or at its start
                // when IsInsertionIndexValid rejects the far end.
                if (worstSegIndex >= 1 && worstSegLen < taskPointSpacingM - 1e-6)
                {
                    int insertAfter = worstSegIndex + 1;
                    if (!IsInsertionIndexValid(insertAfter, currentPathLength))
                    {
                        insertAfter = worstSegIndex;
                    }
                    if (IsInsertionIndexValid(insertAfter, currentPathLength)
                        && TryExtendPathAt(ref takeoffPathPtr, ref currentPathLength, insertAfter,
                              maxPointsHardTakeoff, taskPointSpacingM, phiMinHardDeg,
                              phiPrefDeg))
                    {
                        // On success the total budget is reduced and continue starts the next
                        // pass, so each pass inserts at most one point.
                        takeoffExtensionBudgetTotal--;
                        extended = true;
                        if (!ConsumeReplanExtraBudget(ref takeoffExtensionBudget))
                        {
                            break;
                        }
                        continue;
                    }
                }

                int worstAngleIndex = -1;
                double worstAngleDeg = 1e300;
                // Scans the turn angle at every vertex from slot 2 to slot len−2 and keeps the
                // sharpest one.
                for (int allIdx = 2; allIdx <= currentPathLength - 2; allIdx++)
                {
                    if (allIdx - 1 >= 1 && allIdx + 1 < currentPathLength)
                    {
                        double a = VertexAngleDeg2D(takeoffPathPtr[allIdx - 1], takeoffPathPtr[allIdx], takeoffPathPtr[allIdx + 1]);
                        if (a < worstAngleDeg)
                        {
                            worstAngleDeg = a;
                            worstAngleIndex = allIdx;
                        }
                    }
                }
                // Only a vertex sharper than the hard minimum triggers an extension attempt at
                // that index.
                if (worstAngleIndex >= 0 && worstAngleDeg < phiMinHardDeg - 1e-6)
                {
                    if (IsInsertionIndexValid(worstAngleIndex, currentPathLength)
                        && TryExtendPathAt(ref takeoffPathPtr, ref currentPathLength, worstAngleIndex,
                              maxPointsHardTakeoff, taskPointSpacingM, phiMinHardDeg,
                              phiPrefDeg))
                    {
                        takeoffExtensionBudgetTotal--;
                        extended = true;
                        if (!ConsumeReplanExtraBudget(ref takeoffExtensionBudget))
                        {
                            break;
                        }
                        continue;
                    }

                    // If the extension fails, the fallback index is clamped into [2, len−3] so
                    // both neighbours exist and the last two points stay untouched. Example: with
                    // len 7, a worst vertex at 5 becomes 4. The insertion also needs room for one
                    // more point.
                    int fallback = worstAngleIndex;
                    if (fallback > currentPathLength - 3) fallback = worstAngleIndex - 1;
                    if (fallback < 2) fallback = 2;
                    if (fallback > currentPathLength - 3) fallback = currentPathLength - 3;
                    if (fallback >= 2 && fallback <= currentPathLength - 3
                        && currentPathLength + 1 <= maxPointsHardTakeoff)
                    {
                        var p0f = takeoffPathPtr[fallback - 1];
                        var v1f = takeoffPathPtr[fallback];
                        var p2f = takeoffPathPtr[fallback + 1];
                        // A point is computed to bring the turn towards the clamped preferred
                        // angle, then inserted just after the fallback vertex.
                        ComputeAngleRepairPoint(p0f, v1f, p2f, takeoffPreferredAngleDeg,
                            out ElroTec.World9.EnuVector pNew, taskPointSpacingM);
                        if (TryInsertPathPoint(ref takeoffPathPtr, ref currentPathLength, fallback + 1, pNew,
                               maxPointsHardTakeoff, taskPointSpacingM, phiMinHardDeg, phiPrefDeg))
                        {
                            takeoffExtensionBudgetTotal--;
                            extended = true;
                            if (!ConsumeReplanExtraBudget(ref takeoffExtensionBudget))
                            {
                                break;
                            }
                            continue;
                        }
                    }
                }

                // A pass that changes nothing ends the loop early.
                if (!extended)
                {
                    break;
                }
            }

            // =================================================================
            // BlackBox:hard-gate Takeoff.PreWrite93.AntiCreep
            // 起飞阶段定位硬门：先以 repairRound 4 修复，失败后再以 repairRound 2 修复，
            // 让 VerifyHardAll 内坡度/转角硬约束作为最终门槛。
            ElroTecEngine.HardEvidence93 takeoffHardEvidence = default(ElroTecEngine.HardEvidence93);
            // The branch is chosen by whether seed evidence exists, not by the Mode 2 flag itself.
            if (takeoffSeedEvidence != null)
            {
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmStep(
                    "TakeoffLanding",
                    "Takeoff.Mode2DirectSolve.Begin",
                    "maxPoints", maxPointsHardTakeoff,
                    "phiMinDeg", phiMinHardDeg,
                    "phiPrefDeg", phiPrefDeg);

                ThrowIfMode2CalculationCancelled();
                bool takeoffConverged = TakeoffLandingParameterizedAdapter.TrySolveModelOwnedRoute(
                    _engine,
                    mode2CoordinationForBlackBox,
                    takeoffSeedEvidence,
                    maxPointsHardTakeoff,
                    phiMinHardDeg,
                    phiPrefDeg,
                    ActiveMode2CandidateAttempts(8),
                    ActiveMode2HybridCandidateBatchSize(512),
                    ActiveMode2HybridGpuEnabled(),
                    toleranceMeters: Mode2NumericalToleranceMeters,
                    cancellationToken: _mode2CancellationToken,
                    out string takeoffModelDetail);
                // VerifyHardAll runs only after convergence; otherwise the logged evidence keeps
                // its default values.
                bool takeoffHardReady = false;
                if (takeoffConverged)
                {
                    takeoffHardReady = _engine.VerifyHardAll(out takeoffHardEvidence);
                }
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmDecision(
                    "TakeoffLanding", "Takeoff.Mode2DirectSolve.Final", takeoffHardReady,
                    "evidence", HardEvidenceSummary93(takeoffHardEvidence),
                    "detail", takeoffModelDetail ?? string.Empty);
                // Checks that every point from slot 3 to the entry (slot len−2) shares the entry's
                // Up within 1e-9. The outcome is only logged and does not block output.
                if (takeoffHardReady && _engine.PathLength >= 6)
                {
                    var takeoffFinalPath = _engine.GetPathPointer();
                    int lastIdx = _engine.PathLength - 2;
                    double taskAltitude = takeoffFinalPath[lastIdx].Up;
                    bool p3ToEntryFlat = true;
                    for (int i = 3; i <= lastIdx; i++)
                    {
                        if (Math.Abs(takeoffFinalPath[i].Up - taskAltitude) > 1e-9)
                        {
                            p3ToEntryFlat = false;
                            break;
                        }
                    }
                    RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmDecision(
                        "TakeoffLanding", "Mode2.Takeoff.AltitudeContract.Final", p3ToEntryFlat,
                        "p2Altitude", takeoffFinalPath[2].Up,
                        "p3Altitude", takeoffFinalPath[3].Up,
                        "taskAltitude", taskAltitude,
                        "contract", "P2=model-owned;P3..Entry=task-altitude",
                        "owner", "9.3-VerifyHardAll");
                }
                // Non-convergence and failed hard verification both return the same code, with the
                // solver's detail text.
                if (!takeoffConverged || !takeoffHardReady)
                {
                    result.FailureCode = "MODE2_CONSTRAINED_SOLVE";
                    result.FailureMessage = "9.3 数学模型尚未收敛到可写入的起飞航线。";
                    result.FailureDetail = takeoffModelDetail;
                    return result;
                }
            }
            else
            {
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmStep(
                    "TakeoffLanding",
                    "Takeoff.RepairHardBeforeWrite93.Round4.Begin",
                    "maxPoints", maxPointsHardTakeoff,
                    "phiMinDeg", phiMinHardDeg,
                    "phiPrefDeg", phiPrefDeg);

            // First repair pass with 4 rounds. If either the repair or the verification fails,
            // self-crossings are removed and 2 further rounds run.
            bool takeoffHardReady = _engine.RepairHardBeforeWrite93(maxPointsHardTakeoff, phiMinHardDeg, phiPrefDeg, maxRounds: 4);
            bool takeoffHardOk = _engine.VerifyHardAll(out takeoffHardEvidence);

            RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmDecision(
                "TakeoffLanding", "Takeoff.VerifyHardAll.AfterRepair4", takeoffHardOk,
                "hardReady", takeoffHardReady,
                "evidence", HardEvidenceSummary93(takeoffHardEvidence));

            if (!takeoffHardReady || !takeoffHardOk)
            {
                _engine.ForceNoSelfCrossingBeforeWrite93(maxPointsHardTakeoff, 12);
                takeoffHardReady = _engine.RepairHardBeforeWrite93(maxPointsHardTakeoff, phiMinHardDeg, phiPrefDeg, maxRounds: 2);
            }

            // Verification runs again whichever path was taken, so the final evidence describes
            // the path that would be written.
            takeoffHardOk = _engine.VerifyHardAll(out takeoffHardEvidence);
            RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmDecision(
                "TakeoffLanding", "Takeoff.VerifyHardAll.Final", takeoffHardOk & takeoffHardReady,
                "hardReady", takeoffHardReady,
                "evidence", HardEvidenceSummary93(takeoffHardEvidence));
            bool writeBlockedTakeoff = !takeoffHardReady || !takeoffHardOk;

            if (writeBlockedTakeoff)
            {
                // This failure is reported only through the debug log message; no FailureCode is
                // set in this branch.
                string takeoffFailMsg = $"[起飞规划] 硬约束终端修复失败，拒绝输出未验证航线：" +
                    $"{takeoffHardEvidence.FailReason}; " +
                    $"MinSegMP={takeoffHardEvidence.MinSegMP:F2}m, " +
                    $"MinAngleMP={takeoffHardEvidence.MinAngleDegMP:F2}°(v={takeoffHardEvidence.MinAngleVtx}), " +
                    $"MaxAngleMP={takeoffHardEvidence.MaxAngleDegMP:F2}°(v={takeoffHardEvidence.MaxAngleVtx}), " +
                    $"DreqErr={takeoffHardEvidence.DreqError:F2}m, Cross={(takeoffHardEvidence.HasCross ? "YES" : "NO")}, " +
                    $"WindLockOk=" + (takeoffHardEvidence.WindLockOk ? "YES" : "NO");
                QuantumModelDebugForm.Current?.LogMessage(takeoffFailMsg);
                result.Success = false;
                return result;
            }
            }

            // The pointer and length are read after all solving, because repair and insertion may
            // have changed the path.
            ElroTec.World9.EnuVector* takeoffSolvePathPtr = _engine.GetPathPointer();
            int takeoffSolvePathLength = _engine.PathLength;
            LogGlobalAngleDiagnostics(takeoffSolvePathPtr, takeoffSolvePathLength, homeGeo, abs, firstSlopeRelative, p);
            ElroTec.World9 takeoffWorld = _engine.GetWorld();
            System.Collections.Generic.List<GeoPoint> takeoffTasks = result.TakeoffPoints;
            // The first output entry carries zero latitude and longitude rather than converted
            // coordinates, with the takeoff height as Alt and tag "A".
            GeoPoint homefence = new GeoPoint
            {
                Lat = 0, Lng = 0, Alt = takeoffDisperseM, Tag = "A",
            };
            takeoffTasks.Add(homefence);

            // Output covers slots 2 through len−3. Home, the vertical rise, the entry and the
            // final point after it are not written.
            int takeoffSolveLastInterior = takeoffSolvePathLength >= 6 ? takeoffSolvePathLength - 2 : takeoffSolvePathLength;
            int takeoffTaskNo = 2;
            for (int i = 2; i < takeoffSolveLastInterior; i++)
            {
                ElroTec.World9.EnuVector sol = takeoffSolvePathPtr[i];
                ElroTec.World9.GeoCoordinate geo;
                // Each ENU point is converted back through the same World9 instance that defined
                // the frame, so coordinates stay tied to this plan's Home.
                takeoffWorld.EnuToGeo(&sol, &geo);

                double obsLat = ElroTec.World9.RadToDeg(geo.LatitudeRad);
                double obsLng = ElroTec.World9.RadToDeg(geo.LongitudeRad);

                // Points with NaN or infinite coordinates are logged and skipped. takeoffTaskNo is
                // not advanced for them, so the next written point reuses that number.
                if (double.IsNaN(obsLat) || double.IsInfinity(obsLat) ||
                    double.IsNaN(obsLng) || double.IsInfinity(obsLng))
                {
                    QuantumModelDebugForm.Current?.LogMessage(
                        $"[输出] Takeoff_{takeoffTaskNo} 坐标无效(NaN/Inf)，已跳过。");
                    continue;
                }

                // Alt is the ENU Up value, which is height above Home as with P1 above. The tag
                // combines the path index, the seed evidence and the running task number.
                takeoffTasks.Add(
                    new GeoPoint
                    {
                        Lat = obsLat,
                        Lng = obsLng,
                        Alt = sol.Up,
                        Tag = BuildMode2GeneratedPointTag(
                            true,
                            i,
                            takeoffSeedEvidence,
                            takeoffTaskNo)
                    });
                takeoffTaskNo += 1;
            }

            // This is reached only after the hard checks pass in whichever branch ran.
            result.Success = true;
            return result;
        }
    }
}
