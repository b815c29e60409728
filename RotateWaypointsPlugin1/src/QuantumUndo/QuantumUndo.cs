/*
 * Defines reversible operations on a caller-owned state that is passed by reference. CoalesceKey
 * groups operations by an ordinal string, LambdaOp wraps delegates, and CompoundOp and EntangledOp
 * apply their children in order. The two composites build an inverse by inverting each child in
 * reverse order. Every operation offers Apply, Inverse and TryCoalesce, but only LambdaOp can ever
 * report a merge, and only through a supplied delegate. LambdaOp and EntangledOp also give
 * algebraic hints, a commutation class number and an inverse test, through explicit interface
 * members, so callers reach them only by casting to IAlgebraicHints.
 */
using System;
using System.Collections.Generic;

namespace QuantumUndo
{
    // ============= 核心标识 =============
    public struct CoalesceKey : IEquatable<CoalesceKey>
    {
        public readonly string Value;
        /// <summary>
        /// A null argument becomes the empty string. Keys built here never hold null, but
        /// default(CoalesceKey) does, and Equals treats it as different from None.
        /// </summary>
        private CoalesceKey(string v) => Value = v ?? "";
        public static CoalesceKey Create(string value) => new CoalesceKey(value ?? "");
        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "Move" and "move" are different keys.
        /// </summary>
        public bool Equals(CoalesceKey other) =>
            string.Equals(Value, other.Value, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is CoalesceKey k && Equals(k);
        /// <summary>
        /// Null is hashed as 0, so default(CoalesceKey) can be hashed without throwing.
        /// </summary>
        public override int GetHashCode() => (Value?.GetHashCode() ?? 0);
        public override string ToString() => Value ?? "";
        public static readonly CoalesceKey None = new CoalesceKey("");
    }

    // ============= Lambda 可逆算子（结构完备） =============
    public sealed class LambdaOp<TState> : IReversibleOperation<TState>, IAlgebraicHints
    {
        /// <summary>
        /// The state is passed by ref so the action can change a struct state in place; a plain
        /// Action&lt;T&gt; would only receive a copy.
        /// </summary>
        public delegate void ActionRef<T>(ref T value);
        /// <summary>
        /// Receives this operation, the operation that follows it and an out slot; returning true
        /// hands back one combined operation in merged.
        /// </summary>
        public delegate bool TryCoalesceDelegate<T>(
            LambdaOp<T> self, IReversibleOperation<T> next, out IReversibleOperation<T> merged);

        private readonly ActionRef<TState> _do;
        /// <summary>
        /// The inverse is not stored but built by this factory on every Inverse call.
        /// </summary>
        private readonly Func<IReversibleOperation<TState>> _inverseFactory;
        private readonly TryCoalesceDelegate<TState> _tryCoalesce;
        private readonly int _abelianClass;
        private readonly Func<object, bool> _isInverseOf;

        public string Label { get; }
        public CoalesceKey Key { get; }

        public LambdaOp(
            string label,
            CoalesceKey key,
            ActionRef<TState> doAction,
            Func<IReversibleOperation<TState>> undoActionFactory,
            TryCoalesceDelegate<TState> tryCoalesce = null,
            int abelianClass = 0,
            Func<object, bool> isInverseOf = null)
        {
            Label = label ?? "";
            Key = key;
            // The do-action and the inverse factory are required and throw on null. The coalesce
            // delegate and the inverse test are optional and default to "never merges" and
            // "inverse of nothing".
            _do = doAction ?? throw new ArgumentNullException(nameof(doAction));
            _inverseFactory = undoActionFactory ?? throw new ArgumentNullException(nameof(undoActionFactory));
            _tryCoalesce = tryCoalesce;
            _abelianClass = abelianClass;
            _isInverseOf = isInverseOf;
        }

        public void Apply(ref TState state) => _do(ref state);
        public IReversibleOperation<TState> Inverse() => _inverseFactory();

        public bool TryCoalesce(IReversibleOperation<TState> next, out IReversibleOperation<TState> merged)
        {
            if (_tryCoalesce != null)
                return _tryCoalesce(this, next, out merged);
            merged = null;
            return false;
        }

        // 代数 hints
        int IAlgebraicHints.AbelianClass => _abelianClass;
        /// <summary>
        /// Without an isInverseOf delegate, this operation reports itself as the inverse of
        /// nothing.
        /// </summary>
        bool IAlgebraicHints.IsInverseOf(object other) => _isInverseOf != null && _isInverseOf(other);
    }

    // ============= 复合算子（作用域事务）：正向即顺序；反向即逆序 =============
    public sealed class CompoundOp<TState> : IReversibleOperation<TState>
    {
        private readonly List<IReversibleOperation<TState>> _ops;
        private readonly string _label;
        private readonly CoalesceKey _key;

        public CompoundOp(IEnumerable<IReversibleOperation<TState>> ops, string label, CoalesceKey key)
        {
            // The sequence is copied, so later changes to the caller's collection do not reach
            // this scope. Null throws; an empty sequence gives an Apply that does nothing.
            _ops = new List<IReversibleOperation<TState>>(ops ?? throw new ArgumentNullException(nameof(ops)));
            _label = string.IsNullOrEmpty(label) ? "Scope" : label;
            _key = key;
        }

        public string Label => _label;
        public CoalesceKey Key => _key;

        public void Apply(ref TState state)
        {
            for (int i = 0; i < _ops.Count; i++) _ops[i].Apply(ref state);
        }

        public IReversibleOperation<TState> Inverse()
        {
            var inv = new List<IReversibleOperation<TState>>(_ops.Count);
            // Children are inverted last to first: ops [A, B, C] give [Inverse(C), Inverse(B),
            // Inverse(A)], which undoes them in the opposite order to Apply.
            for (int i = _ops.Count - 1; i >= 0; i--) inv.Add(_ops[i].Inverse());
            // The inverse keeps the key and wraps the label: "Scope" becomes "Inverse(Scope)", and
            // inverting that again gives "Inverse(Inverse(Scope))".
            return new CompoundOp<TState>(inv, "Inverse(" + _label + ")", _key);
        }

        public bool TryCoalesce(IReversibleOperation<TState> next, out IReversibleOperation<TState> merged)
        {
            merged = null; return false;
        }
    }

    // ============= 纠缠算子（强耦合子算子的原子组合） =============
    public sealed class EntangledOp<TState> : IReversibleOperation<TState>, IAlgebraicHints
    {
        private readonly IReversibleOperation<TState>[] _ops;
        private readonly string _label;
        private readonly CoalesceKey _key;
        private readonly int _abelianClass;
        private readonly int _entangleId;

        public EntangledOp(string label, CoalesceKey key, int entangleId, int abelianClass, params IReversibleOperation<TState>[] ops)
        {
            // Unlike CompoundOp, an empty set is rejected as well, and null raises
            // ArgumentException rather than ArgumentNullException.
            if (ops == null || ops.Length == 0) throw new ArgumentException("ops 必须非空");
            // The params array is kept as given, not copied, so a caller that passes its own array
            // and later writes to it changes this operation.
            _ops = ops;
            _label = string.IsNullOrEmpty(label) ? "Entangled" : label;
            _key = key;
            _abelianClass = abelianClass;
            _entangleId = entangleId;
        }

        public string Label => _label;
        public CoalesceKey Key => _key;
        public int EntangleId => _entangleId;

        public void Apply(ref TState state)
        {
            for (int i = 0; i < _ops.Length; i++) _ops[i].Apply(ref state);
        }

        public IReversibleOperation<TState> Inverse()
        {
            var inv = new IReversibleOperation<TState>[_ops.Length];
            for (int i = 0; i < _ops.Length; i++)
                inv[i] = _ops[_ops.Length - 1 - i].Inverse();
            // The inverse keeps the entanglement id and the commutation class, so both directions
            // report the same class.
            return new EntangledOp<TState>("Inverse(" + _label + ")", _key, _entangleId, _abelianClass, inv);
        }

        public bool TryCoalesce(IReversibleOperation<TState> next, out IReversibleOperation<TState> merged)
        {
            merged = null; return false;
        }

        // 可交换类别由构造时给定
        int IAlgebraicHints.AbelianClass => _abelianClass;

        // 只有当两个纠缠块的子算子一一为逆（顺序相反），才算互为逆
        bool IAlgebraicHints.IsInverseOf(object other)
        {
            // Anything that is not an EntangledOp of the same state type, or that has a different
            // child count, is never an inverse.
            var e = other as EntangledOp<TState>;
            if (e == null || e._ops.Length != _ops.Length) return false;
            for (int i = 0; i < _ops.Length; i++)
            {
                var hi = _ops[i] as IAlgebraicHints;
                var hj = e._ops[_ops.Length - 1 - i] as IAlgebraicHints;
                // Child i of this block is tested against child n-1-i of the other. With
                // this=[A,B] and other=[Y,X], A must be the inverse of X and B the inverse of Y.
                // Any child without hints fails the whole test.
                if (hi == null || hj == null || !hi.IsInverseOf(e._ops[_ops.Length - 1 - i])) return false;
            }
            return true;
        }
    }
}
