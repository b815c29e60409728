/*
 * Scores candidate paths and holds the structure-pattern state and template candidates used when
 * choosing among them. ComputeSpacetimeEnergy reads ENU points through a pointer and returns a
 * weighted sum of two terms, where a lower value means a smoother path. The first term measures
 * how uneven the horizontal step lengths are. The second measures how much successive 3D
 * displacements change. StructureSpace9 keeps one complex amplitude per integer structure index,
 * starting as an equal superposition, and offers in-place normalization, index reversal and a real
 * inner product between spaces of equal size. StructureTemplates9 turns obstacle and environment
 * inputs into a list of template candidates and converts a wind-from angle into a unit east/north
 * vector.
 */
using System;
using ElroTec;

namespace ElroTec
{
    public static class Spacetime9
    {
        /// <summary>
        /// 计算一条路径的“时空能量”（动作量近似）。
        /// 
        /// 输入：
        ///   path          : 路径采样点（ENU坐标，单位：米）
        ///   length        : path 长度（至少需要 ≥ 2）
        ///   vRef          : 参考速度（m/s），用于估算平均段时间 Δt
        ///   lambdaUniform : 步长不均匀度的权重
        ///   lambdaAccel   : 速度变化剧烈度的权重
        /// 
        /// 输出含义：
        ///   - 步长更均匀、加速减速更平稳的路径，其值更小；
        ///   - 步长忽长忽短、掉头、来回刹车的路径，其值更大。
        /// 
        /// 返回类型：
        ///   double，数值代表“路径时空能量”（越小越好）
        /// </summary>
        public static unsafe double ComputeSpacetimeEnergy(
            World9.EnuVector* path,
            int length,
            double vRef,
            double lambdaUniform,
            double lambdaAccel)
        {
            // A null pointer or a single point scores 0 whatever the weights are, so callers
            // cannot tell it apart from a perfectly smooth path.
            if (path == null || length <= 1)
            {
                // 没有足够的点来构成一条路
                return 0.0;
            }

            int n = length - 1;  // 段数
            if (n <= 0) return 0.0;

            // 防止 vRef 太小导致发散
            if (!(vRef > 1e-6))
            {
                // The negated comparison sends NaN to 1 m/s as well as zero, negative and tiny
                // speeds.
                vRef = 1.0;
            }

            // ---------------------------
            // 1. 计算每段的水平欧氏长度 Δs_i
            // ---------------------------
            double* segLen = stackalloc double[n];
            double totalLength = 0.0;

            // Segment lengths use only East and North, so a purely vertical step counts as length
            // 0 here. The buffer lives on the stack and holds n = length - 1 entries.
            for (int i = 0; i < n; i++)
            {
                World9.EnuVector p0 = path[i];
                World9.EnuVector p1 = path[i + 1];

                double dE = p1.East - p0.East;
                double dN = p1.North - p0.North;

                double len = Math.Sqrt(dE * dE + dN * dN);
                segLen[i] = len;
                totalLength += len;
            }

            // Catches paths whose points coincide horizontally, and a NaN total, either of which
            // would give a zero or NaN mean below.
            if (!(totalLength > 1e-9))
            {
                // 实质上没动，时空能量也当 0
                return 0.0;
            }

            // ---------------------------
            // 2. 步长不均匀度：
            //    Σ (Δs_i - 平均段长)^2 / (平均段长^2)
            //    越接近 0 表示各段越均匀
            // ---------------------------
            double meanLen = totalLength / n;
            // The squared deviations are summed, not averaged over n, so for the same relative
            // spread a path with more segments scores higher. Example: horizontal lengths 1 and 3
            // give mean 2 and deviations -1 and +1, so the sum is 2, and 2 / 4.000001 is about
            // 0.5.
            double uniformIrregularity = 0.0;

            for (int i = 0; i < n; i++)
            {
                double diff = segLen[i] - meanLen;
                uniformIrregularity += diff * diff;
            }
            // Dividing by the squared mean makes the term independent of scale, so doubling every
            // step leaves it unchanged; the added 1e-6 keeps the divisor away from zero.
            uniformIrregularity /= meanLen * meanLen + 1e-6;

            // ---------------------------
            // 3.（可选）“加速/减速平滑性”
            //
            // 用速度差 Δv_i = v_{i+1} - v_i 的平方和衡量：
            //   Σ ||Δv_i||^2
            //
            // 这里的 v_i 并不是严格的物理速度，而是“空间位移 / 平均段时间”，
            // 已经足够用来衡量体验平滑性。
            // ---------------------------
            double accelIrregularity = 0.0;
            // When the weight is zero or negative this whole block is skipped and the term stays
            // 0. Three points are the minimum that gives one pair of consecutive displacements.
            if (lambdaAccel > 0.0 && length >= 3)   // 至少要有两段
            {
                // 平均段时间 Δt ≈ 平均段长 / vRef
                double meanTimeStep = meanLen / vRef;
                // meanTimeStep is floored at 1e-6 so that its reciprocal stays finite.
                if (!(meanTimeStep > 1e-6))
                    meanTimeStep = 1e-6;

                double invMeanTimeStep = 1.0 / meanTimeStep;

                // Each interior point b compares displacement b - a with displacement c - b,
                // including the Up component, although meanLen counts only horizontal length.
                for (int i = 1; i < length - 1; i++)
                {
                    World9.EnuVector a = path[i - 1];
                    World9.EnuVector b = path[i];
                    World9.EnuVector c = path[i + 1];

                    // velocity_i = (b - a) / timeStep
                    double vel_i_East = (b.East - a.East) * invMeanTimeStep;
                    double vel_i_North = (b.North - a.North) * invMeanTimeStep;
                    double vel_i_Up = (b.Up - a.Up) * invMeanTimeStep;

                    // velocity_{i+1} = (c - b) / timeStep
                    double vel_iPlus1_East = (c.East - b.East) * invMeanTimeStep;
                    double vel_iPlus1_North = (c.North - b.North) * invMeanTimeStep;
                    double vel_iPlus1_Up = (c.Up - b.Up) * invMeanTimeStep;

                    // 速度差 Δv_i = v_{i+1} - v_i
                    double dv_East = vel_iPlus1_East - vel_i_East;
                    double dv_North = vel_iPlus1_North - vel_i_North;
                    double dv_Up = vel_iPlus1_Up - vel_i_Up;

                    // Example: points (0,0,0), (1,0,0), (0,0,0) reverse direction, giving
                    // displacements of +1 and -1 East and a difference of -2, which adds 4 before
                    // scaling. A straight, evenly spaced line adds 0.
                    accelIrregularity += dv_East * dv_East + dv_North * dv_North + dv_Up * dv_Up;
                }

                // The factor meanTimeStep² cancels the 1/meanTimeStep applied to each velocity.
                // Unless the floor was hit, the term is the sum of squared displacement changes
                // over meanLen² + 1e-6, and vRef does not change it. For the reversal example
                // above, meanLen is 1, so the term is about 4.
                accelIrregularity *= (meanTimeStep * meanTimeStep) / (meanLen * meanLen + 1e-6);
            }

            // ---------------------------
            // 4. 合成总“时空能量”
            //
            //   λ_uniform * 步长不均匀度
            // + λ_accel   * 速度变化剧烈度
            // ---------------------------
            return lambdaUniform * uniformIrregularity
                 + lambdaAccel * accelIrregularity;
        }
    }

    /// <summary>
    /// StructureSpace9
    ///
    /// 结构索引空间 Φ(g)，g ∈ G：
    ///   - 表示“路径结构模式”的振幅，例如：
    ///       g ∈ {R, L, S, LR, RL, LSL, ...}
    ///   - 存储为复数数组。
    ///   - 自动初始化为完全对称的归一化均匀叠加。
    /// </summary>
    public sealed class StructureSpace9
    {
        /// <summary>
        /// Set once in the constructor. Every loop runs to this count, and the indexer rejects
        /// indices outside 0 to count - 1.
        /// </summary>
        private readonly int _structureCount;
        /// <summary>
        /// One amplitude per structure index, always the same length as _structureCount. Outside
        /// code reaches the array only through the indexer and through GetSnapshot, which returns a
        /// new array.
        /// </summary>
        private readonly Complex[] _amplitudes;

        /// <summary>
        /// 结构索引数量（空间大小）。
        /// </summary>
        public int StructureCount
        {
            get { return _structureCount; }
        }

        /// <summary>
        /// 构造结构空间：
        ///   - 以均匀振幅 1/sqrt(N) 初始化，
        ///   - 虚部一律为 0（实对称叠加）。
        /// </summary>
        public StructureSpace9(int structureCount)
        {
            // A zero or negative count is rejected, which keeps the 1/sqrt(N) below finite.
            if (structureCount <= 0) throw new ArgumentException("structureCount must be > 0", nameof(structureCount));
            _structureCount = structureCount;
            _amplitudes = new Complex[structureCount];

            // Example: N = 4 gives 0.5 per entry, so Norm() starts at sqrt(4 · 0.25) = 1.
            double inv = 1.0 / Math.Sqrt(structureCount);
            for (int i = 0; i < structureCount; i++)
            {
                _amplitudes[i] = new Complex(inv, 0.0);
            }
        }

        /// <summary>
        /// 索引 g（整型编号），对振幅的读写。
        /// 使用规范的 int 索引，而不是字符串。
        /// </summary>
        public Complex this[int g]
        {
            get
            {
                // Reads and writes outside the range both throw instead of reaching the array.
                if (g < 0 || g >= _structureCount) throw new IndexOutOfRangeException(nameof(g));
                return _amplitudes[g];
            }
            set
            {
                if (g < 0 || g >= _structureCount) throw new IndexOutOfRangeException(nameof(g));
                // A write does not renormalize the space; call Normalize afterwards when unit norm
                // is needed.
                _amplitudes[g] = value;
            }
        }

        /// <summary>
        /// L2 范数（||Phi||）：所有结构索引的振幅模平方和的平方根。
        /// </summary>
        public double Norm()
        {
            // Sums the squared magnitude of each amplitude; for the uniform state set by the
            // constructor the result is 1.
            double sum = 0.0;
            for (int i = 0; i < _structureCount; i++)
            {
                double mag = _amplitudes[i].Magnitude;
                sum += mag * mag;
            }
            return Math.Sqrt(sum);
        }

        /// <summary>
        /// 归一化（除以 L2 范数），使总概率为 1。
        /// </summary>
        public void Normalize()
        {
            double norm = Norm();
            // A state whose norm is near zero is left as it is rather than divided by almost
            // nothing, so after this call the norm may still differ from 1.
            if (norm <= 1e-16) return;

            double invNorm = 1.0 / norm;
            for (int i = 0; i < _structureCount; i++)
            {
                _amplitudes[i] = _amplitudes[i] * invNorm;
            }
        }

        /// <summary>
        /// 执行 Φ 空间的反射操作。
        /// </summary>
        public void ApplyParity()
        {
            // 交换 Φ[i] 与 Φ[N-1-i]
            int length = _structureCount;
            // Integer halving means that for an odd N the middle index N/2 is never touched.
            // Example: N = 5 swaps 0↔4 and 1↔3 and leaves 2 in place. Applying the reversal twice
            // restores the original order.
            int mid = length / 2;

            for (int i = 0; i < mid; i++)
            {
                int j = length - 1 - i;
                Complex tmp = _amplitudes[i];
                _amplitudes[i] = _amplitudes[j];
                _amplitudes[j] = tmp;
            }
        }

        /// <summary>
        /// 内积 <Φ_other, Φ_this> 的实部。
        /// </summary>
        public double InnerProductReal(StructureSpace9 other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            // The sizes must match because the loop indexes both arrays with the same i.
            if (other._structureCount != _structureCount)
                throw new ArgumentException("structureCount mismatch", nameof(other));

            // The sum is symmetric in the two spaces, so a.InnerProductReal(b) equals
            // b.InnerProductReal(a). A uniform state paired with itself gives 1.
            double dot = 0.0;
            for (int i = 0; i < _structureCount; i++)
            {
                Complex a = _amplitudes[i];
                Complex b = other._amplitudes[i];
                dot += a.Real * b.Real + a.Imag * b.Imag; // Re( conj(b) * a )
            }
            return dot;
        }

        /// <summary>
        /// 获取当前振幅数组的副本。
        /// 一般只建议在调试或特殊测量用途下使用。
        /// </summary>
        public Complex[] GetSnapshot()
        {
            // 返回副本，避免外部意外写入
            Complex[] copy = new Complex[_amplitudes.Length];
            // The result is a separate array, so replacing its elements does not change this
            // space.
            Array.Copy(_amplitudes, copy, _amplitudes.Length);
            return copy;
        }
    }
    /// <summary>
    /// StructureTemplates9
    ///
    /// 结构模板相关的辅助方法。
    /// </summary>
    public static class StructureTemplates9
    {
        /// <summary>
        /// 由风的来向角计算单位入向风向量（东、北分量）。
        /// </summary>
        /// <param name="windRad">
        /// “吹来方向”，单位：弧度（入向角）。
        ///
        /// 约定：
        ///   - windRad 表示“风从哪个方向吹来”的方位角；
        ///   - 0 rad = North（正北）来袭；
        ///   - π/2 = East（正东）来袭；
        ///   - π = South；
        ///   - 3π/2 = West。
        /// </param>
        /// <param name="east">输出：入向风（unit）的东向分量</param>
        /// <param name="north">输出：入向风（unit）的北向分量</param>
        public static void WindIncomingUnit(double windRad, out double east, out double north)
        {
            // 单位入向风（“风将要从 (east, north) 方向来”）：
            // 0 rad -> N   -> (E=0,  N=1)
            // π/2     -> E  -> (E=1,  N=0)
            // π       -> S  -> (E=0,  N=-1)
            // 3π/2    -> W  -> (E=-1, N=0)
            east = Math.Sin(windRad);
            // Sine gives East and cosine gives North, so the angle runs clockwise from north.
            // Example: windRad = π/2 gives east 1 and north about 6e-17.
            north = Math.Cos(windRad);

            // 数值归一化，防止浮点误差导致单位向量长度略偏 1
            double len = Math.Sqrt(east * east + north * north);
            // For finite input len is about 1 and the division only trims rounding error. A NaN
            // input makes len NaN, which fails this test, so NaN components are returned.
            if (len < 1e-12)
            {
                // 安全兜底
                east = 1.0;
                north = 0.0;
                return;
            }

            east = east / len;
            north = north / len;
        }

        /// <summary>
        /// 结构模板候选：中性、左/右切入；有障碍时加左/右避障，有风（Data[6] &gt; 0.5）时加左/右上风。
        /// </summary>
        public static unsafe StructureTemplate9[] Build(Environment9* env, ConstraintOperators9.ObstacleSphere* obstacles, int obstacleCount)
        {
            // Candidates are appended in a fixed order: neutral, left cut-in, right cut-in, then
            // the optional obstacle pair and the optional upwind pair. The array therefore holds
            // 3, 5 or 7 entries.
            var list = new System.Collections.Generic.List<StructureTemplate9>();
            // Two flags are derived here rather than passed in: UseTimeParity is true exactly for
            // right-hand variants, which have a negative NormalSign, and UseStructParity exactly
            // for the obstacle variants.
            void Add(StructureKind9 kind, double sign, double push, double upwind, bool avoid, int clockShift)
            {
                list.Add(new StructureTemplate9
                {
                    Kind = kind, NormalSign = sign, PushFactor = push, UpwindMix = upwind, AvoidObstacle = avoid,
                    ClockShiftTimes = clockShift, UseTimeParity = sign < 0.0, UseStructParity = avoid
                });
            }
            // Neutral is the only template with NormalSign 0 and PushFactor 1. The others use 0.5,
            // with sign +1 for left and -1 for right. ClockShiftTimes rises by group: 0 for
            // neutral, 1 for cut-in, 2 for obstacle and 3 for upwind.
            Add(StructureKind9.Neutral, 0.0, 1.0, 0.0, false, 0);
            Add(StructureKind9.LeftCutIn, 1.0, 0.5, 0.0, false, 1);
            Add(StructureKind9.RightCutIn, -1.0, 0.5, 0.0, false, 1);
            // The obstacle pair needs both a non-null pointer and a positive count.
            if (obstacles != null && obstacleCount > 0)
            {
                Add(StructureKind9.ObstacleLeft, 1.0, 0.5, 0.0, true, 2);
                Add(StructureKind9.ObstacleRight, -1.0, 0.5, 0.0, true, 2);
            }
            // The short-circuit order matters: Data[6] is read only after env and Data are checked
            // non-null and Dimension is above 7. Only the two upwind templates get UpwindMix 0.5.
            if (env != null && env->Data != null && env->Dimension > 7 && env->Data[6] > 0.5)
            {
                Add(StructureKind9.UpwindLeft, 1.0, 0.5, 0.5, false, 3);
                Add(StructureKind9.UpwindRight, -1.0, 0.5, 0.5, false, 3);
            }
            return list.ToArray();
        }
    }
}
