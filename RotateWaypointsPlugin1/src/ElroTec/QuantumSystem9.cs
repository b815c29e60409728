/*
 * Holds a complex amplitude vector indexed by structure g, clock k and one of four components, and
 * evolves it by imaginary-time steps. The Hamiltonian is a clock-axis second difference plus a
 * real potential: one value per structure from Energy9.ComputeQ9, and optionally a per-clock local
 * term taken from the path. ImaginaryTimeStep writes H·psi into a scratch buffer, subtracts it
 * scaled by deltaBeta/hbar, and renormalizes. MeasureAndCorrect scores the path and picks a good
 * or bad outcome with a draw derived from the path itself. It then folds components 0 and 3
 * together, and on a bad outcome applies clock operators and calls the correction delegate up to
 * three times.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using static ElroTec.World9;

namespace ElroTec
{
    public sealed class QuantumSystem9
    {
        private readonly Dimensions _dim;
        private readonly QuantumParams _qparam;
        private readonly Energy9 _energy;
        /// <summary>
        /// Only the raw pointer is kept and it is passed to Energy9 on every call, so the caller
        /// must keep the pointed-to environment alive and at the same address for this object's
        /// lifetime; the same holds for _energyParam.
        /// </summary>
        private readonly unsafe Environment9* _env;
        private readonly double _homeAlt;
        /// <summary>
        /// A null value here makes ComputeLocalObs and MeasureAndCorrect skip the local profile,
        /// leaving the local term zero, while ComputeQ9 still receives it as given.
        /// </summary>
        private readonly unsafe Energy9.Parameters* _energyParam;

        /// <summary>
        /// Flat array of StructureCount × ClockCount × 4 entries addressed only through Index.
        /// </summary>
        private readonly Complex[] _state;
        /// <summary>
        /// Receives H·psi in ImaginaryTimeStep and is reused, so a step allocates no new arrays.
        /// </summary>
        private readonly Complex[] _hpsiBuffer;
        /// <summary>
        /// One slot per clock index; ComputeLocalObs fills it and ApplyHamiltonian adds coefficient
        /// × slot k to the potential at clock k.
        /// </summary>
        private readonly double[] _localObsBuffer;

        private readonly ClockSpace9 _clockOps;

        /// <summary>
        /// Xorshift32 state; a zero value would stay zero forever, so the seed must be nonzero.
        /// </summary>
        private uint _rng;

        [StructLayout(LayoutKind.Sequential)]
        public struct Dimensions
        {
            public int StructureCount;
            public int ClockCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct QuantumParams
        {
            public double HbarEff;
            public double KineticCoeff;
            public double SlopeEnergyThreshold;
            public double LocalPotentialCoeff;

            public double MeasurementTemperature;
            public double MeasurementSharpness;
            /// <summary>
            /// Values outside this range are clamped when MeasureAndCorrect reads them.
            /// </summary>
            public int    MaxCorrectionRepeats;   // 1..3

            public int ClockShiftOnBad;           // unused
        }

        /// <summary>
        /// Called by MeasureAndCorrect with the same path pointer and length, once per repeat on a
        /// bad outcome; it may rewrite the points in place.
        /// </summary>
        public unsafe delegate void PathCorrectionDelegate(World9.EnuVector* path, int length);

        public unsafe QuantumSystem9(Dimensions dim,
                              QuantumParams qparam,
                              Energy9 energy,
                              Environment9* env,
                              double homeAlt,
                              Energy9.Parameters* energyParam)
        {
            if (dim.StructureCount <= 0) throw new ArgumentException("StructureCount must be > 0");
            if (dim.ClockCount <= 0) throw new ArgumentException("ClockCount must be > 0");

            _dim = dim;
            _qparam = qparam;
            _energy = energy;
            _env = env;
            _homeAlt = homeAlt;
            _energyParam = energyParam;

            // Four components per (structure, clock) cell, e.g. 3 structures and 10 clocks give
            // 120 entries in each state-sized array.
            int total = dim.StructureCount * dim.ClockCount * 4;
            _state = new Complex[total];
            _hpsiBuffer = new Complex[total];
            _localObsBuffer = new double[dim.ClockCount];
            _clockOps = new ClockSpace9(_dim);

            // A fixed seed makes every instance produce the same xorshift sequence.
            _rng = 2463534242u;
            InitializeBellState();
        }

        private int Index(int g, int k, int photon)
        {
            // Components of one cell are adjacent, then clocks, then structures. Example with
            // ClockCount 10: g=2, k=3, p=1 gives (2·10+3)·4+1 = 93.
            return (g * _dim.ClockCount + k) * 4 + photon;
        }

        private void InitializeBellState()
        {
            // Each cell becomes (a, 0, 0, a), giving a total squared norm of G·K. Renormalize then
            // scales every amplitude to 1/sqrt(2·G·K), e.g. 0.5 for G=1, K=2.
            double a = 1.0 / Math.Sqrt(2.0);
            for (int g = 0; g < _dim.StructureCount; ++g)
            {
                for (int k = 0; k < _dim.ClockCount; ++k)
                {
                    int i0 = Index(g, k, 0);
                    int i3 = Index(g, k, 3);
                    _state[i0] = new Complex(a, 0.0);
                    _state[i3] = new Complex(a, 0.0);
                    _state[Index(g, k, 1)] = Complex.Zero;
                    _state[Index(g, k, 2)] = Complex.Zero;
                }
            }
            Renormalize();
        }

        private static double Sigmoid(double x)
        {
            // Outside ±60 the exact limits 0 or 1 are returned without calling Exp.
            if (x > 60.0) return 1.0;
            if (x < -60.0) return 0.0;
            return 1.0 / (1.0 + Math.Exp(-x));
        }

        private uint NextU32()
        {
            uint x = _rng;
            // Xorshift32 with shifts 13, 17, 5; each call advances _rng.
            x ^= x << 13;
            x ^= x >> 17;

            x ^= x << 5;
            _rng = x;
            return x;
        }

        private double Next01()
        {
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1) in steps of
            // 2^-24.
            uint v = NextU32() & 0xFFFFFFu;
            return v / 16777216.0;
        }

        private unsafe void ComputeLocalObs(World9.EnuVector* path, int pathLength)
        {
            // Clearing first means every early return leaves a zero local potential for all
            // clocks.
            for (int i = 0; i < _localObsBuffer.Length; ++i)
                _localObsBuffer[i] = 0.0;

            if ((IntPtr)path == IntPtr.Zero || pathLength <= 1 || (IntPtr)_energyParam == IntPtr.Zero)
                return;

            // The profile fills at most one bin per path point. Example: 5 points with 8 clocks
            // fill bins 0..4, and bins 5..7 are zeroed again below.
            int bins = Math.Min(pathLength, _localObsBuffer.Length);
            // The array is pinned so Energy9 can write through the pointer without the garbage
            // collector moving it.
            fixed (double* buf = _localObsBuffer)
            {
                _energy.ComputeLocalObservableProfile(
                    path,
                    pathLength,
                    _homeAlt,
                    _energyParam,
                    buf, bins);
            }

            for (int i = bins; i < _localObsBuffer.Length; ++i)
                _localObsBuffer[i] = 0.0;
        }

        /// <summary>
        /// Writes H·psi into output, overwriting it: minus KineticCoeff times the second difference
        /// along the clock axis, plus a real potential per (g, k) that multiplies all four
        /// components alike.
        /// </summary>
        public unsafe void ApplyHamiltonian(World9.EnuVector* path,
                             int pathLength,
                             Energy9.PotentialDelegate potFn,
                             Energy9.DiscreteDelegate discFn,
                             Energy9.ParityDelegate parityFn,
                             Energy9.ConstraintResidualDelegate constraintFn,
                             Complex[] output)
        {
            if (output == null || output.Length != _state.Length)
                throw new ArgumentException("output must have same length as state");

            int G = _dim.StructureCount;
            int K = _dim.ClockCount;
            double kinCoeff = _qparam.KineticCoeff;
            // The negated comparison also catches NaN, so a negative or NaN coefficient turns the
            // kinetic term off.
            if (!(kinCoeff >= 0.0)) kinCoeff = 0.0;

            for (int i = 0; i < output.Length; ++i)
                output[i] = Complex.Zero;

            for (int g = 0; g < G; ++g)
            {
                for (int k = 0; k < K; ++k)
                {
                    // End clocks use themselves as the missing neighbour, so at k=0 the difference
                    // is vNext − vCur; with a single clock it is always zero.
                    int kPrev = (k == 0) ? 0 : (k - 1);
                    int kNext = (k == K - 1) ? (K - 1) : (k + 1);

                    for (int p = 0; p < 4; ++p)
                    {
                        int iCur = Index(g, k, p);
                        int iPrev = Index(g, kPrev, p);
                        int iNext = Index(g, kNext, p);

                        Complex vCur = _state[iCur];
                        Complex vPrev = _state[iPrev];
                        Complex vNext = _state[iNext];

                        Complex lap = vNext - 2.0 * vCur + vPrev;
                        output[iCur] += -kinCoeff * lap;
                    }
                }
            }

            // Must run before the potential loop below, which reads _localObsBuffer.
            ComputeLocalObs(path, pathLength);

            double locCoeff = _qparam.LocalPotentialCoeff;
            if (!(locCoeff >= 0.0)) locCoeff = 0.0;

            for (int g = 0; g < G; ++g)
            {
                // ComputeQ9 is evaluated once per structure, and that value is shared by every
                // clock and component of that structure.
                double qBase = _energy.ComputeQ9(
                    _env,
                    path,
                    pathLength,
                    g,
                    _energyParam,
                    _homeAlt,
                    potFn,
                    discFn,
                    parityFn,
                    constraintFn);

                for (int k = 0; k < K; ++k)
                {
                    double qTotal = qBase;
                    // The local term is skipped when the coefficient is at or below 1e-12, so
                    // qTotal is then qBase for every clock.
                    if (locCoeff > 1e-12)
                        qTotal = qBase + locCoeff * _localObsBuffer[k];

                    for (int p = 0; p < 4; ++p)
                    {
                        int idx = Index(g, k, p);
                        output[idx] += _state[idx] * qTotal;
                    }
                }
            }
        }

        private static unsafe double DeterministicNoise01(World9.EnuVector * path, int length)
        {
            // A null or empty path yields the fixed value 0.5.
            if ((IntPtr)path == IntPtr.Zero || length <= 0)
                return 0.5;

            // FNV-1a-style 64-bit hash over the raw bit patterns of East, North and Up of every
            // point, so identical paths always give the same number.
            ulong h = 1469598103934665603UL; 

            for (int i = 0; i < length; ++i)
            {
                ulong eu = (ulong)BitConverter.DoubleToInt64Bits(path[i].East);
                ulong nn = (ulong)BitConverter.DoubleToInt64Bits(path[i].North);
                ulong uu = (ulong)BitConverter.DoubleToInt64Bits(path[i].Up);

                h ^= eu;
                h *= 1099511628211UL; 

                h ^= nn;
                h *= 1099511628211UL;

                h ^= uu;
                h *= 1099511628211UL;
            }

            const double inv2_53 = 1.0 / 9007199254740992.0;

            // Keeps the low 53 bits and divides by 2^53, giving a value in [0, 1).
            ulong v = h & ((1UL << 53) - 1UL);
            return v * inv2_53;
        }

        public unsafe void ImaginaryTimeStep(double deltaBeta,
                                      World9.EnuVector* path,
                                      int pathLength,
                                      Energy9.PotentialDelegate potFn,
                                      Energy9.DiscreteDelegate discFn,
                                      Energy9.ParityDelegate parityFn,
                                      Energy9.ConstraintResidualDelegate constraintFn)
        {
            double hbar = _qparam.HbarEff;
            // A non-positive or NaN HbarEff falls back to 1.
            if (!(hbar > 1e-12))
                hbar = 1.0;

            ApplyHamiltonian(path, pathLength, potFn, discFn, parityFn, constraintFn, _hpsiBuffer);

            // Explicit Euler step psi ← psi − (deltaBeta/hbar)·H·psi. Example: deltaBeta 0.1 with
            // hbar 0.5 gives a factor of 0.2.
            double factor = deltaBeta / hbar;
            for (int i = 0; i < _state.Length; ++i)
                _state[i] = _state[i] - _hpsiBuffer[i] * factor;

            Renormalize();
        }

        private void Renormalize()
        {
            double sum = 0.0;
            for (int i = 0; i < _state.Length; ++i)
            {
                double m = _state[i].Magnitude;
                sum += m * m;
            }
            // A squared norm at or below 1e-16 leaves the state unscaled rather than dividing by
            // almost zero.
            if (sum <= 1e-16)
                return;

            double scale = 1.0 / Math.Sqrt(sum);
            for (int i = 0; i < _state.Length; ++i)
                _state[i] = _state[i] * scale;
        }

        public unsafe void MeasureAndCorrect(World9.EnuVector* path,
                                      int pathLength,
                                      double slopeEnergy,
                                      PathCorrectionDelegate correctionFn)
        {
            double thr = _qparam.SlopeEnergyThreshold;
            double T = _qparam.MeasurementTemperature;
            double sh = _qparam.MeasurementSharpness;

            int maxRepeats = _qparam.MaxCorrectionRepeats;
            if (maxRepeats < 1) maxRepeats = 1;
            if (maxRepeats > 3) maxRepeats = 3; 

           int G = _dim.StructureCount;
            int K = _dim.ClockCount;

            // If the path or energy parameters are missing, these stay 0, and the combined energy
            // is slopeEnergy alone.
            int worstClockIdx = 0;
            double worstLocal = 0.0;

            if ((IntPtr)path != IntPtr.Zero && pathLength > 1 && (IntPtr)_energyParam != IntPtr.Zero)
            {
                int bins = Math.Min(pathLength, K);
                if (bins < 1) bins = 1;

                // A separate stack buffer is used, so the values cached in _localObsBuffer for the
                // Hamiltonian are left untouched.
                double* buf = stackalloc double[bins];
                for (int i = 0; i < bins; ++i)
                    buf[i] = 0.0;

                _energy.ComputeLocalObservableProfile(
                    path,
                    pathLength,
                    _homeAlt,
                    _energyParam,
                    buf, bins);

                for (int t = 0; t < bins; ++t)
                {
                    double v = buf[t];
                    // Index 0 seeds the maximum so a profile of all negative values still yields a
                    // worst bin; ties keep the earliest index.
                    if (t == 0 || v > worstLocal)
                    {
                        worstLocal = v;
                        worstClockIdx = t;
                    }
                }
            }

            double locCoeff = _qparam.LocalPotentialCoeff;
            if (locCoeff < 0.0) locCoeff = 0.0;

            double energyCombined = slopeEnergy + locCoeff * worstLocal;

            bool badEvent;
            double pBad;

            // A non-positive or NaN temperature or sharpness gives a hard threshold: bad only when
            // the combined energy strictly exceeds the threshold, and repeats stay at the full
            // clamped maximum.
            if (!(T > 1e-9) || !(sh > 1e-9))
            {
                badEvent = (energyCombined > thr);
                pBad = badEvent ? 1.0 : 0.0;
            }
            else
            {
                // The clamp tests y, not sh·y. Example: energy 12, threshold 10, T 2, sh 1 give
                // y=1 and pBad ≈ 0.731.
                double y = (energyCombined - thr) / T;
                if (y > 60.0) pBad = 1.0;
                else if (y < -60.0) pBad = 0.0;
                else pBad = 1.0 / (1.0 + Math.Exp(-sh * y));

                // The draw comes from the path hash, so the same path and parameters always give
                // the same outcome.
                double u = DeterministicNoise01(path, pathLength);
                badEvent = (u < pBad);

                // Example: pBad 0.731 with a maximum of 3 gives 1 + round(1.462) = 2 repeats.
                int reps = 1 + (int)Math.Round(pBad * (maxRepeats - 1));
                if (reps < 1) reps = 1;
                if (reps > maxRepeats) reps = maxRepeats;
                maxRepeats = reps;
            }

            // ---------- CASE 1: "good" event ----------
            if (!badEvent)
            {
                // On a good outcome, each cell moves the sum of components 0 and 3 into component
                // 0 and clears the rest. It then renormalizes and returns, with no clock operators
                // and no correction call.
                for (int g = 0; g < G; ++g)
                {
                    for (int k = 0; k < K; ++k)
                    {
                        int i0 = Index(g, k, 0);
                        int i1 = Index(g, k, 1);
                        int i2 = Index(g, k, 2);
                        int i3 = Index(g, k, 3);

                        Complex c0 = _state[i0];
                        Complex c3 = _state[i3];

                        Complex sum = c0 + c3;

                        _state[i0] = sum;
                        _state[i1] = Complex.Zero;
                        _state[i2] = Complex.Zero;
                        _state[i3] = Complex.Zero;
                    }
                }

                Renormalize();
                return;
            }

            // On a bad outcome, the sum goes into component 3 instead.
            for (int g = 0; g < G; ++g)
            {
                for (int k = 0; k < K; ++k)
                {
                    int i0 = Index(g, k, 0);
                    int i1 = Index(g, k, 1);
                    int i2 = Index(g, k, 2);
                    int i3 = Index(g, k, 3);

                    Complex sum = _state[i0] + _state[i3];

                    _state[i0] = Complex.Zero;
                    _state[i1] = Complex.Zero;
                    _state[i2] = Complex.Zero;
                    _state[i3] = sum;
                }
            }

            // Integer division sets the cut: with K=10, (2·10)/3 = 6, so only a worst bin of 7, 8
            // or 9 triggers time parity.
            if (worstClockIdx > (K * 2) / 3)
            {
                _clockOps.ApplyTimeParity(_state);
            }

            // With the hard threshold, a bad event has pBad 1 and so always gets two initial
            // shifts.
            int initialShifts = (pBad >= 0.75) ? 2 : 1;

            for (int t = 0; t < initialShifts; ++t)
                _clockOps.ApplyShift(_state);

            // The correction runs maxRepeats times with a shift between consecutive calls.
            // Example: 2 repeats and 1 initial shift give shift, correct, shift, correct. A null
            // delegate still gets the shifts.
            for (int rep = 0; rep < maxRepeats; ++rep)
            {
                if (correctionFn != null)
                    correctionFn(path, pathLength);

                if (rep + 1 < maxRepeats)
                    _clockOps.ApplyShift(_state);
            }

            Renormalize();
        }

        public void ApplyClockShift(int times)
        {
            // Non-positive counts do nothing and counts above 3 act as 3; no renormalization
            // follows.
            if (times <= 0) return;
            if (times > 3) times = 3;

            for (int i = 0; i < times; ++i)
                _clockOps.ApplyShift(_state);
        }

        public void ApplyTimeParity()
        {
            _clockOps.ApplyTimeParity(_state);
        }

        public void ApplyStructParity()
        {
            int G = _dim.StructureCount;
            int K = _dim.ClockCount;
            // Reverses the order of structures by swapping g with G−1−g. Example: G=5 swaps 0↔4
            // and 1↔3 and leaves 2 in place.
            if (G <= 1) return;

            for (int g = 0; g < G / 2; ++g)
            {
                int h = G - 1 - g;
                for (int k = 0; k < K; ++k)
                {
                    for (int p = 0; p < 4; ++p)
                    {
                        int iA = Index(g, k, p);
                        int iB = Index(h, k, p);
                        Complex tmp = _state[iA];
                        _state[iA] = _state[iB];
                        _state[iB] = tmp;
                    }
                }
            }
        }

        public Complex[] GetStateSnapshot()
        {
            // Complex is a value type, so the copy does not follow later changes to the state.
            var copy = new Complex[_state.Length];
            Array.Copy(_state, copy, _state.Length);
            return copy;
        }

        public void RestoreStateSnapshot(Complex[] snapshot)
        {
            if (snapshot == null)
                throw new ArgumentNullException("snapshot");
            if (snapshot.Length != _state.Length)
                throw new ArgumentException("snapshot length mismatch", "snapshot");

            // Values are copied into the existing array, so the state keeps its identity and
            // length.
            Array.Copy(snapshot, _state, _state.Length);
        }
    }
}
