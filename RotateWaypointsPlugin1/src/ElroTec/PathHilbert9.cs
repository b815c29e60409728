/*
 * Computes a Sobolev-style inner product of two ENU paths of equal length: each index adds the
 * point dot product plus the dot product of derivatives from DerivativeAt, with trapezoid weights,
 * and the sum is scaled by ds = 1/(length-1). The same loop sums each path's squared values and
 * squared derivatives, and their square roots become Norm1 and Norm2. Both pointers must address
 * at least length points, and no state is kept between calls.
 */
using System;

namespace ElroTec
{
    /// <summary>
    /// 实现路径之间(忽略 Home0)的 Hilbert 内积与范数计算，
    /// 对应 MATLAB 中使用的二阶 Sobolev 类型度量：
    ///   det_h(ΔLai) = ⟨γ1 , γ2⟩_h + ⟨dγ1, dγ2⟩_h
    /// 其中 dγ 为路径对弧长的有限差分近似。
    /// </summary>
    public sealed class PathHilbert9
    {
        /// <summary>
        /// Value is the weighted sum of the pointwise products and can be negative. Norm1 and Norm2
        /// are square roots and are never negative.
        /// </summary>
        public struct InnerProductResult
        {
            public double Value;
            public double Norm1;
            public double Norm2;
        }

        /// <summary>
        /// 计算两条 ENU 路径之间的 Hilbert 内积及范数，
        /// 采用与你 MATLAB 版本接近的"梯形 + 二阶项"写法：
        ///
        ///   det_h ≈ ∫ ( γ1·γ2 + (γ1'·γ2') ) ds
        ///
        /// 其中 ds 为常数 1/(n-1)（假设在归一化弧长数组或线性 tVec 上）。
        /// 差分采用二阶中心差分，端点采用单侧差分，
        /// 梯形权重采用 0.5,1,...,1,0.5 的结构。
        /// </summary>
        public unsafe InnerProductResult ComputeInnerProduct(
            World9.EnuVector* path1,
            World9.EnuVector* path2,
            int length)
        {
            // A single point would divide by zero in ds, and DerivativeAt reads path + 1.
            if (length <= 1) throw new ArgumentException("length must be > 1", nameof(length));

            double ds = 1.0 / (length - 1);

            double energySum = 0.0;
            double firstDerNorm1 = 0.0;
            double firstDerNorm2 = 0.0;

            for (int idx = 0; idx < length; idx++)
            {
                World9.EnuVector* p1 = path1 + idx;
                World9.EnuVector* p2 = path2 + idx;

                // 点积项 γ1·γ2
                double dot = p1->East * p2->East + p1->North * p2->North + p1->Up * p2->Up;

                // 一阶差分项 dγ·dγ'
                var d1 = DerivativeAt(path1, length, idx, ds);
                var d2 = DerivativeAt(path2, length, idx, ds);
                double dder = d1.East * d2.East + d1.North * d2.North + d1.Up * d2.Up;

                double integrand = dot + dder;

                // 梯形权重：端点 0.5，其余 1
                double w = (idx == 0 || idx == length - 1) ? 0.5 : 1.0;

                // For length 3 the weights are 0.5, 1, 0.5, summing to 2. Times ds = 0.5 this
                // gives 1, so a constant integrand c integrates to c.
                energySum += w * integrand;

                // 范数统计
                double n1sq = p1->East * p1->East + p1->North * p1->North + p1->Up * p1->Up;
                double d1sq = d1.East * d1.East + d1.North * d1.North + d1.Up * d1.Up;
                double n2sq = p2->East * p2->East + p2->North * p2->North + p2->Up * p2->Up;
                double d2sq = d2.East * d2.East + d2.North * d2.North + d2.Up * d2.Up;

                // Same weights as the inner product, so Norm1 equals the square root of the inner
                // product of path1 with itself.
                firstDerNorm1 += w * (n1sq + d1sq);
                firstDerNorm2 += w * (n2sq + d2sq);
            }

            // 梯形积分幅度（与 ds 成比例）
            energySum *= ds;

            // det_h ≈ ∫ ... ds
            double value = energySum;

            // 范数：对两种长度的积分再开根
            firstDerNorm1 = Math.Sqrt(Math.Max(0.0, firstDerNorm1 * ds));
            firstDerNorm2 = Math.Sqrt(Math.Max(0.0, firstDerNorm2 * ds));

            return new InnerProductResult
            {
                Value = value,
                Norm1 = firstDerNorm1,
                Norm2 = firstDerNorm2
            };
        }

        private unsafe World9.EnuVector DerivativeAt(
            World9.EnuVector* path, int length, int index, double ds)
        {
            // Example with East values 0, 1, 4 and ds = 0.5: index 0 gives (1-0)/0.5 = 2, index 1
            // gives (4-0)*1 = 4, and index 2 gives (4-1)/0.5 = 6.
            if (index <= 0)
            {
                // 前向差分
                World9.EnuVector* p0 = path;
                World9.EnuVector* p1 = path + 1;
                return new World9.EnuVector(
                    (p1->East - p0->East) / ds,
                    (p1->North - p0->North) / ds,
                    (p1->Up - p0->Up) / ds);
            }
            if (index >= length - 1)
            {
                // 后向差分
                World9.EnuVector* pm1 = path + (length - 2);
                World9.EnuVector* p0 = path + (length - 1);
                return new World9.EnuVector(
                    (p0->East - pm1->East) / ds,
                    (p0->North - pm1->North) / ds,
                    (p0->Up - pm1->Up) / ds);
            }

            // 中心差分
            World9.EnuVector* pMinus = path + (index - 1);
            World9.EnuVector* pPlus = path + (index + 1);
            // The central difference spans two steps, hence 0.5/ds rather than 1/ds.
            double factor = 0.5 / ds;
            return new World9.EnuVector(
                (pPlus->East - pMinus->East) * factor,
                (pPlus->North - pMinus->North) * factor,
                (pPlus->Up - pMinus->Up) * factor);
        }
    }
}
