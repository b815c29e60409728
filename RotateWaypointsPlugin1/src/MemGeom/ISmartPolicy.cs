/*
 * Declares a policy that is told of node access, allocation and release at a time value. It scores
 * node activity and picks a subset of feasible nodes.
 */
using System.Collections.Generic;
using static MemGeom.MemoryContext;

namespace MemGeom
{
    public interface ISmartPolicy
    {
        void OnAccess(long nodeId, double now);
        void OnAlloc(long nodeId, double now);
        void OnRelease(long nodeId, double now);
        bool IsLowActivity(long nodeId, double now, out double score);
        HashSet<long> SelectOptimal(HashSet<long> feasible, MemoryContext ctx, double now);
    }
}
