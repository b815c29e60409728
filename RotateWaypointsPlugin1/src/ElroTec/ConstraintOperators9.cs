/*
 * Computes non-negative penalty energies for a waypoint path held as east/north/up points behind a
 * pointer, and raises points above a terrain height function. The slope, obstacle, self-proximity
 * and wind methods only read the path; each squares how far a limit is exceeded and sums the
 * results. ComputeAllEnergies gathers those four, plus three energies passed in by the caller,
 * into a ConstraintEnergies record, which ConstraintProjection9.Classify compares against
 * thresholds. The two ProjectTerrainClearanceInPlace overloads instead write Up values in place,
 * and they differ in whether endpoints and caller-fixed points are left alone.
 */
using System;
using System.Numerics;

namespace ElroTec
{
    /// <summary>
    /// 构造约束算符能量（Unsafe）：
    /// E_constraint(path) ≥ 0。
    /// 所有能量基于 <see cref="World9.EnuVector"/>（XYZ/ENU）。
    /// </summary>
    public sealed class ConstraintOperators9
    {
        /// <summary>
        /// Used only to derive per-segment slopes and lengths for the continuous slope energy.
        /// </summary>
        private readonly PathSpace9 _pathSpace;

        public ConstraintOperators9(PathSpace9 pathSpace)
        {
            _pathSpace = pathSpace;
        }

        /// <summary>
        /// 连续爬升角的惩罚：
        /// - 对每段 i：slope_i 与权重 w_i
        /// - E = Σ max(|slope_i| - maxSlope, 0)² · w_i
        /// </summary>
        public unsafe double ComputeContinuousSlopeEnergy(World9.EnuVector* path, int length, double homeAlt, double maxSlope)
        {
            // Paths of zero or one point have no segments and score zero before any buffer is
            // allocated.
            if (length <= 1) return 0.0;
            int segCount = length - 1;
            double* slopes = stackalloc double[segCount];
            double* segLengths = stackalloc double[segCount];
            double* cumDist = stackalloc double[length];
            double* heightAboveHome = stackalloc double[length];

            // Each squared excess is scaled by its 3D segment length. The sign of the slope is
            // dropped, so descents are treated like climbs.
            _pathSpace.ComputeSegmentsAndHomeSlope(path, length, homeAlt, segLengths, slopes, cumDist, heightAboveHome);

            // Example: slope 0.3 against maxSlope 0.2 on a 50 unit segment adds 0.01*50 = 0.5, so
            // the same steepness costs more on a longer leg.
            double E = 0.0;
            for (int i = 0; i < segCount; i++)
            {
                double slope = slopes[i];
                double w = segLengths[i];
                double excess = Math.Abs(slope) - maxSlope;
                if (excess < 0) excess = 0;
                E += excess * excess * w;
            }
            return E;
        }

        /// <summary>
        /// 障碍物避障能量：
        /// - obstacles: 球心位置 & 半径
        /// - 对每个点 p_i 和每个障碍球 c：
        ///   d = ||p_i - c||
        ///   margin = R - d
        ///   若 margin > 0 → 惩罚 (margin)²
        /// </summary>
        public unsafe struct ObstacleSphere
        {
            /// <summary>
            /// The centre uses the same east/north/up frame as the path, and the radius the same
            /// units.
            /// </summary>
            public World9.EnuVector Center;
            public double Radius;

            public ObstacleSphere(World9.EnuVector center, double radius)
            {
                Center = center;
                Radius = radius;
            }
        }

        public unsafe double ComputeObstacleEnergy(World9.EnuVector* path, int length, ObstacleSphere* obstacles, int obstacleCount)
        {
            // An empty obstacle list returns before either pointer is read, so obstacles may be
            // null when obstacleCount is zero or less.
            if (obstacleCount <= 0 || length <= 0) return 0.0;
            double E = 0.0;

            // Only path vertices are tested against each sphere. Each point inside a sphere adds
            // its squared depth, so radius 30 at distance 20 adds 100, and a point inside two
            // spheres pays for both.
            for (int i = 0; i < length; i++)
            {
                World9.EnuVector* p = &path[i];
                for (int j = 0; j < obstacleCount; j++)
                {
                    ObstacleSphere* obs = &obstacles[j];
                    double dx = p->East - obs->Center.East;
                    double dy = p->North - obs->Center.North;
                    double dz = p->Up - obs->Center.Up;
                    double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    double margin = obs->Radius - dist;
                    if (margin > 0)
                    {
                        E += margin * margin;
                    }
                }
            }
            return E;
        }

        /// <summary>
        /// 自相避碰能量（若路径接近自交）：
        /// - 对任意两点 i < j，要求 j - i > minIndexGap
        /// - d = ||p_i - p_j||，若 d < minDist → E += (minDist - d)²
        /// </summary>
        public unsafe double ComputeSelfAvoidEnergy(World9.EnuVector* path, int length, double minDist, int minIndexGap)
        {
            if (length <= 1) return 0.0;
            double E = 0.0;

            for (int i = 0; i < length; i++)
            {
                World9.EnuVector* pi = &path[i];
                // Starting j at i+1+minIndexGap compares only pairs more than minIndexGap apart.
                // With gap 0, neighbouring points are included; with gap 2, the closest pair
                // checked is i and i+3. Example: minDist 10 and a 4 unit separation add 36.
                for (int j = i + 1 + minIndexGap; j < length; j++)
                {
                    World9.EnuVector* pj = &path[j];
                    double dx = pi->East - pj->East;
                    double dy = pi->North - pj->North;
                    double dz = pi->Up - pj->Up;
                    double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    double margin = minDist - d;
                    if (margin > 0)
                    {
                        E += margin * margin;
                    }
                }
            }
            return E;
        }

        /// <summary>
        /// 风场不利惩罚：
        /// - windDir 为 ENU 单位风向
        /// - 对每段方向 d_seg（单位化），计算 cos(angle) = -(d_seg · windDir)
        /// - 若 cos(angle) < cosDelta → 惩罚 (cosDelta - cos)²
        /// </summary>
        public unsafe double ComputeWindEnergy(World9.EnuVector* path, int length, WindField wind, double cosDelta, int maxSegmentToCheck)
        {
            if (length <= 1) return 0.0;
            int segCount = length - 1;
            // Zero, a negative value, or a count larger than the number of segments all mean every
            // segment is checked; otherwise only the first maxSegmentToCheck segments are.
            if (maxSegmentToCheck <= 0 || maxSegmentToCheck > segCount)
                maxSegmentToCheck = segCount;

            double E = 0.0;

            for (int i = 0; i < maxSegmentToCheck; i++)
            {
                World9.EnuVector* p0 = &path[i];
                World9.EnuVector* p1 = &path[i + 1];
                double dx = p1->East - p0->East;
                double dy = p1->North - p0->North;
                double len2D = Math.Sqrt(dx * dx + dy * dy);
                // Vertical or stacked segments have no horizontal heading and are skipped.
                if (len2D <= 1e-6) continue;
                double ux = dx / len2D;
                double uy = dy / len2D;

                // dot is the cosine between the horizontal heading and the reverse of the wind
                // vector: it is 1 when moving exactly opposite windDir and -1 when moving along
                // it. Example: cosDelta 0.5 with a segment along windDir gives excess 1.5 and adds
                // 2.25.
                double dot = -(ux * wind.EastDir + uy * wind.NorthDir);
                double excess = cosDelta - dot;
                if (excess > 0)
                {
                    E += excess * excess;
                }
            }

            return E;
        }

        /// <summary>
        /// 地形障碍物：对 [startIndex, endIndexExclusive) 内所有点做最小地面净空投影。
        /// - minClearMeters 不大于 0 时不做处理
        /// </summary>
        /// <param name="path">路径 ENU 点数组（会被原位修改 Up）。</param>
        /// <param name="length">路径长度。</param>
        /// <param name="terrainHeightField">DEM-like 地形高度场函数。入参 x 对应 <see cref="World9.EnuVector.East"/>，入参 y 对应 <see cref="World9.EnuVector.North"/>，返回值对应地形高度（与 <see cref="World9.EnuVector.Up"/> 同单位）。</param>
        /// <param name="minClearMeters">地形障碍物最小距离（地面以上多少米）。</param>
        /// <param name="startIndex">处理起始点（含）。</param>
        /// <param name="endIndexExclusive">处理结束点（不含）。</param>
        /// <returns>被抬升的点数。</returns>
        public unsafe int ProjectTerrainClearanceInPlace(World9.EnuVector* path, int length, Func<double, double, double> terrainHeightField, double minClearMeters, int startIndex = 0, int endIndexExclusive = -1)
        {
            // Unlike the void overload, this one includes the first and last points, and it treats
            // a non-positive clearance as a request to do nothing.
            if (path == null || length <= 0) return 0;
            if (terrainHeightField == null) return 0;
            if (minClearMeters <= 0.0) return 0;

            if (startIndex < 0) startIndex = 0;
            // A negative or oversized end index means the end of the path, so the defaults cover
            // every point.
            if (endIndexExclusive < 0 || endIndexExclusive > length) endIndexExclusive = length;
            if (startIndex >= endIndexExclusive) return 0;

            int changed = 0;
            for (int i = startIndex; i < endIndexExclusive; i++)
            {
                double east = path[i].East;
                double north = path[i].North;
                double terrainZ = terrainHeightField(east, north);
                // Points where the height function returns NaN or infinity keep their altitude and
                // are not counted.
                if (double.IsNaN(terrainZ) || double.IsInfinity(terrainZ)) continue;

                // Points move only upward, and only when below terrain plus clearance: terrain 120
                // and clearance 30 lift a point at 140 to 150, while a point at 160 is untouched.
                double minZ = terrainZ + minClearMeters;
                if (path[i].Up < minZ)
                {
                    path[i].Up = minZ;
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>
        /// 地形障碍物：全 ENU + DEM-like 高度函数版本。
        /// - path: 以 XYZ 表示
        /// - terrainField: DEM-like 采样函数，单位与 path.Up 一致
        /// - minClearanceMeters: 地形障碍物最小距离（地面以上多少米）
        ///
        /// 首尾点以及 isFixedIndex 返回 true 的点不做处理。
        /// </summary>
        /// <param name="path">路径 ENU 点数组（会被原位修改 Up）。</param>
        /// <param name="length">路径长度。</param>
        /// <param name="terrainField">DEM-like 地形高度场函数。入参 x 对应 <see cref="World9.EnuVector.East"/>，入参 y 对应 <see cref="World9.EnuVector.North"/>，返回值对应地形高度（与 <see cref="World9.EnuVector.Up"/> 同单位）。</param>
        /// <param name="minClearanceMeters">地形障碍物最小距离（地面以上多少米）。</param>
        /// <param name="isFixedIndex">固定点过滤函数：返回 true 表示该索引点固定不可移动。</param>
        /// <param name="startIndex">处理起始点（含）。</param>
        /// <param name="endExclusive">处理结束点（不含）。</param>
        public unsafe void ProjectTerrainClearanceInPlace(World9.EnuVector* path, int length, Func<double, double, double> terrainField, double minClearanceMeters, Func<int, bool> isFixedIndex = null, int startIndex = 0, int endExclusive = -1)
        {
            if (path == null || length <= 0) return;
            if (terrainField == null) return;
            // A negative clearance is treated as zero, so points are still raised at least to the
            // terrain surface.
            if (minClearanceMeters < 0.0) minClearanceMeters = 0.0;

            if (endExclusive < 0 || endExclusive > length) endExclusive = length;
            if (startIndex < 0) startIndex = 0;
            if (startIndex >= endExclusive) return;

            for (int i = startIndex; i < endExclusive; i++)
            {
                // Index 0 and the last index are skipped even when inside the requested range, so
                // they keep their altitude.
                if (i <= 0 || i >= length - 1) continue; // 端点固定：飞机在地面、最后一点也视为固定
                // isFixedIndex is consulted only for interior points in range; a null filter
                // leaves all of them movable.
                if (isFixedIndex != null && isFixedIndex(i)) continue;

                World9.EnuVector* p = &path[i];

                double terrainZ = terrainField(p->East, p->North);
                if (double.IsNaN(terrainZ) || double.IsInfinity(terrainZ)) continue;

                double minZ = terrainZ + minClearanceMeters;
                if (p->Up < minZ)
                {
                    p->Up = minZ;
                }
            }
        }

        public unsafe ConstraintEnergies ComputeAllEnergies(
            World9.EnuVector* path,
            int length,
            double homeAlt,
            double maxSlope,
            double slopeSegmentEnergy,      // Band-2：分段坡度（MaxSlopeSegment）的能量
            double slopeHomeEnergy,         // Band-2：Home->Task[0] / Task[last]->Home 的独立能量
            double angleEnergy,             // Band-2：综合转角能量
            ObstacleSphere* obstacles,
            int obstacleCount,
            double selfMinDist,
            int selfMinIndexGap,
            WindField wind,
            double cosDelta,
            int maxSegmentToCheck)
        {
            // Every field is assigned below, so the record needs no default initialisation. Three
            // bands come straight from the arguments and four are computed from the path. None of
            // these methods writes the path, so the order of the calls does not change the result.
            ConstraintEnergies E;
            E.SlopeSegment = slopeSegmentEnergy;
            E.SlopeHome = slopeHomeEnergy;
            E.Angle = angleEnergy;
            E.SlopeContinuous = ComputeContinuousSlopeEnergy(path, length, homeAlt, maxSlope);
            E.Obstacle = ComputeObstacleEnergy(path, length, obstacles, obstacleCount);
            E.SelfAvoid = ComputeSelfAvoidEnergy(path, length, selfMinDist, selfMinIndexGap);
            E.Wind = ComputeWindEnergy(path, length, wind, cosDelta, maxSegmentToCheck);
            return E;
        }

        public struct WindField
        {
            public double EastDir;
            public double NorthDir;

            public WindField(double eastDir, double northDir)
            {
                // 自动归一化一下更稳
                double len = Math.Sqrt(eastDir * eastDir + northDir * northDir);
                // A near-zero input vector has no direction, so it falls back to a pure east unit
                // vector instead of dividing by almost nothing.
                if (len <= 1e-12)
                {
                    EastDir = 1.0;
                    NorthDir = 0.0;
                    return;
                }
                // Dividing by the length makes the direction a unit vector: (3, 4) becomes (0.6,
                // 0.8).
                EastDir = eastDir / len;
                NorthDir = northDir / len;
            }
        }

        /// <summary>
        /// Filled by ComputeAllEnergies and judged field by field in
        /// ConstraintProjection9.Classify, where each value is compared against its own threshold.
        /// </summary>
        public struct ConstraintEnergies
        {
            public double SlopeContinuous;   // 分段坡度相关能量成分
            public double SlopeSegment;      // 对应 MaxSlopeSegment 带的能量
            public double SlopeHome;         // 对应 MaxSlopeHome 带的能量
            public double Angle;             // 转角相关能量（对应 Angle 带对应的成分）
            public double Obstacle;
            public double SelfAvoid;
            public double Wind;
        }
    }
}
