/*
 * Keeps a plugin bound to its server by sending background heartbeat and update-receipt POSTs, and
 * caches the policy object returned by a successful heartbeat next to the application. Each public
 * Start, Kick or Report call queues a task that runs one gated send. The gates are checked in
 * order: a per-kind running flag, the revoked-authorization flag, the next-allowed time
 * (heartbeats only, unless forced), a token, a device value and network availability. Heartbeat
 * outcomes push the next-allowed time forward by 10 or 30 minutes, and the revoke and restore
 * notifications set both the flag and that time. Request bodies are built by hand, and the policy
 * is pulled from responses by a brace-matching scan rather than a JSON parser.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Diagnostics;
namespace RotateWaypointsPlugin1
{
    /// <summary>Plugin-to-server binding heartbeat and local policy cache.</summary>
    internal static class SaCommercialBindingClient
    {
        /// <summary>
        /// Set once to 1 by the first Start call and never reset, so later Start calls schedule
        /// nothing.
        /// </summary>
        private static int _started;
        /// <summary>
        /// Reentrancy guard for heartbeat sends: 1 while one is in flight. A heartbeat requested
        /// during that time is dropped, not queued.
        /// </summary>
        private static int _heartbeatRunning;
        /// <summary>
        /// Separate guard for update receipts, so a receipt never waits behind a heartbeat. A
        /// second receipt raised while one is in flight is dropped.
        /// </summary>
        private static int _receiptRunning;
        /// <summary>
        /// 1 blocks every heartbeat and receipt send, forced or not, until
        /// NotifyAuthorizationRestored clears it.
        /// </summary>
        private static int _authorizationRevoked;
        private static readonly object Sync = new object();
        /// <summary>
        /// UTC ticks before which an unforced heartbeat returns without sending. 0 means send at
        /// the next chance; DateTime.MaxValue.Ticks means never by timing alone.
        /// </summary>
        private static long _nextHeartbeatAfterUtcTicks;
        /// <summary>
        /// Set to now plus 10 minutes each time a policy is written to the cache.
        /// </summary>
        private static long _nextPolicyAfterUtcTicks;

        /// <summary>
        /// Normal spacing between heartbeats: 600 s, or 10 minutes. It is also used when no token
        /// is present yet.
        /// </summary>
        private const int HeartbeatMinSeconds = 600;
        /// <summary>
        /// Spacing after any failure: 1800 s, or 30 minutes. This covers a missing device value, no
        /// network, a non-success status or an exception.
        /// </summary>
        private const int HeartbeatErrorBackoffSeconds = 1800;
        /// <summary>
        /// Delay in milliseconds before the one forced startup heartbeat.
        /// </summary>
        private const int HeartbeatStartupDelayMs = 4500;
        /// <summary>
        /// Timeout applied to every HttpClient that PostJsonAuthorizedAsync creates.
        /// </summary>
        private const int HttpTimeoutSeconds = 3;

        /// <summary>
        /// Stops sending heartbeats after the plugin observes a revoked session.
        /// </summary>
        public static void NotifyAuthorizationRevoked()
        {
            // The flag is set first because the send paths read it before anything else. Once it
            // is set, the timing change below only matters to code that looks at the schedule.
            Interlocked.Exchange(ref _authorizationRevoked, 1);
            try
            {
                // MaxValue makes the unforced timing test next > now true for any clock value.
                // Forced kicks skip that test but still stop at the revoked flag.
                Interlocked.Exchange(
                    ref _nextHeartbeatAfterUtcTicks,
                    DateTime.MaxValue.Ticks);
            }
            catch
            {
                // Best effort only. The authorization flag is the authority for
                // the immediate transport suppression path.
            }

            SaBinaryBlackBoxLog.Record(
                "BindingClient",
                "AuthorizationRevoked.StopHeartbeat",
                SaBinaryBlackBoxLog.Level.Warn);
        }


        /// <summary>
        /// Re-enables heartbeats after authorization has been restored.
        /// </summary>
        public static void NotifyAuthorizationRestored()
        {
            // Clearing the flag comes first, so a send racing with this call is not still blocked
            // when the schedule reopens.
            Interlocked.Exchange(ref _authorizationRevoked, 0);

            try
            {
                // Zero puts the next allowed time in the past, so the next unforced KickHeartbeat
                // sends at once instead of waiting out the old deferral.
                Interlocked.Exchange(ref _nextHeartbeatAfterUtcTicks, 0L);
            }
            catch
            {
                // Best effort only. The immediate authorization flag is the
                // transport gate; timing state is advisory.
            }

            SaBinaryBlackBoxLog.Record(
                "BindingClient",
                "AuthorizationRestored.ResumeHeartbeat",
                SaBinaryBlackBoxLog.Level.Info);
        }

        public static void Start()
        {
            SaBinaryBlackBoxLog.Record(
                "BindingClient",
                "Start",
                SaBinaryBlackBoxLog.Level.Info);

            // Atomic check-and-set from 0 to 1, so two threads calling Start together still
            // schedule only one startup heartbeat.
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
            {
                SaBinaryBlackBoxLog.Record(
                    "BindingClient",
                    "Start.AlreadyStarted",
                    SaBinaryBlackBoxLog.Level.Info);

                return;
            }

            // Fire-and-forget: Start returns at once, and any exception inside the task is
            // swallowed. The heartbeat runs about 4.5 s later with force set, so it ignores the
            // schedule but not the revoked flag.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(HeartbeatStartupDelayMs).ConfigureAwait(false);
                    await SendHeartbeatIfAllowedAsync("startup", true)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // Best effort only.
                }
            });
        }

        /// <summary>
        /// Requests an unforced heartbeat. It sends only if the scheduled time has passed and no
        /// other heartbeat is running; otherwise the request quietly does nothing.
        /// </summary>
        public static void KickHeartbeat(string reason)
        {
            SaBinaryBlackBoxLog.Record(
                "BindingClient",
                "KickHeartbeat",
                SaBinaryBlackBoxLog.Level.Info,
                "reason",
                reason);

            Task.Run(async () =>
            {
                try
                {
                    await SendHeartbeatIfAllowedAsync(reason, false)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // Best effort only.
                }
            });
        }

        /// <summary>
        /// Like KickHeartbeat, but skips the schedule check. A heartbeat already in flight or a
        /// revoked authorization still suppresses it.
        /// </summary>
        public static void KickHeartbeatForce(string reason)
        {
            SaBinaryBlackBoxLog.Record(
                "BindingClient",
                "KickHeartbeatForce",
                SaBinaryBlackBoxLog.Level.Info,
                "reason",
                reason);

            Task.Run(async () =>
            {
                try
                {
                    await SendHeartbeatIfAllowedAsync(reason, true)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // Best effort only.
                }
            });
        }

        /// <summary>
        /// Short overload that passes a null errorCode. SafeText turns that into a JSON null in the
        /// body.
        /// </summary>
        public static void ReportUpdateReceipt(
            string state,
            string fromVersion,
            string toVersion,
            string releaseId,
            string message)
        {
            ReportUpdateReceipt(state, fromVersion, toVersion, releaseId, null, message);
        }

        /// <summary>
        /// Logs every call, including those with a blank state. Only a non-blank state leads to a
        /// background send.
        /// </summary>
        public static void ReportUpdateReceipt(
            string state,
            string fromVersion,
            string toVersion,
            string releaseId,
            string errorCode,
            string message)
        {
            SaBinaryBlackBoxLog.Record(
                "BindingClient",
                "ReportUpdateReceipt",
                SaBinaryBlackBoxLog.Level.Info,
                "state",
                state,
                "fromVersion",
                fromVersion,
                "toVersion",
                toVersion,
                "releaseId",
                releaseId,
                "errorCode",
                errorCode,
                "message",
                message);

            if (string.IsNullOrWhiteSpace(state))
                return;

            Task.Run(async () =>
            {
                try
                {
                    await SendUpdateReceiptAsync(
                        state,
                        fromVersion,
                        toVersion,
                        releaseId,
                        errorCode,
                        message)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // Best effort only.
                }
            });
        }

        /// <summary>
        /// The cache file sits in the app domain's base directory. If building that path throws, a
        /// bare relative name is used, which resolves against the current working directory.
        /// </summary>
        public static string GetCachedPolicyPath()
        {
            try
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sa.client_policy.json");
            }
            catch
            {
                return "sa.client_policy.json";
            }
        }

        /// <summary>
        /// Shared heartbeat path for the startup, normal and forced kicks. Only forced callers skip
        /// the timing gate, and every gate that fails returns without sending.
        /// </summary>
        private static async Task SendHeartbeatIfAllowedAsync(string reason, bool force)
        {
            // The flag is claimed before any other check, so the finally block below always
            // releases it, even on an early return.
            if (Interlocked.CompareExchange(ref _heartbeatRunning, 1, 0) != 0)
                return;

            try
            {
                // A revoked authorization returns without deferring, so the schedule stays as
                // NotifyAuthorizationRevoked set it.
                if (Volatile.Read(ref _authorizationRevoked) == 1)
                {
                    SaBinaryBlackBoxLog.Record(
                        "BindingClient",
                        "Heartbeat.SkipAuthorizationRevoked",
                        SaBinaryBlackBoxLog.Level.Info,
                        "reason",
                        reason);

                    return;
                }

                if (!force)
                {
                    // Example: if the last success deferred 600 s, next is now0 plus 6,000,000,000
                    // ticks. An unforced kick five minutes later sees next > now and returns.
                    long now = DateTime.UtcNow.Ticks;
                    long next = Interlocked.Read(ref _nextHeartbeatAfterUtcTicks);
                    if (next > now)
                        return;
                }

                string token = GetTokenOrEmpty();
                if (string.IsNullOrWhiteSpace(token))
                {
                    SaBinaryBlackBoxLog.Record(
                        "BindingClient",
                        "Heartbeat.SkipNoToken",
                        SaBinaryBlackBoxLog.Level.Info,
                        "reason",
                        reason);

                    // Having no token yet is treated as a normal state, so the shorter 10-minute
                    // wait applies rather than the error backoff.
                    DeferHeartbeat(HeartbeatMinSeconds);
                    return;
                }

                string device = GetDeviceOrEmpty();
                if (string.IsNullOrWhiteSpace(device))
                {
                    SaBinaryBlackBoxLog.Record(
                        "BindingClient",
                        "Heartbeat.SkipNoDevice",
                        SaBinaryBlackBoxLog.Level.Warn,
                        "reason",
                        reason);

                    DeferHeartbeat(HeartbeatErrorBackoffSeconds);
                    return;
                }

                if (!IsNetworkAvailable())
                {
                    DeferHeartbeat(HeartbeatErrorBackoffSeconds);
                    return;
                }

                string body = BuildHeartbeatJson(device, reason);
                // Exceptions from the transport are not caught in that method; they reach the
                // catch block below, which applies the 30-minute backoff.
                PostResult result = await PostJsonAuthorizedAsync(
                        "/api/client/heartbeat",
                        token,
                        body)
                    .ConfigureAwait(false);

                SaBinaryBlackBoxLog.Record(
                    "BindingClient",
                    "Heartbeat.PostResult",
                    result.Ok
                        ? SaBinaryBlackBoxLog.Level.Info
                        : SaBinaryBlackBoxLog.Level.Warn,
                    "status",
                    result.StatusCode,
                    "ok",
                    result.Ok,
                    "reason",
                    reason);

                // Only a success status writes the policy cache and keeps the 10-minute rhythm.
                // Every other status code falls to the 30-minute backoff.
                if (result.Ok)
                {
                    // The policy is cached before the schedule moves. A failure while writing it
                    // is swallowed and does not change the success path.
                    TryWritePolicyFromHeartbeatResponse(result.ResponseText);
                    SaBlackBoxUploadClient.NotifyNetworkAvailable("heartbeat");
                    DeferHeartbeat(HeartbeatMinSeconds);
                }
                else if (result.StatusCode == 401 || result.StatusCode == 403)
                {
                    DeferHeartbeat(HeartbeatErrorBackoffSeconds);
                }
                else
                {
                    DeferHeartbeat(HeartbeatErrorBackoffSeconds);
                }
            }
            catch
            {
                DeferHeartbeat(HeartbeatErrorBackoffSeconds);
            }
            finally
            {
                Interlocked.Exchange(ref _heartbeatRunning, 0);
            }
        }

        /// <summary>
        /// Same gates as the heartbeat except timing, but every failed gate returns without
        /// retrying or scheduling anything. A failed receipt is therefore lost.
        /// </summary>
        private static async Task SendUpdateReceiptAsync(
            string state,
            string fromVersion,
            string toVersion,
            string releaseId,
            string errorCode,
            string message)
        {
            if (Interlocked.CompareExchange(ref _receiptRunning, 1, 0) != 0)
                return;

            try
            {
                if (Volatile.Read(ref _authorizationRevoked) == 1)
                    return;

                string token = GetTokenOrEmpty();
                if (string.IsNullOrWhiteSpace(token))
                    return;

                string device = GetDeviceOrEmpty();
                if (string.IsNullOrWhiteSpace(device))
                    return;

                if (!IsNetworkAvailable())
                    return;

                string body = BuildUpdateReceiptJson(
                    device,
                    state,
                    fromVersion,
                    toVersion,
                    releaseId,
                    errorCode,
                    message);

                PostResult result = await PostJsonAuthorizedAsync(
                        "/api/client-update/receipt",
                        token,
                        body)
                    .ConfigureAwait(false);

                // A non-success status is ignored here. Revocation for 401 or 403 has already been
                // reported inside PostJsonAuthorizedAsync.
                if (result.Ok)
                    SaBlackBoxUploadClient.NotifyNetworkAvailable("update-receipt");
            }
            catch
            {
                // Best effort only.
            }
            finally
            {
                Interlocked.Exchange(ref _receiptRunning, 0);
            }
        }

        /// <summary>
        /// Builds a flat JSON object with every value as a string or null. deviceHash and device
        /// carry the same value.
        /// </summary>
        private static string BuildHeartbeatJson(string device, string reason)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            AppendJson(sb, "deviceHash", device);
            sb.Append(',');
            AppendJson(sb, "device", device);
            sb.Append(',');
            AppendJson(sb, "deviceName", Environment.MachineName);
            sb.Append(',');
            AppendJson(sb, "pluginVersion", SaClientBuildInfo.ProductVersion);
            sb.Append(',');
            AppendJson(sb, "appVersion", SaClientBuildInfo.AppVersion);
            sb.Append(',');
            AppendJson(sb, "clientPlatform", SaClientBuildInfo.ClientPlatform);
            sb.Append(',');
            // The OS string is whitespace-normalized and cut to 128 characters. A blank value
            // becomes null.
            AppendJson(sb, "os", SafeText(Environment.OSVersion.VersionString, 128));
            sb.Append(',');
            AppendJson(sb, "releaseId", SaClientBuildInfo.ReleaseId);
            sb.Append(',');
            AppendJson(sb, "dllSha256", SaClientBuildInfo.DllSha256);
            sb.Append(',');
            // The kick reason is sent as updateState, cut to 32 characters. For example, the
            // startup call sends "startup".
            AppendJson(sb, "updateState", SafeText(reason, 32));
            sb.Append(',');
            // Recomputed for each body, so both request kinds carry the same session id within one
            // UTC day.
            AppendJson(sb, "sessionId", GetSessionId());
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Free-text arguments are normalized and length-capped before encoding. Blank ones become
        /// JSON null instead of empty strings.
        /// </summary>
        private static string BuildUpdateReceiptJson(
            string device,
            string state,
            string fromVersion,
            string toVersion,
            string releaseId,
            string errorCode,
            string message)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            AppendJson(sb, "deviceHash", device);
            sb.Append(',');
            AppendJson(sb, "device", device);
            sb.Append(',');
            AppendJson(sb, "pluginVersion", SaClientBuildInfo.ProductVersion);
            sb.Append(',');
            AppendJson(sb, "fromVersion", SafeText(fromVersion, 64));
            sb.Append(',');
            AppendJson(sb, "toVersion", SafeText(toVersion, 64));
            sb.Append(',');
            AppendJson(sb, "releaseId", SafeText(releaseId, 128));
            sb.Append(',');
            AppendJson(sb, "dllSha256", SaClientBuildInfo.DllSha256);
            sb.Append(',');
            AppendJson(sb, "state", SafeText(state, 32));
            sb.Append(',');
            AppendJson(sb, "errorCode", SafeText(errorCode, 96));
            sb.Append(',');
            // The message is cut to 500 characters after its whitespace runs are collapsed.
            AppendJson(sb, "message", SafeText(message, 500));
            sb.Append(',');
            AppendJson(sb, "sessionId", GetSessionId());
            sb.Append('}');
            return sb.ToString();
        }

        private static async Task<PostResult> PostJsonAuthorizedAsync(
            string relativePath,
            string bearerToken,
            string body)
        {
            // Default result if fields are never filled: not ok, status 0 and empty text.
            PostResult result = new PostResult
            {
                Ok = false,
                StatusCode = 0,
                ResponseText = String.Empty
            };

            // A new HttpClient is created and disposed for each call. The 3 s timeout and the
            // plugin headers therefore apply to this request only.
            using (HttpClient http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(HttpTimeoutSeconds);
                // TryAddWithoutValidation skips header format checks, so build-info values go out
                // exactly as stored.
                http.DefaultRequestHeaders.TryAddWithoutValidation(
                    "X-Plugin-Version",
                    SaClientBuildInfo.ProductVersion);

                http.DefaultRequestHeaders.TryAddWithoutValidation(
                    "X-Plugin-Sha256",
                    SaClientBuildInfo.DllSha256);

                http.DefaultRequestHeaders.TryAddWithoutValidation(
                    "X-Client-Platform",
                    SaClientBuildInfo.ClientPlatform);

                Stopwatch requestTimer = Stopwatch.StartNew();

                // The body falls back to "{}" when null. The bearer token and server base are
                // passed through to the transport helper.
                SaAuthTransport.Result transportResult = await SaAuthTransport.PostJsonAsync(
                        http,
                        SaLicenseClient.ServerBase,
                        relativePath,
                        body ?? "{}",
                        bearerToken)
                    .ConfigureAwait(false);

                result.StatusCode = transportResult.StatusCode;
                // A null body becomes an empty string, so later byte counts and the policy parse
                // never receive null.
                result.ResponseText = transportResult.Body ?? String.Empty;

                // The timer is stopped after the transport call returns, so the logged duration
                // covers the whole POST.
                requestTimer.Stop();

                result.Ok = transportResult.IsSuccessStatusCode;

                // Only 401 and 403 are forwarded as rejections, with the status, body and path. An
                // exception there is swallowed so the log line below still runs.
                if (!result.Ok &&
                    (result.StatusCode == 401 || result.StatusCode == 403))
                {
                    try
                    {
                        QuantumRevocationGuard.ObserveAuthorizedEndpointRejection(
                            result.StatusCode,
                            result.ResponseText,
                            relativePath);
                    }
                    catch
                    {
                        // best effort; continue to diagnostic log
                    }
                }

                // The log records sizes in UTF-8 bytes, never content. The token appears only as
                // "<redacted>" or an empty string.
                SaBinaryBlackBoxLog.RecordHttp(
                    "BindingClient",
                    "PostJsonAuthorized.Result",
                    "POST",
                    relativePath,
                    result.StatusCode,
                    requestTimer.ElapsedMilliseconds,
                    result.Ok,
                    body != null ? Encoding.UTF8.GetByteCount(body) : 0,
                    result.ResponseText != null
                        ? Encoding.UTF8.GetByteCount(result.ResponseText)
                        : 0,
                    "bearerToken",
                    string.IsNullOrEmpty(bearerToken) ? "" : "<redacted>",
                    "transportProtected",
                    true);

                return result;
            }
        }

        /// <summary>
        /// Wraps the response's policy object with a receive time and writes it to the cache path.
        /// A missing or non-object policy leaves the existing cache file as it is.
        /// </summary>
        private static void TryWritePolicyFromHeartbeatResponse(string responseText)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(responseText))
                    return;

                string policyJson = ExtractObject(responseText, "policy");
                if (string.IsNullOrWhiteSpace(policyJson))
                    return;

                // The policy substring is embedded verbatim, not re-encoded. Result shape:
                // {"receivedAtUtc":"<round-trip UTC time>","policy":{...}}.
                string cached =
                    "{\"receivedAtUtc\":\"" + JsonEscape(DateTime.UtcNow.ToString("O")) +
                    "\",\"policy\":" + policyJson + "}";

                AtomicWriteAllText(GetCachedPolicyPath(), cached);

                Interlocked.Exchange(
                    ref _nextPolicyAfterUtcTicks,
                    DateTime.UtcNow.AddMinutes(10).Ticks);
            }
            catch
            {
                // Best effort only.
            }
        }

        /// <summary>
        /// Returns the first object value found after a matching quoted key, including its braces,
        /// or null. The key match ignores case.
        /// </summary>
        private static string ExtractObject(string json, string key)
        {
            try
            {
                if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
                    return null;

                string needle = "\"" + key + "\"";
                int keyIdx = json.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
                if (keyIdx < 0)
                    return null;

                // The first colon after the key text is assumed to separate it from its value.
                int colonIdx = json.IndexOf(':', keyIdx);
                if (colonIdx < 0)
                    return null;

                int i = colonIdx + 1;
                while (i < json.Length && char.IsWhiteSpace(json[i]))
                    i++;

                // Leading whitespace is skipped, and any value that does not start with { yields
                // null, including arrays, strings and null.
                if (i >= json.Length || json[i] != '{')
                    return null;

                int start = i;
                int depth = 0;
                bool inString = false;
                bool esc = false;

                // Brace-depth scan that ignores braces inside strings and honours backslash
                // escapes. Example: for {"policy":{"a":"}","b":{}}} it returns {"a":"}","b":{}}
                // because the quoted } is skipped.
                for (int p = i; p < json.Length; p++)
                {
                    char c = json[p];

                    if (inString)
                    {
                        if (esc)
                            esc = false;
                        else if (c == '\\')
                            esc = true;
                        else if (c == '"')
                            inString = false;

                        continue;
                    }

                    if (c == '"')
                    {
                        inString = true;
                        continue;
                    }

                    if (c == '{')
                    {
                        depth++;
                        continue;
                    }

                    if (c == '}')
                    {
                        depth--;
                        // Depth starts at 0 and the first character is {, so a result of 0 marks
                        // the brace that closes the starting one.
                        if (depth == 0)
                            return json.Substring(start, p - start + 1);
                    }
                }
            }
            catch
            {
                // Fall back to no extracted object.
            }

            return null;
        }

        /// <summary>
        /// A null token or any exception becomes "", which every send path treats as no token.
        /// </summary>
        private static string GetTokenOrEmpty()
        {
            try
            {
                return QuantumAuthState.Token ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static string GetDeviceOrEmpty()
        {
            try
            {
                // The device value is looked up from the application base directory. An empty
                // result makes both send paths stop.
                return ZentaTia.Protect.SaDeviceIdentity.GetDeviceB64OrEmpty(
                    AppDomain.CurrentDomain.BaseDirectory);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds "s_" followed by 24 hex characters. The hashed input joins the device, email and
        /// UTC date, so the id stays fixed for one device and user through a UTC day.
        /// </summary>
        private static string GetSessionId()
        {
            try
            {
                string device = GetDeviceOrEmpty();
                string email = "";

                try
                {
                    email = QuantumAuthState.Email ?? "";
                }
                catch
                {
                }

                // The input always contains the two separators and the date, so ShortHash gets a
                // non-blank string and does not fall back to "unknown" from here.
                return "s_" + ShortHash(device + "|" + email + "|" + DateTime.UtcNow.ToString("yyyyMMdd"));
            }
            catch
            {
                return "s_unknown";
            }
        }

        private static bool IsNetworkAvailable()
        {
            try
            {
                return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
            }
            catch
            {
                // If the platform check throws, the network counts as available and the POST is
                // attempted.
                return true;
            }
        }

        private static void DeferHeartbeat(int seconds)
        {
            try
            {
                // Schedules from the current time, not from the previous deadline. Example: a
                // failure at time T sets the next allowed time to T + 1800 s.
                Interlocked.Exchange(
                    ref _nextHeartbeatAfterUtcTicks,
                    DateTime.UtcNow.AddSeconds(seconds).Ticks);
            }
            catch
            {
                // Best effort.
            }
        }

        /// <summary>
        /// Writes to path + ".tmp" first, then swaps it in, so readers do not see a half-written
        /// file. Any failure is swallowed.
        /// </summary>
        private static void AtomicWriteAllText(string path, string text)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);

                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                string tmp = path + ".tmp";

                // Written as UTF-8 without a byte-order mark, and a null text becomes an empty
                // file.
                File.WriteAllText(tmp, text ?? "", new UTF8Encoding(false));

                if (File.Exists(path))
                {
                    try
                    {
                        // Used only when the target exists. If the replace throws, the code falls
                        // through to a plain move, and any error there is swallowed by the outer
                        // catch.
                        File.Replace(tmp, path, null);
                        return;
                    }
                    catch
                    {
                        // Fall through to move fallback.
                    }
                }

                File.Move(tmp, path);
            }
            catch
            {
                // Best effort only.
            }
        }

        /// <summary>
        /// Writes "key": followed by the escaped string, or the bare literal null when the value is
        /// null.
        /// </summary>
        private static void AppendJson(StringBuilder sb, string key, string value)
        {
            sb.Append('"').Append(JsonEscape(key)).Append("\":");

            if (value == null)
                sb.Append("null");
            else
                sb.Append('"').Append(JsonEscape(value)).Append('"');
        }

        private static string JsonEscape(string s)
        {
            if (s == null)
                return "";

            // Backslashes are doubled first, so the backslashes added before quotes are not
            // doubled again. CR, LF and tab become spaces, and no other characters are changed.
            return s
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\t", " ");
        }

        /// <summary>
        /// Returns null for null or blank input. Otherwise it trims, turns CR, LF and tab into
        /// spaces, collapses runs of spaces and truncates to max.
        /// </summary>
        private static string SafeText(string text, int max)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            string safe = text
                .Trim()
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\t", " ");

            // Repeats until no double space remains. Example: "a \n\n b" becomes "a    b" and then
            // "a b".
            while (safe.Contains("  "))
                safe = safe.Replace("  ", " ");

            // Truncation comes last, so max counts characters after normalization.
            if (safe.Length > max)
                safe = safe.Substring(0, max);

            return safe;
        }

        private static string ShortHash(string text)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text))
                    return "unknown";

                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                    StringBuilder result = new StringBuilder();

                    // Only the first 12 of the 32 SHA-256 bytes are kept, and each is written as
                    // two lowercase hex digits, giving 24 characters.
                    for (int i = 0; i < 12 && i < hash.Length; i++)
                        result.Append(hash[i].ToString("x2"));

                    return result.ToString();
                }
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Holds the result of one authorized POST. Ok mirrors the transport's success flag, and
        /// ResponseText is never null once PostJsonAuthorizedAsync has filled it.
        /// </summary>
        private sealed class PostResult
        {
            public bool Ok;
            public int StatusCode;
            public string ResponseText;
        }
    }
}
