/*
 * Builds, checks and writes back the "mode 2" takeoff and landing previews for the landing point
 * form. It formats point-count status text, tags generated path points, and assembles preview
 * routes from a plan plus the loaded mission waypoints. It also checks paired point budgets,
 * derives per-attempt seeds, and builds a baseline key from home, profile and waypoints. The field
 * _activeMathMode2Profile serves both as a busy flag and as the profile that the ActiveMode2*
 * accessors read. RunMode2Generation sets that field for the length of a generate call.
 * WritePreparedMode2Preview sets it while it installs a preview's engine and evidence, applies map
 * edits and writes the plan, then restores every saved field in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ElroTec;
using MissionPlanner;
using MissionPlanner.Plugin;
using System.Linq;
using System.Globalization;
using System.Net.Http;
using RotateWaypointsPlugin.NativeSync;
using RotateWaypointsPlugin1;

namespace MissionPlanner.Plugins
{
    public partial class LandingPointGeneratorForm : Form
    {
        /// <summary>
        /// Derives the math point count as the engine path length minus 5, which the message says
        /// are the Home/VTOL/slope/Entry/Next points. The repair count is whatever exceeds the
        /// model's ordinary points. Example: PathLength 17 and ModelPointCount 10 give 12 math
        /// points and 2 repair points. A null engine or null evidence counts as 0.
        /// </summary>
        private static string BuildMode2PointCountStatus(TakeoffLandingMathSection section,
            ElroTecEngine engine, TakeoffLandingParameterizedAdapter.SeedEvidence evidence,
            out int actualUserPoints, out int actualRepairPoints)
        {
            actualUserPoints = evidence == null ? 0 : evidence.ModelPointCount;
            int mathLength = engine == null ? 0 : engine.PathLength;
            // Clamping keeps paths shorter than 5 entries at 0 points instead of a negative count.
            int mathPointCount = Math.Max(0, mathLength - 5);
            actualRepairPoints = Math.Max(0, mathPointCount - actualUserPoints);
            // The label reads "exact" only for ExactUserDistancePointCount; a null section falls
            // back to the "at most" label.
            string budgetMode = section != null && section.PointBudgetMode == TakeoffLandingPointBudgetMode.ExactUserDistancePointCount
                ? "精确" : "最多";
            // Without a section, the required count and configured repair limit echo the measured
            // values, so the message stays self-consistent.
            int required = section == null ? mathPointCount : section.UserDistancePointCount;
            int configuredRepair = section == null ? actualRepairPoints : Math.Max(0, section.RepairPointLimit);
            // The repair limit reported by the result evidence is shown separately from the
            // configured limit in the section.
            int resultRepair = evidence == null ? 0 : Math.Max(0, evidence.RepairPointLimit);
            return string.Format(CultureInfo.InvariantCulture,
                "9.3 数学模型后台只读计算成功。每条路线数学点={0}（{1}要求 {2}），其中模型普通点={3}，额外点={4}/{5}（配置上限 {6}）；UI 距离仅作初值，Home/VTOL/坡度点/Entry/Next 不计入，内部数学路径总点数={7}。",
                mathPointCount, budgetMode, required, actualUserPoints, actualRepairPoints, resultRepair, configuredRepair, mathLength);
        }

        /// <summary>
        /// Maps an engine path index to a point tag. Index 2 is the slope point, the next
        /// ModelPointCount indices are User_1.., and anything after is Repair_1... Example: with 3
        /// model points, index 4 gives User_2 and index 6 gives Repair_1. Without evidence the
        /// caller's fallback index is used instead. Map edits are matched by this exact tag string.
        /// </summary>
        private static string BuildMode2GeneratedPointTag(bool takeoff, int pathIndex,
            TakeoffLandingParameterizedAdapter.SeedEvidence evidence, int fallbackIndex)
        {
            string prefix = takeoff ? "Takeoff_" : "Land_";
            if (evidence == null) return prefix + fallbackIndex.ToString(CultureInfo.InvariantCulture);
            if (pathIndex == 2) return prefix + "Slope";
            int modelIndex = pathIndex - 2;
            int modelCount = Math.Max(0, evidence.ModelPointCount);
            if (modelIndex >= 1 && modelIndex <= modelCount)
                return prefix + "User_" + modelIndex.ToString(CultureInfo.InvariantCulture);
            int repairIndex = (pathIndex - 2) - modelCount;
            // The clamp keeps repair numbering starting at 1 for indices that fall below the model
            // range.
            if (repairIndex < 1) repairIndex = 1;
            return prefix + "Repair_" + repairIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Orders the takeoff preview as Home, then the plan's takeoff points, then the first
        /// mission waypoint. Home is read through Nullable.Value, so it must be set before this is
        /// called.
        /// </summary>
        private void BuildMode2TakeoffPreviewRoute(List<TakeoffLandingMathPreviewPoint> route, PlanResult plan)
        {
            AddMode2PreviewPoint(route, _homeLatDeg.Value, _homeLonDeg.Value, _homeAltMeters.Value, "H", true);
            if (plan.TakeoffPoints != null)
                for (int i = 0; i < plan.TakeoffPoints.Count; i++)
                {
                    GeoPoint p = plan.TakeoffPoints[i];
                    // Points tagged "A" and points with invalid coordinates are skipped. Only a
                    // loiter-turns command marks a loiter. Turns come from Param1, rounded and
                    // clamped to at least 0. The radius is |Param3|, and a negative Param3 means
                    // counter-clockwise. Example: Param3 = -80 gives an 80 m counter-clockwise
                    // loiter.
                    if (!string.Equals(p.Tag, "A", StringComparison.Ordinal) && IsValidLatLng(p.Lat, p.Lng))
                        AddMode2PreviewPoint(route, p.Lat, p.Lng, p.Alt, p.Tag, false,
                            p.HasMissionCommand && p.MissionCommand == MavCmdNavLoiterTurns,
                            p.HasMissionCommand ? Math.Max(0, (int)Math.Round(p.Param1)) : 0,
                            p.HasMissionCommand ? Math.Abs(p.Param3) : 0.0,
                            !p.HasMissionCommand || p.Param3 >= 0.0);
                }
            // Only the first non-home waypoint with valid coordinates is added, as the mission
            // entry; the break stops the scan there.
            for (int i = 0; i < _waypoints.Length; i++)
                if (_waypoints[i].IsHome == 0 && IsValidLatLng(_waypoints[i].Lat, _waypoints[i].Lng))
                {
                    AddMode2PreviewPoint(route, _waypoints[i].Lat, _waypoints[i].Lng, _waypoints[i].Alt, "任务入口", false);
                    break;
                }
        }

        /// <summary>
        /// Builds the landing preview in flight order: the last valid non-home mission waypoint,
        /// found by scanning backwards, and then the plan's landing points. A null landing list
        /// leaves only that mission-end point.
        /// </summary>
        private void BuildMode2LandingPreviewRoute(List<TakeoffLandingMathPreviewPoint> route, PlanResult plan)
        {
            for (int i = _waypoints.Length - 1; i >= 0; i--)
                if (_waypoints[i].IsHome == 0 && IsValidLatLng(_waypoints[i].Lat, _waypoints[i].Lng))
                {
                    AddMode2PreviewPoint(route, _waypoints[i].Lat, _waypoints[i].Lng, _waypoints[i].Alt, "任务末点", false);
                    break;
                }
            if (plan.LandingPoints == null) return;
            for (int i = 0; i < plan.LandingPoints.Count; i++)
            {
                GeoPoint p = plan.LandingPoints[i];
                if (!IsValidLatLng(p.Lat, p.Lng)) continue;
                // Only the point tagged exactly "Land_Home" is flagged as home in the landing
                // preview.
                bool isHome = string.Equals(p.Tag, "Land_Home", StringComparison.Ordinal);
                AddMode2PreviewPoint(route, p.Lat, p.Lng, p.Alt, p.Tag, isHome);
            }
        }

        /// <summary>
        /// Silently drops the point when the list is null or the coordinates are invalid. A null
        /// label becomes empty, and the loiter defaults describe a plain, clockwise, non-loiter
        /// point.
        /// </summary>
        private static void AddMode2PreviewPoint(List<TakeoffLandingMathPreviewPoint> route,
            double lat, double lng, double alt, string label, bool isHome,
            bool isLoiterCommand = false, int loiterTurns = 0,
            double loiterRadiusMeters = 0.0, bool loiterClockwise = true)
        {
            if (route == null || !IsValidLatLng(lat, lng)) return;
            route.Add(new TakeoffLandingMathPreviewPoint
            {
                Lat = lat,
                Lng = lng,
                Alt = alt,
                Label = label ?? string.Empty,
                IsHome = isHome,
                IsLoiterCommand = isLoiterCommand,
                LoiterTurns = loiterTurns,
                LoiterRadiusMeters = loiterRadiusMeters,
                LoiterClockwise = loiterClockwise
            });
        }

        /// <summary>
        /// Fails when the profile or either section is missing. It then requires one shared N, the
        /// user-distance point count clamped at 0, for both routes before checking each route's
        /// counts. Example: takeoff N=8 with landing N=10 fails before any counts are looked at.
        /// The error comes from the first section that fails.
        /// </summary>
        private static bool ValidateMode2PairedPointCounts(TakeoffLandingMathProfile profile,
            int takeoffUserPoints, int takeoffRepairPoints, int landingUserPoints,
            int landingRepairPoints, out string error)
        {
            error = string.Empty;
            if (profile == null || profile.Takeoff == null || profile.Landing == null)
            {
                error = "缺少成对点数参数。";
                return false;
            }
            int takeoffRequired = Math.Max(0, profile.Takeoff.UserDistancePointCount);
            int landingRequired = Math.Max(0, profile.Landing.UserDistancePointCount);
            if (takeoffRequired != landingRequired)
            {
                error = "模式二的 N 必须同时作用于两条路线：起飞 N 与降落 N 必须相同。";
                return false;
            }
            if (!ValidateMode2SectionPointCount(profile.Takeoff, takeoffUserPoints, takeoffRepairPoints, "起飞", out error)) return false;
            if (!ValidateMode2SectionPointCount(profile.Landing, landingUserPoints, landingRepairPoints, "降落", out error)) return false;
            return true;
        }

        /// <summary>
        /// Exact mode demands exactly N ordinary points and no repair points. Otherwise ordinary
        /// plus repair points must not exceed N, and repair points must not exceed the clamped
        /// repair limit. Example: N=10 with 8 user and 3 repair points fails at 11 &gt; 10, and 7
        /// user, 3 repair with a limit of 2 fails on the limit. The section is dereferenced
        /// directly, so it must be non-null.
        /// </summary>
        private static bool ValidateMode2SectionPointCount(TakeoffLandingMathSection section,
            int actualUserPoints, int actualRepairPoints, string segmentName, out string error)
        {
            error = string.Empty;
            int required = Math.Max(0, section.UserDistancePointCount);
            // Negative counts are clamped only for this sum; the exact-mode comparison below uses
            // the raw values.
            int actualControlled = Math.Max(0, actualUserPoints) + Math.Max(0, actualRepairPoints);
            if (section.PointBudgetMode == TakeoffLandingPointBudgetMode.ExactUserDistancePointCount)
            {
                if (actualUserPoints != required || actualRepairPoints != 0)
                {
                    error = segmentName + "精确点数不成立：要求普通点=" + required.ToString(CultureInfo.InvariantCulture)
                        + "、修复点=0，实际普通点=" + actualUserPoints.ToString(CultureInfo.InvariantCulture)
                        + "、修复点=" + actualRepairPoints.ToString(CultureInfo.InvariantCulture) + "。";
                    return false;
                }
                return true;
            }
            if (actualControlled > required || actualRepairPoints > Math.Max(0, section.RepairPointLimit))
            {
                error = segmentName + "最多点数预算被突破：N=" + required.ToString(CultureInfo.InvariantCulture)
                    + "，实际受控点=" + actualControlled.ToString(CultureInfo.InvariantCulture) + "。";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts from the paired seed for this attempt and XORs in a different constant for each
        /// route, so takeoff and landing diverge for the same base seed. Three xor-shift-multiply
        /// rounds then mix the bits, done in uint inside unchecked so products wrap. A zero result
        /// is replaced by attempt+1 for takeoff or -(attempt+1) for landing, so the result is never
        /// 0 and the two routes still differ.
        /// </summary>
        private static int DeriveMode2RouteAttemptSeed(int baseSeed, int attempt, bool takeoff)
        {
            int derived = DeriveMode2PairedAttemptSeed(baseSeed, attempt) ^ (takeoff ? unchecked((int)0xD1B54A35) : unchecked((int)0x94D049BB));
            derived = unchecked((int)(((uint)derived ^ ((uint)derived >> 16)) * 0x7FEB352D));
            derived = unchecked((int)(((uint)derived ^ ((uint)derived >> 15)) * 0x846CA68B));
            derived = unchecked((int)((uint)derived ^ ((uint)derived >> 16)));
            if (derived != 0) return derived;
            return takeoff ? attempt + 1 : -(attempt + 1);
        }

        private static int DeriveMode2PairedAttemptSeed(int baseSeed, int attempt)
        {
            // Multiplication binds tighter than XOR, so this is base ^ (constant * (attempt+1)). A
            // zero base is treated as 1 so a zero base seed still varies by attempt.
            int x = (baseSeed == 0 ? 1 : baseSeed) ^ unchecked((int)0x9E3779B9) * (attempt + 1);
            x = unchecked((int)(((uint)x ^ ((uint)x >> 16)) * 0x7FEB352D));
            x = unchecked((int)(((uint)x ^ ((uint)x >> 15)) * 0x846CA68B));
            x = unchecked((int)((uint)x ^ ((uint)x >> 16)));
            // A zero result is replaced by attempt+1, so callers never receive 0.
            return x == 0 ? attempt + 1 : x;
        }

        /// <summary>
        /// Mixes two 4-byte slices of a fresh GUID with tick-count bits. Zero is mapped to 1
        /// because callers such as ActiveMode2VariationSeed treat 0 as "no seed set".
        /// </summary>
        private static int CreateFallbackMode2CalculationSeed()
        {
            Guid guid = Guid.NewGuid();
            byte[] bytes = guid.ToByteArray();
            int timeBits = unchecked((int)DateTime.UtcNow.Ticks) ^ Environment.TickCount;
            int seed = BitConverter.ToInt32(bytes, 0) ^ BitConverter.ToInt32(bytes, 8) ^ timeBits;
            return seed == 0 ? 1 : seed;
        }

        /// <summary>
        /// Produces the key that WritePreparedMode2Preview compares ordinally against the key
        /// stored with a preview. When the bridge accepts the problem, its SemanticKey is used.
        /// Otherwise a pipe-delimited text key is built, with missing home values written as NaN.
        /// </summary>
        private string BuildMode2MissionBaselineKey(TakeoffLandingMathProfile profile)
        {
            if (profile != null && _homeLatDeg.HasValue && _homeLonDeg.HasValue
                && _homeAltMeters.HasValue && _waypoints != null && _waypoints.Length > 0
                && MpNativeToQuantumBridge.TryCreateMode2Problem(_homeLatDeg.Value, _homeLonDeg.Value,
                    _homeAltMeters.Value, _nativeHeader.WaypointRadius, ToBridgeWaypoints(_waypoints),
                    profile, out MpNativeToQuantumBridge.Mode2ProblemState93 state, out string bridgeError))
            {
                return state.SemanticKey;
            }
            StringBuilder sb = new StringBuilder(1024);
            Action<double> appendDouble = delegate(double value)
            {
                // The "R" round-trip format makes any change in a double's value change the key;
                // ordinary formatting could round two values to the same text.
                sb.Append(value.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            };
            appendDouble(_homeLatDeg.GetValueOrDefault(double.NaN));
            appendDouble(_homeLonDeg.GetValueOrDefault(double.NaN));
            appendDouble(_homeAltMeters.GetValueOrDefault(double.NaN));
            if (profile == null)
            {
                sb.Append("PROFILE_NULL|");
            }
            else
            {
                appendDouble(profile.TakeoffHeightMeters);
                appendDouble(profile.LandingHeightMeters);
                appendDouble(profile.LandingNearDistanceMeters);
                sb.Append(profile.HasWind ? "W1|" : "W0|");
                appendDouble(profile.WindDirectionDegrees);
                // Null constraints are replaced by default instances, so a null constraint and a
                // default one yield the same key text.
                TakeoffLandingAirspaceConstraint airspace = profile.TakeoffAirspace ?? new TakeoffLandingAirspaceConstraint();
                sb.Append(airspace.Enabled ? "A1|" : "A0|");
                appendDouble(airspace.OutboundBearingDegrees);
                appendDouble(airspace.OutboundDistanceMeters);
                sb.Append(airspace.LoiterTurns.ToString(CultureInfo.InvariantCulture)).Append('|');
                appendDouble(airspace.LoiterRadiusMeters);
                sb.Append(airspace.LoiterClockwise ? "CW|" : "CCW|");
                appendDouble(airspace.ExitBearingDegrees);
                appendDouble(airspace.ExitDistanceMeters);
                TakeoffLandingAvoidancePointConstraint takeoffAvoidance = profile.TakeoffAvoidance ?? new TakeoffLandingAvoidancePointConstraint();
                sb.Append(takeoffAvoidance.Enabled ? "TOAV1|" : "TOAV0|");
                appendDouble(takeoffAvoidance.BearingDegrees);
                appendDouble(takeoffAvoidance.DistanceMeters);
                appendDouble(takeoffAvoidance.AltitudeMeters);
                TakeoffLandingAvoidancePointConstraint landingAvoidance = profile.LandingAvoidance ?? new TakeoffLandingAvoidancePointConstraint();
                sb.Append(landingAvoidance.Enabled ? "LDAV1|" : "LDAV0|");
                appendDouble(landingAvoidance.BearingDegrees);
                appendDouble(landingAvoidance.DistanceMeters);
                appendDouble(landingAvoidance.AltitudeMeters);
            }
            appendDouble(_nativeHeader.WaypointRadius);
            if (_waypoints != null)
            {
                // The waypoint count and each index are included, so added, removed or reordered
                // waypoints change the key even when the remaining values match.
                sb.Append(_waypoints.Length.ToString(CultureInfo.InvariantCulture)).Append('|');
                for (int i = 0; i < _waypoints.Length; i++)
                {
                    NativeWaypointSimple waypoint = _waypoints[i];
                    sb.Append(i.ToString(CultureInfo.InvariantCulture)).Append(':');
                    sb.Append(waypoint.IsHome.ToString(CultureInfo.InvariantCulture)).Append(':');
                    appendDouble(waypoint.Lat);
                    appendDouble(waypoint.Lng);
                    appendDouble(waypoint.Alt);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Copies the result fields into new lists, so the writers can change the clone's lists
        /// without altering the preview's prepared plan. Elements are added as they are, and the
        /// source must be non-null.
        /// </summary>
        private static PlanResult ClonePlanResult(PlanResult source)
        {
            PlanResult clone = new PlanResult
            {
                Success = source.Success,
                FailureCode = source.FailureCode,
                FailureMessage = source.FailureMessage,
                FailureDetail = source.FailureDetail,
                TakeoffPoints = new List<GeoPoint>(),
                LandingPoints = new List<GeoPoint>()
            };
            if (source.TakeoffPoints != null)
                for (int i = 0; i < source.TakeoffPoints.Count; i++)
                    clone.TakeoffPoints.Add(source.TakeoffPoints[i]);
            if (source.LandingPoints != null)
                for (int i = 0; i < source.LandingPoints.Count; i++)
                    clone.LandingPoints.Add(source.LandingPoints[i]);
            return clone;
        }

        /// <summary>
        /// Writes one route of an already computed preview. Generation must not be running, the
        /// profile must validate, and both routes must have succeeded. The mission is then reread,
        /// and the baseline key it gives must equal the key captured with the preview. The current
        /// engines, evidence, profile and configured heights are saved and overwritten for the
        /// write, and all of them are restored in finally. Only _mathMode2Profile and the saved
        /// profile file keep the new values afterwards.
        /// </summary>
        private bool WritePreparedMode2Preview(TakeoffLandingMathPreview preview,
            TakeoffLandingMathProfile profile, bool takeoff)
        {
            if (_activeMathMode2Profile != null)
            {
                MessageBox.Show("当前航线正在处理中，请稍候。", "正在处理", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            string perr = null;
            if (preview == null || profile == null || !profile.TryValidate(out perr))
            {
                MessageBox.Show(perr ?? "当前预览或参数无效。", "指定模式设置有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!preview.IsValid || !preview.RoutesComputed || !preview.TakeoffSucceeded || !preview.LandingSucceeded)
            {
                MessageBox.Show("起飞和降落航线需要同时生成。请重新生成预览。", "成对预览不完整",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // The reread has to happen before the baseline key is built, so that the key reflects
            // the mission as it is now and not the list cached at preview time.
            if (!TryRefreshWaypointsFromFlightPlanner())
            {
                MessageBox.Show("无法重新读取当前 Mission Planner 任务。", "无法写入当前预览",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            string currentBaseline = BuildMode2MissionBaselineKey(profile);
            if (string.IsNullOrEmpty(preview.MissionBaselineKey)
                || !string.Equals(currentBaseline, preview.MissionBaselineKey, StringComparison.Ordinal))
            {
                MessageBox.Show("预览后起点、当前任务或指定模式设置已经变化。\n\n为避免写入旧路线，请重新生成预览。",
                    "任务基线已变化", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            ElroTecEngine oldTakeoffEngine = _engine;
            ElroTecEngine oldLandingEngine = _landingEngine;
            TakeoffLandingMathProfile oldActiveProfile = _activeMathMode2Profile;
            MpNativeToQuantumBridge.Mode2ProblemState93 oldBridgeState = _activeMode2BridgeState;
            TakeoffLandingParameterizedAdapter.SeedEvidence oldTakeoffEvidence = _mode2TakeoffSeedEvidence;
            TakeoffLandingParameterizedAdapter.SeedEvidence oldLandingEvidence = _mode2LandingSeedEvidence;
            double oldConfiguredTakeoff = _configuredTakeoffHeightMeters;
            double oldConfiguredLanding = _configuredLandingHeightMeters;
            double oldConfiguredLandingNear = _configuredLandingNearDistanceMeters;
            // The persisted profile is updated before the try block and is not restored in
            // finally, so it keeps the written settings even if the write fails.
            _mathMode2Profile = profile.Clone();
            try { TakeoffLandingMathProfileStore.Save(_mathMode2Profile); }
            catch { /* 文件保存失败不得阻断写入 */ }
            bool written = false;
            try
            {
                // Setting the active profile both marks the form busy and lets the ActiveMode2*
                // accessors return the profile's values during the write. Clearing the bridge
                // state makes them read the profile rather than a stale bridge.
                _activeMathMode2Profile = profile.Clone();
                _activeMode2BridgeState = null;
                _configuredTakeoffHeightMeters = profile.TakeoffHeightMeters;
                _configuredLandingHeightMeters = profile.LandingHeightMeters;
                _configuredLandingNearDistanceMeters = profile.LandingNearDistanceMeters;
                // Map edits are applied first so that the plan and the engine path both carry the
                // moved coordinates before either is installed.
                if (!TryApplyInteractivePreparedPreviewEdits(preview, takeoff, out string editError))
                {
                    MessageBox.Show((editError ?? "当前地图预览调整无法应用，请重新生成预览。"),
                        "无法应用地图调整", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                if (takeoff)
                {
                    if (!preview.TakeoffSucceeded || preview.PreparedTakeoffEngine == null
                        || preview.PreparedTakeoffPlan.TakeoffPoints == null
                        || preview.PreparedTakeoffPlan.TakeoffPoints.Count == 0)
                    {
                        MessageBox.Show("当前预览没有可写入的起飞航线，请重新生成预览。", "无法写入起飞航线",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    _engine = preview.PreparedTakeoffEngine;
                    _mode2TakeoffSeedEvidence = preview.PreparedTakeoffSeedEvidence;
                    // Earlier generated rows for this route are removed and the waypoints are
                    // reread before the plan is applied; either failure aborts with the saved
                    // state restored.
                    if (!RemovePreviouslyGeneratedRows("AUTO_TAKEOFF")) return false;
                    if (!TryRefreshWaypointsFromFlightPlanner()) return false;
                    // Writing a clone leaves the preview's prepared plan unchanged, which is why
                    // the other route can still be written without regenerating.
                    PlanResult cloned = ClonePlanResult(preview.PreparedTakeoffPlan);
                    written = ApplyPlanToFlightPlanner(cloned);
                }
                else
                {
                    if (!preview.LandingSucceeded || preview.PreparedLandingEngine == null
                        || preview.PreparedLandingPlan.LandingPoints == null
                        || preview.PreparedLandingPlan.LandingPoints.Count == 0)
                    {
                        MessageBox.Show("当前预览没有可写入的降落航线，请重新生成预览。", "无法写入降落航线",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    _landingEngine = preview.PreparedLandingEngine;
                    _mode2LandingSeedEvidence = preview.PreparedLandingSeedEvidence;
                    if (!RemovePreviouslyGeneratedRows("AUTO_LANDING")) return false;
                    if (!TryRefreshWaypointsFromFlightPlanner()) return false;
                    PlanResult cloned = ClonePlanResult(preview.PreparedLandingPlan);
                    written = ApplyLandingPlanToFlightPlanner(cloned);
                }
                // The decision is logged whether or not the write succeeded, along with the
                // calculation id and the number of points written.
                SaBinaryBlackBoxLog.RecordAlgorithmDecision("TakeoffLandingMode2", "PreparedResult.Writeback", written, "calculationId", preview.CalculationId ?? string.Empty, "segment", takeoff ? "takeoff" : "landing", "pointCount", takeoff ? (preview.PreparedTakeoffPlan.TakeoffPoints == null ? 0 : preview.PreparedTakeoffPlan.TakeoffPoints.Count) : (preview.PreparedLandingPlan.LandingPoints == null ? 0 : preview.PreparedLandingPlan.LandingPoints.Count));
                if (written)
                {
                    string verb = takeoff ? "起飞" : "降落";
                    MessageBox.Show("已写入" + verb + "航线。\n\n另一条航线仍可继续直接写入，不需要重新生成。",
                        "写入完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return written;
            }
            finally
            {
                _engine = oldTakeoffEngine;
                _landingEngine = oldLandingEngine;
                _activeMathMode2Profile = oldActiveProfile;
                _activeMode2BridgeState = oldBridgeState;
                _mode2TakeoffSeedEvidence = oldTakeoffEvidence;
                _mode2LandingSeedEvidence = oldLandingEvidence;
                _configuredTakeoffHeightMeters = oldConfiguredTakeoff;
                _configuredLandingHeightMeters = oldConfiguredLanding;
                _configuredLandingNearDistanceMeters = oldConfiguredLandingNear;
            }
        }

        /// <summary>
        /// Pushes coordinates dragged on the map back into the prepared plan and the engine path.
        /// The first pass matches plan points to route points by tag, skipping takeoff "A", and
        /// copies any changed lat/lng. If nothing moved, it returns without touching the engine.
        /// Otherwise the engine must still hold an initialized model and the evidence, because the
        /// engine path entries are rewritten by regenerated tag. A missing preview or empty route
        /// counts as success.
        /// </summary>
        private unsafe bool TryApplyInteractivePreparedPreviewEdits(TakeoffLandingMathPreview preview,
            bool takeoff, out string error)
        {
            error = string.Empty;
            if (preview == null) return true;
            List<TakeoffLandingMathPreviewPoint> route = takeoff ? preview.TakeoffRoute : preview.LandingRoute;
            PlanResult plan = takeoff ? preview.PreparedTakeoffPlan : preview.PreparedLandingPlan;
            List<GeoPoint> targets = takeoff ? plan.TakeoffPoints : plan.LandingPoints;
            if (route == null || targets == null || route.Count == 0 || targets.Count == 0) return true;

            bool changed = false;
            for (int i = 0; i < targets.Count; i++)
            {
                GeoPoint target = targets[i];
                if (takeoff && string.Equals(target.Tag, "A", StringComparison.Ordinal))
                    continue;
                TakeoffLandingMathPreviewPoint edited = FindPreviewPointByLabel(route, target.Tag);
                if (edited == null) continue;
                if (!IsValidLatLng(edited.Lat, edited.Lng))
                {
                    error = "地图预览中存在无效经纬度，请放弃修改或重新生成预览。";
                    return false;
                }
                // Bit patterns are compared so that any change to the double, however small, is
                // detected; a plain == check would miss a sign-of-zero change.
                if (BitConverter.DoubleToInt64Bits(target.Lat) != BitConverter.DoubleToInt64Bits(edited.Lat)
                    || BitConverter.DoubleToInt64Bits(target.Lng) != BitConverter.DoubleToInt64Bits(edited.Lng))
                {
                    changed = true;
                    target.Lat = edited.Lat;
                    target.Lng = edited.Lng;
                    // Stores the updated point back at its index in the plan list.
                    targets[i] = target;
                }
            }
            if (!changed) return true;

            ElroTecEngine engine = takeoff ? preview.PreparedTakeoffEngine : preview.PreparedLandingEngine;
            TakeoffLandingParameterizedAdapter.SeedEvidence evidence = takeoff
                ? preview.PreparedTakeoffSeedEvidence : preview.PreparedLandingSeedEvidence;
            if (engine == null || !engine.IsModelInitialized || evidence == null)
            {
                error = "本次预览的数学状态已经释放，请重新生成预览后再调整地图航点。";
                return false;
            }
            World9.EnuVector* path = engine.GetPathPointer();
            int pathLength = engine.PathLength;
            if (path == null || pathLength < 4)
            {
                error = "本次预览的路径状态不可用，请重新生成预览。";
                return false;
            }
            World9 world = engine.GetWorld();
            World9.GeoCoordinate homeGeo;
            world.GetHomeGeoPtr(&homeGeo);
            // Paths of 6 or more entries leave out their last two entries. Example: PathLength 10
            // walks indices 2..7. Paths of length 4 or 5 are walked up to their full length.
            int actualEnd = pathLength >= 6 ? pathLength - 2 : pathLength;
            if (takeoff)
            {
                // Takeoff tags are rebuilt in flight order, with fallback numbering starting at 2
                // to match the plan's tags when evidence is absent.
                int generatedIndex = 2;
                for (int path3d = 2; path3d < actualEnd; path3d++)
                {
                    string label = BuildMode2GeneratedPointTag(true, path3d, evidence, generatedIndex);
                    TakeoffLandingMathPreviewPoint edited = FindPreviewPointByLabel(route, label);
                    // Only the horizontal position is taken from the map; the current Up value of
                    // the path entry is passed through unchanged.
                    if (edited != null && !TrySetPreparedEnginePoint(world, path, path3d,
                            edited.Lat, edited.Lng, path[path3d].Up, homeGeo.AltitudeMeters, out error))
                        return false;
                    generatedIndex++;
                }
                preview.PreparedTakeoffPlan = plan;
            }
            else
            {
                // Landing walks the path backwards with fallback numbering from 1, because the
                // landing tags count from the far end of the path.
                int generatedIndex = 1;
                for (int path3d = actualEnd - 1; path3d >= 2; path3d--)
                {
                    string label = BuildMode2GeneratedPointTag(false, path3d, evidence, generatedIndex);
                    TakeoffLandingMathPreviewPoint edited = FindPreviewPointByLabel(route, label);
                    if (edited != null && !TrySetPreparedEnginePoint(world, path, path3d,
                            edited.Lat, edited.Lng, path[path3d].Up, homeGeo.AltitudeMeters, out error))
                        return false;
                    generatedIndex++;
                }
                // The VTOL point sits at path index 1, outside the walked range, so it is synced
                // separately by its fixed tag.
                TakeoffLandingMathPreviewPoint vtol = FindPreviewPointByLabel(route, "Land_VTOL");
                if (vtol != null && !TrySetPreparedEnginePoint(world, path, 1,
                        vtol.Lat, vtol.Lng, path[1].Up, homeGeo.AltitudeMeters, out error))
                    return false;
                preview.PreparedLandingPlan = plan;
            }
            SaBinaryBlackBoxLog.RecordAlgorithmDecision("TakeoffLandingMode2", "InteractiveMapPreview.Apply", true,
                "segment", takeoff ? "takeoff" : "landing", "calculationId", preview.CalculationId ?? string.Empty,
                "pointCount", targets.Count);
            return true;
        }

        /// <summary>
        /// Returns the first route point whose label matches ordinally, treating null labels as
        /// empty. A null or empty label returns null, so unlabeled points are never matched.
        /// </summary>
        private static TakeoffLandingMathPreviewPoint FindPreviewPointByLabel(
            IList<TakeoffLandingMathPreviewPoint> route, string label)
        {
            if (route == null || string.IsNullOrEmpty(label)) return null;
            for (int i = 0; i < route.Count; i++)
            {
                TakeoffLandingMathPreviewPoint candidate = route[i];
                if (candidate != null && string.Equals(candidate.Label ?? string.Empty, label, StringComparison.Ordinal))
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Converts a map lat/lng into the engine's ENU frame, using home altitude plus the
        /// relative height as the geodetic altitude, and then forces Up back to the relative value.
        /// Example: home at 100 m and Up 30 give a geodetic altitude of 130, but the stored Up
        /// stays 30. Only a null pointer and a negative index are rejected here, so callers must
        /// keep the index below the path length.
        /// </summary>
        private static unsafe bool TrySetPreparedEnginePoint(World9 world, World9.EnuVector* path,
            int pathIndex, double lat, double lng, double upRelativeMeters,
            double homeAltitudeMeters, out string error)
        {
            error = string.Empty;
            if (path == (void*)0 || pathIndex < 0 || !IsValidLatLng(lat, lng))
            {
                error = "地图预览点坐标无效。";
                return false;
            }
            try
            {
                World9.GeoCoordinate geo = new World9.GeoCoordinate(
                    World9.DegToRad(lat), World9.DegToRad(lng), homeAltitudeMeters + upRelativeMeters);
                World9.EnuVector enu;
                world.GeoToEnu(&geo, &enu);
                enu.Up = upRelativeMeters;
                path[pathIndex] = enu;
                return true;
            }
            catch (Exception ex)
            {
                error = "无法把地图预览点同步到 9.3 路径：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs the existing takeoff or landing generate handler with a clone of the profile
        /// installed as the active profile. Any ActiveMode2* call made during that handler
        /// therefore sees mode-2 values. The persisted copy is saved first, and save failures are
        /// ignored. The finally block clears the active profile, the bridge state and both routes'
        /// seed evidence, so none of it outlives the call.
        /// </summary>
        private void RunMode2Generation(TakeoffLandingMathProfile profile, bool takeoff)
        {
            if (_activeMathMode2Profile != null)
            {
                MessageBox.Show("当前航线正在生成，请稍候。", "正在处理", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string perr = null;
            if (profile == null || !profile.TryValidate(out perr))
            {
                MessageBox.Show(perr ?? "指定模式设置无效。", "指定模式设置有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _mathMode2Profile = profile.Clone();
            try { TakeoffLandingMathProfileStore.Save(_mathMode2Profile); }
            catch { /* 文件保存失败不得阻断本次计算；内存参数仍按用户显式参数执行 */ }
            _activeMathMode2Profile = _mathMode2Profile.Clone();
            _activeMode2BridgeState = null;
            // Only the evidence for the route being generated is cleared before the run.
            if (takeoff) _mode2TakeoffSeedEvidence = null; else _mode2LandingSeedEvidence = null;
            try
            {
                if (takeoff) _btnGenerate_Click(_btnMathMode2, EventArgs.Empty);
                else _btnGenerateLanding_Click(_btnMathMode2, EventArgs.Empty);
            }
            finally
            {
                _activeMathMode2Profile = null;
                _activeMode2BridgeState = null;
                _mode2TakeoffSeedEvidence = null;
                _mode2LandingSeedEvidence = null;
            }
        }

        /// <summary>
        /// Returns null when no mode-2 run is active. A bridge state takes priority and is
        /// converted to the legacy section type; otherwise the active profile's section is used.
        /// </summary>
        private TakeoffLandingMathSection ActiveMode2Section(bool takeoff)
        {
            if (_activeMathMode2Profile == null) return null;
            if (_activeMode2BridgeState != null)
                return _activeMode2BridgeState.GetSection(takeoff
                    ? MpNativeToQuantumBridge.RouteOperation93.Takeoff
                    : MpNativeToQuantumBridge.RouteOperation93.Landing).ToLegacySection();
            return takeoff ? _activeMathMode2Profile.Takeoff : _activeMathMode2Profile.Landing;
        }

        private int ActiveMode2CandidateAttempts(int legacyDefault)
        {
            if (_activeMathMode2Profile == null) return legacyDefault;
            if (_activeMode2BridgeState != null) return _activeMode2BridgeState.Search.CandidateAttemptLimit;
            // Profile values are clamped to 1..32, so 0 becomes 1 and 50 becomes 32; bridge values
            // are returned as they are.
            return Math.Max(1, Math.Min(32, _activeMathMode2Profile.CandidateAttemptLimit));
        }

        private int ActiveMode2HybridCandidateBatchSize(int legacyDefault)
        {
            if (_activeMathMode2Profile == null) return legacyDefault;
            if (_activeMode2BridgeState != null) return _activeMode2BridgeState.Execution.HybridCandidateBatchSize;
            // Profile batch sizes are clamped to 32..4096; bridge values are returned unchanged.
            return Math.Max(32, Math.Min(4096, _activeMathMode2Profile.HybridCandidateBatchSize));
        }

        private bool ActiveMode2HybridGpuEnabled()
        {
            // The bridge state is checked even when no profile is active; without it, GPU use
            // requires an active profile with the flag set.
            if (_activeMode2BridgeState != null) return _activeMode2BridgeState.Execution.EnableHybridGpu;
            return _activeMathMode2Profile != null && _activeMathMode2Profile.EnableHybridGpu;
        }

        private int ActiveMode2VariationSeed(bool takeoff)
        {
            if (_activeMathMode2Profile == null) return 0;
            int seed = _activeMode2BridgeState != null
                ? _activeMode2BridgeState.Search.CalculationSeed
                : _activeMathMode2Profile.CalculationSeed;
            // A zero seed is replaced by a fresh random seed on every call, so an unset seed gives
            // different values each time. The per-route XOR below keeps takeoff and landing seeds
            // apart.
            if (seed == 0) seed = CreateFallbackMode2CalculationSeed();
            return seed ^ (takeoff ? unchecked((int)0x4F1BBCDC) : unchecked((int)0xA53C9E71));
        }

        /// <summary>
        /// Copies each waypoint field for field into the bridge type, keeping the order. A null
        /// source gives an empty array instead of null.
        /// </summary>
        private static MpNativeToQuantumBridge.NativeWaypoint93[] ToBridgeWaypoints(NativeWaypointSimple[] source)
        {
            if (source == null) return new MpNativeToQuantumBridge.NativeWaypoint93[0];
            MpNativeToQuantumBridge.NativeWaypoint93[] result = new MpNativeToQuantumBridge.NativeWaypoint93[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                NativeWaypointSimple waypoint = source[i];
                result[i] = new MpNativeToQuantumBridge.NativeWaypoint93(waypoint.Lat, waypoint.Lng,
                    waypoint.Alt, waypoint.Index, waypoint.IsHome);
            }
            return result;
        }
    }
}
