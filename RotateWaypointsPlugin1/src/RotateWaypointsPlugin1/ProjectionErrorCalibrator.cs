/*
 * Learns online how far the actually observed projection distance deviates from the commanded one,
 * modeling the residual as a linear combination of seven features of distance r and bearing θ
 * fitted by recursive least squares with forgetting factor lambda. Update takes one observation,
 * computes the residual and updates the weights w and covariance P under a lock. PredictError
 * evaluates the model, and AdjustDistanceForTarget inverts it with a bounded Newton search to
 * choose the distance to command. ExportSealed and ImportSealed move lambda, w and P through an
 * encrypted blob from SaProtectionRuntime and zero the plaintext buffer afterwards. The static
 * constructor sets a hardening hook if none is present.
 */
using System;
using System.IO;
using MemGeom;
using ZentaTia.Protect;

namespace RotateWaypointsPlugin1
{
    public sealed class ProjectionErrorCalibrator
    {
        // 1D 投影差补偿：用 RLS 在线拟合 e(r, θ)，修正发出的投影距离。

        private const uint _PECB_MAGIC = 0x42434550u; // 'PECB'
        private const ushort _PECB_VER = 1;

        /// <summary>
        /// Model weights; the index order must match the feature order produced by Features.
        /// </summary>
        private readonly double[] w = new double[7];
        /// <summary>
        /// RLS covariance; the constructor seeds its diagonal with 1e6 so the first samples move
        /// the weights strongly.
        /// </summary>
        private readonly double[,] P = new double[7, 7];
        private readonly object _lock = new object();
        /// <summary>
        /// Forgetting factor: each update scales past information by 0.995, an effective memory of
        /// about 1/(1 − 0.995) = 200 samples.
        /// </summary>
        private double lambda = 0.995;

        static ProjectionErrorCalibrator()
        {
            EnsureReverseEngineeringHookInstalled();
        }

        public ProjectionErrorCalibrator()
        {
            const double P0 = 1e6;
            for (int t = 0; t < 7; ++t) P[t, t] = P0;
        }

        // 系数矩阵：[r*cos(2θ), r*sin(2θ), r², r³, cos(θ), sin(θ), 1]
        private static void Features(double r, double thetaDeg, out double[] phi, out double[] dphi_dr)
        {
            // dphi_dr holds each feature's derivative with respect to r for the Newton step; the
            // bearing-only and constant terms have zero derivative.
            double rad = thetaDeg * Math.PI / 180.0;
            double c = Math.Cos(rad), s = Math.Sin(rad);
            double c2 = Math.Cos(2.0 * rad), s2 = Math.Sin(2.0 * rad);
            phi = new double[7];
            phi[0] = r * c2;
            phi[1] = r * s2;
            phi[2] = r * r;
            phi[3] = r * r * r;
            phi[4] = c;
            phi[5] = s;
            phi[6] = 1.0;
            dphi_dr = new double[7];
            dphi_dr[0] = c2;
            dphi_dr[1] = s2;
            dphi_dr[2] = 2.0 * r;
            dphi_dr[3] = 3.0 * r * r;
            dphi_dr[4] = 0.0;
            dphi_dr[5] = 0.0;
            dphi_dr[6] = 0.0;
        }

        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        /// <summary>实测反算后调用：残差 e = dist_actual - dist_cmd</summary>
        public void Update(double baseLat, double baseLon,
            double bearingDeg,
            double distCmdM,
            double latObs, double lonObs)
        {
            // !(x > 0) rejects zero, negative and NaN commanded distances.
            if (!(distCmdM > 0)) return;
            double invDist = Geo3DSphere.SphericalInverse3D(
                baseLat, baseLon, latObs, lonObs,
                out double _azimuth, out double _elevation);
            // Positive when the vehicle ended up farther than commanded; e.g. commanded 100 m and
            // observed 100.3 m gives e = 0.3.
            double e = invDist - distCmdM;
            Features(distCmdM, bearingDeg, out double[] phi, out _);

            lock (_lock)
            {
                // Gain = P φ / (λ + φ'Pφ)
                double[] Pphi = new double[7];
                for (int i = 0; i < 7; ++i)
                    for (int j = 0; j < 7; ++j)
                        Pphi[i] += P[i, j] * phi[j];

                // den = λ + φᵀPφ; the update is skipped when it is nearly zero, which avoids
                // dividing by it.
                double den = lambda;
                for (int i = 0; i < 7; ++i) den += phi[i] * Pphi[i];
                if (den < 1e-12) return;

                double[] g = new double[7];
                for (int i = 0; i < 7; ++i) g[i] = Pphi[i] / den;

                double est = 0.0;
                for (int i = 0; i < 7; ++i) est += phi[i] * w[i];
                double delta = e - est;
                // The weights move along the gain by the prediction error delta = e − φᵀw.
                for (int i = 0; i < 7; ++i) w[i] += g[i] * delta;

                double[,] outer = new double[7, 7];
                for (int i = 0; i < 7; ++i)
                    for (int j = 0; j < 7; ++j)
                        outer[i, j] = g[i] * phi[j];

                // Covariance update P = (P − g φᵀ P) / λ, built in a temporary so P is read
                // unchanged throughout the loop.
                double[,] newP = new double[7, 7];
                for (int i = 0; i < 7; ++i)
                    for (int j = 0; j < 7; ++j)
                    {
                        double v = P[i, j];
                        for (int k = 0; k < 7; ++k) v -= outer[i, k] * P[k, j];
                        newP[i, j] = v / lambda;
                    }
                Array.Copy(newP, P, P.Length);

                // 数值裁剪
                w[0] = Clamp(w[0], -0.02, 0.02);
                w[1] = Clamp(w[1], -0.02, 0.02);
                w[2] = Clamp(w[2], -1e-5, 1e-5);
                w[3] = Clamp(w[3], -1e-10, 1e-10);
                w[4] = Clamp(w[4], -3.0, 3.0);
                w[5] = Clamp(w[5], -3.0, 3.0);
                w[6] = Clamp(w[6], -5.0, 5.0);
            }
        }

        public double PredictError(double distCmdM, double bearingDeg)
        {
            // Features are pure, so they are computed outside the lock, and only the read of w is
            // locked.
            Features(distCmdM, bearingDeg, out double[] phi, out _);
            lock (_lock)
            {
                double e = 0.0;
                for (int i = 0; i < w.Length; ++i) e += phi[i] * w[i];
                return e;
            }
        }

        /// <summary>给定理想应在的投影距离 S_target，返回应发给 SetDestNED 的距离 s_cmd（带区间约束的牛顿迭代）。</summary>
        public double AdjustDistanceForTarget(double s_target, double bearingDeg)
        {
            // Zero, negative or NaN targets return 0.0.
            if (!(s_target > 0)) return 0.0;
            double s_cmd = s_target;
            // The search is bracketed to [0.2, 1.8] × target.
            double lo = 0.2 * s_target;
            double hi = 1.8 * s_target;
            lo = Math.Max(0.0, lo);

            // Up to two Newton steps solve s + e(s) = target. Example: with only w[6] = 0.3 and
            // target 100, f = 0.3 and d = 1 give 99.7; the second pass has f = 0, so 99.7 is
            // returned.
            for (int iter = 0; iter < 2; ++iter)
            {
                Features(s_cmd, bearingDeg, out double[] phi, out double[] dphi_dr);
                double est, destf;
                lock (_lock)
                {
                    est = 0.0;
                    for (int i = 0; i < w.Length; ++i) est += phi[i] * w[i];
                    destf = 0.0;
                    for (int i = 0; i < w.Length; ++i) destf += dphi_dr[i] * w[i];
                }
                double f = s_cmd + est - s_target;
                if (Math.Abs(f) <= 0.02) break;
                double d = 1.0 + destf;
                if (Math.Abs(d) < 1e-6) break;

                double s_next = s_cmd - f / d;
                // The bracket shrinks toward the side of the current guess, so the next step
                // cannot leave the region known to hold the root.
                if (f > 0.0) hi = Math.Min(hi, s_cmd);
                else         lo = Math.Max(lo, s_cmd);
                s_next = Math.Max(lo, Math.Min(hi, s_next));
                s_cmd = s_next;
            }
            return Math.Max(0.0, s_cmd);
        }

        public byte[] ExportSealed()
        {
            double lam;
            double[] wCopy = new double[7];
            double[,] pCopy = new double[7, 7];
            // Snapshots the state under the lock so serialization and encryption run without
            // holding it.
            lock (_lock)
            {
                lam = lambda;
                Array.Copy(w, wCopy, 7);
                for (int i = 0; i < 7; ++i)
                    for (int j = 0; j < 7; ++j)
                        pCopy[i, j] = P[i, j];
            }

            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // Layout: uint magic, ushort version, double lambda, int 7 and seven weights, int
                // 7 and int 7, then 49 P entries row-major; ImportSealed reads it in the same
                // order.
                bw.Write(_PECB_MAGIC);
                bw.Write(_PECB_VER);
                bw.Write(lam);
                bw.Write(7);
                for (int i = 0; i < 7; ++i) bw.Write(wCopy[i]);
                bw.Write(7);
                bw.Write(7);
                for (int i = 0; i < 7; ++i)
                    for (int j = 0; j < 7; ++j)
                        bw.Write(pCopy[i, j]);
                bw.Flush();

                byte[] plain = ms.ToArray();
                byte[] blob = SaProtectionRuntime.EncryptData(plain, true);
                // The plaintext copy is zeroed once it has been encrypted; only the blob leaves
                // the method.
                for (int i = 0; i < plain.Length; ++i) plain[i] = 0;
                try { MemoryManager.Instance.TryCollectIncremental(24, 12); } catch { }
                return blob;
            }
        }

        public void ImportSealed(byte[] sealedBlob)
        {
            // Magic, version and dimensions are all checked before any state changes, and lambda,
            // w and P are replaced only after a full parse, so a bad or truncated blob throws and
            // leaves the model as it was.
            if (sealedBlob == null || sealedBlob.Length == 0) throw new ArgumentException("密文为空", nameof(sealedBlob));
            byte[] plain = SaProtectionRuntime.DecryptData(sealedBlob);
            try
            {
                using (var ms = new MemoryStream(plain))
                using (var br = new BinaryReader(ms))
                {
                    uint magic = br.ReadUInt32();
                    if (magic != _PECB_MAGIC) throw new FormatException("密文格式错误：MAGIC 不匹配");
                    ushort ver = br.ReadUInt16();
                    if (ver != _PECB_VER) throw new NotSupportedException("不支持的版本: " + ver);
                    double lam = br.ReadDouble();
                    int wLen = br.ReadInt32();
                    if (wLen != 7) throw new FormatException("w 向量长度非法");
                    var wv = new double[7];
                    for (int i = 0; i < 7; ++i) wv[i] = br.ReadDouble();
                    int pr = br.ReadInt32();
                    int pc = br.ReadInt32();
                    if (pr != 7 || pc != 7) throw new FormatException("P 维度非法");
                    var p = new double[7, 7];
                    for (int i = 0; i < 7; ++i)
                        for (int j = 0; j < 7; ++j)
                            p[i, j] = br.ReadDouble();
                    lock (_lock)
                    {
                        lambda = lam;
                        for (int i = 0; i < 7; ++i) w[i] = wv[i];
                        for (int i = 0; i < 7; ++i)
                            for (int j = 0; j < 7; ++j)
                                P[i, j] = p[i, j];
                    }
                }
            }
            finally
            {
                // Runs whether parsing succeeded or threw, so the decrypted bytes are always
                // wiped.
                for (int i = 0; i < plain.Length; ++i) plain[i] = 0;
                try { MemoryManager.Instance.TryCollectIncremental(24, 12); } catch { }
            }
        }

        private static void EnsureReverseEngineeringHookInstalled()
        {
            try
            {
                // Installs only when no hook is set yet; SA_HARDEN_LEVEL "mild" or "aggressive"
                // (case-insensitive) picks that level, and any other value gives Normal. Failures
                // are swallowed.
                if (SaProtectionRuntime.HardeningHook != null) return;
                string hardenRaw = (Environment.GetEnvironmentVariable("SA_HARDEN_LEVEL") ?? string.Empty).Trim().ToLowerInvariant();
                HardenedReverseEngineeringHook.Level level = HardenedReverseEngineeringHook.Level.Normal;
                if (hardenRaw == "mild") level = HardenedReverseEngineeringHook.Level.Mild;
                else if (hardenRaw == "aggressive") level = HardenedReverseEngineeringHook.Level.Aggressive;
                SaProtectionRuntime.SetReverseEngineeringHook(new HardenedReverseEngineeringHook(level));
            }
            catch
            {
                // keep calibration runtime alive even if hook initialization fails
            }
        }
    }
}
