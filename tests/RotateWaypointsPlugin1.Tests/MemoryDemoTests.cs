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
    }
}
