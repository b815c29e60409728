using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// JSON POST to the licence server. HTTPS is required (SaSecurityBuildConfig); plain HTTP
    /// passes only for the exact legacy production base, or for a loopback host when
    /// SA_AUTH_ALLOW_INSECURE_LOCAL is "1" or "true" (local stand-in). A refused scheme or a
    /// transport failure comes back as StatusCode 0 with the cause in Body.
    /// </summary>
    internal static class SaAuthTransport
    {
        internal const string AllowInsecureLocalVariable = "SA_AUTH_ALLOW_INSECURE_LOCAL";

        internal sealed class Result
        {
            public int StatusCode;
            public string Body = string.Empty;
            public bool IsSuccessStatusCode
            {
                get { return StatusCode >= 200 && StatusCode <= 299; }
            }
        }

        internal static bool IsAllowedServerBase(string serverBase, out string reason)
        {
            reason = null;
            Uri uri;
            if (!Uri.TryCreate((serverBase ?? string.Empty).Trim(), UriKind.Absolute, out uri))
            {
                reason = "授权服务器地址无效。";
                return false;
            }
            if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                reason = "授权服务器地址协议不受支持。";
                return false;
            }
            if (!SaSecurityBuildConfig.RequireHttpsTransport) return true;
            if (SaSecurityBuildConfig.AllowExactLegacyProductionHttp &&
                string.Equals(uri.GetLeftPart(UriPartial.Authority), SaSecurityBuildConfig.ProductionServerBase, StringComparison.OrdinalIgnoreCase))
                return true;
            string allow = Environment.GetEnvironmentVariable(AllowInsecureLocalVariable);
            bool optIn = string.Equals(allow, "1", StringComparison.OrdinalIgnoreCase) || string.Equals(allow, "true", StringComparison.OrdinalIgnoreCase);
            IPAddress address;
            bool loopback = string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                (IPAddress.TryParse(uri.Host, out address) && IPAddress.IsLoopback(address));
            if (optIn && loopback) return true;
            reason = "授权通信必须使用 HTTPS。";
            return false;
        }

        internal static async Task<Result> PostJsonAsync(HttpClient http, string serverBase, string path, string body, string bearerToken)
        {
            Result result = new Result();
            string refused;
            if (!IsAllowedServerBase(serverBase, out refused))
            {
                result.Body = refused;
                return result;
            }
            try
            {
                string url = serverBase.Trim().TrimEnd('/') + (path ?? string.Empty);
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = new StringContent(body ?? "{}", Encoding.UTF8, "application/json");
                    if (!string.IsNullOrWhiteSpace(bearerToken))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken.Trim());
                    using (HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false))
                    {
                        result.StatusCode = (int)response.StatusCode;
                        result.Body = await response.Content.ReadAsStringAsync().ConfigureAwait(false) ?? string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                result.StatusCode = 0;
                result.Body = "授权服务器暂时无法连接：" + (ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
            try { SaBinaryBlackBoxLog.RecordHttp("AuthHttp", "Post.Result", "POST", path, result.StatusCode, 0, result.IsSuccessStatusCode, Encoding.UTF8.GetByteCount(body ?? string.Empty), Encoding.UTF8.GetByteCount(result.Body)); } catch { }
            return result;
        }
    }
}
