/*
 * Records home-position changes as reversible operations on an undo engine, while the actual
 * reading and writing of the home pose go through delegates the caller supplies. SetHome reads the
 * current pose, skips an unchanged one, and wraps the old and new poses in a plan. BuildSetHomeOp
 * turns that plan into a LambdaOp whose forward action writes the new pose and whose undo factory
 * yields an op that writes the old one. Writes and the commit/refresh callback go through RunOnUi,
 * which posts them to the synchronization context captured at construction, and consecutive
 * SetHome ops merge by parsing the target pose back out of the other op's label.
 */
using QuantumUndo;
using System;
using System.Globalization;
using System.Threading;

namespace MissionPlanner.WaypointUndo
{
    /// <summary>
    /// SetHome sınıfın kalbi. Fiziksel yazım UI thread'inden yapılır.
    /// Apply/Inverse sırasında (lat,lng,alt) yazılır, ardından commit/refresh çağrılır.
    /// BackgroundGC ping her aksiyonda tetiklenir.
    /// </summary>
    public sealed class WaypointHomeSetUndoBroker : IDisposable
    {
        // ------------------ Ayarlar ------------------
        public int DefaultDecimals { get; set; } = 7;                    // [0..20]
        public double EpsLatLng { get; set; } = 1e-9;                    // derece toleransı
        public double EpsAlt { get; set; } = 1e-4;                       // m tolerans

        // ------------------ Motor/Dönüşüm ------------------
        private readonly QuantumUndoEngine<UnitState> _engine;
        /// <summary>
        /// Returning null means there is no home to read; SetHome then records nothing.
        /// </summary>
        private readonly Func<HomePose?> _readHome;
        /// <summary>
        /// Receives the pose and the decimal count from the plan; any rounding is up to this
        /// delegate.
        /// </summary>
        private readonly Action<HomePose, int> _writeHome;
        private readonly Action _commitAndRefresh;
        /// <summary>
        /// Captured from the constructing thread, so building the broker on the UI thread is what
        /// makes later writes land there; if it is null, writes run on the calling thread.
        /// </summary>
        private readonly SynchronizationContext _sync;

        // Ortak state cache (SetHome UnitState kullanmıyor; yine de Apply imzası için tutuyoruz)
        private UnitState _stateCache;

        public struct HomePose { public double Lat; public double Lng; public double Alt; }
        /// <summary>
        /// Snapshot of one change: the pose before, the pose after, and the decimal count passed to
        /// every write of either pose.
        /// </summary>
        private struct HomeSetPlan
        {
            public HomePose Old;
            public HomePose New;
            public int Decimals;
            public HomeSetPlan(HomePose oldH, HomePose newH, int dec) { Old = oldH; New = newH; Decimals = dec; }
        }

        public WaypointHomeSetUndoBroker(
            QuantumUndoEngine<UnitState> engine,
            Func<HomePose?> readHome,
            Action<HomePose, int> writeHome,
            Action commitAndRefresh
        )
        {
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _readHome = readHome ?? throw new ArgumentNullException(nameof(readHome));
            _writeHome = writeHome ?? throw new ArgumentNullException(nameof(writeHome));
            _commitAndRefresh = commitAndRefresh ?? throw new ArgumentNullException(nameof(commitAndRefresh));
            _sync = SynchronizationContext.Current;
            _stateCache = default;

            SafeBgGcInit();
        }

        private static void SafeBgGcInit()
        {
            // Any failure here, including a missing method, is swallowed so construction never
            // fails because of the memory manager.
            try { MemGeom.MemoryManager.Instance.EnableBackgroundGc(50, 256, 128); }
            catch (MissingMethodException) { /* eski sürüm */ }
            catch (Exception) { /* yut */ }
        }

        public void Dispose()
        {
        }

        #region API

        /// <summary>
        /// Home’u atomik kaydet: eskisi Undo’ya gider, yeni doğrudan uygulanır.
        /// decimals: yazarken uygulanabilecek opsiyonel yuvarlama (en fazla 20).
        /// </summary>
        public bool SetHome(double lat, double lng, double alt, int? decimals = null)
        {
            HomePose? oldNullable;
            // An exception from the reader counts as failure and leaves the engine untouched.
            try { oldNullable = _readHome(); } catch { return false; }
            if (oldNullable == null) return false;
            var oldPose = oldNullable.Value;

            var newPose = new HomePose { Lat = lat, Lng = lng, Alt = alt };

            // Absent or non-positive decimals fall back to DefaultDecimals, and larger values are
            // capped: 25 gives 20, while 0 or -3 gives DefaultDecimals (7 by default).
            int dec = (decimals.HasValue && decimals.Value > 0) ? Math.Min(decimals.Value, 20) : DefaultDecimals;

            // Compares all three fields exactly; the decimal count plays no part, so 41.0000001
            // against 41.0000002 counts as a change.
            if (NearlyEqual(oldPose, newPose, dec))
                return false; // değişiklik yok

            var plan = new HomeSetPlan(oldPose, newPose, dec);
            var op = BuildSetHomeOp(plan);
            // An exception from the engine returns false, and the ping below is then skipped.
            try { ApplyToEngine(op); } catch { return false; }

            // BGC ping
            try { MemGeom.MemoryManager.Instance.TryCollectIncremental(24, 12); } catch { }

            return true;
        }

        #endregion

        #region Op Builder & Merge

        private IReversibleOperation<UnitState> BuildSetHomeOp(HomeSetPlan plan)
        {
            // Every op uses the same key, so any two SetHome ops share a coalesce key, which
            // TryMerge checks first.
            var key = "SetHome";
            // "R" with the invariant culture gives round-trip text with a dot separator, so
            // TryParseLabel recovers exactly these doubles, e.g. "SetHome lat=41.5 lng=29 alt=120
            // dec=7".
            var label = "SetHome lat=" + plan.New.Lat.ToString("R", CultureInfo.InvariantCulture)
                      + " lng=" + plan.New.Lng.ToString("R", CultureInfo.InvariantCulture)
                      + " alt=" + plan.New.Alt.ToString("R", CultureInfo.InvariantCulture)
                      + " dec=" + plan.Decimals.ToString(CultureInfo.InvariantCulture);

            // ileri (yeni -> OK)
            LambdaOp<UnitState>.ActionRef<UnitState> forward = (ref UnitState _) =>
            {
                // Each step is wrapped separately so a failing write does not stop the refresh or
                // the ping; with a context, both are posted in this order.
                try { RunOnUi(() => _writeHome(plan.New, plan.Decimals)); } catch { }
                try { RunOnUi(_commitAndRefresh); } catch { }
                try { MemGeom.MemoryManager.Instance.TryCollectIncremental(16, 8); } catch { }
            };

            // ters (eski -> OK)
            LambdaOp<UnitState>.ActionRef<UnitState> inverse = (ref UnitState __) =>
            {
                // Mirrors the forward action but writes plan.Old, using the same decimal count as
                // the new pose.
                try { RunOnUi(() => _writeHome(plan.Old, plan.Decimals)); } catch { }
                try { RunOnUi(_commitAndRefresh); } catch { }
                try { MemGeom.MemoryManager.Instance.TryCollectIncremental(16, 8); } catch { }
            };

            // Captures this plan, so a merge keeps the first op's Old pose.
            LambdaOp<UnitState>.TryCoalesceDelegate<UnitState> tryMerge =
                (LambdaOp<UnitState> self, IReversibleOperation<UnitState> other, out IReversibleOperation<UnitState> merged) =>
                    TryMerge(plan, self, other, out merged);

            // ters-inverse: aynı plan için yeni Undo op döner
            Func<IReversibleOperation<UnitState>> inverseFactory = () =>
                new LambdaOp<UnitState>(
                    label: "SetHome-Undo:" + label,
                    key: CoalesceKey.Create(key),
                    doAction: inverse,
                    undoActionFactory: () => null,
                    tryCoalesce: tryMerge,
                    abelianClass: 300,
                    isInverseOf: HasContextMatch
                );

            // The undo factory builds a fresh inverse op on each call; that inverse shares the
            // key, merge rule and abelian class 300, and its own undo factory returns null.
            return new LambdaOp<UnitState>(
                label: label,
                key: CoalesceKey.Create(key),
                doAction: forward,
                undoActionFactory: () => inverseFactory(),
                tryCoalesce: tryMerge,
                abelianClass: 300,       // çok hızlı art arda set kombinasyonu
                isInverseOf: HasContextMatch
            );
        }

        /// <summary>
        /// Combines self with a same-key op into one op running from self's Old pose to the pose
        /// parsed from the other op's label: A→B followed by B→C gives A→C.
        /// </summary>
        private bool TryMerge(HomeSetPlan plan, LambdaOp<UnitState> self, IReversibleOperation<UnitState> other, out IReversibleOperation<UnitState> merged)
        {
            merged = null;
            var o = other as LambdaOp<UnitState>;
            if (o == null) return false;
            // Ordinal comparison of key values, so ops with any other key are never merged.
            if (!string.Equals(self.Key.Value, o.Key.Value, StringComparison.Ordinal)) return false;

            // Ardışık SetHome’larda son hedef esas: [A]->[B] + [B]->[C] => [A]->[C]
            if (TryParseLabel(self.Label, out var _, out var _)
             && TryParseLabel(o.Label, out var newH, out var newDec))
            {
                // Only the other label's pose and dec are used; self's label is parsed only to
                // check that it is well formed.
                var merger = new HomeSetPlan(plan.Old, newH, plan.Decimals);
                // The later op's decimals replace the plan's, so the merged op writes with the
                // latest precision.
                merger.Decimals = newDec; // son gelen dec
                // Rebuilds a full op so the merged one gets its own forward, inverse and merge
                // closures around the combined plan.
                merged = BuildSetHomeOp(merger);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false for every input, so no op is ever reported as the inverse of another.
        /// </summary>
        private bool HasContextMatch(object other)
        {
            var o = other as LambdaOp<UnitState>;
            if (o == null) return false;
            // SetHome tek dosyalı ayar; görsel overlay vs. yoksa context uymuyormuş gibi dönelim set’in bütünlüğü için
            return false;
        }

        #endregion

        #region Helpers

        private void ApplyToEngine(IReversibleOperation<UnitState> op)
        {
            // The state cache is passed by ref only to fit the engine signature; the SetHome
            // lambdas ignore it.
            _engine.Apply(op, ref _stateCache);
        }

        private void RunOnUi(Action act)
        {
            if (act == null) return;
            // Post is asynchronous, so the write may not have happened yet when SetHome returns
            // true; exceptions inside the posted action are swallowed.
            if (_sync != null) _sync.Post(_ => { try { act(); } catch { } }, null);
            else act();
        }

        /// <summary>
        /// Reads lat, lng and alt after their "key=" markers in a label built by BuildSetHomeOp;
        /// all three are required, while dec is optional and defaults to 7.
        /// </summary>
        private static bool TryParseLabel(string label, out HomePose newHome, out int decimals)
        {
            newHome = default; decimals = 7;
            if (string.IsNullOrEmpty(label)) return false;

            // IndexOf finds the first occurrence, so an undo label "SetHome-Undo:SetHome lat=..."
            // still yields the values written after its prefix.
            int iLat = label.IndexOf("lat=", StringComparison.Ordinal);
            int iLng = label.IndexOf("lng=", StringComparison.Ordinal);
            int iAlt = label.IndexOf("alt=", StringComparison.Ordinal);
            int iDec = label.IndexOf("dec=", StringComparison.Ordinal);
            if (iLat < 0 || iLng < 0 || iAlt < 0) return false;

            double lat = 0, lng = 0, alt = 0;
            if (!(ParseDoubleAt(label, iLat + 4, out lat) && ParseDoubleAt(label, iLng + 4, out lng) && ParseDoubleAt(label, iAlt + 4, out alt))) return false;

            // A missing or unparsable dec keeps the default of 7.
            if (iDec >= 0 && ParseIntAt(label, iDec + 4, out var dec)) decimals = dec;

            newHome = new HomePose { Lat = lat, Lng = lng, Alt = alt };
            return true;
        }

        private bool NearlyEqual(HomePose a, HomePose b, int decimals)
        {
            // Burada basit karşılaştırma yapıyoruz.
            return (a.Lat == b.Lat) && (a.Lng == b.Lng) && (a.Alt == b.Alt);
        }

        /// <summary>
        /// Takes the text from start up to the next space or the end of the string; starting at
        /// "120 dec=7" yields "120".
        /// </summary>
        internal static bool ParseDoubleAt(string s, int start, out double v)
        {
            v = 0;
            // A marker at the very end leaves no text, so start equal to Length returns false
            // instead of throwing.
            if (start < 0 || start >= s.Length) return false;
            int end = s.IndexOf(' ', start); if (end < 0) end = s.Length;
            // NumberStyles.Any also accepts thousands separators, currency symbols and exponent
            // forms.
            return double.TryParse(s.Substring(start, end - start), NumberStyles.Any, CultureInfo.InvariantCulture, out v);
        }

        internal static bool ParseIntAt(string s, int start, out int v)
        {
            v = 0;
            if (start < 0 || start >= s.Length) return false;
            int end = s.IndexOf(' ', start); if (end < 0) end = s.Length;
            // Uses the same span rule as ParseDoubleAt but parses an int; it is called only for
            // the dec value.
            return int.TryParse(s.Substring(start, end - start), NumberStyles.Any, CultureInfo.InvariantCulture, out v);
        }
        #endregion
    }
}
