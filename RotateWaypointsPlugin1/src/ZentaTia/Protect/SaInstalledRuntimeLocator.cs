using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ZentaTia.Protect
{
    /// <summary>
    /// Finds the runtime components (device probe worker, device key worker, ZentaTia native) in
    /// the RWPG.Runtime folder beside the plug-in DLL, laid out as the runtime manifest names them
    /// (Common\…, x64\…, x86\…). A component counts only when its SHA-256 equals the entry of the
    /// manifest embedded in this assembly (RWPG.RuntimeManifest.txt); the same assembly carries
    /// each component as RWPG.Bootstrap.&lt;path&gt;, from which a missing or altered one is
    /// restored.
    /// </summary>
    internal static class SaInstalledRuntimeLocator
    {
        private const string ManifestResourceName = "RWPG.RuntimeManifest.txt";
        private const string BootstrapResourcePrefix = "RWPG.Bootstrap.";
        private const string RuntimeFolderName = "RWPG.Runtime";
        private static readonly object Sync = new object();
        private static Dictionary<string, string> _manifest;
        private static int _legacyCleanupDone;

        private static string ArchFolder { get { return Environment.Is64BitProcess ? "x64" : "x86"; } }

        internal static string CurrentZentaTiaRelativePath { get { return ArchFolder + @"\QuantumZentaTia.Native.dll"; } }

        internal static string CurrentDeviceProbeRelativePath { get { return ArchFolder + @"\SaDeviceProbeWorker.exe"; } }

        internal static string RuntimeDirectory
        {
            get
            {
                string dir = Path.GetDirectoryName(typeof(SaInstalledRuntimeLocator).Assembly.Location);
                if (string.IsNullOrWhiteSpace(dir)) dir = AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(dir, RuntimeFolderName);
            }
        }

        /// <summary>
        /// Returns the full path and the lowercase SHA-256 of an installed component whose bytes
        /// match the manifest.
        /// </summary>
        internal static bool TryResolveVerified(string relativePath, out string path, out string sha256Hex, out string reason)
        {
            path = null;
            sha256Hex = null;
            reason = null;
            try
            {
                string key = Normalize(relativePath);
                string expected;
                if (key == null || !Manifest.TryGetValue(key, out expected))
                {
                    reason = "INSTALLATION_REPAIR_REQUIRED：运行组件清单中没有 " + relativePath + "，请使用官方安装器执行修复安装。";
                    return false;
                }
                string full = ToFullPath(key);
                if (!File.Exists(full))
                {
                    reason = "INSTALLATION_REPAIR_REQUIRED：授权安全组件缺失：" + key + "，请使用官方安装器执行修复安装。";
                    return false;
                }
                string actual = RotateWaypointsPlugin1.SaPluginUpdateCoordinator.ComputeFileSha256(full);
                if (!string.Equals(actual, expected, StringComparison.Ordinal))
                {
                    reason = "INSTALLATION_REPAIR_REQUIRED：授权安全组件校验失败：" + key + "，请使用官方安装器执行修复安装。";
                    return false;
                }
                path = full;
                sha256Hex = actual;
                return true;
            }
            catch (Exception ex)
            {
                reason = "TEMP_UNAVAILABLE：无法验证授权安全组件：" + ex.Message;
                return false;
            }
        }

        internal static bool IsVerifiedRuntimePath(string path, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string resolved, sha, reason;
            return TryResolveVerified(relativePath, out resolved, out sha, out reason)
                && string.Equals(Path.GetFullPath(path), resolved, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes every manifest component that is missing or does not match from this assembly's
        /// bundle into the runtime folder. Each file is checked against the manifest before it
        /// replaces the installed one.
        /// </summary>
        internal static bool TryBootstrapCompleteRuntime(out string error)
        {
            error = null;
            lock (Sync)
            {
                try
                {
                    Assembly asm = typeof(SaInstalledRuntimeLocator).Assembly;
                    foreach (KeyValuePair<string, string> item in Manifest)
                    {
                        string full = ToFullPath(item.Key);
                        if (File.Exists(full) && string.Equals(RotateWaypointsPlugin1.SaPluginUpdateCoordinator.ComputeFileSha256(full), item.Value, StringComparison.Ordinal))
                            continue;

                        string temp = full + ".tmp." + Guid.NewGuid().ToString("N");
                        try
                        {
                            using (Stream resource = asm.GetManifestResourceStream(BootstrapResourcePrefix + item.Key.Replace('\\', '.')))
                            {
                                if (resource == null)
                                {
                                    error = "插件缺少内置运行组件：" + item.Key;
                                    return false;
                                }
                                Directory.CreateDirectory(Path.GetDirectoryName(full));
                                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                                    resource.CopyTo(output);
                            }
                            if (!string.Equals(RotateWaypointsPlugin1.SaPluginUpdateCoordinator.ComputeFileSha256(temp), item.Value, StringComparison.Ordinal))
                            {
                                error = "插件内置运行组件与清单 SHA-256 不一致：" + item.Key;
                                return false;
                            }
                            if (File.Exists(full)) File.Delete(full);
                            File.Move(temp, full);
                        }
                        finally
                        {
                            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    error = "无法部署插件运行组件：" + ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Once per process, removes the executables that earlier versions extracted beside the
        /// device probe results (%LOCALAPPDATA%\Quantum\RalriTro\DeviceProbe); the results folder
        /// itself is left alone.
        /// </summary>
        internal static void CleanupLegacyExecutableCachesOnce()
        {
            if (Interlocked.Exchange(ref _legacyCleanupDone, 1) != 0) return;
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Quantum", "RalriTro", "DeviceProbe");
            if (!Directory.Exists(dir)) return;
            foreach (string pattern in new[] { "*.exe", "*.dll" })
            {
                foreach (string file in Directory.GetFiles(dir, pattern))
                {
                    try { File.Delete(file); } catch { }
                }
            }
        }

        /// <summary>
        /// Lines are "relative path|sha256", as the update coordinator reads them.
        /// </summary>
        private static Dictionary<string, string> Manifest
        {
            get
            {
                lock (Sync)
                {
                    if (_manifest != null) return _manifest;
                    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    using (Stream stream = typeof(SaInstalledRuntimeLocator).Assembly.GetManifestResourceStream(ManifestResourceName))
                    {
                        if (stream == null) throw new InvalidDataException("插件缺少内置运行组件清单。");
                        using (var reader = new StreamReader(stream, new UTF8Encoding(false), true))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                line = line.Trim();
                                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                                int separator = line.IndexOf('|');
                                string key = separator > 0 ? Normalize(line.Substring(0, separator)) : null;
                                if (key == null) throw new InvalidDataException("运行组件清单格式无效。");
                                map[key] = line.Substring(separator + 1).Trim().ToLowerInvariant();
                            }
                        }
                    }
                    _manifest = map;
                    return map;
                }
            }
        }

        private static string Normalize(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return null;
            string candidate = relativePath.Trim().Replace('/', '\\').TrimStart('\\');
            if (candidate.Length == 0 || Path.IsPathRooted(candidate)
                || candidate.IndexOf("..", StringComparison.Ordinal) >= 0 || candidate.IndexOf(':') >= 0)
                return null;
            return candidate;
        }

        private static string ToFullPath(string key)
        {
            return Path.GetFullPath(Path.Combine(RuntimeDirectory, key.Replace('\\', Path.DirectorySeparatorChar)));
        }
    }
}
