using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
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
    /// Fetches the black-box encryption envelope from the log server with the signed-in user's
    /// token and caches it. The server answers {"payload","sig"} signed like the licence; the
    /// payload names the purpose, a key id, the black-box RSA public key (PEM) and its expiry.
    /// Only a verified envelope reaches the cache, which holds the key id, the public key as
    /// .NET RSA XML and the expiry, DPAPI-protected for the current user. Without a token the
    /// fetch waits and the writer keeps records queued.
    /// </summary>
    internal static class SaBlackBoxKeyClient
    {
        internal const string EnvelopePath = "/api/client-logs/envelope";
        internal const string EnvelopePurpose = "RWPG-BLACKBOX-ENVELOPE-V1";
        private const string CacheFileName = "blackbox-envelope.bin";
        private const int RefreshMinIntervalSeconds = 60;
        private static readonly byte[] CacheEntropy = Encoding.UTF8.GetBytes("RWPG.BlackBox.Envelope.v1");
        private static readonly object Sync = new object();
        private static string _cachedKeyId;
        private static string _cachedPublicKeyXml;
        private static DateTime _cachedExpiresUtc = DateTime.MinValue;
        private static int _refreshing;
        private static long _lastRefreshUtcTicks;
        private static string _lastFailureReason = string.Empty;

        internal static string LastFailureReason
        {
            get { return _lastFailureReason ?? string.Empty; }
        }

        internal static string ResolveBlackBoxDataRoot()
        {
            string root;
            try { root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
            catch { root = null; }
            if (string.IsNullOrWhiteSpace(root)) root = Path.GetTempPath();
            return Path.Combine(root, "RalriTro", "MissionPlanner", "BlackBox");
        }

        private static string CachePath
        {
            get { return Path.Combine(ResolveBlackBoxDataRoot(), CacheFileName); }
        }

        /// <summary>
        /// The log server is the licence server (SaLicenseClient.ServerBase). HTTPS only; plain
        /// HTTP only to loopback with SA_BLACKBOX_ALLOW_INSECURE_LOCAL=1. Throws otherwise.
        /// </summary>
        internal static string BuildSecureApiUrl(string path)
        {
            string serverBase = SaLicenseClient.ServerBase;
            Uri uri = new Uri(serverBase, UriKind.Absolute);
            bool https = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            bool devLoopback = uri.IsLoopback && string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Environment.GetEnvironmentVariable("SA_BLACKBOX_ALLOW_INSECURE_LOCAL"), "1", StringComparison.Ordinal);
            if (!https && !devLoopback)
                throw new InvalidOperationException("black-box endpoint requires HTTPS: " + uri.GetLeftPart(UriPartial.Authority));
            return serverBase.TrimEnd('/') + path;
        }

        /// <summary>
        /// A loopback HTTP endpoint stands for a local TLS-terminating proxy; the header tells it
        /// the client meant HTTPS.
        /// </summary>
        internal static void ConfigureLoopbackForwardedHttpsHeader(HttpClient http, string url)
        {
            Uri uri;
            if (http != null && Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.IsLoopback &&
                string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-Forwarded-Proto", "https");
        }

        internal static string GetBootstrapEndpointForStatus()
        {
            try { return BuildSecureApiUrl(EnvelopePath); }
            catch (Exception ex) { return "unavailable: " + ex.Message; }
        }

        internal static bool HasUsableCachedEnvelope()
        {
            string keyId, xml, reason;
            return TryGetCachedEnvelope(out keyId, out xml, out reason);
        }

        internal static bool TryGetCachedEnvelope(out string keyId, out string publicKeyXml, out string reason)
        {
            reason = null;
            lock (Sync)
            {
                if (string.IsNullOrWhiteSpace(_cachedPublicKeyXml)) LoadCacheNoLock();
                keyId = _cachedKeyId;
                publicKeyXml = _cachedPublicKeyXml;
                if (string.IsNullOrWhiteSpace(publicKeyXml))
                {
                    reason = string.IsNullOrWhiteSpace(_lastFailureReason) ? "no black-box encryption envelope cached yet" : _lastFailureReason;
                    return false;
                }
                if (_cachedExpiresUtc != DateTime.MinValue && DateTime.UtcNow >= _cachedExpiresUtc)
                {
                    reason = "black-box encryption envelope expired";
                    return false;
                }
                return true;
            }
        }

        private static void LoadCacheNoLock()
        {
            try
            {
                if (!File.Exists(CachePath)) return;
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(CachePath), CacheEntropy, DataProtectionScope.CurrentUser);
                Dictionary<string, object> map = SaLicenseVerifier.ParseObject(Encoding.UTF8.GetString(plain));
                _cachedKeyId = SaLicenseVerifier.GetString(map, "keyId");
                _cachedPublicKeyXml = SaLicenseVerifier.GetString(map, "publicKeyXml");
                long ticks = SaLicenseVerifier.GetLong(map, "expiresUtcTicks");
                _cachedExpiresUtc = ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue;
            }
            catch (Exception ex)
            {
                _lastFailureReason = "cached envelope unreadable: " + ex.Message;
            }
        }

        /// <summary>Caches an envelope that has already been verified.</summary>
        internal static void StoreVerifiedEnvelope(string keyId, string publicKeyXml, DateTime expiresUtc)
        {
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "keyId", keyId ?? string.Empty }, { "publicKeyXml", publicKeyXml ?? string.Empty },
                { "expiresUtcTicks", expiresUtc == DateTime.MinValue ? 0L : expiresUtc.ToUniversalTime().Ticks }
            });
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), CacheEntropy, DataProtectionScope.CurrentUser);
            lock (Sync)
            {
                Directory.CreateDirectory(ResolveBlackBoxDataRoot());
                File.WriteAllBytes(CachePath, cipher);
                _cachedKeyId = keyId;
                _cachedPublicKeyXml = publicKeyXml;
                _cachedExpiresUtc = expiresUtc == DateTime.MinValue ? DateTime.MinValue : expiresUtc.ToUniversalTime();
                _lastFailureReason = string.Empty;
            }
        }

        internal static void KickRefreshIfNeeded(string token)
        {
            if (HasUsableCachedEnvelope()) return;
            if (string.IsNullOrWhiteSpace(token))
            {
                _lastFailureReason = "auth-wait: the black-box key needs a signed-in user";
                return;
            }
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastRefreshUtcTicks);
            if (last > 0 && now - last < TimeSpan.FromSeconds(RefreshMinIntervalSeconds).Ticks) return;
            if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0) return;
            Interlocked.Exchange(ref _lastRefreshUtcTicks, now);
            Task.Run(async () =>
            {
                try { await RefreshAsync(token).ConfigureAwait(false); }
                catch (Exception ex) { _lastFailureReason = "envelope fetch failed: " + ex.Message; }
                finally { Interlocked.Exchange(ref _refreshing, 0); }
            });
        }

        private static async Task RefreshAsync(string token)
        {
            string url = BuildSecureApiUrl(EnvelopePath);
            string body = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "deviceHash", SaLicenseClient.GetRequestDeviceOrEmpty() },
                { "sessionId", SaBinaryBlackBoxLog.CurrentSessionId.ToString("N") },
                { "pluginVersion", SaClientBuildInfo.ProductVersion }
            });
            string responseText;
            int status;
            using (HttpClient http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(12);
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Trim());
                ConfigureLoopbackForwardedHttpsHeader(http, url);
                using (StringContent content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await http.PostAsync(url, content).ConfigureAwait(false))
                {
                    status = (int)response.StatusCode;
                    responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            if (status < 200 || status > 299)
            {
                _lastFailureReason = "envelope refused: HTTP " + status;
                return;
            }

            string pem, reason;
            byte[] payload;
            if (!SaAuthorizationIntegrityGuard.TryReadProtectedText(SaAuthorizationIntegrityGuard.PublicKeyPath, out pem, out reason) ||
                !SaLicenseTrustAnchor.TryValidateCandidatePublicKey(pem, out reason) ||
                !SaLicenseVerifier.TryVerifyEnvelope(pem, responseText, out payload, out reason))
            {
                _lastFailureReason = "envelope rejected: " + reason;
                return;
            }
            Dictionary<string, object> map = SaLicenseVerifier.ParseObject(Encoding.UTF8.GetString(payload));
            RSAParameters key;
            if (!string.Equals(SaLicenseVerifier.GetString(map, "purpose"), EnvelopePurpose, StringComparison.Ordinal) ||
                !SaLicenseVerifier.TryParsePublicKeyPem(SaLicenseVerifier.GetString(map, "publicKeyPem"), out key))
            {
                _lastFailureReason = "envelope rejected: wrong purpose or key";
                return;
            }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(key);
                StoreVerifiedEnvelope(SaLicenseVerifier.GetString(map, "keyId"), rsa.ToXmlString(false), SaLicenseVerifier.GetUtc(map, "expiresAt"));
            }
        }
    }
}
