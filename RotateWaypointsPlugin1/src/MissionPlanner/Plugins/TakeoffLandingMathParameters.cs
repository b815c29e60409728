/*
 * Holds the parameter snapshot for mode two's takeoff and landing route generation, and the
 * preview that carries its results. A TakeoffLandingMathProfile owns one TakeoffLandingMathSection
 * per route, one airspace constraint and two avoidance-point constraints. Its TryValidate checks
 * the global values first, then each constraint, then each section, and last that both routes ask
 * for the same point count. The Clone methods copy every level, so a snapshot can be edited or
 * handed on without touching its source. TakeoffLandingMathPreview keeps the prepared plans and
 * engines for both routes, frees each engine once that route is marked written or the preview is
 * disposed, and builds a readable summary in ToString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ElroTec;
using RotateWaypointsPlugin1;
namespace MissionPlanner.Plugins
{
    /// <summary>描述模式二的一段数学生成参数。该对象不读取 WinForms 控件，也不会直接修改任务航点。</summary>
    internal sealed class TakeoffLandingMathSection
    {
        /// <summary>
        /// Stored as a percent; TryValidate hands it to
        /// ElroTecEngine.IsMode2SlopePercentSupported93 instead of checking a range here.
        /// </summary>
        public double MaxSlopePercent { get; set; }
        public TakeoffLandingPointBudgetMode PointBudgetMode { get; set; }
        /// <summary>
        /// Number of ordinary points for this route; TryValidate accepts 1 to 128, and
        /// BuildDistanceVector and the path-length helpers size their results from it.
        /// </summary>
        public int UserDistancePointCount { get; set; }
        /// <summary>
        /// Copied by Clone and range-checked by TryValidate to 0..128.
        /// </summary>
        public int RepairPointLimit { get; set; }
        /// <summary>
        /// Uniform takes UniformDistanceMeters for every point; any other value makes TryValidate
        /// and BuildDistanceVector read DistancesMeters entry by entry.
        /// </summary>
        public TakeoffLandingDistanceMode DistanceMode { get; set; }
        public double UniformDistanceMeters { get; set; }
        /// <summary>
        /// The private setter keeps one list instance per section; callers change its contents, and
        /// Clone fills the copy's own list instead of sharing this one.
        /// </summary>
        public List<double> DistancesMeters { get; private set; }

        /// <summary>
        /// Defaults are a 10% slope, an exact budget of 5 points, uniform 550 m spacing and an
        /// empty per-point list.
        /// </summary>
        public TakeoffLandingMathSection()
        {
            MaxSlopePercent = 10.0;
            PointBudgetMode = TakeoffLandingPointBudgetMode.ExactUserDistancePointCount;
            UserDistancePointCount = 5;
            RepairPointLimit = 0;
            DistanceMode = TakeoffLandingDistanceMode.Uniform;
            UniformDistanceMeters = 550.0;
            DistancesMeters = new List<double>();
        }

        /// <summary>
        /// Converts the percent to a ratio, e.g. 10 becomes 0.1 and 7.5 becomes 0.075.
        /// </summary>
        public double MaxSlopeFraction { get { return MaxSlopePercent / 100.0; } }

        /// <summary>
        /// Copies every setting into a fresh section; AddRange puts the distances into the copy's
        /// new list, so later edits to either list stay apart.
        /// </summary>
        public TakeoffLandingMathSection Clone()
        {
            TakeoffLandingMathSection copy = new TakeoffLandingMathSection();
            copy.MaxSlopePercent = MaxSlopePercent;
            copy.PointBudgetMode = PointBudgetMode;
            copy.UserDistancePointCount = UserDistancePointCount;
            copy.RepairPointLimit = RepairPointLimit;
            copy.DistanceMode = DistanceMode;
            copy.UniformDistanceMeters = UniformDistanceMeters;
            copy.DistancesMeters.AddRange(DistancesMeters);
            return copy;
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, leaving its message in error;
        /// on success error stays empty. The slope check belongs to the engine, and its message
        /// gives the range as 0% inclusive up to 15% exclusive.
        /// </summary>
        public bool TryValidate(out string error)
        {
            error = string.Empty;
            if (!ElroTecEngine.IsMode2SlopePercentSupported93(MaxSlopePercent))
            {
                error = "坡度必须大于或等于 0%，并且严格小于 15%。输入 15% 或更大值时拒绝生成。";
                return false;
            }
            if (UserDistancePointCount < 1 || UserDistancePointCount > 128)
            {
                error = "每条路线的航点数量必须在 1 至 128 之间。";
                return false;
            }
            if (RepairPointLimit < 0 || RepairPointLimit > 128)
            {
                error = "内部路线设置无效，请重新保存当前设置。";
                return false;
            }
            // In uniform mode only UniformDistanceMeters is checked, and DistancesMeters is
            // ignored even if its length differs from the point count.
            if (DistanceMode == TakeoffLandingDistanceMode.Uniform)
            {
                if (!IsValidDistance(UniformDistanceMeters))
                {
                    error = "统一间距必须大于 0 且不超过 2,000,000 米。";
                    return false;
                }
            }
            else
            {
                // Per-point mode needs exactly one distance per requested point; e.g. 5 points
                // with 4 entries fails here before any value is inspected.
                if (DistancesMeters.Count != UserDistancePointCount)
                {
                    error = "逐点间距的数量必须与航点数量一致。";
                    return false;
                }
                for (int i = 0; i < DistancesMeters.Count; i++)
                {
                    if (!IsValidDistance(DistancesMeters[i]))
                    {
                        // The reported index is one-based, so the first list entry is called point
                        // 1.
                        error = "第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 个逐点引导尺度无效。";
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns one distance per requested point, and an empty array for a count of zero or
        /// below. In per-point mode it reads DistancesMeters up to index UserDistancePointCount -
        /// 1, so the list must be at least that long, which the count check in TryValidate ensures.
        /// </summary>
        public double[] BuildDistanceVector()
        {
            if (UserDistancePointCount <= 0) return new double[0];
            double[] distances = new double[UserDistancePointCount];
            if (DistanceMode == TakeoffLandingDistanceMode.Uniform)
            {
                for (int i = 0; i < distances.Length; i++) distances[i] = UniformDistanceMeters;
            }
            else
            {
                for (int i = 0; i < distances.Length; i++) distances[i] = DistancesMeters[i];
            }
            return distances;
        }

        /// <summary>
        /// Uses this section's own point count; the ForUserPointCount variants compute the same
        /// values for a count the caller passes in.
        /// </summary>
        public int ComputeInitialPathLength()
        {
            return ComputeInitialPathLengthForUserPointCount(UserDistancePointCount);
        }

        /// <summary>
        /// Five points plus the ordinary points, never below 6: 5 points give 10, and 0 or a
        /// negative count gives 6.
        /// </summary>
        public int ComputeInitialPathLengthForUserPointCount(int userPointCount)
        {
            int minimum = 5 + Math.Max(0, userPointCount);
            return Math.Max(6, minimum);
        }

        public int ComputeMaxPathPoints()
        {
            return ComputeMaxPathPointsForUserPointCount(UserDistancePointCount);
        }

        /// <summary>内部探索路径点数固定为 5 + 用户距离点数，不再扩张。</summary>
        public int ComputeEffectiveRepairPointLimit(int activeUserPointCount)
        {
            return 0;
        }

        /// <summary>
        /// Same five-point offset, but the count is floored at 1 and the result clamped to 6..256;
        /// e.g. 5 points give 10, 0 gives 6, and 128, the largest TryValidate allows, gives 133.
        /// </summary>
        public int ComputeMaxPathPointsForUserPointCount(int userPointCount)
        {
            int maximum = 5 + Math.Max(1, userPointCount);
            if (maximum < 6) maximum = 6;
            if (maximum > 256) maximum = 256;
            return maximum;
        }

        /// <summary>
        /// Only finite distances above 0 and up to 2,000,000 m pass; NaN, infinities, zero and
        /// negatives fail.
        /// </summary>
        private static bool IsValidDistance(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0 && value <= 2000000.0;
        }
    }

    /// <summary>
    /// Optional point for one route, given as a bearing, a distance and an altitude; its values are
    /// checked only while Enabled is true.
    /// </summary>
    internal sealed class TakeoffLandingAvoidancePointConstraint
    {
        public bool Enabled { get; set; }
        public double BearingDegrees { get; set; }
        public double DistanceMeters { get; set; }
        public double AltitudeMeters { get; set; }

        public TakeoffLandingAvoidancePointConstraint()
        {
            Enabled = false;
            BearingDegrees = 0.0;
            DistanceMeters = 500.0;
            AltitudeMeters = 100.0;
        }

        /// <summary>
        /// Field-by-field copy; every member is a value type, so the copy shares nothing with its
        /// source.
        /// </summary>
        public TakeoffLandingAvoidancePointConstraint Clone()
        {
            TakeoffLandingAvoidancePointConstraint copy = new TakeoffLandingAvoidancePointConstraint();
            copy.Enabled = Enabled;
            copy.BearingDegrees = BearingDegrees;
            copy.DistanceMeters = DistanceMeters;
            copy.AltitudeMeters = AltitudeMeters;
            return copy;
        }

        /// <summary>
        /// A disabled constraint passes without any checks, so out-of-range values can stay stored
        /// until it is enabled. stageName is put before every message, and a blank stageName gives
        /// the plain label.
        /// </summary>
        public bool TryValidate(string stageName, out string error)
        {
            error = string.Empty;
            if (!Enabled) return true;
            string label = string.IsNullOrWhiteSpace(stageName) ? "避让点" : stageName + "避让点";
            // The bearing range is half-open: 0 passes and 360 fails, so due north must be entered
            // as 0.
            if (double.IsNaN(BearingDegrees) || double.IsInfinity(BearingDegrees) || BearingDegrees < 0.0 || BearingDegrees >= 360.0)
            {
                error = label + "方向必须在 0°（含）至 360°（不含）之间。";
                return false;
            }
            if (double.IsNaN(DistanceMeters) || double.IsInfinity(DistanceMeters) || DistanceMeters <= 0.0 || DistanceMeters > 2000000.0)
            {
                error = label + "距离必须大于 0 且不超过 2,000,000 米。";
                return false;
            }
            // The height limit comes from TakeoffLandingBusinessRules; the message gives it as 0
            // to 10000 m.
            if (!TakeoffLandingBusinessRules.IsValidHeight(AltitudeMeters))
            {
                error = label + "高度必须在 0 至 10000 米之间。";
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Optional takeoff airspace pattern made of a first level leg, a loiter with a set number of
    /// turns, radius and direction, and then a second level leg.
    /// </summary>
    internal sealed class TakeoffLandingAirspaceConstraint
    {
        public bool Enabled { get; set; }
        public double OutboundBearingDegrees { get; set; }
        public double OutboundDistanceMeters { get; set; }
        public int LoiterTurns { get; set; }
        public double LoiterRadiusMeters { get; set; }
        public bool LoiterClockwise { get; set; }
        public double ExitBearingDegrees { get; set; }
        public double ExitDistanceMeters { get; set; }

        public TakeoffLandingAirspaceConstraint()
        {
            Enabled = false;
            OutboundBearingDegrees = 135.0;
            OutboundDistanceMeters = 800.0;
            LoiterTurns = 5;
            LoiterRadiusMeters = 120.0;
            LoiterClockwise = true;
            ExitBearingDegrees = 270.0;
            ExitDistanceMeters = 300.0;
        }

        public TakeoffLandingAirspaceConstraint Clone()
        {
            TakeoffLandingAirspaceConstraint copy = new TakeoffLandingAirspaceConstraint();
            copy.Enabled = Enabled;
            copy.OutboundBearingDegrees = OutboundBearingDegrees;
            copy.OutboundDistanceMeters = OutboundDistanceMeters;
            copy.LoiterTurns = LoiterTurns;
            copy.LoiterRadiusMeters = LoiterRadiusMeters;
            copy.LoiterClockwise = LoiterClockwise;
            copy.ExitBearingDegrees = ExitBearingDegrees;
            copy.ExitDistanceMeters = ExitDistanceMeters;
            return copy;
        }

        /// <summary>
        /// Skips every check when disabled; otherwise it checks the legs and the loiter in the
        /// order they are flown and returns at the first failure.
        /// </summary>
        public bool TryValidate(out string error)
        {
            error = string.Empty;
            if (!Enabled) return true;
            if (!IsBearing(OutboundBearingDegrees))
            {
                error = "空域限制的第一平飞方向必须在 0°（含）至 360°（不含）之间。";
                return false;
            }
            if (!IsDistance(OutboundDistanceMeters))
            {
                error = "空域限制的第一平飞距离必须大于 0 且不超过 2,000,000 米。";
                return false;
            }
            if (LoiterTurns < 1 || LoiterTurns > 100)
            {
                error = "空域限制的盘旋圈数必须在 1 至 100 圈之间。";
                return false;
            }
            // The radius must pass the general distance rule and also a tighter 100,000 m cap;
            // e.g. 150,000 m fails here even though a leg of that length would pass.
            if (!IsDistance(LoiterRadiusMeters) || LoiterRadiusMeters > 100000.0)
            {
                error = "空域限制的盘旋半径必须大于 0 且不超过 100,000 米。";
                return false;
            }
            if (!IsBearing(ExitBearingDegrees))
            {
                error = "空域限制的第二平飞方向必须在 0°（含）至 360°（不含）之间。";
                return false;
            }
            if (!IsDistance(ExitDistanceMeters))
            {
                error = "空域限制的第二平飞距离必须大于 0 且不超过 2,000,000 米。";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Half-open bearing range 0 to below 360; NaN and infinities fail.
        /// </summary>
        private static bool IsBearing(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0 && value < 360.0;
        }

        /// <summary>
        /// The same finite 0 to 2,000,000 m rule that sections use for spacing.
        /// </summary>
        private static bool IsDistance(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0 && value <= 2000000.0;
        }
    }

    /// <summary>
    /// The complete mode two settings: two route sections, shared heights and wind, airspace and
    /// avoidance constraints, and compute options.
    /// </summary>
    internal sealed class TakeoffLandingMathProfile
    {
        public TakeoffLandingMathSection Takeoff { get; set; }
        public TakeoffLandingMathSection Landing { get; set; }
        /// <summary>
        /// TryValidate accepts 1 to 32.
        /// </summary>
        public int CandidateAttemptLimit { get; set; }
        public bool EnableHybridGpu { get; set; }
        /// <summary>
        /// TryValidate accepts 32 to 4096; the default is 512.
        /// </summary>
        public int HybridCandidateBatchSize { get; set; }
        public bool HasWind { get; set; }
        /// <summary>
        /// Validated even while HasWind is false, so it must stay within 0 to below 360 in either
        /// case.
        /// </summary>
        public double WindDirectionDegrees { get; set; }
        public double TakeoffHeightMeters { get; set; }
        public double LandingHeightMeters { get; set; }
        public double LandingNearDistanceMeters { get; set; }
        /// <summary>
        /// Copied by Clone but not checked by TryValidate.
        /// </summary>
        public bool PreserveLandingApproachAltitudeOnWriteback { get; set; }
        public TakeoffLandingAirspaceConstraint TakeoffAirspace { get; set; }
        public TakeoffLandingAvoidancePointConstraint TakeoffAvoidance { get; set; }
        public TakeoffLandingAvoidancePointConstraint LandingAvoidance { get; set; }
        public int CalculationSeed { get; set; }

        public TakeoffLandingMathProfile()
        {
            Takeoff = new TakeoffLandingMathSection();
            Landing = new TakeoffLandingMathSection();
            CandidateAttemptLimit = 8;
            EnableHybridGpu = true;
            HybridCandidateBatchSize = 512;
            HasWind = false;
            WindDirectionDegrees = 0.0;
            TakeoffHeightMeters = 40.0;
            LandingHeightMeters = 50.0;
            LandingNearDistanceMeters = 200.0;
            PreserveLandingApproachAltitudeOnWriteback = false;
            TakeoffAirspace = new TakeoffLandingAirspaceConstraint();
            TakeoffAvoidance = new TakeoffLandingAvoidancePointConstraint();
            LandingAvoidance = new TakeoffLandingAvoidancePointConstraint();
            CalculationSeed = 0;
        }

        public static TakeoffLandingMathProfile CreateDefault()
        {
            return new TakeoffLandingMathProfile();
        }

        /// <summary>
        /// Deep copy: both sections and all constraints are cloned, and a null constraint becomes a
        /// new default constraint in the copy.
        /// </summary>
        public TakeoffLandingMathProfile Clone()
        {
            TakeoffLandingMathProfile copy = new TakeoffLandingMathProfile();
            copy.Takeoff = Takeoff.Clone();
            copy.Landing = Landing.Clone();
            copy.CandidateAttemptLimit = CandidateAttemptLimit;
            copy.EnableHybridGpu = EnableHybridGpu;
            copy.HybridCandidateBatchSize = HybridCandidateBatchSize;
            copy.HasWind = HasWind;
            copy.WindDirectionDegrees = WindDirectionDegrees;
            copy.TakeoffHeightMeters = TakeoffHeightMeters;
            copy.LandingHeightMeters = LandingHeightMeters;
            copy.LandingNearDistanceMeters = LandingNearDistanceMeters;
            copy.PreserveLandingApproachAltitudeOnWriteback = PreserveLandingApproachAltitudeOnWriteback;
            copy.TakeoffAirspace = TakeoffAirspace == null ? new TakeoffLandingAirspaceConstraint() : TakeoffAirspace.Clone();
            copy.TakeoffAvoidance = TakeoffAvoidance == null ? new TakeoffLandingAvoidancePointConstraint() : TakeoffAvoidance.Clone();
            copy.LandingAvoidance = LandingAvoidance == null ? new TakeoffLandingAvoidancePointConstraint() : LandingAvoidance.Clone();
            copy.CalculationSeed = CalculationSeed;
            return copy;
        }

        /// <summary>
        /// Validation changes the profile: null airspace or avoidance constraints are replaced with
        /// defaults before they are checked. The order is compute options, wind, heights, near
        /// distance, airspace, takeoff avoidance, landing avoidance, the two sections, then the
        /// shared point count, and the first failure wins.
        /// </summary>
        public bool TryValidate(out string error)
        {
            error = string.Empty;
            if (CandidateAttemptLimit < 1 || CandidateAttemptLimit > 32)
            {
                error = "内部计算设置无效，请重新保存当前设置。";
                return false;
            }
            if (HybridCandidateBatchSize < 32 || HybridCandidateBatchSize > 4096)
            {
                error = "自动加速设置无效，请重新保存当前设置。";
                return false;
            }
            if (double.IsNaN(WindDirectionDegrees) || double.IsInfinity(WindDirectionDegrees) || WindDirectionDegrees < 0.0 || WindDirectionDegrees >= 360.0)
            {
                error = "风向角必须在 0°（含）至 360°（不含）之间。";
                return false;
            }
            if (!TakeoffLandingBusinessRules.IsValidHeight(TakeoffHeightMeters))
            {
                error = "起飞高度必须在 0 至 10000 米之间。";
                return false;
            }
            if (!TakeoffLandingBusinessRules.IsValidHeight(LandingHeightMeters))
            {
                error = "降落高度必须在 0 至 10000 米之间。";
                return false;
            }
            // The near-distance limit comes from TakeoffLandingBusinessRules; the message gives it
            // as above 0 and up to 100000 m.
            if (!TakeoffLandingBusinessRules.IsValidNearPointDistance(LandingNearDistanceMeters))
            {
                error = "降落近进点距离必须大于 0 且不超过 100000 米。";
                return false;
            }
            if (TakeoffAirspace == null) TakeoffAirspace = new TakeoffLandingAirspaceConstraint();
            string local;
            if (!TakeoffAirspace.TryValidate(out local))
            {
                error = local;
                return false;
            }
            if (TakeoffAvoidance == null) TakeoffAvoidance = new TakeoffLandingAvoidancePointConstraint();
            if (LandingAvoidance == null) LandingAvoidance = new TakeoffLandingAvoidancePointConstraint();
            if (!TakeoffAvoidance.TryValidate("起飞", out local))
            {
                error = local;
                return false;
            }
            if (!LandingAvoidance.TryValidate("降落", out local))
            {
                error = local;
                return false;
            }
            string sectionError;
            // Section messages get the route name put in front, so the user can tell which route
            // failed.
            if (!Takeoff.TryValidate(out sectionError))
            {
                error = "起飞设置：" + sectionError;
                return false;
            }
            if (!Landing.TryValidate(out sectionError))
            {
                error = "降落设置：" + sectionError;
                return false;
            }
            // Both routes must take the same N; e.g. takeoff 4 and landing 5 each pass their
            // section check but fail here.
            if (Takeoff.UserDistancePointCount != Landing.UserDistancePointCount)
            {
                error = "起飞和降落的航点数量必须一致。";
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// One display point of a previewed route with position, label and flags; the loiter fields
    /// hold turns, radius and direction next to IsLoiterCommand.
    /// </summary>
    internal sealed class TakeoffLandingMathPreviewPoint
    {
        public double Lat { get; set; }
        public double Lng { get; set; }
        public double Alt { get; set; }
        public string Label { get; set; }
        public bool IsHome { get; set; }
        public bool IsLoiterCommand { get; set; }
        public int LoiterTurns { get; set; }
        public double LoiterRadiusMeters { get; set; }
        public bool LoiterClockwise { get; set; }
    }

    /// <summary>
    /// Result of one preview run. Engines held here are freed one route at a time by MarkWritten or
    /// together by Dispose; freeing a route nulls its engine and seed evidence but keeps its plan.
    /// </summary>
    internal sealed class TakeoffLandingMathPreview : IDisposable
    {
        // 一次完整预览只与当前任务基线、当前参数和同一次种子绑定。
        // 两条路线在成功计算后同时保留在这里；写入时不再重新求解数学引擎。
        internal LandingPointGeneratorForm.PlanResult PreparedTakeoffPlan;
        internal LandingPointGeneratorForm.PlanResult PreparedLandingPlan;
        internal ElroTec.ElroTecEngine PreparedTakeoffEngine;
        internal ElroTec.ElroTecEngine PreparedLandingEngine;
        internal TakeoffLandingParameterizedAdapter.SeedEvidence PreparedTakeoffSeedEvidence;
        internal TakeoffLandingParameterizedAdapter.SeedEvidence PreparedLandingSeedEvidence;
        /// <summary>
        /// When false, ToString prints only Error.
        /// </summary>
        public bool IsValid { get; set; }
        public string Error { get; set; }
        public double TakeoffHeightMeters { get; set; }
        public double LandingHeightMeters { get; set; }
        public double LandingNearDistanceMeters { get; set; }
        public double LandingApproachHeightMeters { get; set; }
        public double TakeoffSlopePercent { get; set; }
        public double LandingSlopePercent { get; set; }
        public double TakeoffDreqMeters { get; set; }
        public double LandingDreqMeters { get; set; }
        public int TakeoffInitialPathPoints { get; set; }
        public int TakeoffMaximumPathPoints { get; set; }
        public int LandingInitialPathPoints { get; set; }
        public int LandingMaximumPathPoints { get; set; }
        public int TakeoffRequestedControlledPoints { get; set; }
        public int LandingRequestedControlledPoints { get; set; }
        public TakeoffLandingPointBudgetMode TakeoffPointBudgetMode { get; set; }
        public TakeoffLandingPointBudgetMode LandingPointBudgetMode { get; set; }
        public int TakeoffActualUserDistancePoints { get; set; }
        public int TakeoffActualRepairPoints { get; set; }
        public int LandingActualUserDistancePoints { get; set; }
        public int LandingActualRepairPoints { get; set; }
        public bool RoutesComputed { get; set; }
        public bool TakeoffSucceeded { get; set; }
        public bool LandingSucceeded { get; set; }
        public string TakeoffStatus { get; set; }
        public string LandingStatus { get; set; }
        public bool WindEnabled { get; set; }
        public double WindDirectionDegrees { get; set; }
        public bool TakeoffAirspaceEnabled { get; set; }
        public string TakeoffAirspaceSummary { get; set; }
        public bool TakeoffAvoidanceEnabled { get; set; }
        public bool LandingAvoidanceEnabled { get; set; }
        public string TakeoffAvoidanceSummary { get; set; }
        public string LandingAvoidanceSummary { get; set; }
        public int CalculationSeed { get; set; }
        public string CalculationId { get; set; }
        public bool HybridGpuEnabled { get; set; }
        public int HybridCandidateBatchSize { get; set; }
        public int CandidateAttemptLimit { get; set; }
        public string HybridComputeStatus { get; set; }
        public string MissionBaselineKey { get; set; }
        /// <summary>
        /// Set only by MarkWritten.
        /// </summary>
        public bool TakeoffWritten { get; private set; }
        public bool LandingWritten { get; private set; }
        /// <summary>
        /// Each list is created once in the constructor and filled by callers; ToString reports the
        /// takeoff and landing counts.
        /// </summary>
        public List<TakeoffLandingMathPreviewPoint> MissionRoute { get; private set; }
        public List<TakeoffLandingMathPreviewPoint> TakeoffRoute { get; private set; }
        public List<TakeoffLandingMathPreviewPoint> LandingRoute { get; private set; }

        /// <summary>
        /// Every string property starts empty and every list starts created, so they can be read at
        /// once after construction.
        /// </summary>
        public TakeoffLandingMathPreview()
        {
            MissionRoute = new List<TakeoffLandingMathPreviewPoint>();
            TakeoffRoute = new List<TakeoffLandingMathPreviewPoint>();
            LandingRoute = new List<TakeoffLandingMathPreviewPoint>();
            TakeoffStatus = string.Empty;
            LandingStatus = string.Empty;
            CalculationId = string.Empty;
            HybridComputeStatus = string.Empty;
            MissionBaselineKey = string.Empty;
            TakeoffAirspaceSummary = string.Empty;
            TakeoffAvoidanceSummary = string.Empty;
            LandingAvoidanceSummary = string.Empty;
        }

        /// <summary>
        /// Marks the route as written and frees its engine at once; any operation value other than
        /// Takeoff counts as landing.
        /// </summary>
        public void MarkWritten(TakeoffLandingMathOperation operation)
        {
            if (operation == TakeoffLandingMathOperation.Takeoff)
            {
                TakeoffWritten = true;
                ReleaseTakeoffResources();
            }
            else
            {
                LandingWritten = true;
                ReleaseLandingResources();
            }
        }

        /// <summary>
        /// The fields are cleared before Dispose is called, so a second call finds null and does
        /// nothing; exceptions from Dispose are swallowed, and PreparedTakeoffPlan stays in place.
        /// </summary>
        public void ReleaseTakeoffResources()
        {
            ElroTec.ElroTecEngine engine = PreparedTakeoffEngine;
            PreparedTakeoffEngine = null;
            PreparedTakeoffSeedEvidence = null;
            if (engine != null)
            {
                try { engine.Dispose(); }
                catch { }
            }
        }

        /// <summary>
        /// Mirror of ReleaseTakeoffResources for the landing engine and seed evidence, with the
        /// same order and the same swallowed exceptions.
        /// </summary>
        public void ReleaseLandingResources()
        {
            ElroTec.ElroTecEngine engine = PreparedLandingEngine;
            PreparedLandingEngine = null;
            PreparedLandingSeedEvidence = null;
            if (engine != null)
            {
                try { engine.Dispose(); }
                catch { }
            }
        }

        /// <summary>
        /// Frees both routes; calling it again changes nothing, because both engine fields are
        /// already null.
        /// </summary>
        public void Dispose()
        {
            ReleaseTakeoffResources();
            ReleaseLandingResources();
        }

        /// <summary>
        /// An invalid preview shows only its error. Otherwise the format arguments are listed as 0
        /// to 22 first and 23 to 30 after, so placeholders such as {23} for the compute status and
        /// {27} for the takeoff slope come earlier in the text than in the argument list.
        /// </summary>
        public override string ToString()
        {
            if (!IsValid) return "参数不可用：" + (Error ?? string.Empty);
            // Route counts and statuses appear only when RoutesComputed is true; before that a
            // not-yet-planned note stands in their place.
            string routeStatus = RoutesComputed
                ? string.Format(CultureInfo.InvariantCulture,
                    "\r\n\r\n原子只读规划：起飞={0}（{1} 个图形点），降落={2}（{3} 个图形点）；只有两者同时成功才保留本次预览。\r\n起飞状态：{4}\r\n降落状态：{5}",
                    TakeoffSucceeded ? "成功" : "失败",
                    TakeoffRoute.Count,
                    LandingSucceeded ? "成功" : "失败",
                    LandingRoute.Count,
                    TakeoffStatus ?? string.Empty,
                    LandingStatus ?? string.Empty)
                : "\r\n\r\n尚未执行实际只读规划。";
            string windText = WindEnabled
                ? string.Format(CultureInfo.InvariantCulture, "启用，来向={0:F3}°", WindDirectionDegrees)
                : "未启用";
            // A non-blank CalculationId is shown instead of the numeric seed.
            string seedText = string.IsNullOrWhiteSpace(CalculationId)
                ? CalculationSeed.ToString(CultureInfo.InvariantCulture)
                : CalculationId;
            // An enabled constraint shows its summary, or a generic enabled word when the summary
            // is blank.
            string takeoffAirspaceText = TakeoffAirspaceEnabled ? (string.IsNullOrWhiteSpace(TakeoffAirspaceSummary) ? "已启用" : TakeoffAirspaceSummary) : "未启用（保持普通指定模式）";
            string takeoffAvoidanceText = TakeoffAvoidanceEnabled ? (string.IsNullOrWhiteSpace(TakeoffAvoidanceSummary) ? "已启用" : TakeoffAvoidanceSummary) : "未启用";
            string landingAvoidanceText = LandingAvoidanceEnabled ? (string.IsNullOrWhiteSpace(LandingAvoidanceSummary) ? "已启用" : LandingAvoidanceSummary) : "未启用";
            // Any budget mode other than ExactUserDistancePointCount is shown as an upper limit.
            string takeoffBudgetText = TakeoffPointBudgetMode == TakeoffLandingPointBudgetMode.ExactUserDistancePointCount ? "精确" : "最多";
            string landingBudgetText = LandingPointBudgetMode == TakeoffLandingPointBudgetMode.ExactUserDistancePointCount ? "精确" : "最多";
            // Controlled points print as actual ordinary plus repair over requested; e.g. 4
            // ordinary, 0 repair and 4 requested shows 4/4. The compute status falls back to the
            // shared service's configured text when HybridComputeStatus is blank.
            return string.Format(CultureInfo.InvariantCulture,
                "模式二使用独立参数快照和独立数学引擎，不修改模式一窗口参数。\r\n\r\n本次独立计算：{0}（每次重新计算都会使用新种子，不复用上一条路线）\r\n协同计算：{23}；GPU 预筛批次={24}，CPU 9.3 深度候选={25}\r\n风向：{1}\r\n起飞空域限制：{26}\r\n起飞避让点：{29}\r\n降落避让点：{30}\r\n业务参数：起飞高度={2:F3}m，降落高度={3:F3}m，近进距离={4:F3}m\r\n起飞：目标坡度={27:F6}%，坡度段水平距离={5:F9}m，内部路径预算={6}～{7} 点；受控自动点={8}/{9}（{10}，普通={11}，修复={12}）\r\n降落：目标坡度幅值={28:F6}%，坡度段水平距离={14:F9}m，约束高度={13:F6}m，内部路径预算={15}～{16} 点；受控自动点={17}/{18}（{19}，普通={20}，修复={21}）\r\n\r\n点数口径：同一个 N 分别作用于两条路线；填写 N=4 表示起飞由 9.3 生成 4 个模型普通点，降落也生成 4 个模型普通点。Home、VTOL、坡度点、Entry、Next 不计入该数量。\r\n距离输入只作为数学初始尺度，不是锁定条件；种子建立后，普通点的距离、方位和曲率全部由 9.3 模型调整。预览阶段只在内存中计算；写入阶段直接提交当前预览保存的数学结果，不会重新计算。{22}",
                seedText,
                windText,
                TakeoffHeightMeters,
                LandingHeightMeters,
                LandingNearDistanceMeters,
                TakeoffDreqMeters,
                TakeoffInitialPathPoints,
                TakeoffMaximumPathPoints,
                TakeoffActualUserDistancePoints + TakeoffActualRepairPoints,
                TakeoffRequestedControlledPoints,
                takeoffBudgetText,
                TakeoffActualUserDistancePoints,
                TakeoffActualRepairPoints,
                LandingApproachHeightMeters,
                LandingDreqMeters,
                LandingInitialPathPoints,
                LandingMaximumPathPoints,
                LandingActualUserDistancePoints + LandingActualRepairPoints,
                LandingRequestedControlledPoints,
                landingBudgetText,
                LandingActualUserDistancePoints,
                LandingActualRepairPoints,
                routeStatus,
                string.IsNullOrWhiteSpace(HybridComputeStatus) ? QuantumHybridComputeService.Shared.GetConfiguredStatusText(HybridGpuEnabled) : HybridComputeStatus,
                HybridCandidateBatchSize,
                CandidateAttemptLimit,
                takeoffAirspaceText,
                TakeoffSlopePercent,
                LandingSlopePercent,
                takeoffAvoidanceText,
                landingAvoidanceText);
        }
    }
}
