using System.IO;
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
        public void AutoUpdateResultIsWrittenInThePluginsReceiptFormat()
        {
            string dir = TestProcess.NewTempDirectory();
            var options = InstallerStartupOptions.Parse(new[]
            {
                "--auto-update", "--from-version", "1.2", "--to-version=1.3", "--package-sha256", "ABCD",
                "--safe-version-file", Path.Combine(dir, "p.ver"), "--safe-package-sha-file", Path.Combine(dir, "p.sha"),
                "--result-file", Path.Combine(dir, "update-result-1.xml"), "--wait-pid", "999999"
            });

            string wait;
            Assert.True(InstallerUpdateSession.WaitForOriginalMissionPlannerExit(options, out wait));
            InstallerUpdateSession.WriteSuccess(options, "1.3");

            var doc = new XmlDocument();
            doc.Load(options.ResultFile);
            Assert.Equal("UpdateResult", doc.DocumentElement.Name);
            Assert.Equal("true", doc.DocumentElement.GetAttribute("success"));
            Assert.Equal("1.2", doc.DocumentElement.GetAttribute("fromVersion"));
            Assert.Equal("1.3", doc.DocumentElement.GetAttribute("toVersion"));
            Assert.Equal("1.3", File.ReadAllText(options.SafeVersionFile));
            Assert.Equal("abcd", File.ReadAllText(options.SafePackageShaFile));
        }
    }
}
