/*
 * Rearranges, in place, a flat array of complex amplitudes laid out as StructureCount blocks of
 * ClockCount time slots, with four photon entries interleaved per slot. The shared Index formula
 * fixes that layout, so the array must hold at least StructureCount*ClockCount*4 entries.
 */
using System;
using System.Numerics;

namespace ElroTec
{
    public sealed class ClockSpace9
    {
        private readonly QuantumSystem9.Dimensions _dim;

        public ClockSpace9(QuantumSystem9.Dimensions dim)
        {
            if (dim.ClockCount <= 0) throw new ArgumentException("ClockCount must be > 0", nameof(dim));
            if (dim.StructureCount <= 0) throw new ArgumentException("StructureCount must be > 0", nameof(dim));
            _dim = dim;
        }

        /// <summary>
        /// 时间“前移一格”（平移/Shift）：|k> -> |k+1>。
        /// 每块(structure,photon)内，最后一格被前一格覆盖，第 0 格保持原值。
        /// </summary>
        public void ApplyShift(Complex[] state)
        {
            // Shift forward: copy the amplitude at time k to k+1, iterating from the last slot down.
            int g_N = _dim.StructureCount;
            int N = _dim.ClockCount;
            for (int g = 0; g < g_N; g++)
            {
                for (int photon = 0; photon < 4; photon++)
                {
                    // Walking k downward reads slot k-1 before it is overwritten; walking upward
                    // would copy slot 0 across the whole block. With N=3, a block holding (a,b,c)
                    // becomes (a,a,b).
                    for (int k = N - 1; k >= 0; k--)
                    {
                        int idxNext = Index(g, k, photon, N);
                        if (0 == k) continue;
                        int idxPrev = Index(g, k - 1, photon, N);
                        state[idxNext] = state[idxPrev]; // k -> k+1
                    }
                }
            }
        }

        /// <summary>
        /// 时间方向操作 TP:|k>->|N-1-k>。
        /// 物理含义：以中心 t=(N-1)/2 为对称点的时间反演算子。
        /// 实现：对每块(structure,photon)做 time reversal。
        /// </summary>
        public void ApplyTimeParity(Complex[] state)
        {
            int g_N = _dim.StructureCount;
            int N = _dim.ClockCount;
            for (int g = 0; g < g_N; g++)
            {
                for (int photon = 0; photon < 4; photon++)
                {
                    // Swapping only the first N/2 slots with their mirrors reverses each block
                    // exactly once. For odd N the middle slot stays in place, so (a,b,c) becomes
                    // (c,b,a), and a second call restores the array.
                    for (int i = 0; i < N / 2; i++)
                    {
                        int a = Index(g, i, photon, N);
                        int b = Index(g, N - 1 - i, photon, N);
                        Complex tmp = state[a];
                        state[a] = state[b];
                        state[b] = tmp;
                    }
                }
            }
        }

        /// <summary>
        /// Example with N=3: structure 1, slot 2, photon 3 maps to (1*3+2)*4+3 = 23.
        /// </summary>
        private int Index(int g, int k, int photon, int N)
        {
            // Ordering: ((g * ClockCount + k) * PhotonCount) + photon
            return (g * N + k) * 4 + photon;
        }
    }
}
