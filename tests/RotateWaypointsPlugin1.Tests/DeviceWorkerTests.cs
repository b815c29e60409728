using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;
using ZentaTia.Protect;

namespace RotateWaypointsPlugin1.Tests
{
    /// <summary>
    /// Jobs P3 and P4: the device probe worker (002) and the device key worker (003), run from the
    /// runtime folder the plug-in bootstraps, directly and through the probe broker.
    /// </summary>
    public class DeviceWorkerTests
    {
        private static string Resolve(string relativePath, out string sha256)
        {
            string error, path, reason;
            Assert.True(SaInstalledRuntimeLocator.TryBootstrapCompleteRuntime(out error), error);
            Assert.True(SaInstalledRuntimeLocator.TryResolveVerified(relativePath, out path, out sha256, out reason), reason);
            return path;
        }

        private static string B64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        private static string Pid
        {
            get { return Process.GetCurrentProcess().Id.ToString(); }
        }

        private static string ErrorText(string result)
        {
            Assert.StartsWith("ERR|", result);
            return Encoding.UTF8.GetString(Convert.FromBase64String(result.Substring(4)));
        }

        [Fact]
        public void ProbeWorker_WithAWrongSha256_WritesHashMismatchAndExits67()
        {
            string nativeSha, workerSha;
            string native = Resolve(SaInstalledRuntimeLocator.CurrentZentaTiaRelativePath, out nativeSha);
            string worker = Resolve(SaInstalledRuntimeLocator.CurrentDeviceProbeRelativePath, out workerSha);
            string result = Path.Combine(TestProcess.NewTempDirectory(), "probe.result");

            int exit = TestProcess.Run(worker, B64(native) + " " + new string('0', 64) + " " + B64(result) + " auto " + Pid, null);

            Assert.Equal(67, exit);
            Assert.Equal("NATIVE_HASH_MISMATCH", ErrorText(File.ReadAllText(result)));
        }

        [Fact]
        public void ProbeBroker_RunsTheInstalledWorker_AndReturnsTheBinding()
        {
            string nativeSha;
            string native = Resolve(SaInstalledRuntimeLocator.CurrentZentaTiaRelativePath, out nativeSha);
            byte[] binding;
            uint flags;
            int rc;
            bool timedOut;
            string reason;

            bool ok = SaDeviceProbeBroker.TryProbeDeviceBinding(native, nativeSha, out binding, out flags, out rc, out timedOut, out reason);

            Assert.True(ok, reason);
            Assert.Equal(0, rc);
            Assert.Equal(32, binding.Length);
        }

        [Fact]
        public void KeyWorker_WithoutFiveArguments_Exits64WithoutAResult()
        {
            string sha;
            string worker = Resolve(@"Common\SaDeviceKeyWorker.exe", out sha);
            string dir = TestProcess.NewTempDirectory();

            int exit = TestProcess.Run(worker, "exists " + B64(Path.Combine(dir, "key.result")) + " " + B64("k"), null);

            Assert.Equal(64, exit);
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
