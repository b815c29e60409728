using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace MemGeom
{
    /// <summary>
    /// Ties the memory context, the activity policy, the energy selector, the leak detector, the
    /// learner and the binary log together. Objects are registered as tubes in [0,1] address space
    /// (1 GiB of hint maps to the whole space); a released handle makes its node a candidate, and a
    /// collection frees the candidates that no live handle reaches, that keep every hyperedge
    /// predicate, and that the selector gives up.
    /// </summary>
    public sealed class MemoryManager
    {
        private const double BytesPerSpace = 1024.0 * 1024.0 * 1024.0;

        public static MemoryManager Instance { get; } = new MemoryManager();

        public MemoryContext Ctx { get; } = new MemoryContext();

        private readonly DefaultPolicy _policy = new DefaultPolicy();
        private readonly NeuralLinks _links = new NeuralLinks();
        private readonly LeakDetector _leaks = new LeakDetector();
        private readonly EnergySelector _selector;
        private readonly MicroLearner _learner;
        private readonly object _gcLock = new object();
        private Timer _bgTimer;
        private int _bgScan;
        private int _bgFree;
        private int _learnerStarted;
        private int _exitHooked;
        private int _shardCursor;

        private MemoryManager()
        {
            _selector = new EnergySelector(Ctx, 1.0, _links);
            _learner = new MicroLearner(this);
        }

        public SmartPtr<T> Register<T>(T obj, long hintBytes) where T : class, IReleasable
        {
            long id = IdGen.NextNodeId();
            double now = MemoryContext.NowSeconds();
            AddressRange addr = Ctx.Allocator.BestFit(Math.Min(1.0, hintBytes / BytesPerSpace));
            if (!addr.IsValid) addr = Ctx.Allocator.AllocateEmergency();
            var sh = Ctx.Shards[Ctx.ShardIndex(id)];
            sh.Lock.EnterWriteLock();
            try
            {
                sh.Tubes[id] = new WorldTube(id, addr, now, obj, hintBytes);
                sh.ExternalRefCount[id] = 1;
                sh.Releasables[id] = obj;
            }
            finally { sh.Lock.ExitWriteLock(); }
            _policy.OnAlloc(id, now);
            _learner.ObserveAlloc(id, now, hintBytes, addr.Length);
            BinLogger.LogAlloc(id, hintBytes, addr.Length);
            return new SmartPtr<T>(id, obj);
        }

        public void RecordAccess(long nodeId)
        {
            double now = MemoryContext.NowSeconds();
            _policy.OnAccess(nodeId, now);
            _links.ObserveAccess(nodeId, now);
            _learner.ObserveAccess(nodeId, now);
        }

        public void ReleaseHandle(long nodeId)
        {
            var sh = Ctx.Shards[Ctx.ShardIndex(nodeId)];
            sh.Lock.EnterWriteLock();
            try
            {
                if (!sh.ExternalRefCount.TryGetValue(nodeId, out int refs)) return;
                sh.ExternalRefCount[nodeId] = refs = Math.Max(0, refs - 1);
                if (refs == 0) sh.CandidateQueue.Enqueue(nodeId);
            }
            finally { sh.Lock.ExitWriteLock(); }
            _policy.OnRelease(nodeId, MemoryContext.NowSeconds());
        }

        /// <summary>Records activity on an untracked buffer (a hashed tag) of the given size.</summary>
        public void Touch(long ptr, int bytes)
        {
            _learner.ObserveAccess(ptr, MemoryContext.NowSeconds());
            BinLogger.LogAlloc(ptr, bytes, 0.0);
        }

        /// <summary>A full collection over every released node.</summary>
        public bool TryCollect()
        {
            return Collect(int.MaxValue, int.MaxValue) > 0;
        }

        /// <summary>Looks at up to scan queued candidates and frees up to free of them.</summary>
        public int TryCollectIncremental(int scan, int free)
        {
            return Collect(Math.Max(1, scan), Math.Max(1, free));
        }

        private int Collect(int scan, int free)
        {
            if (!Monitor.TryEnter(_gcLock)) return 0;
            try
            {
                var sw = Stopwatch.StartNew();
                double now = MemoryContext.NowSeconds();
                var candidates = new HashSet<long>();
                var roots = new List<long>();
                for (int n = 0; n < MemoryContext.SHARDS; n++)
                {
                    var sh = Ctx.Shards[(_shardCursor + n) % MemoryContext.SHARDS];
                    sh.Lock.EnterWriteLock();
                    try
                    {
                        while (candidates.Count < scan && sh.CandidateQueue.Count > 0)
                        {
                            long id = sh.CandidateQueue.Dequeue();
                            if (sh.Tubes.TryGetValue(id, out var tube) && !tube.TFree.HasValue)
                                candidates.Add(id);
                        }
                        foreach (var kv in sh.ExternalRefCount)
                            if (kv.Value > 0) roots.Add(kv.Key);
                    }
                    finally { sh.Lock.ExitWriteLock(); }
                }
                _shardCursor = (_shardCursor + 1) % MemoryContext.SHARDS;
                if (candidates.Count == 0) return 0;
                var dequeued = new List<long>(candidates);

                // A node that a live handle still reaches through edges stays alive.
                foreach (long root in roots)
                    foreach (long reached in Ctx.ReachableFromBudget(root, 4096, 16384, out _))
                        candidates.Remove(reached);

                // Hyperedges free their members together or not at all, as their predicate says.
                List<HyperEdge> edges;
                Ctx.HyperLock.EnterReadLock();
                try { edges = new List<HyperEdge>(Ctx.HyperEdges); }
                finally { Ctx.HyperLock.ExitReadLock(); }
                foreach (HyperEdge e in edges)
                {
                    var inEdge = new HashSet<long>();
                    foreach (long id in e.NodeIds) if (candidates.Contains(id)) inEdge.Add(id);
                    if (!e.Predicate(inEdge, e.NodeIds)) candidates.ExceptWith(inEdge);
                }

                int risk = _leaks.ObserveAndScore(candidates, edges);
                if (risk > 0) BinLogger.LogLeak(risk, candidates.Count);

                HashSet<long> chosen = new HashSet<long>(_selector.Select(candidates, now, ActivityScore) ?? new HashSet<long>());
                // The selector weighs single removals, and splitting a hyperedge costs more than one
                // member frees, so a hyperedge whose members are all candidates goes as one unit.
                foreach (HyperEdge e in edges)
                    if (e.NodeIds.Count > 0 && e.NodeIds.TrueForAll(candidates.Contains))
                        chosen.UnionWith(e.NodeIds);
                int freed = 0;
                double freedBytes = 0;
                foreach (long id in chosen)
                {
                    if (freed >= free) break;
                    double bytes = Free(id, now);
                    if (bytes < 0) continue;
                    freedBytes += bytes;
                    freed++;
                }
                // Dequeued ids not freed this time (held back or not chosen) stay queued for a
                // later collection.
                foreach (long id in dequeued) Requeue(id);
                // Hyperedges whose members are all freed are dropped.
                Ctx.HyperLock.EnterWriteLock();
                try { Ctx.HyperEdges.RemoveAll(e => e.NodeIds.TrueForAll(IsFreed)); }
                finally { Ctx.HyperLock.ExitWriteLock(); }
                _learner.ObserveSlice(sw.Elapsed.TotalMilliseconds, freedBytes, risk);
                return freed;
            }
            finally { Monitor.Exit(_gcLock); }
        }

        private bool IsFreed(long id)
        {
            WorldTube tube = Ctx.TryGetTube(id);
            return tube == null || tube.TFree.HasValue;
        }

        private double ActivityScore(long id)
        {
            _policy.IsLowActivity(id, MemoryContext.NowSeconds(), out double score);
            return score == double.MaxValue ? 0.0 : score;
        }

        private void Requeue(long id)
        {
            var sh = Ctx.Shards[Ctx.ShardIndex(id)];
            sh.Lock.EnterWriteLock();
            try
            {
                if (sh.Tubes.TryGetValue(id, out var tube) && !tube.TFree.HasValue && !sh.CandidateQueue.Contains(id))
                    sh.CandidateQueue.Enqueue(id);
            }
            finally { sh.Lock.ExitWriteLock(); }
        }

        /// <summary>Frees one node; returns its hint bytes, or -1 when it was already gone.</summary>
        private double Free(long id, double now)
        {
            var sh = Ctx.Shards[Ctx.ShardIndex(id)];
            WorldTube tube;
            IReleasable target;
            sh.Lock.EnterWriteLock();
            try
            {
                if (!sh.Tubes.TryGetValue(id, out tube) || tube.TFree.HasValue) return -1;
                tube.TFree = now;
                sh.Releasables.TryGetValue(id, out target);
                sh.Releasables.Remove(id);
                sh.ExternalRefCount.Remove(id);
                sh.Graph.Remove(id);
                tube.BoxedObject = null;
            }
            finally { sh.Lock.ExitWriteLock(); }
            try { target?.ReleaseMemory(Ctx); } catch { }
            Ctx.Allocator.Free(tube.Address);
            Interlocked.Increment(ref Ctx.GraphVersion);
            Ctx.Reach.InvalidateAll();
            _learner.ObserveRelease(id, now, tube.Address.Length);
            BinLogger.LogRelease(id, tube.Address.Length);
            return tube.HintBytes;
        }

        /// <summary>Repacks the live tubes from address 0 and drops the freed ones.</summary>
        public void CompactLive()
        {
            lock (_gcLock)
            {
                var live = new Dictionary<long, AddressRange>();
                foreach (var sh in Ctx.Shards)
                {
                    sh.Lock.EnterWriteLock();
                    try
                    {
                        var freed = new List<long>();
                        foreach (var kv in sh.Tubes)
                            if (kv.Value.TFree.HasValue) freed.Add(kv.Key); else live[kv.Key] = kv.Value.Address;
                        foreach (long id in freed) sh.Tubes.Remove(id);
                    }
                    finally { sh.Lock.ExitWriteLock(); }
                }
                Dictionary<long, AddressRange> packed = Ctx.Allocator.Compact(AddressCanonicalizer.Canonicalize(live));
                int moved = 0;
                double cover = 0;
                foreach (var kv in packed)
                {
                    var sh = Ctx.Shards[Ctx.ShardIndex(kv.Key)];
                    sh.Lock.EnterWriteLock();
                    try
                    {
                        if (!sh.Tubes.TryGetValue(kv.Key, out var tube)) continue;
                        if (tube.Address.L != kv.Value.L || tube.Address.R != kv.Value.R) moved++;
                        tube.Address = Ctx.GroupAction.Apply(kv.Value);
                        cover += tube.Address.Length;
                    }
                    finally { sh.Lock.ExitWriteLock(); }
                }
                BinLogger.LogCompact(moved, cover);
            }
        }

        public void ConfigureLogging(string dir, long maxBytes, int flushEveryN, int ringKB, bool checksumEnabled)
        {
            BinLogger.Configure(dir, maxBytes, flushEveryN, ringKB, true);
            BinLogger.SetTap(_learner.OnBinLogTap);
            BinLogger.Start();
            // The log is flushed and closed when the process ends, whether or not DisableLogging ran.
            if (Interlocked.Exchange(ref _exitHooked, 1) == 0)
                AppDomain.CurrentDomain.ProcessExit += (s, e) => BinLogger.Stop();
        }

        public void DisableLogging()
        {
            BinLogger.SetTap(null);
            BinLogger.Stop();
        }

        public void SetKnobs(double eta, double sigma)
        {
            _learner.SetKnobs(eta, sigma);
        }

        public void EnableBackgroundGc(int periodMs, int scan, int free)
        {
            if (Interlocked.Exchange(ref _learnerStarted, 1) == 0) _learner.Start();
            SetBackgroundGcParams(periodMs, scan, free);
        }

        public void SetBackgroundGcParams(int periodMs, int scan, int free)
        {
            _bgScan = scan;
            _bgFree = free;
            lock (_gcLock)
            {
                if (_bgTimer == null)
                    _bgTimer = new Timer(_ => TryCollectIncremental(_bgScan, _bgFree), null, periodMs, periodMs);
                else
                    _bgTimer.Change(periodMs, periodMs);
            }
        }

        public void DisableBackgroundGc()
        {
            lock (_gcLock)
            {
                _bgTimer?.Dispose();
                _bgTimer = null;
            }
        }
    }
}
