/*
 * Runs this plugin's self-update and later collects its results. BeginUpdate checks the installer
 * address and hash and works out the Mission Planner folder from where this assembly sits. It then
 * creates a uniquely named job folder under the update root and, from the progress form's Shown
 * event, downloads and verifies the installer on a background task, launches it elevated with a
 * result-file path, and asks the application to exit. ConsumePendingResultReceipts later finds
 * update-result XML files under the same root, reports each through SaCommercialBindingClient, and
 * removes the job's files and empty folders. The remaining helpers hash, download, stage embedded
 * runtime files, write an XML job description and quote command-line arguments, all built on the
 * shared root and state-file paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MissionPlanner;
using MissionPlanner.Plugin;
using MissionPlanner.Utilities;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using MissionPlanner.Maps;


namespace RotateWaypointsPlugin1
{
    internal static class SaPluginUpdateCoordinator
    {
        /// <summary>
        /// Folder created under LocalApplicationData, or the temp path if that is blank, that holds
        /// every job-&lt;nonce&gt; folder; receipts are searched recursively beneath it.
        /// </summary>
        private const string UpdateRootFolder = "RWPG-PluginUpdater";
        /// <summary>
        /// Size cap on a downloaded installer or DLL: 64 × 1024 × 1024 = 67,108,864 bytes. It is
        /// checked against Content-Length and again against the running byte total.
        /// </summary>
        private const long DefaultMaxPluginBytes = 64L * 1024L * 1024L;
        /// <summary>
        /// Size cap on each embedded runtime resource: 32 × 1024 × 1024 = 33,554,432 bytes, applied
        /// to the resource length and to the copied total.
        /// </summary>
        private const long DefaultMaxEmbeddedRuntimeBytes = 32L * 1024L * 1024L;
        /// <summary>
        /// 0 until receipts have been consumed once in this process, then 1; only changed through
        /// Interlocked.Exchange.
        /// </summary>
        private static int _resultReceiptConsumed;

        internal static void ConsumePendingResultReceipts(string currentVersion)
        {
            // The first caller swaps 0 for 1 and sees 0, so it proceeds; every later or concurrent
            // caller sees 1 and returns. The flag is never reset, so a second call in the same
            // process does nothing even if the first found no files.
            if (Interlocked.Exchange(ref _resultReceiptConsumed, 1) != 0)
            {
                return;
            }

            try
            {
                string updateRoot = GetUpdateRootDirectory();
                if (!Directory.Exists(updateRoot))
                {
                    return;
                }

                // AllDirectories is needed because each result file sits inside its own
                // job-<nonce> folder, not in the root itself.
                string[] files = Directory.GetFiles(updateRoot, "update-result-*.xml", SearchOption.AllDirectories);
                // Job folder names start with a UTC timestamp down to milliseconds, so ordinal
                // path order processes older jobs first.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < files.Length; i++)
                {
                    string file = files[i];
                    // Each file has its own try so one unreadable file does not stop the rest; a
                    // file that fails to load is not deleted and is tried again on a later run.
                    try
                    {
                        // With the resolver set to null, no external entities or DTDs are fetched
                        // while loading a file from disk.
                        var document = new System.Xml.XmlDocument { XmlResolver = null };
                        document.Load(file);
                        var root = document.DocumentElement;
                        // The root must be named exactly UpdateResult (case-sensitive). Otherwise
                        // the loop continues before the delete steps, so the file stays where it
                        // is.
                        if (root == null || !string.Equals(root.Name, "UpdateResult", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // Only the value true, in any letter case, counts as success; a missing or
                        // other value is reported as a failure.
                        bool success = string.Equals(root.GetAttribute("success"), "true", StringComparison.OrdinalIgnoreCase);
                        string code = root.GetAttribute("code");
                        string fromVersion = root.GetAttribute("fromVersion");
                        string toVersion = root.GetAttribute("toVersion");
                        string message = root.GetAttribute("message");
                        try
                        {
                            // On success the message goes in the fifth argument and the sixth is
                            // null; on failure the code goes fifth and the message sixth. A blank
                            // fromVersion falls back to the running version, and toVersion fills
                            // both the third and fourth arguments.
                            SaCommercialBindingClient.ReportUpdateReceipt(
                                success ? "plugin_update_completed" : "plugin_update_failed",
                                string.IsNullOrWhiteSpace(fromVersion) ? currentVersion : fromVersion,
                                toVersion,
                                toVersion,
                                success ? message : code,
                                success ? null : message);
                        }
                        catch
                        {
                        }

                        // The receipt is deleted whether or not the report above succeeded,
                        // because reporting errors are swallowed. The other names removed here
                        // match files BeginUpdate or the job writer place in a job folder.
                        string receiptDirectory = Path.GetDirectoryName(file);
                        TryDeleteFile(file);
                        if (!string.IsNullOrWhiteSpace(receiptDirectory))
                        {
                            TryDeleteFile(Path.Combine(receiptDirectory, "RotateWaypointsPlugin1.dll.download"));
                            TryDeleteFile(Path.Combine(receiptDirectory, "RotateWaypointsPluginInstaller.next.exe"));
                            TryDeleteFile(Path.Combine(receiptDirectory, "RWPG.UpdateHost.next.exe"));
                            TryDeleteFile(Path.Combine(receiptDirectory, "update-job.xml"));
                            TryDeleteFile(Path.Combine(receiptDirectory, "update-ready.flag"));
                        }
                        // Removes the now-empty job folder and any empty parents, stopping at the
                        // update root, which is kept.
                        TryDeleteEmptyParents(receiptDirectory, updateRoot);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts an update. Bad arguments or a missing MissionPlanner.exe throw synchronously on
        /// the calling thread. Once the progress form is shown, every later failure is reported
        /// through the form and a prepare-failed receipt instead.
        /// </summary>
        internal static void BeginUpdate(
            string installerUrl,
            string expectedInstallerSha256,
            string manifestSignerThumbprint,
            Form owner,
            string fromVersion,
            string toVersion)
        {
            // Called off the UI thread with a live owner, the whole call is reposted to the
            // owner's thread and returns at once. Any validation exception is then raised on the
            // UI thread, not to this caller.
            if (owner != null && !owner.IsDisposed && owner.IsHandleCreated && owner.InvokeRequired)
            {
                owner.BeginInvoke((Action)(() => BeginUpdate(
                    installerUrl,
                    expectedInstallerSha256,
                    manifestSignerThumbprint,
                    owner,
                    fromVersion,
                    toVersion)));
                return;
            }

            if (string.IsNullOrWhiteSpace(installerUrl))
            {
                throw new ArgumentException("完整安装器下载地址为空。", "installerUrl");
            }
            // IsSha256 accepts exactly 64 hex digits in either case once surrounding whitespace is
            // trimmed.
            if (!IsSha256(expectedInstallerSha256))
            {
                throw new ArgumentException("完整安装器 SHA-256 无效。", "expectedInstallerSha256");
            }

            Uri downloadUri;
            // Only absolute http or https addresses pass. downloadUri is later the origin whose
            // host and port a redirected download must keep.
            if (!Uri.TryCreate(installerUrl, UriKind.Absolute, out downloadUri)
                || (downloadUri.Scheme != Uri.UriSchemeHttp && downloadUri.Scheme != Uri.UriSchemeHttps))
            {
                throw new InvalidOperationException("完整安装器下载地址无效。");
            }

            // The plugin DLL is expected one level below the Mission Planner folder. For example,
            // X\plugins\RotateWaypointsPlugin1.dll gives pluginsDirectory X\plugins,
            // missionPlannerDirectory X, and X\MissionPlanner.exe must exist.
            string assemblyPath = typeof(SaPluginUpdateCoordinator).Assembly.Location;
            string pluginsDirectory = Path.GetDirectoryName(assemblyPath) ?? string.Empty;
            // Trailing separators are trimmed first so GetDirectoryName climbs one level rather
            // than returning the same folder.
            string missionPlannerDirectory = string.IsNullOrWhiteSpace(pluginsDirectory)
                ? string.Empty
                : Path.GetDirectoryName(pluginsDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            string missionPlannerExe = string.IsNullOrWhiteSpace(missionPlannerDirectory)
                ? string.Empty
                : Path.Combine(missionPlannerDirectory, "MissionPlanner.exe");
            if (string.IsNullOrWhiteSpace(missionPlannerDirectory) || !File.Exists(missionPlannerExe))
            {
                throw new InvalidOperationException("无法确定当前 Mission Planner 安装目录。");
            }

            string localSignerThumbprint = SaInstallerSignatureVerifier.NormalizeThumbprint(
                ""
                );
            string serverSignerThumbprint = SaInstallerSignatureVerifier.NormalizeThumbprint(manifestSignerThumbprint);
            // The update is refused only when both the pinned and the server thumbprints are
            // non-blank and differ, compared ignoring case.
            if (!string.IsNullOrWhiteSpace(localSignerThumbprint)
                && !string.IsNullOrWhiteSpace(serverSignerThumbprint)
                && !string.Equals(localSignerThumbprint, serverSignerThumbprint, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("服务器更新清单中的签名证书与客户端固定的官方发布证书不一致，已拒绝更新。");
            }
            // 本地固定指纹为空时使用服务器清单返回的签名者指纹。
            string expectedSigner = !string.IsNullOrWhiteSpace(localSignerThumbprint)
                ? localSignerThumbprint
                : serverSignerThumbprint;
            string root = GetUpdateRootDirectory();
            // Creates the update root if missing; ConsumePendingResultReceipts searches this same
            // directory.
            Directory.CreateDirectory(root);

            // UTC timestamp to the millisecond plus a GUID in N format: unique, and sortable by
            // time. It names both the job folder and the result file.
            string nonce = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N");
            string jobDirectory = Path.Combine(root, "job-" + nonce);
            Directory.CreateDirectory(jobDirectory);

            // Same file name that ConsumePendingResultReceipts deletes from a job folder.
            string stagedInstaller = Path.Combine(jobDirectory, "RotateWaypointsPluginInstaller.next.exe");
            // Passed to the installer as --result-file. Its name matches the update-result-*.xml
            // pattern the receipt scan looks for.
            string resultFile = Path.Combine(jobDirectory, "update-result-" + nonce + ".xml");
            // Both state files go under LocalApplicationData\MissionPlanner\PluginUpdate when
            // possible, named after the DLL file name plus the suffix.
            string safeVersionFile = GetSafeStateFilePath(assemblyPath, ".ver");
            string safePackageShaFile = GetSafeStateFilePath(assemblyPath, ".installer.sha256");
            // Passed as --wait-pid and --wait-start-ticks. Together the pid and the UTC start time
            // identify this process instance; if StartTime cannot be read, 0 is sent.
            int parentPid = Process.GetCurrentProcess().Id;
            long parentStartTicks = 0;
            try { parentStartTicks = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks; } catch { }

            // Work starts only once the form is shown, and Task.Run keeps the download and hashing
            // off the UI thread.
            var progress = new PluginUpdateDownloadProgressForm();
            progress.Shown += delegate
            {
                Task.Run(
                    delegate
                    {
                        try
                        {
                            progress.Report(4, "正在准备完整安装器更新…");
                            // Throws after three failed attempts. The fixed percentages 4, 78, 88
                            // and 96 mark stages, and download progress is reported in between.
                            DownloadInstaller(installerUrl, downloadUri, stagedInstaller, expectedInstallerSha256, progress);

                            string signerThumbprint = string.Empty;
                            // The Authenticode check runs only when a signer thumbprint is known;
                            // otherwise only the SHA-256 and PE checks in DownloadInstaller have
                            // been applied.
                            if (!string.IsNullOrWhiteSpace(expectedSigner))
                            {
                                progress.Report(78, "SHA-256 校验通过，正在验证官方数字签名…");
                                string signatureError;
                                // On failure the verifier's own message is used, or a generic one
                                // if it gives null; the exception lands in the catch below.
                                if (!SaInstallerSignatureVerifier.TryVerify(stagedInstaller, expectedSigner, out signerThumbprint, out signatureError))
                                {
                                    throw new InvalidDataException(signatureError ?? "完整安装器数字签名验证失败。");
                                }
                            }
                            else
                            {
                                progress.Report(78, "服务器 RSA-PSS 更新清单与安装器 SHA-256 已校验；当前未配置 Authenticode 发布证书指纹。");
                            }

                            // Path and version values go through QuoteWindowsArgument so spaces or
                            // quotes survive parsing; the pid and ticks are plain
                            // invariant-culture digits.
                            string arguments =
                                "--auto-update" +
                                " --mp-dir " + QuoteWindowsArgument(missionPlannerDirectory) +
                                " --from-version " + QuoteWindowsArgument(fromVersion ?? string.Empty) +
                                " --to-version " + QuoteWindowsArgument(toVersion ?? string.Empty) +
                                " --wait-pid " + parentPid.ToString(CultureInfo.InvariantCulture) +
                                " --wait-start-ticks " + parentStartTicks.ToString(CultureInfo.InvariantCulture) +
                                " --package-sha256 " + QuoteWindowsArgument(expectedInstallerSha256) +
                                " --safe-version-file " + QuoteWindowsArgument(safeVersionFile) +
                                " --safe-package-sha-file " + QuoteWindowsArgument(safePackageShaFile) +
                                " --result-file " + QuoteWindowsArgument(resultFile);

                            progress.Report(88, "完整安装器校验通过，正在启动自动更新…");
                            // Verb runas only takes effect with UseShellExecute set to true, and
                            // it asks Windows for administrator rights. The working directory is
                            // the job folder.
                            var installerStart = new ProcessStartInfo
                            {
                                FileName = stagedInstaller,
                                Arguments = arguments,
                                WorkingDirectory = jobDirectory,
                                UseShellExecute = true,
                                Verb = "runas",
                                WindowStyle = ProcessWindowStyle.Normal
                            };

                            Process installer;
                            try
                            {
                                installer = Process.Start(installerStart);
                            }
                            catch (Win32Exception ex)
                            {
                                // The code treats native error 1223 as the elevation prompt being
                                // declined and says Mission Planner will stay open. Any other
                                // Win32 error is rethrown; both reach the catch below.
                                if (ex.NativeErrorCode == 1223)
                                {
                                    throw new InvalidOperationException("已取消 Windows 管理员权限确认，Mission Planner 不会退出。", ex);
                                }
                                throw;
                            }
                            // Process.Start can return null with shell execute, so that case is
                            // turned into an error instead of a null dereference.
                            if (installer == null)
                            {
                                throw new InvalidOperationException("无法启动官方完整安装器。");
                            }

                            // The handoff receipt is best effort; a reporting failure does not
                            // stop the exit below.
                            try
                            {
                                SaCommercialBindingClient.ReportUpdateReceipt(
                                    "plugin_update_handoff",
                                    fromVersion,
                                    toVersion,
                                    toVersion,
                                    "installer downloaded; sha256 verified" + (string.IsNullOrWhiteSpace(expectedSigner)
                                        ? "; detached manifest signature verified; authenticode not configured"
                                        : "; authenticode verified; signer=" + signerThumbprint));
                            }
                            catch
                            {
                            }

                            progress.Report(96, "安装器已启动，正在关闭 Mission Planner 并完成完整更新…");
                            // Exit is requested only after the installer process has started. This
                            // code never waits for the installer to finish.
                            RequestApplicationExit(owner);
                        }
                        catch (Exception ex)
                        {
                            // Reports the failure best effort, then removes only the staged
                            // installer; the job folder itself is left in place.
                            try
                            {
                                SaCommercialBindingClient.ReportUpdateReceipt(
                                    "plugin_update_prepare_failed",
                                    fromVersion,
                                    toVersion,
                                    toVersion,
                                    "PREPARE_FAILED",
                                    ex.Message);
                            }
                            catch
                            {
                            }
                            TryDeleteFile(stagedInstaller);
                            progress.FailAndClose("更新没有开始：" + ex.Message);
                        }
                    });
            };

            // The form is owned by the caller's window only if that window still exists; otherwise
            // it is shown without an owner.
            if (owner != null && !owner.IsDisposed)
            {
                progress.Show(owner);
            }
            else
            {
                progress.Show();
            }
        }
        /// <summary>
        /// Checks a downloaded plugin DLL without running it. It reads the embedded manifest of
        /// path|sha256 lines, requires six runtime entries, hashes every listed embedded resource
        /// against its entry, copies the update host to stagedUpdateHostPath, and requires the
        /// version-selector resource to be present. On false, reason explains the failure and the
        /// staged host is removed wherever the code deletes it.
        /// </summary>
        private static bool TryValidateAndStageDownloadedRuntimeBundle(
            string pluginDllPath,
            string stagedUpdateHostPath,
            out string stagedUpdateHostSha256,
            out string reason)
        {
            stagedUpdateHostSha256 = null;
            reason = null;
            // Clears any earlier staged host first, so a stale file cannot satisfy the File.Exists
            // check near the end.
            TryDeleteFile(stagedUpdateHostPath);

            try
            {
                if (string.IsNullOrWhiteSpace(pluginDllPath) || !File.Exists(pluginDllPath))
                {
                    reason = "更新 DLL 不存在，无法验证内置运行组件。";
                    return false;
                }

                // Loading from bytes in the reflection-only context reads metadata and resources
                // without executing the assembly's code.
                Assembly asm = Assembly.ReflectionOnlyLoad(File.ReadAllBytes(pluginDllPath));
                AssemblyName name = asm.GetName();
                // The simple name must match RotateWaypointsPlugin1 exactly, case-sensitive.
                if (name == null || !string.Equals(name.Name, "RotateWaypointsPlugin1", StringComparison.Ordinal))
                {
                    reason = "下载文件不是 RWPG 官方插件程序集。";
                    return false;
                }

                var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (Stream manifestStream = asm.GetManifestResourceStream("RWPG.RuntimeManifest.txt"))
                {
                    if (manifestStream == null)
                    {
                        reason = "更新 DLL 缺少内置运行组件清单。";
                        return false;
                    }

                    string line;
                    // UTF-8 without a required BOM; detectEncoding is true, so a BOM present in
                    // the resource is still honoured.
                    using (var reader = new StreamReader(manifestStream, new UTF8Encoding(false), true))
                    {
                        while ((line = reader.ReadLine()) != null)
                        {
                            line = line.Trim();
                            // Blank lines and lines starting with # are skipped.
                            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                            {
                                continue;
                            }

                            int separator = line.IndexOf('|');
                            // The | needs at least one character on each side, so |abc and abc|
                            // are rejected. A valid example is Common/RWPG.UpdateHost.exe|<64
                            // hex>, which keys as Common\RWPG.UpdateHost.exe.
                            if (separator <= 0 || separator >= line.Length - 1)
                            {
                                reason = "更新 DLL 的运行组件清单格式无效。";
                                return false;
                            }

                            string relativeRaw = line.Substring(0, separator);
                            string normalized;
                            if (!TryNormalizeRuntimeRelativePath(relativeRaw, out normalized))
                            {
                                reason = "更新 DLL 的运行组件清单包含无效路径。";
                                return false;
                            }
                            // Hashes are lowercased. Paths are compared ignoring case, so two
                            // lines that normalize to the same path count as duplicates.
                            string shaRaw = line.Substring(separator + 1).Trim().ToLowerInvariant();
                            if (!IsSha256(shaRaw) || expected.ContainsKey(normalized))
                            {
                                reason = "更新 DLL 的运行组件清单包含无效或重复 SHA-256 项。";
                                return false;
                            }
                            expected.Add(normalized, shaRaw);
                        }
                    }
                }

                // Every one of these must be listed. Extra manifest entries are allowed, and they
                // are hashed and checked too.
                string[] required = {
                    @"Common\SaDeviceKeyWorker.exe",
                    @"Common\RWPG.UpdateHost.exe",
                    @"x64\SaDeviceProbeWorker.exe",
                    @"x86\SaDeviceProbeWorker.exe",
                    @"x64\QuantumZentaTia.Native.dll",
                    @"x86\QuantumZentaTia.Native.dll"
                };
                for (int i = 0; i < required.Length; i++)
                {
                    if (!expected.ContainsKey(required[i]))
                    {
                        reason = "更新 DLL 的运行组件清单不完整：" + required[i];
                        return false;
                    }
                }

                foreach (KeyValuePair<string, string> item in expected)
                {
                    // A manifest path maps to a resource name by replacing separators with dots.
                    // For example, x64\SaDeviceProbeWorker.exe becomes
                    // RWPG.Bootstrap.x64.SaDeviceProbeWorker.exe.
                    string resourceName = "RWPG.Bootstrap." + item.Key.Replace('\\', '.').Replace('/', '.');
                    // Only the update host entry is copied to disk; every other resource is just
                    // hashed.
                    bool stageUpdateHost = string.Equals(item.Key, @"Common\RWPG.UpdateHost.exe", StringComparison.OrdinalIgnoreCase);
                    string actualSha;
                    if (!TryHashEmbeddedResource(asm, resourceName, stageUpdateHost ? stagedUpdateHostPath : null, out actualSha, out reason))
                    {
                        return false;
                    }

                    // On a mismatch the staged host is deleted, because an earlier loop pass may
                    // already have copied it.
                    if (!SameSha256(actualSha, item.Value))
                    {
                        reason = "更新 DLL 内置运行组件与清单 SHA-256 不一致：" + item.Key;
                        TryDeleteFile(stagedUpdateHostPath);
                        return false;
                    }

                    if (stageUpdateHost)
                    {
                        stagedUpdateHostSha256 = actualSha;
                    }
                }

                // The host must have been both listed and staged, must exist on disk, and must
                // start with the MZ bytes.
                if (string.IsNullOrWhiteSpace(stagedUpdateHostSha256)
                    || !File.Exists(stagedUpdateHostPath)
                    || !LooksLikePortableExecutable(stagedUpdateHostPath))
                {
                    reason = "更新 DLL 内置 RWPG.UpdateHost.exe 无效。";
                    TryDeleteFile(stagedUpdateHostPath);
                    return false;
                }

                string selectorSha;
                // The version selector is not in the manifest. It is hashed only to prove it
                // exists and is within the size range, and its hash is not compared with anything.
                if (!TryHashEmbeddedResource(asm, "RWPG.Bootstrap.RWPG.MPVersionSelector.exe", null, out selectorSha, out reason))
                {
                    return false;
                }
                if (string.IsNullOrWhiteSpace(selectorSha))
                {
                    reason = "更新 DLL 缺少内置版本指定器。";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                TryDeleteFile(stagedUpdateHostPath);
                reason = "无法验证更新 DLL 自带运行组件：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Hashes one embedded resource. When copyToPath is given, it copies the resource to a
        /// temporary file, re-hashes the copy, and moves it onto copyToPath only if the two hashes
        /// match.
        /// </summary>
        private static bool TryHashEmbeddedResource(Assembly asm, string resourceName, string copyToPath, out string sha256, out string reason)
        {
            sha256 = null;
            reason = null;
            string tempPath = null;
            try
            {
                using (Stream resource = asm.GetManifestResourceStream(resourceName))
                {
                    if (resource == null)
                    {
                        reason = "更新 DLL 缺少内置资源：" + resourceName;
                        return false;
                    }
                    // The length must be 1 to 32 MiB; an empty or oversized resource is refused
                    // before any hashing.
                    if (resource.Length <= 0 || resource.Length > DefaultMaxEmbeddedRuntimeBytes)
                    {
                        reason = "更新 DLL 内置资源长度无效：" + resourceName;
                        return false;
                    }
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        // BytesToHex gives 64 lowercase hex characters for a SHA-256 digest.
                        sha256 = BytesToHex(sha.ComputeHash(resource));
                    }
                }

                if (!IsSha256(sha256))
                {
                    reason = "更新 DLL 内置资源 SHA-256 计算失败：" + resourceName;
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(copyToPath))
                {
                    string dir = Path.GetDirectoryName(copyToPath);
                    if (string.IsNullOrWhiteSpace(dir))
                    {
                        reason = "更新主机暂存目录无效。";
                        return false;
                    }
                    Directory.CreateDirectory(dir);
                    // A GUID suffix keeps the temporary name unique, and FileMode.CreateNew fails
                    // instead of overwriting if it somehow exists.
                    tempPath = copyToPath + ".tmp-" + Guid.NewGuid().ToString("N");
                    // The resource is opened again because the first stream was read to its end by
                    // the hash.
                    using (Stream resource = asm.GetManifestResourceStream(resourceName))
                    {
                        if (resource == null)
                        {
                            reason = "更新 DLL 内置资源在暂存时不可用：" + resourceName;
                            return false;
                        }
                        using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
                        {
                            byte[] buffer = new byte[64 * 1024];
                            long total = 0;
                            int read;
                            while ((read = resource.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                total += read;
                                // A second size check on the bytes actually copied, independent of
                                // the reported length.
                                if (total > DefaultMaxEmbeddedRuntimeBytes)
                                {
                                    throw new InvalidDataException("内置资源超过大小限制。");
                                }
                                output.Write(buffer, 0, read);
                            }
                            // Flush(true) pushes the data to disk before the copy is re-hashed.
                            output.Flush(true);
                        }
                    }

                    // Re-hashing the written copy confirms that the bytes moved into place are the
                    // ones hashed above.
                    string stagedSha = ComputeFileSha256(tempPath);
                    if (!SameSha256(stagedSha, sha256))
                    {
                        reason = "更新主机暂存后的 SHA-256 不一致。";
                        return false;
                    }
                    // File.Move does not overwrite here, so an existing target is deleted first.
                    if (File.Exists(copyToPath))
                    {
                        File.Delete(copyToPath);
                    }
                    File.Move(tempPath, copyToPath);
                    // Clearing tempPath stops the finally block from deleting the file that was
                    // just moved into place.
                    tempPath = null;
                }

                return true;
            }
            catch (Exception ex)
            {
                reason = "读取更新 DLL 内置资源失败：" + resourceName + "；" + ex.Message;
                return false;
            }
            finally
            {
                // Removes the temporary file on every failure path; errors during this cleanup are
                // ignored.
                try
                {
                    if (!string.IsNullOrWhiteSpace(tempPath) && File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Turns a manifest path into the backslash form used as a key. For example, " /x64/a.dll "
        /// becomes x64\a.dll. Rooted paths, any ':' and any '..' are rejected, including names such
        /// as a..b.
        /// </summary>
        private static bool TryNormalizeRuntimeRelativePath(string value, out string normalized)
        {
            normalized = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string candidate = value.Trim().Replace('/', '\\').TrimStart('\\');
            if (Path.IsPathRooted(candidate) || candidate.IndexOf("..", StringComparison.Ordinal) >= 0 || candidate.IndexOf(':') >= 0)
            {
                return false;
            }
            // A value made only of slashes becomes empty after TrimStart and is rejected.
            if (candidate.Length == 0)
            {
                return false;
            }
            normalized = candidate;
            return true;
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so {0x0A, 0xFF} gives 0aff; null or empty input gives
        /// an empty string.
        /// </summary>
        private static string BytesToHex(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return string.Empty;
            }
            var sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Up to three attempts. Each one deletes the destination, downloads, compares the SHA-256
        /// and checks for MZ. Any exception, including a hash mismatch, triggers a retry; after the
        /// third failure an IOException wraps the last error.
        /// </summary>
        private static void DownloadInstaller(string installerUrl, Uri expectedOrigin, string destination, string expectedSha256, PluginUpdateDownloadProgressForm progress)
        {
            Exception lastError = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    TryDeleteFile(destination);
                    DownloadInstallerOnce(installerUrl, expectedOrigin, destination, progress);
                    string actual = ComputeFileSha256(destination);
                    if (!SameSha256(actual, expectedSha256))
                    {
                        throw new InvalidDataException("完整安装器 SHA-256 校验失败。服务器=" + expectedSha256 + "，本地=" + actual);
                    }
                    if (!LooksLikePortableExecutable(destination))
                    {
                        throw new InvalidDataException("下载文件不是有效的 Windows EXE/PE 文件。");
                    }
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    TryDeleteFile(destination);
                    if (attempt < 3)
                    {
                        // The bar drops back to 8 with (2/3) and then (3/3). The waits are 800 ms
                        // and then 1600 ms.
                        progress.Report(8, "下载安装器遇到问题，正在重试（" + (attempt + 1).ToString(CultureInfo.InvariantCulture) + "/3）…");
                        Thread.Sleep(attempt * 800);
                    }
                }
            }

            throw new IOException("下载完整安装器失败。", lastError);
        }

        private static void DownloadInstallerOnce(string installerUrl, Uri expectedOrigin, string destination, PluginUpdateDownloadProgressForm progress)
        {
            // Sets the process-wide protocol list to TLS 1.0, 1.1 and 1.2, which affects every
            // later request in the process; a failure to set it is ignored.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(installerUrl);
            request.Method = "GET";
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            // Up to three redirects are followed automatically; the final address is checked only
            // afterwards.
            request.MaximumAutomaticRedirections = 3;
            request.Proxy = WebRequest.DefaultWebProxy;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Uri finalUri = response.ResponseUri;
                if (finalUri == null || (finalUri.Scheme != Uri.UriSchemeHttp && finalUri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new InvalidDataException("完整安装器下载被重定向到无效地址。");
                }
                if (!string.Equals(finalUri.Host, expectedOrigin.Host, StringComparison.OrdinalIgnoreCase)
                    || finalUri.Port != expectedOrigin.Port)
                {
                    throw new InvalidDataException("完整安装器下载被重定向到未授权的主机或端口。");
                }
                // ContentLength is -1 when the server does not send it, which passes this check;
                // the running total below still enforces the cap.
                if (response.ContentLength > DefaultMaxPluginBytes)
                {
                    throw new InvalidDataException("完整安装器超过允许的大小限制。");
                }

                // FileMode.Create truncates any existing file. The retry loop has already deleted
                // it anyway.
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    if (input == null)
                    {
                        throw new IOException("服务器没有返回完整安装器数据。");
                    }

                    byte[] buffer = new byte[64 * 1024];
                    long total = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += read;
                        if (total > DefaultMaxPluginBytes)
                        {
                            throw new InvalidDataException("完整安装器超过允许的大小限制。");
                        }
                        output.Write(buffer, 0, read);
                        // The reported total may be -1 when the length is unknown; the form
                        // receives it unchanged.
                        progress.ReportDownload(total, response.ContentLength);
                    }
                    output.Flush(true);
                }
            }
        }

        /// <summary>
        /// The same three-attempt, hash-then-MZ loop as DownloadInstaller, applied to a plugin DLL
        /// through DownloadOnce.
        /// </summary>
        private static void DownloadPluginDll(string pluginDllUrl, Uri expectedOrigin, string destination, string expectedSha256, PluginUpdateDownloadProgressForm progress)
        {
            Exception lastError = null;

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    TryDeleteFile(destination);

                    DownloadOnce(pluginDllUrl, expectedOrigin, destination, progress);

                    string actual = ComputeFileSha256(destination);
                    if (!SameSha256(actual, expectedSha256))
                    {
                        throw new InvalidDataException(
                            "更新 DLL SHA-256 校验失败。服务器=" + expectedSha256 +
                            "，本地=" + actual);
                    }

                    if (!LooksLikePortableExecutable(destination))
                    {
                        throw new InvalidDataException("下载文件不是有效的 Windows DLL/PE 文件。");
                    }

                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    TryDeleteFile(destination);

                    if (attempt < 3)
                    {
                        progress.Report(8, "下载遇到问题，正在重试（" + (attempt + 1).ToString(CultureInfo.InvariantCulture) + "/3）…");
                        Thread.Sleep(attempt * 800);
                    }
                }
            }

            throw new IOException("下载更新 DLL 失败。", lastError);
        }

        /// <summary>
        /// Identical in flow to DownloadInstallerOnce, but with 15-second rather than 30-second
        /// connect and read timeouts.
        /// </summary>
        private static void DownloadOnce(string pluginDllUrl, Uri expectedOrigin, string destination, PluginUpdateDownloadProgressForm progress)
        {
            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
            }
            catch
            {
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(pluginDllUrl);
            request.Method = "GET";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;

            request.MaximumAutomaticRedirections = 3;

            request.Proxy = WebRequest.DefaultWebProxy;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // 拒绝重定向到非 HTTP(S) 地址或其他主机/端口。
                Uri finalUri = response.ResponseUri;
                if (finalUri == null ||
                    (finalUri.Scheme != Uri.UriSchemeHttp &&
                     finalUri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new InvalidDataException("更新 DLL 下载被重定向到无效地址。");
                }

                if (!string.Equals(finalUri.Host, expectedOrigin.Host, StringComparison.OrdinalIgnoreCase) ||
                    finalUri.Port != expectedOrigin.Port)
                {
                    throw new InvalidDataException("更新 DLL 下载被重定向到未授权的主机或端口。");
                }

                // An unknown length (-1) passes here; the running total below applies the same 64
                // MiB cap.
                if (response.ContentLength > DefaultMaxPluginBytes)
                {
                    throw new InvalidDataException("更新 DLL 超过允许的大小限制。");
                }

                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    if (input == null)
                    {
                        throw new IOException("服务器没有返回 DLL 数据。");
                    }

                    byte[] buffer = new byte[64 * 1024];
                    long total = 0;
                    int read;

                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += read;

                        if (total > DefaultMaxPluginBytes)
                        {
                            throw new InvalidDataException("更新 DLL 超过允许的大小限制。");
                        }

                        output.Write(buffer, 0, read);
                        progress.ReportDownload(total, response.ContentLength);
                    }

                    output.Flush(true);
                }
            }
        }

        /// <summary>
        /// Writes the UpdateJob XML to a temporary file, then moves it onto path, so a reader sees
        /// either no file or a complete one, never a half-written file.
        /// </summary>
        private static void WriteUpdateJob(
            string path,
            int parentPid,
            long parentStartTicks,
            string stagedDll,
            string expectedSha256,
            string expectedSignerThumbprint,
            string targetDll,
            string hostExe,
            string hostWorkingDirectory,
            string safeVersionFile,
            string safePackageShaFile,
            string readyFile,
            string resultFile,
            string logFile,
            string fromVersion,
            string toVersion)
        {
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");

            var settings = new System.Xml.XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                NewLineChars = "\r\n"
            };

            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(temp, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("UpdateJob");
                // The payload kind is always PluginDll for jobs written here.
                WriteElement(writer, "PayloadKind", "PluginDll");
                WriteElement(writer, "ParentPid", parentPid.ToString(CultureInfo.InvariantCulture));
                WriteElement(writer, "ParentStartUtcTicks", parentStartTicks.ToString(CultureInfo.InvariantCulture));
                WriteElement(writer, "StagedDll", stagedDll);
                WriteElement(writer, "ExpectedSha256", expectedSha256);
                WriteElement(writer, "ExpectedSignerThumbprint", expectedSignerThumbprint ?? string.Empty);
                WriteElement(writer, "TargetDll", targetDll);
                WriteElement(writer, "HostExe", hostExe);
                WriteElement(writer, "HostWorkingDirectory", hostWorkingDirectory);
                WriteElement(writer, "SafeVersionFile", safeVersionFile);
                WriteElement(writer, "SafePackageShaFile", safePackageShaFile);
                WriteElement(writer, "ReadyFile", readyFile);
                WriteElement(writer, "ResultFile", resultFile);
                WriteElement(writer, "LogFile", logFile);
                WriteElement(writer, "FromVersion", fromVersion ?? string.Empty);
                WriteElement(writer, "ToVersion", toVersion ?? string.Empty);

                writer.WriteStartElement("HostArguments");

                // Index 0 is the executable path, so recording starts at 1; the remaining
                // arguments are stored in order as Arg elements.
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 1; args != null && i < args.Length; i++)
                {
                    WriteElement(writer, "Arg", args[i] ?? string.Empty);
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }

            // File.Move does not replace an existing file, so the old job file is deleted first.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(temp, path);
        }

        /// <summary>
        /// A null value is written as an empty element, so each element is always present.
        /// </summary>
        private static void WriteElement(System.Xml.XmlWriter writer, string name, string value)
        {
            writer.WriteStartElement(name);
            writer.WriteString(value ?? string.Empty);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Polls every 100 ms for the ready file. It returns true as soon as the file appears,
        /// false early if the host process has exited, and after the timeout it reports whether the
        /// file exists. Errors from reading HasExited are ignored and polling continues.
        /// </summary>
        private static bool WaitForUpdateHostReady(Process host, string readyFile, TimeSpan timeout)
        {
            Stopwatch sw = Stopwatch.StartNew();

            while (sw.Elapsed < timeout)
            {
                if (File.Exists(readyFile))
                {
                    return true;
                }

                try
                {
                    if (host.HasExited)
                    {
                        return false;
                    }
                }
                catch
                {
                }

                Thread.Sleep(100);
            }

            return File.Exists(readyFile);
        }

        /// <summary>
        /// Posts Application.Exit to the owner's UI thread when the owner has a live handle,
        /// otherwise calls it directly. If BeginInvoke itself throws, it falls back to a direct
        /// call; errors from Exit are swallowed.
        /// </summary>
        private static void RequestApplicationExit(Form owner)
        {
            Action exitAction = delegate
            {
                try
                {
                    Application.Exit();
                }
                catch
                {
                }
            };

            try
            {
                if (owner != null && !owner.IsDisposed && owner.IsHandleCreated)
                {
                    owner.BeginInvoke(exitAction);
                }
                else
                {
                    exitAction();
                }
            }
            catch
            {
                exitAction();
            }
        }

        /// <summary>
        /// The same root is used for creating jobs and for scanning receipts, so both must resolve
        /// it this way.
        /// </summary>
        private static string GetUpdateRootDirectory()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
            {
                appData = Path.GetTempPath();
            }

            return Path.Combine(appData, UpdateRootFolder);
        }

        /// <summary>
        /// Returns the same path that BeginUpdate passes as --safe-package-sha-file.
        /// </summary>
        internal static string GetSafePackageSha256FilePath()
        {
            return GetSafeStateFilePath(typeof(SaPluginUpdateCoordinator).Assembly.Location, ".installer.sha256");
        }

        /// <summary>
        /// For example, plugin path X\plugins\RotateWaypointsPlugin1.dll with suffix .ver gives
        /// &lt;LocalAppData&gt;\MissionPlanner\PluginUpdate\RotateWaypointsPlugin1.dll.ver. If
        /// LocalApplicationData is blank or creating the folder fails, the file goes next to the
        /// DLL.
        /// </summary>
        private static string GetSafeStateFilePath(string pluginPath, string suffix)
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrWhiteSpace(appData))
                {
                    string safeDir = Path.Combine(appData, "MissionPlanner", "PluginUpdate");
                    Directory.CreateDirectory(safeDir);
                    return Path.Combine(safeDir, Path.GetFileName(pluginPath) + suffix);
                }
            }
            catch
            {
            }

            return pluginPath + suffix;
        }
        /// <summary>
        /// Returns 64 lowercase hex characters. It opens the file with read sharing and throws if
        /// the file cannot be opened.
        /// </summary>
        internal static string ComputeFileSha256(string file)
        {
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(hash.Length * 2);

                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// A blank value on either side never matches; otherwise both are trimmed and compared
        /// ignoring case, so upper- and lowercase hex are equal.
        /// </summary>
        private static bool SameSha256(string a, string b)
        {
            return !string.IsNullOrWhiteSpace(a)
                && !string.IsNullOrWhiteSpace(b)
                && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks only the first two bytes for M and Z. A file shorter than two bytes reads -1 and
        /// fails, and any I/O error returns false.
        /// </summary>
        private static bool LooksLikePortableExecutable(string path)
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return stream.ReadByte() == 'M' && stream.ReadByte() == 'Z';
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only for exactly 64 hex characters, in either case, after trimming surrounding
        /// whitespace.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length != 64)
            {
                return false;
            }

            string text = value.Trim();

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bool hex =
                    (c >= '0' && c <= '9') ||
                    (c >= 'a' && c <= 'f') ||
                    (c >= 'A' && c <= 'F');

                if (!hex)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Quotes a value so the standard Windows argument parser rebuilds it exactly. Empty gives
        /// "", and a value without whitespace or quotes is returned as is, backslashes included.
        /// For example, X\My Dir\ becomes "X\My Dir\\".
        /// </summary>
        private static string QuoteWindowsArgument(string value)
        {
            if (value == null || value.Length == 0)
            {
                return "\"\"";
            }

            bool needsQuotes = false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsWhiteSpace(c) || c == '"')
                {
                    needsQuotes = true;
                    break;
                }
            }

            if (!needsQuotes)
            {
                return value;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append('"');

            int slashCount = 0;

            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];

                // Backslashes are counted rather than written, because how many to emit depends on
                // what follows them.
                if (c == '\\')
                {
                    slashCount++;
                    continue;
                }

                if (c == '"')
                {
                    // Before a quote, n backslashes become 2n+1 followed by the quote. For
                    // example, a\"b gives a\\\"b inside the outer quotes.
                    sb.Append('\\', slashCount * 2 + 1);
                    sb.Append('"');
                    slashCount = 0;
                    continue;
                }

                // Backslashes not followed by a quote are literal and are written unchanged.
                if (slashCount > 0)
                {
                    sb.Append('\\', slashCount);
                    slashCount = 0;
                }

                sb.Append(c);
            }

            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            if (slashCount > 0)
            {
                sb.Append('\\', slashCount * 2);
            }

            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Deletes if present and ignores every error, so callers can use it freely on cleanup
        /// paths.
        /// </summary>
        private static void TryDeleteFile(string file)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(file) && File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks upward from directory, deleting each folder while it is empty. It stops at stopAt
        /// (compared ignoring case and a trailing separator, and never deleted itself), at the
        /// first non-empty folder, at the top of the path, or at the first error.
        /// </summary>
        private static void TryDeleteEmptyParents(string directory, string stopAt)
        {
            try
            {
                string current = directory;

                while (!string.IsNullOrWhiteSpace(current) &&
                       !string.Equals(current.TrimEnd(Path.DirectorySeparatorChar),
                                      stopAt.TrimEnd(Path.DirectorySeparatorChar),
                                      StringComparison.OrdinalIgnoreCase))
                {
                    if (Directory.GetFileSystemEntries(current).Length != 0)
                    {
                        break;
                    }

                    // Non-recursive delete, so a file appearing after the emptiness check makes
                    // this throw and ends the walk instead of removing content.
                    Directory.Delete(current, false);
                    current = Path.GetDirectoryName(current);
                }
            }
            catch
            {
            }
        }
    }


}
