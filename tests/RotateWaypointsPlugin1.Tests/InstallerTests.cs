using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using RotateWaypointsPluginInstaller;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallCopiesThePluginAndItsVerifiedRuntimeIntoPlugins()
        {
            string mp = TestProcess.NewTempDirectory();
            File.WriteAllText(Path.Combine(mp, "MissionPlanner.exe"), "host");

            InstallResult result = InstallerEngine.Install(mp);

            Assert.True(result.Success, result.Message);
            string dll = Path.Combine(mp, "plugins", "RotateWaypointsPlugin1.dll");
            Assert.Equal(dll, result.InstalledDllPath);
            Assert.Equal(InstallerEngine.Sha256Hex(Path.Combine(TestProcess.OutputDirectory, "RotateWaypointsPlugin1.dll")), result.InstalledSha256);
            Assert.True(File.Exists(Path.Combine(mp, "plugins", "ILGPU.dll")));
            Assert.True(result.InstalledRuntimeComponentCount > 0);
            Assert.True(File.Exists(Path.Combine(result.InstalledRuntimeDirectory, "x64", "SaDeviceProbeWorker.exe")));
            Assert.True(File.Exists(Path.Combine(result.InstalledRuntimeDirectory, "Common", "SaDeviceKeyWorker.exe")));
        }

        [Fact]
        public void InstallRefusesAFolderWithoutTheHostExe()
        {
            InstallResult result = InstallerEngine.Install(TestProcess.NewTempDirectory());
            Assert.False(result.Success);
            Assert.Contains("MissionPlanner.exe", result.Message);
        }

        [Fact]
        public void AutoUpdateWaitsForTheHostThenInstallsAndWritesThePluginsReceipt()
        {
            string dir = TestProcess.NewTempDirectory(), mp = TestProcess.NewTempDirectory();
            File.WriteAllText(Path.Combine(mp, "MissionPlanner.exe"), "host");
            string resultFile = Path.Combine(dir, "update-result-1.xml");
            // The host to wait for, its start time read by this process as the plug-in reads its own.
            Process host = Process.Start("sleep", "4");
            string args = "--auto-update --mp-dir \"" + mp + "\" --from-version 1.2 --to-version=1.3 --package-sha256 ABCD" +
                " --safe-version-file \"" + Path.Combine(dir, "p.ver") + "\" --safe-package-sha-file \"" + Path.Combine(dir, "p.sha") +
                "\" --result-file \"" + resultFile + "\" --wait-pid " + host.Id + " --wait-start-ticks " + host.StartTime.ToUniversalTime().Ticks;
            using (Process installer = Process.Start("mono", "\"" + Path.Combine(TestProcess.OutputDirectory, "RotateWaypointsPluginInstaller.exe") + "\" " + args))
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (!File.Exists(resultFile) && watch.ElapsedMilliseconds < 60000) Thread.Sleep(100);
                bool hostGone = host.HasExited;
                Thread.Sleep(500);
                installer.Kill();
                Assert.True(hostGone, "installed while the host was still running");
            }

            var doc = new XmlDocument();
            doc.Load(resultFile);
            Assert.Equal("UpdateResult", doc.DocumentElement.Name);
            Assert.Equal("true", doc.DocumentElement.GetAttribute("success"));
            Assert.Equal("1.2", doc.DocumentElement.GetAttribute("fromVersion"));
            Assert.Equal("1.3", doc.DocumentElement.GetAttribute("toVersion"));
            Assert.True(File.Exists(Path.Combine(mp, "plugins", "RotateWaypointsPlugin1.dll")));
            Assert.Equal("abcd", File.ReadAllText(Path.Combine(dir, "p.sha")));
        }
    }
}
