/*
 * Chooses which feasible node ids can be released by greedily shrinking a kept set under the
 * variational energy Phi. Select starts from every live tube and tries removing feasible ids one
 * at a time, lowest activity score first and then largest address length. It undoes any removal
 * that raises Phi. A bounded pass then tries swapping large kept feasible ids for low-score
 * released ones, undoing swaps that raise Phi, and the feasible ids left outside the kept set are
 * returned. The two setters only forward weights to the energy object that every Phi call uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MemGeom
{
    internal sealed class EnergySelector
    {
        private readonly MemoryContext _ctx;
        private readonly VariationalEnergy _energy;

        public EnergySelector(MemoryContext ctx, double lambdaRisk = 1.0, NeuralLinks links = null)
        {
            _ctx = ctx;
            _energy = new VariationalEnergy(ctx, lambdaRisk, links);
        }

        internal void SetNumaTau(double tau) => _energy.SetNumaSoftWeight(tau);
        internal void SetNeuroWeight(double w) => _energy.SetNeuroWeight(w);

        /// <summary>
        /// A null or empty input is returned as is rather than as a new set. addBudget counts
        /// feasible ids examined in the removal pass, including ids skipped because they are not
        /// live. swapBudget counts swap attempts, whether kept or undone.
        /// </summary>
        public HashSet<long> Select(HashSet<long> feasible, double now, Func<long, double> activityScore, int addBudget = 128, int swapBudget = 64)
        {
            if (feasible == null || feasible.Count == 0) return feasible;

            var meta = new Dictionary<long, (double sizeBytes, double score)>(feasible.Count);
            foreach (long id in feasible)
            {
                var w = _ctx.TryGetTube(id);
                // Freed or unknown tubes weigh 0 bytes, so among equal scores they come last in
                // the removal order.
                double size = (w != null && !w.TFree.HasValue) ? w.Address.Length : 0.0;
                double sc = activityScore(id);
                meta[id] = (size, sc);
            }

            // The kept set starts from every live id across all shards, not only the feasible
            // ones, so Phi always sees the whole live population; feasible ids that are not live
            // start outside it.
            var keep = new HashSet<long>(AllLive());

            foreach (long id in feasible.Select(id => new { id, m = meta[id] })
                                        .OrderBy(x => x.m.score)
                                        .ThenByDescending(x => x.m.sizeBytes)
                                        .Select(x => x.id))
            {
                if (addBudget-- <= 0) break;
                if (!keep.Contains(id)) continue;

                double before = _energy.Phi(keep, now, activityScore);
                keep.Remove(id);
                double after = _energy.Phi(keep, now, activityScore);
                // Ties remove: an id is dropped whenever Phi does not rise, so before 5.0 and
                // after 5.0 leaves it out.
                if (after > before) keep.Add(id);
            }

            if (swapBudget > 0)
            {
                var currentUnneeded = new List<long>();
                foreach (long id in feasible)
                    if (!keep.Contains(id)) currentUnneeded.Add(id);

                // Only kept ids that are feasible can be swapped out; held live ids stay kept.
                var heavyCurrent = keep.Where(feasible.Contains).Select(id => new { id, m = meta[id] })
                                       .OrderByDescending(x => x.m.sizeBytes)
                                       .Take(Math.Min(32, keep.Count))
                                       .Select(x => x.id)
                                       .ToArray();

                var lightFeasibleOut = currentUnneeded
                                       .Select(id => new { id, m = meta[id] })
                                       .OrderBy(x => x.m.score)
                                       .ThenByDescending(x => x.m.sizeBytes)
                                       .Take(Math.Min(32, currentUnneeded.Count))
                                       .Select(x => x.id)
                                       .ToArray();

                int done = 0;
                for (int i = 0; i < heavyCurrent.Length && done < swapBudget; i++)
                {
                    for (int j = 0; j < lightFeasibleOut.Length && done < swapBudget; j++)
                    {
                        long a = heavyCurrent[i];
                        long b = lightFeasibleOut[j];
                        if (a == b) continue;

                        double before = _energy.Phi(keep, now, activityScore);
                        // Both candidate lists are fixed snapshots, so after earlier swaps a may
                        // already be out and b already in; removedA and addedB record what
                        // actually changed so the undo restores exactly that.
                        bool removedA = keep.Remove(a);
                        bool addedB = keep.Add(b);
                        double after = _energy.Phi(keep, now, activityScore);

                        if (after > before)
                        {
                            if (addedB) keep.Remove(b);
                            if (removedA) keep.Add(a);
                        }
                        done++;
                    }
                }
            }

            // Feasible ids that ended outside the kept set, including ones that were never live,
            // are reported as releasable.
            var unneeded = new HashSet<long>();
            foreach (long id in feasible) if (!keep.Contains(id)) unneeded.Add(id);
            return unneeded;
        }

        /// <summary>
        /// Takes each shard's read lock in turn, so the snapshot is consistent within a shard but
        /// not across shards.
        /// </summary>
        private HashSet<long> AllLive()
        {
            var ids = new HashSet<long>();
            foreach (var sh in _ctx.Shards)
            {
                sh.Lock.EnterReadLock();
                try
                {
                    foreach (var kv in sh.Tubes)
                        if (!kv.Value.TFree.HasValue) ids.Add(kv.Key);
                }
                finally { sh.Lock.ExitReadLock(); }
            }
            return ids;
        }
    }
}
