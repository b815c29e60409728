/*
 * Learns weighted links between node ids that are accessed one after another on the same thread,
 * and scores how strongly the nodes left outside a kept set link into it. ObserveAccess reinforces
 * both directions of each consecutive pair and keeps only the strongest eight neighbours per node.
 * At most about once every 100 ms it also decays all weights. CutPenalty sums the weights running
 * from live nodes outside keep to nodes in keep.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace MemGeom
{
    internal sealed class NeuralLinks
    {
        private readonly ConcurrentDictionary<long, ConcurrentDictionary<long, double>> _w =
            new ConcurrentDictionary<long, ConcurrentDictionary<long, double>>();

        private const int TOPK = 8;
        private const double LR = 0.10;
        private const double DECAY = 0.995;

        /// <summary>
        /// Per-thread previous access. Id 0 means no access yet, so node 0 never acts as the
        /// earlier node of a pair.
        /// </summary>
        [ThreadStatic] private static long _lastNode;
        [ThreadStatic] private static double _lastTime;

        private volatile int _decayTick = Environment.TickCount;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ObserveAccess(long nodeId, double now)
        {
            int t = Environment.TickCount;
            int seen = _decayTick;
            // Only the thread whose compare-exchange wins runs a decay sweep. Decay and removal
            // both require the old value to be unchanged, so a concurrent reinforcement is not
            // overwritten.
            if (t - seen >= 100 && Interlocked.CompareExchange(ref _decayTick, t, seen) == seen)
            {
                foreach (var outer in _w)
                {
                    var inner = outer.Value;
                    foreach (var k in inner.Keys.ToArray())
                    {
                        if (!inner.TryGetValue(k, out double old)) continue;
                        double w = old * DECAY;
                        if (w < 1e-5) ((ICollection<KeyValuePair<long, double>>)inner).Remove(new KeyValuePair<long, double>(k, old));
                        else inner.TryUpdate(k, w, old);
                    }
                }
            }

            var last = _lastNode;
            double dt = now - _lastTime;
            _lastNode = nodeId; _lastTime = now;
            if (last == 0 || last == nodeId) return;

            // Bonus is 1 for back-to-back accesses, shrinks as the gap grows and never drops below
            // 0.2. Weights start at 0.1 times bonus and then move a tenth of the way toward 1,
            // giving 0.1 then 0.19 at bonus 1, so they stay below 1.
            double bonus = Math.Max(0.20, Math.Exp(-Math.Max(0.0, dt)));

            var fwd = _w.GetOrAdd(last, _ => new ConcurrentDictionary<long, double>());
            fwd.AddOrUpdate(nodeId, LR * bonus, (_, old) => old + LR * (1 - old) * bonus);
            TrimTopK(fwd);

            var rev = _w.GetOrAdd(nodeId, _ => new ConcurrentDictionary<long, double>());
            rev.AddOrUpdate(last, LR * bonus, (_, old) => old + LR * (1 - old) * bonus);
            TrimTopK(rev);
        }

        public double CutPenalty(HashSet<long> keep, Func<IEnumerable<long>> enumerateLive)
        {
            var live = new List<long>();
            foreach (var n in enumerateLive()) if (!keep.Contains(n)) live.Add(n);
            // Returns 0 when keep is empty or every live node is kept.
            if (live.Count == 0 || keep.Count == 0) return 0.0;

            double sum = 0.0;
            foreach (var u in live)
                if (_w.TryGetValue(u, out var inner))
                    foreach (var kv in inner)
                        if (keep.Contains(kv.Key)) sum += kv.Value;

            return sum;
        }

        private static void TrimTopK(ConcurrentDictionary<long, double> d)
        {
            if (d.Count <= TOPK) return;
            foreach (var kv in d.OrderByDescending(z => z.Value).Skip(TOPK).ToArray())
                d.TryRemove(kv.Key, out _);
        }
    }

}
