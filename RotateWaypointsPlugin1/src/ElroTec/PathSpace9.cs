using System;

namespace ElroTec
{
    /// <summary>
    /// 实现路径的"空间几何"特征计算，用于等效 MATLAB 中的：
    ///   - distance_traveled / ground_dist  (累计地面距离，3D)
    ///   - slope               (逐段 3D 坡度)
    ///   - slopeHomePercent    (相对 Home 的总爬升百分比)
    ///   - turnAngle           (水平面上的转角，π - acos(夹角))
    ///
    /// 将这些量抽成纯函数，不依赖 IWaypoint.Command 解析。
    /// </summary>
    public sealed class PathSpace9
    {
        private readonly World9 _world;

        public PathSpace9(World9 world)
        {
            _world = world;
        }

        /// <summary>
        /// 计算每段 3D 距离与坡度、累计距离数组（从 Home(0) 起点开始的 3D 地面距离）以及
        /// 每个点相对于 Home 的高度差。
        ///
        /// 约定：
        /// - items_enu[0] = Home(0)
        /// - homeDist[i] = Σ_{from j=0..i-1} ground_dist(p_j, p_{j+1})
        /// - segDist[i]  = ground_dist(p_i, p_{i+1})    (注意是 [n-1] 数组)
        /// </summary>
        /// <param name="pointsEnu">路径点数组指针</param>
        /// <param name="length">路径点数量，必须 &gt; 0</param>
        /// <param name="homeAlt">Home 的 ENU 高度</param>
        /// <param name="segDist">输出：每段 3D 地面距离 [length-1]</param>
        /// <param name="segSlope">输出：每段 3D 坡度 [length-1]</param>
        /// <param name="homeDist">输出：homeDist[i] 表示从 Home(0) 沿路径到第 i 个点 i 的累计 3D 距离 [length]</param>
        /// <param name="homeRelH">输出：homeRelH[i] = ENU.Up(i) - homeAlt [length]</param>
        public unsafe void ComputeSegmentsAndHomeSlope(
            World9.EnuVector* pointsEnu,
            int length,
            double homeAlt,
            double* segDist,
            double* segSlope,
            double* homeDist,
            double* homeRelH)
        {
            // A single point is allowed. It yields no segments, and homeDist[0] ends up 0.
            if (length <= 0) throw new ArgumentException("length must be > 0", nameof(length));

            // 1) 计算每个点相对于 Home 的高度差（用于 slope）
            for (int i = 0; i < length; i++)
            {
                // Adding homeAlt and then subtracting it again makes homeRelH[i] equal to
                // pointsEnu[i].Up, up to rounding. homeAlt does not change the result.
                double p_h = pointsEnu[i].Up + homeAlt;
                // ⚠️ 关键：homeDist[i] 表示从Home(0)到第i个点的累计距离，Home(0)处必须为0
                homeDist[i] = 0.0;
                homeRelH[i] = p_h - homeAlt; // = pointsEnu[i].Up
            }

            // 2) 计算每段的 3D 欧式距离 + 3D 坡度 segSlope，并同时更新 homeDist（累计距离）
            *homeDist = 0.0;
            // homeDist[i + 1] is built from homeDist[i], so this loop must run in index order
            // after homeDist[0] has been set to 0.
            for (int i = 0; i < length - 1; i++)
            {
                World9.EnuVector* p = pointsEnu + i;
                World9.EnuVector* p1 = pointsEnu + i + 1;

                double de = p1->East - p->East;
                double dn = p1->North - p->North;
                double du = p1->Up - p->Up;

                double hypot2D = Math.Sqrt(de * de + dn * dn);
                double hypot3D = Math.Sqrt(de * de + dn * dn + du * du);

                // For a near-vertical or repeated point, the horizontal run is below 1e-6. The
                // slope is then set to 0 rather than a huge ratio, while segDist still holds the
                // full 3D length.
                if (hypot2D <= 1e-6)
                {
                    segDist[i] = hypot3D;
                    segSlope[i] = 0.0;
                }
                else
                {
                    segDist[i] = hypot3D;
                    // Slope is rise over horizontal run. For de = 3, dn = 4, du = 2 the slope is
                    // 0.4 and segDist is √29 ≈ 5.385.
                    segSlope[i] = du / hypot2D;
                }

                // 与 MATLAB ground_dist 一致：一路累计
                homeDist[i + 1] = homeDist[i] + hypot3D;
            }
        }

        /// <summary>
        /// 根据 homeDist 和 homeRelH 计算 slopeHomePercent 数组。
        ///
        /// MATLAB 公式（fc/of 相同）：
        ///     slopeHomePercent[i] = 100 * (H(i) - H(0)) / distanceTraveled[i]
        /// - 对 i=0: 天然为 0/0 → NaN/INF，这里统一处理为 0。
        /// - 累计距离过小的点同样置 0。
        /// </summary>
        public unsafe void ComputeHomeSlopePercentMP(
            int length,
            double* homeDist,
            double* homeRelH,
            double* slopeHomePercent)
        {
            if (length <= 0) throw new ArgumentException("length must be > 0", nameof(length));

            // 注意：homeDist[0] 应该是 0（从Home(0)到Home(0)的距离为0），而不是很小的数
            // homeRelH[0] = 0 (Home高度相对于Home高度为0)
            // MATLAB: slopeHomePercent(1) = 100 * (hh(1) - hh(1)) / distanceTraveled(1) = 0
            *slopeHomePercent = 0.0;

            // Each entry is climb over cumulative path length. A climb of 10 after 200 along the
            // path gives 5.
            for (int i = 1; i < length; i++)
            {
                double cumDist = homeDist[i];
                double relH = homeRelH[i];

                // Points reached without any travel from Home, such as duplicates at the start,
                // get 0 instead of a division by a near-zero distance.
                if (cumDist <= 1e-6)
                {
                    // 距离过小时避免除零，置 0。
                    slopeHomePercent[i] = 0.0;
                }
                else
                {
                    // MATLAB: slopeHomePercent = 100 * (H(i) - H(0)) / distanceTraveled[i]
                    slopeHomePercent[i] = 100.0 * (relH / cumDist);
                }
            }
        }

        /// <summary>
        /// 计算自然约束中应使用的 "turnAngle" 数组，等价于 MATLAB 的逻辑：
        ///
        ///   horizDist_i  = hypot(dx, dy)
        ///   horizUnit_i  = (dx/horizDist, dy/horizDist, 0)
        ///   turnAngle_i  = π − acos( horizUnit_{i-1} · horizUnit_i )   （仅 i=1..n-2）
        /// </summary>
        /// <param name="pointsEnu">路径点数组（ENU）</param>
        /// <param name="length">路径点数量（≥3）</param>
        /// <param name="horizUnit">输出：每段水平单位向量 [length-1]</param>
        /// <param name="turnAngle">输出：转角角度 [length-2]</param>
        public unsafe void ComputeTurnAngles(
            World9.EnuVector* pointsEnu,
            int length,
            World9.EnuVector* horizUnit,
            double* turnAngle)
        {
            // Three points give two segments, the fewest that form a turn. horizUnit needs length
            // - 1 entries and turnAngle needs length - 2.
            if (length < 3)
                throw new ArgumentException("length must be >= 3 才能计算转角", nameof(length));

            int segCount = length - 1;

            // 1) 计算每段的水平单位向量
            for (int i = 0; i < segCount; ++i)
            {
                World9.EnuVector* p = pointsEnu + i;
                World9.EnuVector* p1 = pointsEnu + i + 1;

                double dx = p1->East - p->East;
                double dy = p1->North - p->North;
                double horizDist = Math.Sqrt(dx * dx + dy * dy);

                // A segment with no horizontal run gets a zero vector. Both angles next to it then
                // come out as 0 below.
                if (horizDist <= 1e-6)
                {
                    horizUnit[i] = new World9.EnuVector(0.0, 0.0, 0.0);
                }
                else
                {
                    horizUnit[i] = new World9.EnuVector(dx / horizDist, dy / horizDist, 0.0);
                }
            }

            // 2) 计算相邻段的夹角（MATLAB: angle_i = pi − acos(dot)，存储在 turnAngle(i-1) 中）
            for (int i = 1; i < segCount; ++i)
            {
                World9.EnuVector* d1 = horizUnit + (i - 1);
                World9.EnuVector* d2 = horizUnit + i;

                double dot = d1->East * d2->East + d1->North * d2->North;
                double lenA = Math.Sqrt(d1->East * d1->East + d1->North * d1->North);
                double lenB = Math.Sqrt(d2->East * d2->East + d2->North * d2->North);

                if (lenA <= 1e-6 || lenB <= 1e-6)
                {
                    turnAngle[i - 1] = 0.0;
                    continue;
                }

                // After step 1 each length is 1 or below the threshold, so this division only
                // guards the normalisation.
                double cosTheta = dot / (lenA * lenB);
                // Rounding can push the ratio slightly past ±1. Clamping keeps Acos from returning
                // NaN.
                if (cosTheta > 1.0) cosTheta = 1.0;
                if (cosTheta < -1.0) cosTheta = -1.0;

                // Going straight (cos 1) gives π, a right-angle turn gives π/2, and a full
                // reversal (cos -1) gives 0.
                turnAngle[i - 1] = Math.PI - Math.Acos(cosTheta);
            }
        }

        // 供参数反演使用的二次越界惩罚；对应 MATLAB 中的 angle_penalty
        public static double AnglePenalty(double phi, double phiMin, double phiMax)
        {
            // Only the amount outside [phiMin, phiMax] is penalised, and it is squared. With range
            // 1 to 2, phi = 2.5 gives 0.25 and phi = 1.5 gives 0.
            double low = phiMin - phi;
            if (low < 0.0) low = 0.0;
            double high = phi - phiMax;
            if (high < 0.0) high = 0.0;
            return low * low + high * high;
        }
    }
}
