using System;
using System.Threading;
using Xunit;
using ZentaTia.Protect;

namespace RotateWaypointsPlugin1.Tests
{
    /// <summary>
    /// Device identity and the device key as the plug-in reaches them, after the runtime is
    /// bootstrapped as Init does. Here the installed native is an ELF stand-in, so the loader's
    /// PE check refuses it; the key store (CNG) is missing, so the key worker ends in its ERR.
    /// </summary>
    [Collection("Licence")]
    public class DeviceIdentityTests
    {
        private const string NotPeRefusal = "INSTALLATION_REPAIR_REQUIRED：ZentaTia 不是有效的 PE 文件。";

        public DeviceIdentityTests()
        {
            string error;
            Assert.True(SaInstalledRuntimeLocator.TryBootstrapCompleteRuntime(out error), error);
            // An earlier test of this collection may have reached the loader (3 s failure cache)
            // or the identity (2 s) before the runtime was there.
            Thread.Sleep(3100);
        }

        [Fact]
        public void DeviceIdentity_RefusesWithTheLoadersReason_OnBothCalls()
        {
            string device, reason, again;

            Assert.False(SaDeviceIdentity.TryGetDeviceB64(AppDomain.CurrentDomain.BaseDirectory, out device, out reason));
            Assert.False(SaDeviceIdentity.TryGetDeviceB64(AppDomain.CurrentDomain.BaseDirectory, out device, out again));

            Assert.Null(device);
            Assert.Equal(NotPeRefusal, reason);
            Assert.Equal(reason, again);
        }

        [Fact]
        public void DeviceKey_GoesThroughTheKeyWorker_AndEndsInItsCngError()
        {
            SaDeviceKeyVault.DeviceKeyInfo info;
            string reason;

            Assert.False(SaDeviceKeyVault.TryGetOrCreate(out info, out reason));

            Assert.Contains("Platform key helper: NotImplementedException:The method or operation is not implemented.", reason);
            Assert.Contains(NotPeRefusal, reason);
        }
    }
}
