/*
 * Sends one user-typed support message to the backend, wrapped as a single-event log batch in
 * hand-built JSON. Before sending it normalizes and length-checks the text and applies a
 * client-side cooldown. A 0/1 flag lets only one send run at a time. It then needs a login token,
 * a device identifier and an absolute endpoint that is HTTPS, or loopback HTTP when an environment
 * switch is set. The POST carries a bearer token and build headers. The outcome is mapped to a
 * SendResult with a short code and user-facing text, and exceptions never escape.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RotateWaypointsPlugin1
{
    /// <summary>User-to-admin feedback channel. Single confidential plain message; no raw logs, sensitive files or missing documents are sent.</summary>
    internal static class SaSecureSupportClient
    {
        private const int MaxMessageChars = 600;
        private const int HttpTimeoutSeconds = 12;
        private const int MinimumSendIntervalSeconds = 10;
        private const string SupportPath = "/api/client-logs/batch";
        /// <summary>
        /// Holds the UTC ticks before which a new send is refused. It is rewritten in the finally
        /// block after every attempt that passed the in-progress check, whatever the outcome.
        /// </summary>
        private static long _nextSendUtcTicks;
        /// <summary>
        /// Set to 1 by CompareExchange while a send runs and reset to 0 in finally; this flag, not
        /// the time check, is what stops overlapping sends.
        /// </summary>
        private static int _sending;

        /// <summary>
        /// Ok is true only for an HTTP success status. Code is a short machine-readable reason and
        /// Message is the text shown to the user. StatusCode stays 0 when no response was received.
        /// </summary>
        internal sealed class SendResult
        {
            public bool Ok { get; set; }
            public int StatusCode { get; set; }
            public string Code { get; set; }
            public string Message { get; set; }
        }

        internal static async Task<SendResult> SendMessageAsync(string message, CancellationToken cancellationToken)
        {
            // Defaults describe a generic failure, so any path that returns without overwriting
            // them reports failure.
            var result = new SendResult { Ok = false, StatusCode = 0, Code = "SUPPORT_SEND_FAILED", Message = "消息发送失败。" };
            string normalized = NormalizeMessage(message);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                result.Code = "MESSAGE_REQUIRED";
                result.Message = "请输入需要发送给后台的内容。";
                return result;
            }
            // The limit applies after normalization and counts UTF-16 characters, not bytes.
            if (normalized.Length > MaxMessageChars)
            {
                result.Code = "MESSAGE_TOO_LONG";
                result.Message = "消息不能超过 " + MaxMessageChars.ToString(CultureInfo.InvariantCulture) + " 个字符。";
                return result;
            }

            long now = DateTime.UtcNow.Ticks;
            long next = System.Threading.Interlocked.Read(ref _nextSendUtcTicks);
            if (next > now)
            {
                // Rounds the remaining wait up to whole seconds with a floor of 1. Example: 2.3 s
                // left gives Ceiling 3, so "3" is shown.
                int seconds = Math.Max(1, (int)Math.Ceiling((TimeSpan.FromTicks(next - now)).TotalSeconds));
                result.Code = "CLIENT_RATE_LIMIT";
                result.Message = "请等待 " + seconds.ToString(CultureInfo.InvariantCulture) + " 秒后再发送。";
                return result;
            }
            if (System.Threading.Interlocked.CompareExchange(ref _sending, 1, 0) != 0)
            {
                result.Code = "SEND_IN_PROGRESS";
                result.Message = "上一条消息仍在发送，请稍候。";
                return result;
            }
            try
            {
                string token;
                // Any exception while reloading or reading the token is treated as no token, which
                // leads to LOGIN_REQUIRED.
                try { QuantumAuthState.Reload(); token = QuantumAuthState.Token; }
                catch { token = string.Empty; }
                if (string.IsNullOrWhiteSpace(token))
                {
                    result.Code = "LOGIN_REQUIRED";
                    result.Message = "请先登录账号后再发送消息。";
                    return result;
                }
                string device = ZentaTia.Protect.SaDeviceIdentity.GetDeviceB64OrEmptySilent(AppDomain.CurrentDomain.BaseDirectory);
                if (string.IsNullOrWhiteSpace(device))
                {
                    result.Code = "DEVICE_ID_REQUIRED";
                    result.Message = "当前无法读取设备标识，请稍后重试。";
                    return result;
                }
                string url;
                // A failure to build the URL is logged and reported as HTTPS_ENDPOINT_REQUIRED
                // instead of escaping.
                try { url = SaBlackBoxKeyClient.BuildSecureApiUrl(SupportPath); }
                catch (Exception resolveEx)
                {
                    result.Code = "HTTPS_ENDPOINT_REQUIRED";
                    result.Message = "安全连接暂不可用，请稍后重试。";
                    try { SaBinaryBlackBoxLog.RecordException("PluginOptions", "SupportEndpoint.Exception", resolveEx); } catch { }
                    return result;
                }
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri endpoint))
                {
                    result.Code = "INVALID_ENDPOINT";
                    result.Message = "安全连接暂不可用，请稍后重试。";
                    return result;
                }
                // 🔒 加密直聊：留言只走 HTTPS。本地回环 HTTP 仅供研发调试，且必须显式开启。
                bool encrypted = string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
                // Plain HTTP is accepted only for a loopback host and only when the environment
                // variable is exactly "1"; any other value or host needs HTTPS.
                bool devLoopback = endpoint.IsLoopback && string.Equals(endpoint.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Environment.GetEnvironmentVariable("SA_BLACKBOX_ALLOW_INSECURE_LOCAL"), "1", StringComparison.Ordinal);
                if (!encrypted && !devLoopback)
                {
                    result.Code = "HTTPS_REQUIRED";
                    result.Message = "为保护消息内容，后台连接必须使用 HTTPS。";
                    return result;
                }

                DateTime nowUtc = DateTime.UtcNow;
                // The timestamp is taken once so both firstSeenUtc/lastSeenUtc pairs in the batch
                // match.
                string json = BuildBatchJson(normalized, device, nowUtc);
                using (var http = new HttpClient())
                {
                    // With HttpClient, exceeding this timeout raises a TaskCanceledException,
                    // which is an OperationCanceledException, so it reaches the SEND_CANCELLED
                    // branch below.
                    http.Timeout = TimeSpan.FromSeconds(HttpTimeoutSeconds);
                    http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Trim());
                    http.DefaultRequestHeaders.TryAddWithoutValidation("X-Plugin-Version", SaClientBuildInfo.ProductVersion);
                    http.DefaultRequestHeaders.TryAddWithoutValidation("X-Plugin-Sha256", SaClientBuildInfo.DllSha256);
                    http.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Platform", SaClientBuildInfo.ClientPlatform);
                    SaBlackBoxKeyClient.ConfigureLoopbackForwardedHttpsHeader(http, url);
                    using (var body = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage response = await http.PostAsync(url, body, cancellationToken).ConfigureAwait(false))
                    {
                        result.StatusCode = (int)response.StatusCode;
                        string response_json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        result.Ok = response.IsSuccessStatusCode;
                        // A server-supplied "code" string wins; without one a generic
                        // accepted/rejected code is used. The user text always comes from the
                        // status code, never from the server body.
                        result.Code = JsonString(response_json, "code") ?? (result.Ok ? "SUPPORT_MESSAGE_ACCEPTED" : "SUPPORT_MESSAGE_REJECTED");
                        result.Message = BuildUserMessage(result.Ok, result.StatusCode);
                        // The log entry records status, code, message length and transport but not
                        // the message text. A logging failure is swallowed so it cannot change the
                        // result.
                        try { SaBinaryBlackBoxLog.Record("PluginOptions", result.Ok ? "SupportMessage.Sent" : "SupportMessage.Rejected", result.Ok ? SaBinaryBlackBoxLog.Level.Info : SaBinaryBlackBoxLog.Level.Warn, "status", result.StatusCode, "code", result.Code, "messageChars", normalized.Length, "transport", encrypted ? "https" : "loopback-http"); } catch { }
                        if (result.Ok)
                        {
                            try { SaBlackBoxUploadClient.NotifyNetworkAvailable("support-message"); } catch { }
                        }
                        return result;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                result.Code = "SEND_CANCELLED";
                result.Message = "消息发送已取消。";
                return result;
            }
            catch (Exception ex)
            {
                result.Code = "NETWORK_ERROR";
                result.Message = "消息暂未送达，请检查网络后重试。";
                try { SaBinaryBlackBoxLog.RecordException("PluginOptions", "SupportMessage.Exception", ex); } catch { }
                return result;
            }
            finally
            {
                // The cooldown is measured from when the attempt ends, for every outcome after the
                // flag was taken, including a missing login. The flag is released only after the
                // cooldown is set.
                System.Threading.Interlocked.Exchange(ref _nextSendUtcTicks, DateTime.UtcNow.AddSeconds(MinimumSendIntervalSeconds).Ticks);
                System.Threading.Interlocked.Exchange(ref _sending, 0);
            }
        }

        /// <summary>
        /// Maps the status to user text: 401, 403 and 429 get specific messages, any status of 500
        /// or more is "busy", and everything else gets a generic retry message.
        /// </summary>
        private static string BuildUserMessage(bool ok, int statusCode)
        {
            if (ok) return "消息已通过加密通道送达后台。";
            if (statusCode == 401) return "登录状态已失效，请重新登录后发送。";
            if (statusCode == 403) return "当前账号暂不能发送消息。";
            if (statusCode == 429) return "发送过于频繁，请稍后再试。";
            if (statusCode >= 500) return "后台暂时繁忙，请稍后再试。";
            return "消息暂未送达，请稍后重试。";
        }

        /// <summary>
        /// Wraps one message in the batch shape with sequence 1 and one event. The device value
        /// fills both clientId and deviceHash. Since compressed is false, compressedBytes and
        /// rawBytes both equal the UTF-8 byte count. The fingerprint is "support-message-" plus the
        /// first 24 hex digits of the message's SHA-256, so identical texts share a fingerprint.
        /// </summary>
        private static string BuildBatchJson(string message, string deviceHash, DateTime nowUtc)
        {
            string batchId = "support-" + Guid.NewGuid().ToString("N");
            string fingerprint = "support-message-" + Sha256Hex(message).Substring(0, 24);
            // The "o" round-trip format gives an ISO 8601 timestamp that does not depend on the
            // machine's culture.
            string now = nowUtc.ToString("o", CultureInfo.InvariantCulture);
            int bytes = Encoding.UTF8.GetByteCount(message);
            // This is only a capacity estimate; the builder grows if the JSON is longer.
            var sb = new StringBuilder(1400 + message.Length);
            sb.Append('{');
            AppendJson(sb, "batchId", batchId); sb.Append(',');
            AppendJson(sb, "clientId", deviceHash); sb.Append(',');
            AppendJson(sb, "deviceHash", deviceHash); sb.Append(',');
            AppendJson(sb, "sessionId", SaBinaryBlackBoxLog.CurrentSessionId.ToString("N")); sb.Append(',');
            AppendJson(sb, "pluginVersion", SaClientBuildInfo.ProductVersion); sb.Append(',');
            AppendJson(sb, "appVersion", SaClientBuildInfo.AppVersion); sb.Append(',');
            AppendJson(sb, "os", SafeText(Environment.OSVersion.VersionString, 128)); sb.Append(',');
            // 接口仍按高可靠消息批格式接收；这里只放入一条普通用户消息。
            sb.Append("\"sequence\":1,");
            sb.Append("\"compressed\":false,");
            sb.Append("\"compressedBytes\":").Append(bytes.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"rawBytes\":").Append(bytes.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"droppedLowLogs\":0,");
            AppendJson(sb, "firstSeenUtc", now); sb.Append(',');
            AppendJson(sb, "lastSeenUtc", now); sb.Append(',');
            sb.Append("\"events\":[{");
            AppendJson(sb, "level", "info"); sb.Append(',');
            AppendJson(sb, "category", "support"); sb.Append(',');
            AppendJson(sb, "code", "USER_SUPPORT_MESSAGE"); sb.Append(',');
            AppendJson(sb, "fingerprint", fingerprint); sb.Append(',');
            AppendJson(sb, "endpoint", "plugin-options"); sb.Append(',');
            AppendJson(sb, "module", "SaPluginOptionsControl"); sb.Append(',');
            sb.Append("\"count\":1,");
            AppendJson(sb, "message", message); sb.Append(',');
            AppendJson(sb, "sample", "release=" + SafeText(SaClientBuildInfo.ReleaseId, 64)); sb.Append(',');
            AppendJson(sb, "firstSeenUtc", now); sb.Append(',');
            AppendJson(sb, "lastSeenUtc", now);
            sb.Append("}]}");
            return sb.ToString();
        }

        /// <summary>
        /// Removes NULs, converts CRLF and lone CR to LF, trims, then collapses blank-line runs.
        /// Example: "a\n\n\n\nb" becomes "a\n\n\nb" on the first pass and "a\n\nb" on the second,
        /// so at most one empty line remains between paragraphs.
        /// </summary>
        private static string NormalizeMessage(string value)
        {
            string result = (value ?? string.Empty).Replace("\0", string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            while (result.Contains("\n\n\n")) result = result.Replace("\n\n\n", "\n\n");
            return result;
        }

        private static void AppendJson(StringBuilder sb, string name, string value)
        {
            sb.Append('"').Append(JsonEscape(name)).Append("\":\"").Append(JsonEscape(value ?? string.Empty)).Append('"');
        }

        private static string JsonEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder(value.Length + 16);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds the first "key":"string" pair anywhere in the text with a regex. The key match
        /// ignores case and nesting depth, and non-string values do not match. The captured value
        /// is decoded with Regex.Unescape, and any failure yields null.
        /// </summary>
        private static string JsonString(string json, string key)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key)) return null;
                var m = Regex.Match(json, "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*\\\"((?:\\\\.|[^\\\"])*)\\\"", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
            }
            catch { return null; }
        }

        private static string Sha256Hex(string value)
        {
            using (var sha = SHA256.Create())
            {
                // Hashes the UTF-8 bytes of the text, with null hashed as the empty string, and
                // returns 64 lowercase hex characters.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                var sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Replaces CR, LF and NUL with spaces, trims, collapses repeated spaces and truncates to
        /// maxLength. Unlike SafeShort it keeps tabs and returns "" for blank input.
        /// </summary>
        private static string SafeText(string value, int maxLength)
        {
            string s = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("\0", " ").Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            if (s.Length > maxLength) s = s.Substring(0, maxLength);
            return s;
        }
    }
}
