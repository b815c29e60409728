using System.Threading;

namespace MemGeom
{
    /// <summary>
    /// Process-wide id sources. Ids start at 1, because NeuralLinks reads node id 0 as "no
    /// predecessor", and stay positive, as MemoryContext.ShardIndex expects.
    /// </summary>
    internal static class IdGen
    {
        private static long _node;
        private static long _edge;

        internal static long NextNodeId() => Interlocked.Increment(ref _node);

        internal static long NextEdgeId() => Interlocked.Increment(ref _edge);
    }
}
