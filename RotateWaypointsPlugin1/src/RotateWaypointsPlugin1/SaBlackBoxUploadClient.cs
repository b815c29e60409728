using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ZentaTia.Protect;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Sends finished encrypted segments (*.sabe) to the log server, oldest first: an upload
    /// session, the segment in chunks, then a completion with its SHA-256. A segment is deleted
    /// only after the server confirms the completion; any refusal (no signed-in user, no
    /// envelope, an HTTP error) leaves it on disk for the next attempt. One attempt at a time.
    /// </summary>
    internal static class SaBlackBoxUploadClient
    {
        private const string SessionPath = "/api/client-logs/blackbox/session";
        private const string ChunkPath = "/api/client-logs/blackbox/chunk";
        private const string CompletePath = "/api/client-logs/blackbox/complete";
        private const int ChunkBytes = 256 * 1024;
        private const int MinimumAttemptIntervalSeconds = 60;

        internal sealed class UploadStatusSnapshot
        {
            public string Phase;
            public bool Uploading;
            public int PendingFileCount;
            public long PendingBytes;
            public DateTime? LastCompletedUtc;
            public bool ServerVisibilityConfirmed;
        }

        private static int _uploading;
        private static long _lastAttemptUtcTicks;
        private static string _phase = string.Empty;
        private static string _lastDetail = string.Empty;
        private static string _lastDirectory = string.Empty;
        private static long _lastCompletedUtcTicks;
        private static bool _serverVisibilityConfirmed;

        internal static void ResumePendingUploadIfAny(string directory, string reason)
        {
            Kick(directory, reason, false);
        }

        internal static void KickUploadIfNeeded(string directory)
        {
            Kick(directory, "kick", false);
        }

        internal static void NotifyBusinessLogActivity(string directory, bool isError)
        {
            if (!string.IsNullOrWhiteSpace(directory)) _lastDirectory = directory;
            if (isError) Kick(directory, "error-activity", false);
        }

        internal static void NotifyNetworkAvailable(string reason)
        {
            Kick(_lastDirectory, "network-" + (reason ?? string.Empty), false);
        }

        /// <summary>
        /// Seals the open segment and starts an attempt now. False when no attempt could start;
        /// detail says why, in the words the options page shows.
        /// </summary>
        internal static bool RequestImmediateUpload(string directory, string reason, out string detail)
        {
            if (string.IsNullOrWhiteSpace(directory)) { detail = "日志目录尚未就绪"; return false; }
            if (SaBinaryBlackBoxLog.TryRotateCurrentSegmentNoThrow()) _phase = "writer-rotated";
            bool started = Kick(directory, reason, true);
            detail = started ? "回传任务已排队" : (Volatile.Read(ref _uploading) == 1 ? "回传正在进行中" : (_lastDetail.Length > 0 ? _lastDetail : "暂时无法启动回传"));
            return started;
        }

        internal static UploadStatusSnapshot GetStatusSnapshot(string directory)
        {
            List<FileInfo> pending = Candidates(directory);
            long completed = Interlocked.Read(ref _lastCompletedUtcTicks);
            return new UploadStatusSnapshot
            {
                Phase = _phase,
                Uploading = Volatile.Read(ref _uploading) == 1,
                PendingFileCount = pending.Count,
                PendingBytes = pending.Sum(f => f.Length),
                LastCompletedUtc = completed > 0 ? new DateTime(completed, DateTimeKind.Utc) : (DateTime?)null,
                ServerVisibilityConfirmed = _serverVisibilityConfirmed
            };
        }

        private static List<FileInfo> Candidates(string directory)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return new List<FileInfo>();
                return new DirectoryInfo(directory).GetFiles("*" + SaEncryptedBlackBoxWriter.FinalExtension)
                    .OrderBy(f => f.LastWriteTimeUtc).ToList();
            }
            catch { return new List<FileInfo>(); }
        }

        private static bool Kick(string directory, string reason, bool force)
        {
            if (string.IsNullOrWhiteSpace(directory)) return false;
            _lastDirectory = directory;
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastAttemptUtcTicks);
            if (!force && last > 0 && now - last < TimeSpan.FromSeconds(MinimumAttemptIntervalSeconds).Ticks) return false;
            if (Interlocked.CompareExchange(ref _uploading, 1, 0) != 0) return false;
            Interlocked.Exchange(ref _lastAttemptUtcTicks, now);
            _phase = "scheduled";
            Task.Run(async () =>
            {
                try { await RunAttemptAsync(directory, reason).ConfigureAwait(false); }
                catch (Exception ex) { Defer("回传异常：" + ex.Message); }
                finally { Interlocked.Exchange(ref _uploading, 0); }
            });
            return true;
        }

        private static void Defer(string detail)
        {
            _phase = "deferred";
            _lastDetail = detail ?? string.Empty;
        }

        private static async Task RunAttemptAsync(string directory, string reason)
        {
            _phase = "attempt-start";
            List<FileInfo> files = Candidates(directory);
            if (files.Count == 0) { _phase = "no-candidate"; _lastDetail = "暂无待上传日志"; return; }

            _phase = "checking-auth";
            string token;
            if (!QuantumAuthState.TryGetBackgroundToken(false, out token))
            {
                _phase = "auth-wait";
                _lastDetail = "等待有效登录后回传";
                return;
            }
            _phase = "checking-envelope";
            if (!SaBlackBoxKeyClient.HasUsableCachedEnvelope())
            {
                SaBlackBoxKeyClient.KickRefreshIfNeeded(token);
                _phase = "envelope-wait";
                _lastDetail = "等待加密公钥";
                return;
            }

            foreach (FileInfo file in files)
            {
                byte[] bytes = File.ReadAllBytes(file.FullName);
                string sha;
                using (SHA256 hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();

                _phase = "session-request";
                Dictionary<string, object> session = await PostAsync(SessionPath, token, new Dictionary<string, object>
                {
                    { "fileName", file.Name }, { "bytes", bytes.LongLength }, { "sha256", sha },
                    { "deviceHash", SaLicenseClient.GetRequestDeviceOrEmpty() }, { "trigger", reason ?? string.Empty },
                    { "sessionId", SaBinaryBlackBoxLog.CurrentSessionId.ToString("N") }
                }).ConfigureAwait(false);
                string uploadId = SaLicenseVerifier.GetString(session, "uploadId");
                if (session == null || string.IsNullOrWhiteSpace(uploadId)) return;

                _phase = "chunk-upload";
                for (int offset = 0, index = 0; offset < bytes.Length; offset += ChunkBytes, index++)
                {
                    int count = Math.Min(ChunkBytes, bytes.Length - offset);
                    Dictionary<string, object> chunk = await PostAsync(ChunkPath, token, new Dictionary<string, object>
                    {
                        { "uploadId", uploadId }, { "index", index }, { "offset", offset }, { "data", Convert.ToBase64String(bytes, offset, count) }
                    }).ConfigureAwait(false);
                    if (chunk == null) return;
                }

                _phase = "complete-request";
                Dictionary<string, object> complete = await PostAsync(CompletePath, token, new Dictionary<string, object>
                {
                    { "uploadId", uploadId }, { "sha256", sha }
                }).ConfigureAwait(false);
                if (complete == null) return;
                _serverVisibilityConfirmed = SaLicenseVerifier.GetBool(complete, "serverVisible");
                try { File.Delete(file.FullName); } catch { }
                Interlocked.Exchange(ref _lastCompletedUtcTicks, DateTime.UtcNow.Ticks);
            }
            _phase = "completed";
            _lastDetail = "最近一次回传完成";
        }

        /// <summary>The parsed reply of a 2xx answer; null (and a deferred phase) otherwise.</summary>
        private static async Task<Dictionary<string, object>> PostAsync(string path, string token, Dictionary<string, object> body)
        {
            string url = SaBlackBoxKeyClient.BuildSecureApiUrl(path);
            using (HttpClient http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(30);
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Trim());
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-Plugin-Version", SaClientBuildInfo.ProductVersion);
                SaBlackBoxKeyClient.ConfigureLoopbackForwardedHttpsHeader(http, url);
                using (StringContent content = new StringContent(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(body), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await http.PostAsync(url, content).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    int status = (int)response.StatusCode;
                    if (status >= 200 && status <= 299) return SaLicenseVerifier.ParseObject(text) ?? new Dictionary<string, object>();
                    Defer("服务器暂未接收回传（HTTP " + status.ToString(CultureInfo.InvariantCulture) + "）");
                    if (status == 401 || status == 403) { try { QuantumRevocationGuard.ObserveAuthorizedEndpointRejection(status, text, path); } catch { } }
                    return null;
                }
            }
        }
    }
}
