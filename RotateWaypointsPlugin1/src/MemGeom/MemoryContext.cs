/*
 * Holds a sharded store of tubes and directed links between node ids, plus hyperedges, and answers
 * bounded reachability queries. Ids map to one of eight shards by id modulo SHARDS, and each
 * shard's lock guards its tubes and adjacency sets. AddEdge bumps GraphVersion after writing.
 * ReachableFromBudget reads that version before searching, so each cached reach set is tagged with
 * the graph state it came from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace MemGeom
{
    public sealed class MemoryContext
    {
        internal const int SHARDS = 8;
        internal readonly Shard[] Shards = Enumerable.Range(0, SHARDS).Select(_ => new Shard()).ToArray();
        internal readonly Metric Metric = new Metric();
        internal readonly List<HyperEdge> HyperEdges = new List<HyperEdge>();
        internal readonly ReaderWriterLockSlim HyperLock = new ReaderWriterLockSlim();
        internal readonly AddressAllocator Allocator = new AddressAllocator();
        internal IGroupAction GroupAction = new IdentityAction();
        internal long GraphVersion = 1;

        internal readonly ReachCache Reach = new ReachCache();

        internal int ShardIndex(long id) => (int)(id % SHARDS);

        internal WorldTube TryGetTube(long id)
        {
            var sh = Shards[ShardIndex(id)];
            sh.Lock.EnterReadLock();
            try { sh.Tubes.TryGetValue(id, out var t); return t; }
            finally { sh.Lock.ExitReadLock(); }
        }

        /// <summary>
        /// Stores the directed edge a to b in a's shard only. Adding an edge that already exists
        /// still bumps the version and invalidates a's cached reach set.
        /// </summary>
        public void AddEdge(long a, long b)
        {
            var sh = Shards[ShardIndex(a)];
            sh.Lock.EnterWriteLock();
            try { if (!sh.Graph.TryGetValue(a, out var set)) sh.Graph[a] = set = new HashSet<long>(); set.Add(b); }
            finally { sh.Lock.ExitWriteLock(); }
            Interlocked.Increment(ref GraphVersion);
            Reach.Invalidate(a);
            BinLogger.LogEdge(a, b);
        }

        /// <summary>
        /// Each call takes a fresh edge id and appends the node ids under HyperLock before logging.
        /// </summary>
        public HyperEdge NewHyperEdge(params long[] nodes)
        {
            var e = new HyperEdge(IdGen.NextEdgeId());
            HyperLock.EnterWriteLock();
            try { e.NodeIds.AddRange(nodes); HyperEdges.Add(e); }
            finally { HyperLock.ExitWriteLock(); }
            BinLogger.LogHyper(e.EdgeId, nodes == null ? 0 : nodes.Length);
            return e;
        }

        /// <summary>
        /// Breadth-first search over outgoing edges from a that returns the reached ids without a
        /// itself. A cache hit returns a copy, so callers may modify the result. Each node counts
        /// once after duplicates are dropped, while every outgoing link inspected counts as an
        /// edge, including links to ids already seen.
        /// </summary>
        internal HashSet<long> ReachableFromBudget(long a, int nodeBudget, int edgeBudget, out bool capped)
        {
            capped = false;

            long version = Interlocked.Read(ref GraphVersion);
            if (Reach.TryGet(a, version, out var cached))
                return new HashSet<long>(cached);

            var seen = new HashSet<long>();
            var q = new Queue<long>();
            q.Enqueue(a);
            int visitedNodes = 0, visitedEdges = 0;

            while (q.Count > 0)
            {
                long u = q.Dequeue();
                if (!seen.Add(u)) continue;

                // The node that exceeds the budget is already in seen. With nodeBudget 2 and chain
                // a→b→c→d, a and b are expanded, c is added but not expanded, and the result is
                // {b, c}.
                if (++visitedNodes > nodeBudget) { capped = true; break; }

                var sh = Shards[ShardIndex(u)];
                sh.Lock.EnterReadLock();
                try
                {
                    if (sh.Graph.TryGetValue(u, out var outs) && outs != null)
                    {
                        foreach (var v in outs)
                        {
                            if (++visitedEdges > edgeBudget) { capped = true; break; }
                            if (!seen.Contains(v)) q.Enqueue(v);
                        }
                        if (capped) break;
                    }
                }
                finally { sh.Lock.ExitReadLock(); }
            }

            // Capped results are partial, so only complete searches are cached, and a separate
            // copy is stored so the returned set can be changed freely.
            seen.Remove(a);
            if (!capped)
                Reach.Put(a, version, new HashSet<long>(seen));
            else
                BinLogger.LogReachCap(a, nodeBudget);

            return seen;
        }

        /// <summary>
        /// Monotonic seconds from the high-resolution timestamp, not wall-clock time.
        /// </summary>
        internal static double NowSeconds() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    }
}
