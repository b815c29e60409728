/*
 * Sets up MemoryManager logging, then wraps ImageBuffer objects in SmartPtr handles through
 * Smart.Wrap and disposes them, asking the manager to collect after each round. The second round
 * registers two handles, links their node ids in the manager's context with a hyperedge and an
 * edge before disposing both, and ends with CompactLive. ImageBuffer drops its array at most once,
 * on ReleaseMemory.
 */
using System;
using System.IO;
using System.Threading;
using MemGeom;

namespace Demo
{
    public sealed class ImageBuffer : IReleasable
    {
        private int _freed;

        private byte[] _buffer;

        public ImageBuffer(int bytes)
        {
            this._buffer = new byte[bytes];
        }

        public void DrawSomething()
        {
        }

        public void ReleaseMemory(MemoryContext ctx)
        {
            // Exchange returns the previous value, so only the first call sees 0 and clears the
            // array; every later or concurrent call returns early.
            if (Interlocked.Exchange(ref this._freed, 1) == 1)
            {
                return;
            }

            this._buffer = null;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            MemoryManager.Instance.ConfigureLogging(
                dir: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MissionPlanner", "log"),
                maxBytes: 128L * 1024 * 1024,      // 文件上限：128MB
                flushEveryN: 200,                  // 批写阈值
                ringKB: 64 * 1024,
                checksumEnabled: true
            );

            var data = new ImageBuffer(10 * 1024 * 1024); // ~10MB
            using (var p = Smart.Wrap(data, 10L * 1024 * 1024))
            {
                p.Touch();
                data.DrawSomething();
            }  //作用域一结束，自动释放

            MemoryManager.Instance.TryCollect();

            var a = Smart.Wrap(new ImageBuffer(1_000_000), 1_000_000);
            var b = Smart.Wrap(new ImageBuffer(1_000_000), 1_000_000);

            var ctx = MemoryManager.Instance.Ctx;

            ctx.NewHyperEdge(new[] { a.NodeId, b.NodeId });
            ctx.AddEdge(a.NodeId, b.NodeId);

            a.Dispose(); b.Dispose();

            MemoryManager.Instance.TryCollect();

            MemoryManager.Instance.CompactLive();
        }
    }
}
