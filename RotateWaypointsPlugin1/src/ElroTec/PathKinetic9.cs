namespace ElroTec
{
    /// <summary>
    /// 对应 MATLAB 中的 det_kin_fc / det_kin_of：
    /// 使用"梯度范数的平方"衡量路径的动能项：
    ///     det_kin = ∑ || dx(t+1) - dx(t) ||²
    ///
    /// 并给出梯度：
    ///     ∂det_kin / ∂p_i
    /// </summary>
    public sealed class PathKinetic9
    {
        /// <summary>
        /// 计算动能标量 det_kin(path)。
        /// 实现为 ∑_i || p_{i+1} - 2 p_i + p_{i-1} ||²，对应MATLAB版本中对速度一阶差分的再一次差分(加速度)。
        /// </summary>
        public unsafe double ComputeKineticEnergy(World9.EnuVector* path, int length)
        {
            // Fewer than three points have no interior second difference, so the energy is 0.
            if (length <= 2)
                return 0.0;

            double sum = 0.0;
            for (int i = 1; i < length - 1; i++)
            {
                World9.EnuVector* p0 = path + (i - 1);
                World9.EnuVector* p1 = path + i;
                World9.EnuVector* p2 = path + (i + 1);

                // This is the second difference at point i. For East values 0, 1, 3 it is 3 - 2 +
                // 0 = 1, and evenly spaced points give 0.
                double de = p2->East - 2.0 * p1->East + p0->East;
                double dn = p2->North - 2.0 * p1->North + p0->North;
                double du = p2->Up - 2.0 * p1->Up + p0->Up;

                double contrib = de * de + dn * dn + du * du;
                sum += contrib;
            }
            return sum;
        }

        /// <summary>
        /// 计算动能梯度 ∂det_kin/∂p_i。
        /// 采用解析表达式而非有限差分：
        ///   ∂E/∂p_i = 2(s_{i-1} - 2s_i + s_{i+1})，其中 s_i = p_{i+1} - 2p_i + p_{i-1}，两端 s 取 0
        ///
        /// 当 i=0 或 i=length-1 时，梯度置 0。
        /// </summary>
        public unsafe void ComputeKineticGradient(
            World9.EnuVector* path,
            int length,
            World9.EnuVector* gradient)
        {
            // The gradient buffer must hold length entries. Short paths get all zeros.
            if (length <= 2)
            {
                for (int i = 0; i < length; i++)
                    gradient[i] = new World9.EnuVector(0.0, 0.0, 0.0);
                return;
            }

            // 边界：
            //   gradient[0] = 0
            gradient[0] = new World9.EnuVector(0.0, 0.0, 0.0);
            //   gradient[length-1] = 0
            gradient[length - 1] = new World9.EnuVector(0.0, 0.0, 0.0);

            for (int i = 1; i < length - 1; i++)
            {
                World9.EnuVector* pIm1 = path + (i - 1);
                World9.EnuVector* pI = path + i;
                World9.EnuVector* pIp1 = path + (i + 1);

                // First pass: the second difference s_i, as in ComputeKineticEnergy.
                double gx = pIp1->East - 2.0 * pI->East + pIm1->East;
                double gy = pIp1->North - 2.0 * pI->North + pIm1->North;
                double gz = pIp1->Up - 2.0 * pI->Up + pIm1->Up;

                gradient[i] = new World9.EnuVector(gx, gy, gz);
            }

            // Second pass: each point enters s_{i-1}, s_i and s_{i+1}. For East values 0, 1, 3, 7, 8
            // the s values are 1, 2, -3 and the gradient at index 2 is 2 * (1 - 4 - 3) = -12.
            World9.EnuVector prev = gradient[0];
            for (int i = 1; i < length - 1; i++)
            {
                World9.EnuVector s = gradient[i];
                World9.EnuVector next = gradient[i + 1];
                gradient[i] = new World9.EnuVector(
                    2.0 * (prev.East - 2.0 * s.East + next.East),
                    2.0 * (prev.North - 2.0 * s.North + next.North),
                    2.0 * (prev.Up - 2.0 * s.Up + next.Up));
                prev = s;
            }
        }
    }
}
