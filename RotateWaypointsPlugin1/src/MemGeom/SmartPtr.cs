/*
 * SmartPtr pairs an IReleasable object with a node id, and Smart.Wrap obtains one from
 * MemoryManager.Register with an optional size hint. Touch reports an access to the manager and to
 * BinLogger, and Release or Dispose hands the id back through ReleaseHandle.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Threading;

namespace MemGeom
{
    public sealed class SmartPtr<T> : IDisposable where T : class, IReleasable
    {
        internal readonly long NodeId;

        internal readonly T Target;

        private int _disposed;

        internal SmartPtr(long nodeId, T target)
        {
            NodeId = nodeId;
            Target = target;
        }

        public void Touch()
        {
            MemoryManager.Instance.RecordAccess(NodeId);
            BinLogger.LogAccess(NodeId);
        }

        public void Release()
        {
            // Only the first Release or Dispose reaches ReleaseHandle; later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            MemoryManager.Instance.ReleaseHandle(NodeId);
        }

        public void Dispose()
        {
            Release();
        }

        public T UnsafeGet()
        {
            return Target;
        }
    }

    public static class Smart
    {
        public static SmartPtr<T> Wrap<T>(T obj, long hintBytes = 0L) where T : class, IReleasable
        {
            return MemoryManager.Instance.Register(obj, hintBytes);
        }
    }
}
