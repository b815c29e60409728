/*
 * Records memory-graph events to rotating binary files on a background thread. Alongside the
 * logger it provides the address-space pieces: ranges clamped to [0,1], a best-fit free-list
 * allocator with compaction and emergency slots, a canonicalizer that packs ranges end to end, a
 * version-tagged reachability cache, a leak score over recent kept sets, an activity policy built
 * on exponentially decayed access counts, and an energy function that scores a candidate keep set.
 * Logged events pass from Enq into a concurrent queue, and Loop drains that queue into 40-byte
 * records. Start must run before logging, because Enq discards events while the logger is not
 * running. The allocator, cache, detector and policy each guard their own state with a
 * reader-writer lock, while the energy function takes the shard and hyperedge locks of its
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MemGeom
{
    /// <summary>
    /// All logger state is static and process-wide. A directory change made through Configure only
    /// affects files opened after it.
    /// </summary>
    internal static class BinLogger
    {
        /// <summary>
        /// Each event code is written as the first byte of its record.
        /// </summary>
        internal enum Evt : byte { Alloc = 1, Access = 2, Release = 3, Edge = 4, Hyper = 5, Compact = 6, ReachCap = 7, Leak = 8 }

        /// <summary>
        /// Enq checks this flag together with _run, so an event is recorded only when logging is
        /// both enabled and started.
        /// </summary>
        private static volatile int _enabled = 1;
        private static string _dir = @"F:\Mission Planner\log";
        /// <summary>
        /// The rotation threshold defaults to 128 MiB (128 &lt;&lt; 20 bytes), and Configure never
        /// lets it drop below 4 MiB.
        /// </summary>
        private static long _maxFileBytes = 128L << 20;
        private static int _flushIntervalMs = 200;
        /// <summary>
        /// The queue holds at most 65536 records by default. Once Count reaches the cap, new events
        /// are counted in _dropCount and discarded, although the tap still sees them.
        /// </summary>
        private static int _queueCapacity = 1 << 16;

        /// <summary>
        /// WriteRecord serializes these fields one by one at fixed offsets, so the struct's
        /// in-memory layout does not affect the file format.
        /// </summary>
        private struct Record
        {
            internal byte Type; internal byte Ver; internal short Rsv;
            internal long NodeId; internal long Aux; internal double Value;
            internal double Time; internal int Cks;
        }
        /// <summary>
        /// The tap receives every event before the capacity check, as type, node id, aux, value and
        /// timestamp in seconds. Any exception it throws is swallowed in Enq.
        /// </summary>
        internal static void SetTap(Action<byte, long, long, double, double> tap)
        {
            _tap = tap;
        }

        private static readonly System.Collections.Concurrent.ConcurrentQueue<Record> _q = new System.Collections.Concurrent.ConcurrentQueue<Record>();
        private static readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private static volatile int _run = 0;
        private static volatile int _dropCount = 0;
        private static System.Threading.Thread _thread;
        private static readonly object _ioLock = new object();
        private static System.IO.FileStream _fs;
        private static string _curPath;
        private static long _written = 0;
        /// <summary>
        /// This scratch buffer is shared by every write and is only filled inside WriteRecord while
        /// _ioLock is held.
        /// </summary>
        private static readonly byte[] _buf40 = new byte[40];
        private static Action<byte, long, long, double, double> _tap;

        /// <summary>
        /// A null argument leaves its setting unchanged. Values are floored, so for example
        /// maxFileBytes 1000 becomes 4194304 and flushIntervalMs 1 becomes 10.
        /// </summary>
        internal static void Configure(string directory = null, long? maxFileBytes = null, int? flushIntervalMs = null, int? queueCapacity = null, bool? enable = null)
        {
            if (directory != null) _dir = directory;
            if (maxFileBytes != null) _maxFileBytes = Math.Max(4L << 20, maxFileBytes.Value);
            if (flushIntervalMs != null) _flushIntervalMs = Math.Max(10, flushIntervalMs.Value);
            if (queueCapacity != null) _queueCapacity = Math.Max(1024, queueCapacity.Value);
            if (enable != null) Interlocked.Exchange(ref _enabled, enable.Value ? 1 : 0);
        }

        internal static void Start()
        {
            // Exchange returns the previous value, so a second Start while running returns without
            // opening another file or starting another thread.
            if (Interlocked.Exchange(ref _run, 1) == 1) return;
            // A failure here is ignored because OpenNewFile falls back to a MemGeomLogs folder
            // under the temp path.
            try { System.IO.Directory.CreateDirectory(_dir); } catch { }
            OpenNewFile();
            _thread = new Thread(Loop) { IsBackground = true, Name = "MemGeom-BinLogger" };
            _thread.Start();
        }

        internal static void Stop()
        {
            // Set wakes the loop out of WaitOne so it sees _run == 0. Join waits at most 500 ms,
            // and then FlushAll drains whatever remains on the calling thread.
            if (Interlocked.Exchange(ref _run, 0) == 0) return;
            _wake.Set();
            try { _thread?.Join(500); } catch { }
            FlushAll();
            CloseFile();
        }

        internal static void Enable(bool enable) { Interlocked.Exchange(ref _enabled, enable ? 1 : 0); }

        internal static void LogAlloc(long nodeId, long hintBytes, double addrLen) => Enq(Evt.Alloc, nodeId, hintBytes, addrLen);
        internal static void LogAccess(long nodeId) => Enq(Evt.Access, nodeId, 0, 0.0);
        internal static void LogRelease(long nodeId, double addrLen) => Enq(Evt.Release, nodeId, 0, addrLen);
        internal static void LogEdge(long from, long to) => Enq(Evt.Edge, from, to, 0);
        internal static void LogHyper(long edgeId, long count) => Enq(Evt.Hyper, edgeId, count, 0);
        /// <summary>
        /// The moved count is carried in the NodeId slot of the record.
        /// </summary>
        internal static void LogCompact(int moved, double liveCover) => Enq(Evt.Compact, moved, 0, liveCover);
        internal static void LogReachCap(long nodeId, int budget) => Enq(Evt.ReachCap, nodeId, budget, 0);
        /// <summary>
        /// The score travels in the NodeId slot and the window in Aux.
        /// </summary>
        internal static void LogLeak(long score, long window) => Enq(Evt.Leak, score, window, 0);

        private static void Enq(Evt t, long nodeId, long aux, double val)
        {
            if (_enabled == 0 || _run == 0) return;
            // Stopwatch ticks divided by ticks per second give seconds, so 30,000,000 ticks at a
            // 10 MHz frequency give 3.0.
            double now = (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;
            var tap = _tap;
            if (tap != null) { try { tap((byte)t, nodeId, aux, val, now); } catch { } }
            // At the cap the record is never built; the event only increments the drop counter.
            if (_q.Count >= _queueCapacity) { Interlocked.Increment(ref _dropCount); return; }
            var r = new Record { Type = (byte)t, Ver = 1, Rsv = 0, NodeId = nodeId, Aux = aux, Value = val, Time = now, Cks = CalcCks((byte)t, nodeId, aux, val) };
            // Set releases the loop if it is blocked in WaitOne(10).
            _q.Enqueue(r); _wake.Set();
        }

        /// <summary>
        /// The checksum is a 31-multiplier hash that folds each 64-bit value's high half into its
        /// low half with XOR. It covers type, node id, aux and value but not the timestamp. For t=1
        /// with all other inputs zero, h goes 528, 16368, 507408, 15729648, and unchecked lets
        /// larger values wrap.
        /// </summary>
        private static int CalcCks(byte t, long a, long b, double v)
        {
            int h = 17; unchecked
            {
                h = (h * 31) + t;
                h = (h * 31) + (int)(a ^ (a >> 32));
                h = (h * 31) + (int)(b ^ (b >> 32));
                long vb = BitConverter.DoubleToInt64Bits(v);
                h = (h * 31) + (int)(vb ^ (vb >> 32));
            }
            return h;
        }

        /// <summary>
        /// Each pass drains at most 4096 records, flushes once the interval has elapsed, and waits
        /// when idle. Any exception ends the thread silently.
        /// </summary>
        private static void Loop()
        {
            double nextFlush = 0;
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                nextFlush = sw.Elapsed.TotalMilliseconds + _flushIntervalMs;
                while (_run == 1)
                {
                    int processed = 0;
                    while (_q.TryDequeue(out var r))
                    {
                        WriteRecord(ref r);
                        processed++;
                        // Rotation is checked after every record, so a file ends at the first
                        // multiple of 40 bytes at or above the limit.
                        if (_written >= _maxFileBytes) Rotate();
                        // The batch cap makes the flush timer and _run get rechecked even under
                        // sustained load.
                        if (processed >= 4096) break;
                    }
                    double now = sw.Elapsed.TotalMilliseconds;
                    if (now >= nextFlush) { Flush(); nextFlush = now + _flushIntervalMs; }
                    // The wait happens only after an empty pass, and its 10 ms timeout makes the
                    // loop recheck _run and the flush timer at least that often.
                    if (processed == 0) _wake.WaitOne(10);
                }
            }
            catch { }
        }

        /// <summary>
        /// Record layout: byte 0 is the type, byte 1 the version, bytes 2-3 reserved, 4-11 node id,
        /// 12-19 aux, 20-27 value, 28-35 time and 36-39 checksum, all in BitConverter's machine
        /// byte order.
        /// </summary>
        private static void WriteRecord(ref Record r)
        {
            lock (_ioLock)
            {
                _buf40[0] = r.Type; _buf40[1] = r.Ver;
                Buffer.BlockCopy(BitConverter.GetBytes(r.Rsv), 0, _buf40, 2, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(r.NodeId), 0, _buf40, 4, 8);
                Buffer.BlockCopy(BitConverter.GetBytes(r.Aux), 0, _buf40, 12, 8);
                Buffer.BlockCopy(BitConverter.GetBytes(r.Value), 0, _buf40, 20, 8);
                Buffer.BlockCopy(BitConverter.GetBytes(r.Time), 0, _buf40, 28, 8);
                Buffer.BlockCopy(BitConverter.GetBytes(r.Cks), 0, _buf40, 36, 4);
                // If Write throws, the file is closed, a new timestamped file is opened and the
                // record is retried once; a second failure drops it. With no open file nothing is
                // written, yet _written still grows, so Loop later triggers Rotate and another
                // open attempt.
                try { _fs?.Write(_buf40, 0, 40); _written += 40; }
                catch { try { CloseFile(); OpenNewFile(); _fs?.Write(_buf40, 0, 40); _written += 40; } catch { } }
            }
        }

        /// <summary>
        /// Loop calls this outside _ioLock, so the method takes the lock itself to keep it from
        /// interleaving with WriteRecord or Flush.
        /// </summary>
        private static void Rotate()
        {
            lock (_ioLock) { CloseFile(); OpenNewFile(); }
        }

        /// <summary>
        /// A blank directory, or one that cannot be created, falls back to MemGeomLogs under the
        /// temp path. The file name comes from local time to the millisecond, and FileMode.Create
        /// overwrites a file that already has the same name.
        /// </summary>
        private static void OpenNewFile()
        {
            string dir = _dir;
            try
            {
                if (string.IsNullOrWhiteSpace(dir)) dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MemGeomLogs");
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            }
            catch
            {
                try { dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MemGeomLogs"); if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir); } catch { }
            }
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            _curPath = System.IO.Path.Combine(dir, $"mpgc_{ts}.bin");
            try
            {
                // FileShare.Read lets other readers open the log while it is being written. The
                // stream has a 64 KiB buffer and asks for write-through.
                _fs = new System.IO.FileStream(_curPath, System.IO.FileMode.Create, System.IO.FileAccess.Write,
                                               System.IO.FileShare.Read, 64 << 10,
                                               System.IO.FileOptions.WriteThrough | System.IO.FileOptions.Asynchronous);
                // The counter is reset only when the open succeeds. After a failed rotation it
                // stays at or above the limit, so the next written record triggers another Rotate.
                _written = 0;
            }
            catch
            {
                try { _fs?.Dispose(); } catch { }
                _fs = null;
            }
        }

        /// <summary>
        /// Flush(true) pushes buffered data to disk before the stream is disposed. This runs under
        /// _ioLock when called from WriteRecord or Rotate, and without it when called from Stop.
        /// </summary>
        private static void CloseFile()
        {
            try { _fs?.Flush(true); } catch { }
            try { _fs?.Dispose(); } catch { }
            _fs = null;
        }

        private static void Flush()
        {
            // Flush(false) hands the stream's buffer to the OS without forcing it to disk.
            try { lock (_ioLock) { _fs?.Flush(false); } } catch { }
        }

        /// <summary>
        /// Runs on the caller's thread after _run is already 0, so Enq adds nothing more while the
        /// queue drains.
        /// </summary>
        private static void FlushAll()
        {
            while (_q.TryDequeue(out var r)) WriteRecord(ref r);
            Flush();
        }
    }
    /// <summary>
    /// The constructor clamps both ends to [0,1] and swaps them if reversed, so (1.2, 0.3) becomes
    /// L=0.3, R=1. The fields are public, and a default value is (0,0) with IsValid false.
    /// </summary>
    public struct AddressRange
    {
        public double L, R;
        public AddressRange(double l, double r)
        {
            L = Math.Max(0, Math.Min(1, l));
            R = Math.Max(0, Math.Min(1, r));
            if (R < L) { var t = L; L = R; R = t; }
        }
        public double Length => Math.Max(0, R - L);
        public bool IsValid => R > L;
        public override string ToString() { return string.Format("[{0:F6},{1:F6}]", L, R); }
    }

    public sealed class Metric
    {
        public double Alpha = 1.0, Beta = 1.0;
        /// <summary>
        /// The result is Alpha times the gap between midpoints plus Beta times |dt|. With default
        /// weights, [0,0.2] against [0.5,0.7] with dt=-3 gives 0.5 + 3 = 3.5.
        /// </summary>
        public double Distance(AddressRange a, AddressRange b, double dt)
        {
            double da = Math.Abs((a.L + a.R) * 0.5 - (b.L + b.R) * 0.5);
            return Alpha * da + Beta * Math.Abs(dt);
        }
    }

    /// <summary>
    /// Leaves both ranges and node ids unchanged.
    /// </summary>
    internal sealed class IdentityAction : IGroupAction
    {
        public AddressRange Apply(AddressRange ar) => ar;
        public long ApplyNode(long nodeId) => nodeId;
    }

    internal static class AddressCanonicalizer
    {
        /// <summary>
        /// Entries are sorted by left then right edge and laid end to end from 0, each keeping its
        /// length (at least 1e-9). For example b:[0.1,0.3] and a:[0.5,0.6] become b:[0,0.2] and
        /// a:[0.2,0.3], up to rounding. Once the cursor reaches 1, later entries get the
        /// zero-length range (1,1).
        /// </summary>
        public static Dictionary<long, AddressRange> Canonicalize(Dictionary<long, AddressRange> src)
        {
            if (src == null || src.Count == 0) return new Dictionary<long, AddressRange>();
            var arr = src.OrderBy(kv => kv.Value.L).ThenBy(kv => kv.Value.R).ToArray();
            double cur = 0.0;
            var outMap = new Dictionary<long, AddressRange>(arr.Length);
            foreach (var kv in arr)
            {
                double len = Math.Max(1e-9, kv.Value.Length);
                double l = cur, r = Math.Min(1.0, cur + len);
                outMap[kv.Key] = new AddressRange(l, r);
                cur = r;
                if (cur >= 1.0) cur = 1.0;
            }
            return outMap;
        }
    }

    /// <summary>
    /// Holds disjoint free holes inside [0,1], ordered by left edge, and carves each allocation
    /// from the left end of the chosen hole.
    /// </summary>
    internal sealed class AddressAllocator
    {
        private struct Range
        {
            public double L, R;
            public double Length => R - L;
            public static readonly IComparer<Range> ByLeft = Comparer<Range>.Create(delegate (Range a, Range b)
            {
                int c = a.L.CompareTo(b.L);
                if (c == 0) return a.R.CompareTo(b.R);
                return c;
            });
        }
        /// <summary>
        /// EPS is the fit and merge tolerance. MIN_GRAIN (1/4096) is the size used for non-positive
        /// requests, the smallest size Compact assigns, and the emergency slice size.
        /// </summary>
        private const double EPS = 1e-9, MIN_GRAIN = 1.0 / 4096.0;
        private readonly SortedSet<Range> _free = new SortedSet<Range>(Range.ByLeft);
        /// <summary>
        /// Position of the next emergency slice, used only when no hole of MIN_GRAIN remains.
        /// </summary>
        private double _emgCursor = 0.0;

        private readonly System.Threading.ReaderWriterLockSlim _lock =
        new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.NoRecursion);

        public AddressAllocator()
        {
            _free.Add(new Range { L = 0, R = 1 });
        }

        /// <summary>
        /// Scans every hole for the smallest one at least wantLen long (within EPS), stopping early
        /// on a hole within 1e-6 of wantLen; (0,0) means nothing fits. With holes 0.3 and 0.1 and
        /// wantLen 0.08, the 0.1 hole is used and its 0.02 remainder goes back.
        /// </summary>
        public AddressRange BestFit(double wantLen)
        {
            if (wantLen <= 0) wantLen = MIN_GRAIN;

            // Only one thread can hold the upgradeable lock at a time, so two BestFit calls cannot
            // both choose the same hole before one removes it.
            _lock.EnterUpgradeableReadLock();
            try
            {
                Range? best = null;
                foreach (var r in _free)
                {
                    if (r.Length + EPS >= wantLen)
                    {
                        if (!best.HasValue || r.Length < best.Value.Length) best = r;
                        if (Math.Abs(r.Length - wantLen) < 1e-6) break;
                    }
                }
                if (!best.HasValue) return new AddressRange(0, 0);

                _lock.EnterWriteLock();
                try
                {
                    Range b = best.Value;
                    _free.Remove(b);

                    var alloc = new Range { L = b.L, R = b.L + wantLen };
                    var rem = new Range { L = alloc.R, R = b.R };
                    if (rem.Length > EPS) _free.Add(rem);

                    return new AddressRange(alloc.L, alloc.R);
                }
                finally { _lock.ExitWriteLock(); }
            }
            finally { _lock.ExitUpgradeableReadLock(); }
        }

        /// <summary>
        /// Invalid ranges are ignored. Any other range is added as a hole and merged with touching
        /// or overlapping neighbours.
        /// </summary>
        public void Free(AddressRange ar)
        {
            if (!ar.IsValid) return;
            _lock.EnterWriteLock();
            try
            {
                _free.Add(new Range { L = ar.L, R = ar.R });
                Coalesce();
            }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Walks the holes in left order, extending the current hole while the next starts within
        /// EPS of its end. For example [0,0.2],[0.2,0.5],[0.7,1] becomes [0,0.5],[0.7,1].
        /// </summary>
        private void Coalesce()
        {
            if (_free.Count <= 1) return;
            var arr = _free.ToList();
            _free.Clear();

            var cur = arr[0];
            for (int i = 1; i < arr.Count; i++)
            {
                var r = arr[i];
                if (cur.R + EPS >= r.L) cur.R = Math.Max(cur.R, r.R);
                else { _free.Add(cur); cur = r; }
            }
            _free.Add(cur);
        }

        /// <summary>
        /// Resets the free list to all of [0,1] and reallocates live entries largest first, each at
        /// least MIN_GRAIN, so they pack contiguously from 0. Lengths 0.1 and 0.3 give [0,0.3] and
        /// [0.3,0.4]. Entries that no longer fit are left out of the result.
        /// </summary>
        public Dictionary<long, AddressRange> Compact(Dictionary<long, AddressRange> live)
        {
            _lock.EnterWriteLock();
            try
            {
                _free.Clear();
                _free.Add(new Range { L = 0, R = 1 });

                var ordered = live.OrderByDescending(kv => kv.Value.Length).ToList();
                var result = new Dictionary<long, AddressRange>(ordered.Count);

                foreach (var kv in ordered)
                {
                    var ar = BestFitUnlocked(Math.Max(MIN_GRAIN, kv.Value.Length));
                    if (ar.IsValid) result[kv.Key] = ar;
                }
                return result;
            }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Tries for a MIN_GRAIN hole first. Otherwise it returns a slice at the advancing cursor
        /// without consulting or updating the free list.
        /// </summary>
        public AddressRange AllocateEmergency()
        {
            _lock.EnterWriteLock();
            try
            {
                var ar = BestFitUnlocked(MIN_GRAIN);
                if (ar.IsValid) return ar;

                // The cursor moves before it is used, so the first fallback slice is [1/4096,
                // 2/4096]. Reaching 1.0 wraps it back toward 0.
                _emgCursor += MIN_GRAIN;
                if (_emgCursor >= 1.0) _emgCursor -= 1.0;
                // If the cursor lies within one grain of 1, it is pulled back to 1 - MIN_GRAIN so
                // the slice stays inside [0,1].
                if (Math.Min(1.0, _emgCursor + MIN_GRAIN) - _emgCursor < MIN_GRAIN) _emgCursor = Math.Max(0.0,
                   1.0 - MIN_GRAIN);
                return new AddressRange(_emgCursor, _emgCursor + MIN_GRAIN);
            }
            finally { _lock.ExitWriteLock(); }
        }
        /// <summary>
        /// Uses the same selection as BestFit; the caller must already hold the write lock, as
        /// Compact and AllocateEmergency do.
        /// </summary>
        private AddressRange BestFitUnlocked(double wantLen)
        {
            Range? best = null;
            foreach (var r in _free)
            {
                if (r.Length + EPS >= wantLen)
                {
                    if (best == null || r.Length < best.Value.Length) best = r;
                    if (Math.Abs(r.Length - wantLen) < 1e-6) break;
                }
            }
            if (best == null) return new AddressRange(0, 0);

            var b = best.Value;
            _free.Remove(b);

            var alloc = new Range { L = b.L, R = b.L + wantLen };
            var rem = new Range { L = alloc.R, R = b.R };
            if (rem.Length > EPS) _free.Add(rem);

            return new AddressRange(alloc.L, alloc.R);
        }
    }

    public sealed class HyperEdge
    {
        public readonly long EdgeId;
        public readonly List<long> NodeIds = new List<long>();
        /// <summary>
        /// The default predicate returns true when cand is empty or has the same count as all.
        /// </summary>
        public HyperPredicate Predicate = (cand, all) => cand.Count == 0 || cand.Count == all.Count;
        internal HyperEdge(long id) { EdgeId = id; }
    }

    /// <summary>
    /// Stores reachable sets tagged with a graph version, and TryGet misses when the stored version
    /// differs, so a new version makes old entries stale without clearing them. Sets are stored and
    /// returned by reference.
    /// </summary>
    internal sealed class ReachCache
    {
        private readonly Dictionary<long, Entry> _cache = new Dictionary<long, Entry>();
        private readonly System.Threading.ReaderWriterLockSlim _lock =
        new System.Threading.ReaderWriterLockSlim();

        private sealed class Entry
        {
            internal long Version;
            internal HashSet<long> Reach;
        }

        public void InvalidateAll()
        {
            _lock.EnterWriteLock();
            try { _cache.Clear(); }
            finally { _lock.ExitWriteLock(); }
        }
        public void Invalidate(long node)
        {
            _lock.EnterWriteLock();
            try { _cache.Remove(node); }
            finally { _lock.ExitWriteLock(); }
        }
        public bool TryGet(long node, long graphVersion, out HashSet<long> reach)
        {
            _lock.EnterReadLock();
            try
            {
                if (_cache.TryGetValue(node, out var e) && e.Version == graphVersion)
                {
                    reach = e.Reach; return true;
                }
                reach = null; return false;
            }
            finally { _lock.ExitReadLock(); }
        }
        public void Put(long node, long graphVersion, HashSet<long> reach)
        {
            _lock.EnterWriteLock();
            try { _cache[node] = new Entry { Version = graphVersion, Reach = reach }; }
            finally { _lock.ExitWriteLock(); }
        }
    }

    internal sealed class LeakDetector
    {
        private readonly int _window;
        private readonly System.Collections.Generic.Queue<HashSet<long>> _hist;
        private readonly System.Threading.ReaderWriterLockSlim _lock =
        new System.Threading.ReaderWriterLockSlim();

        /// <summary>
        /// The window keeps at least 3 snapshots, and 6 by default.
        /// </summary>
        public LeakDetector(int window = 6)
        {
            _window = Math.Max(3, window);
            _hist = new Queue<HashSet<long>>(_window);
        }
        /// <summary>
        /// For each edge, counts the history snapshots in which it is split, meaning some but not
        /// all of its members are present. The edge adds 1 to the score when that count reaches
        /// _window/2, which is 3 of 6 snapshots with the default. An edge with no members is never
        /// split.
        /// </summary>
        public int ObserveAndScore(HashSet<long> current, List<HyperEdge> edges)
        {
            _lock.EnterWriteLock();
            try
            {
                // The snapshot is a copy, so later changes to the caller's set do not alter the
                // history.
                _hist.Enqueue(new HashSet<long>(current));
                while (_hist.Count > _window) _hist.Dequeue();

                int score = 0;
                foreach (var e in edges)
                {
                    int bad = 0;
                    foreach (var h in _hist)
                    {
                        int inC = 0;
                        foreach (var id in e.NodeIds) if (h.Contains(id)) inC++;
                        if (inC > 0 && inC < e.NodeIds.Count) bad++;
                    }
                    if (bad >= _window / 2) score++;
                }
                return score;
            }
            finally { _lock.ExitWriteLock(); }
        }
    }

    public sealed class DefaultPolicy : ISmartPolicy
    {
        private sealed class State
        {
            public double LastT;
            public double E;
            public double LastE;
            public bool Alive = true;
        }

        /// <summary>
        /// _lambda is the decay rate per time unit, _theta the low-activity threshold and _gamma
        /// the weight on recent change.
        /// </summary>
        private readonly double _lambda;
        private readonly double _theta;
        private readonly double _gamma;
        private readonly Dictionary<long, State> _map = new Dictionary<long, State>();

        // RWLock for concurrent dictionary access
        private readonly System.Threading.ReaderWriterLockSlim _lock =
        new System.Threading.ReaderWriterLockSlim();

        public DefaultPolicy(double lambda = 0.25, double theta = 0.15, double gamma = 0.1)
        {
            _lambda = Math.Max(1e-6, lambda);
            _theta = Math.Max(1e-9, theta);
            _gamma = Math.Max(0, gamma);
        }

        /// <summary>
        /// Allocation replaces any earlier state for the same node with fresh zero energy.
        /// </summary>
        public void OnAlloc(long nodeId, double now)
        {
            _lock.EnterWriteLock();
            try
            {
                _map[nodeId] = new State { LastT = now, E = 0.0, LastE = 0.0, Alive = true };
            }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Energy decays by exp(-lambda*dt) and then gains 1, with LastE keeping the previous
        /// value. With lambda 0.25, E=1 and dt=4, E becomes about 0.368 + 1 = 1.368. Unknown nodes
        /// are ignored, and a negative dt counts as 0.
        /// </summary>
        public void OnAccess(long nodeId, double now)
        {
            _lock.EnterUpgradeableReadLock();
            try
            {
                if (!_map.TryGetValue(nodeId, out var st)) return;
                _lock.EnterWriteLock();
                try
                {
                    double dt = Math.Max(0, now - st.LastT);
                    st.LastE = st.E;
                    st.E = Math.Exp(-_lambda * dt) * st.E + 1.0;
                    st.LastT = now;
                }
                finally { _lock.ExitWriteLock(); }
            }
            finally { _lock.ExitUpgradeableReadLock(); }
        }

        public void OnRelease(long nodeId, double now)
        {
            _lock.EnterWriteLock();
            try { if (_map.TryGetValue(nodeId, out var st)) st.Alive = false; }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Score is the decayed energy over eMax plus gamma times its distance from LastE, where
        /// eMax = 1 - exp(-10 lambda), about 0.918 for lambda 0.25. With E=1, LastE=0 and dt=10 the
        /// score is about 0.089 + 0.008 = 0.098, which is at or below 0.15 and so counts as low.
        /// Unknown or released nodes return false with score MaxValue.
        /// </summary>
        public bool IsLowActivity(long nodeId, double now, out double score)
        {
            score = double.MaxValue;
            _lock.EnterReadLock();
            try
            {
                if (!_map.TryGetValue(nodeId, out var st) || !st.Alive) return false;
                double dt = Math.Max(0, now - st.LastT);
                double eNow = Math.Exp(-_lambda * dt) * st.E;
                double eMax = 1.0 - Math.Exp(-_lambda * 10.0);
                if (eMax < 1e-9) eMax = 1e-9;
                double serr = eNow / eMax;
                double tvar = Math.Abs(eNow - st.LastE);
                score = serr + _gamma * tvar;
                return score <= _theta;
            }
            finally { _lock.ExitReadLock(); }
        }

        public HashSet<long> Select(IEnumerable<long> feasibleEnum, double now,
                       Func<long, double> activityScore, int addBudget = 128, int swapBudget = 64)
        {
            // An argument that is already a HashSet is used as is, and null becomes an empty set.
            var feasible = feasibleEnum as HashSet<long> ?? new HashSet<long>(feasibleEnum ?? Array.Empty<long>());
            return new EnergySelector(MemoryManager.Instance.Ctx).Select(feasible, now, activityScore, addBudget, swapBudget);
        }

        /// <summary>
        /// Builds a sorted list (lowest activity first, then longer ranges first) and returns its
        /// ids as a set. The result contains exactly the feasible ids whose tube lookup succeeded.
        /// </summary>
        public HashSet<long> SelectOptimal(HashSet<long> feasible, MemoryContext ctx, double now)
        {
            var scored = new List<Tuple<long, double, double>>();
            foreach (var nid in feasible)
            {
                var tb = ctx.TryGetTube(nid);
                if (tb == null) continue;

                double len = tb.Address.Length;
                double activity;
                // Only the out score is used; the boolean result is ignored.
                try { IsLowActivity(nid, now, out activity); }
                catch { activity = double.MaxValue; }

                scored.Add(Tuple.Create(nid, len, activity));
            }

            scored.Sort((a, b) =>
            {
                int ca = a.Item3.CompareTo(b.Item3);
                if (ca != 0) return ca;
                return -a.Item2.CompareTo(b.Item2);
            });

            return new HashSet<long>(scored.Select(t => t.Item1));
        }
    }

    internal sealed class VariationalEnergy
    {
        private readonly MemoryContext _ctx;
        private readonly double _lambdaRisk;
        /// <summary>
        /// A negative weight is clamped to 0, which disables the NUMA term, and that is also its
        /// default.
        /// </summary>
        internal void SetNumaSoftWeight(double tau) { _tauNuma = Math.Max(0, tau); }
        private double _tauNuma;

        // Neural Link 在能量函数中的权重。0 = 停用。
        internal void SetNeuroWeight(double w) { _wNeuro = Math.Max(0, w); }
        private double _wNeuro;
        private readonly NeuralLinks _links;

        public VariationalEnergy(MemoryContext ctx, double lambdaRisk = 1.0, NeuralLinks links = null)
        {
            _ctx = ctx;
            _lambdaRisk = Math.Max(0, lambdaRisk);
            _links = links;
        }

        /// <summary>
        /// Sums four parts: the address length of kept live tubes, lambdaRisk times the risk, a
        /// weighted NUMA divergence and a weighted neural cut penalty. Risk is the activity of each
        /// live tube that is dropped plus 0.5 per hyperedge split by the keep set. Shards 0 to 7
        /// are read.
        /// </summary>
        public double Phi(HashSet<long> keep, double now, Func<long, double> activityScore)
        {
            double cost = 0.0;
            double risk = 0.0;
            double numaKl = 0;
            double neuroCut = 0;

            // ── 1. 台体占用 + 每 NUMA 节点 keep 空间估算 ──
            var keepBySh = new double[8];
            // Per-shard totals of live address length (tubes without TFree) and of the kept part
            // of it, which feed the divergence term.
            var liveBySh = new double[8];
            for (int i = 0; i < 8; i++)
            {
                var sh = _ctx.Shards[i];
                sh.Lock.EnterReadLock();
                try
                {
                    foreach (var kv in sh.Tubes)
                    {
                        var tb = kv.Value;
                        if (tb.TFree.HasValue) continue;
                        double L = tb.Address.Length;
                        liveBySh[i] += L;
                        if (keep.Contains(kv.Key)) { keepBySh[i] += L; cost += L; }
                    }
                }
                finally { sh.Lock.ExitReadLock(); }
            }

            // ── 2. 风险 ──
            for (int i = 0; i < 8; i++)
            {
                var sh = _ctx.Shards[i];
                sh.Lock.EnterReadLock();
                try
                {
                    foreach (var kv in sh.Tubes)
                    {
                        if (kv.Value.TFree.HasValue) continue;
                        long id = kv.Key;
                        // Each dropped live node adds its activity score, so dropping a
                        // low-scoring node costs little.
                        if (!keep.Contains(id)) risk += activityScore(id);
                    }
                }
                finally { sh.Lock.ExitReadLock(); }
            }
            _ctx.HyperLock.EnterReadLock();
            try
            {
                foreach (var e in _ctx.HyperEdges)
                {
                    int inN = 0, outN = 0;
                    foreach (var id in e.NodeIds)
                    {
                        if (keep.Contains(id)) inN++; else outN++;
                        // The scan stops as soon as an edge is known to be split. Keeping {1} of
                        // edge {1,2,3} adds 0.5 whatever the edge's size.
                        if (inN > 0 && outN > 0) break;
                    }
                    if (inN > 0 && outN > 0) risk += 0.5;
                }
            }
            finally { _ctx.HyperLock.ExitReadLock(); }

            // ── 3. NUMA KL 惩罚 ──
            if (_tauNuma > 0)
            {
                // Computes KL(keep || live) over shards, which is 0 when kept length follows live
                // length. With four equal live shards and everything kept in one of them, it is
                // about log 4 = 1.386 before the tau weight. Probabilities are floored at 1e-12,
                // so shards empty in both distributions add 0.
                double sumLive = 0, sumKeep = 0;
                for (int i = 0; i < 8; i++) { sumLive += liveBySh[i]; sumKeep += keepBySh[i]; }
                if (sumLive > 1e-12 && sumKeep > 1e-12)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        double p = Math.Max(1e-12, keepBySh[i] / sumKeep);
                        double q = Math.Max(1e-12, liveBySh[i] / sumLive);
                        numaKl += p * Math.Log(p / q);
                    }
                    numaKl *= _tauNuma;
                }
            }

            // ── 4. Neural Links 割边 ──
            if (_wNeuro > 0 && _links != null)
                neuroCut = _links.CutPenalty(keep, EnumerateLiveOnce) * _wNeuro;

            return cost + _lambdaRisk * risk + numaKl + neuroCut;
        }

        /// <summary>
        /// Each shard's read lock is held while its keys are yielded, until the consumer moves on
        /// or disposes the enumerator. ReaderWriterLockSlim is thread-affine, so the enumeration
        /// must finish on the thread that started it.
        /// </summary>
        private IEnumerable<long> EnumerateLiveOnce()
        {
            foreach (var sh in _ctx.Shards)
            {
                sh.Lock.EnterReadLock();
                try
                {
                    foreach (var kv in sh.Tubes)
                        if (!kv.Value.TFree.HasValue) yield return kv.Key;
                }
                finally { sh.Lock.ExitReadLock(); }
            }
        }
    }
}
