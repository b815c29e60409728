using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using RotateWaypointsPlugin1;

namespace ZentaTia.Protect
{
    /// <summary>
    /// Verifies server-signed envelopes {"payload": base64, "sig": base64} with RSA-PSS-SHA256
    /// and reads the signed licence or directive payload. A local licence is accepted only when
    /// its public key passes the trust anchor (pinned root), its signature verifies, its purpose
    /// is the durable grant and it names the device it is asked for.
    /// </summary>
    internal static class SaLicenseVerifier
    {
        internal const string LicensePurpose = "RWPG-DURABLE-GRANT-V2";
        internal const string LicenseFileName = "sa.license.json";
        internal const string PublicKeyFileName = "sa_license_public.pem";

        internal sealed class LicenseInfo
        {
            public string Purpose;
            public string Uid;
            public string Lid;
            public string Device;
            public long AuthorizationGeneration;
            public int OfflineGraceHours;
            public int AuthProtocol;
            public long SessionGeneration;
            public long DeviceBindingGeneration;
            /// <summary>Unix seconds; 0 when the grant carries no expiry.</summary>
            public long Exp;
            public DateTime AuthorizationExpiresAtUtc = DateTime.MinValue;
            public bool ForceLogout;
            public string ClientDirective;
            public string PayloadAction;
            public string PayloadActionTrigger;
            public string PayloadDownloadUrl;
            public string PayloadSha256;
            public string PayloadVersion;
            public string DirectiveNonce;
            public long DirectiveIssuedAt;
            public long DirectiveExpiresAt;
        }

        internal static bool TryVerifyLocalLicense(string directory, string deviceB64, out LicenseInfo info, out string reason)
        {
            return TryVerifyLocalLicenseCore(directory, deviceB64, false, out info, out reason);
        }

        internal static bool TryVerifyLocalLicenseAllowExpiredForOffline(string directory, string deviceB64, out LicenseInfo info, out string reason)
        {
            return TryVerifyLocalLicenseCore(directory, deviceB64, true, out info, out reason);
        }

        private static bool TryVerifyLocalLicenseCore(string directory, string deviceB64, bool allowExpired, out LicenseInfo info, out string reason)
        {
            info = null;
            reason = null;
            try
            {
                string dir = string.IsNullOrWhiteSpace(directory) ? AppDomain.CurrentDomain.BaseDirectory : directory;
                string licensePath = Path.Combine(dir, LicenseFileName);
                string publicKeyPem, canonicalPem;
                if (!SaLicenseClient.TryReadTrustedLicensePair(licensePath, Path.Combine(dir, PublicKeyFileName), out publicKeyPem, out canonicalPem, out reason))
                    return false;

                string envelope;
                if (!SaAuthorizationIntegrityGuard.TryReadProtectedText(licensePath, out envelope, out reason))
                    return false;

                byte[] payload;
                if (!TryVerifyEnvelope(publicKeyPem, envelope, out payload, out reason))
                    return false;

                LicenseInfo parsed;
                if (!TryParsePayload(Encoding.UTF8.GetString(payload), out parsed, out reason))
                    return false;
                if (!string.Equals(parsed.Purpose, LicensePurpose, StringComparison.Ordinal))
                {
                    reason = "授权文件用途不是设备授权。";
                    return false;
                }
                if (string.IsNullOrWhiteSpace(deviceB64) || !string.Equals(parsed.Device, deviceB64, StringComparison.Ordinal))
                {
                    reason = "授权文件不属于当前设备。";
                    return false;
                }
                if (!allowExpired && IsExpired(parsed, DateTime.UtcNow))
                {
                    reason = "AUTHORIZATION_EXPIRED：授权已到期，请联网续期。";
                    return false;
                }
                info = parsed;
                return true;
            }
            catch (Exception ex)
            {
                reason = "授权文件验证异常：" + ex.Message;
                return false;
            }
        }

        internal static bool IsExpired(LicenseInfo info, DateTime nowUtc)
        {
            if (info == null) return true;
            DateTime expires = info.AuthorizationExpiresAtUtc;
            if (expires == DateTime.MinValue && info.Exp > 0) expires = DateTimeOffset.FromUnixTimeSeconds(info.Exp).UtcDateTime;
            return expires != DateTime.MinValue && nowUtc >= expires;
        }

        internal static bool TryVerifyEnvelope(string publicKeyPem, string envelopeJson, out byte[] payload, out string reason)
        {
            payload = null;
            reason = null;
            try
            {
                Dictionary<string, object> envelope = ParseObject(envelopeJson);
                string payloadB64 = GetString(envelope, "payload");
                string sigB64 = GetString(envelope, "sig");
                if (string.IsNullOrWhiteSpace(payloadB64) || string.IsNullOrWhiteSpace(sigB64))
                {
                    reason = "签名信封缺少 payload 或 sig。";
                    return false;
                }

                RSAParameters key;
                if (!TryParsePublicKeyPem(publicKeyPem, out key))
                {
                    reason = "授权公钥格式无效。";
                    return false;
                }

                byte[] data = Convert.FromBase64String(payloadB64);
                byte[] signature = Convert.FromBase64String(sigB64);
                bool valid;
                try
                {
                    using (RSA rsa = CreatePssRsa())
                    {
                        rsa.ImportParameters(key);
                        valid = rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
                    }
                }
                catch (Exception ex)
                {
                    reason = "RSA-PSS 验签在当前环境不可用：" + ex.Message;
                    return false;
                }
                if (!valid)
                {
                    reason = "签名验证失败。";
                    return false;
                }
                payload = data;
                return true;
            }
            catch (Exception ex)
            {
                reason = "签名信封无法解析：" + ex.Message;
                return false;
            }
        }

        private static RSA CreatePssRsa()
        {
            // RSACryptoServiceProvider has no PSS; CNG does where the platform offers it.
            try { return new RSACng(); }
            catch { return RSA.Create(); }
        }

        internal static bool TryParseDirectivePayload(string text, out LicenseInfo info, out string reason)
        {
            return TryParsePayload(text, out info, out reason);
        }

        internal static bool TryParsePayload(string text, out LicenseInfo info, out string reason)
        {
            info = null;
            reason = null;
            try
            {
                Dictionary<string, object> map = ParseObject(text);
                if (map == null)
                {
                    reason = "签名内容不是 JSON 对象。";
                    return false;
                }
                info = new LicenseInfo
                {
                    Purpose = GetString(map, "purpose"),
                    Uid = GetString(map, "uid"),
                    Lid = GetString(map, "lid"),
                    Device = GetString(map, "device"),
                    AuthorizationGeneration = GetLong(map, "authorizationGeneration"),
                    OfflineGraceHours = (int)Math.Max(0L, Math.Min(int.MaxValue, GetLong(map, "offlineGraceHours"))),
                    AuthProtocol = (int)GetLong(map, "authProtocol"),
                    SessionGeneration = GetLong(map, "sessionGeneration"),
                    DeviceBindingGeneration = GetLong(map, "deviceBindingGeneration"),
                    Exp = GetLong(map, "exp"),
                    AuthorizationExpiresAtUtc = GetUtc(map, "authorizationExpiresAt"),
                    ForceLogout = GetBool(map, "forceLogout"),
                    ClientDirective = GetString(map, "clientDirective"),
                    PayloadAction = GetString(map, "payloadAction"),
                    PayloadActionTrigger = GetString(map, "payloadActionTrigger"),
                    PayloadDownloadUrl = GetString(map, "payloadDownloadUrl"),
                    PayloadSha256 = GetString(map, "payloadSha256"),
                    PayloadVersion = GetString(map, "payloadVersion"),
                    DirectiveNonce = GetString(map, "directiveNonce"),
                    DirectiveIssuedAt = GetLong(map, "directiveIssuedAt"),
                    DirectiveExpiresAt = GetLong(map, "directiveExpiresAt")
                };
                return true;
            }
            catch (Exception ex)
            {
                reason = "签名内容无法解析：" + ex.Message;
                return false;
            }
        }

        /// <summary>Accepts "PUBLIC KEY" (SubjectPublicKeyInfo) and "RSA PUBLIC KEY" (PKCS#1) PEM.</summary>
        internal static bool TryParsePublicKeyPem(string pem, out RSAParameters key)
        {
            key = default(RSAParameters);
            if (string.IsNullOrWhiteSpace(pem)) return false;
            bool pkcs1 = pem.IndexOf("BEGIN RSA PUBLIC KEY", StringComparison.Ordinal) >= 0;
            StringBuilder body = new StringBuilder();
            foreach (string line in pem.Replace("\r", string.Empty).Split('\n'))
            {
                string t = line.Trim();
                if (t.Length == 0 || t.StartsWith("-----", StringComparison.Ordinal)) continue;
                body.Append(t);
            }
            byte[] der;
            try { der = Convert.FromBase64String(body.ToString()); }
            catch { return false; }
            return pkcs1 ? Asn1Rsa.ParsePkcs1PublicKey(der, out key) : Asn1Rsa.ParseSpkiPublicKey(der, out key);
        }

        internal static Dictionary<string, object> ParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.DeserializeObject(json) as Dictionary<string, object>;
        }

        internal static string GetString(Dictionary<string, object> map, string key)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value) || value == null) return string.Empty;
            if (value is string) return (string)value;
            if (value is Dictionary<string, object> || value is object[]) return new JavaScriptSerializer().Serialize(value);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static long GetLong(Dictionary<string, object> map, string key)
        {
            long parsed;
            string text = GetString(map, key);
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return parsed;
            double d;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (long)d : 0L;
        }

        internal static bool GetBool(Dictionary<string, object> map, string key)
        {
            string text = GetString(map, key).Trim();
            return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || text == "1";
        }

        /// <summary>ISO-8601 text or unix seconds; DateTime.MinValue when absent or unreadable.</summary>
        internal static DateTime GetUtc(Dictionary<string, object> map, string key)
        {
            string text = GetString(map, key).Trim();
            if (text.Length == 0) return DateTime.MinValue;
            long seconds;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
                return seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime : DateTime.MinValue;
            DateTime parsed;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                : DateTime.MinValue;
        }
    }
}
