/*
 * Generates a takeoff or landing route from the form's inputs and writes it into the mission
 * table. It also holds helpers that build the mode-two math bridge state and a route problem from
 * the stored Home and waypoints. Each click handler logs the click, checks settings, removes
 * earlier automatic rows with its tag, re-reads the waypoints and checks Home. It then resolves
 * the wind and collects optional obstacle sizes, calls the planner, logs the suggested points to
 * an open debug form, and applies the plan. The locals outcome and stage record how far a click
 * got, and the finally block logs them on every exit.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace MissionPlanner.Plugins
{
    public partial class LandingPointGeneratorForm
    {
        /// <summary>
        /// Returns true without work when no mode-two profile is active or the state already
        /// exists, so the state is built lazily and kept while non-null. Otherwise it requires all
        /// three Home values, and the result and error come from TryCreateMode2Problem, which
        /// writes _activeMode2BridgeState through its out argument.
        /// </summary>
        private bool TryEnsureActiveMode2BridgeState(out string error)
        {
            error = string.Empty;
            if (_activeMathMode2Profile == null) return true;
            // Cached state is reused as it is. The Home and waypoints used when it was created are
            // not compared with the current ones here.
            if (_activeMode2BridgeState != null) return true;
            if (!_homeLatDeg.HasValue || !_homeLonDeg.HasValue || !_homeAltMeters.HasValue) { error = "模式二数学桥接层无法建立：Home 不完整。"; return false; }
            return MpNativeToQuantumBridge.TryCreateMode2Problem(_homeLatDeg.Value, _homeLonDeg.Value, _homeAltMeters.Value, _nativeHeader.WaypointRadius, ToBridgeWaypoints(_waypoints), _activeMathMode2Profile, out _activeMode2BridgeState, out error);
        }

        /// <summary>
        /// Builds a takeoff or landing route problem on top of the mode-two bridge state. The flag
        /// only selects the RouteOperation93 value. Home, waypoint radius and the converted
        /// waypoint list are passed fresh on each call.
        /// </summary>
        private bool TryCreateActiveMode2RouteProblem(bool takeoff, out MpNativeToQuantumBridge.RouteProblem93 route, out string error)
        {
            // Setting route to null first means every early false return leaves it null.
            route = null;
            if (!TryEnsureActiveMode2BridgeState(out error)) return false;
            if (_activeMode2BridgeState == null) { error = "模式二数学桥接状态为空。"; return false; }
            if (!_homeLatDeg.HasValue || !_homeLonDeg.HasValue || !_homeAltMeters.HasValue) { error = "模式二路线桥接缺少 Home。"; return false; }
            return MpNativeToQuantumBridge.TryCreateRouteProblem(
                _activeMode2BridgeState,
                takeoff ? MpNativeToQuantumBridge.RouteOperation93.Takeoff : MpNativeToQuantumBridge.RouteOperation93.Landing,
                _homeLatDeg.Value,
                _homeLonDeg.Value,
                _homeAltMeters.Value,
                _nativeHeader.WaypointRadius,
                ToBridgeWaypoints(_waypoints),
                out route,
                out error);
        }

        /// <summary>
        /// Copies the five fields of a bridge waypoint into the simple waypoint type field by
        /// field, with no conversion or checks.
        /// </summary>
        private static NativeWaypointSimple FromBridgeWaypoint(MpNativeToQuantumBridge.NativeWaypoint93 source)
        {
            return new NativeWaypointSimple
            {
                Lat = source.Lat,
                Lng = source.Lng,
                Alt = source.Alt,
                Index = source.Index,
                IsHome = source.IsHome
            };
        }

        /// <summary>
        /// Handles the takeoff button. Each failed check shows a warning and returns, so nothing in
        /// the mission table changes until ApplyPlanToFlightPlanner runs at the end.
        /// </summary>
        private void _btnGenerate_Click(object sender, EventArgs e)
        {
            // Logged before any validation. hasWind comes from the mode-two profile when one is
            // active and from the checkbox otherwise. Null controls or waypoints log as false or 0
            // rather than throwing.
            RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLanding", "GenerateTakeoff.Click", RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info,
                "hasWind", _activeMathMode2Profile != null ? _activeMathMode2Profile.HasWind : _chkHasWind != null && _chkHasWind.Checked,
                "hasObstacle", _chkHasMountain != null && _chkHasMountain.Checked,
                "homeLatKnown", _homeLatDeg.HasValue,
                "homeLngKnown", _homeLonDeg.HasValue,
                "waypointCount", _waypoints != null ? _waypoints.Length : 0);
            // These start at values meaning stopped during validation. Every early return keeps
            // them, so the finally block records NotApplied together with the stage reached.
            string outcome = "not-applied";
            string stage = "validation";
            try
            {
                string uiError;
                if (!TryReadBusinessSettings(out uiError))
                {
                    MessageBox.Show(uiError, "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 先把旧的自动起飞行删掉，避免用户多次点击按钮导致堆出重复航线。
                if (!RemovePreviouslyGeneratedRows("AUTO_TAKEOFF"))
                    return;

                // The refresh runs after the old rows are removed, so _waypoints is read from the
                // table without the previous automatic takeoff rows.
                if (!TryRefreshWaypointsFromFlightPlanner())
                {
                    // 新生成逻辑把当前任务表当作输入输出媒介；没有任务航点就无法继承巡航航向，也没有起飞终点。
                    MessageBox.Show("没有读取到任务航点。请先在 Mission Planner 的任务列表中设置航线。",
                        "没有任务航点", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A successful refresh can still leave a null or empty array; this second check
                // catches that case.
                if (_waypoints == null || _waypoints.Length == 0)
                {
                    MessageBox.Show("当前没有可用的起飞点或任务航点，无法生成起飞航线。",
                        "没有可用航点", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (!_homeLatDeg.HasValue || !_homeLonDeg.HasValue || !_homeAltMeters.HasValue)
                {
                    // Home 是原点；没有 Home 就没有可写回的起飞点。
                    MessageBox.Show("没有读取到 Home 起飞点。请先在 Mission Planner 中设置 Home 后再生成起飞航线。",
                        "缺少 Home 起飞点", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                double? windFrom;
                // Returns without a message box of its own, and outcome stays not-applied.
                if (!TryResolveWindDirectionForCurrentMode(true, out windFrom))
                    return;

                // Reached only after every input check has passed, so a rejected click does not
                // get this far.
                SaveLandingUiMemory();

                // Null means no obstacle is passed to the planner. It stays null when the box is
                // unchecked or any size is not above zero. For example, 100, 50, 0 gives null plus
                // the information message.
                MountainUI? mountainForDll = null;
                if (_chkHasMountain.Checked)
                {
                    double obstacleLength=0, obstacleWidth=0, obstacleHeight=0;
                    // A failed parse leaves 0, so blank or unreadable text falls into the
                    // no-obstacle branch. NaN also fails the > 0 test. A comma is read as a
                    // decimal point, so "1,5" reads as 1.5.
                    TryParseTextBoxDouble(_txtMountain1, out obstacleLength);
                    TryParseTextBoxDouble(_txtMountain2, out obstacleWidth);
                    TryParseTextBoxDouble(_txtMountain3, out obstacleHeight);
                    if (obstacleLength>0 && obstacleWidth>0 && obstacleHeight>0)
                    {
                        mountainForDll = new MountainUI { Length = obstacleLength, Width = obstacleWidth, Height = obstacleHeight };
                    }
                    else
                    {
                        MessageBox.Show("障碍物的长、宽、高需要填写为大于 0 的数字。本次将按没有障碍物处理。",
                            "障碍物设置提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }

                // The takeoff planner receives only the wind and the obstacle; the landing planner
                // below also takes height, distance and angle settings.
                PlanResult plan = PlanTakeoffWorldline(windFrom, mountainForDll);

                var debugForm = QuantumModelDebugForm.Current;
                if (!plan.Success)
                {
                    if (debugForm != null) debugForm.LogMessage("【起飞规划】数学大脑未能生成起飞航线（约束过严或场景异常）。"
                        + (string.IsNullOrWhiteSpace(plan.FailureDetail) ? string.Empty : " " + plan.FailureDetail));

                    // The planner's own message and detail reach the user only when a mode-two
                    // profile is active. Otherwise a generic message is shown and the detail goes
                    // only to the debug log.
                    string userFail = (_activeMathMode2Profile != null && !string.IsNullOrWhiteSpace(plan.FailureMessage)
                        ? plan.FailureMessage + (string.IsNullOrWhiteSpace(plan.FailureDetail) ? string.Empty : "\n\n" + plan.FailureDetail)
                        : "当前任务条件下无法生成安全起飞航线。请检查 Home、航点间距、风向、障碍物和高度设置后重试。");
                    MessageBox.Show(userFail,
                        "无法生成起飞航线", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (debugForm != null)
                {
                    debugForm.LogMessage("【起飞规划】9.3 数学大脑给出的建议起飞点（将写入任务表）：");
                    int ix = 0;
                    foreach (var p in plan.TakeoffPoints)
                    {
                        // Untagged points are named by position, so the third untagged point logs
                        // as Takeoff_2.
                        string tag = string.IsNullOrEmpty(p.Tag) ? $"Takeoff_{ix}" : p.Tag;
                        debugForm.LogMessage($"    建议点 {tag}: Lat={p.Lat:F7}, Lng={p.Lng:F7}, Alt={p.Alt:F1}m");
                        ix++;
                    }
                    // The Q9 energy line is only diagnostic. The empty catch makes an EvaluateQ9
                    // failure skip that line instead of aborting the write, and with no engine the
                    // line logs 0.
                    try
                    {
                        double tot = _engine != null ? _engine.EvaluateQ9() : 0;
                        debugForm.LogMessage($"【起飞规划】当前起飞世界线的总能量 Q9 = {tot:F6}");
                    }
                    catch { }
                }

                // Set before writing, so a rejected write or an exception during it is reported
                // against this stage.
                stage = "writeback";
                bool applied;
                // The using block wraps only the apply call, so the logged operation ends when the
                // block is left, even if the apply call throws. The point count logs 0 when
                // TakeoffPoints is null.
                using (RotateWaypointsPlugin1.SaBinaryBlackBoxLog.BeginOperation("TakeoffLanding", "ApplyTakeoffPlan",
                    "points", plan.TakeoffPoints != null ? plan.TakeoffPoints.Count : 0))
                {
                    applied = ApplyPlanToFlightPlanner(plan);
                }
                // A false result returns with outcome still not-applied and stage at writeback.
                // The success message box is reached only when the write is applied.
                if (!applied)
                    return;
                outcome = "success";
                stage = "completed";

                MessageBox.Show("起飞航线已写入任务列表。请在地图上检查航线，确认无误后保存任务。",
                    "起飞航线已写入", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any exception from any stage lands here and replaces stage with "exception". The
                // full exception is logged separately before the user sees its message.
                outcome = "exception";
                stage = "exception";
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("TakeoffLanding", "GenerateTakeoff.ExceptionDetail", ex);
                MessageBox.Show("起降航线生成过程中出现错误，请保存当前任务后重试。\n\n原因：" + ex.Message,
                    "起降航线生成失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every exit, including early returns. The event name picks Success,
                // Exception or NotApplied, and the Error level is used only for exceptions.
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                    "TakeoffLanding",
                    outcome == "success" ? "GenerateTakeoff.Success" : (outcome == "exception" ? "GenerateTakeoff.Exception" : "GenerateTakeoff.NotApplied"),
                    outcome == "exception" ? RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error : RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info,
                    "outcome", outcome,
                    "stage", stage);
            }
        }
        /// <summary>
        /// Mirrors the takeoff handler with its own row tag, planner call, failure text, writeback
        /// method and log event names, and with no Q9 energy line. The plan is written through
        /// ApplyLandingPlanToFlightPlanner.
        /// </summary>
        private void _btnGenerateLanding_Click(object sender, EventArgs e)
        {
            RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record("TakeoffLanding", "GenerateLanding.Click", RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info,
                "hasWind", _activeMathMode2Profile != null ? _activeMathMode2Profile.HasWind : _chkHasWind != null && _chkHasWind.Checked,
                "hasObstacle", _chkHasMountain != null && _chkHasMountain.Checked,
                "homeLatKnown", _homeLatDeg.HasValue,
                "homeLngKnown", _homeLonDeg.HasValue,
                "waypointCount", _waypoints != null ? _waypoints.Length : 0);
            // Same tracking as the takeoff handler: any return before the write leaves not-applied
            // and validation for the finally record.
            string outcome = "not-applied";
            string stage = "validation";
            try
            {
                string uiError;
                if (!TryReadBusinessSettings(out uiError))
                {
                    MessageBox.Show(uiError, "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 同理，降落按钮重复点击时先清掉旧的自动降落段。
                if (!RemovePreviouslyGeneratedRows("AUTO_LANDING"))
                    return;

                // The refresh follows the removal of the old AUTO_LANDING rows, so the planner
                // does not see the previous landing segment.
                if (!TryRefreshWaypointsFromFlightPlanner())
                {
                    // 降落逻辑要参考任务航点，并把生成结果追加到任务末尾。
                    MessageBox.Show("没有读取到任务航点。请先在 Mission Planner 的任务列表中设置航线。",
                        "没有任务航点", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (_waypoints == null || _waypoints.Length == 0)
                {
                    MessageBox.Show("当前没有可用的 Home 或任务航点，无法生成降落航线。",
                        "没有可用航点", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (!_homeLatDeg.HasValue || !_homeLonDeg.HasValue || !_homeAltMeters.HasValue)
                {
                    MessageBox.Show("没有读取到 Home 位置。请先在 Mission Planner 中设置 Home 后再生成降落航线。",
                        "缺少 Home", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                double? windFrom;
                if (!TryResolveWindDirectionForCurrentMode(true, out windFrom))
                    return;

                SaveLandingUiMemory();

                MountainUI? mountainForDll = null;
                if (_chkHasMountain.Checked)
                {
                    // Same obstacle rule as for takeoff: all three sizes must be above zero, or
                    // the plan runs with no obstacle after an information message.
                    double obstacleLength=0, obstacleWidth=0, obstacleHeight=0;
                    TryParseTextBoxDouble(_txtMountain1, out obstacleLength);
                    TryParseTextBoxDouble(_txtMountain2, out obstacleWidth);
                    TryParseTextBoxDouble(_txtMountain3, out obstacleHeight);
                    if (obstacleLength>0 && obstacleWidth>0 && obstacleHeight>0)
                    {
                        mountainForDll = new MountainUI { Length = obstacleLength, Width = obstacleWidth, Height = obstacleHeight };
                    }
                    else
                    {
                        MessageBox.Show("障碍物的长、宽、高需要填写为大于 0 的数字。本次将按没有障碍物处理。",
                            "障碍物设置提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }

                // Passes the configured landing height and near distance, the literal 64, and the
                // two vertex-angle constants, in the planner's parameter order.
                PlanResult plan = PlanLandingWorldline(
                    windFrom,
                    mountainForDll,
                    _configuredLandingHeightMeters,
                    _configuredLandingNearDistanceMeters,
                    64,
                    HardVertexAngleMinDeg,
                    PreferredVertexAngleDeg);

                var debugForm = QuantumModelDebugForm.Current;
                if (!plan.Success)
                {
                    // The failure text always comes from FormatLandingFailureForUser93, whatever
                    // the mode. Carriage returns and newlines become spaces so the debug log gets
                    // it on one line.
                    string userMsg = FormatLandingFailureForUser93(plan);
                    if (debugForm != null)
                        debugForm.LogMessage("【降落规划】" + userMsg.Replace("\r", " ").Replace("\n", " "));
                    MessageBox.Show(userMsg,
                        "降落规划失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (debugForm != null)
                {
                    debugForm.LogMessage("【降落规划】9.3 数学大脑给出的建议降落点（将追加到任务末点之后）：");
                    int ix = 0;
                    foreach (var p in plan.LandingPoints)
                    {
                        // Untagged points are named by position, for example Land_0 for the first.
                        string tag = string.IsNullOrEmpty(p.Tag) ? $"Land_{ix}" : p.Tag;
                        debugForm.LogMessage($"    建议点 {tag}: Lat={p.Lat:F7}, Lng={p.Lng:F7}, Alt={p.Alt:F1}m");
                        ix++;
                    }
                }
                stage = "writeback";
                bool applied;
                // As for takeoff, the operation scope covers only the write, and a null
                // LandingPoints logs as 0 points.
                using (RotateWaypointsPlugin1.SaBinaryBlackBoxLog.BeginOperation("TakeoffLanding", "ApplyLandingPlan",
                    "points", plan.LandingPoints != null ? plan.LandingPoints.Count : 0))
                {
                    applied = ApplyLandingPlanToFlightPlanner(plan);
                }
                if (!applied)
                    return;
                outcome = "success";
                stage = "completed";
                MessageBox.Show("降落航线已写入任务列表。请在地图上检查航线，确认无误后保存任务。",
                    "降落航线已写入", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Replaces whatever stage was reached with "exception", so the finally record logs
                // at Error level.
                outcome = "exception";
                stage = "exception";
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("TakeoffLanding", "GenerateLanding.ExceptionDetail", ex);
                MessageBox.Show("起降航线生成过程中出现错误，请保存当前任务后重试。\n\n原因：" + ex.Message,
                    "起降航线生成失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                    "TakeoffLanding",
                    outcome == "success" ? "GenerateLanding.Success" : (outcome == "exception" ? "GenerateLanding.Exception" : "GenerateLanding.NotApplied"),
                    outcome == "exception" ? RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Error : RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info,
                    "outcome", outcome,
                    "stage", stage);
            }
        }
    }
}
