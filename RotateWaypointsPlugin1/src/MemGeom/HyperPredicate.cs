/*
 * Declares a test of a candidate set of in-edge ids against all in-edge ids.
 */
using System.Collections.Generic;

namespace MemGeom
{
    public delegate bool HyperPredicate(HashSet<long> candidateInEdge, IReadOnlyCollection<long> allInEdge);
}
