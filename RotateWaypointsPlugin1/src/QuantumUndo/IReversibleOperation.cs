namespace QuantumUndo
{
    /// <summary>
    /// Reversible operation on a state.
    /// </summary>
    public interface IReversibleOperation<TState>
    {
        /// <summary>
        /// Display text only; coalescing goes by Key, not Label. Since a merged operation applies
        /// self then next, its Inverse() must undo next first and then self. Inverting an inverse
        /// must give back an operation equivalent to the original.
        /// </summary>
        string Label { get; }

        /// <summary>Stable identity for coalescing. Two operations with equal keys
        /// represent the same action at different amounts — their amounts sum.</summary>
        CoalesceKey Key { get; }

        /// <summary>Apply this operation to the state.</summary>
        void Apply(ref TState state);

        /// <summary>Return the inverse operation: a new IReversibleOperation
        /// whose Apply() undoes this one's Apply() exactly.</summary>
        IReversibleOperation<TState> Inverse();

        /// <summary>Try to merge <paramref name="next"/> into self.
        /// Returns a combined operation whose Apply() is equivalent to applying
        /// self then next (in that order). Called only when Key's are equal.</summary>
        bool TryCoalesce(IReversibleOperation<TState> next, out IReversibleOperation<TState> merged);
    }

    /// <summary>
    /// Algebraic structure hints.
    /// </summary>
    public interface IAlgebraicHints
    {
        /// <summary>
        /// 0  = no commutativity guarantee
        /// 1  = self-abelian (X ∘ X = I, e.g. inverse pairs, additive toggles)
        /// 2  = group-abelian (commutes with all same-class ops, e.g. phase shifts)
        /// </summary>
        int AbelianClass { get; }

        /// <summary>True iff applying <paramref name="other"/> then self is the
        /// identity.</summary>
        bool IsInverseOf(object other);
    }
}
