/*
 * Holds the landing-plan window and the helpers that decide whether a safe landing route can be
 * planned. Precheck builds a list of risk codes from distances, angles and coordinates, and engine
 * hard evidence plus that risk text is turned into a specific failure code. Failures are recorded
 * on a PlanResult, logged, and turned into a message for the user. InitializeMathWorld reads the
 * mission and Home, takes wind and obstacle input from the form, loads them into a reusable
 * engine, and writes diagnostic logs when the debug form is open. Disposal and the embedded UI
 * memory depend on a one-time dispose flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Numerics;
using System.Web.Script.Serialization;
using MissionPlanner;
using MissionPlanner.ArduPilot;
using MissionPlanner.Maps;
using MissionPlanner.Plugin;
using ElroTec;
using System.Linq;
using System.Collections.Generic;
using static ElroTec.World9;
using RotateWaypointsPlugin.NativeSync;
using RotateWaypointsPlugin1;
using ILGPU;
using ILGPU.Runtime;
using ILGPU.Runtime.CPU;
using ILGPU.Runtime.Cuda;
using ILGPU.Runtime.OpenCL;

namespace MissionPlanner.Plugins
{
    public partial class LandingPointGeneratorForm : Form
    {
        /// <summary>
        /// Wind input controls; InitializeMathWorld parses the direction text and drops the wind
        /// constraint if parsing fails.
        /// </summary>
        private Label _lblWindDirection;
        private TextBox _txtWindDirection;
        private Label _lblWindDegreeSymbol;
        private CheckBox _chkHasWind;

        /// <summary>
        /// Obstacle input controls; the three boxes are read as length, width and height only while
        /// the checkbox is ticked.
        /// </summary>
        private Label _lblMountain;
        private TextBox _txtMountain1;
        private TextBox _txtMountain2;
        private TextBox _txtMountain3;
        private CheckBox _chkHasMountain;
        private Button _btnGenerate;
        private Button _btnGenerateLanding;
        private Button _btnMathMode2;
        private TakeoffLandingMathParameterForm _mathMode2Form;
        /// <summary>
        /// When true, Dispose saves the landing UI memory before releasing resources.
        /// </summary>
        private bool _embeddedUiMode = false;
        private Action _embeddedMode2Requested;
        private Panel _embeddedUiViewport;
        private TableLayoutPanel _embeddedUiRoot;
        private TakeoffLandingMathProfile _mathMode2Profile;
        private TakeoffLandingMathProfile _activeMathMode2Profile;
        private MpNativeToQuantumBridge.Mode2ProblemState93 _activeMode2BridgeState;
        private TakeoffLandingParameterizedAdapter.SeedEvidence _mode2TakeoffSeedEvidence;
        private TakeoffLandingParameterizedAdapter.SeedEvidence _mode2LandingSeedEvidence;
        /// <summary>
        /// Defaults to CancellationToken.None, so mode-two work runs uncancelled unless a real
        /// token is assigned.
        /// </summary>
        private CancellationToken _mode2CancellationToken = CancellationToken.None;
        private const double Mode2NumericalToleranceMeters = 0.0001;
        private Label _lblTakeoffHeight;
        private TextBox _txtTakeoffHeight;
        private Label _lblLandingHeight;
        private TextBox _txtLandingHeight;
        private Label _lblLandingNearDistance;
        private TextBox _txtLandingNearDistance;

        // ===== 着陆生成专用状态 =====
        private ElroTec.ElroTecEngine _landingEngine;
        /// <summary>
        /// Header read from the mission buffer; InitializeMathWorld takes its WaypointRadius as the
        /// effective radius for constraint evaluation.
        /// </summary>
        private WaypointNativeBuffer.NativeHeader _nativeHeader;
        /// <summary>
        /// These three Home values must all be set before InitializeMathWorld builds the world; if
        /// any is null, it logs and returns.
        /// </summary>
        private double? _homeLatDeg;
        private double? _homeLonDeg;
        private double? _homeAltMeters;
        // 安全参数常量，与起飞路径一致
        private const double DefaultTakeoffAltMeters = 40.0;   // 起飞目标高度
        private const double DefaultLandingAltMeters = 50.0;   // 降落进近高度
        private const double DefaultLandingNearDistanceMeters = 200.0; // 降落末段距离
        /// <summary>
        /// Hard limits for the angle at a path vertex; entry angles below the minimum raise a
        /// precheck risk and select the entry-angle failure code.
        /// </summary>
        private const double HardVertexAngleMinDeg = 90.25;
        private const double HardVertexAngleMaxDeg = 180.0;
        private const double PreferredVertexAngleDeg = 125.0;
        private const double FixedWingMaxSlope = 0.1;
        // MAVLink 指令常量
        private const int MavCmdNavWaypoint = 16;
        private const int MavCmdNavLoiterTurns = 18;

                // 为降落路径中的每一个能量添加详细后台日志（只输出到调试日志，不触发地图刷新）
        private static void LandingDiag93(string stage, string message)
        {
            // Diagnostics go only to the debug form and are dropped when it is not open; any
            // exception is swallowed so logging never interrupts planning.
            try
            {
                var dbg = QuantumModelDebugForm.Current;
                if (dbg != null)
                    dbg.LogMessage("[LandingDiag93] " + stage + " | " + message);
            }
            catch { }
        }
/// <summary>
/// General engine, created on first use by InitializeMathWorld and then reused, so each later call
/// only re-initializes its model.
/// </summary>
private ElroTec.ElroTecEngine _engine;

        /// <summary>
        /// Marks the result as failed and fills blanks with defaults (code UNKNOWN, a default
        /// message, empty detail). It logs and returns the same object, so callers can write return
        /// LandingFail93(...).
        /// </summary>
        private static PlanResult LandingFail93(PlanResult result, string code, string message, string detail = null)
        {
            result.Success = false;
            result.FailureCode = code ?? "UNKNOWN";
            result.FailureMessage = string.IsNullOrWhiteSpace(message) ? "降落规划失败。" : message;
            result.FailureDetail = detail ?? string.Empty;
            LandingDiag93("FAIL:" + result.FailureCode,
                result.FailureMessage + (string.IsNullOrWhiteSpace(result.FailureDetail) ? string.Empty : " | " + result.FailureDetail));
            return result;
        }

        /// <summary>
        /// Builds the multi-line text shown to the user: a fixed checklist, the failure message or
        /// a default reason, and a note that the mission list was not written.
        /// </summary>
        private static string FormatLandingFailureForUser93(PlanResult result)
        {
            string msg = string.IsNullOrWhiteSpace(result.FailureMessage)
                ? "当前条件下无法生成安全降落航线。"
                : result.FailureMessage;

            var sb = new StringBuilder();
            sb.AppendLine("当前任务条件下无法生成安全降落航线。");
            sb.AppendLine();
            sb.AppendLine("建议检查以下内容后重新生成：");
            sb.AppendLine("1. Home 是否已经设置；");
            sb.AppendLine("2. 任务航点间距是否过近；");
            sb.AppendLine("3. 风向、障碍物和降落高度设置是否合理。");
            sb.AppendLine();
            sb.AppendLine("原因：" + msg);
            sb.AppendLine();
            sb.AppendLine("本次没有写入任务列表。原任务不会被修改。");
            return sb.ToString();
        }

        /// <summary>
        /// Puts the engine's hard evidence on one line with invariant culture, so decimals always
        /// use a point; booleans are shown as YES or NO.
        /// </summary>
        private static string HardEvidenceSummary93(ElroTec.ElroTecEngine.HardEvidence93 ev)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "FailReason={0}; MinSegMP={1:F2}m; MinAngleMP={2:F2}deg(v={3}); MaxAngleMP={4:F2}deg(v={5}); DreqErr={6:F2}m; Cross={7}; WindLockOk={8}",
                ev.FailReason,
                ev.MinSegMP,
                ev.MinAngleDegMP,
                ev.MinAngleVtx,
                ev.MaxAngleDegMP,
                ev.MaxAngleVtx,
                ev.DreqError,
                ev.HasCross ? "YES" : "NO",
                ev.WindLockOk ? "YES" : "NO");
        }

        /// <summary>
        /// Clamps the waypoint radius to the range 10 to cap, where cap is near/3, at least 10 and
        /// at most 80. A non-positive, NaN or infinite input falls back to a fixed default.
        /// Example: radius 100 with near 300 gives cap 100, then 80, so the result is 80. Radius 50
        /// with near 15 gives cap 10, so the result is 10.
        /// </summary>
        private static double EffectiveLandingConstraintRadius93(double rawWaypointRadius, double landingNearDistanceMeters)
        {
            double radius = rawWaypointRadius;
            // The negated comparison also catches NaN, because NaN > 0 is false.
            if (!(radius > 0.0) || double.IsNaN(radius) || double.IsInfinity(radius))
                radius = 36.4;

            double near = landingNearDistanceMeters;
            if (!(near > 0.0) || double.IsNaN(near) || double.IsInfinity(near))
                near = DefaultLandingNearDistanceMeters;

            double cap = Math.Max(10.0, near / 3.0);
            if (cap > 80.0) cap = 80.0;
            if (radius > cap) radius = cap;
            if (radius < 10.0) radius = 10.0;
            return radius;
        }

        /// <summary>
        /// Two coordinates count as the same when both latitude and longitude differ by at most
        /// 1e-7 in the units given.
        /// </summary>
        private static bool NearSameGeo93(double latA, double lonA, double latB, double lonB)
        {
            return Math.Abs(latA - latB) <= 1e-7 && Math.Abs(lonA - lonB) <= 1e-7;
        }

        /// <summary>
        /// The C# remainder keeps the sign of its input, so both directions need folding: 350
        /// becomes -10 and -350 becomes 10. An exact 180 stays 180.
        /// </summary>
        private static double Normalize180Landing93(double deg)
        {
            double d = deg % 360.0;
            if (d > 180.0) d -= 360.0;
            if (d < -180.0) d += 360.0;
            return d;
        }

        /// <summary>
        /// Returns the angle between two 2D vectors in degrees (0 to 180), or NaN if either vector
        /// is shorter than 1e-9.
        /// </summary>
        private static double AngleDegLanding93(double ax, double ay, double bx, double by)
        {
            double na = Math.Sqrt(ax * ax + ay * ay);
            double nb = Math.Sqrt(bx * bx + by * by);
            if (na < 1e-9 || nb < 1e-9) return double.NaN;
            double c = (ax * bx + ay * by) / (na * nb);
            // Rounding can push the cosine slightly outside [-1, 1], which would make Acos return
            // NaN, so it is clamped first.
            if (c < -1.0) c = -1.0;
            if (c > 1.0) c = 1.0;
            return Math.Acos(c) * 180.0 / Math.PI;
        }

        private static bool IsHighLatitudeRisk93(double lat)
        {
            return Math.Abs(lat) >= 75.0;
        }

        /// <summary>
        /// Flags a pair whose wrapped longitude difference is at least 170 degrees. For example, 10
        /// and -170 differ by 180 and are flagged, while 179 and -179 wrap to -2 and are not.
        /// </summary>
        private static bool IsDatelineCrossRisk93(double lonA, double lonB)
        {
            return Math.Abs(Normalize180Landing93(lonA - lonB)) >= 170.0;
        }

        /// <summary>
        /// Collects risk codes without rejecting anything. The distances are checked against the
        /// near distance, minLen and Dreq, and the coordinates against latitude and longitude
        /// limits. Detail records every input and both site thresholds for the log.
        /// </summary>
        private static LandingPrecheck93 BuildLandingPrecheck93(
            int validTaskCount,
            bool duplicateLast,
            bool trailingNonGeo,
            double lastHomeDistanceM,
            double lastPrevDistanceM,
            double entryAngleDeg,
            double landingApproachAltRel,
            double landingNearDistanceM,
            double dreqM,
            double minLenM,
            double wpRadiusM,
            double phiMinHardDeg,
            double homeLat,
            double homeLon,
            double lastLat,
            double lastLon,
            double prevLat,
            double prevLon)
        {
            var pre = new LandingPrecheck93();

            if (validTaskCount < 2) pre.AddRisk("TASK_POINT_COUNT_LESS_THAN_2");
            if (trailingNonGeo) pre.AddRisk("TRAILING_NON_GEO_COMMANDS_AFTER_LAST_TASK");
            if (duplicateLast) pre.AddRisk("DUPLICATE_LAST_TASK");

            // At most one of the two Home-distance codes is added: zero or invalid takes
            // precedence, and otherwise distance below the near distance is flagged.
            if (!(lastHomeDistanceM > 0.5) || double.IsNaN(lastHomeDistanceM) || double.IsInfinity(lastHomeDistanceM))
            {
                pre.AddRisk("LAST_HOME_DISTANCE_ZERO");
            }
            else if (lastHomeDistanceM < landingNearDistanceM)
            {
                pre.AddRisk("LAST_HOME_DISTANCE_LESS_THAN_NEAR_DISTANCE");
            }

            if (!(lastPrevDistanceM > 0.5) || double.IsNaN(lastPrevDistanceM) || double.IsInfinity(lastPrevDistanceM))
            {
                pre.AddRisk("LAST_PREV_DISTANCE_ZERO_OR_TOO_CLOSE");
            }
            else if (lastPrevDistanceM < minLenM)
            {
                pre.AddRisk("LAST_PREV_DISTANCE_TOO_SHORT_FOR_TANGENT");
            }

            // A NaN or infinite entry angle is skipped here rather than flagged.
            if (!double.IsNaN(entryAngleDeg) && !double.IsInfinity(entryAngleDeg) && entryAngleDeg < phiMinHardDeg)
                pre.AddRisk("ENTRY_ANGLE_BELOW_90_25");

            // Site thresholds grow in steps. With Dreq 100, near 200 and minLen 50, the high
            // threshold is 300 and the medium one is 350, so a Home distance of 320 adds only the
            // MEDIUM code.
            double siteHigh = dreqM + landingNearDistanceM;
            double siteMedium = siteHigh + minLenM;
            // A Home distance of 0.5 or less, including NaN, skips the site checks because it was
            // already flagged as zero.
            if (lastHomeDistanceM > 0.5)
            {
                if (lastHomeDistanceM < siteHigh) pre.AddRisk("SITE_TOO_SHORT_HIGH_RISK");
                else if (lastHomeDistanceM < siteMedium) pre.AddRisk("SITE_TOO_SHORT_MEDIUM_RISK");
            }

            if (IsHighLatitudeRisk93(homeLat) || IsHighLatitudeRisk93(lastLat) || IsHighLatitudeRisk93(prevLat))
                pre.AddRisk("HIGH_LATITUDE_NUMERIC_RISK");
            if (IsDatelineCrossRisk93(homeLon, lastLon) || IsDatelineCrossRisk93(lastLon, prevLon))
                pre.AddRisk("DATELINE_CROSS_NUMERIC_RISK");

            pre.Detail = string.Format(CultureInfo.InvariantCulture,
                "taskCount={0}; lastHome={1:F2}m; lastPrev={2:F2}m; entryAngle={3:F3}deg; landingAlt={4:F2}m; near={5:F2}m; Dreq={6:F2}m; minLen={7:F2}m; radius={8:F2}m; siteHighThreshold={9:F2}m; siteMediumThreshold={10:F2}m",
                validTaskCount,
                lastHomeDistanceM,
                lastPrevDistanceM,
                entryAngleDeg,
                landingApproachAltRel,
                landingNearDistanceM,
                dreqM,
                minLenM,
                wpRadiusM,
                siteHigh,
                siteMedium);

            return pre;
        }

        /// <summary>
        /// Returns false with both outputs null for every input, so no precheck result is treated
        /// as fatal here.
        /// </summary>
        private static bool TryGetFatalLandingPrecheck93(LandingPrecheck93 pre, out string code, out string message)
        {
            code = null;
            message = null;
            return false;
        }

        /// <summary>
        /// Picks one failure code by priority, and the first match wins. Engine evidence is checked
        /// first: wind lock, crossing, Dreq error over 1 m, negative minimum segment, then minimum
        /// angle. After that, the precheck risk text is searched as case-insensitive substrings.
        /// For example, evidence with WindLockOk false yields the wind-lock code even if it also
        /// shows a crossing.
        /// </summary>
        private static string GeodesicFailureCodeFromEvidence93(ElroTec.ElroTecEngine.HardEvidence93 ev, string precheckText)
        {
            if (!ev.WindLockOk)
                return "GEODESIC_NO_FEASIBLE_WIND_LOCK_PATH";
            if (ev.HasCross)
                return "GEODESIC_NO_FEASIBLE_NO_CROSS_PATH";
            if (!double.IsNaN(ev.DreqError) && !double.IsInfinity(ev.DreqError) && ev.DreqError > 1.0)
                return "GEODESIC_NO_FEASIBLE_DREQ_PATH";
            if (!double.IsNaN(ev.MinSegMP) && !double.IsInfinity(ev.MinSegMP) && ev.MinSegMP < 0.0)
                return "GEODESIC_NO_FEASIBLE_MIN_SEG_PATH";
            if (!double.IsNaN(ev.MinAngleDegMP) && !double.IsInfinity(ev.MinAngleDegMP) && ev.MinAngleDegMP < HardVertexAngleMinDeg)
                return "GEODESIC_NO_FEASIBLE_ENTRY_ANGLE_PATH";
            if (!string.IsNullOrWhiteSpace(precheckText) && precheckText.IndexOf("ENTRY_ANGLE_BELOW_90_25", StringComparison.OrdinalIgnoreCase) >= 0)
                return "GEODESIC_NO_FEASIBLE_ENTRY_ANGLE_PATH";
            if (!string.IsNullOrWhiteSpace(precheckText) && (precheckText.IndexOf("LAST_PREV_DISTANCE_ZERO_OR_TOO_CLOSE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                            precheckText.IndexOf("LAST_PREV_DISTANCE_TOO_SHORT_FOR_TANGENT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                            precheckText.IndexOf("TASK_POINT_COUNT_LESS_THAN_2", StringComparison.OrdinalIgnoreCase) >= 0))
                return "GEODESIC_NO_FEASIBLE_TANGENT_PATH";
            if (!string.IsNullOrWhiteSpace(precheckText) && (precheckText.IndexOf("LAST_HOME_DISTANCE_ZERO", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                            precheckText.IndexOf("LAST_HOME_DISTANCE_LESS_THAN_NEAR_DISTANCE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                            precheckText.IndexOf("SITE_TOO_SHORT_HIGH_RISK", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                            precheckText.IndexOf("SITE_TOO_SHORT_MEDIUM_RISK", StringComparison.OrdinalIgnoreCase) >= 0))
                return "GEODESIC_NO_FEASIBLE_SHORT_SITE_PATH";
            return "GEODESIC_NO_FEASIBLE_PATH";
        }

        /// <summary>
        /// Formats the first four path points and an entry/next pair from the engine's native path
        /// pointer, for logging.
        /// </summary>
        private static unsafe string LandingPathSnapshot93(ElroTec.ElroTecEngine eng)
        {
            if (eng == null) return "engine=null";
            var pathPtr = eng.GetPathPointer();
            int len = eng.PathLength;

            // Out-of-range indices print NA; this local function is only called after the null and
            // empty check below.
            string P(int i)
            {
                if (i < 0 || i >= len) return "NA";
                var p = pathPtr[i];
                return string.Format(CultureInfo.InvariantCulture, "({0:F2},{1:F2},{2:F2})",
                    p.East, p.North, p.Up);
            }

            if (pathPtr == null || len <= 0) return "path=empty";
            // With six or more points, entry is the second-to-last point and next is the last.
            // With fewer, both refer to the last point. Example: length 8 gives entry 6 and next
            // 7; length 4 gives 3 and 3.
            int entry = len >= 6 ? len - 2 : len - 1;
            int next = len >= 6 ? len - 1 : len - 1;

            return string.Format(CultureInfo.InvariantCulture,
                "pathLen={0}; P0={1}; P1={2}; P2={3}; P3={4}; Entry[{5}]={6}; Next[{7}]={8}",
                len, P(0), P(1), P(2), P(3), entry, P(entry), next, P(next));
        }

        private double _configuredTakeoffHeightMeters = DefaultTakeoffAltMeters;
        private double _configuredLandingHeightMeters = DefaultLandingAltMeters;
        private double _configuredLandingNearDistanceMeters = DefaultLandingNearDistanceMeters;
        /// <summary>
        /// Fingerprints of generated routes, kept in a readonly list that lives as long as the
        /// form.
        /// </summary>
        private readonly List<GeneratedRouteFingerprint> _generatedRouteFingerprints = new List<GeneratedRouteFingerprint>();
        private NativeWaypointSimple[] _waypoints = new NativeWaypointSimple[0];
        private readonly WaypointNativeBuffer _nativeBuffer = new WaypointNativeBuffer();
        /// <summary>
        /// Set from 0 to 1 by Dispose with Interlocked.Exchange, so engines and the native buffer
        /// are released only once.
        /// </summary>
        private int _resourceDisposeState;
        /// <summary>
        /// Builds a form with no controls for background mode-two computation; any argument except
        /// true throws.
        /// </summary>
        LandingPointGeneratorForm(bool computationOnly)
        {
            if (!computationOnly) throw new ArgumentException("该构造函数仅用于模式二后台计算。", nameof(computationOnly));
        }

        public LandingPointGeneratorForm()
        {
            // Controls must exist before the saved UI memory is loaded into them.
            InitializeComponent();
            LoadLandingUiMemory();
            _mathMode2Profile = TakeoffLandingMathProfileStore.LoadOrDefault();
            // Saved settings are written back when the form closes; Dispose also saves in embedded
            // mode, where a FormClosing event may not fire.
            FormClosing += (s, e) => { SaveLandingUiMemory(); };
            // Lazy by design: opening the independent landing-plan window must
            // never run the QuantumModelDebug/background initialization chain.
            Shown += LandingPointGeneratorForm_Shown;
        }

        /// <summary>
        /// Releases the takeoff engine, the landing engine and the native buffer, each at most once
        /// even if Dispose runs repeatedly. Exceptions from the buffer and from the embedded-mode
        /// save are swallowed so base disposal still runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _embeddedUiMode)
            {
                try { SaveLandingUiMemory(); } catch { }
            }
            if (disposing && Interlocked.Exchange(ref _resourceDisposeState, 1) == 0)
            {
                DisposeHostTakeoffEngine(this);
                DisposeHostLandingEngine(this);
                try { _nativeBuffer.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Records that the form is ready without starting world initialization, then moves focus
        /// to the wind-direction box.
        /// </summary>
        private void LandingPointGeneratorForm_Shown(object sender, EventArgs e)
        {
            SaBinaryBlackBoxLog.Record("UIHealth", "LandingForm.InteractiveReady", SaBinaryBlackBoxLog.Level.Info,
                "form", Name, "lazyWorldInitialization", true,
                "activeControl", ActiveControl != null ? ActiveControl.Name : string.Empty);

            try
            {
                if (_txtWindDirection != null && _txtWindDirection.CanFocus)
                {
                    // Focus is posted through BeginInvoke so it runs after the Shown handling is
                    // done. The box is checked again because the form may be disposed by then.
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (!IsDisposed && _txtWindDirection != null && _txtWindDirection.CanFocus)
                            {
                                _txtWindDirection.Focus();
                                _txtWindDirection.SelectAll();
                            }
                        }
                        catch { }
                    }));
                }
            }
            catch { }
        }

        /// <summary>
        /// 初始化数学大脑世界，输入 Home、风向、障碍物，为路径生成做准备。
        /// 初始化完成后输出数学大脑对航点的感知日志。
        /// </summary>
        private unsafe void InitializeMathWorld()
        {
            // 1. 从地面站刷新最新航点数据
            if (!TryRefreshWaypointsFromFlightPlanner())
            {
                // Each early return leaves the engine and its world unchanged.
                QuantumModelDebugForm.Current?.LogMessage("无法从地面站读取航点数据，数学大脑暂时看不到世界。");
                return;
            }

            // An empty mission stops here even when Home is known.
            if (_waypoints == null || _waypoints.Length == 0)
            {
                QuantumModelDebugForm.Current?.LogMessage("当前任务中没有航点，数学世界为空。");
                return;
            }

            if (!_homeLatDeg.HasValue || !_homeLonDeg.HasValue || !_homeAltMeters.HasValue)
            {
                QuantumModelDebugForm.Current?.LogMessage("无法确定 Home 位置，数学大脑无法建立世界坐标。");
                return;
            }

            // 2. 确定首个任务点，并从输入控件读取风向与障碍物
            NativeWaypointSimple? firstNonHome = null;
            // The first non-Home waypoint with a valid position is used only in the log line; when
            // there is none, Home's own coordinates stand in.
            foreach (var wp in _waypoints)
            {
                if (wp.IsHome == 0 && IsValidLatLng(wp.Lat, wp.Lng))
                {
                    firstNonHome = wp;
                    break;
                }
            }
            NativeWaypointSimple target;
            if (firstNonHome.HasValue)
            {
                target = firstNonHome.Value;
            }
            else
            {
                target = new NativeWaypointSimple { Lat = _homeLatDeg.Value, Lng = _homeLonDeg.Value, Alt = _homeAltMeters.Value };
            }

            double? windDeg;
            // A parse failure does not stop initialization; it continues with no wind constraint.
            if (!TryReadWindDirectionFromUi(false, out windDeg))
            {
                QuantumModelDebugForm.Current?.LogMessage(
                    "[风向输入] 当前风向文本无法解析，初始化阶段暂不注入风向约束。原始输入=" + _txtWindDirection.Text);
                windDeg = null;
            }

            MountainUI? mountain = null;
            if (_chkHasMountain.Checked)
            {
                // A failed TryParse leaves 0, so the obstacle is enabled only when all three
                // values parse as positive. A comma is read as a decimal point.
                TryParseTextBoxDouble(_txtMountain1, out var len);
                TryParseTextBoxDouble(_txtMountain2, out var wid);
                TryParseTextBoxDouble(_txtMountain3, out var hgt);
                if (len > 0 && wid > 0 && hgt > 0)
                    mountain = new MountainUI { Length = len, Width = wid, Height = hgt };
            }

            // 3. 创建引擎与数学世界（独立于路径生成）
            if (_engine == null)
                _engine = new ElroTec.ElroTecEngine(256, 32, 1, 256, 8);

            // The engine takes latitude and longitude in radians and altitude in meters.
            var homeGeo = new ElroTec.World9.GeoCoordinate(
                ElroTec.World9.DegToRad(_homeLatDeg.Value),
                ElroTec.World9.DegToRad(_homeLonDeg.Value),
                _homeAltMeters.Value);

            var energyParams = new ElroTec.Energy9.Parameters
            {
                MaxSlope = FixedWingMaxSlope,
                PhiMin = 1.5751596499248823,
                PhiMax = Math.PI,
                LambdaSlope = 1.0,
                LambdaAngle = 0.1,
                LambdaLength = 0.01,
                LambdaPot = 0.0,
                LambdaDisc = 0.0,
                LambdaParity = 0.0,
                LambdaConstraint = 0.0
            };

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

            // The model is re-initialized on every call with fixed energy and measurement
            // parameters, even when the engine already exists.
            _engine.InitializeModel(homeGeo, energyParams, quantumParams);

            // The whole environment vector is zeroed first, so wind or obstacle values from an
            // earlier call do not linger. Then Home, and optionally a wind flag with the direction
            // in radians and an obstacle flag with its three sizes, are written at fixed indices.
            var env = _engine.GetEnvironmentPointer();
            int envDim = _engine.EnvironmentDimension;
            for (int i = 0; i < envDim; i++) env[i] = 0.0;
            env[0] = homeGeo.LatitudeRad;
            env[1] = homeGeo.LongitudeRad;
            env[2] = homeGeo.AltitudeMeters;
            if (windDeg.HasValue)
            {
                env[6] = 1.0;
                env[7] = ElroTec.World9.DegToRad(windDeg.Value);
            }
            if (mountain.HasValue)
            {
                var m = mountain.Value;
                env[8] = 1.0;
                env[9] = m.Length; env[10] = m.Width; env[11] = m.Height;
            }

            // The obstacle is modeled as one sphere whose center comes from the default near
            // distance, zero and half the height. Its radius is the larger of the half footprint
            // diagonal and half the height. Example: length 60, width 80, height 40 give a half
            // diagonal of 50 and a half height of 20, so the radius is 50 with the center's third
            // component at 20.
            if (mountain.HasValue && _engine.ObstacleCapacity > 0)
            {
                var m = mountain.Value;
                var obstCenterEnu = new ElroTec.World9.EnuVector(DefaultLandingNearDistanceMeters, 0.0, m.Height * 0.5);
                double obstRadius = Math.Max(0.5 * Math.Sqrt(m.Length * m.Length + m.Width * m.Width), m.Height * 0.5);
                *_engine.GetObstaclePointer() = new ElroTec.ConstraintOperators9.ObstacleSphere(obstCenterEnu, obstRadius);
                _engine.SetObstacleCount(1);
            }
            else
            {
                // The count is reset to zero without an obstacle, or when the engine has no
                // capacity, so an earlier obstacle does not stay active.
                _engine.SetObstacleCount(0);
            }

            // 4. 日志输出
            var dbgForm = QuantumModelDebugForm.Current;
            // All perception logging below runs only while the debug form is open; it does not
            // change the engine or the mission.
            if (dbgForm != null)
            {
                dbgForm.SetEngine(_engine);
                dbgForm.LogMessage(
                    $"数学世界初始化完成：Home=({_homeLatDeg.Value:F7}, {_homeLonDeg.Value:F7}, {_homeAltMeters.Value:F1}m)，" +
                    $"首个任务点=({target.Lat:F7}, {target.Lng:F7}, {target.Alt:F1}m)，" +
                    $"风向启用={(windDeg != null ? "是" : "否")}，障碍启用={(mountain != null ? "是" : "否")}。");

                // 将对数学世界内各航点的快速感知写入调试日志
                var dbgWorld = _engine.GetWorld();
                for (int i = 0; i < _waypoints.Length; i++)
                {
                    var wp = _waypoints[i];
                    string kind = wp.IsHome != 0 ? "Home" : "任务点";
                    // Waypoints with invalid coordinates are logged and skipped; bearing and
                    // horizontal distance are measured from Home.
                    if (!IsValidLatLng(wp.Lat, wp.Lng))
                    {
                        dbgForm.LogMessage($"航点 #{i}: 类型={kind}，无效经纬度，数学世界忽略。");
                        continue;
                    }
                    var geo = new ElroTec.World9.GeoCoordinate(
                        ElroTec.World9.DegToRad(wp.Lat),
                        ElroTec.World9.DegToRad(wp.Lng),
                        wp.Alt);
                    ElroTec.World9.EnuVector enu;
                    dbgWorld.GeoToEnu(&geo, &enu);
                    double radial = Math.Sqrt(enu.East * enu.East + enu.North * enu.North);
                    double bearing = ComputeBearingDeg(_homeLatDeg.Value, _homeLonDeg.Value, wp.Lat, wp.Lng);
                    dbgForm.LogMessage(
                        $"航点 #{i}: 类型={kind}，经纬高=({wp.Lat:F7}, {wp.Lng:F7}, {wp.Alt:F1}m)，" +
                        $"相对Home: 东={enu.East:F1}m, 北={enu.North:F1}m, 上={enu.Up:F1}m，" +
                        $"水平距离={radial:F1}m，方位角={bearing:F1}°。");
                }

                int nonHomeCount = 0;
                for (int i = 0; i < _waypoints.Length; i++)
                    if (_waypoints[i].IsHome == 0) nonHomeCount++;
                dbgForm.LogMessage($"任务区域共有 {nonHomeCount} 个任务航点，数学大脑将其视为一条折线轨迹。");

                // === 几何推理：识别航点序列的大致形状 ===
                try
                {
                    // Shape analysis uses only valid non-Home waypoints and needs at least two of
                    // them.
                    var enuList = new List<ElroTec.World9.EnuVector>();
                    for (int i = 0; i < _waypoints.Length; i++)
                    {
                        var wp = _waypoints[i];
                        if (wp.IsHome != 0 || !IsValidLatLng(wp.Lat, wp.Lng)) continue;
                        var geo = new ElroTec.World9.GeoCoordinate(
                            ElroTec.World9.DegToRad(wp.Lat),
                            ElroTec.World9.DegToRad(wp.Lng), wp.Alt);
                        ElroTec.World9.EnuVector enu;
                        dbgWorld.GeoToEnu(&geo, &enu);
                        enuList.Add(enu);
                    }
                    if (enuList.Count >= 2)
                    {
                        var shapeRec = new ElroTec.ShapeRecognizer9();
                        var arr = enuList.ToArray();
                        ElroTec.ShapeResult9 sr;
                        
                        // The array is pinned with fixed so the analyzer can read it through a
                        // native pointer without the garbage collector moving it.
                        fixed (ElroTec.World9.EnuVector* pArr = arr)
                        {
                            sr = shapeRec.Analyze(pArr, arr.Length);
                        }

                        string shapeDesc;
                        switch (sr.Category)
                        {
                            case ElroTec.ShapeCategory9.Triangle: shapeDesc = "几何上接近三角形的任务区域"; break;
                            case ElroTec.ShapeCategory9.Rectangle: shapeDesc = "几何上接近矩形的任务区域"; break;
                            case ElroTec.ShapeCategory9.Parallelogram: shapeDesc = "几何上接近平行四边形的任务区域"; break;
                            case ElroTec.ShapeCategory9.GridPattern: shapeDesc = "在主轴方向上呈规则网格分布的任务区域"; break;
                            case ElroTec.ShapeCategory9.StripPattern: shapeDesc = "由多条近似平行长条带和短连接段构成的条带型任务区域"; break;
                            case ElroTec.ShapeCategory9.Line: shapeDesc = "一条近似直线的任务轨迹"; break;
                            default: shapeDesc = "暂时无法用简单几何名词概括的复杂形状"; break;
                        }

                        dbgForm.LogMessage($"几何推理：{shapeDesc}。凸包顶点数={sr.VertexCount}，" +
                                           $"主轴相对于北向的旋转角≈{sr.RotationDeg:F1}°，" +
                                           $"主轴尺度≈{sr.Width:F1}m，次轴尺度≈{sr.Height:F1}m。");
                    }
                }
                catch (Exception exShape)
                {
                    // A shape-analysis error is logged and does not stop the constraint evaluation
                    // that follows.
                    dbgForm.LogMessage("几何推理时发生错误：" + exShape.Message);
                }

                // === AircraftModel9 约束能量评估（观测模式，不影响当前路径生成）===
                try
                {
                    // Unlike the shape step, this buffer converts every waypoint, including Home
                    // and entries with invalid coordinates, so indices match _waypoints.
                    var pathBuf = new ElroTec.World9.EnuVector[_waypoints.Length];
                    for (int i = 0; i < _waypoints.Length; i++)
                    {
                        var wp = _waypoints[i];
                        var geo = new ElroTec.World9.GeoCoordinate(
                            ElroTec.World9.DegToRad(wp.Lat),
                            ElroTec.World9.DegToRad(wp.Lng), wp.Alt);
                        ElroTec.World9.EnuVector enu;
                        dbgWorld.GeoToEnu(&geo, &enu);
                        pathBuf[i] = enu;
                    }
                    var acModel = new ElroTec.AircraftModel9(new ElroTec.PathSpace9(dbgWorld));
                    var acParams = new ElroTec.AircraftModel9.Parameters
                    {
                        MaxSlopeTakeoff = FixedWingMaxSlope,
                        MaxSlopeCruise = FixedWingMaxSlope,
                        MinTurnAngleDeg = 90.0,
                        MaxTurnAngleDeg = 180.0,
                        StrongTurnThresholdDeg = 45.0,
                        MinSegmentLenFactor = 3.0,
                        CollinearOppositeEpsDeg = 5.0,
                        PointOnSegmentEps = 2.0
                    };
                    double effR = _nativeHeader.WaypointRadius;
                    int airStart = 0;
                    // The air segment is taken as indices 0 to 1, or 0 to 0 when there is only one
                    // waypoint.
                    int airEnd = _waypoints.Length > 1 ? 1 : 0;
                    
                    ElroTec.AircraftModel9.Energies acE;
                    fixed (ElroTec.World9.EnuVector* pPath = pathBuf)
                    {
                        // Energies are evaluated with Home altitude and the header's waypoint
                        // radius; the result is only logged.
                        acE = acModel.ComputeConstraintEnergies(pPath, pathBuf.Length, _homeAltMeters.Value, effR, &acParams, airStart, airEnd);
                    }
                    dbgForm.LogMessage("[Aircraft 约束] " +
                        $"起飞坡度能量={acE.TakeoffSlope:F6}，" +
                        $"巡航坡度能量={acE.CruiseSlope:F6}，" +
                        $"转弯角度能量={acE.TurnAngle:F6}，" +
                        $"段长度能量={acE.SegmentLength:F6}，" +
                        $"共线反向能量={acE.CollinearOpposite:F6}，" +
                        $"点在线段能量={acE.PointOnSegment:F6}，" +
                        $"折线复杂度能量={acE.ZigzagComplexity:F6}。");
                }
                catch (Exception exAc)
                {
                    // Errors are logged through the debug form, so evaluation failures never reach
                    // the caller.
                    dbgForm.LogMessage("AircraftModel9 约束评估错误：" + exAc.Message);
                }
            }
        }
    }
}
