using System;
using System.Globalization;
using System.Text;

namespace MissionPlanner.Plugins
{
    /// <summary>
    /// 模式二桥接层：把从 Mission Planner 读出的 Home、航点半径、任务航点和指定模式参数固化成一次
    /// 计算的问题状态。SemanticKey 覆盖所有影响航线的输入（CalculationSeed 除外），用于判断预览是否已过期。
    /// </summary>
    internal static class MpNativeToQuantumBridge
    {
        internal enum RouteOperation93 { Takeoff, Landing }

        internal struct NativeWaypoint93
        {
            public readonly double Lat;
            public readonly double Lng;
            public readonly double Alt;
            public readonly int Index;
            public readonly int IsHome;

            public NativeWaypoint93(double lat, double lng, double alt, int index, int isHome)
            {
                Lat = lat; Lng = lng; Alt = alt; Index = index; IsHome = isHome;
            }
        }

        internal sealed class Section93
        {
            private readonly TakeoffLandingMathSection _section;
            internal Section93(TakeoffLandingMathSection section) { _section = section.Clone(); }
            public TakeoffLandingMathSection ToLegacySection() { return _section.Clone(); }
        }

        internal sealed class Mode2ProblemState93
        {
            internal TakeoffLandingMathProfile Profile;
            public string SemanticKey { get; internal set; }
            public bool HasWind { get { return Profile.HasWind; } }
            public double WindDirectionDegrees { get { return Profile.WindDirectionDegrees; } }
            public (int CandidateAttemptLimit, int CalculationSeed) Search { get { return (Profile.CandidateAttemptLimit, Profile.CalculationSeed); } }
            public (int HybridCandidateBatchSize, bool EnableHybridGpu) Execution { get { return (Profile.HybridCandidateBatchSize, Profile.EnableHybridGpu); } }
            public Section93 GetSection(RouteOperation93 op)
            {
                return new Section93(op == RouteOperation93.Takeoff ? Profile.Takeoff : Profile.Landing);
            }
        }

        internal sealed class RouteProblem93
        {
            public RouteOperation93 Operation { get; internal set; }
            public TakeoffLandingMathSection Section { get; internal set; }
        }

        public static bool TryCreateMode2Problem(double homeLat, double homeLon, double homeAlt, double waypointRadius,
            NativeWaypoint93[] waypoints, TakeoffLandingMathProfile profile, out Mode2ProblemState93 state, out string error)
        {
            state = null;
            if (!IsFinite(homeLat) || !IsFinite(homeLon) || !IsFinite(homeAlt) || Math.Abs(homeLat) > 90.0 || Math.Abs(homeLon) > 180.0)
            {
                error = "模式二桥接：Home 坐标无效。";
                return false;
            }
            if (!IsFinite(waypointRadius) || waypointRadius < 0.0)
            {
                error = "模式二桥接：航点半径无效。";
                return false;
            }
            error = "指定模式参数为空。";
            if (profile == null || !profile.TryValidate(out error))
            {
                error = "模式二桥接：" + error;
                return false;
            }
            int taskCount = 0;
            for (int i = 0; waypoints != null && i < waypoints.Length; i++)
            {
                if (!IsFinite(waypoints[i].Lat) || !IsFinite(waypoints[i].Lng) || !IsFinite(waypoints[i].Alt))
                {
                    error = "模式二桥接：第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 个任务航点坐标无效。";
                    return false;
                }
                if (waypoints[i].IsHome == 0) taskCount++;
            }
            if (taskCount == 0)
            {
                error = "模式二桥接：任务中没有可用航点。";
                return false;
            }
            TakeoffLandingMathProfile copy = profile.Clone();
            state = new Mode2ProblemState93
            {
                Profile = copy,
                SemanticKey = BuildSemanticKey(homeLat, homeLon, homeAlt, waypointRadius, waypoints, copy)
            };
            error = string.Empty;
            return true;
        }

        public static bool TryCreateRouteProblem(Mode2ProblemState93 state, RouteOperation93 operation,
            double homeLat, double homeLon, double homeAlt, double waypointRadius, NativeWaypoint93[] waypoints,
            out RouteProblem93 route, out string error)
        {
            route = null;
            if (state == null || state.Profile == null)
            {
                error = "模式二桥接状态为空。";
                return false;
            }
            // 问题状态只对建立它时的 Home、航点和参数有效；输入一变就必须重新建立。
            if (!string.Equals(state.SemanticKey,
                BuildSemanticKey(homeLat, homeLon, homeAlt, waypointRadius, waypoints, state.Profile), StringComparison.Ordinal))
            {
                error = "模式二桥接：Home、任务航点或航点半径已经变化，请重新生成。";
                return false;
            }
            route = new RouteProblem93 { Operation = operation, Section = state.GetSection(operation).ToLegacySection() };
            error = string.Empty;
            return true;
        }

        /// <summary>9.3 写回后的逐点回读：Lat/Lng/Alt 必须与提交值完全相同。</summary>
        public static bool TryVerifyCoordinateReadback(double expectedLat, double expectedLng, double expectedAlt,
            double readLat, double readLng, double readAlt, out string error)
        {
            string[] names = { "纬度", "经度", "高度" };
            double[] expected = { expectedLat, expectedLng, expectedAlt };
            double[] read = { readLat, readLng, readAlt };
            for (int i = 0; i < 3; i++)
            {
                if (!IsFinite(read[i]) || !read[i].Equals(expected[i]))
                {
                    error = string.Format(CultureInfo.InvariantCulture, "{0}回读不一致：期望 {1:R}，实际 {2:R}。", names[i], expected[i], read[i]);
                    return false;
                }
            }
            error = string.Empty;
            return true;
        }

        private static string BuildSemanticKey(double homeLat, double homeLon, double homeAlt, double waypointRadius,
            NativeWaypoint93[] waypoints, TakeoffLandingMathProfile profile)
        {
            StringBuilder sb = new StringBuilder("B93|");
            foreach (double v in new[] { homeLat, homeLon, homeAlt, waypointRadius })
                sb.Append(v.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(TakeoffLandingMathParameterForm.BuildProfileKey(profile)).Append('|');
            // 任务按顺序和内容入键，不含行号：写入一条航线会移动其后任务行的行号，另一条仍可写入。
            for (int i = 0; waypoints != null && i < waypoints.Length; i++)
            {
                NativeWaypoint93 w = waypoints[i];
                sb.Append(string.Format(CultureInfo.InvariantCulture, "{0}:{1:R}:{2:R}:{3:R}|", w.IsHome, w.Lat, w.Lng, w.Alt));
            }
            return sb.ToString();
        }

        private static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }
}
