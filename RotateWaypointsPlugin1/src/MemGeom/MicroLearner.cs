/*
 * Tunes a memory manager's background collection period, scan budget and free budget from observed
 * slice timings and access events, and estimates how hot each node is. ObserveSlice keeps smoothed
 * slice time, throughput, risk, streaming 99th and 99.9th percentile estimates and tail averages.
 * At most once per control interval it runs MaybeTune, which derives candidate settings from the
 * eta/sigma knobs, backs off or grows them against the tail statistics, and pushes the result to
 * MemoryManager.SetBackgroundGcParams. OnBinLogTap measures burstiness in the access rate, and a
 * high burst can pull the next tuning pass forward. Start restores saved settings from a profile
 * file and runs a loop that rewrites that file every 30 s.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace MemGeom
{
    internal sealed class MicroLearner
    {
        /// <summary>
        /// These are streaming estimators of slice duration in ms, fed only by ObserveSlice. Before
        /// the first slice their Value is 0.0, so the tail properties report 0 rather than falling
        /// back.
        /// </summary>
        private readonly MicroLearner.P2Quantile _p99 = new MicroLearner.P2Quantile(0.99);
        private readonly MicroLearner.P2Quantile _p999 = new MicroLearner.P2Quantile(0.999);
        /// <summary>
        /// Replaces NaN or infinity with the fallback, so the public tail properties only expose
        /// finite numbers when the fallback is finite.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Finite(double v, double fallback = 0.0)
            => (double.IsNaN(v) || double.IsInfinity(v)) ? fallback : v;

        /// <summary>
        /// If the estimate is not finite, the smoothed slice time stands in, scaled by 1.1 for the
        /// 99.9th percentile.
        /// </summary>
        public double TailP99Ms => Finite(this._p99.Value, this._emaSliceMs);
        public double TailP999Ms => Finite(this._p999.Value, this._emaSliceMs * 1.1);
        /// <summary>
        /// Falls back first to the matching percentile and then to the slice average, so each value
        /// passes through the same chain as TailP99Ms or TailP999Ms.
        /// </summary>
        public double Cvar99Ms => Finite(_cvar99, Finite(_p99.Value, _emaSliceMs));
        public double Cvar999Ms => Finite(_cvar999, Finite(_p999.Value, _emaSliceMs * 1.1));
        public double EmaSliceMs => Finite(_emaSliceMs, 0.0);
        /// <summary>
        /// Standard deviation of the per-second change in smoothed access rate; for example,
        /// _emaQpsVar of 4 gives 2.
        /// </summary>
        public double BurstScore => Math.Sqrt(Math.Max(0.0, _emaQpsVar));

        /// <summary>
        /// Takes a copy of all six values at one moment; further observations do not change the
        /// returned struct.
        /// </summary>
        public TailSnapshot GetTailSnapshot()
            => new TailSnapshot(TailP99Ms, TailP999Ms, Cvar99Ms, Cvar999Ms, EmaSliceMs, BurstScore);

        /// <summary>
        /// Creates the MemGeom folder under local application data on every read and ignores
        /// failures there. A read or write of the returned path can still throw, and both callers
        /// catch that.
        /// </summary>
        private string ProfilePath
        {
            get
            {
                string baseDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "MemGeom");
                try { System.IO.Directory.CreateDirectory(baseDir); } catch { }
                return System.IO.Path.Combine(baseDir, "profile.json");
            }
        }

        /// <summary>
        /// Default target for smoothed slice time in ms. SetKnobs always overwrites it, and
        /// SetSlaTargetP99 overwrites it only for values in range.
        /// </summary>
        private double _targetSliceMs = 0.35;

        private readonly MemoryManager _mm;
        private int _controlMs;
        private long _nextControlTick;
        private int _period;
        private int _scan;
        private int _free;
        /// <summary>
        /// Maps a node id to its decayed access count and the time of its last access in seconds.
        /// </summary>
        private readonly ConcurrentDictionary<long, (double Value, double Time)> _E;
        private double _emaSliceMs;
        private double _emaBytesPerMs;
        private double _emaRisk;
        private double _lambda;
        private double _alpha;
        private double _alphaTail;
        private double _beta;
        private double _emaQpsVar;
        private double _emaQps;
        private double _qpsSecondStart;
        private int _accessesThisSecond;
        /// <summary>
        /// Exponentially weighted tail averages: each sample is the slice time raised to at least
        /// the current percentile estimate, weighted by CVAR_ALPHA.
        /// </summary>
        private double _cvar99;
        private double _cvar999;
        private const double CVAR_ALPHA = 0.15;
        private long _lastFastKickTick;
        private long _cooldownUntil;
        /// <summary>
        /// Knobs limited to [0, 5] by SetKnobs. Higher eta shrinks the scan and free budgets and
        /// lengthens the period, while higher sigma does the opposite.
        /// </summary>
        private double _eta;
        private double _sigma;
        private const int MIN_PERIOD = 10;
        private const int MAX_PERIOD = 200;
        private const int MIN_SCAN = 32;
        private const int MAX_SCAN = 4096;
        private const int MIN_FREE = 16;
        private const int MAX_FREE = 2048;
        private CancellationTokenSource _cts;
        private Task _bg;
        private const int SAVE_INTERVAL_MS = 30000;
        private long _nextSaveTick;

        /// <summary>
        /// Limits on the decayed access value GetTemp uses: at or below 0.1 is Cold, at or above
        /// 0.6 is Hot.
        /// </summary>
        private const double TH_COLD = 0.1;
        private const double TH_HOT = 0.6;
        /// <summary>
        /// A 99.9th percentile above 0.6 ms causes an immediate 30% budget cut and a 30% longer
        /// period, then no tuning for 1000 ms.
        /// </summary>
        private const double HARD_P999_LIMIT_MS = 0.6;
        private const double HARD_BUDGET_DOWN = 0.7;
        private const double HARD_PERIOD_UP = 1.3;
        private const int HARD_COOLDOWN_MS = 1000;

        /// <summary>
        /// Starts with period 50, scan 256, free 128, a 200 ms control interval and a decay rate of
        /// 0.25 per second. The save deadline is set to now, so the first loop pass in Start writes
        /// the profile.
        /// </summary>
        internal MicroLearner(MemoryManager mm)
        {
            this._mm = mm;
            this._controlMs = 200;
            this._nextControlTick = Environment.TickCount;
            this._period = 50;
            this._scan = 256;
            this._free = 128;
            this._E = new ConcurrentDictionary<long, (double Value, double Time)>();
            this._lambda = 0.25;
            this._alpha = 0.3;
            this._alphaTail = 0.2;
            this._beta = 0.5;
            this._nextSaveTick = Environment.TickCount;
        }

        /// <summary>
        /// Values outside (0.02, 5.0) ms are ignored, leaving the previous target.
        /// </summary>
        internal void SetSlaTargetP99(double ms)
        {
            if (ms > 0.02 && ms < 5.0) _targetSliceMs = ms;
        }

        /// <summary>
        /// Knobs are clamped to [0, 5] first. With eta=0 and sigma=0 this gives 200 ms and 0.35 ms.
        /// With eta=5 it gives 200*e^0.5≈330, clamped to 250 ms, and 0.35*e^0.75≈0.74 ms. With
        /// sigma=5 it gives 155 ms and about 0.21 ms.
        /// </summary>
        public void SetKnobs(double eta, double sigma)
        {
            this._eta = Math.Max(0.0, Math.Min(5.0, eta));
            this._sigma = Math.Max(0.0, Math.Min(5.0, sigma));
            this._controlMs = MicroLearner.Clamp((int)(200.0 * Math.Exp(0.1 * this._eta) * Math.Exp(-0.05 * this._sigma)), 50, 250);
            this._targetSliceMs = MicroLearner.Clamp(0.35 * Math.Exp(0.15 * this._eta) * Math.Exp(-0.1 * this._sigma), 0.02, 5.0);
        }

        /// <summary>
        /// Type 2 counts an access toward the rate estimate, and type 8 lengthens the period by 20%
        /// up to 200 (50 becomes 60). Other types are ignored. MaybeTune rebuilds the period from
        /// the knobs, so this bump reaches the saved profile rather than the next tuning pass.
        /// </summary>
        internal void OnBinLogTap(byte type, long nodeId, long aux, double value, double time)
        {
            if (type == 2)
            {
                // Accesses are counted per second of tap time, and each finished second's count is
                // one rate sample.
                this._accessesThisSecond++;
                if (time - this._qpsSecondStart < 1.0) return;
                this._qpsSecondStart = time;
                double prevQps = this._emaQps;
                // Rate smoothing uses weight 0.05. Because Ewma seeds on zero, the first finished
                // second sets the rate directly.
                this._emaQps = MicroLearner.Ewma(this._emaQps, this._accessesThisSecond, 0.05);
                this._accessesThisSecond = 0;
                double dQps = this._emaQps - prevQps;
                // The variance is taken over changes in the smoothed rate, not over raw per-second
                // counts.
                this._emaQpsVar = MicroLearner.Ewma(this._emaQpsVar, dQps * dQps, 0.05);
                int tickNow = Environment.TickCount;
                double std = Math.Sqrt(Math.Max(0.0, this._emaQpsVar));
                // A standard deviation of at least 1.5 moves the control deadline to now, at most
                // once per 250 ms. Unchecked subtraction keeps the gap correct when TickCount
                // wraps.
                if (std >= 1.5 && unchecked(tickNow - this._lastFastKickTick) >= 250)
                {
                    this._lastFastKickTick = tickNow;
                    this._nextControlTick = tickNow; // ускоренный duty-cycle контроллер в burst
                }
            }
            if (type == 8)
            {
                Interlocked.Exchange(ref this._period, Math.Min(MAX_PERIOD, (int)(this._period * 1.2)));
            }
        }

        /// <summary>
        /// A current value of exactly 0.0 counts as unset, so the observation replaces it.
        /// Otherwise, for cur=0.5, obs=1.0 and alpha=0.2, the result is 0.2*1.0+0.8*0.5=0.6.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Ewma(double cur, double obs, double alpha = 0.2)
        {
            return cur == 0.0 ? obs : alpha * obs + (1.0 - alpha) * cur;
        }

        /// <summary>
        /// The time passed in must be in the same seconds scale as MemoryContext.NowSeconds,
        /// because GetTemp decays from the stored time to that clock.
        /// </summary>
        internal void ObserveAccess(long nodeId, double now)
        {
            // The first access stores 1.0, and each later access multiplies the value by
            // exp(-0.25 * seconds since the last access) and adds 1. GetTemp applies the same decay
            // up to the present, so a node left alone for about 2 s drops below Hot.
            this._E.AddOrUpdate(nodeId, (1.0, now), (long id, (double Value, double Time) old) => (Math.Exp(-this._lambda * (now - old.Time)) * old.Value + 1.0, now));
        }

        /// <summary>
        /// Unknown nodes are Cold. A single access decays to 0.1 after ln(10)/0.25≈9.2 s, so a node
        /// is Warm from about 2 s to 9.2 s after one access.
        /// </summary>
        internal Temp GetTemp(long nodeId)
        {
            (double Value, double Time) stored;
            if (!this._E.TryGetValue(nodeId, out stored)) return Temp.Cold;
            double e = stored.Value * Math.Exp(-this._lambda * (MemoryContext.NowSeconds() - stored.Time));
            if (e >= TH_HOT) return Temp.Hot;
            if (e <= TH_COLD) return Temp.Cold;
            return Temp.Warm;
        }

        internal void ObserveAlloc(long nodeId, double now, long hintBytes, double addrLen) { }

        internal void ObserveRelease(long nodeId, double now, double lenFreed) { }

        /// <summary>
        /// Feeds every slice statistic and may run one tuning pass. Throughput is freed bytes per
        /// ms and counts as 0 for slices of 1e-9 ms or less, which avoids dividing by zero.
        /// </summary>
        internal void ObserveSlice(double sliceMs, double freedBytes, int riskScore)
        {
            this._emaSliceMs = MicroLearner.Ewma(this._emaSliceMs, sliceMs);
            this._emaRisk = MicroLearner.Ewma(this._emaRisk, (double)riskScore);
            double eff = ((sliceMs > 1e-09) ? (freedBytes / sliceMs) : 0.0);
            this._emaBytesPerMs = MicroLearner.Ewma(this._emaBytesPerMs, eff);

            _p99.Observe(sliceMs);
            _p999.Observe(sliceMs);
            double p99 = _p99.Value;
            double p999 = _p999.Value;

            // With p99 at 0.4 a 0.2 ms slice contributes 0.4 and a 0.9 ms slice contributes 0.9. A
            // tail average of 0.5 then becomes 0.85*0.5+0.15*0.9=0.56. A zero average is seeded
            // with the sample.
            double sample99 = sliceMs > p99 ? sliceMs : p99;
            double sample999 = sliceMs > p999 ? sliceMs : p999;
            double lossQ99 = 0.85 * _cvar99 + CVAR_ALPHA * sample99;
            double lossQ999 = 0.85 * _cvar999 + CVAR_ALPHA * sample999;
            _cvar99 = _cvar99 == 0.0 ? sample99 : lossQ99;
            _cvar999 = _cvar999 == 0.0 ? sample999 : lossQ999;

            // Converts Stopwatch ticks to ms for the control-interval check, so tuning runs at
            // most once per _controlMs.
            long longTick = (long)(System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
            if (longTick >= this._nextControlTick)
            {
                this._nextControlTick = longTick + this._controlMs;
                this.MaybeTune();
            }
        }

        /// <summary>
        /// Profile values take effect only when positive. Period, scan and free are clamped to
        /// their bounds, while alpha and beta are taken as read. The loop checks the save deadline
        /// each second, ignores save errors, and stops once the token is cancelled.
        /// </summary>
        internal void Start()
        {
            int period;
            int scan;
            int free;
            double alpha;
            double beta;
            this.LoadProfileSafe(out period, out scan, out free, out alpha, out beta);
            if (period > 0) this._period = MicroLearner.Clamp(period, MIN_PERIOD, MAX_PERIOD);
            if (scan > 0) this._scan = MicroLearner.Clamp(scan, MIN_SCAN, MAX_SCAN);
            if (free > 0) this._free = MicroLearner.Clamp(free, MIN_FREE, MAX_FREE);
            if (alpha > 0.0) this._alpha = alpha;
            if (beta > 0.0) this._beta = beta;
            this._cts = new CancellationTokenSource();
            CancellationToken tk = this._cts.Token;
            this._bg = Task.Run(async delegate()
            {
                while (!tk.IsCancellationRequested)
                {
                    try
                    {
                        if (Environment.TickCount >= this._nextSaveTick)
                        {
                            this._nextSaveTick = Environment.TickCount + SAVE_INTERVAL_MS;
                            this.SaveProfileSafe(this._period, this._scan, this._free, this._alpha, this._beta);
                        }
                    }
                    catch
                    {
                    }
                    // The delay takes no token, so the loop can take up to 1 s to notice
                    // cancellation.
                    await Task.Delay(1000).ConfigureAwait(false);
                }
            }, tk);
        }

        /// <summary>
        /// Candidates come from the knobs alone: eta=0 and sigma=0 give scan 256, free 128, period
        /// 50, while eta=2 gives 155, 77 and 82. The tail statistics then choose whether to apply a
        /// hard cut, back off, grow or keep the candidates. A burst adjustment follows, and the
        /// result is pushed to the memory manager.
        /// </summary>
        private void MaybeTune()
        {
            int tickNow = Environment.TickCount;
            // Skips tuning while a cooldown from an earlier back-off is active.
            if (unchecked(tickNow < this._cooldownUntil)) return;

            int newPeriod = this._period;
            int newScan = this._scan;
            int newFree = this._free;
            double s = Math.Exp(0.2 * this._sigma);
            double e = Math.Exp(0.25 * this._eta);
            int candScan = MicroLearner.Clamp((int)(256.0 * s / e), MIN_SCAN, MAX_SCAN);
            int candFree = MicroLearner.Clamp((int)(128.0 * s / e), MIN_FREE, MAX_FREE);
            int candPeriod = MicroLearner.Clamp((int)(50.0 * e / s), MIN_PERIOD, MAX_PERIOD);

            // Burst std is capped at 4, which lowers both tail thresholds by up to 20%; for
            // example, cvarBase goes from 0.015 to 0.012 ms.
            double burstStd = Math.Min(4.0, Math.Sqrt(Math.Max(0.0, this._emaQpsVar)));
            double cvarBase = 0.015 * (1.0 - 0.05 * burstStd);
            double cvarAlpha = CVAR_ALPHA * (1.0 - 0.05 * burstStd);
            double p99 = this._p99.Value;
            double p999 = this._p999.Value;
            double loss = this._alphaTail * Math.Max(0.0, this._cvar99 - cvarBase);
            // Utility rewards freed bytes per ms and subtracts weighted p99, the excess tail
            // average and the smoothed risk score. A negative value forces a back-off.
            double utility = this._emaBytesPerMs - this._alpha * p99 - loss - this._beta * this._emaRisk;

            // Hard branch: scan 256, free 128, period 50 become 179, 89, 65. These are applied at
            // once with a 1000 ms cooldown, and the burst adjustment is skipped.
            if (p999 > HARD_P999_LIMIT_MS)
            {
                candScan = Math.Max(MIN_SCAN, (int)((double)candScan * HARD_BUDGET_DOWN));
                candFree = Math.Max(MIN_FREE, (int)((double)candFree * HARD_BUDGET_DOWN));
                candPeriod = Math.Min(MAX_PERIOD, (int)((double)candPeriod * HARD_PERIOD_UP));
                this._mm.SetBackgroundGcParams(candPeriod, candScan, candFree);
                this._period = candPeriod;
                this._scan = candScan;
                this._free = candFree;
                this._cooldownUntil = tickNow + HARD_COOLDOWN_MS;
                return;
            }
            else if (this._emaSliceMs > this._targetSliceMs * 1.3 || this._cvar99 > cvarBase * 1.1 || this._cvar999 > cvarAlpha * 1.05 || utility < 0.0)
            {
                // Back-off: 256, 128, 50 become 217, 108, 57, with a 300 ms cooldown.
                newScan = Math.Max(MIN_SCAN, (int)((double)candScan * 0.85));
                newFree = Math.Max(MIN_FREE, (int)((double)candFree * 0.85));
                newPeriod = Math.Min(MAX_PERIOD, (int)((double)candPeriod * 1.15));
                this._cooldownUntil = tickNow + 300;
            }
            else if (this._emaSliceMs < this._targetSliceMs * 0.7 && this._cvar99 <= cvarBase && utility >= 0.0)
            {
                // Growth needs a fast average, a low tail and non-negative utility: 256, 128, 50
                // become 281, 140, 45.
                newScan = Math.Min(MAX_SCAN, (int)((double)candScan * 1.1));
                newFree = Math.Min(MAX_FREE, (int)((double)candFree * 1.1));
                newPeriod = Math.Max(MIN_PERIOD, (int)((double)candPeriod * 0.9));
            }
            else
            {
                newScan = candScan;
                newFree = candFree;
                newPeriod = candPeriod;
            }
            // With burst std 2, the period is multiplied by 1.1 and both budgets by 0.9, then each
            // value is clamped to its bounds again.
            if (burstStd > 0.0)
            {
                double periodBoost = 1.0 + 0.05 * burstStd;
                double budgetTrim = 1.0 - 0.05 * burstStd;
                newPeriod = MicroLearner.Clamp((int)((double)newPeriod * periodBoost), MIN_PERIOD, MAX_PERIOD);
                newScan = MicroLearner.Clamp((int)((double)newScan * budgetTrim), MIN_SCAN, MAX_SCAN);
                newFree = MicroLearner.Clamp((int)((double)newFree * budgetTrim), MIN_FREE, MAX_FREE);
            }
            // The manager receives the values before the fields change, and the save loop later
            // persists the fields.
            this._mm.SetBackgroundGcParams(newPeriod, newScan, newFree);
            this._period = newPeriod;
            this._scan = newScan;
            this._free = newFree;
        }

        /// <summary>
        /// All outputs stay 0 when the file is missing, unreadable or lacks a key, and Start treats
        /// 0 as "keep the default".
        /// </summary>
        private void LoadProfileSafe(out int period, out int scan, out int free, out double alpha, out double beta)
        {
            period = 0;
            scan = 0;
            free = 0;
            alpha = 0.0;
            beta = 0.0;
            try
            {
                string path = this.ProfilePath;
                if (!System.IO.File.Exists(path)) return;
                string json = System.IO.File.ReadAllText(path);
                period = MicroLearner.ParseInt(json, "\"period\":");
                scan = MicroLearner.ParseInt(json, "\"scan\":");
                free = MicroLearner.ParseInt(json, "\"free\":");
                alpha = MicroLearner.ParseDouble(json, "\"alpha\":");
                beta = MicroLearner.ParseDouble(json, "\"beta\":");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a small JSON object with doubles in invariant culture to three decimals, so
        /// ParseDouble can read them back. Write failures are ignored.
        /// </summary>
        private void SaveProfileSafe(int period, int scan, int free, double alpha, double beta)
        {
            try
            {
                string content = "{\n" +
                                 $"  \"period\": {period},\n" +
                                 $"  \"scan\": {scan},\n" +
                                 $"  \"free\": {free},\n" +
                                 $"  \"alpha\": {alpha.ToString("F3", CultureInfo.InvariantCulture)},\n" +
                                 $"  \"beta\": {beta.ToString("F3", CultureInfo.InvariantCulture)}\n" +
                                 "}\n";
                System.IO.File.WriteAllText(ProfilePath, content);
            }
            catch
            {
            }
        }

        private static int Clamp(int v, int lo, int hi) => Math.Min(hi, Math.Max(lo, v));
        private static double Clamp(double v, double lo, double hi) => Math.Min(hi, Math.Max(lo, v));

        /// <summary>
        /// The key includes its quote marks and colon and matches without regard to case. Only
        /// digits and minus signs are read after any whitespace, so "\"scan\": 256," yields 256. An
        /// empty or overflowing number yields 0.
        /// </summary>
        private static int ParseInt(string s, string key)
        {
            int idx = s.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return 0;
            idx += key.Length;
            while (idx < s.Length && char.IsWhiteSpace(s[idx])) idx++;
            int end = idx;
            while (end < s.Length && (char.IsDigit(s[end]) || s[end] == '-')) end++;
            int v;
            return int.TryParse(s.Substring(idx, end - idx), out v) ? v : 0;
        }

        /// <summary>
        /// Reads digits, dots and minus signs with invariant culture, so "0.300" yields 0.3. An
        /// exponent stops the read, and text that cannot be parsed yields 0.
        /// </summary>
        private static double ParseDouble(string s, string key)
        {
            int idx = s.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return 0.0;
            idx += key.Length;
            while (idx < s.Length && char.IsWhiteSpace(s[idx])) idx++;
            int end = idx;
            while (end < s.Length && (char.IsDigit(s[end]) || s[end] == '.' || s[end] == '-')) end++;
            double d;
            return double.TryParse(s.Substring(idx, end - idx), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0.0;
        }

        /// <summary>
        /// Estimates one quantile in constant memory with five markers. Heights q1..q5 and
        /// positions n1..n5 are the markers, and np2..np4 are the desired positions of the inner
        /// three.
        /// </summary>
        private sealed class P2Quantile
        {
            private readonly double p;
            private bool init;
            private double q1, q2, q3, q4, q5, n1, n2, n3, n4, n5, np2, np3, np4;

            public P2Quantile(double p)
            {
                // Keeps p strictly inside (0, 1) so the desired-position steps stay positive and
                // below one.
                this.p = MicroLearner.Clamp(p, 1e-6, 0.999999);
            }

            public void Observe(double x)
            {
                // The first sample sets all five heights and positions 1 to 5, so Value equals
                // that sample until markers start moving.
                if (!this.init)
                {
                    this.q1 = this.q2 = this.q3 = this.q4 = this.q5 = x;
                    this.n1 = 1.0; this.n2 = 2.0; this.n3 = 3.0; this.n4 = 4.0; this.n5 = 5.0;
                    this.np2 = 2.0; this.np3 = 3.0; this.np4 = 4.0;
                    this.init = true;
                    return;
                }
                if (x < this.q1) this.q1 = x;
                if (x > this.q5) this.q5 = x;
                // Each marker whose height is above the sample shifts one position right.
                if (x < this.q2) { this.n2++; this.n3++; this.n4++; this.n5++; }
                else if (x < this.q3) { this.n3++; this.n4++; this.n5++; }
                else if (x < this.q4) { this.n4++; this.n5++; }
                else this.n5++;
                // n1 stays at 1: the minimum marker never moves, and n5 counts the samples.
                // Desired positions advance by p/2, p and (1+p)/2 per sample, so q3 follows the p
                // quantile.
                this.np2 += this.p / 2.0;
                this.np3 += this.p;
                this.np4 += (1.0 + this.p) / 2.0;
                // Inner markers adjust from left to right, so each uses a neighbour that may have
                // just moved.
                Adjust(ref this.q2, ref this.n2, this.n1, this.n3, this.np2, this.q1, this.q3);
                Adjust(ref this.q3, ref this.n3, this.n2, this.n4, this.np3, this.q2, this.q4);
                Adjust(ref this.q4, ref this.n4, this.n3, this.n5, this.np4, this.q3, this.q5);
            }

            private static void Adjust(ref double q, ref double n, double nPrev, double nNext, double np, double ql, double qr)
            {
                // This moves a marker one position toward its desired position while it lags by 1
                // or more and stays strictly between its neighbours, so no divisor is zero. The
                // height is interpolated parabolically from the neighbouring markers, or linearly
                // when that would leave their range.
                double d = np - n;
                // For a marker at n=3 with desired 4.2 and right neighbour at 5, it moves to 4. At
                // 4.9 it stays, because 0.9 is less than one step.
                if ((d >= 1.0 && nNext - n > 1.0) || (d <= -1.0 && nPrev - n < -1.0))
                {
                    double s = d > 0.0 ? 1.0 : -1.0;
                    double qs = q + s / (nNext - nPrev)
                        * ((n - nPrev + s) * (qr - q) / (nNext - n) + (nNext - n - s) * (q - ql) / (n - nPrev));
                    // If the parabolic height is not strictly between its neighbours, it is
                    // replaced by a linear step toward the neighbour on the side of the move.
                    if (!(ql < qs && qs < qr))
                        qs = s > 0.0 ? q + (qr - q) / (nNext - n) : q + (ql - q) / (n - nPrev);
                    q = qs;
                    n += s;
                }
            }

            public double Value => this.q3;
        }

        /// <summary>
        /// Heat classes returned by GetTemp from the decayed access value.
        /// </summary>
        internal enum Temp
        {
            Cold,
            Warm,
            Hot
        }

        public readonly struct TailSnapshot
        {
            public readonly double P99Ms;
            public readonly double P999Ms;
            public readonly double Cvar99Ms;
            public readonly double Cvar999Ms;
            public readonly double EmaSliceMs;
            public readonly double BurstScore;

            public TailSnapshot(double p99, double p999, double c99, double c999, double ema, double burst)
            {
                P99Ms = p99; P999Ms = p999; Cvar99Ms = c99; Cvar999Ms = c999; EmaSliceMs = ema; BurstScore = burst;
            }

            /// <summary>
            /// Times are printed with six decimals and the burst score with three.
            /// </summary>
            public override string ToString()
                => $"p99={P99Ms:F6}ms, p999={P999Ms:F6}ms, cvar99={Cvar99Ms:F6}ms, cvar999={Cvar999Ms:F6}ms, emaSlice={EmaSliceMs:F6}ms, burst={BurstScore:F3}";
        }
    }
}
