/*
 * Reads and normalises the wind direction for route generation, strips earlier generated mission
 * rows through the planner's undo broker, and runs the mode-two takeoff and landing preview. The
 * mode-two window is built with three callbacks. One computes a preview. The other two write a
 * prepared preview. Building a preview copies the profile, waypoints and Home into a snapshot on
 * the calling thread, then hands it to a shared worker. There a separate host form is loaded from
 * the snapshot, so the existing takeoff and landing planners run against that data instead of this
 * form. The worker tries seeded candidates until both routes succeed, then moves their engines and
 * evidence into the preview, which owns them from then on.
 */
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using GMap.NET.WindowsForms.ToolTips;
using MissionPlanner;
using MissionPlanner.GCSViews;
using MissionPlanner.Graphs;
using MissionPlanner.Maps;
using MissionPlanner.Plugin;
using MissionPlanner.Utilities;
using MissionPlanner.WaypointUndo;
using ElroTec;
using RotateWaypointsPlugin;
using RotateWaypointsPlugin.NativeSync;
using RotateWaypointsPlugin1;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MissionPlanner.Plugins
{
    public partial class LandingPointGeneratorForm : Form
    {
        /// <summary>
        /// Has three outcomes. It returns true with a null direction when the wind checkbox is
        /// missing or unchecked. It returns true with a value in [0, 360) when the text parses. It
        /// returns false only when wind is enabled but the text is unusable. With showMessage false
        /// the failure produces no dialog.
        /// </summary>
        private bool TryReadWindDirectionFromUi(bool showMessage, out double? windDirectionDegOpt)
        {
            // Cleared first so every return path, including the false one, leaves a defined value.
            windDirectionDegOpt = null;

            // A null checkbox counts as "no wind" rather than an error, so generation goes ahead
            // without a wind constraint.
            if (_chkHasWind == null || !_chkHasWind.Checked)
            {
                return true;
            }

            double normalized;
            // A null text box passes null, which the parser rejects through its empty-text check.
            // For example, " 270.5° " yields 270.5 and "-90" yields 270.
            if (TryParseWindDirectionDegrees(_txtWindDirection == null ? null : _txtWindDirection.Text, out normalized))
            {
                windDirectionDegOpt = normalized;
                return true;
            }

            if (showMessage)
            {
                MessageBox.Show(
                    "风向输入不正确，本次没有生成航线。\n\n请只输入 0 到 360 之间的角度数值，例如 90 或 270.5。\n修正后请重新生成起降航线。",
                    "风向输入不正确",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            // windDirectionDegOpt is still null on this path.
            return false;
        }

        /// <summary>
        /// An active mode-two profile replaces the checkbox and text box as the wind source.
        /// Without one, the decision falls through to TryReadWindDirectionFromUi with the same
        /// showMessage flag.
        /// </summary>
        private bool TryResolveWindDirectionForCurrentMode(bool showMessage, out double? windDirectionDegOpt)
        {
            windDirectionDegOpt = null;

            if (_activeMathMode2Profile != null)
            {
                string validateError;
                // An invalid profile stops the write with the profile's own validation text
                // instead of falling back to the UI values.
                if (!_activeMathMode2Profile.TryValidate(out validateError))
                {
                    if (showMessage)
                    {
                        MessageBox.Show(
                            "指定模式的风向设置无效，本次没有写入任务。\n\n" + validateError,
                            "指定模式设置有误",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                    return false;
                }

                // Bridge state, when present, takes precedence over the profile's wind values.
                // Either source yields null when its HasWind is false, so a stored direction is
                // ignored while wind is off.
                windDirectionDegOpt = _activeMode2BridgeState != null
                    ? (_activeMode2BridgeState.HasWind ? (double?)_activeMode2BridgeState.WindDirectionDegrees : null)
                    : (_activeMathMode2Profile.HasWind ? (double?)_activeMathMode2Profile.WindDirectionDegrees : null);
                return true;
            }

            return TryReadWindDirectionFromUi(showMessage, out windDirectionDegOpt);
        }

        /// <summary>
        /// Maps free-form angle text into [0, 360). The text is cleaned by NormalizeWindAngleText,
        /// parsed as a double, refused if NaN or infinite, then wrapped. On empty or unparsable
        /// input it returns false with normalizedDeg left at 0.
        /// </summary>
        private static bool TryParseWindDirectionDegrees(string text, out double normalizedDeg)
        {
            normalizedDeg = 0.0;

            string normalized = NormalizeWindAngleText(text);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            double parsed;
            // The invariant culture is tried first, and the current culture only gets text the
            // invariant parse refuses. The normaliser has already turned every comma into a dot,
            // so "1,000" arrives as "1.000" and reads as 1.
            if (!double.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed) &&
                !double.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out parsed))
            {
                return false;
            }

            // Text such as "NaN" or "Infinity" can parse successfully, so it is refused here
            // before the modulo would carry it into the result.
            if (double.IsNaN(parsed) || double.IsInfinity(parsed))
            {
                return false;
            }

            // C# % keeps the sign of the dividend, so negatives need the +360 step. For example,
            // -90 % 360 is -90, which becomes 270. 450 becomes 90, and 360 becomes 0.
            parsed = parsed % 360.0;
            if (parsed < 0.0)
            {
                parsed += 360.0;
            }
            normalizedDeg = parsed;
            return true;
        }

        /// <summary>
        /// Delegates unchanged to NormalizeWindNumberText, so both names clean text by identical
        /// rules.
        /// </summary>
        private static string NormalizeWindAngleText(string text)
        {
            return NormalizeWindNumberText(text);
        }

        /// <summary>
        /// Rewrites user text into something double.TryParse can read. Full-width digits become
        /// ASCII and degree marks are dropped. The listed dot, comma, plus and dash variants become
        /// '.', '+' or '-', and every whitespace character is removed. All other characters are
        /// kept, so the parser can still reject them. Example: "９０．５ 度" becomes "90.5".
        /// </summary>
        private static string NormalizeWindNumberText(string text)
        {
            // Null, empty and all-whitespace text all become an empty string, which
            // TryParseWindDirectionDegrees treats as invalid.
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(text.Length);
            string source = text;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                // The full-width digits ０ to ９ are contiguous code points. Subtracting '０'
                // therefore gives the digit value 0–9, and adding that to '0' yields the ASCII
                // digit.
                if (c >= '０' && c <= '９')
                {
                    sb.Append((char)('0' + (c - '０')));
                    continue;
                }

                switch (c)
                {
                    // Degree-like marks and the CJK degree character are dropped wherever they
                    // appear, so "90°" and "°90" both reduce to "90".
                    case '°':
                    case 'º':
                    case '度':
                        continue;
                    // Ideographic and full-width full stops count as decimal points. A '。' typed
                    // after a number therefore becomes a trailing '.', as in "90.".
                    case '.':
                    case '。':
                    case '．':
                        sb.Append('.');
                        continue;
                    // Commas, ASCII or full-width, are read as decimal separators, never as group
                    // separators. So "270,5" becomes "270.5".
                    case ',':
                    case '，':
                        sb.Append('.');
                        continue;
                    case '+':
                    case '＋':
                        sb.Append('+');
                        continue;
                    // En dash, em dash and full-width hyphen are folded into '-'. A pasted "–90"
                    // therefore parses and wraps to 270.
                    case '-':
                    case '–':
                    case '—':
                    case '－':
                        sb.Append('-');
                        continue;
                }

                // Whitespace anywhere in the text is removed, so "2 7 0" is read as 270. Other
                // unlisted characters stay and make the later parse fail.
                if (!char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                }
            }

            // The result is empty when the input held only whitespace and degree marks, such as "°
            // ", and the caller rejects it.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// 起降自动任务回退如今必须位于 Mission Planner 的全局可逆事务中。
        /// 插件只能申请原子撤除带插件指纹的上一轮航线点；若撤回系统或所有权检查不可用，
        /// 必须中止写入，绝不降级为直接 Rows.Remove 或 Rows.Clear。
        /// </summary>
        private bool RemovePreviouslyGeneratedRows(string segment)
        {
            // With no planner instance or no waypoint grid there are no rows to strip. The method
            // then reports success, so the caller continues its write.
            FlightPlanner planWindow = MissionPlanner.GCSViews.FlightPlanner.instance;
            DataGridView grid = planWindow == null ? null : FindWaypointGrid(planWindow);
            if (grid == null)
            {
                return true;
            }

            // The Ordinal comparison means only the exact "AUTO_TAKEOFF" value selects the takeoff
            // label. Every other segment, including null or different casing, gets the landing
            // label.
            string label = string.Equals(segment, "AUTO_TAKEOFF", StringComparison.Ordinal)
                ? "旧起飞航线"
                : "旧降落航线";

            bool changed;
            string reason;
            // changed reports whether the broker actually removed rows. reason carries the refusal
            // text when the call fails.
            if (!TakeoffLandingGeneratedUndoBroker.TryRemoveGeneratedSegmentForReplacement(
                    grid, segment, label, out changed, out reason))
            {
                // A null reason is logged as an empty string and replaced by a default text in the
                // dialog, so the user always sees an explanation.
                SaBinaryBlackBoxLog.Record("TakeoffLandingUndo", "ReplaceRoute.RemoveRejected",
                    SaBinaryBlackBoxLog.Level.Error,
                    "segment", segment,
                    "reason", reason ?? string.Empty);
                MessageBox.Show(
                    "无法安全替换上一轮自动生成航线。\n\n" + (reason ?? "撤回系统当前不可用。"),
                    "无法替换自动航线",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            // Fingerprints, the debug log and the redraw are touched only when rows were really
            // removed. A successful call that removed nothing leaves this segment's recorded
            // fingerprints in place.
            if (changed)
            {
                RemoveGeneratedRouteFingerprints(segment);
                var debug = QuantumModelDebugForm.Current;
                if (debug != null)
                {
                    debug.LogMessage("[任务重建] 已通过可逆事务剥离上一轮自动生成的 " + segment +
                        " 点；撤回可恢复原航线。");
                }

                // Returning true after a swallowed refresh error keeps the result matched to the
                // removal, which has already happened.
                try { planWindow.Refresh(); } catch { /* 绘图刷新不参与原子写入事务 */ }
            }

            return true;
        }

        /// <summary>
        /// Opens the parameter window on a clone of the saved mode-two profile, or of the default
        /// profile when none is saved. Edits made in the window therefore never change
        /// _mathMode2Profile directly.
        /// </summary>
        private TakeoffLandingMathParameterForm CreateMathMode2Form()
        {
            TakeoffLandingMathProfile initialProfile = (_mathMode2Profile ?? TakeoffLandingMathProfile.CreateDefault()).Clone();
            if (initialProfile.TakeoffAirspace != null)
            {
                // Takeoff airspace and both avoidance options start disabled on every open,
                // whatever the saved profile held. The user has to switch them on again in the
                // window.
                initialProfile.TakeoffAirspace.Enabled = false;
            }
            if (initialProfile.TakeoffAvoidance != null)
            {
                initialProfile.TakeoffAvoidance.Enabled = false;
            }
            if (initialProfile.LandingAvoidance != null)
            {
                initialProfile.LandingAvoidance.Enabled = false;
            }

            // The window receives three callbacks. The first computes a preview asynchronously.
            // The other two write a prepared preview through WritePreparedMode2Preview and differ
            // only in the boolean passed.
            return new TakeoffLandingMathParameterForm(
                initialProfile,
                (profile, cancellationToken) => BuildMode2PreviewAsync(profile, cancellationToken),
                (preview, profile) => WritePreparedMode2Preview(preview, profile, true),
                (preview, profile) => WritePreparedMode2Preview(preview, profile, false));
        }

        /// <summary>
        /// Keeps at most one parameter window. A live one is brought to the front; otherwise a new
        /// one is created and shown owned by this form.
        /// </summary>
        private void OpenMathMode2Window()
        {
            if (_mathMode2Form != null && !_mathMode2Form.IsDisposed)
            {
                _mathMode2Form.Activate();
                return;
            }

            _mathMode2Form = CreateMathMode2Form();
            // Clearing the field on close lets the next call build a fresh window instead of
            // activating a disposed one.
            _mathMode2Form.FormClosed += (sender, e) => { _mathMode2Form = null; };
            _mathMode2Form.Show(this);
        }

        /// <summary>
        /// Snapshot capture runs synchronously on the calling thread because it reads this form's
        /// fields and the planner. Only ComputeMode2Preview is handed to RunModelWork, with the
        /// same cancellation token. A failed capture returns an already completed task holding the
        /// invalid preview.
        /// </summary>
        private Task<TakeoffLandingMathPreview> BuildMode2PreviewAsync(TakeoffLandingMathProfile profile, CancellationToken cancellationToken)
        {
            Mode2PreviewSnapshot snapshot;
            TakeoffLandingMathPreview failure;
            if (!TryCaptureMode2PreviewSnapshot(profile, out snapshot, out failure))
            {
                return Task.FromResult(failure);
            }

            return QuantumExecutionEquilibrium93.Shared.RunModelWork(
                delegate { return ComputeMode2Preview(snapshot, cancellationToken); },
                cancellationToken);
        }

        /// <summary>
        /// Validates the profile and copies everything the background calculation reads, so the
        /// worker needs no live form state. On failure, snapshot is null and failure is an invalid
        /// preview with Error set. On success, failure is null.
        /// </summary>
        private bool TryCaptureMode2PreviewSnapshot(TakeoffLandingMathProfile profile, out Mode2PreviewSnapshot snapshot, out TakeoffLandingMathPreview failure)
        {
            snapshot = null;
            failure = new TakeoffLandingMathPreview { IsValid = false };

            if (profile == null)
            {
                failure.Error = "模式二参数为空。";
                return false;
            }

            string validateError;
            if (!profile.TryValidate(out validateError))
            {
                failure.Error = validateError;
                return false;
            }

            TakeoffLandingMathProfile clonedProfile = profile.Clone();
            // A seed of 0 is replaced before the baseline key is built. The key and the later
            // calculation therefore see the same seed.
            if (clonedProfile.CalculationSeed == 0)
            {
                clonedProfile.CalculationSeed = CreateFallbackMode2CalculationSeed();
            }

            // Waypoints are re-read from the planner first. A failed refresh and an empty mission
            // both stop the preview, because there is nothing to attach routes to.
            if (!TryRefreshWaypointsFromFlightPlanner() || _waypoints == null || _waypoints.Length == 0)
            {
                failure.Error = "没有读取到当前 Mission Planner 任务，无法生成图形预览。";
                return false;
            }
            // All three Home values are required, since the preview's coordinate frame is built
            // from Home.
            if (!_homeLatDeg.HasValue || !_homeLonDeg.HasValue || !_homeAltMeters.HasValue)
            {
                failure.Error = "没有读取到 Home，无法建立预览坐标系。";
                return false;
            }

            // A new array detaches the snapshot from _waypoints. A later refresh that reassigns
            // the field or replaces its slots does not change what the worker reads.
            var copiedWaypoints = new NativeWaypointSimple[_waypoints.Length];
            System.Array.Copy(_waypoints, copiedWaypoints, _waypoints.Length);
            snapshot = new Mode2PreviewSnapshot
            {
                Profile = clonedProfile,
                Waypoints = copiedWaypoints,
                NativeHeader = _nativeHeader,
                HomeLat = _homeLatDeg.Value,
                HomeLon = _homeLonDeg.Value,
                HomeAlt = _homeAltMeters.Value,
                MissionBaselineKey = BuildMode2MissionBaselineKey(clonedProfile)
            };
            failure = null;
            return true;
        }

        /// <summary>
        /// Runs on the worker against the snapshot. It fills a preview header from the profile,
        /// loads a private host form from the snapshot, then tries seeded candidates until both a
        /// takeoff and a landing route succeed. On success the preview owns both engines and their
        /// evidence. When the search is exhausted, the preview comes back invalid with Error set.
        /// Any exception disposes the preview and propagates.
        /// </summary>
        private TakeoffLandingMathPreview ComputeMode2Preview(Mode2PreviewSnapshot snapshot, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (snapshot == null || snapshot.Profile == null)
            {
                return new TakeoffLandingMathPreview { IsValid = false, Error = "模式二参数快照不存在。" };
            }

            // Working on a clone leaves snapshot.Profile exactly as it was captured.
            TakeoffLandingMathProfile profile = snapshot.Profile.Clone();
            // The provisional id is "R-" plus the seed's unsigned value as eight hex digits, so
            // seed -1 gives "R-FFFFFFFF"; a successful pairing replaces it. Initial path point
            // counts come from the profile only in ExactUserDistancePointCount mode. Any other
            // budget mode reports 6.
            var preview = new TakeoffLandingMathPreview
            {
                IsValid = false,
                CalculationSeed = profile.CalculationSeed,
                CalculationId = "R-" + ((uint)profile.CalculationSeed).ToString("X8", CultureInfo.InvariantCulture),
                HybridGpuEnabled = profile.EnableHybridGpu,
                HybridCandidateBatchSize = profile.HybridCandidateBatchSize,
                CandidateAttemptLimit = profile.CandidateAttemptLimit,
                HybridComputeStatus = QuantumHybridComputeService.Shared.GetConfiguredStatusText(profile.EnableHybridGpu),
                MissionBaselineKey = snapshot.MissionBaselineKey,
                WindEnabled = profile.HasWind,
                WindDirectionDegrees = profile.WindDirectionDegrees,
                TakeoffAirspaceEnabled = profile.TakeoffAirspace != null && profile.TakeoffAirspace.Enabled,
                TakeoffAirspaceSummary = string.Empty,
                TakeoffAvoidanceEnabled = profile.TakeoffAvoidance != null && profile.TakeoffAvoidance.Enabled,
                LandingAvoidanceEnabled = profile.LandingAvoidance != null && profile.LandingAvoidance.Enabled,
                TakeoffAvoidanceSummary = string.Empty,
                LandingAvoidanceSummary = string.Empty,
                TakeoffHeightMeters = profile.TakeoffHeightMeters,
                LandingHeightMeters = profile.LandingHeightMeters,
                LandingNearDistanceMeters = profile.LandingNearDistanceMeters,
                TakeoffSlopePercent = profile.Takeoff.MaxSlopePercent,
                LandingSlopePercent = profile.Landing.MaxSlopePercent,
                TakeoffInitialPathPoints = profile.Takeoff.PointBudgetMode == TakeoffLandingPointBudgetMode.ExactUserDistancePointCount
                    ? profile.Takeoff.ComputeInitialPathLength()
                    : 6,
                TakeoffMaximumPathPoints = profile.Takeoff.ComputeMaxPathPoints(),
                LandingInitialPathPoints = profile.Landing.PointBudgetMode == TakeoffLandingPointBudgetMode.ExactUserDistancePointCount
                    ? profile.Landing.ComputeInitialPathLength()
                    : 6,
                LandingMaximumPathPoints = profile.Landing.ComputeMaxPathPoints(),
                TakeoffRequestedControlledPoints = profile.Takeoff.UserDistancePointCount,
                LandingRequestedControlledPoints = profile.Landing.UserDistancePointCount,
                TakeoffPointBudgetMode = profile.Takeoff.PointBudgetMode,
                LandingPointBudgetMode = profile.Landing.PointBudgetMode
            };
            // Logged before any planning starts, so the begin record exists even when the
            // calculation is later cancelled or fails.
            RecordMode2CalculationBeginNoThrow(snapshot, profile, preview);

            // A separate form instance, built with the boolean constructor, acts as the
            // calculation host. The planners called below read instance fields, so loading those
            // fields from the snapshot makes them plan on the copied data instead of this form's.
            LandingPointGeneratorForm host = new LandingPointGeneratorForm(true);
            host._waypoints = snapshot.Waypoints;
            host._nativeHeader = snapshot.NativeHeader;
            host._homeLatDeg = snapshot.HomeLat;
            host._homeLonDeg = snapshot.HomeLon;
            host._homeAltMeters = snapshot.HomeAlt;
            host._configuredTakeoffHeightMeters = profile.TakeoffHeightMeters;
            host._configuredLandingHeightMeters = profile.LandingHeightMeters;
            host._configuredLandingNearDistanceMeters = profile.LandingNearDistanceMeters;
            // Engines and seed evidence start null. An engine found after a planner call can
            // therefore only come from that call.
            host._engine = null;
            host._landingEngine = null;
            host._activeMathMode2Profile = profile.Clone();
            host._activeMode2BridgeState = null;
            host._mode2TakeoffSeedEvidence = null;
            host._mode2LandingSeedEvidence = null;
            host._mode2CancellationToken = cancellationToken;
            bool success = false;

            try
            {
                // The takeoff reference altitude is that of the first non-home waypoint with valid
                // coordinates. It falls back to the profile's takeoff height when no waypoint
                // qualifies.
                double takeoffHomeAlt = profile.TakeoffHeightMeters;
                for (int i = 0; i < snapshot.Waypoints.Length; i++)
                {
                    NativeWaypointSimple wp = snapshot.Waypoints[i];
                    if (wp.IsHome == 0 && IsValidLatLng(wp.Lat, wp.Lng))
                    {
                        takeoffHomeAlt = wp.Alt;
                        break;
                    }
                }

                // The landing reference scans from the end and takes the last such waypoint's
                // altitude, falling back to the landing height.
                double landingMissionEndAlt = profile.LandingHeightMeters;
                for (int i = snapshot.Waypoints.Length - 1; i >= 0; i--)
                {
                    NativeWaypointSimple wp = snapshot.Waypoints[i];
                    if (wp.IsHome == 0 && IsValidLatLng(wp.Lat, wp.Lng))
                    {
                        landingMissionEndAlt = wp.Alt;
                        break;
                    }
                }

                Mode2AvoidanceContext avoidanceContext;
                string avoidanceError;
                // A context error ends the calculation with an invalid preview. A successful call
                // may still return no context, which the code below treats as avoidance off for
                // both routes.
                if (!TryBuildMode2AvoidanceContext(snapshot, profile, out avoidanceContext, out avoidanceError))
                {
                    preview.Error = avoidanceError;
                    return preview;
                }
                // With avoidance enabled, the avoidance points' altitudes replace the
                // mission-derived reference altitudes found above.
                if (avoidanceContext != null && avoidanceContext.HasTakeoff)
                {
                    takeoffHomeAlt = avoidanceContext.TakeoffPoint.Alt;
                }
                if (avoidanceContext != null && avoidanceContext.HasLanding)
                {
                    landingMissionEndAlt = avoidanceContext.LandingPoint.Alt;
                }
                // Each summary reads "未启用" unless its side of the avoidance context is active.
                preview.TakeoffAvoidanceSummary = avoidanceContext == null || !avoidanceContext.HasTakeoff
                    ? "未启用"
                    : avoidanceContext.TakeoffSummary;
                preview.LandingAvoidanceSummary = avoidanceContext == null || !avoidanceContext.HasLanding
                    ? "未启用"
                    : avoidanceContext.LandingSummary;

                // With PreserveLandingApproachAltitudeOnWriteback set, the mission end altitude is
                // used directly and clamped at zero, so -5 m becomes 0. Otherwise the engine
                // derives the approach altitude from end altitude, landing height, near distance
                // and maximum landing slope.
                double landingApproachAlt = profile.PreserveLandingApproachAltitudeOnWriteback
                    ? System.Math.Max(0.0, landingMissionEndAlt)
                    : ElroTecEngine.ComputeMode2LandingApproachAltitude93(
                        landingMissionEndAlt,
                        profile.LandingHeightMeters,
                        profile.LandingNearDistanceMeters,
                        profile.Landing.MaxSlopePercent);
                preview.LandingApproachHeightMeters = landingApproachAlt;
                // These are the required horizontal distances. Takeoff climbs from 0 to the
                // takeoff reference altitude. Landing spans the landing height to the approach
                // altitude. Each is limited by its own maximum slope.
                preview.TakeoffDreqMeters = ElroTecEngine.ComputeMode2SlopeDistance93(0.0, takeoffHomeAlt, profile.Takeoff.MaxSlopePercent);
                preview.LandingDreqMeters = ElroTecEngine.ComputeMode2SlopeDistance93(profile.LandingHeightMeters, landingApproachAlt, profile.Landing.MaxSlopePercent);

                // The mission route starts with Home labelled "H", then lists each non-home
                // waypoint with valid coordinates.
                AddMode2PreviewPoint(preview.MissionRoute, snapshot.HomeLat, snapshot.HomeLon, snapshot.HomeAlt, "H", true, false, 0, 0.0, true);
                for (int i = 0; i < snapshot.Waypoints.Length; i++)
                {
                    NativeWaypointSimple wp = snapshot.Waypoints[i];
                    if (wp.IsHome == 0 && IsValidLatLng(wp.Lat, wp.Lng))
                    {
                        // Labels use the array index plus one, not a running count, so skipped
                        // entries leave gaps. If index 0 is Home, the first mission point is "M2".
                        AddMode2PreviewPoint(preview.MissionRoute, wp.Lat, wp.Lng, wp.Alt, "M" + (i + 1).ToString(CultureInfo.InvariantCulture), false, false, 0, 0.0, true);
                    }
                }

                // Wind comes only from the profile here; the bridge state is not consulted.
                // mountain stays null for every attempt below.
                double? windDeg = profile.HasWind ? (double?)profile.WindDirectionDegrees : null;
                MountainUI? mountain = null;
                Mode2TakeoffAirspaceContext airspaceContext;
                string airspaceError;
                // An airspace error ends the calculation. A null context keeps plain mode two,
                // with the "not enabled" summary.
                if (!TryBuildMode2TakeoffAirspaceContext(snapshot, profile, out airspaceContext, out airspaceError))
                {
                    preview.Error = airspaceError;
                    return preview;
                }
                preview.TakeoffAirspaceSummary = airspaceContext == null
                    ? "未启用（保持普通指定模式）"
                    : airspaceContext.Summary;

                // Four attempts are allowed per configured candidate, clamped to the range 16 to
                // 64. A limit of 2 gives 8, raised to 16. A limit of 10 gives 40. A limit of 20
                // gives 80, capped at 64.
                int candidateLimit = Math.Max(16, Math.Min(64, profile.CandidateAttemptLimit * 4));
                string lastTakeoffStatus = string.Empty;
                string lastLandingStatus = string.Empty;
                ElroTecEngine takeoffEngine = null;
                ElroTecEngine landingEngine = null;
                TakeoffLandingParameterizedAdapter.SeedEvidence takeoffEvidence = null;
                TakeoffLandingParameterizedAdapter.SeedEvidence landingEvidence = null;
                PlanResult takeoffPlan = default(PlanResult);
                PlanResult landingPlan = default(PlanResult);
                string takeoffCountStatus = string.Empty;
                string landingCountStatus = string.Empty;
                int takeoffUserPoints = 0;
                int takeoffRepairPoints = 0;
                int landingUserPoints = 0;
                int landingRepairPoints = 0;
                int takeoffSeed = 0;
                int landingSeed = 0;
                // Both indices stay -1 until that route succeeds; they then record the pass that
                // produced the kept route.
                int takeoffCalculationIndex = -1;
                int landingCalculationIndex = -1;
                try
                {
                    // Each pass tries only the routes still missing. The first takeoff success and
                    // the first landing success are kept independently, so they can come from
                    // different passes, such as takeoff at pass 0 and landing at pass 3.
                    for (int candidate = 0; candidate < candidateLimit; candidate++)
                    {
                        host.ThrowIfMode2CalculationCancelled();
                        if (takeoffEngine == null)
                        {
                            // Each takeoff attempt gets its own seed, derived from the base seed,
                            // the pass index and the route kind.
                            int takeoffAttemptSeed = DeriveMode2RouteAttemptSeed(profile.CalculationSeed, candidate, true);
                            // A fresh profile clone carries that seed into the planner. Bridge
                            // state and evidence are reset, and any engine left by an earlier
                            // failed attempt is disposed before planning.
                            host._activeMathMode2Profile = profile.Clone();
                            host._activeMathMode2Profile.CalculationSeed = takeoffAttemptSeed;
                            host._activeMode2BridgeState = null;
                            host._mode2TakeoffSeedEvidence = null;
                            DisposeHostTakeoffEngine(host);

                            PlanResult takeoffResult;
                            // Home and waypoints are saved so the overrides below last only for
                            // this planner call. .Value cannot throw here, because the host's Home
                            // was set from the snapshot's plain doubles.
                            double? savedHomeLat = host._homeLatDeg;
                            double? savedHomeLon = host._homeLonDeg;
                            double? savedHomeAlt = host._homeAltMeters;
                            double widenedHomeLat = savedHomeLat.Value;
                            double widenedHomeLon = savedHomeLon.Value;
                            double widenedHomeAlt = savedHomeAlt.Value;
                            NativeWaypointSimple[] savedWaypoints = host._waypoints;
                            try
                            {
                                // Takeoff avoidance swaps in its own waypoint list. An airspace
                                // context moves Home to its continuation point while keeping the
                                // Home altitude.
                                if (avoidanceContext != null && avoidanceContext.HasTakeoff)
                                {
                                    host._waypoints = avoidanceContext.TakeoffWaypoints;
                                }
                                if (airspaceContext != null)
                                {
                                    host._homeLatDeg = airspaceContext.ContinuationHomeLat;
                                    host._homeLonDeg = airspaceContext.ContinuationHomeLon;
                                    host._homeAltMeters = widenedHomeAlt;
                                }
                                takeoffResult = host.PlanTakeoffWorldline(windDeg, mountain);
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation escapes the candidate loop. Any other exception
                                // fails only this attempt, with its message kept as the failure
                                // text.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                takeoffResult = new PlanResult
                                {
                                    Success = false,
                                    TakeoffPoints = new List<GeoPoint>(),
                                    LandingPoints = new List<GeoPoint>(),
                                    FailureMessage = "起飞后台只读计算异常：" + ex.Message
                                };
                            }
                            finally
                            {
                                // Restores the original waypoints and Home even when planning
                                // throws, because the widened values were copied from the saved
                                // ones before any override. The landing attempt and the next pass
                                // therefore see unmodified host state.
                                host._waypoints = savedWaypoints;
                                host._homeLatDeg = widenedHomeLat;
                                host._homeLonDeg = widenedHomeLon;
                                host._homeAltMeters = widenedHomeAlt;
                            }
                            // Post-processing applies only to successful plans, in a fixed order:
                            // the avoidance point is appended first, then the airspace plan is
                            // combined.
                            if (takeoffResult.Success && avoidanceContext != null && avoidanceContext.HasTakeoff)
                            {
                                takeoffResult = AppendMode2TakeoffAvoidancePoint(takeoffResult, avoidanceContext.TakeoffPoint);
                            }
                            if (takeoffResult.Success && airspaceContext != null)
                            {
                                takeoffResult = CombineMode2TakeoffAirspacePlan(takeoffResult, airspaceContext);
                            }
                            // A takeoff counts only when the result succeeded and the host holds
                            // an engine. A failed attempt records its status for the final error
                            // and disposes any engine it left.
                            if (!takeoffResult.Success || host._engine == null)
                            {
                                lastTakeoffStatus = BuildMode2PlanFailureText(takeoffResult, "当前候选无法生成满足全部约束的起飞航线。");
                                DisposeHostTakeoffEngine(host);
                            }
                            else
                            {
                                // The engine and evidence are moved out of the host and the host
                                // fields are nulled. Later host cleanup therefore cannot dispose
                                // the engine that is kept.
                                ElroTecEngine candidateTakeoffEngine = host._engine;
                                TakeoffLandingParameterizedAdapter.SeedEvidence candidateTakeoffEvidence = host._mode2TakeoffSeedEvidence;
                                host._engine = null;
                                host._mode2TakeoffSeedEvidence = null;
                                int candidateUserPoints;
                                int candidateRepairPoints;
                                string candidateCountStatus = BuildMode2PointCountStatus(
                                    profile.Takeoff,
                                    candidateTakeoffEngine,
                                    candidateTakeoffEvidence,
                                    out candidateUserPoints,
                                    out candidateRepairPoints);
                                // Once takeoffEngine is non-null, later passes skip takeoff
                                // planning and keep this result.
                                takeoffEngine = candidateTakeoffEngine;
                                takeoffEvidence = candidateTakeoffEvidence;
                                takeoffPlan = ClonePlanResult(takeoffResult);
                                takeoffCountStatus = candidateCountStatus;
                                takeoffUserPoints = candidateUserPoints;
                                takeoffRepairPoints = candidateRepairPoints;
                                takeoffSeed = takeoffAttemptSeed;
                                takeoffCalculationIndex = candidate;
                            }
                        }

                        host.ThrowIfMode2CalculationCancelled();
                        if (landingEngine == null)
                        {
                            // Landing attempts mirror the takeoff steps with their own seed,
                            // evidence and engine fields. Home is not overridden for landing.
                            int landingAttemptSeed = DeriveMode2RouteAttemptSeed(profile.CalculationSeed, candidate, false);
                            host._activeMathMode2Profile = profile.Clone();
                            host._activeMathMode2Profile.CalculationSeed = landingAttemptSeed;
                            host._activeMode2BridgeState = null;
                            host._mode2LandingSeedEvidence = null;
                            DisposeHostLandingEngine(host);

                            PlanResult landingResult;
                            NativeWaypointSimple[] savedWaypoints = host._waypoints;
                            try
                            {
                                if (avoidanceContext != null && avoidanceContext.HasLanding)
                                {
                                    host._waypoints = avoidanceContext.LandingWaypoints;
                                }
                                // Landing planning receives the profile's landing height and near
                                // distance, the fixed value 64 and the form's hard and preferred
                                // vertex angle constants.
                                landingResult = host.PlanLandingWorldline(
                                    windDeg,
                                    mountain,
                                    profile.LandingHeightMeters,
                                    profile.LandingNearDistanceMeters,
                                    64,
                                    LandingPointGeneratorForm.HardVertexAngleMinDeg,
                                    LandingPointGeneratorForm.PreferredVertexAngleDeg);
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                landingResult = new PlanResult
                                {
                                    Success = false,
                                    TakeoffPoints = new List<GeoPoint>(),
                                    LandingPoints = new List<GeoPoint>(),
                                    FailureMessage = "降落后台只读计算异常：" + ex.Message
                                };
                            }
                            finally
                            {
                                // Only the waypoints were swapped for landing, so only they are
                                // restored.
                                host._waypoints = savedWaypoints;
                            }
                            if (landingResult.Success && avoidanceContext != null && avoidanceContext.HasLanding)
                            {
                                // The landing avoidance point is prepended to a successful plan,
                                // whereas the takeoff side appends its point.
                                landingResult = PrependMode2LandingAvoidancePoint(landingResult, avoidanceContext.LandingPoint);
                            }
                            if (!landingResult.Success || host._landingEngine == null)
                            {
                                lastLandingStatus = BuildMode2PlanFailureText(landingResult, "当前候选无法生成满足全部约束的降落航线。");
                                DisposeHostLandingEngine(host);
                            }
                            else
                            {
                                // Ownership moves out of the host exactly as on the takeoff side,
                                // so host cleanup cannot dispose the kept landing engine.
                                ElroTecEngine candidateLandingEngine = host._landingEngine;
                                TakeoffLandingParameterizedAdapter.SeedEvidence candidateLandingEvidence = host._mode2LandingSeedEvidence;
                                host._landingEngine = null;
                                host._mode2LandingSeedEvidence = null;
                                int candidateUserPoints;
                                int candidateRepairPoints;
                                string candidateCountStatus = BuildMode2PointCountStatus(
                                    profile.Landing,
                                    candidateLandingEngine,
                                    candidateLandingEvidence,
                                    out candidateUserPoints,
                                    out candidateRepairPoints);
                                landingEngine = candidateLandingEngine;
                                landingEvidence = candidateLandingEvidence;
                                landingPlan = ClonePlanResult(landingResult);
                                landingCountStatus = candidateCountStatus;
                                landingUserPoints = candidateUserPoints;
                                landingRepairPoints = candidateRepairPoints;
                                landingSeed = landingAttemptSeed;
                                landingCalculationIndex = candidate;
                            }
                        }

                        // Both routes are ready. The id becomes "P-T" plus the takeoff seed in
                        // hex, then "-L" plus the landing seed; seeds 1 and 255 give
                        // "P-T00000001-L000000FF". CalculationSeed goes back to the base seed, and
                        // the status texts show 1-based pass numbers.
                        if (takeoffEngine != null && landingEngine != null)
                        {
                            TakeoffLandingMathPreview wp = preview;
                            string takeoffCalculationId = "P-T" + ((uint)takeoffSeed).ToString("X8", CultureInfo.InvariantCulture);
                            string landingCalculationId = "-L" + ((uint)landingSeed).ToString("X8", CultureInfo.InvariantCulture);
                            wp.CalculationSeed = profile.CalculationSeed;
                            wp.CalculationId = takeoffCalculationId + landingCalculationId;
                            wp.TakeoffSucceeded = true;
                            wp.LandingSucceeded = true;
                            wp.TakeoffStatus = "起飞候选 " + (takeoffCalculationIndex + 1).ToString(CultureInfo.InvariantCulture) +
                                " 独立通过，并与降落结果原子提交。" + takeoffCountStatus;
                            wp.LandingStatus = "降落候选 " + (landingCalculationIndex + 1).ToString(CultureInfo.InvariantCulture) +
                                " 独立通过，并与起飞结果原子提交。" + landingCountStatus;
                            wp.TakeoffActualUserDistancePoints = takeoffUserPoints;
                            wp.TakeoffActualRepairPoints = takeoffRepairPoints;
                            wp.LandingActualUserDistancePoints = landingUserPoints;
                            wp.LandingActualRepairPoints = landingRepairPoints;
                            host.BuildMode2TakeoffPreviewRoute(wp.TakeoffRoute, takeoffPlan);
                            host.BuildMode2LandingPreviewRoute(wp.LandingRoute, landingPlan);
                            wp.PreparedTakeoffPlan = ClonePlanResult(takeoffPlan);
                            wp.PreparedLandingPlan = ClonePlanResult(landingPlan);
                            // The preview takes ownership of both engines and both evidence
                            // objects. The locals are nulled and success is set below, so neither
                            // finally block disposes them.
                            wp.PreparedTakeoffEngine = takeoffEngine;
                            wp.PreparedLandingEngine = landingEngine;
                            wp.PreparedTakeoffSeedEvidence = takeoffEvidence;
                            wp.PreparedLandingSeedEvidence = landingEvidence;
                            wp.RoutesComputed = true;
                            wp.IsValid = true;
                            // Re-read after the search, replacing the configured status text
                            // captured when the preview was created.
                            wp.HybridComputeStatus = QuantumHybridComputeService.Shared.LastStatus;
                            RecordMode2CalculationAcceptedNoThrow(preview, profile, takeoffPlan, landingPlan,
                                takeoffEngine, landingEngine, takeoffEvidence, landingEvidence,
                                takeoffSeed, landingSeed, takeoffCalculationIndex, landingCalculationIndex,
                                takeoffCountStatus, landingCountStatus);
                            success = true;
                            takeoffEngine = null;
                            landingEngine = null;
                            takeoffEvidence = null;
                            landingEvidence = null;
                            return preview;
                        }
                    }

                    // The search is exhausted. Resources the preview may hold are released and
                    // both route lists are cleared, so no partial route reaches the window. The
                    // error quotes the attempt count and the last failure text of each route.
                    preview.ReleaseTakeoffResources();
                    preview.ReleaseLandingResources();
                    preview.TakeoffRoute.Clear();
                    preview.LandingRoute.Clear();
                    preview.TakeoffSucceeded = false;
                    preview.LandingSucceeded = false;
                    preview.RoutesComputed = false;
                    preview.IsValid = false;
                    preview.HybridComputeStatus = QuantumHybridComputeService.Shared.LastStatus;
                    preview.Error = "模式二只提交完整的起飞+降落结果。9.3 已分别搜索 " +
                        candidateLimit.ToString(CultureInfo.InvariantCulture) +
                        " 组独立外层种子，并允许 9.3 在每组内部临时扩点、自由调整几何、最终重采样为 N 点；当前仍没有得到可安全写入的完整双路线结果。 起飞最后状态={" +
                        (lastTakeoffStatus ?? string.Empty) + "} 降落最后状态={" + (lastLandingStatus ?? string.Empty) + "}";
                    // The rejected paired decision is logged with the same last statuses shown to
                    // the user.
                    SaBinaryBlackBoxLog.RecordAlgorithmDecision("TakeoffLandingMode2", "PairedCalculation.Final", false,
                        "calculationId", preview.CalculationId ?? string.Empty,
                        "pairedAttemptLimit", candidateLimit,
                        "takeoffLastStatus", lastTakeoffStatus ?? string.Empty,
                        "landingLastStatus", lastLandingStatus ?? string.Empty,
                        "hybridStatus", preview.HybridComputeStatus ?? string.Empty);
                    return preview;
                }
                finally
                {
                    // Only on failure are kept but unpaired engines disposed, for example a
                    // takeoff engine whose landing never succeeded.
                    if (!success)
                    {
                        DisposeEngine(takeoffEngine);
                        DisposeEngine(landingEngine);
                    }
                }
            }
            catch
            {
                // Any exception escaping the search, cancellation included, disposes the preview
                // before it is rethrown.
                preview.Dispose();
                throw;
            }
            finally
            {
                // Runs on every exit. It disposes any engines the host still holds, clears the
                // mode-two fields and disposes the host. Disposal errors are swallowed so they
                // cannot replace the returned preview or the propagating exception.
                DisposeHostTakeoffEngine(host);
                DisposeHostLandingEngine(host);
                host._activeMathMode2Profile = null;
                host._activeMode2BridgeState = null;
                host._mode2TakeoffSeedEvidence = null;
                host._mode2LandingSeedEvidence = null;
                try { host.Dispose(); } catch { }
            }
        }
    }
}
