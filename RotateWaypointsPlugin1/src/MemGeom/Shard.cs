/*
 * Defines the per-allocation record and the per-shard containers that MemoryContext partitions by
 * node id.
 */
using System.Collections.Generic;
using System.Threading;

namespace MemGeom
{
    public sealed class WorldTube
    {
        public readonly long NodeId;
        public AddressRange Address;
        public double TAlloc;
        /// <summary>
        /// Null while the tube is live; the selector and the context count a tube as freed once
        /// this has a value.
        /// </summary>
        public double? TFree;
        public object BoxedObject;
        public long HintBytes;
        internal WorldTube(long nodeId, AddressRange addr, double tAlloc, object boxed, long hintBytes)
        {
            NodeId = nodeId; Address = addr; TAlloc = tAlloc; BoxedObject = boxed; HintBytes = hintBytes;
        }
    }

    internal sealed class Shard
    {
        public readonly Dictionary<long, WorldTube> Tubes = new Dictionary<long, WorldTube>();
        public readonly Dictionary<long, HashSet<long>> Graph = new Dictionary<long, HashSet<long>>();
        public readonly Dictionary<long, int> ExternalRefCount = new Dictionary<long, int>();
        public readonly Dictionary<long, IReleasable> Releasables = new Dictionary<long, IReleasable>();
        /// <summary>
        /// Taken for reading around lookups in Tubes and Graph, and for writing when Graph gains an
        /// edge.
        /// </summary>
        public readonly ReaderWriterLockSlim Lock = new ReaderWriterLockSlim();
        public readonly Queue<long> CandidateQueue = new Queue<long>();
        public long Cursor;
    }
}
