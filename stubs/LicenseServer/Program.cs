// Stand-in for the product's licence server (also its black-box log, support and announcement
// server): a loopback-only HTTP program that answers every call the plug-in makes with a refusal
// the client knows. It never issues a licence, a session token or "allowed": true.
//
//   mono LicenseServer.exe <port> [unauthorized|soft|revoked]
//
// The optional mode picks the refusal /api/device/status gives: 401 LOGIN_REQUIRED (default),
// 200 allowed:false DEVICE_LIMIT_REACHED (soft block), or 200 allowed:false with
// deviceStatus "revoked" / licenseStatus "none" (hard revocation). Each request is printed as
// "<METHOD> <path> -> <status>", a sign-in also with the account it named (never the password).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace LicenseServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: LicenseServer.exe <port> [unauthorized|soft|revoked]");
                return 2;
            }
            string mode = args.Length > 1 ? args[1].Trim().ToLowerInvariant() : "unauthorized";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            listener.Start();
            Console.WriteLine("listening http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/ mode=" + mode);
            Console.Out.Flush();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try { Answer(context, mode); }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
                finally { try { context.Response.Close(); } catch { } }
            }
        }

        private static void Answer(HttpListenerContext context, string mode)
        {
            string path = context.Request.Url.AbsolutePath;
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            Dictionary<string, object> request = null;
            try { request = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>; } catch { }

            int status = 401;
            Dictionary<string, object> reply;
            if (path == "/api/auth/login")
                reply = Refusal("INVALID_CREDENTIALS", "账号或密码错误。");
            else if (path == "/api/device/status" && mode == "soft")
            {
                status = 200;
                reply = Refusal("DEVICE_LIMIT_REACHED", "当前账号授权设备数已达上限。");
            }
            else if (path == "/api/device/status" && mode == "revoked")
            {
                status = 200;
                reply = Refusal("DEVICE_REVOKED", "当前设备授权已被后台回收。");
                reply["deviceStatus"] = "revoked";
                reply["licenseStatus"] = "none";
            }
            else if (path.StartsWith("/api/", StringComparison.Ordinal))
                reply = Refusal("LOGIN_REQUIRED", "登录已失效，请重新登录。");
            else
            {
                status = 404;
                reply = Refusal("NOT_FOUND", "not found");
            }

            string account = path == "/api/auth/login" && request != null && request.ContainsKey("email") ? " email=" + request["email"] : string.Empty;
            Console.WriteLine(context.Request.HttpMethod + " " + path + " -> " + status.ToString(CultureInfo.InvariantCulture) + account);
            Console.Out.Flush();
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static Dictionary<string, object> Refusal(string reason, string message)
        {
            return new Dictionary<string, object>
            {
                { "ok", false }, { "allowed", false }, { "code", reason }, { "reason", reason }, { "message", message }
            };
        }
    }
}
