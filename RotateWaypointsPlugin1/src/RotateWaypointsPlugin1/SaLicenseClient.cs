using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using FenriVan.DoodleSprayPlugin;
using ZentaTia.Protect;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Licence-server client: device status, signed licence refresh, local offline decision and
    /// removal of the local authorization files. A licence from the server is written only after
    /// its key passes the trust anchor, its RSA-PSS signature verifies and it names this device.
    /// </summary>
    internal static class SaLicenseClient
    {
        internal const string ServerBaseVariable = "SA_SERVER_BASE_URL";
        internal const string ServerBaseFileName = "sa_server_base_url.txt";
        private const int HttpTimeoutSeconds = 12;
        private const int DefaultOfflineGraceDays = 7;

        internal sealed class DeviceStatusResult
        {
            public int StatusCode;
            public bool Allowed;
            public string Reason = string.Empty;
            public string Message = string.Empty;
            public string DeviceStatus = string.Empty;
            public string LicenseStatus = string.Empty;
            public bool ForceLogout;
            public string ForceLogoutReason = string.Empty;
            public int AuthProtocol;
            public long SessionGeneration;
            public long DeviceBindingGeneration;
            public string SignedDirectiveEnvelope = string.Empty;
        }

        internal sealed class OfflineLicenseDecision
        {
            public bool Allowed;
            public bool HasLocalLicense;
            public bool RequiresOnline;
            public string Reason = string.Empty;
            public string Message = string.Empty;
            public bool AuthorizationExpired;
            public bool OfflineRevalidationRequired;
            public DateTime AuthorizationExpiresAtUtc = DateTime.MinValue;
            public TimeSpan Remaining = TimeSpan.Zero;
        }

        private static string DataDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        internal static string LicensePath
        {
            get { return Path.Combine(DataDir, SaLicenseVerifier.LicenseFileName); }
        }

        /// <summary>
        /// The setting SA_SERVER_BASE_URL, else sa_server_base_url.txt beside the plug-in DLL,
        /// else the production base compiled into the build. Only absolute http(s) values count.
        /// </summary>
        internal static string ServerBase
        {
            get
            {
                string value = null;
                try { value = Environment.GetEnvironmentVariable(ServerBaseVariable); } catch { }
                if (!IsUsableBase(value))
                {
                    value = null;
                    try
                    {
                        string file = Path.Combine(Path.GetDirectoryName(typeof(SaLicenseClient).Assembly.Location) ?? string.Empty, ServerBaseFileName);
                        if (File.Exists(file)) value = File.ReadAllText(file, Encoding.UTF8);
                    }
                    catch { }
                }
                return (IsUsableBase(value) ? value : SaSecurityBuildConfig.ProductionServerBase).Trim().TrimEnd('/');
            }
        }

        private static bool IsUsableBase(string value)
        {
            Uri uri;
            return !string.IsNullOrWhiteSpace(value) && Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) && !string.IsNullOrEmpty(uri.Host);
        }

        internal static string GetRequestDeviceOrEmpty()
        {
            try
            {
                string device, reason;
                if (SaDeviceIdentity.TryGetCachedOrTrustedDeviceB64(out device) && !string.IsNullOrWhiteSpace(device)) return device;
                return SaDeviceIdentity.TryGetDeviceB64Silent(DataDir, out device, out reason) ? device : string.Empty;
            }
            catch { return string.Empty; }
        }

        internal static async Task<SaAuthTransport.Result> PostAsync(string path, Dictionary<string, object> body, string bearerToken)
        {
            using (HttpClient http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(HttpTimeoutSeconds);
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-Plugin-Version", SaClientBuildInfo.ProductVersion);
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-Plugin-Sha256", SaClientBuildInfo.DllSha256);
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Platform", SaClientBuildInfo.ClientPlatform);
                return await SaAuthTransport.PostJsonAsync(http, ServerBase, path, new JavaScriptSerializer().Serialize(body), bearerToken).ConfigureAwait(false);
            }
        }

        private static Dictionary<string, object> DeviceBody(string device, int offlineGraceDays)
        {
            return new Dictionary<string, object>
            {
                { "device", device ?? string.Empty },
                { "deviceHash", device ?? string.Empty },
                { "offlineGraceDays", offlineGraceDays },
                { "pluginVersion", SaClientBuildInfo.ProductVersion },
                { "sessionId", SaBinaryBlackBoxLog.CurrentSessionId.ToString("N") }
            };
        }

        internal static Dictionary<string, object> TryParse(string json)
        {
            try { return SaLicenseVerifier.ParseObject(json); }
            catch { return null; }
        }

        internal static async Task<DeviceStatusResult> CheckCurrentDeviceStatusAsync(string token, int offlineGraceDays)
        {
            SaBinaryBlackBoxLog.Record("AuthDevice", "CheckCurrentDeviceStatus.Begin", SaBinaryBlackBoxLog.Level.Info);
            DeviceStatusResult status = new DeviceStatusResult();
            try
            {
                SaAuthTransport.Result response = await PostAsync("/api/device/status", DeviceBody(GetRequestDeviceOrEmpty(), offlineGraceDays), token).ConfigureAwait(false);
                status.StatusCode = response.StatusCode;
                if (response.StatusCode == 0)
                {
                    status.Reason = "NETWORK_UNAVAILABLE";
                    status.Message = response.Body;
                    return status;
                }
                Dictionary<string, object> map = TryParse(response.Body);
                status.Allowed = response.IsSuccessStatusCode && SaLicenseVerifier.GetBool(map, "allowed");
                status.Reason = SaLicenseVerifier.GetString(map, "reason");
                if (string.IsNullOrWhiteSpace(status.Reason) && response.StatusCode == 401) status.Reason = "HTTP 401";
                status.Message = SaLicenseVerifier.GetString(map, "message");
                status.DeviceStatus = SaLicenseVerifier.GetString(map, "deviceStatus");
                status.LicenseStatus = SaLicenseVerifier.GetString(map, "licenseStatus");
                status.ForceLogout = SaLicenseVerifier.GetBool(map, "forceLogout");
                status.ForceLogoutReason = SaLicenseVerifier.GetString(map, "forceLogoutReason");
                status.AuthProtocol = (int)SaLicenseVerifier.GetLong(map, "authProtocol");
                status.SessionGeneration = SaLicenseVerifier.GetLong(map, "sessionGeneration");
                status.DeviceBindingGeneration = SaLicenseVerifier.GetLong(map, "deviceBindingGeneration");
                status.SignedDirectiveEnvelope = SaLicenseVerifier.GetString(map, "signedDirective");
                return status;
            }
            catch (Exception ex)
            {
                status.StatusCode = 0;
                status.Reason = "NETWORK_UNAVAILABLE";
                status.Message = ex.Message;
                return status;
            }
            finally
            {
                SaBinaryBlackBoxLog.Record("AuthDevice", "Status.Result", status.Allowed ? SaBinaryBlackBoxLog.Level.Info : SaBinaryBlackBoxLog.Level.Warn,
                    "status", status.StatusCode, "allowed", status.Allowed, "reason", status.Reason, "deviceStatus", status.DeviceStatus, "licenseStatus", status.LicenseStatus);
            }
        }

        internal static Task<SaLicenseFetchResult> RefreshLicenseWithSessionAsync(string token, string email, Action<string> progress, int offlineGraceDays)
        {
            SaBinaryBlackBoxLog.Record("AuthLicense", "RefreshWithSession.Begin", SaBinaryBlackBoxLog.Level.Info, "email", email);
            return RefreshAsync("/api/license/refresh", token, email, null, progress, offlineGraceDays);
        }

        /// <summary>
        /// Without a session: the current signed licence is the proof the server renews.
        /// </summary>
        internal static Task<SaLicenseFetchResult> RefreshLicenseWithOfflineProofAsync(string email, string[] requestedFeatures, Action<string> progress, int offlineGraceDays)
        {
            SaBinaryBlackBoxLog.Record("AuthLicense", "RefreshOfflineProof.Begin", SaBinaryBlackBoxLog.Level.Info, "email", email);
            return RefreshAsync("/api/license/refresh-offline", null, email, requestedFeatures, progress, offlineGraceDays);
        }

        private static async Task<SaLicenseFetchResult> RefreshAsync(string path, string token, string email, string[] features, Action<string> progress, int offlineGraceDays)
        {
            SaLicenseFetchResult result = new SaLicenseFetchResult();
            try
            {
                string device = GetRequestDeviceOrEmpty();
                Dictionary<string, object> body = DeviceBody(device, offlineGraceDays);
                body["email"] = email ?? string.Empty;
                body["features"] = features ?? new string[0];
                if (string.IsNullOrWhiteSpace(token))
                {
                    string current, ignored;
                    body["currentLicense"] = File.Exists(LicensePath) && SaAuthorizationIntegrityGuard.TryReadProtectedText(LicensePath, out current, out ignored) ? current : string.Empty;
                }
                if (progress != null) progress("正在向服务器请求授权文件…");
                SaAuthTransport.Result response = await PostAsync(path, body, token).ConfigureAwait(false);
                result.StatusCode = response.StatusCode;
                result.ResponseBody = response.Body ?? string.Empty;
                if (!response.IsSuccessStatusCode)
                {
                    string message = SaLicenseVerifier.GetString(TryParse(response.Body), "message");
                    result.Error = !string.IsNullOrWhiteSpace(message) ? message
                        : response.StatusCode == 0 ? response.Body : "HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture);
                    return result;
                }
                if (progress != null) progress("正在验证授权文件…");
                ApplySignedLicense(response.Body, device, result);
                return result;
            }
            catch (Exception ex)
            {
                result.Error = "授权刷新异常：" + ex.Message;
                return result;
            }
            finally
            {
                SaBinaryBlackBoxLog.Record("AuthLicense", "Refresh.Result", result.Ok ? SaBinaryBlackBoxLog.Level.Info : SaBinaryBlackBoxLog.Level.Warn,
                    "path", path, "status", result.StatusCode, "ok", result.Ok, "written", result.LicenseWritten, "error", result.Error);
            }
        }

        /// <summary>
        /// Writes sa.license.json and sa_license_public.pem only when the key passes the trust
        /// anchor, the envelope verifies, the purpose is the durable grant, it names this device
        /// and its generation is not older than one already seen.
        /// </summary>
        private static void ApplySignedLicense(string responseBody, string device, SaLicenseFetchResult result)
        {
            Dictionary<string, object> map = TryParse(responseBody);
            string envelope = SaLicenseVerifier.GetString(map, "license");
            string pem = SaLicenseVerifier.GetString(map, "publicKeyPem");
            string reason;
            if (string.IsNullOrWhiteSpace(envelope) || string.IsNullOrWhiteSpace(pem))
            {
                result.Error = "服务器未返回签名授权文件。";
                return;
            }
            if (!SaLicenseTrustAnchor.TryValidateCandidatePublicKey(pem, SaLicenseVerifier.GetString(map, "rootSha256"), out reason))
            {
                result.Error = reason;
                return;
            }
            byte[] payload;
            SaLicenseVerifier.LicenseInfo info;
            if (!SaLicenseVerifier.TryVerifyEnvelope(pem, envelope, out payload, out reason) ||
                !SaLicenseVerifier.TryParsePayload(Encoding.UTF8.GetString(payload), out info, out reason))
            {
                result.Error = "授权文件验签失败：" + reason;
                return;
            }
            if (!string.Equals(info.Purpose, SaLicenseVerifier.LicensePurpose, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(device) || !string.Equals(info.Device, device, StringComparison.Ordinal))
            {
                result.Error = "服务器返回的授权文件不属于当前设备。";
                return;
            }
            if (!SaAuthorizationIntegrityGuard.ValidateIncomingSignedLicenseGeneration(info, out reason))
            {
                result.Error = reason;
                return;
            }
            string pemPath = SaAuthorizationIntegrityGuard.PublicKeyPath;
            WriteProtectedAtomic(pemPath, pem);
            WriteProtectedAtomic(LicensePath, envelope);
            result.LicensePath = LicensePath;
            result.PublicKeyPath = pemPath;
            result.LicenseWritten = true;
            result.Ok = true;
            try { SaAuthorizationIntegrityGuard.RequestBackgroundValidation(); } catch { }
        }

        internal static void WriteProtectedAtomic(string path, string text)
        {
            byte[] bytes = SaProtectedAuthStorage.EncodeForDisk(path, text);
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        internal static int GetPreferredOfflineGraceDays()
        {
            try
            {
                string path = Path.Combine(DataDir, "sa.client_policy.json");
                if (File.Exists(path))
                {
                    Dictionary<string, object> root = TryParse(File.ReadAllText(path, Encoding.UTF8));
                    long days = SaLicenseVerifier.GetLong(TryParse(SaLicenseVerifier.GetString(root, "policy")), "offlineGraceDays");
                    if (days > 0) return (int)Math.Min(30L, days);
                }
            }
            catch { }
            return DefaultOfflineGraceDays;
        }

        internal static bool IsHardRevocationStatus(DeviceStatusResult status)
        {
            if (status == null || status.Allowed || status.StatusCode == 0 || status.StatusCode == 401) return false;
            return IsRevocationMarker(status.DeviceStatus, status.LicenseStatus, status.Reason);
        }

        internal static bool IsHardRevocationResponse(int statusCode, string responseBody, string error)
        {
            if (statusCode == 0 || statusCode == 401) return false;
            Dictionary<string, object> map = TryParse(responseBody);
            if (map == null || SaLicenseVerifier.GetBool(map, "allowed")) return false;
            return IsRevocationMarker(SaLicenseVerifier.GetString(map, "deviceStatus"), SaLicenseVerifier.GetString(map, "licenseStatus"), SaLicenseVerifier.GetString(map, "reason"));
        }

        private static bool IsRevocationMarker(string deviceStatus, string licenseStatus, string reason)
        {
            string d = (deviceStatus ?? string.Empty).Trim().ToLowerInvariant();
            string l = (licenseStatus ?? string.Empty).Trim().ToLowerInvariant();
            string r = (reason ?? string.Empty).Trim().ToUpperInvariant();
            return d == "revoked" || d == "deleted" || l == "none" || l == "revoked" || l == "refunded" ||
                r == "DEVICE_REVOKED" || r == "LICENSE_REVOKED" || r == "LICENSE_REFUNDED" || r == "ACCOUNT_DISABLED";
        }

        /// <summary>
        /// Reads the pair the way the verifier needs it: the licence file must exist and the key
        /// must pass the trust anchor. canonicalPem is the key re-wrapped in 64-column lines.
        /// </summary>
        internal static bool TryReadTrustedLicensePair(string licensePath, string publicKeyPath, out string publicKeyPem, out string canonicalPem, out string reason)
        {
            publicKeyPem = null;
            canonicalPem = null;
            reason = null;
            if (string.IsNullOrWhiteSpace(licensePath) || !File.Exists(licensePath))
            {
                reason = "OFFLINE_LEASE_MISSING：本机没有授权文件（sa.license.json），请先登录。";
                return false;
            }
            string pem;
            if (!SaAuthorizationIntegrityGuard.TryReadProtectedText(publicKeyPath, out pem, out reason))
            {
                reason = "授权公钥（sa_license_public.pem）不可用：" + reason;
                return false;
            }
            if (!SaLicenseTrustAnchor.TryValidateCandidatePublicKey(pem, out reason))
                return false;
            publicKeyPem = pem;
            canonicalPem = CanonicalizePem(pem);
            return true;
        }

        private static string CanonicalizePem(string pem)
        {
            string label = pem.IndexOf("BEGIN RSA PUBLIC KEY", StringComparison.Ordinal) >= 0 ? "RSA PUBLIC KEY" : "PUBLIC KEY";
            StringBuilder body = new StringBuilder();
            foreach (string line in pem.Replace("\r", string.Empty).Split('\n'))
            {
                string t = line.Trim();
                if (t.Length > 0 && !t.StartsWith("-----", StringComparison.Ordinal)) body.Append(t);
            }
            StringBuilder sb = new StringBuilder("-----BEGIN " + label + "-----\n");
            for (int i = 0; i < body.Length; i += 64) sb.Append(body.ToString(i, Math.Min(64, body.Length - i))).Append('\n');
            return sb.Append("-----END " + label + "-----\n").ToString();
        }

        /// <summary>
        /// The local decision: a verified licence for this device (expiry and offline budget
        /// from the signed grant, through the offline ledger), never anything else.
        /// </summary>
        internal static OfflineLicenseDecision EvaluateLocalOfflineLicense()
        {
            OfflineLicenseDecision decision = new OfflineLicenseDecision { RequiresOnline = true };
            try
            {
                bool hasFile = File.Exists(LicensePath);
                if (SaAuthorizationIntegrityGuard.IsPermanentlyLocked)
                {
                    decision.HasLocalLicense = hasFile;
                    decision.Reason = "AUTHORIZATION_LOCKED";
                    decision.Message = SaAuthorizationIntegrityGuard.LastReason;
                    return decision;
                }
                if (!hasFile)
                {
                    decision.Reason = "OFFLINE_LEASE_MISSING";
                    decision.Message = "本机没有授权文件，请先登录并联网完成本设备授权。";
                    return decision;
                }
                string device = GetRequestDeviceOrEmpty();
                if (string.IsNullOrWhiteSpace(device))
                {
                    decision.Reason = "DEVICE_IDENTITY_UNAVAILABLE";
                    decision.Message = "当前无法读取本机设备标识，暂时无法校验本地授权。";
                    return decision;
                }

                SaLicenseVerifier.LicenseInfo info;
                string reason;
                if (!SaLicenseVerifier.TryVerifyLocalLicenseAllowExpiredForOffline(DataDir, device, out info, out reason) || info == null)
                {
                    decision.Reason = "LOCAL_LICENSE_INVALID";
                    decision.Message = "授权文件校验未通过：" + reason;
                    return decision;
                }
                decision.HasLocalLicense = true;
                decision.AuthorizationExpiresAtUtc = info.AuthorizationExpiresAtUtc != DateTime.MinValue || info.Exp <= 0
                    ? info.AuthorizationExpiresAtUtc
                    : DateTimeOffset.FromUnixTimeSeconds(info.Exp).UtcDateTime;
                if (SaLicenseVerifier.IsExpired(info, DateTime.UtcNow))
                {
                    decision.AuthorizationExpired = true;
                    decision.Reason = "AUTHORIZATION_EXPIRED";
                    decision.Message = "授权已到期，请联网续期后继续使用。";
                    return decision;
                }

                DateTime proof = QuantumRevocationGuard.GetLastServerAllowedProofUtcForSecurity();
                bool onlineVerified = proof != DateTime.MinValue &&
                    (DateTime.UtcNow - proof).TotalSeconds <= QuantumRevocationGuard.GetSecurityOnlineProofContinuitySeconds();
                SaOfflineUsageLedger.Snapshot snapshot;
                bool allowed = SaOfflineUsageLedger.TryEvaluate(info, device, onlineVerified, out snapshot, out reason);
                decision.Allowed = allowed && snapshot != null && snapshot.Allowed;
                decision.RequiresOnline = !decision.Allowed;
                decision.Reason = snapshot != null && !string.IsNullOrWhiteSpace(snapshot.Reason) ? snapshot.Reason : (decision.Allowed ? "OFFLINE_BUDGET_OK" : "OFFLINE_REVALIDATION_REQUIRED");
                decision.Message = snapshot != null && !string.IsNullOrWhiteSpace(snapshot.Message) ? snapshot.Message : (reason ?? string.Empty);
                decision.Remaining = snapshot != null ? snapshot.Remaining : TimeSpan.Zero;
                decision.OfflineRevalidationRequired = !decision.Allowed &&
                    (decision.Reason == "OFFLINE_BUDGET_EXHAUSTED" || decision.Reason == "OFFLINE_REVALIDATION_REQUIRED");
                return decision;
            }
            catch (Exception ex)
            {
                decision.Allowed = false;
                decision.Reason = "LOCAL_LICENSE_INVALID";
                decision.Message = "本地授权检查异常：" + ex.Message;
                return decision;
            }
            finally
            {
                SaBinaryBlackBoxLog.Record("AuthOffline", "EvaluateLocalOfflineLicense.Result", decision.Allowed ? SaBinaryBlackBoxLog.Level.Info : SaBinaryBlackBoxLog.Level.Trace,
                    "allowed", decision.Allowed, "reason", decision.Reason, "hasLocalLicense", decision.HasLocalLicense);
            }
        }

        private static readonly string[] AuthorizationArtifactNames =
        {
            "sa.session.json", SaLicenseVerifier.LicenseFileName, SaLicenseVerifier.PublicKeyFileName, "sa.onlineproof.json"
        };

        internal static void ClearAllAuthorizationArtifactsForLogout()
        {
            ClearAuthorizationArtifacts("logout");
        }

        internal static Task ClearAllAuthorizationArtifactsForLogoutAsync()
        {
            return Task.Run(() => ClearAuthorizationArtifacts("logout"));
        }

        internal static void ClearAllAuthorizationArtifactsForRevocation()
        {
            ClearAuthorizationArtifacts("revocation");
        }

        private static void ClearAuthorizationArtifacts(string cause)
        {
            int removed = 0;
            foreach (string name in AuthorizationArtifactNames)
            {
                try
                {
                    string path = Path.Combine(DataDir, name);
                    if (File.Exists(path)) { File.Delete(path); removed++; }
                }
                catch { }
            }
            try { SaAuthorizationIntegrityGuard.ForgetPersistedAuthorization(); } catch { }
            SaBinaryBlackBoxLog.Record("AuthCache", "ClearAuthorizationArtifacts", SaBinaryBlackBoxLog.Level.Info, "cause", cause, "removed", removed);
        }
    }
}
