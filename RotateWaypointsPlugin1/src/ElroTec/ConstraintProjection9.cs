/*
 * Turns the constraint energies from ConstraintOperators9 into pass/fail flags against per-band
 * thresholds, and raises interior path points above a terrain height function. Classify only
 * compares values, so its verdict depends entirely on the energies and thresholds passed in. The
 * static terrain projection matches the void instance method of ConstraintOperators9 but also
 * reports how many points it raised.
 */
using System;
using System.Numerics;

namespace ElroTec
{
    public sealed class ConstraintProjection9
    {
        /// <summary>
        /// Carries the input energies next to their verdicts, so a caller can see by how much a
        /// failed band missed.
        /// </summary>
        public struct Summary
        {
            public ConstraintOperators9.ConstraintEnergies Energies;

            // 是否达到各自 probability-1
            public bool SlopeContinuousGood;
            public bool SlopeSegmentGood;
            public bool SlopeHomeGood;
            public bool AngleGood;
            public bool ObstacleGood;
            public bool SelfAvoidGood;
            public bool WindGood;

            public bool AllGood;   // 所有约束提升子都达标
        }

        /// <summary>
        /// Each limit is an upper bound on the matching energy, in that energy's own units; at the
        /// default of zero, only an energy of exactly zero passes.
        /// </summary>
        public struct Thresholds
        {
            public double MaxSlopeContinuous;   // 分段坡度 probability-1 判定阈值
            public double MaxSlopeSegment;      // 线段坡度 probability-1 判定阈值
            public double MaxSlopeHome;         // Home 段坡度 probability-1 判定阈值
            public double MaxAngle;             // 转角  probability-1 判定阈值
            public double MaxObstacle;          // 障碍物碰撞 probability-1 判定阈值
            public double MaxSelfAvoid;         // 自交避让  probability-1 判定阈值
            public double MaxWind;              // 风向几何惩罚  probability-1 判定阈值
        }

        public Summary Classify(ConstraintOperators9.ConstraintEnergies energies, Thresholds thresholds)
        {
            Summary s = default;
            s.Energies = energies;

            // A band passes when its energy is at or below its threshold; a NaN energy or
            // threshold compares false and so fails that band.
            s.SlopeContinuousGood = energies.SlopeContinuous <= thresholds.MaxSlopeContinuous;
            s.SlopeSegmentGood = energies.SlopeSegment <= thresholds.MaxSlopeSegment;
            s.SlopeHomeGood = energies.SlopeHome <= thresholds.MaxSlopeHome;
            s.AngleGood = energies.Angle <= thresholds.MaxAngle;
            s.ObstacleGood = energies.Obstacle <= thresholds.MaxObstacle;
            s.SelfAvoidGood = energies.SelfAvoid <= thresholds.MaxSelfAvoid;
            s.WindGood = energies.Wind <= thresholds.MaxWind;

            // AllGood is true only when all seven flags are true, so a single failing band fails
            // the summary.
            s.AllGood =
                s.SlopeContinuousGood &&
                s.SlopeSegmentGood &&
                s.SlopeHomeGood &&
                s.AngleGood &&
                s.ObstacleGood &&
                s.SelfAvoidGood &&
                s.WindGood;

            return s;
        }

        /// <summary>
        /// 地形障碍物：使用 DEM-like 高度场对路径点做最小地面净空投影。
        /// - path 必须为 ENU XYZ。
        /// - 低于 地形高度 + 净空 的点被抬升到该高度；首尾点与固定点不变。
        /// </summary>
        /// <param name="path">输入/输出路径数组。</param>
        /// <param name="length">路径点数量。</param>
        /// <param name="terrainField">地形高度场：f(east,north) 返回地面高度 Up（米）。</param>
        /// <param name="minClearanceMeters">与地形的最小净空 d_min（米）。</param>
        /// <param name="isFixedIndex">是否为固定点（这些点不改变 Up）。</param>
        /// <param name="startIndex">处理起始索引（含）。</param>
        /// <param name="endExclusive">处理终止索引（不含）。</param>
        /// <returns>被抬升的点数。</returns>
        public static unsafe int ProjectTerrainClearanceInPlace(World9.EnuVector* path, int length, Func<double, double, double> terrainField, double minClearanceMeters, Func<int, bool> isFixedIndex = null, int startIndex = 0, int endExclusive = -1)
        {
            // 固定索引：0、length-1，以及调用方指定的索引
            if (path == null || length <= 0) return 0;
            if (terrainField == null) return 0;
            // A negative clearance is treated as zero, so points are still raised at least to the
            // terrain surface.
            if (minClearanceMeters < 0.0) minClearanceMeters = 0.0;

            if (endExclusive < 0 || endExclusive > length) endExclusive = length;
            if (startIndex < 0) startIndex = 0;
            if (startIndex >= endExclusive) return 0;

            int changed = 0;
            
            for (int i = startIndex; i < endExclusive; i++)
            {
                // The first and last points keep their altitude even inside the range, and
                // isFixedIndex can hold further interior points in place.
                if (i <= 0 || i >= length - 1) continue; // 端点固定：飞机在地面、最后一点也视为固定
                if (isFixedIndex != null && isFixedIndex(i)) continue;

                World9.EnuVector* p = &path[i];

                double terrainZ = terrainField(p->East, p->North);
                // Non-finite terrain heights leave the point unchanged and uncounted.
                if (double.IsNaN(terrainZ) || double.IsInfinity(terrainZ)) continue;

                double minZ = terrainZ + minClearanceMeters;
                if (p->Up < minZ)
                {
                    p->Up = minZ;
                    // Only points actually raised are counted. A return of zero means no point in
                    // the range sat below terrain plus clearance, or every such point was fixed or
                    // skipped.
                    changed++;
                }
            }

            return changed;
        }
    }
}
