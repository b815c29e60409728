using System.IO;
using System.Linq;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    public class MemoryDemoTests
    {
        [Fact]
        public void DemoRunsToItsEndAndLogsEachHandleFreed()
        {
            string data = TestProcess.NewTempDirectory();
            int rc = TestProcess.Run(Path.Combine(TestProcess.OutputDirectory, "QuantumUndoDemo.exe"), "", data);
            Assert.Equal(0, rc);

            // BinLogger records are 40 bytes, event type in the first byte.
            string[] logs = Directory.GetFiles(Path.Combine(data, "MissionPlanner", "log"), "mpgc_*.bin");
            byte[] bytes = logs.SelectMany(File.ReadAllBytes).ToArray();
            Assert.Equal(0, bytes.Length % 40);
            var types = Enumerable.Range(0, bytes.Length / 40).Select(i => bytes[i * 40]).ToList();
            Assert.Equal(3, types.Count(t => t == 1)); // three handles allocated
            Assert.Equal(3, types.Count(t => t == 3)); // and all three freed by the collections
            Assert.Contains((byte)4, types);           // the edge a -> b
            Assert.Contains((byte)5, types);           // the hyperedge {a, b}
            Assert.Contains((byte)6, types);           // CompactLive
        }

        private sealed class Buffer : MemGeom.IReleasable
        {
            public void ReleaseMemory(MemGeom.MemoryContext ctx) { }
        }

        [Fact]
        public void ReleasedNodesHeldBackByAHyperedgeOrALiveEdgeAreFreedOnceTheirPartnerIsReleased()
        {
            var mm = MemGeom.MemoryManager.Instance;
            var a = MemGeom.Smart.Wrap(new Buffer(), 1000);
            var b = MemGeom.Smart.Wrap(new Buffer(), 1000);
            var c = MemGeom.Smart.Wrap(new Buffer(), 1000);
            var d = MemGeom.Smart.Wrap(new Buffer(), 1000);
            mm.Ctx.NewHyperEdge(a.NodeId, b.NodeId);
            mm.Ctx.AddEdge(c.NodeId, d.NodeId);

            // a waits for b (one hyperedge), d for c (live c points to d).
            a.Dispose(); d.Dispose();
            mm.TryCollect();
            Assert.False(mm.Ctx.TryGetTube(a.NodeId).TFree.HasValue);
            Assert.False(mm.Ctx.TryGetTube(d.NodeId).TFree.HasValue);

            b.Dispose(); c.Dispose();
            mm.TryCollect();
            foreach (long id in new[] { a.NodeId, b.NodeId, c.NodeId, d.NodeId })
                Assert.True(mm.Ctx.TryGetTube(id).TFree.HasValue);
        }
    

        [Fact]
        public void AReleasedObjectIsFreedWhileALargerOneIsHeld()
        {
            var mm = MemGeom.MemoryManager.Instance;
            var held = MemGeom.Smart.Wrap(new Buffer(), 50000000);
            var released = MemGeom.Smart.Wrap(new Buffer(), 700000);
            released.Dispose();
            mm.TryCollect();
            Assert.True(mm.Ctx.TryGetTube(released.NodeId).TFree.HasValue);
            held.Dispose();
            mm.TryCollect();
        }

        // The tuner reads accesses from the binary-log tap: a jump from 10 to 1000 accesses a second
        // must lift the burst score past its 1.5 kick level.
        [Fact]
        public void AnAccessBurstLiftsTheBurstScore()
        {
            var learner = new MemGeom.MicroLearner(MemGeom.MemoryManager.Instance);
            double t = 1000.0;
            for (int i = 0; i < 100; i++, t += 0.1) learner.OnBinLogTap(2, 1, 0, 0.0, t);
            for (int i = 0; i < 1500; i++, t += 0.001) learner.OnBinLogTap(2, 1, 0, 0.0, t);
            Assert.True(learner.BurstScore >= 1.5, learner.BurstScore.ToString());
        }

        // Node temperature decays with the time since the last access.
        [Fact]
        public void ANodeLeftAloneForSecondsCoolsFromHotToWarm()
        {
            var learner = new MemGeom.MicroLearner(MemGeom.MemoryManager.Instance);
            double now = MemGeom.MemoryContext.NowSeconds();
            learner.ObserveAccess(1, now - 5.0);
            learner.ObserveAccess(2, now);
            Assert.Equal(MemGeom.MicroLearner.Temp.Warm, learner.GetTemp(1));
            Assert.Equal(MemGeom.MicroLearner.Temp.Hot, learner.GetTemp(2));
        }
    }
}
