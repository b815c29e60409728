/*
 * Holds the login session (token and email) in memory behind one lock, and reports logged-in
 * status, which the authorization integrity guard can override through its lock and offline-detach
 * flags. Foreground calls do not read disk: Reload only asks the guard for background validation,
 * while the guard's worker calls ReloadFromDiskForBackground or TryGetBackgroundToken to read the
 * protected session file. SetLoggedIn and the logout methods write the memory state directly. When
 * the file cannot be read or holds no token, loading keeps a previous identity instead of logging
 * out. Fields are pulled from the session JSON with a small string scanner.
 */
using System;
using System.IO;

namespace RotateWaypointsPlugin1
{
    internal static class QuantumAuthState
    {
        /// <summary>
        /// Guards the four fields below; every read and write of them takes this lock.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// While true, EnsureLoadedNoLock returns without touching disk. Only
        /// ReloadFromDiskForBackground and TryGetBackgroundToken set it false to force a read.
        /// </summary>
        private static bool _loaded = false;
        private static bool _loggedIn = false;
        private static string _token = "";
        private static string _email = "";

        private static string BaseDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string SessionPath
        {
            get { return Path.Combine(BaseDir, "sa.session.json"); }
        }

        /// <summary>
        /// True only when the guard reports neither a permanent lock nor an offline detach, the
        /// state is loaded, the logged-in flag is set, and the token has visible text. The guard
        /// flags are read before the lock is taken.
        /// </summary>
        public static bool IsLoggedIn
        {
            get
            {
                // Start is called on every read, and its exceptions are ignored.
                try { SaAuthorizationIntegrityGuard.Start(); } catch { }

                bool permanentlyLocked = SaAuthorizationIntegrityGuard.IsPermanentlyLocked;
                bool offlineDetached = SaAuthorizationIntegrityGuard.IsOfflineSessionDetached;

                lock (Sync)
                {
                    return !permanentlyLocked && !offlineDetached && _loaded && _loggedIn && !string.IsNullOrWhiteSpace(_token);
                }
            }
        }

        public static string Token
        {
            get
            {
                try { SaAuthorizationIntegrityGuard.Start(); } catch { }

                // Unlike IsLoggedIn, this returns the token even when not loaded or not logged in.
                // Only the guard's lock or detach flags blank it.
                bool permanentlyLocked = SaAuthorizationIntegrityGuard.IsPermanentlyLocked || SaAuthorizationIntegrityGuard.IsOfflineSessionDetached;
                lock (Sync)
                {
                    return permanentlyLocked ? string.Empty : (_token ?? string.Empty);
                }
            }
        }

        public static string Email
        {
            get
            {
                try { SaAuthorizationIntegrityGuard.Start(); } catch { }
                // The email is returned whatever the lock or detach state is.
                lock (Sync) { return _email ?? string.Empty; }
            }
        }

        /// <summary>
        /// A token with visible text sets logged in, and null values become empty. Marking the
        /// state loaded keeps a later load from replacing it until something resets _loaded.
        /// </summary>
        public static void SetLoggedIn(string token, string email)
        {
            SaBinaryBlackBoxLog.Record("AuthState", "SetLoggedIn", SaBinaryBlackBoxLog.Level.Info,
                "email", email,
                "tokenPresent", !string.IsNullOrWhiteSpace(token));
            lock (Sync)
            {
                _token = token ?? "";
                _email = email ?? "";
                _loggedIn = !string.IsNullOrWhiteSpace(_token);
                _loaded = true;
            }

            // v2.9.45: 登录/换号后只通知后台消息服务复查，不在这里写protected session。
            try { SaAnnouncementClient.NotifySessionAvailable(); } catch { }
        }

        /// <summary>
        /// Leaves the fields untouched. Updated values arrive only when the background worker
        /// reloads from disk.
        /// </summary>
        public static void Reload()
        {
            // Reload() 可能被启动/登录入口高频调用。不要在调用线程同步读取本地
            // auth/session/protected 文件；只计数并请求后台复查即可。
            SaBinaryBlackBoxLog.Record("AuthState", "Reload.AsyncRequested", SaBinaryBlackBoxLog.Level.Info);

            // v2.9.102: Reload is a high-value validation trigger.  Even when MissionPlanner
            // calls only snapshot getters for the next few seconds, schedule a lightweight
            // online check because account events are sensitive.  The request remains a
            // background no-op while another online validation is already in flight.
            try
            {
                SaAuthorizationIntegrityGuard.Start();
                SaAuthorizationIntegrityGuard.RequestBackgroundValidationIfStale(5000);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears _loaded under the lock to force a file read. If the guard reports offline detach,
        /// the load blanks the session instead of reading.
        /// </summary>
        internal static void ReloadFromDiskForBackground(bool emitDiagnostics)
        {
            // 此方法仅供 AuthorizationIntegrityGuard 的后台 worker 调用。
            // 它会把已被吊销的旧 session 清空，但绝不能在这里弹出刷新/关闭窗口。
            bool offlineDetached = SaAuthorizationIntegrityGuard.IsOfflineSessionDetached;
            lock (Sync)
            {
                _loaded = false;
                EnsureLoadedNoLock(emitDiagnostics, offlineDetached);
            }
        }

        /// <summary>
        /// Returns the token and email together or neither. Both come back empty unless the state
        /// is loaded, logged in, has a token and is not locked by the guard.
        /// </summary>
        internal static bool TryGetCachedSession(out string token, out string email)
        {
            bool permanentlyLocked = SaAuthorizationIntegrityGuard.IsPermanentlyLocked || SaAuthorizationIntegrityGuard.IsOfflineSessionDetached;

            lock (Sync)
            {
                token = _token ?? string.Empty;
                email = _email ?? string.Empty;
                if (permanentlyLocked || !_loaded || !_loggedIn || string.IsNullOrWhiteSpace(token))
                {
                    token = string.Empty;
                    email = string.Empty;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// When detached or locked, it blanks memory and marks it loaded without reading or
        /// touching the session file. Otherwise it optionally forces a re-read and returns whether
        /// a usable token is held.
        /// </summary>
        internal static bool TryGetBackgroundToken(bool refreshFromDisk, out string token)
        {
            bool offlineDetached = SaAuthorizationIntegrityGuard.IsOfflineSessionDetached;
            bool permanentlyLocked = SaAuthorizationIntegrityGuard.IsPermanentlyLocked;

            lock (Sync)
            {
                if (offlineDetached || permanentlyLocked)
                {
                    token = string.Empty;
                    // v2.9.53: background check-only code may ask whether a token exists.
                    // When offline detach or a fail-closed lock is active, do not touch the protected
                    // session file, do not delete it, and do not let the check path consume it.
                    _loaded = true;
                    _loggedIn = false;
                    _token = string.Empty;
                    _email = string.Empty;
                    return false;
                }
                if (refreshFromDisk) _loaded = false;
                EnsureLoadedNoLock(false, false);
                token = _token ?? string.Empty;
                return _loaded && _loggedIn && !string.IsNullOrWhiteSpace(token);
            }
        }

        public static async System.Threading.Tasks.Task LogoutAsync()
        {
            SaBinaryBlackBoxLog.Record("AuthState", "Logout.Async", SaBinaryBlackBoxLog.Level.Info);
            // Memory is cleared first, so IsLoggedIn is already false while the authorization
            // artifacts are removed, even if removing them fails.
            ClearMemoryOnly();
            try
            {
                await SaLicenseClient.ClearAllAuthorizationArtifactsForLogoutAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SaBinaryBlackBoxLog.RecordException("AuthState", "Logout.ClearAuthorizationArtifactsException", ex);
            }
        }

        public static void Logout()
        {
            SaBinaryBlackBoxLog.Record("AuthState", "Logout", SaBinaryBlackBoxLog.Level.Info);
            ClearMemoryOnly();
            try
            {
                SaLicenseClient.ClearAllAuthorizationArtifactsForLogout();
            }
            catch (Exception ex)
            {
                SaBinaryBlackBoxLog.RecordException("AuthState", "Logout.ClearAuthorizationArtifactsException", ex);
            }
        }

        /// <summary>
        /// Setting _loaded to true stops EnsureLoadedNoLock from restoring the session from disk
        /// until a background reload resets the flag.
        /// </summary>
        internal static void ClearMemoryOnly()
        {
            lock (Sync)
            {
                _token = "";
                _email = "";
                _loggedIn = false;
                _loaded = true;
            }
        }

        /// <summary>
        /// Same as Reload: it schedules validation and loads nothing synchronously.
        /// </summary>
        public static void EnsureLoaded()
        {
            Reload();
        }

        /// <summary>
        /// The caller must hold Sync. It loads only when _loaded is false, and it keeps the
        /// previous identity when the read fails, the file has no token, or an exception occurs.
        /// </summary>
        private static void EnsureLoadedNoLock(bool emitDiagnostics, bool offlineDetached)
        {
            if (_loaded) return;

            // Snapshot taken before any change, so each failure path below can restore it.
            bool hadPreviousIdentity = _loggedIn && !string.IsNullOrWhiteSpace(_token);
            string previousToken = _token ?? string.Empty;
            string previousEmail = _email ?? string.Empty;
            // Set before reading, so even an exception leaves the state marked loaded and the next
            // call does not retry.
            _loaded = true;
            if (offlineDetached)
            {
                _loggedIn = false;
                _token = string.Empty;
                _email = string.Empty;
                return;
            }

            try
            {
                string json;
                string readError;
                if (!SaAuthorizationIntegrityGuard.TryReadProtectedText(SessionPath, out json, out readError))
                {
                    if (emitDiagnostics)
                    {
                        SaBinaryBlackBoxLog.Record("AuthState", hadPreviousIdentity ? "EnsureLoaded.TransientReadPreserved" : "EnsureLoaded.NoSession", hadPreviousIdentity ? SaBinaryBlackBoxLog.Level.Warn : SaBinaryBlackBoxLog.Level.Info, "path", SessionPath, "reason", readError);
                    }
                    // A failed read keeps an existing session: the previous token and email are
                    // restored and logged in stays true.
                    if (hadPreviousIdentity)
                    {
                        _token = previousToken;
                        _email = previousEmail;
                        _loggedIn = true;
                    }
                    else
                    {
                        _token = string.Empty;
                        _email = string.Empty;
                        _loggedIn = false;
                    }
                    return;
                }

                string txt = json;
                string token = JsonGet(txt, "token");
                // "accessToken" is used only when "token" is missing, blank or not a string.
                if (string.IsNullOrWhiteSpace(token)) token = JsonGet(txt, "accessToken");
                string email = JsonGet(txt, "email");

                if (!string.IsNullOrWhiteSpace(token))
                {
                    _token = token;
                    _email = email ?? "";
                    _loggedIn = true;
                    if (emitDiagnostics) SaBinaryBlackBoxLog.Record("AuthState", "EnsureLoaded.LoggedIn", SaBinaryBlackBoxLog.Level.Info, "email", _email, "tokenPresent", true, "path", SessionPath);
                }
                else
                {
                    if (hadPreviousIdentity)
                    {
                        _token = previousToken;
                        _email = previousEmail;
                        _loggedIn = true;
                    }
                    else
                    {
                        _token = "";
                        _email = "";
                        _loggedIn = false;
                    }
                    if (emitDiagnostics) SaBinaryBlackBoxLog.Record("AuthState", "EnsureLoaded.NoToken", SaBinaryBlackBoxLog.Level.Warn, "path", SessionPath, "preservedPrevious", hadPreviousIdentity);
                }
            }
            catch (Exception ex)
            {
                if (emitDiagnostics) SaBinaryBlackBoxLog.RecordException("AuthState", "EnsureLoaded.Exception", ex, "path", SessionPath, "preservedPrevious", hadPreviousIdentity);
                // 本地会话读取异常也不能直接变成登出。只有明确的 401/设备解绑或后台确认授权无效才清空。
                if (hadPreviousIdentity)
                {
                    _token = previousToken;
                    _email = previousEmail;
                    _loggedIn = true;
                }
                else
                {
                    _loggedIn = false;
                    _token = "";
                    _email = "";
                }
            }
        }

        /// <summary>
        /// Finds the first case-insensitive occurrence of the quoted key anywhere in the text, then
        /// takes the first colon after it. It returns the value only if that value is a string;
        /// otherwise it returns null. For example, {"token": "a\"b"} gives a"b. Only \" and \\ are
        /// unescaped.
        /// </summary>
        private static string JsonGet(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;

            string pat = "\"" + key + "\"";
            int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;

            i = json.IndexOf(':', i);
            if (i < 0) return null;
            i++;

            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length || json[i] != '"') return null;
            i++;

            int j = i;
            while (j < json.Length)
            {
                // Stops at a quote not preceded by a backslash. j starts at least one past the
                // opening quote, so j - 1 is always in range.
                if (json[j] == '"' && json[j - 1] != '\\') break;
                j++;
            }
            // An unterminated string value returns null.
            if (j >= json.Length) return null;

            string val = json.Substring(i, j - i);
            return val.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }
}
