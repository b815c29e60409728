/*
 * Runs a one-time background check for a newer plugin installer and hands an accepted update to
 * SaPluginUpdateCoordinator. CheckInBackground starts and pings SaCommercialBindingClient and
 * consumes pending receipts on every call, then lets only the first call start the network check.
 * CheckAndPrompt picks the manifest URL and downloads the manifest with a size cap. It verifies
 * the manifest's RSA-PSS envelope and that its outer fields match the signed payload, then
 * compares the installer hash and version against local state. If an update is warranted, it shows
 * a dialog on the UI thread. Each step reports through ReportUpdateReceipt and catches its own
 * exceptions, so a failure ends the check instead of reaching the host.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Stateless apart from _checkedOnce. Every method is static, and the work after the gate runs
    /// on a thread-pool task rather than the caller's thread.
    /// </summary>
    internal static class PluginUpdateChecker
    {
        /// <summary>
        /// Tried last, after the environment variable and the side file. It passes IsUsableHttpUrl
        /// only because it matches ProductionUpdateHost, ProductionUpdatePort and the /downloads/
        /// path prefix.
        /// </summary>
        private const string DefaultUpdateInfoUrl = "http://203.0.113.10:5001/downloads/installer/latest.json";
        /// <summary>
        /// Together with ProductionUpdatePort and a path starting with /downloads/, this is the
        /// only plain-HTTP target accepted without the local-only switch.
        /// </summary>
        private const string ProductionUpdateHost = "203.0.113.10";
        private const int ProductionUpdatePort = 5001;
        /// <summary>
        /// 262144 bytes. The cap is checked against Content-Length when the server sends one, and
        /// again while streaming, because Content-Length may be absent (-1).
        /// </summary>
        private const int MaxUpdateManifestBytes = 256 * 1024;
        private const long MaxUpdateDllBytes = 32L * 1024L * 1024L;

        /// <summary>
        /// Highest-priority override for the manifest URL. It is trimmed, and it is used only when
        /// IsUsableHttpUrl accepts it.
        /// </summary>
        private const string UpdateUrlEnvName = "MP_PLUGIN_UPDATE_INFO_URL";
        /// <summary>
        /// Second-priority override, read as UTF-8 from the directory of the plugin assembly.
        /// </summary>
        private const string UpdateUrlFileName = "mp_plugin_update_url.txt";
        /// <summary>
        /// Starts at 0. Interlocked.Exchange sets it to 1 on the first call that reaches the gate,
        /// and nothing resets it, so at most one network check starts per process.
        /// </summary>
        private static int _checkedOnce;
        /// <summary>
        /// Must equal both the outer manifest_signature_purpose and the purpose field inside the
        /// signed payload, so a signature issued for another purpose cannot be reused here.
        /// </summary>
        private const string SignedUpdateManifestPurpose = "RWPG-PLUGIN-UPDATE-MANIFEST-V2";

        /// <summary>
        /// Returns quickly to the caller. The binding-client calls and receipt consumption run on
        /// every call, before the once-only gate. Only the first call that passes the gate launches
        /// CheckAndPrompt on a background task.
        /// </summary>
        public static void CheckInBackground(Form owner, string currentVersion)
        {
            // 后台轻量更新检查：不进入 MissionPlanner 基底代码，直接读取 latest.json。
            // 这样服务器上放一个 latest.json + 新 DLL 即可完成全员插件推送。
            try
            {
                // Each binding-client call is wrapped on its own, so a failure in one does not
                // stop the later steps or the update check.
                SaCommercialBindingClient.Start();
            }
            catch { }

            try
            {
                SaCommercialBindingClient.KickHeartbeat("update_checker_start");
            }
            catch { }

            try
            {
                // Placed before the _checkedOnce gate, so pending receipts are processed on every
                // call, even after the network check has already run.
                SaPluginUpdateCoordinator.ConsumePendingResultReceipts(currentVersion);
            }
            catch { }

            // Atomic test-and-set: concurrent callers cannot both see 0. Every call after the
            // first returns here.
            if (Interlocked.Exchange(ref _checkedOnce, 1) != 0) return;

            try
            {
                // _checkedOnce is already 1 at this point, so when no network is available, a
                // later call will not retry the check in this process.
                if (!NetworkInterface.GetIsNetworkAvailable()) return;
            }
            catch { }

            // CheckAndPrompt runs on a thread-pool thread. Any UI it shows must therefore be
            // marshalled to a form's thread, which the prompt code does through BeginInvoke.
            Task.Run(() =>
            {
                try { CheckAndPrompt(owner, currentVersion); } catch { }
            });
        }

        /// <summary>
        /// Returns the first usable URL in priority order: the environment variable, then the side
        /// file next to the assembly, then the built-in default. Returns "" when none pass
        /// IsUsableHttpUrl, and CheckAndPrompt then stops silently.
        /// </summary>
        private static string ResolveUpdateInfoUrl()
        {
            try
            {
                string envValue = Environment.GetEnvironmentVariable(UpdateUrlEnvName);
                if (IsUsableHttpUrl(envValue)) return envValue.Trim();
            }
            catch { }

            try
            {
                // If the assembly directory resolves to null, the ?? "" makes Path.Combine return
                // the bare file name, which is then looked up relative to the current directory.
                string filePath = Path.Combine(
                    Path.GetDirectoryName(typeof(PluginUpdateChecker).Assembly.Location) ?? "",
                    UpdateUrlFileName);
                if (File.Exists(filePath))
                {
                    string fileValue = (File.ReadAllText(filePath, Encoding.UTF8) ?? "").Trim();
                    if (IsUsableHttpUrl(fileValue)) return fileValue;
                }
            }
            catch { }

            // The default is still filtered through the same rule, so it is returned only if it
            // remains an acceptable URL.
            if (!IsUsableHttpUrl(DefaultUpdateInfoUrl)) return "";
            return DefaultUpdateInfoUrl;
        }

        private static bool IsUsableHttpUrl(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value)) return false;
                Uri uri;
                if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)) return false;
                if (string.IsNullOrWhiteSpace(uri.Host)) return false;

                if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                    return true;

                // Plain HTTP is honored only for the production endpoint; loopback testing remains
                // available but requires an explicitly named local-only switch.
                if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (IsProductionUpdateHttpUrl(uri))
                    return true;

                // Read on every call, so the switch takes effect without restarting the check
                // logic, but it applies only to HTTP targets that fail the production test.
                string allowInsecure = Environment.GetEnvironmentVariable("SA_PLUGIN_UPDATE_ALLOW_INSECURE_LOCAL");
                if (!string.Equals(allowInsecure, "1", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(allowInsecure, "true", StringComparison.OrdinalIgnoreCase))
                    return false;

                if (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
                    return true;

                IPAddress address;
                return IPAddress.TryParse(uri.Host, out address) && IPAddress.IsLoopback(address);
            }
            catch { return false; }
        }

        /// <summary>
        /// All four conditions must hold. A URL without an explicit port has Port 80 and fails. The
        /// path prefix is compared case-insensitively, so /Downloads/x passes and /api/x fails.
        /// </summary>
        private static bool IsProductionUpdateHttpUrl(Uri uri)
        {
            try
            {
                if (uri == null) return false;
                if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)) return false;
                if (!string.Equals(uri.Host, ProductionUpdateHost, StringComparison.OrdinalIgnoreCase)) return false;
                if (uri.Port != ProductionUpdatePort) return false;
                return (uri.AbsolutePath ?? "").StartsWith("/downloads/", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static string NormalizeDownloadUrl(string rawDownloadUrl, string updateInfoUrl)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rawDownloadUrl)) return "";
                if (string.IsNullOrWhiteSpace(updateInfoUrl)) return "";

                Uri baseUri;
                if (!Uri.TryCreate(updateInfoUrl, UriKind.Absolute, out baseUri)) return "";

                Uri parsed;
                if (Uri.TryCreate(rawDownloadUrl.Trim(), UriKind.Absolute, out parsed))
                {
                    // Checked before the host rewrite, so a port-7000 URL is refused even when its
                    // host matches the manifest host.
                    if (parsed.Port == 7000)
                        return "";

                    if (string.Equals(parsed.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase) && parsed.Port != baseUri.Port)
                        return new UriBuilder(parsed) { Scheme = baseUri.Scheme, Host = baseUri.Host, Port = baseUri.IsDefaultPort ? -1 : baseUri.Port }.Uri.ToString();
                    return parsed.ToString();
                }

                // Relative paths resolve against the manifest URL itself, which by then is the
                // final address after redirects.
                Uri combined = new Uri(baseUri, rawDownloadUrl.Trim());
                if (combined.Port == 7000)
                    return "";
                return combined.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Builds the path LocalApplicationData\MissionPlanner\PluginUpdate\&lt;plugin dll
        /// name&gt;.ver. It creates the directory as a side effect and can throw; callers catch
        /// this.
        /// </summary>
        private static string GetSafeVersionFilePath()
        {
            string dllFileName = Path.GetFileName(typeof(PluginUpdateChecker).Assembly.Location);
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MissionPlanner",
                "PluginUpdate");
            Directory.CreateDirectory(root);
            return Path.Combine(root, dllFileName + ".ver");
        }

        /// <summary>
        /// Prefers the per-user file and falls back to the .ver file beside the DLL. Returns null
        /// when neither exists, when the file is blank, or on any error. In this file the value
        /// only feeds the text of the update_check report.
        /// </summary>
        private static string GetStoredVersion()
        {
            try
            {
                string legacyVersionFile = typeof(PluginUpdateChecker).Assembly.Location + ".ver";
                string safeVersionFile = GetSafeVersionFilePath();
                string text = null;
                if (File.Exists(safeVersionFile))
                {
                    text = File.ReadAllText(safeVersionFile, Encoding.UTF8);
                }
                else if (File.Exists(legacyVersionFile))
                {
                    text = File.ReadAllText(legacyVersionFile, Encoding.UTF8);
                }
                if (string.IsNullOrWhiteSpace(text)) return null;
                return text.Trim();
            }
            catch { return null; }
        }

        private static void SetStoredVersion(string version)
        {
            try
            {
                if (version == null) version = string.Empty;
                File.WriteAllText(GetSafeVersionFilePath(), version, Encoding.UTF8);

                // 若旧路径可写，保留一份同名版本记录。
                try
                {
                    File.WriteAllText(typeof(PluginUpdateChecker).Assembly.Location + ".ver", version, Encoding.UTF8);
                }
                catch { }
            }
            catch { }
        }

        private static bool TryParseVersion4(string v, out int[] parts)
        {
            // 把 1.8.0、1.8.0.2 等都归一成 4 段用于比较。
            parts = new int[4];
            if (string.IsNullOrWhiteSpace(v)) return false;
            string normalized = NormalizeVersionString(v);
            if (string.IsNullOrEmpty(normalized)) return false;

            Version ver;
            if (!Version.TryParse(normalized, out ver)) return false;

            parts[0] = ver.Major;
            parts[1] = ver.Minor;
            parts[2] = ver.Build >= 0 ? ver.Build : 0;
            parts[3] = ver.Revision >= 0 ? ver.Revision : 0;
            return true;
        }

        private static string ComputeCurrentDllSha256()
        {
            try
            {
                return ComputeFileSha256(typeof(PluginUpdateChecker).Assembly.Location);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reads the installer hash recorded by SaPluginUpdateCoordinator. Returns it lowercased
        /// when it is exactly 64 hex characters, otherwise "". An empty result never matches the
        /// server hash in SameSha256.
        /// </summary>
        private static string GetInstalledInstallerSha256()
        {
            try
            {
                string path = SaPluginUpdateCoordinator.GetSafePackageSha256FilePath();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";
                string text = (File.ReadAllText(path, Encoding.UTF8) ?? string.Empty).Trim();
                return IsValidSha256(text) ? text.ToLowerInvariant() : "";
            }
            catch { return ""; }
        }

        private static string ComputeFileSha256(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";
            using (FileStream fs = File.OpenRead(path))
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = sha256.ComputeHash(fs);
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// True only for exactly 64 hex characters after trimming. Either case is accepted and the
        /// value is not lowercased here.
        /// </summary>
        private static bool IsValidSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length != 64) return false;
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char ch = trimmed[i];
                bool hex = (ch >= '0' && ch <= '9') ||
                           (ch >= 'a' && ch <= 'f') ||
                           (ch >= 'A' && ch <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        private static bool LooksLikePortableExecutable(string path)
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    return fs.ReadByte() == (byte)'M' && fs.ReadByte() == (byte)'Z';
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Blank on either side yields false, so a missing local hash always counts as a different
        /// installer. Otherwise this is a trimmed, case-insensitive comparison.
        /// </summary>
        private static bool SameSha256(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs on the background task in a fixed order: resolve the URL, fetch the manifest,
        /// extract fields, verify the signature, validate required fields, normalize the download
        /// URL, decide, then prompt on the UI thread. Every early exit after the fetch returns
        /// without changing local state.
        /// </summary>
        private static void CheckAndPrompt(Form owner, string currentVersion)
        {
            string latestVersion;
            string downloadUrl;
            string changelog;
            string force;
            string latestSha256;
            string latestRuntimeGeneration;
            string packageType;
            int latestRuntimeGenerationValue;
            string authenticodeSignerThumbprint;

            string updateInfoUrl = ResolveUpdateInfoUrl();
            if (string.IsNullOrWhiteSpace(updateInfoUrl)) return;

            string text;
            try
            {
                // Each blocking step gets a 2-second timeout. Up to 3 redirects are followed
                // automatically, and the final address is checked afterwards rather than on each
                // hop.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(updateInfoUrl);
                req.Method = "GET";
                req.Timeout = 2000;
                req.ReadWriteTimeout = 2000;
                req.MaximumAutomaticRedirections = 3;
                req.Proxy = WebRequest.DefaultWebProxy;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    using (Stream s = resp.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        // Re-applies the URL rule to wherever the redirects ended. The thrown
                        // WebException is caught below and reported as CHECK_FAILED.
                        if (resp.ResponseUri == null || !IsUsableHttpUrl(resp.ResponseUri.ToString()))
                            throw new WebException("更新清单重定向到了不安全地址。");
                        // Later steps use the post-redirect address, so relative download paths
                        // and the host and port rewrite in NormalizeDownloadUrl are based on where
                        // the manifest actually came from.
                        updateInfoUrl = resp.ResponseUri.ToString();
                        if (resp.ContentLength > MaxUpdateManifestBytes)
                            throw new WebException("更新清单超过大小限制。");
                        if (s != null)
                        {
                            byte[] buffer = new byte[8192];
                            int n;
                            while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // With 8192-byte reads, 32 full buffers reach exactly 262144
                                // bytes, which is still allowed because the test is strictly
                                // greater. Any further byte aborts the download.
                                if (ms.Length + n > MaxUpdateManifestBytes)
                                    throw new WebException("更新清单超过大小限制。");
                                ms.Write(buffer, 0, n);
                            }
                        }
                        byte[] bytes = ms.ToArray();

                        string utf8Text = Encoding.UTF8.GetString(bytes);
                        // 若内容里有替换字符 (U+FFFD) 说明不是 UTF-8，尝试用 GB2312 解码
                        if (utf8Text.IndexOf('\uFFFD') >= 0)
                        {
                            try { text = Encoding.GetEncoding("GB2312").GetString(bytes); }
                            catch { text = utf8Text; } // 万一解码失败则还是保留原始 UTF-8 文本
                        }
                        else
                        {
                            text = utf8Text;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any network, size, redirect or decoding failure ends up here. It is reported
                // once and the check ends without a prompt.
                try
                {
                    SaCommercialBindingClient.ReportUpdateReceipt(
                        "update_check_failed", currentVersion, null, null,
                        "CHECK_FAILED", ex.Message);
                }
                catch { }
                return;
            }

            // Fields are extracted before verification but acted on only after
            // VerifySignedUpdateManifest, which compares the outer values with the signed payload.
            // installer_url takes precedence over download_url, and installer_sha256 over sha256.
            latestVersion = ExtractJsonValue(text, "latest_version");
            downloadUrl = ExtractJsonValue(text, "installer_url");
            if (string.IsNullOrWhiteSpace(downloadUrl)) downloadUrl = ExtractJsonValue(text, "download_url");
            changelog = ExtractJsonValue(text, "changelog");
            force = ExtractJsonValue(text, "force_update");
            latestSha256 = ExtractJsonValue(text, "installer_sha256");
            if (string.IsNullOrWhiteSpace(latestSha256)) latestSha256 = ExtractJsonValue(text, "sha256");
            latestRuntimeGeneration = ExtractJsonValue(text, "runtime_generation");
            packageType = ExtractJsonValue(text, "package_type");

            // The signature check also returns the Authenticode signer thumbprint, which is passed
            // on to the coordinator when an update starts.
            if (!VerifySignedUpdateManifest(text, out authenticodeSignerThumbprint, out string signatureResult))
            {
                try
                {
                    SaCommercialBindingClient.ReportUpdateReceipt(
                        "update_manifest_rejected", currentVersion, latestVersion, latestVersion,
                        "MANIFEST_SIGNATURE_INVALID", signatureResult ?? "signed update manifest verification failed");
                }
                catch { }
                return;
            }

            // A missing version or download URL ends the check silently, without a receipt.
            if (string.IsNullOrEmpty(latestVersion) || string.IsNullOrEmpty(downloadUrl))
            {
                return;
            }

            // An absent package_type is accepted. Any other value must be "installer", ignoring
            // case and surrounding spaces.
            if (!string.IsNullOrWhiteSpace(packageType) && !string.Equals(packageType.Trim(), "installer", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    SaCommercialBindingClient.ReportUpdateReceipt(
                        "update_manifest_rejected", currentVersion, latestVersion, latestVersion,
                        "PACKAGE_TYPE_INVALID", "installer channel returned package_type=" + packageType);
                }
                catch { }
                return;
            }

            if (!IsValidSha256(latestSha256))
            {
                try
                {
                    SaCommercialBindingClient.ReportUpdateReceipt(
                        "update_manifest_rejected", currentVersion, latestVersion, latestVersion,
                        "SHA256_REQUIRED", "latest.json missing valid sha256");
                }
                catch { }
                return;
            }

            // runtime_generation must be a positive integer in invariant culture. For example,
            // "0", "-1" and "abc" are all rejected here.
            if (!int.TryParse(latestRuntimeGeneration, NumberStyles.Integer, CultureInfo.InvariantCulture, out latestRuntimeGenerationValue) ||
                latestRuntimeGenerationValue <= 0)
            {
                try
                {
                    SaCommercialBindingClient.ReportUpdateReceipt(
                        "update_manifest_rejected", currentVersion, latestVersion, latestVersion,
                        "RUNTIME_GENERATION_REQUIRED", "runtime1 latest.json missing valid runtime_generation");
                }
                catch { }
                return;
            }

            // An empty result, for example from a port-7000 URL or an unparsable manifest address,
            // ends the check silently.
            downloadUrl = NormalizeDownloadUrl(downloadUrl, updateInfoUrl);
            if (string.IsNullOrEmpty(downloadUrl))
            {
                return;
            }

            string effectiveCurrent = string.IsNullOrWhiteSpace(currentVersion) ? "0.0.0.0" : currentVersion;
            string stored = GetStoredVersion();
            string installedInstallerSha256 = GetInstalledInstallerSha256();
            bool hasServerSha = !string.IsNullOrWhiteSpace(latestSha256);
            // 只有服务器 latest.json 返回了具体的安装包指纹时，才允许“相同指纹则静默成功”。
            bool sameInstaller = hasServerSha && SameSha256(latestSha256, installedInstallerSha256);
            // True whenever the hashes differ, including when no local hash is recorded. Example:
            // with no hash file, GetInstalledInstallerSha256 returns "", SameSha256 is false, and
            // the prompt is shown whatever the versions are.
            bool hasDifferentInstaller = hasServerSha && !sameInstaller;
            bool newer = IsNewerVersion(latestVersion, effectiveCurrent);

            // 诊断优先：即便已经是最新，也尽量上报一次。
            try
            {
                // Sent before the decision, so the server receives one diagnostic record for every
                // completed check, including the stored version and both hashes.
                SaCommercialBindingClient.ReportUpdateReceipt(
                    "update_check", effectiveCurrent, latestVersion, latestVersion,
                    "installer latest.json checked; stored=" + stored +
                    "; installedInstallerSha=" + installedInstallerSha256 +
                    "; serverInstallerSha=" + latestSha256);
            }
            catch { }

            if (sameInstaller)
            {
                try
                {
                    SaCommercialBindingClient.ReportUpdateReceipt(
                        "already_latest", effectiveCurrent, latestVersion, latestVersion,
                        "same installer sha256; no update required");
                }
                catch { }
                return;
            }

            if (!hasDifferentInstaller && !newer)
            {
                try
                {
                    SaCommercialBindingClient.ReportUpdateReceipt(
                        "already_latest", effectiveCurrent, latestVersion, latestVersion,
                        "no update required");
                }
                catch { }
                return;
            }

            int localRuntimeGeneration = 1;
            if (latestRuntimeGenerationValue < localRuntimeGeneration)
            {
                try
                {
                    SaCommercialBindingClient.ReportUpdateReceipt(
                        "runtime_generation_rollback_rejected", effectiveCurrent, latestVersion, latestVersion,
                        "serverRuntime=" + latestRuntimeGenerationValue.ToString(CultureInfo.InvariantCulture) +
                        "; localRuntime=" + localRuntimeGeneration.ToString(CultureInfo.InvariantCulture));
                }
                catch { }
                ShowRuntimeMigrationRequired(owner,
                    "服务器发布的运行环境代次低于当前已安装版本。为避免组件回退，本次更新已安全取消，当前版本保持不变。" +
                    "\r\n\r\n当前运行环境代次：" + localRuntimeGeneration.ToString(CultureInfo.InvariantCulture) +
                    "\r\n服务器发布代次：" + latestRuntimeGenerationValue.ToString(CultureInfo.InvariantCulture));
                return;
            }

            // A higher server generation is only reported. The flow continues to the same prompt
            // and update path.
            if (latestRuntimeGenerationValue > localRuntimeGeneration)
            {
                try
                {
                    SaCommercialBindingClient.ReportUpdateReceipt(
                        "runtime_bundle_update_available", effectiveCurrent, latestVersion, latestVersion,
                        "serverRuntime=" + latestRuntimeGenerationValue.ToString(CultureInfo.InvariantCulture) +
                        "; localRuntime=" + localRuntimeGeneration.ToString(CultureInfo.InvariantCulture) +
                        "; selfContainedDllUpdate=true");
                }
                catch { }
            }

            try
            {
                SaCommercialBindingClient.ReportUpdateReceipt(
                    "update_available", effectiveCurrent, latestVersion, latestVersion,
                    hasDifferentInstaller ? "prompt will be shown; installer sha mismatch" : "prompt will be shown; version newer");
            }
            catch { }

            // Only the literal "true", in any case, forces the update. A forced update shows only
            // an OK button, and OK is treated as acceptance.
            bool isForce = string.Equals(force, "true", StringComparison.OrdinalIgnoreCase);
            string msg = "发现新版本：" + latestVersion +
                         "\r\n当前版本：" + effectiveCurrent +
                         "\r\n\r\n更新内容：\r\n" + changelog +
                         "\r\n\r\n是否立即更新？";

            // 优先使用调用方传入的窗体；如果没有可见主窗体，则回退到当前应用的第一个打开窗口。
            Form uiForm = owner;
            // The caller's form is used when it is alive and has a handle. Otherwise the first
            // open form is used. uiForm can remain null when no forms are open.
            if (uiForm == null || uiForm.IsDisposed || !uiForm.IsHandleCreated)
            {
                if (Application.OpenForms.Count > 0)
                    uiForm = Application.OpenForms[0];
            }

            // Captures values computed on the background thread. When marshalled, it runs later on
            // the form's UI thread, and StartDownloadAndReplace runs on that same thread.
            Action prompt = () =>
            {
                // 关键：必须绑定 owner=窗体，弹窗才会“夺权”到前台闪现
                DialogResult dr = MessageBox.Show(uiForm, msg,
                    "插件自动更新",
                    isForce ? MessageBoxButtons.OK : MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);

                // Declining is reported and nothing else happens. Because _checkedOnce stays set,
                // the prompt does not return in this process.
                bool accept = isForce ? (dr == DialogResult.OK) : (dr == DialogResult.Yes);
                if (!accept)
                {
                    try
                    {
                        SaCommercialBindingClient.ReportUpdateReceipt(
                            "update_declined", effectiveCurrent, latestVersion, latestVersion,
                            "user declined update");
                    }
                    catch { }
                    return;
                }

                try
                {
                    SaCommercialBindingClient.ReportUpdateReceipt(
                        "update_accept", effectiveCurrent, latestVersion, latestVersion,
                        "user accepted update");
                }
                catch { }

                StartDownloadAndReplace(downloadUrl, latestSha256, authenticodeSignerThumbprint, uiForm, effectiveCurrent, latestVersion);
            };

            // BeginInvoke queues the prompt on the form's thread without blocking the background
            // task. Without a form handle, the dialog is shown directly on the background thread,
            // with a possibly null owner.
            if (uiForm != null && uiForm.IsHandleCreated)
                uiForm.BeginInvoke(prompt);
            else
                prompt();
        }

        /// <summary>
        /// Shows an information dialog, using a default text when detail is blank. The owner is
        /// resolved again inside the action, at show time. Marshalling happens only when the
        /// caller's form needs an Invoke, and any exception, including from BeginInvoke, is
        /// swallowed.
        /// </summary>
        private static void ShowRuntimeMigrationRequired(Form owner, string detail)
        {
            string message = string.IsNullOrWhiteSpace(detail)
                ? "自动更新所需的本机运行组件暂时无法准备。当前版本保持不变。请关闭并重新打开 Mission Planner 后重试；如仍失败，请联系技术支持。无需手动寻找安装器。"
                : detail.Trim();

            Action show = () =>
            {
                Form uiForm = owner;
                if (uiForm == null || uiForm.IsDisposed || !uiForm.IsHandleCreated)
                {
                    if (Application.OpenForms.Count > 0)
                        uiForm = Application.OpenForms[0];
                }
                MessageBox.Show(uiForm,
                    message,
                    "自动更新暂时无法准备",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            };

            try
            {
                if (owner != null && !owner.IsDisposed && owner.IsHandleCreated && owner.InvokeRequired)
                    owner.BeginInvoke(show);
                else
                    show();
            }
            catch { }
        }

        /// <summary>
        /// Delegates the download and replacement to SaPluginUpdateCoordinator.BeginUpdate with the
        /// verified hash and signer thumbprint. Only exceptions thrown synchronously by BeginUpdate
        /// are reported as START_FAILED and shown in an error dialog.
        /// </summary>
        private static void StartDownloadAndReplace(string downloadUrl, string expectedSha256, string expectedAuthenticodeSignerThumbprint, Form ui, string fromVersion, string toVersion)
        {
            try
            {
                SaPluginUpdateCoordinator.BeginUpdate(downloadUrl, expectedSha256, expectedAuthenticodeSignerThumbprint, ui, fromVersion, toVersion);
            }
            catch (Exception ex)
            {
                try
                {
                    SaCommercialBindingClient.ReportUpdateReceipt(
                        "plugin_update_start_failed", fromVersion, toVersion, toVersion,
                        "START_FAILED", ex.Message);
                }
                catch { }

                MessageBox.Show(ui,
                    "插件更新没有开始：\r\n" + ex.Message,
                    "插件更新",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns true only when every check passes: the outer V2 fields are present, the embedded
        /// public key is accepted by SaLicenseTrustAnchor against the root hash, and the RSA-PSS
        /// envelope verifies. The signed payload must also carry the same purpose, version and kid,
        /// and the same values for each bound field. On success, the thumbprint output holds the
        /// normalized signer thumbprint and reason stays null.
        /// </summary>
        private static bool VerifySignedUpdateManifest(string json, out string authenticodeSignerThumbprint, out string reason)
        {
            authenticodeSignerThumbprint = string.Empty;
            reason = null;
            byte[] payloadBytes = null;
            try
            {
                int version;
                // Missing, non-numeric or non-2 values are all rejected, so unsigned or
                // older-format manifests never pass.
                if (!int.TryParse(ExtractJsonValue(json, "manifest_signature_version"), NumberStyles.Integer, CultureInfo.InvariantCulture, out version) || version != 2)
                { reason = "更新清单缺少 V2 数字签名。"; return false; }
                string algorithm = ExtractJsonValue(json, "manifest_signature_alg");
                string kid = ExtractJsonValue(json, "manifest_signature_kid");
                string purpose = ExtractJsonValue(json, "manifest_signature_purpose");
                string payload = ExtractJsonValue(json, "manifest_signature_payload");
                string signature = ExtractJsonValue(json, "manifest_signature");
                string publicKeyPem = ExtractJsonValue(json, "manifest_signing_public_key_pem");
                string rootHash = ExtractJsonValue(json, "manifest_signing_root_sha256");
                // Algorithm and purpose are compared ordinally and case-sensitively. The root hash
                // must be exactly 64 hex characters.
                if (!string.Equals(algorithm, "RSA-PSS-SHA256", StringComparison.Ordinal) ||
                    !string.Equals(purpose, SignedUpdateManifestPurpose, StringComparison.Ordinal) ||
                    string.IsNullOrWhiteSpace(kid) || string.IsNullOrWhiteSpace(payload) ||
                    string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(publicKeyPem) ||
                    !IsValidSha256(rootHash))
                { reason = "更新清单数字签名字段不完整。"; return false; }

                string rootValidationResult;
                if (!SaLicenseTrustAnchor.TryValidateCandidatePublicKey(publicKeyPem, rootHash, out rootValidationResult))
                { reason = "更新清单签名根不可信：" + (rootValidationResult ?? string.Empty); return false; }

                // Builds the envelope by plain concatenation. payload and signature are inserted
                // exactly as extracted.
                string verifierJson = "{\"payload\":\"" + payload + "\",\"sig\":\"" + signature + "\"}";
                string verifyResult;
                // On success, payloadBytes holds the verified signed payload, which supplies every
                // value compared below.
                if (!ZentaTia.Protect.SaLicenseVerifier.TryVerifyEnvelope(publicKeyPem, verifierJson, out payloadBytes, out verifyResult))
                { reason = "更新清单 RSA-PSS 验签失败：" + (verifyResult ?? string.Empty); return false; }

                string signedPayload = Encoding.UTF8.GetString(payloadBytes);
                if (!string.Equals(ExtractJsonValue(signedPayload, "purpose"), SignedUpdateManifestPurpose, StringComparison.Ordinal))
                { reason = "更新清单签名用途不匹配。"; return false; }
                int signedVersion;
                if (!int.TryParse(ExtractJsonValue(signedPayload, "signature_version"), NumberStyles.Integer, CultureInfo.InvariantCulture, out signedVersion) || signedVersion != 2)
                { reason = "更新清单签名协议版本不匹配。"; return false; }
                // Ties the outer kid to the signed content, so the kid cannot be swapped without
                // invalidating the signature.
                if (!string.Equals(ExtractJsonValue(signedPayload, "signature_kid"), kid, StringComparison.Ordinal))
                { reason = "更新清单 kid 未被签名绑定。"; return false; }
                // Each listed field must match exactly, ordinally. A field absent from both sides
                // compares "" with "" and passes. Example: outer changelog "x" against signed "y"
                // rejects the manifest.
                foreach (string field in new[] { "latest_version", "release_id", "download_url", "installer_url", "published_at_utc", "original_published_at_utc", "changelog", "rollback_from_release_id", "rollback_at_utc" })
                {
                    if (!string.Equals(ExtractJsonValue(json, field), ExtractJsonValue(signedPayload, field), StringComparison.Ordinal))
                    { reason = "更新清单签名字段被修改：" + field; return false; }
                }
                // The quoted key "sha256" does not match inside "installer_sha256", because the
                // extractor searches with the leading quote. Both values must normalize to 64 hex
                // characters and be equal.
                string outerSha = NormalizeSha256Text(ExtractJsonValue(json, "sha256"));
                string signedSha = NormalizeSha256Text(ExtractJsonValue(signedPayload, "sha256"));
                if (outerSha.Length != 64 || !string.Equals(outerSha, signedSha, StringComparison.Ordinal))
                { reason = "更新包 SHA-256 未被有效签名绑定。"; return false; }
                string outerInstallerSha = ExtractJsonValue(json, "installer_sha256");
                // Checked only when the outer manifest carries installer_sha256. In that case the
                // signed payload must carry the same normalized value.
                if (!string.IsNullOrWhiteSpace(outerInstallerSha) &&
                    !string.Equals(NormalizeSha256Text(outerInstallerSha), NormalizeSha256Text(ExtractJsonValue(signedPayload, "installer_sha256")), StringComparison.Ordinal))
                { reason = "安装包 SHA-256 未被有效签名绑定。"; return false; }
                long outerSize, signedSize;
                // Both sizes must parse, be positive and be equal. A manifest without dll_size on
                // both sides is rejected.
                if (!long.TryParse(ExtractJsonValue(json, "dll_size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out outerSize) ||
                    !long.TryParse(ExtractJsonValue(signedPayload, "dll_size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out signedSize) ||
                    outerSize <= 0 || outerSize != signedSize)
                { reason = "更新包大小未被有效签名绑定。"; return false; }
                int outerGeneration, signedGeneration;
                if (!int.TryParse(ExtractJsonValue(json, "runtime_generation"), NumberStyles.Integer, CultureInfo.InvariantCulture, out outerGeneration) ||
                    !int.TryParse(ExtractJsonValue(signedPayload, "runtime_generation"), NumberStyles.Integer, CultureInfo.InvariantCulture, out signedGeneration) ||
                    outerGeneration <= 0 || outerGeneration != signedGeneration)
                { reason = "运行环境代次未被有效签名绑定。"; return false; }
                // Missing or non-boolean values parse as false, so the flags pass when both sides
                // omit them.
                bool outerForce = ParseJsonBoolean(ExtractJsonValue(json, "force_update"));
                bool signedForce = ParseJsonBoolean(ExtractJsonValue(signedPayload, "force_update"));
                bool outerRollback = ParseJsonBoolean(ExtractJsonValue(json, "rollback"));
                bool signedRollback = ParseJsonBoolean(ExtractJsonValue(signedPayload, "rollback"));
                if (outerForce != signedForce || outerRollback != signedRollback)
                { reason = "强制更新或回退标志未被有效签名绑定。"; return false; }
                // Both sides are normalized before a case-insensitive comparison. If both are
                // empty they match, and an empty thumbprint is passed on.
                string outerSigner = SaInstallerSignatureVerifier.NormalizeThumbprint(ExtractJsonValue(json, "authenticode_signer_thumbprint"));
                string signedSigner = SaInstallerSignatureVerifier.NormalizeThumbprint(ExtractJsonValue(signedPayload, "authenticode_signer_thumbprint"));
                if (!string.Equals(outerSigner, signedSigner, StringComparison.OrdinalIgnoreCase))
                { reason = "Authenticode 发布者指纹未被有效签名绑定。"; return false; }
                authenticodeSignerThumbprint = outerSigner;
                return true;
            }
            catch (Exception ex) { reason = "更新清单数字签名校验异常：" + ex.Message; return false; }
            finally { if (payloadBytes != null) Array.Clear(payloadBytes, 0, payloadBytes.Length); }
        }

        /// <summary>
        /// True only for text that bool.TryParse reads as true, such as "true" or "True". Missing,
        /// blank or other text gives false.
        /// </summary>
        private static bool ParseJsonBoolean(string value)
        {
            bool parsed;
            return bool.TryParse((value ?? string.Empty).Trim(), out parsed) && parsed;
        }

        /// <summary>
        /// Keeps only hex digits, lowercased, and drops separators. Example: "AB:CD:…" with 64 hex
        /// digits becomes a 64-character lowercase string. Any other digit count yields "".
        /// </summary>
        private static string NormalizeSha256Text(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var output = new StringBuilder(64);
            string text = value.Trim();
            for (int i = 0; i < text.Length; i++)
                if (Uri.IsHexDigit(text[i])) output.Append(char.ToLowerInvariant(text[i]));
            return output.Length == 64 ? output.ToString() : string.Empty;
        }

        /// <summary>
        /// Flat text scan rather than a JSON parser. It takes the first case-insensitive occurrence
        /// of the quoted key anywhere in the text, with no awareness of nesting. Quoted values are
        /// unescaped. Other values run to the next comma or closing brace. Example: "force_update":
        /// true, gives "true". Any exception, such as null input, gives "". The outer manifest and
        /// the signed payload both use this same reader, so their comparisons stay consistent.
        /// </summary>
        private static string ExtractJsonValue(string json, string key)
        {
            try
            {
                string quotedKey = "\"" + key + "\"";
                int keyIndex = json.IndexOf(quotedKey, StringComparison.OrdinalIgnoreCase);
                if (keyIndex < 0) return "";

                int colonIndex = json.IndexOf(':', keyIndex) + 1;
                while (colonIndex < json.Length && char.IsWhiteSpace(json[colonIndex])) colonIndex++;
                if (colonIndex >= json.Length) return "";

                if (json[colonIndex] == '"')
                {
                    int i = colonIndex + 1;
                    var sb = new StringBuilder();
                    bool escaped = false;
                    while (i < json.Length)
                    {
                        char ch = json[i++];
                        if (escaped)
                        {
                            if (ch == '"') sb.Append('"');
                            else if (ch == '\\') sb.Append('\\');
                            else if (ch == 'n') sb.Append('\n');
                            else if (ch == 'r') sb.Append('\r');
                            else if (ch == 't') sb.Append('\t');
                            else if (ch == 'u' && i + 4 <= json.Length)
                            {
                                int code;
                                if (int.TryParse(json.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                {
                                    sb.Append((char)code);
                                    i += 4;
                                }
                            }
                            else
                            {
                                sb.Append(ch);
                            }
                            escaped = false;
                            continue;
                        }
                        if (ch == '\\')
                        {
                            escaped = true;
                            continue;
                        }
                        // The first unescaped quote ends the value. Without a closing quote, the
                        // rest of the text is returned.
                        if (ch == '"') break;
                        sb.Append(ch);
                    }
                    return sb.ToString();
                }

                // Unquoted values are cut at the first comma or brace, trimmed, and stripped of
                // stray quotes. An array value would therefore stop at its first comma.
                int end = colonIndex;
                while (end < json.Length && json[end] != ',' && json[end] != '}') end++;
                return json.Substring(colonIndex, end - colonIndex).Trim().Trim('"');
            }
            catch { return ""; }
        }

        /// <summary>
        /// Keeps the leading run of digits and dots and stops at the first other character, then
        /// trims dots from both ends. Example: "v1.2" stops at 'v', finds no digit and returns "".
        /// "1..2" is kept as is and later fails Version.TryParse.
        /// </summary>
        private static string NormalizeVersionString(string v)
        {
            // 比如 "1.9.0.8 alpha" -> "1.9.0.8"
            if (string.IsNullOrWhiteSpace(v)) return "";
            v = v.Trim();
            var sb = new StringBuilder();
            bool firstDigitFound = false;
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                if ((c < '0' || c > '9') && c != '.') break;
                sb.Append(c);
                if (char.IsDigit(c)) firstDigitFound = true;
            }
            if (!firstDigitFound) return "";
            
            string res = sb.ToString().Trim('.');
            if (string.IsNullOrEmpty(res)) return "";
            return res;
        }

        /// <summary>
        /// Blank latest gives false and blank current gives true. Otherwise both are compared as
        /// four integers, most significant first, and equal versions give false. If either side
        /// fails to parse, an ordinal case-insensitive string comparison decides. Example: "5"
        /// against "10" both fail Version.TryParse, and "5" sorts after "10", giving true.
        /// </summary>
        private static bool IsNewerVersion(string latest, string current)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(latest)) return false;
                if (string.IsNullOrWhiteSpace(current)) return true;

                int[] l, c;
                if (TryParseVersion4(latest, out l) && TryParseVersion4(current, out c))
                {
                    for (int i = 0; i < 4; i++)
                    {
                        if (l[i] > c[i]) return true;
                        if (l[i] < c[i]) return false;
                    }
                    return false;
                }

                // 无法按数字解析时回退到字符串比较。
                return string.Compare(latest, current, StringComparison.OrdinalIgnoreCase) > 0;
            }
            catch { return false; }
        }
    }
}
