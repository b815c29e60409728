using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ZentaTia.Protect;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Account calls behind the login and device dialogs. Sign-in sends the typed credentials
    /// with this device's id to the licence server; only a server token starts a session, and
    /// features still unlock only through a verified signed licence for this device.
    /// </summary>
    internal static class QuantumAuthClient
    {
        internal sealed class AuthResult
        {
            public bool Ok;
            public int StatusCode;
            public string Code = string.Empty;
            public string Message = string.Empty;
        }

        /// <summary>Signed in, integrity-verified and allowed by the strict business gate.</summary>
        internal static bool EnsureAuthorized(IWin32Window owner)
        {
            QuantumAuthState.Reload();
            return QuantumAuthState.IsLoggedIn
                && SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(owner, false)
                && QuantumRevocationGuard.EnsureBusinessAllowedStrict(owner);
        }

        internal static async Task<AuthResult> LoginAsync(string email, string password)
        {
            AuthResult result = new AuthResult { Code = "LOGIN_FAILED", Message = "登录失败。" };
            email = (email ?? string.Empty).Trim();
            if (email.Length == 0 || string.IsNullOrEmpty(password))
            {
                result.Code = "CREDENTIALS_REQUIRED";
                result.Message = "请输入账号和密码。";
                return result;
            }

            bool success = false;
            QuantumRevocationGuard.BeginLoginOrAuthorization();
            try
            {
                string device = SaLicenseClient.GetRequestDeviceOrEmpty();
                SaAuthTransport.Result response = await SaLicenseClient.PostAsync("/api/auth/login", new Dictionary<string, object>
                {
                    { "email", email }, { "password", password }, { "device", device }, { "deviceHash", device },
                    { "machineName", Environment.MachineName }, { "pluginVersion", SaClientBuildInfo.ProductVersion }
                }, null).ConfigureAwait(false);
                Dictionary<string, object> map = SaLicenseClient.TryParse(response.Body);
                FillFromResponse(result, response, map);
                if (!response.IsSuccessStatusCode) return result;

                string token = SaLicenseVerifier.GetString(map, "token");
                if (string.IsNullOrWhiteSpace(token)) token = SaLicenseVerifier.GetString(map, "accessToken");
                if (string.IsNullOrWhiteSpace(token))
                {
                    result.Code = "TOKEN_MISSING";
                    result.Message = "服务器未返回登录凭据。";
                    return result;
                }

                SaLicenseClient.WriteProtectedAtomic(QuantumAuthState.SessionPath,
                    new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "token", token }, { "email", email } }));
                QuantumAuthState.SetLoggedIn(token, email);
                FenriVan.DoodleSprayPlugin.SaLicenseFetchResult license = await SaLicenseClient.RefreshLicenseWithSessionAsync(
                    token, email, null, SaLicenseClient.GetPreferredOfflineGraceDays()).ConfigureAwait(false);
                success = true;
                result.Ok = true;
                result.Code = license.Ok ? "LOGIN_OK" : "LOGIN_OK_LICENSE_PENDING";
                result.Message = license.Ok ? "登录成功。" : "登录成功，但本设备授权尚未完成：" + license.Error;
                return result;
            }
            catch (Exception ex)
            {
                result.Code = "LOGIN_EXCEPTION";
                result.Message = "登录失败：" + ex.Message;
                return result;
            }
            finally
            {
                QuantumRevocationGuard.EndLoginOrAuthorization(success);
                SaBinaryBlackBoxLog.RecordAuthDecision("Login.Result", result.Ok, result.Code, "email", email, "status", result.StatusCode);
            }
        }

        /// <summary>
        /// A signed-in device request (activation, more device slots). Success refreshes the
        /// signed licence, which is what actually unlocks.
        /// </summary>
        internal static async Task<AuthResult> PostDeviceRequestAsync(string path, Dictionary<string, object> body)
        {
            AuthResult result = new AuthResult { Code = "REQUEST_FAILED", Message = "请求失败。" };
            try
            {
                string token, email;
                QuantumAuthState.Reload();
                if (!QuantumAuthState.TryGetBackgroundToken(true, out token))
                {
                    result.Code = "LOGIN_REQUIRED";
                    result.Message = "请先登录账号。";
                    return result;
                }
                email = QuantumAuthState.Email;
                string device = SaLicenseClient.GetRequestDeviceOrEmpty();
                body["device"] = device;
                body["deviceHash"] = device;
                body["machineName"] = Environment.MachineName;
                SaAuthTransport.Result response = await SaLicenseClient.PostAsync(path, body, token).ConfigureAwait(false);
                FillFromResponse(result, response, SaLicenseClient.TryParse(response.Body));
                if (!response.IsSuccessStatusCode) return result;
                FenriVan.DoodleSprayPlugin.SaLicenseFetchResult license = await SaLicenseClient.RefreshLicenseWithSessionAsync(
                    token, email, null, SaLicenseClient.GetPreferredOfflineGraceDays()).ConfigureAwait(false);
                result.Ok = license.Ok;
                result.Message = license.Ok ? "本设备授权已更新。" : "服务器已受理，但授权文件尚未更新：" + license.Error;
                if (license.Ok) QuantumRevocationGuard.ResetAfterSuccessfulAuthorization();
                return result;
            }
            catch (Exception ex)
            {
                result.Message = "请求失败：" + ex.Message;
                return result;
            }
        }

        private static void FillFromResponse(AuthResult result, SaAuthTransport.Result response, Dictionary<string, object> map)
        {
            result.StatusCode = response.StatusCode;
            string code = SaLicenseVerifier.GetString(map, "code");
            string message = SaLicenseVerifier.GetString(map, "message");
            if (response.IsSuccessStatusCode)
            {
                result.Code = code;
                return;
            }
            result.Code = code.Length > 0 ? code : "HTTP_" + response.StatusCode.ToString(CultureInfo.InvariantCulture);
            if (message.Length > 0) result.Message = message;
            else if (response.StatusCode == 0) result.Message = "无法连接授权服务器，请检查网络后重试。";
            else if (response.StatusCode == 401) result.Message = "账号或密码错误。";
            else if (response.StatusCode == 403) result.Message = "当前账号暂不能使用该功能。";
            else result.Message = "请求未被服务器接受（HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + "）。";
        }
    }
}
