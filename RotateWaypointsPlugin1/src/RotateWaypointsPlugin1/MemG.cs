/*
 * Derives a per-thread 64-bit key from a text tag and uses it to report allocation sizes to
 * MemoryManager.Instance, and also asks that manager for incremental collection; any exception
 * from either call is swallowed, so callers never fail because of it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using MemGeom;

namespace RotateWaypointsPlugin1
{
    internal static class MemG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static long Hash64(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return 1469598103934665603L;
            }

            unchecked
            {
                ulong h = 1469598103934665603UL;
                for (var i = 0; i < s.Length; i++)
                {
                    h ^= (byte)s[i];
                    h *= 0x100000001b3UL;
                }

                h ^= (uint)Thread.CurrentThread.ManagedThreadId;
                h *= 0x100000001b3UL;
                return (long)h;
            }
        }

        public static void TouchAlloc(string tag, int bytes)
        {
            try
            {
                // Zero or negative sizes are ignored before any hashing or manager call.
                if (bytes <= 0)
                {
                    return;
                }

                var ptr = Hash64(tag);
                MemoryManager.Instance.Touch(ptr, bytes);
            }
            catch
            {
            }
        }

        public static void SliceGc(int scan, int free)
        {
            try
            {
                MemoryManager.Instance.TryCollectIncremental(scan, free);
            }
            catch
            {
            }
        }
    }

    internal sealed class BlobHolder : IReleasable
    {
        private byte[] _buf;

        public int Size { get; }

        public BlobHolder(byte[] buf)
        {
            _buf = buf;
            Size = buf != null ? buf.Length : 0;
        }

        public byte[] Buffer => _buf;

        /// <summary>
        /// Only the buffer reference is dropped; Size keeps the value set in the constructor.
        /// </summary>
        public void ReleaseMemory(MemoryContext ctx)
        {
            _buf = null;
        }
    }
}
