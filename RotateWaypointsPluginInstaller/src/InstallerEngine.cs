using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace RotateWaypointsPluginInstaller
{
    /// <summary>
    /// Installs the payload carried in this exe (RWPG.InstallerPayload.zip: the plug-in DLL, the
    /// libraries it needs and, where the package has it, the version selector) into
    /// &lt;Mission Planner&gt;\plugins, then the plug-in's runtime components (device probe worker,
    /// device key worker, native library) into plugins\RWPG.Runtime, as the plug-in's own manifest
    /// (RWPG.RuntimeManifest.txt) lists them, each checked against its SHA-256.
    /// </summary>
    internal static class InstallerEngine
    {
        private const string PayloadResourceName = "RWPG.InstallerPayload.zip";
        private const string PluginFileName = "RotateWaypointsPlugin1.dll";
        private const string SelectorFileName = "RWPG.MPVersionSelector.exe";
        private const string RuntimeManifestResourceName = "RWPG.RuntimeManifest.txt";
        private const string RuntimeResourcePrefix = "RWPG.Bootstrap.";
        private const string RuntimeFolderName = "RWPG.Runtime";

        internal static IEnumerable<string> FindLikelyMissionPlannerDirectories()
        {
            var roots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
            };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in roots)
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                string candidate = Path.Combine(root, "Mission Planner");
                string message;
                if (seen.Add(candidate) && ValidateMissionPlannerDirectory(candidate, out message))
                    yield return candidate;
            }
        }

        internal static bool ValidateMissionPlannerDirectory(string directory, out string message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(directory))
            {
                message = "请选择 Mission Planner 安装目录。";
                return false;
            }
            if (!Directory.Exists(directory.Trim()))
            {
                message = "所选目录不存在。";
                return false;
            }
            if (!File.Exists(Path.Combine(directory.Trim(), "MissionPlanner.exe")))
            {
                message = "所选目录中没有 MissionPlanner.exe，请选择 Mission Planner 主程序所在目录。";
                return false;
            }
            return true;
        }

        internal static InstallResult Install(string missionPlannerDirectory)
        {
            var result = new InstallResult();
            try
            {
                string message;
                if (!ValidateMissionPlannerDirectory(missionPlannerDirectory, out message))
                {
                    result.Message = message;
                    return result;
                }
                string plugins = Path.Combine(missionPlannerDirectory.Trim(), "plugins");
                Directory.CreateDirectory(plugins);

                using (Stream payload = typeof(InstallerEngine).Assembly.GetManifestResourceStream(PayloadResourceName))
                {
                    if (payload == null)
                    {
                        result.Message = "安装包不完整：缺少插件安装内容。";
                        return result;
                    }
                    using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            if (string.IsNullOrEmpty(entry.Name)) continue;
                            string target = Path.Combine(plugins, entry.Name);
                            entry.ExtractToFile(target, true);
                        }
                    }
                }

                string dllPath = Path.Combine(plugins, PluginFileName);
                if (!File.Exists(dllPath))
                {
                    result.Message = "安装包不完整：缺少 " + PluginFileName + "。";
                    return result;
                }
                string runtimeDirectory = Path.Combine(plugins, RuntimeFolderName);
                result.InstalledRuntimeComponentCount = InstallRuntime(File.ReadAllBytes(dllPath), runtimeDirectory);

                result.InstalledDllPath = dllPath;
                result.InstalledSha256 = Sha256Hex(dllPath);
                result.PluginVersion = ReadVersion(dllPath);
                result.InstalledRuntimeDirectory = runtimeDirectory;
                string selector = Path.Combine(plugins, SelectorFileName);
                result.InstalledSelectorPath = File.Exists(selector) ? selector : string.Empty;
                result.Success = true;
                result.Message = "安装完成：插件 " + result.PluginVersion + "，安全组件 " + result.InstalledRuntimeComponentCount + " 个。";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "安装失败：" + ex.Message;
            }
            return result;
        }

        /// <summary>Writes each component the plug-in's manifest lists; returns how many.</summary>
        private static int InstallRuntime(byte[] pluginImage, string runtimeDirectory)
        {
            Assembly plugin = Assembly.Load(pluginImage);
            string manifest;
            using (Stream stream = plugin.GetManifestResourceStream(RuntimeManifestResourceName))
            {
                if (stream == null) throw new InvalidDataException("插件缺少运行组件清单。");
                using (var reader = new StreamReader(stream, Encoding.UTF8)) manifest = reader.ReadToEnd();
            }
            int count = 0;
            foreach (string raw in manifest.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int bar = raw.IndexOf('|');
                if (bar <= 0) continue;
                string relative = raw.Substring(0, bar).Trim().Replace('\\', '/');
                string expected = raw.Substring(bar + 1).Trim();
                string target = Path.Combine(runtimeDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream component = plugin.GetManifestResourceStream(RuntimeResourcePrefix + relative.Replace('/', '.')))
                {
                    if (component == null) throw new InvalidDataException("插件缺少运行组件：" + relative);
                    using (FileStream output = File.Create(target)) component.CopyTo(output);
                }
                if (!string.Equals(Sha256Hex(target), expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("运行组件校验失败：" + relative);
                count++;
            }
            return count;
        }

        internal static string Sha256Hex(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                var sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(stream)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static string ReadVersion(string dllPath)
        {
            string version = FileVersionInfo.GetVersionInfo(dllPath).ProductVersion;
            if (string.IsNullOrWhiteSpace(version))
                version = AssemblyName.GetAssemblyName(dllPath).Version.ToString();
            return version.Trim();
        }
    }

    /// <summary>
    /// The --auto-update side: waits for the Mission Planner that started the update to exit, and
    /// writes what the plug-in reads back: the result file (&lt;UpdateResult …/&gt;) and, on
    /// success, the installed version and package SHA-256 files.
    /// </summary>
    internal static class InstallerUpdateSession
    {
        private const int ExitWaitMilliseconds = 120000;

        internal static bool WaitForOriginalMissionPlannerExit(InstallerStartupOptions options, out string message)
        {
            message = null;
            if (options == null || options.WaitPid <= 0) return true;
            Process process;
            try { process = Process.GetProcessById(options.WaitPid); }
            catch (ArgumentException) { return true; }
            using (process)
            {
                try
                {
                    // A reused process id belongs to another program; the original has exited. The
                    // start time is compared within a second: under Mono each reader of the same
                    // process gets a StartTime a few milliseconds apart.
                    if (options.WaitStartTicks > 0 && Math.Abs(process.StartTime.ToUniversalTime().Ticks - options.WaitStartTicks) > TimeSpan.TicksPerSecond)
                        return true;
                }
                catch { return true; }
                // HasExited is polled: under Mono WaitForExit returns at once for a process that
                // is not this one's child.
                var watch = Stopwatch.StartNew();
                while (!process.HasExited)
                {
                    if (watch.ElapsedMilliseconds > ExitWaitMilliseconds)
                    {
                        message = "Mission Planner 在 2 分钟内没有关闭，更新已取消。请关闭 Mission Planner 后重试。";
                        return false;
                    }
                    Thread.Sleep(250);
                }
            }
            return true;
        }

        internal static void WriteSuccess(InstallerStartupOptions options, string version)
        {
            if (options == null) return;
            TryWrite(options.SafeVersionFile, version ?? string.Empty);
            TryWrite(options.SafePackageShaFile, (options.PackageSha256 ?? string.Empty).Trim().ToLowerInvariant());
            WriteResult(options, true, "OK", "完整更新已安装：" + (version ?? string.Empty));
        }

        internal static void WriteFailure(InstallerStartupOptions options, string message)
        {
            if (options == null) return;
            WriteResult(options, false, "INSTALL_FAILED", message ?? string.Empty);
        }

        private static void WriteResult(InstallerStartupOptions options, bool success, string code, string message)
        {
            if (string.IsNullOrWhiteSpace(options.ResultFile)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.ResultFile)));
                var document = new XmlDocument();
                XmlElement root = document.CreateElement("UpdateResult");
                root.SetAttribute("success", success ? "true" : "false");
                root.SetAttribute("code", code);
                root.SetAttribute("fromVersion", options.FromVersion ?? string.Empty);
                root.SetAttribute("toVersion", options.ToVersion ?? string.Empty);
                root.SetAttribute("message", message);
                document.AppendChild(root);
                document.Save(options.ResultFile);
            }
            catch { }
        }

        private static void TryWrite(string path, string text)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, text, Encoding.UTF8);
            }
            catch { }
        }
    }
}
