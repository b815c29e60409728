using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ZentaTia.Protect;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// The licence and integrity authority every gate asks. A background worker verifies the
    /// local licence for this device (pinned root, signature, device, expiry) and keeps the
    /// answer as a fast decision; protected operations are allowed only on a verified, unrevoked,
    /// unlocked decision whose files have not changed since. Device identity and TPM work never
    /// run on the UI thread: there the decision waits for the worker.
    /// </summary>
    internal static class SaAuthorizationIntegrityGuard
    {
        private const string OnlineProofFileName = "sa.onlineproof.json";
        private const int WorkerIdleMilliseconds = 60000;

        internal sealed class FastOfflineDecision
        {
            public bool Initialized;
            public bool Allowed;
            public string Reason = string.Empty;
            public bool HasLocalLicense;
        }

        internal sealed class DurableAuthorizationContractSnapshot
        {
            public long AuthorizationGeneration;
            public long SessionGeneration;
            public long DeviceBindingGeneration;
            public DateTime AuthorizationExpiresAtUtc = DateTime.MinValue;
            public DateTime LastSignedLeaseRefreshUtc = DateTime.MinValue;
        }

        private static readonly object Sync = new object();
        private static readonly AutoResetEvent ValidateSignal = new AutoResetEvent(false);
        private static int _started;
        private static volatile bool _permanentlyLocked;
        private static volatile bool _offlineSessionDetached;
        private static volatile bool _serverRevoked;
        private static string _lastReason = "AUTHORIZATION_INITIALIZING：授权状态正在后台初始化。";
        private static FastOfflineDecision _fast = new FastOfflineDecision { Reason = "AUTHORIZATION_INITIALIZING" };
        private static DurableAuthorizationContractSnapshot _durable;
        private static SaLicenseVerifier.LicenseInfo _verifiedInfo;
        private static string _verifiedDevice;
        private static string _validatedStamp;
        private static long _lastValidationUtcTicks;
        private static long _lastLockNoticeUtcTicks;
        private static long _highestGeneration;
        private static int _freshTransaction;
        private static int _proofLoaded;
        private static string _proofDevice;
        private static string _proofPublicKeyHash;
        private static string _proofUid;
        private static string _proofLid;
        private static long _proofServerAllowedUtcTicks;

        private static string DataDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        internal static string PublicKeyPath
        {
            get { return Path.Combine(DataDir, SaLicenseVerifier.PublicKeyFileName); }
        }

        private static string OnlineProofPath
        {
            get { return Path.Combine(DataDir, OnlineProofFileName); }
        }

        internal static string LastReason
        {
            get { return _lastReason ?? string.Empty; }
        }

        internal static bool IsPermanentlyLocked
        {
            get { return _permanentlyLocked; }
        }

        internal static bool IsOfflineSessionDetached
        {
            get { return _offlineSessionDetached; }
        }

        internal static void Start()
        {
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
            Thread worker = new Thread(WorkerLoop) { IsBackground = true, Name = "SA Authorization Integrity" };
            try { worker.Priority = ThreadPriority.BelowNormal; } catch { }
            worker.Start();
            ValidateSignal.Set();
        }

        internal static void RequestBackgroundValidation()
        {
            Start();
            ValidateSignal.Set();
        }

        internal static void RequestBackgroundValidationIfStale(int maxAgeMilliseconds)
        {
            long last = Interlocked.Read(ref _lastValidationUtcTicks);
            if (last <= 0 || DateTime.UtcNow.Ticks - last > TimeSpan.FromMilliseconds(Math.Max(0, maxAgeMilliseconds)).Ticks)
                RequestBackgroundValidation();
        }

        private static void WorkerLoop()
        {
            while (true)
            {
                try
                {
                    ValidateSignal.WaitOne(WorkerIdleMilliseconds);
                    ValidateNow();
                    QuantumAuthState.ReloadFromDiskForBackground(false);
                }
                catch (Exception ex)
                {
                    try { SaBinaryBlackBoxLog.RecordException("Auth", "IntegrityWorker.Exception", ex); } catch { }
                    try { Thread.Sleep(1000); } catch { }
                }
            }
        }

        private static bool IsUiThread()
        {
            try { return Application.MessageLoop || SynchronizationContext.Current is WindowsFormsSynchronizationContext; }
            catch { return false; }
        }

        /// <summary>Length and write time of every file the decision rests on.</summary>
        private static string ComputeFileStamp()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string name in new[] { SaLicenseVerifier.LicenseFileName, SaLicenseVerifier.PublicKeyFileName, "sa.session.json" })
            {
                try
                {
                    FileInfo fi = new FileInfo(Path.Combine(DataDir, name));
                    sb.Append(name).Append('=').Append(fi.Exists ? fi.Length.ToString(CultureInfo.InvariantCulture) + "@" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) : "-").Append(';');
                }
                catch { sb.Append(name).Append("=?;"); }
            }
            return sb.ToString();
        }

        private static void ValidateNow()
        {
            string stamp = ComputeFileStamp();
            FastOfflineDecision decision = new FastOfflineDecision { Initialized = true };
            string message;
            SaLicenseVerifier.LicenseInfo info = null;
            string device = null;
            try
            {
                string reason;
                decision.HasLocalLicense = File.Exists(SaLicenseClient.LicensePath);
                if (!SaDeviceIdentity.TryGetDeviceB64(DataDir, out device, out reason))
                {
                    decision.Reason = "DEVICE_IDENTITY_UNAVAILABLE";
                    message = "当前无法确认本机设备身份，功能暂不可用：" + reason;
                }
                else
                {
                    LoadPersistedProofOnce();
                    if (!decision.HasLocalLicense)
                    {
                        decision.Reason = "OFFLINE_LEASE_MISSING";
                        message = "本机尚未获得授权，请先登录账号并完成本设备激活。";
                    }
                    else if (!SaLicenseVerifier.TryVerifyLocalLicense(DataDir, device, out info, out reason) || info == null)
                    {
                        info = null;
                        decision.HasLocalLicense = false;
                        decision.Reason = reason != null && reason.StartsWith("AUTHORIZATION_EXPIRED", StringComparison.Ordinal) ? "AUTHORIZATION_EXPIRED" : "LOCAL_LICENSE_INVALID";
                        message = "授权文件校验未通过：" + reason;
                    }
                    else if (_highestGeneration > 0 && info.AuthorizationGeneration > 0 && info.AuthorizationGeneration < _highestGeneration)
                    {
                        decision.Reason = "AUTHORIZATION_GENERATION_ROLLBACK";
                        message = "本机授权文件被替换为更旧的授权代际，授权完整性校验失败，已锁定。请重新登录。";
                        LockPermanently(message);
                    }
                    else if (_serverRevoked)
                    {
                        decision.Reason = "SERVER_REVOKED";
                        message = _lastReason;
                    }
                    else
                    {
                        decision.Allowed = true;
                        decision.Reason = "AUTHORIZED";
                        message = "本机授权有效。";
                    }
                }
            }
            catch (Exception ex)
            {
                decision.Allowed = false;
                decision.Reason = "AUTHORIZATION_CHECK_FAILED";
                message = "授权校验异常：" + ex.Message;
            }

            lock (Sync)
            {
                if (_permanentlyLocked) decision.Allowed = false;
                _verifiedInfo = decision.Allowed ? info : null;
                _verifiedDevice = decision.Allowed ? device : null;
                if (decision.Allowed)
                {
                    _highestGeneration = Math.Max(_highestGeneration, info.AuthorizationGeneration);
                    DateTime lastLease = _durable != null ? _durable.LastSignedLeaseRefreshUtc : DateTime.MinValue;
                    _durable = new DurableAuthorizationContractSnapshot
                    {
                        AuthorizationGeneration = info.AuthorizationGeneration,
                        SessionGeneration = info.SessionGeneration,
                        DeviceBindingGeneration = info.DeviceBindingGeneration,
                        AuthorizationExpiresAtUtc = info.AuthorizationExpiresAtUtc,
                        LastSignedLeaseRefreshUtc = lastLease
                    };
                }
                else
                {
                    _durable = null;
                }
                _fast = decision;
                _validatedStamp = stamp;
                if (!_permanentlyLocked) _lastReason = message;
                Interlocked.Exchange(ref _lastValidationUtcTicks, DateTime.UtcNow.Ticks);
            }
            SaBinaryBlackBoxLog.RecordAuthDecision("Integrity.Validated", decision.Allowed, decision.Reason, "hasLocalLicense", decision.HasLocalLicense);
        }

        private static void LockPermanently(string message)
        {
            _permanentlyLocked = true;
            _lastReason = message;
            try { QuantumRevocationGuard.OnAuthorizationIntegrityLocked(message); } catch { }
        }

        /// <summary>
        /// True only on a verified licence decision for this device that is current for the files
        /// on disk and neither locked nor revoked. Off the UI thread a missing or stale decision is
        /// recomputed here; on the UI thread the worker is asked and the call refuses meanwhile.
        /// </summary>
        internal static bool EnsureAuthorizedForProtectedOperation(IWin32Window owner, bool notify)
        {
            Start();
            if (_permanentlyLocked)
            {
                if (notify) NotifyLockedOnce(owner);
                return false;
            }

            FastOfflineDecision decision;
            string stamp;
            lock (Sync) { decision = _fast; stamp = _validatedStamp; }
            bool stale = !decision.Initialized || !string.Equals(stamp, ComputeFileStamp(), StringComparison.Ordinal);
            if (stale)
            {
                if (IsUiThread())
                {
                    lock (Sync)
                    {
                        if (_fast.Initialized)
                            _fast = new FastOfflineDecision { Initialized = true, Allowed = false, Reason = "AUTH_FILE_REVALIDATION_REQUIRED", HasLocalLicense = _fast.HasLocalLicense };
                        _lastReason = _fast.Initialized ? "AUTH_FILE_REVALIDATION_REQUIRED：授权文件已变化，正在后台重新校验。" : "AUTHORIZATION_INITIALIZING：授权状态正在后台初始化。";
                    }
                    RequestBackgroundValidation();
                    return false;
                }
                ValidateNow();
                lock (Sync) decision = _fast;
            }

            if (_permanentlyLocked)
            {
                if (notify) NotifyLockedOnce(owner);
                return false;
            }
            return decision.Allowed && !_serverRevoked;
        }

        private static void NotifyLockedOnce(IWin32Window owner)
        {
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastLockNoticeUtcTicks);
            if (last > 0 && now - last < TimeSpan.FromSeconds(5).Ticks) return;
            Interlocked.Exchange(ref _lastLockNoticeUtcTicks, now);
            try { MessageBox.Show(owner, LastReason, "授权完整性校验", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
        }

        internal static bool TryGetFastOfflineDecision(out FastOfflineDecision decision)
        {
            Start();
            lock (Sync)
            {
                FastOfflineDecision d = _fast;
                decision = new FastOfflineDecision { Initialized = d.Initialized, Allowed = d.Allowed && !_permanentlyLocked && !_serverRevoked, Reason = d.Reason, HasLocalLicense = d.HasLocalLicense };
            }
            return true;
        }

        internal static bool TryGetDurableAuthorizationContractSnapshot(out DurableAuthorizationContractSnapshot snapshot)
        {
            lock (Sync)
            {
                DurableAuthorizationContractSnapshot d = _durable;
                snapshot = d == null ? null : new DurableAuthorizationContractSnapshot
                {
                    AuthorizationGeneration = d.AuthorizationGeneration,
                    SessionGeneration = d.SessionGeneration,
                    DeviceBindingGeneration = d.DeviceBindingGeneration,
                    AuthorizationExpiresAtUtc = d.AuthorizationExpiresAtUtc,
                    LastSignedLeaseRefreshUtc = d.LastSignedLeaseRefreshUtc
                };
            }
            return snapshot != null;
        }

        internal static bool TryReadProtectedText(string path, out string text, out string reason)
        {
            return SaProtectedAuthStorage.TryReadTextFile(path, out text, out reason);
        }

        internal static bool ValidateIncomingSignedLicenseGeneration(SaLicenseVerifier.LicenseInfo info, out string reason)
        {
            reason = null;
            if (info == null)
            {
                reason = "签名授权为空。";
                return false;
            }
            long highest = Interlocked.Read(ref _highestGeneration);
            if (highest > 0 && info.AuthorizationGeneration > 0 && info.AuthorizationGeneration < highest)
            {
                reason = "签名授权的代际早于本机已确认的授权代际，已拒绝（可能是旧授权重放）。";
                return false;
            }
            return true;
        }

        internal static void BeginFreshAuthorizationTransaction()
        {
            Interlocked.Exchange(ref _freshTransaction, 1);
            _serverRevoked = false;
            _offlineSessionDetached = false;
        }

        /// <summary>
        /// Ends a login. Only a successful one lifts a permanent lock, and then only if the
        /// revalidation right after it passes.
        /// </summary>
        internal static void EndFreshAuthorizationTransaction(bool success = true)
        {
            if (Interlocked.Exchange(ref _freshTransaction, 0) == 0 || !success) return;
            if (_permanentlyLocked)
            {
                lock (Sync) _highestGeneration = 0;
                _permanentlyLocked = false;
            }
            if (IsUiThread()) RequestBackgroundValidation();
            else ValidateNow();
        }

        internal static void MarkServerRevoked(string message)
        {
            _serverRevoked = true;
            lock (Sync)
            {
                _fast = new FastOfflineDecision { Initialized = true, Allowed = false, Reason = "SERVER_REVOKED", HasLocalLicense = _fast.HasLocalLicense };
                _verifiedInfo = null;
                _lastReason = string.IsNullOrWhiteSpace(message) ? "服务器已回收当前授权。" : message;
            }
        }

        internal static void MarkOfflineExpired(string message)
        {
            _offlineSessionDetached = true;
            _lastReason = string.IsNullOrWhiteSpace(message) ? "离线授权已到期，请联网重新校验。" : message;
        }

        internal static void RecordServerAllowedProofForRuntime(DateTime utcNow)
        {
            _offlineSessionDetached = false;
            SaLicenseVerifier.LicenseInfo info;
            string device;
            lock (Sync) { info = _verifiedInfo; device = _verifiedDevice; }
            if (info == null || string.IsNullOrWhiteSpace(device)) return;
            ThreadPool.QueueUserWorkItem(delegate { PersistOnlineProofNoThrow(info, device, utcNow); });
        }

        internal static void RecordSignedLeaseRefreshAcceptedForRuntime(DateTime utcNow)
        {
            lock (Sync)
            {
                if (_durable != null) _durable.LastSignedLeaseRefreshUtc = utcNow;
            }
        }

        internal static bool TryGetPersistedTrustedDevice(out string deviceB64)
        {
            deviceB64 = _proofDevice;
            return !string.IsNullOrWhiteSpace(deviceB64);
        }

        internal static bool TryGetPersistedTrustedPublicKeyHash(out string hash)
        {
            hash = _proofPublicKeyHash;
            return !string.IsNullOrWhiteSpace(hash);
        }

        internal static bool TryGetPersistedServerAllowedProofForLedger(SaLicenseVerifier.LicenseInfo info, string deviceB64, out DateTime proofUtc)
        {
            proofUtc = DateTime.MinValue;
            long ticks = Interlocked.Read(ref _proofServerAllowedUtcTicks);
            if (info == null || ticks <= 0 || string.IsNullOrWhiteSpace(deviceB64)) return false;
            if (!string.Equals(_proofDevice, deviceB64, StringComparison.Ordinal) ||
                !string.Equals(_proofUid ?? string.Empty, info.Uid ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(_proofLid ?? string.Empty, info.Lid ?? string.Empty, StringComparison.Ordinal))
                return false;
            proofUtc = new DateTime(ticks, DateTimeKind.Utc);
            return true;
        }

        internal static void ForgetPersistedAuthorization()
        {
            lock (Sync)
            {
                _proofDevice = null;
                _proofPublicKeyHash = null;
                _proofUid = null;
                _proofLid = null;
                _verifiedInfo = null;
                Interlocked.Exchange(ref _proofServerAllowedUtcTicks, 0L);
            }
            RequestBackgroundValidation();
        }

        /// <summary>
        /// The online proof is read only from the protected (DPAPI) form, and its key hash is kept
        /// only when that key's canonical hash is the pinned production root, so the file can
        /// never widen what the trust anchor accepts.
        /// </summary>
        private static void LoadPersistedProofOnce()
        {
            if (Interlocked.CompareExchange(ref _proofLoaded, 1, 0) != 0) return;
            try
            {
                string path = OnlineProofPath;
                string text, reason;
                if (!SaProtectedAuthStorage.IsCurrentProtectionFormat(path) || !TryReadProtectedText(path, out text, out reason)) return;
                Dictionary<string, object> map = SaLicenseVerifier.ParseObject(text);
                if (!IsPinnedRoot(SaLicenseVerifier.GetString(map, "rootSha256"))) return;
                lock (Sync)
                {
                    _proofDevice = SaLicenseVerifier.GetString(map, "device");
                    _proofPublicKeyHash = SaLicenseVerifier.GetString(map, "publicKeyHash");
                    _proofUid = SaLicenseVerifier.GetString(map, "uid");
                    _proofLid = SaLicenseVerifier.GetString(map, "lid");
                    _highestGeneration = Math.Max(_highestGeneration, SaLicenseVerifier.GetLong(map, "authorizationGeneration"));
                    Interlocked.Exchange(ref _proofServerAllowedUtcTicks, SaLicenseVerifier.GetLong(map, "serverAllowedUtcTicks"));
                }
            }
            catch { }
        }

        private static bool IsPinnedRoot(string canonicalHash)
        {
            return !string.IsNullOrWhiteSpace(canonicalHash) &&
                (string.Equals(canonicalHash, SaSecurityBuildConfig.ProductionLicenseRootSha256, StringComparison.OrdinalIgnoreCase) ||
                 (SaSecurityBuildConfig.PreviousProductionLicenseRootSha256.Length == 64 &&
                  string.Equals(canonicalHash, SaSecurityBuildConfig.PreviousProductionLicenseRootSha256, StringComparison.OrdinalIgnoreCase)));
        }

        private static void PersistOnlineProofNoThrow(SaLicenseVerifier.LicenseInfo info, string device, DateTime utcNow)
        {
            try
            {
                string pem, reason, canonical;
                if (!TryReadProtectedText(PublicKeyPath, out pem, out reason) ||
                    !SaLicenseTrustAnchor.TryComputeCanonicalPublicKeyHash(pem, out canonical, out reason) ||
                    !IsPinnedRoot(canonical))
                    return;
                string pemHash;
                using (SHA256 sha = SHA256.Create()) pemHash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(pem)));
                string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "device", device }, { "publicKeyHash", pemHash }, { "rootSha256", canonical },
                    { "uid", info.Uid ?? string.Empty }, { "lid", info.Lid ?? string.Empty },
                    { "authorizationGeneration", info.AuthorizationGeneration }, { "serverAllowedUtcTicks", utcNow.Ticks }
                });
                SaLicenseClient.WriteProtectedAtomic(OnlineProofPath, json);
                lock (Sync)
                {
                    _proofDevice = device;
                    _proofPublicKeyHash = pemHash;
                    _proofUid = info.Uid;
                    _proofLid = info.Lid;
                    Interlocked.Exchange(ref _proofServerAllowedUtcTicks, utcNow.Ticks);
                }
            }
            catch (Exception ex)
            {
                try { SaBinaryBlackBoxLog.RecordException("AuthCache", "OnlineProof.PersistException", ex); } catch { }
            }
        }
    }
}
