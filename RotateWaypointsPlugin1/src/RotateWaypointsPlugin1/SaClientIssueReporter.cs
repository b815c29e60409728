using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Authorization issues for the support back end. Each issue goes to the black box at once;
    /// the same code and message are folded into one pending event with a count, and the pending
    /// events go to the log server as one batch (/api/client-logs/batch) when a user is signed
    /// in. Without a session, or on any refusal, they stay pending (at most 64 kinds).
    /// </summary>
    internal static class SaClientIssueReporter
    {
        private const string BatchPath = "/api/client-logs/batch";
        private const int MaxPendingEvents = 64;
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Dictionary<string, object>> Pending = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        private static int _uploading;
        private static long _sequence;

        internal static void ReportAuthIssue(string level, string code, string category, string module, string message, string endpoint, int? statusCode)
        {
            string lvl = string.IsNullOrWhiteSpace(level) ? "info" : level.Trim().ToLowerInvariant();
            try
            {
                SaBinaryBlackBoxLog.Record("Auth", "Issue." + (code ?? "UNKNOWN"),
                    lvl == "error" ? SaBinaryBlackBoxLog.Level.Error : lvl == "warn" ? SaBinaryBlackBoxLog.Level.Warn : SaBinaryBlackBoxLog.Level.Info,
                    "category", category, "module", module, "message", message, "endpoint", endpoint, "status", statusCode.HasValue ? statusCode.Value : -1);
            }
            catch { }

            string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            string fingerprint = (code ?? string.Empty) + "|" + SaBinaryBlackBoxLog.Fingerprint(message ?? string.Empty);
            lock (Sync)
            {
                Dictionary<string, object> existing;
                if (Pending.TryGetValue(fingerprint, out existing))
                {
                    existing["count"] = (int)existing["count"] + 1;
                    existing["lastSeenUtc"] = now;
                    return;
                }
                if (Pending.Count >= MaxPendingEvents) return;
                Pending[fingerprint] = new Dictionary<string, object>
                {
                    { "level", lvl }, { "category", category ?? string.Empty }, { "code", code ?? string.Empty },
                    { "fingerprint", fingerprint }, { "endpoint", endpoint ?? string.Empty }, { "module", module ?? string.Empty },
                    { "count", 1 }, { "message", message ?? string.Empty },
                    { "sample", statusCode.HasValue ? "status=" + statusCode.Value.ToString(CultureInfo.InvariantCulture) : string.Empty },
                    { "firstSeenUtc", now }, { "lastSeenUtc", now }
                };
            }
        }

        internal static void KickUploadIfNeeded()
        {
            lock (Sync) { if (Pending.Count == 0) return; }
            string token;
            if (!QuantumAuthState.TryGetCachedSession(out token, out _)) return;
            if (Interlocked.CompareExchange(ref _uploading, 1, 0) != 0) return;
            Task.Run(async () =>
            {
                try { await UploadAsync(token).ConfigureAwait(false); }
                catch { }
                finally { Interlocked.Exchange(ref _uploading, 0); }
            });
        }

        private static async Task UploadAsync(string token)
        {
            Dictionary<string, int> sentCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            List<object> events = new List<object>();
            lock (Sync)
            {
                foreach (KeyValuePair<string, Dictionary<string, object>> item in Pending)
                {
                    sentCounts[item.Key] = (int)item.Value["count"];
                    events.Add(new Dictionary<string, object>(item.Value));
                }
            }
            string device = SaLicenseClient.GetRequestDeviceOrEmpty();
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "batchId", "auth-" + Guid.NewGuid().ToString("N") }, { "clientId", device }, { "deviceHash", device },
                { "sessionId", SaBinaryBlackBoxLog.CurrentSessionId.ToString("N") }, { "pluginVersion", SaClientBuildInfo.ProductVersion },
                { "appVersion", SaClientBuildInfo.AppVersion }, { "os", Environment.OSVersion.VersionString },
                { "sequence", Interlocked.Increment(ref _sequence) }, { "compressed", false }, { "droppedLowLogs", 0 }, { "events", events }
            });

            string url = SaBlackBoxKeyClient.BuildSecureApiUrl(BatchPath);
            using (HttpClient http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(12);
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Trim());
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-Plugin-Version", SaClientBuildInfo.ProductVersion);
                SaBlackBoxKeyClient.ConfigureLoopbackForwardedHttpsHeader(http, url);
                using (StringContent body = new StringContent(json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await http.PostAsync(url, body).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) return;
                }
            }
            lock (Sync)
            {
                foreach (KeyValuePair<string, int> sent in sentCounts)
                {
                    Dictionary<string, object> current;
                    // An event counted again while the batch was in flight stays for the next one.
                    if (Pending.TryGetValue(sent.Key, out current) && (int)current["count"] == sent.Value)
                        Pending.Remove(sent.Key);
                }
            }
        }
    }
}
